/*
 * Shows a two-raven exchange as a floating chat card over a player or a perch. Play or PlayAt
 * destroys any card already shown for that key, builds a new one and records it in a static map.
 * Update stages each line in turn: first a typing row for a short think time, then a spoken row
 * that may carry a voice clip fetched by handle, then a hold before the next line. Every frame the
 * rows are restacked, with older ones shrunk and dimmed, and Place follows the anchor on screen
 * and fades the card. When the exchange ends, the card fades out, removes its own map entry and
 * destroys itself, and OnDestroy releases any voice handles still pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal sealed class TalkBubble : MonoBehaviour
    {
        /// <summary>
        /// One scripted line: Munin picks which raven speaks it, which sets its colours, avatar and
        /// voice, and Text is the words.
        /// </summary>
        internal struct Line { public bool Munin; public string Text; }

        /// <summary>
        /// Per-line UI state. H is the unscaled height, while Scale, Alpha and GlowA are the values
        /// Update eases toward targets chosen by the row's age.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Rt;
            public RectTransform Content;
            public CanvasGroup Cg;
            public Image Glow;
            public BandFill Band;
            public float H;
            public float Alpha;
            public float GlowA;
            public bool Munin;
            public bool Typing;
            public Image Dot0;
            public Image Dot1;
            public Image Dot2;
            public TMPro.TextMeshProUGUI Body;
            public float Scale = 1f;
        }

        /// <summary>
        /// Card width in canvas units; row text gets Width - 56 - PadR = 376 of it.
        /// </summary>
        private const float Width = 450f;
        private const float Pic = 34f, PicSmall = 22f;
        private const float PadL = 11f, Gap = 11f, PadR = 18f, PadV = 9f;
        /// <summary>
        /// Target content scales for the second-newest row and for every older row.
        /// </summary>
        private const float OldScale = 0.86f, OlderScale = 0.8f;
        private const float GlowWidth = 270f;

        // Reading pace — matches how fast a person reads, not how fast
        // text arrives, so a line stays up long enough to take in.
        internal static float Pace(string text) =>
            Mathf.Clamp(RavenSpeech.ReadSeconds(text) * 0.65f, 3f, 10f);

        /// <summary>
        /// Hold time after a line is shown. A middle line waits Pace*mul; the last waits two
        /// seconds more and never less than the full reading time. For example, ReadSeconds 8 with
        /// mul 1 gives a Pace of 5.2, so the last line holds max(7.2, 8) = 8 s.
        /// </summary>
        internal static float After(string text, bool last, float mul)
        {
            float s = Pace(text) * mul;
            return last ? Mathf.Max(s + 2f, RavenSpeech.ReadSeconds(text) * mul) : s;
        }

        /// <summary>
        /// Live card per player, so a new Play for the same player replaces the old card; Playing
        /// treats a card that is ending as already gone.
        /// </summary>
        private static readonly Dictionary<Player, TalkBubble> Shown
            = new Dictionary<Player, TalkBubble>();
        private readonly List<Row> _rows = new List<Row>();
        private Player _owner;
        private bool _local;
        /// <summary>
        /// Once set, no further lines are started and Place fades the card out until it destroys
        /// it.
        /// </summary>
        private bool _ending;
        private System.Collections.Generic.List<Line> _lines;
        /// <summary>
        /// The current typing row, kept out of _rows so it is never shrunk or dimmed and always
        /// sits below the spoken rows.
        /// </summary>
        private Row _typing;
        /// <summary>
        /// Eased card height, starting at 40 until the first layout pass.
        /// </summary>
        private float _height = 40f;
        private RectTransform _rt, _body, _glows, _rowsRt, _frameRt;
        private CanvasGroup _cg;
        /// <summary>
        /// Index of the next line to think about or say; reaching _lines.Count means none are left.
        /// </summary>
        private int _next;
        /// <summary>
        /// Time.time at which the current phase ends: the think time while _thinking, otherwise the
        /// hold after a spoken line.
        /// </summary>
        private float _at;
        private bool _thinking;
        /// <summary>
        /// Next Time.time at which to check that both ravens are still present.
        /// </summary>
        private float _lookAt;

        /// <summary>
        /// Duration of the typing dots before a line: 0.6 s plus one second per 90 characters,
        /// clamped to 0.8–1.8 s. 45 characters gives 1.1 s, an empty or null text 0.8 s, and 180
        /// characters 1.8 s.
        /// </summary>
        private static float Think(string text) =>
            Mathf.Clamp(0.6f + (text?.Length ?? 0) / 90f, 0.8f, 1.8f);

        internal static bool Playing(Player p) =>
            p != null && Shown.TryGetValue(p, out var b) && b != null && !b._ending;

        // ---- They talk on their own ----------------------------------------
        // The owner decides when Munin and Hugin speak, and the bubble
        // puts the words so everyone there can see them.
        private PerchView _perch;
        /// <summary>
        /// Same one-card-per-key rule for perches as Shown has for players.
        /// </summary>
        private static readonly Dictionary<PerchView, TalkBubble> ShownPerch
            = new Dictionary<PerchView, TalkBubble>();
        /// <summary>
        /// Voice handle per line from RavenVoice.Ahead. It is set to -1 once the clip is taken or
        /// the handle dropped, so OnDestroy only drops the ones still pending.
        /// </summary>
        private int[] _voice;
        /// <summary>
        /// Clip fetched for the next line, held between VoiceLate and Say.
        /// </summary>
        private UnityEngine.AudioClip _clip;

        internal static bool PlayingAt(PerchView v) =>
            v != null && ShownPerch.TryGetValue(v, out var b) && b != null && !b._ending;

        /// <summary>
        /// Perch counterpart of Play. The card has no owner, so Anchor, Where and the speaker
        /// positions come from the perch; mine is passed through as the local flag.
        /// </summary>
        internal static void PlayAt(PerchView v, System.Collections.Generic.List<Line> lines, bool mine)
        {
            if (v == null || lines == null || lines.Count == 0) return;
            if (ShownPerch.TryGetValue(v, out var old) && old != null) UnityEngine.Object.Destroy(old.gameObject);
            var go = new GameObject("RavenWatch_PerchTalk", typeof(RectTransform));
            go.transform.SetParent(RavenSpeech.Host.transform, false);
            var b = go.AddComponent<TalkBubble>();
            b._perch = v;
            b.Build(null, lines, mine);
            ShownPerch[v] = b;
        }

        // A perch has no body, so the talk point is picked here instead.
        private Vector3 Anchor => _perch != null ? _perch.TalkPoint() : _owner.transform.position + Vector3.up * 2.55f;
        /// <summary>
        /// Point used for distance checks: the perch or the player itself, not the raised talk
        /// point.
        /// </summary>
        private Vector3 Where => _perch != null ? _perch.transform.position : _owner.transform.position;

        /// <summary>
        /// Starts a new exchange for a player, destroying any card still up for them first; empty
        /// or null input shows nothing. local marks the local player's own ravens, which changes
        /// naming, presence checks, size and distance fading.
        /// </summary>
        internal static void Play(Player owner, System.Collections.Generic.List<Line> lines, bool local)
        {
            if (owner == null || lines == null || lines.Count == 0) return;
            // The old card only removes a map entry that still maps to it, so the entry set below
            // for the new card survives its teardown.
            if (Shown.TryGetValue(owner, out var old) && old != null) Destroy(old.gameObject);

            var go = new GameObject("RavenWatch_Talk", typeof(RectTransform));
            go.transform.SetParent(RavenSpeech.Host.transform, false);
            var b = go.AddComponent<TalkBubble>();
            b.Build(owner, lines, local);
            Shown[owner] = b;
        }

        /// <summary>
        /// Requests every line's voice up front so clips can be ready by the time each line is
        /// said. It then builds the empty card (shadow, body, glow and row layers, frame) and
        /// starts the first typing row.
        /// </summary>
        private void Build(Player owner, System.Collections.Generic.List<Line> lines, bool local)
        {
            _owner = owner; _local = local; _lines = lines;
            _voice = new int[lines.Count];
            for (int i = 0; i < lines.Count; i++)
                _voice[i] = RavenVoice.Ahead(lines[i].Munin, RavenVoice.VoiceOf(owner, lines[i].Munin, null), lines[i].Text);

            _rt = (RectTransform)transform;
            _rt.anchorMin = _rt.anchorMax = Vector2.zero;
            // Pivot at bottom centre, so the card grows upward from the point it is placed at.
            _rt.pivot = new Vector2(0.5f, 0f);
            _rt.sizeDelta = new Vector2(Width, _height);

            _cg = gameObject.AddComponent<CanvasGroup>();
            _cg.blocksRaycasts = false;   // mustn't swallow clicks meant for the world
            _cg.interactable = false;
            // Starts invisible; Place eases alpha up once the anchor is on screen.
            _cg.alpha = 0f;

            // Shadow behind the whole card, so it lifts off whatever it
            // lands on. Soft, broad, never a hard outline.
            var shadow = Child(transform, "shadow");
            // These offsets extend the shadow 14 units past each side, 16 below and 8 above the
            // card.
            Stretch(shadow, -14f, -16f, 14f, 8f);
            var si = shadow.gameObject.AddComponent<Image>();
            si.sprite = RavenSpeech.Glow();
            si.color = new Color(0f, 0f, 0f, 0.55f);
            si.raycastTarget = false;

            _body = Child(transform, "body");
            Stretch(_body, 0f, 0f, 0f, 0f);
            var bi = _body.gameObject.AddComponent<Image>();
            bi.sprite = RavenSpeech.Fill();
            bi.type = Image.Type.Sliced;
            bi.color = new Color(0.035f, 0.045f, 0.06f, 0.94f);
            bi.raycastTarget = false;

            // Glows are a layer drawn before the rows, so the tint bands sit under row content.
            // The frame is added after the body, so the ring draws over everything.
            _glows = Child(_body, "glows"); Stretch(_glows, 0f, 0f, 0f, 0f);
            _rowsRt = Child(_body, "rows"); Stretch(_rowsRt, 0f, 0f, 0f, 0f);
            _frameRt = Child(transform, "frame"); Stretch(_frameRt, 0f, 0f, 0f, 0f);

            var fi = _frameRt.gameObject.AddComponent<Image>();
            fi.sprite = RavenSpeech.Ring();
            fi.type = Image.Type.Sliced;
            fi.color = RavenSpeech.Edge;
            fi.raycastTarget = false;
            _next = 0; StartThinking();
        }

        private static RectTransform Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Fills the parent with the given edge offsets; negative left/bottom and positive
        /// right/top values grow outward, the opposite signs shrink inward.
        /// </summary>
        private static void Stretch(RectTransform r, float l, float b, float rr, float t)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(l, b); r.offsetMax = new Vector2(rr, t);
        }

        // Avatar = the shoulder model used at the table, so the speaker is
        // recognisable across chats. The ring carries the raven's frame colour.
        private static void Avatar(Transform parent, bool munin, float size, float x)
        {
            var ring = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
            var pic = Child(parent, "pic");
            pic.anchorMin = pic.anchorMax = new Vector2(0f, 0.5f);
            pic.pivot = new Vector2(0f, 0.5f);
            pic.anchoredPosition = new Vector2(x, 0f);
            pic.sizeDelta = new Vector2(size, size);
            var ri = pic.gameObject.AddComponent<Image>();
            ri.sprite = TalmeVikShoulders.Disc();
            ri.color = ring; ri.raycastTarget = false;

            // Face seats INSIDE the ring as a masked child.
            var cut = Child(pic, "cut"); Stretch(cut, 1.5f, 1.5f, -1.5f, -1.5f);
            var ci = cut.gameObject.AddComponent<Image>();
            ci.sprite = TalmeVikShoulders.Disc();
            ci.color = new Color(0.03f, 0.035f, 0.045f, 1f); ci.raycastTarget = false;
            // Showing the mask graphic lets the dark disc act as the backdrop, and its 1.5 inset
            // leaves a thin rim of the coloured ring around it.
            cut.gameObject.AddComponent<Mask>().showMaskGraphic = true;

            var face = Child(cut, "face"); Stretch(face, 2f, 2f, -2f, -2f);
            // Munin's face is mirrored horizontally.
            face.localScale = new Vector3(munin ? -1f : 1f, 1f, 1f);
            var fimg = face.gameObject.AddComponent<Image>();
            fimg.sprite = AbilityIcons.For(munin ? "munin" : "hugin", munin);
            fimg.preserveAspect = true; fimg.raycastTarget = false;
        }

        /// <summary>
        /// Tinted glow band for a row in the raven's frame colour; the BandFill it attaches is
        /// stored on the row and driven by Update.
        /// </summary>
        private Image Glow(Row r, bool munin, float alpha)
        {
            var col = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
            var glow = Child(_glows, "glow"); Stretch(glow, 0f, 0f, 0f, 0f);
            var i = glow.gameObject.AddComponent<Image>();
            i.sprite = RavenSpeech.Fill(); i.type = Image.Type.Sliced;
            i.color = new Color(col.r, col.g, col.b, alpha);
            i.raycastTarget = false;
            r.Band = glow.gameObject.AddComponent<BandFill>();
            return i;
        }

        /// <summary>
        /// Null-safe removal of a row. The glow and the content live under different parents (glows
        /// vs rows), so both must be destroyed.
        /// </summary>
        private static void Drop(Row r)
        {
            if (r == null) return;
            if (r.Glow != null) Destroy(r.Glow.gameObject);
            if (r.Rt != null) Destroy(r.Rt.gameObject);
        }

        /// <summary>
        /// Shared row skeleton: a row anchored top-left, its glow, and a vertically centred content
        /// child whose own CanvasGroup starts at alpha 0 so Update can fade it in.
        /// </summary>
        private Row Band(bool munin, string name, float glow)
        {
            var r = new Row { Munin = munin, GlowA = glow };
            r.Rt = Child(_rowsRt, name);
            r.Rt.anchorMin = r.Rt.anchorMax = new Vector2(0f, 1f);
            r.Rt.pivot = new Vector2(0f, 1f);
            r.Glow = Glow(r, munin, glow);
            r.Content = Child(r.Rt, "content");
            r.Content.anchorMin = r.Content.anchorMax = new Vector2(0f, 0.5f);
            r.Content.pivot = new Vector2(0f, 0.5f);
            r.Content.anchoredPosition = Vector2.zero;
            r.Cg = r.Content.gameObject.AddComponent<CanvasGroup>();
            r.Cg.alpha = 0f;
            return r;
        }

        private Row AddRow(bool munin, string text)
        {
            var r = Band(munin, "row", 0.34f);

            // 450 - 56 - 18 = 376 units of wrapping width.
            const float textW = Width - 56f - PadR;
            var tc = Child(r.Content, "text");
            var t = SpeechCard.NewText(tc.gameObject, RavenSpeech.Font(false));
            t.fontSize = 18f;
            t.richText = true;
            t.textWrappingMode = TMPro.TextWrappingModes.Normal;
            t.raycastTarget = false;
            t.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
            t.color = new Color(0.90f, 0.91f, 0.93f, 1f);
            // Speaker label in the raven's colour. The local player's own ravens and perch ravens
            // use Plugin.RavenName; anyone else's use the nickname from Nicks.
            string set = "<b><color=" + (munin ? "#FF6A55" : "#6EC1FF") + ">"
                      + ((_local || _owner == null) ? Plugin.RavenName(munin) : Nicks.Name(_owner, munin))
                      + ":</color></b> " + RavenSpeech.MarkNames(text);
            t.text = set;
            r.Body = t;
            // Height is measured with the full string, label included, so the wrapping matches
            // what is shown.
            float h = t.GetPreferredValues(set, textW, 0f).y;

            // Minimum height 52, above the 34-unit avatar. For example, a measured 24 gives
            // max(52, 42) = 52.
            r.H = Mathf.Max(52f, h + PadR);
            r.Rt.sizeDelta = new Vector2(Width, r.H);
            r.Content.sizeDelta = new Vector2(Width, r.H);
            tc.anchorMin = tc.anchorMax = new Vector2(0f, 0.5f);
            tc.pivot = new Vector2(0f, 0.5f);
            // Text starts at 11 + 34 + 11 = 56, the same 56 subtracted for its width.
            tc.anchoredPosition = new Vector2(PadL + Pic + Gap, 0f);
            tc.sizeDelta = new Vector2(textW, h);

            Avatar(r.Content, munin, Pic, PadL);

            // The row is added to _rows only now, so Update positions it from the next frame.
            _rows.Add(r);
            return r;
        }

        // Another person is typing: their avatar and three pulsing dots,
        // just like the typing line in a chat window.
        private Row AddTyping(bool munin)
        {
            var r = Band(munin, "typing", 0.22f);
            r.Typing = true;
            // 22 + 18 = 40 when no line has been said yet, otherwise 22 + 12 = 34.
            r.H = PicSmall + (_rows.Count == 0 ? PadR : PadV + 3f);
            r.Rt.sizeDelta = new Vector2(Width, r.H);
            r.Content.sizeDelta = new Vector2(Width, r.H);

            // Avatar shifted 6 units right of where full rows place it.
            Avatar(r.Content, munin, PicSmall, PadL + 6f);

            var col = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
            var dots = new Image[3];
            for (int i = 0; i < 3; i++)
            {
                var d = Child(r.Content, "dot" + i);
                d.anchorMin = d.anchorMax = new Vector2(0f, 0.5f);
                d.pivot = new Vector2(0.5f, 0.5f);
                // Dots at x 60, 71 and 82.
                d.anchoredPosition = new Vector2(60f + i * 11f, 0f);
                d.sizeDelta = new Vector2(6f, 6f);
                dots[i] = d.gameObject.AddComponent<Image>();
                dots[i].sprite = TalmeVikShoulders.Disc();
                dots[i].color = col;
                dots[i].raycastTarget = false;
            }

            r.Dot0 = dots[0]; r.Dot1 = dots[1]; r.Dot2 = dots[2];
            return r;
        }

        /// <summary>
        /// Puts up the typing row for line _next, replacing any earlier typing row, and schedules
        /// Say after Think(text). Does nothing once all lines are used.
        /// </summary>
        private void StartThinking()
        {
            if (_next >= _lines.Count) return;
            Drop(_typing);
            _typing = AddTyping(_lines[_next].Munin);
            _thinking = true;
            _at = Time.time + Think(_lines[_next].Text);
        }

        /// <summary>
        /// Replaces the typing row with the spoken row, echoes it to chat, advances _next and sets
        /// the hold with After. Called only when VoiceLate lets the line through.
        /// </summary>
        private void Say()
        {
            var l = _lines[_next];
            Drop(_typing); _typing = null;
            var row = AddRow(l.Munin, l.Text);
            ToChat(l);
            _thinking = false;
            _next++;

            // _next was already advanced, so this tests whether l was the last line.
            _at = Time.time + After(l.Text, _next >= _lines.Count, 1f);

            if (_clip != null)
            {
                var m = _perch != null ? _perch.Bird(l.Munin) : Shoulder.ModelOf(_owner, l.Munin);
                if (m == null && _owner != null) m = _owner.gameObject;
                if (m != null)
                {
                    WordReveal.Begin(row.Body, _clip.length);   // words as they are said
                    RavenVoice.Play(m, _clip, l.Munin);
                    // The hold lasts at least the clip plus 0.4 s, even if the reading time is
                    // shorter.
                    _at = Mathf.Max(_at, Time.time + _clip.length + 0.4f);
                }
                else UnityEngine.Object.Destroy(_clip);
                _clip = null;
            }

            // Perch ravens get their own speaking cue, and the shoulder animation below is
            // skipped.
            if (_perch != null) { _perch.Speaking(l.Munin, Pace(l.Text)); return; }

            var model = Shoulder.ModelOf(_owner, l.Munin);
            var it = model != null ? model.GetComponentInChildren<Animator>() : null;
            // TalkOn is given null when no model or animator is found.
            ShoulderLife.TalkOn(it);
            var life = Shoulder.LifeOf(_owner, l.Munin);
            if (life != null) life.Wake(4f);
        }

        // Echo into the chat too, so the line is still there to check
        // afterwards. Lines from others or from a perch are only echoed
        // within 30 metres.
        private void ToChat(Line l)
        {
            var ch = Chat.instance;
            var me = Player.m_localPlayer;
            // Needs a chat, a local player, and an owner or perch to speak from.
            if (ch == null || me == null || (_owner == null && _perch == null)) return;

            if (!_local || _perch != null)
            {
                if (Vector3.Distance(me.transform.position, Where) > 30f) return;
            }

            // Only another player's shoulder ravens are named by nickname and tagged with that
            // player's name; the local player's own ravens and perch ravens use the plain raven
            // names.
            bool folk = !_local && _perch == null && _owner != null;
            string who = "<color=" + (l.Munin ? "#FF6A55" : "#6EC1FF") + ">"
                       + (folk ? Nicks.Name(_owner, l.Munin) : Plugin.RavenName(l.Munin))
                       + "</color><color=#8A93A0> → "
                       + (folk ? Nicks.Name(_owner, !l.Munin) : Plugin.RavenName(!l.Munin))
                       + (_perch != null ? (_perch.GetComponent<NestView>() != null ? Lang.T(" · у гнізді") : Lang.T(" · на жердині")) : (_local ? "" : " · " + _owner.GetPlayerName()))
                       + "</color>";
            // Label shape is speaker → listener, then a place tag: nest or perch for perches,
            // chosen by whether a NestView is present, or the owner's name for someone else's
            // ravens.
            try
            {
                ch.AddString(who, l.Text, Talker.Type.Normal, false);
                // Writes the chat's private m_hideTimer field through reflection. Any exception
                // from either call is swallowed, so the line is still said.
                Traverse.Create(ch).Field("m_hideTimer").SetValue(0f);
            }
            catch { }
        }

        /// <summary>
        /// Runs every frame: ends the card if its owner or perch is gone, checks raven presence,
        /// advances the line timeline, then lays out the rows and places the card.
        /// </summary>
        private void Update()
        {
            // Unity's null check is also true for destroyed objects, so a despawned owner or perch
            // removes the card at once.
            if (_owner == null && _perch == null) { Destroy(gameObject); return; }

            // If either raven is no longer there, the exchange ends at once.
            if (!_ending && Time.time >= _lookAt)
            {
                // Only local and perch cards poll, four times a second; a remote player's card
                // plays through.
                if (_local || _perch != null)
                {
                    _lookAt = Time.time + 0.25f;
                    bool aggro = _perch != null ? (_perch.Bird(false) == null || _perch.Bird(true) == null)
                                                : (!Shoulder.Present(_owner, false) || !Shoulder.Present(_owner, true));
                    // Pushing _next to the end stops any further line from starting.
                    if (aggro) { _ending = true; _next = _lines.Count; }
                }
            }

            // Timeline: while thinking, Say runs once VoiceLate allows it; after a spoken line's
            // hold, the next typing row starts; with no lines left, the card starts ending.
            if (!_ending && Time.time >= _at)
            {
                if (_thinking)
                {
                    // A line waits until both the sound and the speaking are
                    // at hand, so nothing is said that can't be heard.
                    if (!VoiceLate()) Say();
                }
                else if (_next < _lines.Count)
                {
                    StartThinking();
                }
                else _ending = true;
            }

            // Frame-rate independent ease: at 60 fps k ≈ 0.139, so each value covers about 14% of
            // the remaining gap per frame.
            float k = 1f - Mathf.Exp(-9f * Time.unscaledDeltaTime);

            int n = _rows.Count;
            float y = 0f;
            // Rows stack downward from the top: index 0, the oldest, sits highest, and y grows
            // more negative for each row below.
            for (int i = 0; i < n; i++)
            {
                var r = _rows[i];
                int age = n - 1 - i;       // 0 newest ... last oldest
                float tScale, tAlpha, tGlow;
                switch (age)
                {
                    // With three rows, the newest eases to full size, the one before it to 0.86
                    // scale and 0.62 alpha, and the first to 0.8 and 0.45.
                    case 0: tScale = 1.0f; tAlpha = 1.00f; tGlow = 0.34f; break;
                    case 1: tScale = OldScale; tAlpha = 0.62f; tGlow = 0.24f; break;
                    default: tScale = OlderScale; tAlpha = 0.45f; tGlow = 0.24f; break;
                }
                r.Scale = Mathf.Lerp(r.Scale, tScale, k);
                r.Alpha = Mathf.Lerp(r.Alpha, tAlpha, k);
                r.GlowA = Mathf.Lerp(r.GlowA, tGlow, k);

                // Row height follows the content scale, so shrinking older rows pulls the whole
                // stack up.
                float h = r.H * r.Scale;
                r.Rt.sizeDelta = new Vector2(Width, h);
                r.Rt.anchoredPosition = new Vector2(0f, y);
                r.Content.localScale = new Vector3(r.Scale, r.Scale, 1f);
                r.Cg.alpha = r.Alpha;
                var col = r.Glow.color; col.a = r.GlowA; r.Glow.color = col;
                // Passes the row's top and bottom as distances down from the card top, plus the
                // glow width.
                r.Band.Set(-y, -y + h, GlowWidth);
                y -= h;
            }

            // The typing row only fades in; it keeps full size and sits below all spoken rows.
            if (_typing != null)
            {
                _typing.Alpha = Mathf.Lerp(_typing.Alpha, 1f, k);
                _typing.Cg.alpha = _typing.Alpha;
                _typing.Rt.anchoredPosition = new Vector2(0f, y);
                _typing.Band.Set(-y, -y + _typing.H, GlowWidth);
                float t = Time.unscaledTime * 6f;
                // Dots share one clock offset by 0.9 radians each, so the pulse runs from left to
                // right.
                Pulse(_typing.Dot0, t); Pulse(_typing.Dot1, t - 0.9f); Pulse(_typing.Dot2, t - 1.8f);
                y -= _typing.H;
            }

            _height = Mathf.Lerp(_height, Mathf.Max(20f, -y), k);
            _rt.sizeDelta = new Vector2(Width, _height);
            Place(k);
        }

        /// <summary>
        /// Alpha moves between 0.35 and 1.0 following a sine.
        /// </summary>
        private static void Pulse(Image dot, float t)
        {
            if (dot == null) return;
            var c = dot.color;
            c.a = 0.35f + 0.65f * Mathf.Clamp01(Mathf.Sin(t) * 0.5f + 0.5f);
            dot.color = c;
        }

        /// <summary>
        /// Follows the anchor on screen and eases the card's alpha, hiding it while the inventory,
        /// map, menu or store is open or the game is paused. Finishes the card once an ending fade
        /// is nearly done.
        /// </summary>
        private void Place(float k)
        {
            var cam = Utils.GetMainCamera();
            float s = RavenSpeech.Host.Scale;

            float want = _ending ? 0f : 1f;
            bool blocked = InventoryGui.IsVisible() || Minimap.IsOpen()
                        || Menu.IsVisible() || StoreGui.IsVisible() || Game.IsPaused();

            if (cam == null || blocked) want = 0f;
            else
            {
                var a = Anchor;
                var sp = cam.WorldToScreenPoint(a);
                bool seen = sp.z > 0f && sp.x >= 0f && sp.x <= Screen.width
                         && sp.y >= 0f && sp.y <= Screen.height;

                // Behind the camera always hides the card. Off screen only hides someone else's
                // card; your own is clamped to the screen edge.
                if (sp.z <= 0f || (!_local && !seen)) want = 0f;
                else
                {
                    // Your own card is drawn full size; anyone else's a
                    // little smaller.
                    float grow = _local ? 1f : 0.85f;
                    _rt.localScale = new Vector3(grow, grow, 1f);
                    float half = Width * s * grow / 2f;     // card's left/right reach
                    // Clamps so the card's half width plus a 4-unit margin stays on screen. With
                    // scale 1 and a remote card, half is 450*0.85/2 = 191.25, so x stays at least
                    // 195.25 from either edge, rounded to whole pixels.
                    float x = Mathf.Round(Mathf.Clamp(sp.x, half + 4f * s, Screen.width - half - 4f * s));
                    // Keeps the bottom edge at least 4 units above the screen bottom and low
                    // enough for the card's full scaled height plus margin to fit below the top.
                    float y = Mathf.Round(Mathf.Clamp(sp.y, 4f * s, Screen.height - _height * s * grow - 4f * s));
                    _rt.position = new Vector3(x, y, 0f);
                    if (!_local)
                    {
                        var pl = Player.m_localPlayer;
                        float d = Vector3.Distance(pl != null ? pl.transform.position : cam.transform.position, Where);
                        // Someone else's card fades with distance from the local player, or from
                        // the camera when there is none: full up to 19.5 m, gone at 30 m. At 25 m,
                        // want is about 0.48.
                        want *= 1f - Mathf.InverseLerp(19.5f, 30f, d);
                    }
                }
            }

            // The ending fade uses a slower rate than k.
            _cg.alpha = Mathf.Lerp(_cg.alpha, want, _ending
                ? 1f - Mathf.Exp(-5f * Time.unscaledDeltaTime) : k);
            // Clears the map entry only if it still points here, since a newer card for the same
            // key may have taken it.
            if (_ending && _cg.alpha < 0.02f)
            {
                if (_perch != null)
                { if (ShownPerch.TryGetValue(_perch, out var v) && v == this) ShownPerch.Remove(_perch); }
                else
                { if (Shown.TryGetValue(_owner, out var pb) && pb == this) Shown.Remove(_owner); }
                Destroy(gameObject);
            }
        }

        // A line is held until its sound is there - it can arrive last - and
        // until whoever just spoke has finished, so two voices are never heard
        // together and a line is never cut off by the next one. Beyond a bound
        // it gives up and moves on: a line should always get there eventually.
        private bool VoiceLate()
        {
            // First makes sure the clip for line _next is fetched. A Take result of 1 means ready.
            // 0 means still being made and is waited on until MaxWait past _at. Anything else, or
            // waiting too long, drops the handle and the line goes silent.
            if (_clip == null && _voice != null && _next < _voice.Length && _voice[_next] >= 0)
            {
                int got = RavenVoice.Take(_voice[_next], out var clip);
                if (got == 1) { _clip = clip; _voice[_next] = -1; }
                else if (got == 0 && Time.time < _at + RavenVoice.MaxWait) return true; // not yet made
                else { RavenVoice.Drop(_voice[_next]); _voice[_next] = -1; }
            }
            // With a clip in hand, waits while a voice is busy near the speaker, up to MaxWait + 6
            // s past _at.
            if (_clip != null && RavenVoice.BusyNear(SpeakerAt(_lines[_next].Munin)))
            {
                if (Time.time < _at + RavenVoice.MaxWait + 6f) return true;
                // Still not free well past the bound - its own sound is stuck.
                // Say the words without it rather than leave them blank.
                Destroy(_clip); _clip = null;
            }
            return false;
        }

        /// <summary>
        /// Speaking raven's position, falling back to the perch or owner when its model is missing.
        /// </summary>
        private Vector3 SpeakerAt(bool munin)
        {
            var m = _perch != null ? _perch.Bird(munin) : Shoulder.ModelOf(_owner, munin);
            return m != null ? m.transform.position : Where;
        }

        /// <summary>
        /// Releases any voice handle never taken and any unplayed clip. It then prunes perch
        /// entries that point here or whose key is destroyed. Player entries are pruned the same
        /// way only when the card has neither an owner nor a perch.
        /// </summary>
        private void OnDestroy()
        {
            if (_voice != null)
                foreach (var v in _voice) if (v >= 0) RavenVoice.Drop(v);
            if (_clip != null) Destroy(_clip);
            if (_perch != null || ShownPerch.Count > 0)
            {
                List<PerchView> stale = null;
                foreach (var kv in ShownPerch)
                    if (kv.Value == this || kv.Key == null)
                    { if (stale == null) stale = new List<PerchView>(); stale.Add(kv.Key); }
                if (stale != null) foreach (var k in stale) ShownPerch.Remove(k);
            }
            if (_owner == null && _perch == null)
            {
                var stale = new List<Player>();
                foreach (var kv in Shown)
                    if (kv.Value == this || kv.Key == null) stale.Add(kv.Key);
                foreach (var k in stale) Shown.Remove(k);
            }
        }
    }
}
