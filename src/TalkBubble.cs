using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WeldaVex
{
    // On-screen speech bubble for a raven conversation.
    //
    // Lines stack from the top down. The newest line is drawn at full size
    // and the older ones shrink and dim. Every line has its own avatar and
    // its own glow band behind it.
    //
    // One bubble per speaker: a player, a perch, or a group of perches. A
    // second conversation started while one plays replaces it.
    internal sealed class TalkBubble : MonoBehaviour
    {
        // Layout sizes for the bubble, the avatars and the padding.
        const float Width = 450f, Pic = 34f, PicSmall = 22f, PadL = 11f, Gap = 11f, PadR = 18f, PadV = 9f;
        private readonly List<Row> _rows = new List<Row>();
        private float _height = 40f;
        private PerchView _perch;
        // Several perches, one bubble. The bubble hangs over the middle of
        // the birds taking part and each line follows the bird that says it.
        private List<GameObject> _crowd;
        private List<PerchView> _crowdPerches;
        private Player _owner;
        private bool _local, _ending;
        private List<Line> _lines;
        private Row _typing;
        private RectTransform _rt, _body, _glows, _rowsRt, _frameRt;
        private CanvasGroup _cg;
        private int _next;
        private float _at, _cutAt = -1f, _cutEndAt = -1f;
        private bool _thinking;
        private float _lookAt;
        // The voice and row of the line that the next, overlapping line
        // cuts into. Both are stopped once the overlap has run out.
        private GameObject _cutVoice;
        private Row _cutRow;
        // The voice and row being overlapped right now, stopped when the
        // overlap ends.
        private GameObject _endVoice;
        private Row _endRow;
        private static readonly Dictionary<Player, TalkBubble> Shown = new Dictionary<Player, TalkBubble>();
        private static readonly Dictionary<PerchView, TalkBubble> ShownPerch = new Dictionary<PerchView, TalkBubble>();

        // Fractions of a line's length at which the next line may cut in. The
        // share is derived from the text itself, so replaying a talk cuts at
        // the same point as before.
        internal static float CutFrom = 0.5f, CutTo = 0.72f, CutOverlap = 1f;

        static float CutShare(string text)
        {
            int h = 0;
            // Deterministic 31-multiplier string hash; int overflow wraps silently, which is fine
            // since only the low 16 bits are used. Null text hashes as empty, giving h = 0 and the
            // share CutFrom.
            foreach (char c in text ?? "") h = h * 31 + c;
            // The low 16 bits map to 0..1, so the share always lies between CutFrom and CutTo.
            // Example: h & 0xffff = 32767 gives about 0.5, so with 0.5 and 0.72 the cut comes at
            // about 0.61 of the line.
            return Mathf.Lerp(CutFrom, CutTo, (h & 0xffff) / 65535f);
        }

        /// <summary>
        /// A zero-width space at the very start of a line's text marks that line as cutting into
        /// the one before. It is stripped before the text is sent for voicing.
        /// </summary>
        internal const char CutMark = (char)0x200B;

        // How long a line stays before the next goes in, and how long the
        // bubble lingers after its last line. Tied to the reading time of
        // the text.
        internal static float Pace(string text)
            => Mathf.Clamp(RavenSpeech.ReadSeconds(text) * 0.65f, RavenSpeech.Hold(3f), RavenSpeech.Hold(10f));

        internal static float After(string text, bool last, float mul)
        {
            float s = Pace(text) * mul;
            // The last line lingers at least two seconds past its pace, or for its full reading
            // time if that is longer. Example: a pace of 4s and a reading time of 7s gives 7s; a
            // reading time of 5s gives 6s.
            return last ? Mathf.Max(s + 2f, RavenSpeech.ReadSeconds(text) * mul) : s;
        }

        private static float Think(string text)
            => Mathf.Clamp(0.6f + (text?.Length ?? 0) / 90f, 0.8f, 1.8f);

        internal static bool Playing(Player p)
            => p != null && Shown.TryGetValue(p, out TalkBubble t) && t != null && !t._ending;
        internal static bool PlayingAt(PerchView v)
            => v != null && ShownPerch.TryGetValue(v, out TalkBubble t) && t != null && !t._ending;

        // A conversation at one perch, replacing whatever that perch was
        // already showing.
        internal static void PlayAt(PerchView v, List<Line> lines, bool mine)
        {
            // Empty or null input shows nothing and leaves any bubble already at the perch in
            // place.
            if (v == null || lines == null || lines.Count == 0) return;
            if (ShownPerch.TryGetValue(v, out TalkBubble old) && old != null)
                UnityEngine.Object.Destroy(old.gameObject);
            var host = new GameObject("RavenWatch_PerchTalk", typeof(RectTransform));
            host.transform.SetParent(RavenSpeech.Host.transform, false);
            var t = host.AddComponent<TalkBubble>();
            t._perch = v;
            t.Build(null, lines, mine);
            // Written after Build, which already starts thinking; the destroyed old bubble's
            // OnDestroy runs later and only removes entries still pointing at itself.
            ShownPerch[v] = t;
        }

        // One conversation over every listed perch. All birds named by the
        // lines take part, and every perch points at the same bubble.
        internal static void PlayCrowd(List<PerchView> perches, List<Line> lines, bool mine)
        {
            if (perches == null || perches.Count == 0 || lines == null || lines.Count == 0) return;
            // Every listed perch's old bubble is destroyed, even one that belongs to a different
            // crowd.
            foreach (PerchView v in perches)
                if (v != null && ShownPerch.TryGetValue(v, out TalkBubble old) && old != null)
                    UnityEngine.Object.Destroy(old.gameObject);
            var host = new GameObject("RavenWatch_PerchTalk", typeof(RectTransform));
            host.transform.SetParent(RavenSpeech.Host.transform, false);
            var t = host.AddComponent<TalkBubble>();
            // The first perch stays the fallback anchor and the key used when the bubble is
            // removed at the end of its fade.
            t._perch = perches[0];
            t._crowd = new List<GameObject>();
            t._crowdPerches = new List<PerchView>(perches);
            foreach (Line l in lines)
            {
                // Both speakers and listeners join the crowd, each only once, in the order they
                // first appear.
                if (l.Bird != null && !t._crowd.Contains(l.Bird)) t._crowd.Add(l.Bird);
                if (l.ToBird != null && !t._crowd.Contains(l.ToBird)) t._crowd.Add(l.ToBird);
            }
            t.Build(null, lines, mine);
            // All perches map to this one bubble, so PlayingAt is true for any of them.
            foreach (PerchView v in perches) if (v != null) ShownPerch[v] = t;
        }

        // The group's center, a little above its highest bird. Missing birds
        // are skipped; with none left the first perch's talk point is used.
        private Vector3 CrowdPoint()
        {
            Vector3 sum = Vector3.zero;
            float hi = float.MinValue;
            int n = 0;
            foreach (GameObject go in _crowd)
            {
                if (go == null) continue;
                Vector3 p = go.transform.position;
                sum += p;
                hi = Mathf.Max(hi, p.y);
                n++;
            }
            // With every bird gone this relies on _perch, which PlayCrowd always sets to the first
            // perch.
            if (n == 0) return _perch.TalkPoint();
            Vector3 c = sum / n;
            // The point is lifted 0.6 units above the highest bird, not above the average height.
            c.y = hi + 0.6f;
            return c;
        }

        // World point the bubble hangs from: the crowd, the perch, or above
        // the owner's head.
        private Vector3 Anchor => _crowd != null ? CrowdPoint()
            : _perch != null ? _perch.TalkPoint()
            : _owner.transform.position + Vector3.up * 2.55f;

        private Vector3 Where => _crowd != null ? CrowdPoint()
            : _perch != null ? _perch.transform.position : _owner.transform.position;
        // The bird that says l: the line's own bird if it has one, else the
        // perch's bird, else the owner's shoulder raven.
        private GameObject BirdOf(Line l)
            => l.Bird != null ? l.Bird
                : _perch != null ? _perch.Bird(l.Munin)
                : Shoulder.ModelOf(_owner, l.Munin);

    // While a line plays, the speaker speaks and looks at whoever the line
    // is said to, and every other bird of the crowd looks at the speaker.
        private void CrowdSpeaking(Line l, float seconds)
        {
            // Only a line with its own bird animates a speaker; without one, the others are not
            // turned to face anyone.
            PerchLife s = l.Bird != null ? l.Bird.GetComponent<PerchLife>() : null;
            if (s != null)
            {
                s.Speak(seconds);
                if (l.ToBird != null) s.Listen(l.ToBird.transform, seconds);
            }
            foreach (GameObject go in _crowd)
            {
                if (go == null || go == l.Bird) continue;
                PerchLife a = go.GetComponent<PerchLife>();
                if (a != null && l.Bird != null) a.Listen(l.Bird.transform, seconds);
            }
        }

        internal struct Line
        {
            public bool Munin;
            public string Text;
            public string Name, To;
            public GameObject Bird, ToBird;
            public Player Owner;
        }

        internal static void Play(Player owner, List<Line> lines, bool local)
        {
            if (owner == null || lines == null || lines.Count == 0) return;
            if (Shown.TryGetValue(owner, out TalkBubble old) && old != null)
                UnityEngine.Object.Destroy(old.gameObject);
            var host = new GameObject("RavenWatch_Talk", typeof(RectTransform));
            host.transform.SetParent(RavenSpeech.Host.transform, false);
            var t = host.AddComponent<TalkBubble>();
            t.Build(owner, lines, local);
            Shown[owner] = t;
        }

        internal static bool Cuts(Line l) => l.Text != null && l.Text.Length > 0 && l.Text[0] == CutMark;

        // Requests the voice for every line up front, then builds the
        // bubble's shadow, body, glow and row layers and its frame.
        private void Build(Player owner, List<Line> lines, bool local)
        {
            _owner = owner; _local = local; _lines = lines;
            // One ticket per line, requested at once so later clips can be prepared while earlier
            // lines play.
            _voice = new int[lines.Count];
            for (int i = 0; i < lines.Count; i++)
            {
                _voice[i] = RavenVoice.Ahead(lines[i].Munin,
                    RavenVoice.VoiceOf(lines[i].Bird != null ? lines[i].Owner : owner, lines[i].Munin, lines[i].Bird),
                    lines[i].Text.TrimStart(CutMark));
            }

            _rt = (RectTransform)transform;
            _rt.anchorMin = _rt.anchorMax = Vector2.zero;
            _rt.pivot = new Vector2(0.5f, 0f);
            _rt.sizeDelta = new Vector2(Width, _height);

            _cg = gameObject.AddComponent<CanvasGroup>();
            _cg.blocksRaycasts = false;
            _cg.interactable = false;
            // Starts invisible and fades in from Place; the bubble never blocks clicks.
            _cg.alpha = 0f;

            RectTransform shadow = Child(transform, "shadow");
            // The shadow spreads past the body, more at the bottom, so it reads as a drop shadow.
            Stretch(shadow, -14f, -16f, 14f, 8f);
            Image sh = shadow.gameObject.AddComponent<Image>();
            sh.sprite = RavenSpeech.Glow();
            sh.color = new Color(0, 0, 0, 0.55f);
            sh.raycastTarget = false;

            _body = Child(transform, "body");
            Stretch(_body, 0f, 0f, 0f, 0f);
            Image bg = _body.gameObject.AddComponent<Image>();
            bg.sprite = RavenSpeech.Fill();
            bg.type = Image.Type.Sliced;
            bg.color = new Color(0.035f, 0.045f, 0.06f, 0.94f);
            bg.raycastTarget = false;

            // Glows are created before rows, so every glow draws beneath every row's content.
            _glows = Child(_body, "glows");
            Stretch(_glows, 0f, 0f, 0f, 0f);
            _rowsRt = Child(_body, "rows");
            Stretch(_rowsRt, 0f, 0f, 0f, 0f);

            // The frame is drawn last, over the body and its rows.
            _frameRt = Child(transform, "frame");
            Stretch(_frameRt, 0f, 0f, 0f, 0f);
            Image ring = _frameRt.gameObject.AddComponent<Image>();
            ring.sprite = RavenSpeech.Ring();
            ring.type = Image.Type.Sliced;
            ring.color = RavenSpeech.Edge;
            ring.raycastTarget = false;

            _next = 0;
            StartThinking();
        }

        private static RectTransform Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static void Stretch(RectTransform r, float l, float b, float rr, float t)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(l, b); r.offsetMax = new Vector2(rr, t);
        }

        // One raven's round avatar: a colored ring, a dark masked disc and
        // the raven's icon, mirrored for Munin.
        private static void Avatar(Transform parent, bool munin, float size, float x)
        {
            Color frame = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
            RectTransform pic = Child(parent, "pic");
            pic.anchorMin = pic.anchorMax = new Vector2(0f, 0.5f);
            pic.pivot = new Vector2(0f, 0.5f);
            pic.anchoredPosition = new Vector2(x, 0f);
            pic.sizeDelta = new Vector2(size, size);

            Image ring = pic.gameObject.AddComponent<Image>();
            ring.sprite = BookArt.Circle;
            ring.color = frame;
            ring.raycastTarget = false;

            RectTransform cut = Child(pic, "cut");
            Stretch(cut, 1.5f, 1.5f, -1.5f, -1.5f);
            Image dark = cut.gameObject.AddComponent<Image>();
            dark.sprite = BookArt.Circle;
            dark.color = new Color(0.03f, 0.035f, 0.045f, 1f);
            dark.raycastTarget = false;
            cut.gameObject.AddComponent<Mask>().showMaskGraphic = true;

            RectTransform faceRt = Child(cut, "face");
            Stretch(faceRt, 2f, 2f, -2f, -2f);
            faceRt.localScale = new Vector3(munin ? -1f : 1f, 1f, 1f);
            Image face = faceRt.gameObject.AddComponent<Image>();
            // The icon is flipped horizontally for Munin, so the two ravens face opposite ways.
            face.sprite = AbilityIcons.For(munin ? "munin" : "hugin", munin);
            face.preserveAspect = true;
            face.raycastTarget = false;
        }

        // The row's glow, trimmed each frame to the band the row occupies.
        private Image Glow(Row r, bool munin, float alpha)
        {
            Color c = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
            RectTransform go = Child(_glows, "glow");
            Stretch(go, 0f, 0f, 0f, 0f);
            Image g = go.gameObject.AddComponent<Image>();
            g.sprite = RavenSpeech.Fill();
            g.type = Image.Type.Sliced;
            g.color = new Color(c.r, c.g, c.b, alpha);
            g.raycastTarget = false;
            // The band component is what trims the glow to the row's slice each frame.
            r.Band = go.gameObject.AddComponent<BandFill>();
            return g;
        }

        private sealed class Row
        {
            public RectTransform Rt, Content;
            public CanvasGroup Cg;
            public Image Glow;
            public BandFill Band;
            public float H, Scale = 1f, Alpha, GlowA;
            public bool Munin;
            // A typing row holds the three thinking dots and has no body text.
            public bool Typing;
            public Image Dot0, Dot1, Dot2;
            public TextMeshProUGUI Body;
        }

        private static void Drop(Row r)
        {
            if (r == null) return;
            if (r.Glow != null) UnityEngine.Object.Destroy(r.Glow.gameObject);
            if (r.Rt != null) UnityEngine.Object.Destroy(r.Rt.gameObject);
        }

        // The shared part of a line row and a typing row: the row itself,
        // its glow and a hidden content group.
        private Row Band(bool munin, string name, float glow)
        {
            // Rows anchor to the top-left and are placed downward from it with negative y in
            // Update.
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
            // Content starts hidden and fades in through Update's lerp.
            r.Cg.alpha = 0f;
            return r;
        }

        private Row AddRow(bool munin, string text, string name = null)
        {
        Row r = Band(munin, "row", 0.34f);

            // Text width is the bubble width minus the 56-unit avatar column and the right
            // padding: 450 - 56 - 18 = 376.
            float textW = Width - 56f - PadR;
            TMP_FontAsset speechFont = RavenSpeech.Font();
            RectTransform trt = Child(r.Content, "text");
            TextMeshProUGUI ct = SpeechCard.NewText(trt.gameObject, speechFont);
            // The font size reuses the right padding value of 18.
            ct.fontSize = PadR; ct.richText = true;
            ct.textWrappingMode = TextWrappingModes.Normal; ct.raycastTarget = false;
            ct.alignment = TextAlignmentOptions.Left;
            ct.color = new Color(0.90f, 0.91f, 0.93f, 1f);
            // The speaker's name in its raven's color, then the line.
            string line = "<b><color=" + (munin ? "#FF6A55" : "#6EC1FF") + ">"
                          + (name ?? (_local || _owner == null ? Plugin.RavenName(munin) : Nicks.Name(_owner, munin)))
                          + ":</color></b> " + RavenSpeech.MarkNames(text);
            ct.text = line;
            r.Body = ct;
            // Measured rather than left to the layout, so a long line cannot
            // overflow into the next row.
            float th = ct.GetPreferredValues(line, textW, 0f).y;
            // Rows are at least 52 tall so the 34-unit avatar always fits.
            r.H = Mathf.Max(52f, th + PadR);
            r.Rt.sizeDelta = new Vector2(Width, r.H);
            r.Content.sizeDelta = new Vector2(Width, r.H);
            // Portrait on the left, text to its right.
            trt.anchorMin = trt.anchorMax = new Vector2(0f, 0.5f);
            trt.pivot = new Vector2(0f, 0.5f);
            trt.anchoredPosition = new Vector2(56f, 0f);
            trt.sizeDelta = new Vector2(textW, th);

            Avatar(r.Content, munin, Pic, 11f);
            _rows.Add(r);
            return r;
        }

        // Three pulsing dots shown while the raven "thinks" before a line,
        // removed the moment the line arrives.
        private Row AddTyping(bool munin)
        {
            Row r = Band(munin, "typing", 0.22f);
            r.Typing = true;
            // The first typing row gets 18 units of height padding, later ones only 12.
            r.H = PicSmall + (_rows.Count == 0 ? PadR : 12f);
            r.Rt.sizeDelta = new Vector2(Width, r.H);
            r.Content.sizeDelta = new Vector2(Width, r.H);

            Avatar(r.Content, munin, PicSmall, 17f);
            Color frame = munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
            var dots = new Image[3];
            for (int i = 0; i < 3; i++)
            {
                RectTransform rt = Child(r.Content, "dot" + i);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = new Vector2(60f + i * 11f, 0f);
                rt.sizeDelta = new Vector2(6f, 6f);
                dots[i] = rt.gameObject.AddComponent<Image>();
                dots[i].sprite = BookArt.Circle;
                dots[i].color = frame;
                dots[i].raycastTarget = false;
            }
            r.Dot0 = dots[0]; r.Dot1 = dots[1]; r.Dot2 = dots[2];
            return r;
        }

        // Before each line appears the raven thinks for a beat, shown as a
        // typing row in the same stack.
        private void StartThinking()
        {
            if (_next >= _lines.Count) return;
            // Any earlier typing row is removed first, so at most one set of dots is shown.
            Drop(_typing);
            _typing = AddTyping(_lines[_next].Munin);
            _thinking = true;
            // While thinking, _at is the moment the line may be said; VoiceLate can hold it past
            // that.
            _at = Time.time + Think(_lines[_next].Text);
        }

        private void Say()
        {
            Line line = _lines[_next];
            // The dots vanish in the same frame the line's row appears.
            Drop(_typing); _typing = null;

            // A cutting line stops the previous line's voice once the
            // overlap has run out.
            if (Cuts(line))
            {
                // The overlap timer only starts when there is a previous voice or row to stop.
                if (_cutVoice != null || _cutRow != null)
                {
                    _cutEndAt = Time.time + CutOverlap;
                    _endVoice = _cutVoice; _endRow = _cutRow;
                    _cutVoice = null; _cutRow = null;
                }
            }

            Row row = AddRow(line.Munin, line.Text, line.Name);
            ToChat(line);

            _thinking = false;
            // _next moves past the spoken line before the timing below, so the checks against
            // _lines.Count look at the line that follows.
            _next++;
            // Hold long enough to read what just landed; the last line is
            // held for at least its full reading time.
            _at = Time.time + After(line.Text, _next >= _lines.Count, 1f);

            // With a voice clip ready, play it from the speaking bird and
            // reveal the words along with it.
            if (_clip != null)
            {
                var voice = BirdOf(line);
                if (voice == null && _owner != null) voice = _owner.gameObject;
                float len = _clip.length;
                GameObject src = null;
                // With voice, the line holds at least the clip's length plus 0.4s. Without a
                // speaker object the clip is destroyed unplayed.
                if (voice != null) { WordReveal.Begin(row.Body, len); src = RavenVoice.Play(voice, _clip, line.Munin); _at = Mathf.Max(_at, Time.time + len + 0.4f); }
                else UnityEngine.Object.Destroy(_clip);
                _clip = null;
            // Outgoing cut: the next line enters while this one is still
            // speaking, timed from the clip's length.
            if (src != null && _next < _lines.Count && Cuts(_lines[_next]))
                {
                    // The cut enters after the clip's length times the share. Example: a 4s clip
                    // with a share of 0.6 cuts in at 2.4s.
                    _cutAt = Time.time + len * CutShare(line.Text);
                    _cutVoice = src; _cutRow = row;
                }
            }
            else if (_next < _lines.Count && Cuts(_lines[_next]))
            {
                // No voice: time the cut from the estimated reading pace.
                _cutAt = Time.time + Pace(line.Text) * CutShare(line.Text);
                // No voice or row is kept here, so Say sets no overlap end and nothing is stopped
                // later.
                _cutVoice = null; _cutRow = null;
            }

            // Perch and crowd talk animate their own birds.
            if (_crowd != null) { CrowdSpeaking(line, Pace(line.Text)); return; }
            if (_perch != null) { _perch.Speaking(line.Munin, Pace(line.Text)); return; }

            // The fireside pair keeps its own turn-taking.
            if (_local && _owner != null && ReferenceEquals(_owner, Player.m_localPlayer))
                Fireside.Line(_owner, line.Munin, Pace(line.Text), _next >= _lines.Count);

            // Open the speaking shoulder raven's beak.
            GameObject who = Shoulder.ModelOf(_owner, line.Munin);
            Animator a = who != null ? who.GetComponentInChildren<Animator>() : null;
            ShoulderLife.TalkOn(a);
            // And wake it for a few seconds.
            ShoulderLife s = Shoulder.LifeOf(_owner, line.Munin);
            if (s != null) s.Wake(4f);
        }

        // Echoes each line into the chat window. Remote and perch lines are
        // only echoed when the local player is within 30m of the speaker.
        private void ToChat(Line l)
        {
            Chat chat = Chat.instance;
            Player me = Player.m_localPlayer;
            // With no owner and no perch nothing identifies a speaker, so nothing is echoed.
            if (chat == null || me == null || (_owner == null && _perch == null)) return;
            if (!_local || _perch != null)
            {
                if (Vector3.Distance(me.transform.position, Where) > 30f) return;
            }

            // A line from another player's raven names that player, so
            // anyone reading knows whose bird it was.
            bool npcQ = !_local && _perch == null && _owner != null;
            string who = "<color=" + (l.Munin ? "#FF6A55" : "#6EC1FF") + ">"
                         + (l.Name ?? (npcQ ? Nicks.Name(_owner, l.Munin) : Plugin.RavenName(l.Munin))) + "</color><color=#8A93A0> → "
                         + (l.To ?? (npcQ ? Nicks.Name(_owner, !l.Munin) : Plugin.RavenName(!l.Munin))) + (_perch != null ? (_perch.GetComponent<NestView>() != null ? Lang.T(" · у гнізді") : Lang.T(" · на жердині")) : _local ? "" : " · " + _owner.GetPlayerName()) + "</color>";
            // Any failure while writing to chat is swallowed so it cannot stop the conversation.
            try
            {
                chat.AddString(who, l.Text, Talker.Type.Normal, false);
                // Resets the chat's private hide timer by reflection so the window shows the new
                // line.
                Traverse.Create(chat).Field("m_hideTimer").SetValue(0f);
            }
            catch
            {
            }
        }

        // Advances the conversation, lays out the rows and places the bubble.
        private void Update()
        {
            // Nothing left to follow.
            if (_owner == null && _perch == null) { Destroy(gameObject); return; }

            // End the talk if a bird taking part is gone.
            if (!_ending && Time.time >= _lookAt)
            {
                // Only local and perch talks check their birds; a remote player's talk plays to
                // its end.
                if (_local || _perch != null)
                {
                    _lookAt = Time.time + 0.25f;
                    bool gone = _crowd != null ? CrowdGone()
                        : _perch != null ? _perch.Bird(false) == null || _perch.Bird(true) == null
                        : !Shoulder.Present(_owner, false) || !Shoulder.Present(_owner, true);
                    // Moving _next past the end keeps StartThinking from adding more lines while
                    // the bubble fades.
                    if (gone) { _ending = true; _next = _lines.Count; }
                }
            }

            // The overlapped cut lands at its own moment.
            if (!_ending && _cutAt > 0f && Time.time >= _cutAt)
            {
                _cutAt = -1f;
                // Thinking is forced with _at set to now, so the next Update says the cutting line
                // at once, voice permitting.
                _thinking = true; _at = Time.time;
            }
            // ... and stops the line it cut into once the overlap ends.
            if (_cutEndAt > 0f && Time.time >= _cutEndAt)
            {
                _cutEndAt = -1f;
                RavenVoice.Cut(_endVoice); _endVoice = null;
                if (_endRow != null) WordReveal.Stop(_endRow.Body);
                _endRow = null;
            }

            if (!_ending && Time.time >= _at)
            {
                if (_thinking)
                {
                    // Thinking stays true while the voice is late, so this check repeats each
                    // frame until it passes.
                    if (!VoiceLate()) Say();
                }
                else if (_next < _lines.Count) StartThinking();
                else _ending = true;
            }

            // A frame-rate independent smoothing factor. Example: at 60 fps it is about 0.14 of
            // the remaining gap per frame.
            float k = 1f - Mathf.Exp(-9f * Time.unscaledDeltaTime);
            int n = _rows.Count;
            float y = 0f;
            for (int i = 0; i < n; i++)
            {
                Row r = _rows[i];
                // Age 0 is the newest row: full size. Age 1 shrinks to 0.86 and dims to 0.62;
                // older rows to 0.8 and 0.45.
                int age = n - 1 - i;
                float sc = age == 0 ? 1f : age == 1 ? 0.86f : 0.8f;
                float dim = age == 0 ? 1f : age == 1 ? 0.62f : 0.45f;
                float gl = age == 0 ? 0.34f : 0.24f;
                r.Scale = Mathf.Lerp(r.Scale, sc, k);
                r.Alpha = Mathf.Lerp(r.Alpha, dim, k);
                r.GlowA = Mathf.Lerp(r.GlowA, gl, k);
                float h = r.H * r.Scale;
                r.Rt.sizeDelta = new Vector2(Width, h);
                r.Rt.anchoredPosition = new Vector2(0f, y);
                r.Content.localScale = new Vector3(r.Scale, r.Scale, 1f);
                r.Cg.alpha = r.Alpha;
                Color gc = r.Glow.color; gc.a = r.GlowA; r.Glow.color = gc;
                // The band is handed the row's top and bottom as positive depths from the bubble's
                // top.
                r.Band.Set(-y, -y + h, 270f);
                y -= h;
            }

            // The thinking dots sit below the rows in the same stack.
            if (_typing != null)
            {
                _typing.Alpha = Mathf.Lerp(_typing.Alpha, 1f, k);
                _typing.Cg.alpha = _typing.Alpha;
                _typing.Rt.anchoredPosition = new Vector2(0f, y);
                _typing.Band.Set(-y, -y + _typing.H, 270f);
                float t = Time.unscaledTime * 6f;
                Pulse(_typing.Dot0, t);
                // A 0.9 phase step between dots at 6 rad/s gives a wave that moves left to right.
                Pulse(_typing.Dot1, t - 0.9f);
                Pulse(_typing.Dot2, t - 1.8f);
                y -= _typing.H;
            }

            // The height never drops below 20 and eases toward the stacked total.
            _height = Mathf.Lerp(_height, Mathf.Max(20f, -y), k);
            _rt.sizeDelta = new Vector2(Width, _height);

            Place(k);
        }

        private static void Pulse(Image dot, float t)
        {
            if (dot == null) return;
            Color c = dot.color;
            c.a = 0.35f + 0.65f * Mathf.Clamp01(Mathf.Sin(t) * 0.5f + 0.5f);
            dot.color = c;
        }

        private void Place(float k)
        {
            Camera cam = Utils.GetMainCamera();
            float s = RavenSpeech.Host.Scale;
            // Fully visible while talking, hidden while ending or while a
            // menu is open; remote bubbles also fade with distance.
                float want = _ending ? 0f : 1f;
            bool barred = InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()
                          || StoreGui.IsVisible() || Game.IsPaused();

            // A missing camera or an open menu hides the bubble but keeps it alive.
            if (cam == null || barred) want = 0f;
            else
            {
                Vector3 head = Anchor;
                Vector3 scr = cam.WorldToScreenPoint(head);
                bool on = scr.z > 0f && scr.x >= 0f && scr.x <= Screen.width
                          && scr.y >= 0f && scr.y <= Screen.height;
                // Behind the camera always hides; a remote bubble also hides when its anchor is
                // off screen.
                if (!(scr.z > 0f) || (!_local && !on)) want = 0f;
                else
                {
                    // Remote bubbles are drawn a little smaller, and the
                    // bubble is kept inside the screen.
                    float s2 = _local ? 1f : 0.85f;
                    transform.localScale = new Vector3(s2, s2, 1f);
                    // Half of the 450 width times the UI scale and the remote shrink, plus a
                    // 4-unit margin, keeps the whole bubble on screen.
                    float halfW = 225f * s * s2;
                    float px = Mathf.Clamp(scr.x, halfW + 4f * s,
                                           Screen.width - halfW - 4f * s);
                    float py = Mathf.Clamp(scr.y, 4f * s,
                                           Screen.height - _height * s * s2 - 4f * s);
                    // Rounded to whole pixels so the text doesn't shimmer while following the
                    // speaker.
                    _rt.position = new Vector3(Mathf.Round(px), Mathf.Round(py), 0f);

                    if (!_local)
                    {
                        Player me = Player.m_localPlayer;
                        float d = Vector3.Distance(me != null ? me.transform.position : cam.transform.position,
                                          Where);
                        // Remote bubbles fade out linearly between 19.5m and 30m, matching the 30m
                        // chat echo limit.
                        want *= 1f - Mathf.InverseLerp(19.5f, 30f, d);
                    }
                }
            }

            _cg.alpha = Mathf.Lerp(_cg.alpha, want, _ending
                ? 1f - Mathf.Exp(-5f * Time.unscaledDeltaTime) : k);
            if (_ending && _cg.alpha < 0.02f)
            {
                // Map entries are removed only if they still point at this bubble, since a newer
                // bubble may have taken the key.
                if (_perch != null)
                {
                    if (ShownPerch.TryGetValue(_perch, out TalkBubble t) && t == this)
                        ShownPerch.Remove(_perch);
                }
                else if (Shown.TryGetValue(_owner, out TalkBubble t) && t == this)
                    Shown.Remove(_owner);
                Destroy(gameObject);
            }
        }

        // Voice request ticket per line, and the clip claimed for the next line.
        private int[] _voice;
        private AudioClip _clip;

        // True while the next line should wait: its voice clip is still being
        // made, or another voice is still speaking nearby. Both waits are
        // capped, after which the line goes on without its voice.
        private bool VoiceLate()
        {
            if (_clip == null && _voice != null && _next < _voice.Length && _voice[_next] >= 0)
            {
                // Take reports 1 for a ready clip and 0 for still pending; any other result drops
                // the ticket.
                int r = RavenVoice.Take(_voice[_next], out AudioClip c);
                if (r == 1)
                {
                    // -1 marks a ticket as used or dropped, so it is not dropped again in
                    // OnDestroy.
                    _clip = c; _voice[_next] = -1;
                }
                else if (r == 0 && Time.time < _at + RavenVoice.MaxWait) return true;
                else { RavenVoice.Drop(_voice[_next]); _voice[_next] = -1; }
            }
            // A line may not start over another voice still speaking nearby,
            // except a cutting line, which is meant to overlap.
            if (_clip != null && !Cuts(_lines[_next]) && RavenVoice.BusyNear(SpeakerAt(_lines[_next])))
            {
                // A voiced line waits up to MaxWait + 6s for nearby speech, then plays unvoiced.
                if (Time.time < _at + RavenVoice.MaxWait + 6f) return true;
                UnityEngine.Object.Destroy(_clip); _clip = null;
            }
            return false;
        }

        // True once any bird of the crowd is destroyed or no longer sits at
        // one of the crowd's perches.
        private bool CrowdGone()
        {
            foreach (GameObject go in _crowd)
            {
                if (go == null) return true;
                bool claimed = false;
                foreach (PerchView v in _crowdPerches)
                {
                    if (v == null) continue;
                    // A bird counts as present only if some crowd perch still holds it.
                    for (int i = 0; i < v.Count && !claimed; i++)
                        if (v.BirdAt(i) == go) claimed = true;
                    if (claimed) break;
                }
                if (!claimed) return true;
            }
            return false;
        }

        private Vector3 SpeakerAt(Line l)
        {
            GameObject bird = BirdOf(l);
            return bird != null ? bird.transform.position : Where;
        }

        private void OnDestroy()
        {
            if (_voice != null)
                foreach (int ticket in _voice)
                    if (ticket >= 0) RavenVoice.Drop(ticket);
            if (_clip != null) Destroy(_clip);
            // A bubble can be destroyed from outside; clear every entry that
            // still points at it or at a destroyed key.
            if (_perch != null || ShownPerch.Count > 0)
            {
                List<PerchView> st = null;
                foreach (var kv in ShownPerch)
                    if (kv.Value == this || kv.Key == null)
                        (st ?? (st = new List<PerchView>())).Add(kv.Key);
                if (st != null) foreach (PerchView v in st) ShownPerch.Remove(v);
            }
            // Player entries are only swept when the owner is destroyed; otherwise Place already
            // removed them.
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
