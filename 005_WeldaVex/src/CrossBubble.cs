/*
 * Shows a scripted exchange between ravens as an on-screen bubble that follows the speakers'
 * heads. Play ends any running bubble that shares a player with the new talk, builds a fresh one
 * under RavenSpeech.Host and registers it in the static Live list, which Busy and LookFor then
 * query. Each frame, Update alternates between a typing row and a spoken row on the _at timer,
 * keeps at most three rows with older ones shrunk and greyed, and eases the shell height to fit.
 * Place then positions the bubble above the owners' heads and draws a thread to each of them. When
 * every line has been said, or an owner is gone or dead, the bubble fades out and removes itself
 * from Live.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace WeldaVex
{
    /// <summary>
    /// One live talk bubble. It is created only through Play, which calls Build before the first
    /// Update runs.
    /// </summary>
    sealed class CrossBubble : MonoBehaviour
    {
        /// <summary>
        /// Width of the bubble and of every row, in canvas units. It is also used to place the
        /// thread feet.
        /// </summary>
        const float Width = 450f;
        /// <summary>
        /// Avatar diameter on spoken rows. PicSmall is used for typing rows and as the horizontal
        /// padding added to measured text.
        /// </summary>
        const float Pic = 30f;
        const float PicSmall = 22f;
        const float Gap = 7f;
        const float PadX = 11f;
        const float PadY = 6f;
        const float Side = 10f;
        const float RowGap = 6f;
        const float Top = 9f;
        const float TextMax = 300f;
        /// <summary>
        /// Second-newest rows are drawn at this scale and alpha. Older rows use OlderScale for
        /// their scale.
        /// </summary>
        const float OldScale = 0.80f;
        const float OlderScale = 0.70f;
        /// <summary>
        /// Multiplier on TalkBubble.Pace for how long a said line stays current.
        /// </summary>
        internal const float Slower = 1.2f;
        const string NickNow = "#FFFFFF";
        const string NickSaid = "#9AA0A9";
        /// <summary>
        /// The most rows kept at once. Say destroys the oldest row beyond this count.
        /// </summary>
        const int Shown = 3;
        /// <summary>
        /// World units added above the averaged head height before projecting the bubble to the
        /// screen.
        /// </summary>
        const float Lift = 0.75f;

        static readonly Color BubbleBase = new Color(0.10f, 0.12f, 0.16f, 0.92f);
        static readonly Color Now = new Color(0.93f, 0.94f, 0.96f, 1f);
        static readonly Color Said = new Color(0.58f, 0.61f, 0.66f, 1f);
        /// <summary>
        /// Every bubble currently running, shared by all instances. Entries leave in Play, Place
        /// and OnDestroy.
        /// </summary>
        static readonly List<CrossBubble> Live = new List<CrossBubble>();

        /// <summary>
        /// Visuals and animation state of one row. Rt is stacked by Update, Content is scaled and
        /// faded as a unit, and Bubble carries the background Bg.
        /// </summary>
        sealed class Row
        {
            public RectTransform Rt;
            public RectTransform Content;
            public RectTransform Bubble;
            public CanvasGroup Cg;
            public Image Bg;
            /// <summary>
            /// Background tint used only while this is the newest row.
            /// </summary>
            public Color Hot;
            public TextMeshProUGUI Body;
            /// <summary>
            /// The same label and text with names coloured grey, swapped in once the row stops
            /// being the newest.
            /// </summary>
            public string SaidText;
            public bool Old;
            /// <summary>
            /// Unscaled bubble height, set by Fit and used by Update for stacking.
            /// </summary>
            public float H;
            public float Scale = 1f;
            /// <summary>
            /// Starts at 0, so each row fades in.
            /// </summary>
            public float Alpha;
            /// <summary>
            /// Set only on typing rows. Update pulses them.
            /// </summary>
            public Image Dot0, Dot1, Dot2;
        }

        // One owner keeps one colour, across every raven of theirs in the talk.
        sealed class Owner
        {
            public Player P;
            public Color C;
            /// <summary>
            /// Fraction of the bubble width where this owner's thread leaves the bottom edge.
            /// </summary>
            public float Foot;
            public bool Right;
            public RectTransform Thread;
            public Image ThreadImg;
        }

        readonly List<Owner> _owners = new List<Owner>();
        readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Maps an index in _whos to an index in _owners. Both ravens of one player share one
        /// owner.
        /// </summary>
        int[] _ownerOf;

        List<CrossTalk.Who> _whos;
        List<CrossTalk.Line> _lines;
        bool _mine, _ending;
        /// <summary>
        /// _next is the line to type next. _said is the line last shown, and stays -1 until the
        /// first line so that LookFor skips the bubble.
        /// </summary>
        int _next, _said = -1;
        /// <summary>
        /// Time at which the next typing or speaking step is due.
        /// </summary>
        float _at;

        bool _thinking;
        Row _typing;

        RectTransform _rt;
        RectTransform _rowsRt;
        RectTransform _threads;
        CanvasGroup _cg;
        /// <summary>
        /// Current shell height, eased toward the content height every frame.
        /// </summary>
        float _height = 40f;

        Vector2 _pos;
        /// <summary>
        /// False until the first placement, so the first position snaps instead of easing in from
        /// the origin.
        /// </summary>
        bool _placed;

        /// <summary>
        /// Null when no name qualifies or the pattern fails to build. Nick then returns text
        /// unchanged.
        /// </summary>
        Regex _nicks;

        internal static bool Busy(Player p)
        {
            // Bubbles that are already fading out no longer count, so a player can join a new talk
            // during the fade.
            foreach (var b in Live) if (b != null && !b._ending && b.Has(p)) return true;
            return false;
        }

        // The model a raven in a live talk should look at: the other party of
        // the line just said. Null when it is not in a talk, or the line is
        // addressed to itself.
        internal static Transform LookFor(Player p, bool munin)
        {
            if (Live.Count == 0 || p == null) return null;
            foreach (var b in Live)
            {
                // Bubbles that have not shown a line yet give no direction.
                if (b == null || b._ending || b._said < 0) continue;
                var l = b._lines[b._said];
                // A participant is matched by player and raven together, so the same player's
                // other raven is not confused with this one.
                int me = -1;
                for (int i = 0; i < b._whos.Count; i++)
                    if (b._whos[i].P == p && b._whos[i].Munin == munin) { me = i; break; }
                if (me < 0) continue;
                // The speaker looks at the addressee, and everyone else looks at the speaker. For
                // whos [A-hugin, B-munin] and a line with Who=0 and To=1, raven 0 looks at whos[1]
                // and raven 1 looks at whos[0].
                int to = me == l.Who ? l.To : l.Who;
                // An addressee out of range, such as -1, or the raven itself gives null. Only the
                // first bubble containing the raven is consulted.
                if (to < 0 || to >= b._whos.Count || to == me) return null;
                var model = Shoulder.ModelOf(b._whos[to].P, b._whos[to].Munin);
                return model != null ? model.transform : null;
            }
            return null;
        }

        internal static void Play(List<CrossTalk.Who> whos, List<CrossTalk.Line> lines, bool mine)
        {
            // Nothing plays without participants, without lines, or without a host canvas to draw
            // under.
            if (whos == null || lines == null || lines.Count == 0 || RavenSpeech.Host == null) return;
            // The loop walks backwards so that RemoveAt does not skip the next entry.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var b = Live[i];
                if (b == null)
                {
                    // Destroyed bubbles compare equal to null in Unity and are pruned here.
                    Live.RemoveAt(i);
                    continue;
                }
                // A new talk ends any running one that shares a player with it,
                // so two bubbles never stand on top of each other.
                foreach (var w in whos)
                    if (b.Has(w.P))
                    {
                        Live.RemoveAt(i);
                        // Destroy also runs OnDestroy later. Removing an entry that is already
                        // gone from Live has no effect.
                        Destroy(b.gameObject);
                        break;
                    }
            }
            var go = new GameObject("RavenWatch_CrossTalk", typeof(RectTransform));
            // Parenting with worldPositionStays false makes the bubble take the host canvas's
            // scale directly.
            go.transform.SetParent(RavenSpeech.Host.transform, false);
            var c = go.AddComponent<CrossBubble>();
            c.Build(whos, lines, mine);
            Live.Add(c);
        }

        bool Has(Player p)
        {
            // Compares players only, so either raven of p makes this true.
            foreach (var w in _whos) if (w.P == p) return true;
            return false;
        }

        // Owner colour keyed to the player name.
        internal static Color OwnerColor(string name)
        {
            // FNV-1a 32-bit hash of the name, so one name maps to the same hue on every client.
            // The hash mod 360 picks the hue, and saturation and value are fixed so all owner
            // colours share brightness.
            uint h = 2166136261u;
            if (name != null)
                foreach (char ch in name)
                {
                    h ^= ch;
                    h *= 16777619u;
                }
            float hue = (h % 360u) / 360f;
            return Color.HSVToRGB(hue, 0.42f, 0.95f);
        }

        /// <summary>
        /// Rich-text colour string without alpha.
        /// </summary>
        static string Hex(Color c) { return "#" + ColorUtility.ToHtmlStringRGB(c); }

        void Build(List<CrossTalk.Who> whos, List<CrossTalk.Line> lines, bool mine)
        {
            _whos = whos;
            _lines = lines;
            _mine = mine;
            _ownerOf = new int[whos.Count];

            for (int i = 0; i < whos.Count; i++)
            {
                // Owners are grouped by player, so a player with two ravens in the talk gets one
                // colour and one thread.
                int k = _owners.FindIndex(x => x.P == whos[i].P);
                if (k < 0)
                {
                    _owners.Add(new Owner { P = whos[i].P, C = OwnerColor(whos[i].P.GetPlayerName()) });
                    k = _owners.Count - 1;
                }
                _ownerOf[i] = k;
            }
            // Only the local player's owner is placed on the right.
            for (int i = 0; i < _owners.Count; i++) _owners[i].Right = _owners[i].P == Player.m_localPlayer;

            // The local player's thread leaves from the right; everyone else
            // is spread across the left.
            int left = 0, n = 0;
            foreach (var o in _owners) if (!o.Right) left++;
            foreach (var o in _owners)
                o.Foot = o.Right ? 0.85f : (left <= 1 ? 0.15f : Mathf.Lerp(0.10f, 0.55f, n++ / (float)(left - 1)));

            _rt = (RectTransform)transform;
            // Anchored at the canvas bottom-left with a bottom-centre pivot, so the position set
            // in Place is the bubble's bottom-centre in screen pixels.
            _rt.anchorMin = _rt.anchorMax = Vector2.zero;
            _rt.pivot = new Vector2(0.5f, 0f);
            _rt.sizeDelta = new Vector2(Width, _height);

            // The bubble never takes input. Its alpha starts at 0 and Place eases it in.
            _cg = gameObject.AddComponent<CanvasGroup>();
            _cg.blocksRaycasts = false;
            _cg.interactable = false;
            _cg.alpha = 0f;

            // Threads are created first, so as earlier siblings they draw behind the shadow, body
            // and frame.
            _threads = Child(transform, "threads");
            Stretch(_threads, 0, 0, 0, 0);
            foreach (var o in _owners)
            {
                o.Thread = Child(_threads, "thread");
                // With the pivot at left-middle, width grows from the foot toward the head and
                // rotation turns about the foot.
                o.Thread.anchorMin = o.Thread.anchorMax = new Vector2(0.5f, 0f);
                o.Thread.pivot = new Vector2(0f, 0.5f);
                o.ThreadImg = o.Thread.gameObject.AddComponent<Image>();
                o.ThreadImg.color = new Color(o.C.r, o.C.g, o.C.b, 0.55f);
                o.ThreadImg.raycastTarget = false;
            }

            var shadow = Child(transform, "shadow");
            // The shadow spills 14 units past each side, 16 below and 8 above the body.
            Stretch(shadow, -14f, -16f, 14f, 8f);
            var sh = shadow.gameObject.AddComponent<Image>();
            sh.sprite = RavenSpeech.Glow();
            sh.color = new Color(0f, 0f, 0f, 0.55f);
            sh.raycastTarget = false;

            var body = Child(transform, "body");
            Stretch(body, 0, 0, 0, 0);
            var bg = body.gameObject.AddComponent<Image>();
            bg.sprite = RavenSpeech.Fill();
            bg.type = Image.Type.Sliced;
            bg.color = new Color(0.035f, 0.045f, 0.06f, 0.94f);
            bg.raycastTarget = false;
            _rowsRt = Child(body, "rows");
            Stretch(_rowsRt, 0, 0, 0, 0);

            // The frame is the last child, so it draws over the rows.
            var frame = Child(transform, "frame");
            Stretch(frame, 0, 0, 0, 0);
            var fr = frame.gameObject.AddComponent<Image>();
            fr.sprite = RavenSpeech.Ring();
            fr.type = Image.Type.Sliced;
            fr.color = RavenSpeech.Edge;
            fr.raycastTarget = false;

            // The name pattern must exist before any row text is built. StartThinking then
            // schedules the first line.
            Nicked();
            _next = 0;
            StartThinking();
        }

        /// <summary>
        /// Removing angle brackets keeps names and text from opening rich-text tags of their own.
        /// </summary>
        static string Esc(string s) { return s.Replace("<", "").Replace(">", ""); }

        // The names and call names of every raven in the talk, longest first,
        // matched as whole words so they can be coloured in the text.
        void Nicked()
        {
            var names = new List<string>();
            foreach (var w in _whos)
            {
                var nm = Esc(Nicks.Name(w.P, w.Munin));
                var call = Esc(Nicks.Call(w.P, w.Munin));
                // Names shorter than two characters are skipped, and a name shared by several
                // ravens is added once.
                if (nm.Length >= 2 && !names.Contains(nm)) names.Add(nm);
                if (call.Length >= 2 && !names.Contains(call)) names.Add(call);
            }
            if (names.Count == 0) return;
            // Longest first, so the alternation prefers the longer name when one name begins with
            // another.
            names.Sort((x, y) => y.Length.CompareTo(x.Length));
            for (int i = 0; i < names.Count; i++) names[i] = Regex.Escape(names[i]);
            // The lookbehind refuses a match right after a letter, a digit, '>', '=' or '#'. The
            // lookahead refuses one before a letter, a digit or '<'. A pattern that fails to build
            // leaves colouring off.
            try { _nicks = new Regex(@"(?<![\p{L}\p{N}>=#])(?:" + string.Join("|", names.ToArray()) + @")(?![\p{L}\p{N}<])"); }
            catch { _nicks = null; }
        }

        string Nick(string words, string hex)
        {
            // $0 is the whole matched name, so the original spelling is kept inside the colour
            // tag.
            return _nicks != null ? _nicks.Replace(words, "<color=" + hex + ">$0</color>") : words;
        }

        // Owner name in their colour, the raven's name, and who it addresses.
        static string Label(CrossTalk.Who w, CrossTalk.Who to)
        {
            // One size-14 line: the owner name in their colour, the raven's name in red for munin
            // or blue otherwise, then an arrow and the addressee. nobr keeps the arrow and the
            // addressee on one line.
            string pn = w.P.GetPlayerName();
            return "<size=14><b><color=" + Hex(OwnerColor(pn)) + ">" + Esc(pn) + "</color></b>"
                 + "<color=#5C6470>  ·  </color><b>" + Nicks.Plain(w.P, w.Munin, w.Munin ? "#FF6A55" : "#6EC1FF") + "</b>"
                 + "<color=#7C8592>  <nobr>→  " + To(w, to) + "</nobr></color></size>";
        }

        // Who a line is addressed to. A raven's name alone is ambiguous across
        // players, so another player's raven also carries its owner's name:
        // as a possessive where one can be formed, otherwise in brackets.
        static string To(CrossTalk.Who w, CrossTalk.Who to)
        {
            // With no addressee, a fixed word addressing everyone is returned.
            if (to == null || to.P == null) return "всім";
            string me = Esc(Nicks.Name(to.P, to.Munin));
            // A raven of the same owner is named alone, since the label already names that player.
            if (to.P == w.P) return me;
            string player = to.P.GetPlayerName();
            string s = Possessive(player);
            // Where no possessive can be formed, the owner name goes in brackets after the raven's
            // name.
            if (s == null) return me + " (" + Esc(player) + ")";
            return s + " " + me;
        }

        // Ukrainian possessive of a purely Cyrillic name, or null where it
        // cannot safely be formed by hand.
        const string Cyr = "абвгґдеєжзиіїйклмнопрстуфхцчшщьюя'ʼ’";
        static string Possessive(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            name = name.Trim();
            // Rejects names that are too short, too long, or equal to their upper-case form.
            if (name.Length < 2 || name.Length > 20 || name == name.ToUpperInvariant()) return null;
            // Any character outside the list, after lowering, rejects the name. Latin letters,
            // digits and spaces therefore all give null.
            foreach (char c in name) if (Cyr.IndexOf(char.ToLowerInvariant(c)) < 0) return null;
            char last = char.ToLowerInvariant(name[name.Length - 1]);
            string stem = name.Substring(0, name.Length - 1);
            // A final а is replaced by ин.
            if (last == 'а') return stem + "ин";
            if (last == 'я')
                return "аеєиіїоуюя".IndexOf(char.ToLowerInvariant(stem[stem.Length - 1])) >= 0 ? stem + "їн" : stem + "ин";
            // A final о or ь is replaced by ів.
            if (last == 'о' || last == 'ь') return stem + "ів";
            if (last == 'й') return stem + "їв";
            if ("еєиіїую'ʼ’".IndexOf(last) >= 0) return null; // ambiguous to do by hand
            // Any other final letter keeps the whole name and gets ів appended.
            return name + "ів";
        }

        static RectTransform Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // With worldPositionStays false, the anchors, sizes and offsets set afterward apply in
            // the parent's local space.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Fills the parent. l and b set offsetMin and rr and t set offsetMax, so negative rr and t
        /// inset from the right and top.
        /// </summary>
        static void Stretch(RectTransform r, float l, float b, float rr, float t)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(l, b);
            r.offsetMax = new Vector2(rr, t);
        }

        /// <summary>
        /// Built in three layers: a disc in the owner colour, an inner disc 2 units smaller that
        /// masks, and the face 1.5 units inside that.
        /// </summary>
        static RectTransform Avatar(Transform parent, bool munin, Color owner, float size)
        {
            var pic = Child(parent, "pic");
            pic.sizeDelta = new Vector2(size, size);
            var ring = pic.gameObject.AddComponent<Image>();
            ring.sprite = TalmeVikShoulders.Disc();
            ring.color = owner;
            ring.raycastTarget = false;

            var cut = Child(pic, "cut");
            Stretch(cut, 2f, 2f, -2f, -2f);
            var cimg = cut.gameObject.AddComponent<Image>();
            cimg.sprite = TalmeVikShoulders.Disc();
            cimg.color = new Color(0.030f, 0.035f, 0.045f, 1f);
            cimg.raycastTarget = false;
            // With showMaskGraphic on, the dark inner disc stays visible and also clips the face
            // to a circle.
            cut.gameObject.AddComponent<Mask>().showMaskGraphic = true;

            var face = Child(cut, "face");
            Stretch(face, 1.5f, 1.5f, -1.5f, -1.5f);
            // A munin face is mirrored horizontally.
            face.localScale = new Vector3(munin ? -1f : 1f, 1f, 1f);
            var fimg = face.gameObject.AddComponent<Image>();
            fimg.sprite = AbilityIcons.For(munin ? "munin" : "hugin", munin);
            fimg.preserveAspect = true;
            fimg.raycastTarget = false;
            return pic;
        }

        // A row sits on its owner's side: right for the local player, left
        // for everyone else, with the avatar on the outer edge.
        Row Band(int who, string name, float pic)
        {
            var own = _owners[_ownerOf[who]];
            float edge = own.Right ? 1f : 0f;

            var row = new Row();
            row.Rt = Child(_rowsRt, name);
            row.Rt.anchorMin = row.Rt.anchorMax = new Vector2(0f, 1f);
            row.Rt.pivot = new Vector2(0f, 1f);

            row.Content = Child(row.Rt, "content");
            row.Content.anchorMin = row.Content.anchorMax = new Vector2(edge, 1f);
            row.Content.pivot = new Vector2(edge, 1f);
            // Content is inset by Side from its edge: -10 on the right, +10 on the left.
            row.Content.anchoredPosition = new Vector2(own.Right ? -Side : Side, 0f);
            row.Cg = row.Content.gameObject.AddComponent<CanvasGroup>();
            row.Cg.alpha = 0f;

            var av = Avatar(row.Content, _whos[who].Munin, own.C, pic);
            av.anchorMin = av.anchorMax = av.pivot = new Vector2(edge, 0f);
            av.anchoredPosition = Vector2.zero;

            row.Bubble = Child(row.Content, "bubble");
            row.Bubble.anchorMin = row.Bubble.anchorMax = row.Bubble.pivot = new Vector2(edge, 0f);
            // The bubble starts past the avatar, pic plus Gap from the edge, which is 37 units on
            // a spoken row.
            row.Bubble.anchoredPosition = new Vector2(own.Right ? -(pic + Gap) : pic + Gap, 0f);
            row.Bg = row.Bubble.gameObject.AddComponent<Image>();
            row.Bg.sprite = RavenSpeech.Fill();
            row.Bg.type = Image.Type.Sliced;
            row.Bg.raycastTarget = false;
            row.Bg.color = BubbleBase;
            // The newest-row tint is 24% of the way from the base colour to the owner colour, at
            // alpha 0.95.
            var hot = Color.Lerp(BubbleBase, own.C, 0.24f);
            hot.a = 0.95f;
            row.Hot = hot;
            // As the first sibling, the bubble draws beneath the avatar.
            row.Bubble.SetAsFirstSibling();
            return row;
        }

        /// <summary>
        /// The row rect includes RowGap below. The content width is avatar plus gap plus bubble, so
        /// a 200-wide spoken bubble gives a content width of 30+7+200=237.
        /// </summary>
        static void Fit(Row r, float bubbleW, float h, float pic)
        {
            r.H = h;
            r.Rt.sizeDelta = new Vector2(Width, h + RowGap);
            r.Content.sizeDelta = new Vector2(pic + Gap + bubbleW, h);
            r.Bubble.sizeDelta = new Vector2(bubbleW, h);
        }

        Row AddRow(CrossTalk.Line l)
        {
            var w = _whos[l.Who];
            // A missing, out-of-range or self-addressed target becomes null, so To prints the word
            // for everyone.
            CrossTalk.Who to = l.To >= 0 && l.To < _whos.Count && l.To != l.Who ? _whos[l.To] : null;
            var row = Band(l.Who, "row", Pic);

            var text = Child(row.Bubble, "text");
            Stretch(text, PadX, RowGap, -PadX, -RowGap);
            row.Body = SpeechCard.NewText(text.gameObject, RavenSpeech.Font(false));
            row.Body.fontSize = 17f;
            row.Body.richText = true;
            row.Body.textWrappingMode = TextWrappingModes.Normal;
            row.Body.raycastTarget = false;
            row.Body.color = Now;
            // Text aligns toward the owner's side.
            row.Body.alignment = _owners[_ownerOf[l.Who]].Right ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft;

            string said = RavenSpeech.MarkNames(l.Text), label = Label(w, to);
            // The two versions differ only in the colour of name highlights. Building both now
            // means aging a row needs no second regex pass.
            string hotText = label + "\n" + Nick(said, NickNow);
            row.SaidText = label + "\n" + Nick(said, NickSaid);
            row.Body.text = hotText;

            // Measured at a width of at most 300 with unlimited height. For a preferred width of
            // 180.3, tw is 181+2=183, the bubble is 183+22=205 wide, and the height is the text
            // height plus 12, but at least 30.
            var want = row.Body.GetPreferredValues(hotText, TextMax, 0f);
            float tw = Mathf.Min(TextMax, Mathf.Ceil(want.x) + 2f);
            float th = Mathf.Ceil(want.y);
            Fit(row, tw + PicSmall, Mathf.Max(Pic, th + PadY * 2f), Pic);

            _rows.Add(row);
            return row;
        }

        // A typing row: the next speaker's name followed by three pulsing dots.
        Row AddTyping(int who)
        {
            var row = Band(who, "typing", PicSmall);

            // Their own name, small and grey, where the words will go; no
            // arrow, since nobody is being addressed yet.
            var who_ = Child(row.Bubble, "name");
            who_.anchorMin = who_.anchorMax = who_.pivot = new Vector2(0f, 0.5f);
            var name = SpeechCard.NewText(who_.gameObject, RavenSpeech.Font(false));
            name.fontSize = 14f;
            name.richText = false;
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.raycastTarget = false;
            name.color = new Color(0.62f, 0.66f, 0.72f, 1f);
            name.alignment = TextAlignmentOptions.MidlineLeft;
            name.text = Esc(Nicks.Name(_whos[who].P, _whos[who].Munin));
            // Name width is measured unwrapped, rounded up, plus 1.
            var w = Mathf.Ceil(name.GetPreferredValues(name.text).x) + 1f;
            who_.sizeDelta = new Vector2(w, 20f);
            who_.anchoredPosition = new Vector2(PadX, 0f);

            var dots = Child(row.Bubble, "dots");
            dots.anchorMin = dots.anchorMax = dots.pivot = new Vector2(0f, 0.5f);
            dots.sizeDelta = new Vector2(28f, 8f);
            dots.anchoredPosition = new Vector2(PadX + w + 7f, 0f);
            var d = new Image[3];
            for (int i = 0; i < 3; i++)
            {
                var dot = Child(dots, "dot" + i);
                dot.anchorMin = dot.anchorMax = new Vector2(0f, 0.5f);
                dot.pivot = new Vector2(0.5f, 0.5f);
                // Dot centres sit at 3, 13 and 23 inside the dots rect.
                dot.anchoredPosition = new Vector2(3f + i * 10f, 0f);
                dot.sizeDelta = new Vector2(5f, 5f);
                d[i] = dot.gameObject.AddComponent<Image>();
                d[i].sprite = TalmeVikShoulders.Disc();
                d[i].color = new Color(OlderScale, 0.74f, OldScale, 1f);
                d[i].raycastTarget = false;
            }
            row.Dot0 = d[0];
            row.Dot1 = d[1];
            row.Dot2 = d[2];

            // Width is padding, name, a 7-unit gap, 26 for the dots, and padding. A 60-wide name
            // gives 11+60+7+26+11=115. The height is fixed at 24.
            Fit(row, PadX + w + 7f + 26f + PadX, 24f, PicSmall);
            return row;
        }

        static void Drop(Row r)
        {
            // Destroying the root removes the whole row. A null row is ignored, so clearing an
            // absent typing row is harmless.
            if (r != null && r.Rt != null) Destroy(r.Rt.gameObject);
        }

        void StartThinking()
        {
            // Past the last line nothing is scheduled. Update then ends the talk on the next due
            // time.
            if (_next >= _lines.Count) return;
            // Any earlier typing row is replaced.
            Drop(_typing);
            _typing = AddTyping(_lines[_next].Who);
            _thinking = true;

            // A longer line takes a little longer to type, within bounds.
            _at = Time.time + Mathf.Clamp(0.6f + _lines[_next].Text.Length / 90f, 0.8f, 1.8f);
        }

        void Say()
        {
            var l = _lines[_next];
            Drop(_typing);
            _typing = null;
            AddRow(l);
            // Rows stay oldest-first, and Update derives each row's age from its position, so
            // trimming from the front keeps that order.
            while (_rows.Count > Shown) { Drop(_rows[0]); _rows.RemoveAt(0); }
            ToChat(l);
            // _said is set before _next advances, so LookFor sees the line just shown.
            _said = _next;
            _thinking = false;
            _next++;

            // The line is held for Pace times 1.2 seconds, plus 2 seconds after the last line
            // before Update starts ending.
            _at = Time.time + TalkBubble.Pace(l.Text) * Slower + (_next >= _lines.Count ? 2.0f : 0f);

            // The speaker's model plays its talking animation.
            var w = _whos[l.Who];
            var model = Shoulder.ModelOf(w.P, w.Munin);
            var anim = model != null ? model.GetComponentInChildren<Animator>() : null;
            ShoulderLife.TalkOn(anim);

            // Every raven in the talk stays awake while the line is shown.
            foreach (var p in _whos)
                if (Shoulder.LifeOf(p.P, p.Munin) is var life && life != null)
                    life.Wake(Mathf.Max(4f, TalkBubble.Pace(l.Text) * Slower + 1f));
        }

        void ToChat(CrossTalk.Line l)
        {
            var chat = Chat.instance;
            var local = Player.m_localPlayer;
            if (chat == null || local == null) return;

            // Somebody far from a talk that is not their own did not hear it.
            if (!_mine && Vector3.Distance(local.transform.position, Middle()) > 30f) return;

            // Unlike AddRow, this passes the addressee even when a raven addresses itself.
            ChatLine(_whos[l.Who], l.To >= 0 && l.To < _whos.Count ? _whos[l.To] : null, l.Text);
        }

        internal static void ChatLine(CrossTalk.Who w, CrossTalk.Who to, string text)
        {
            var chat = Chat.instance;
            // Nothing is written if the speaker or a given addressee has no player.
            if (chat == null || w.P == null || (to != null && to.P == null)) return;

            string tag = "<b><color=" + Hex(OwnerColor(w.P.GetPlayerName())) + ">" + Esc(w.P.GetPlayerName()) + "</color></b>"
                       + "<color=#5C6470> · </color>"
                       + Nicks.Plain(w.P, w.Munin, w.Munin ? "#FF6A55" : "#6EC1FF")
                       // Who they are talking to, same as the bubble says it.
                       + "<color=#8A93A0> → " + To(w, to) + "</color>";

            try
            {
                chat.AddString(tag, text, Talker.Type.Normal, false);
                // The chat's private hide timer is reset through Harmony's Traverse, so the chat
                // window shows the new line. Any failure only skips the line.
                Traverse.Create(chat).Field("m_hideTimer").SetValue(0f);
            }
            catch { }
        }

        Vector3 Middle()
        {
            var avg = Vector3.zero;
            int n = 0;
            foreach (var o in _owners)
                if (o.P != null) { avg += o.P.transform.position; n++; }
            // Average over owners that still exist, or zero when none do.
            return n > 0 ? avg / n : Vector3.zero;
        }

        // Roughly head height above a player.
        static Vector3 HeadOf(Player p) { return p.transform.position + Vector3.up * 2.1f; }

        void Update()
        {
            // Any owner gone or dead ends the talk at once, and setting _next past the end stops
            // further typing.
            foreach (var o in _owners)
                if (o.P == null || o.P.IsDead())
                {
                    _ending = true;
                    _next = _lines.Count;
                    break;
                }

            // The timer steps a small state machine: a finished typing wait says the line, a
            // finished hold types the next line, and a finished final hold starts the fade.
            if (!_ending && Time.time >= _at)
            {
                if (_thinking) Say();
                else if (_next < _lines.Count) StartThinking();
                else _ending = true;
            }

            // Frame-rate independent easing on unscaled time, so it keeps running while the game
            // is paused. At 60 fps, k is about 0.139 and kShell about 0.341.
            float k = 1f - Mathf.Exp(-9f * Time.unscaledDeltaTime);
            float kShell = 1f - Mathf.Exp(-25f * Time.unscaledDeltaTime);

            int n = _rows.Count;
            // Rows stack downward from Top below the body's top edge, so y grows more negative.
            float y = -Top;
            for (int i = 0; i < n; i++)
            {
                var r = _rows[i];
                // The last row in the list is the newest, at age 0.
                int age = n - 1 - i;
                float want = age == 0 ? 1f : (age == 1 ? OldScale : OlderScale);
                // The target scale is 1, 0.8 or 0.7 by age, and the target alpha is 1, 0.8 or 0.6.
                float wantA = age == 0 ? 1f : (age == 1 ? OldScale : 0.60f);

                r.Scale = Mathf.Lerp(r.Scale, want, k);
                // The newest row fades at the faster shell rate.
                r.Alpha = Mathf.Lerp(r.Alpha, wantA, age == 0 ? kShell : k);

                // The grey-names text is swapped in once, the first frame a row is no longer
                // newest.
                if (age > 0 && !r.Old && r.Body != null)
                {
                    r.Old = true;
                    r.Body.text = r.SaidText;
                }
                if (r.Body != null) r.Body.color = Color.Lerp(r.Body.color, age == 0 ? Now : Said, k);
                if (r.Bg != null) r.Bg.color = Color.Lerp(r.Bg.color, age == 0 ? r.Hot : BubbleBase, k);

                // Spacing shrinks with scale. A row with H of 42 at scale 0.8 takes
                // (42+6)*0.8=38.4.
                float rowH = (r.H + RowGap) * r.Scale;
                r.Rt.sizeDelta = new Vector2(Width, rowH);
                r.Rt.anchoredPosition = new Vector2(0f, y);
                r.Content.localScale = new Vector3(r.Scale, r.Scale, 1f);
                r.Cg.alpha = r.Alpha;
                y -= rowH;
            }

            if (_typing != null)
            {
                _typing.Alpha = Mathf.Lerp(_typing.Alpha, 1f, k);
                _typing.Cg.alpha = _typing.Alpha;
                // The typing row sits below all said rows and is never scaled.
                _typing.Rt.anchoredPosition = new Vector2(0f, y);
                float t = Time.unscaledTime * 6f;
                Pulse(_typing.Dot0, t);
                Pulse(_typing.Dot1, t - 0.9f);
                // At 6 rad/s, a 0.9 offset puts each dot 0.15 s behind the one before.
                Pulse(_typing.Dot2, t - 1.8f);
                y -= _typing.H + RowGap;
            }

            // Content height plus Top without the trailing gap, but at least 39. The shell grows
            // fast and shrinks slowly.
            float want2 = Mathf.Max(39f, -y + Top - RowGap);
            _height = Mathf.Lerp(_height, want2, want2 > _height ? kShell : k);
            _rt.sizeDelta = new Vector2(Width, _height);

            Place(k);
        }

        static void Pulse(Image dot, float t)
        {
            if (dot == null) return;
            var c = dot.color;
            // Dot alpha swings between 0.35 and 1.
            c.a = 0.35f + 0.65f * Mathf.Clamp01(Mathf.Sin(t) * 0.5f + 0.5f);
            dot.color = c;
        }

        // In screen space above the middle of the owners' heads, clamped to
        // the screen. Hidden behind menus; someone else's talk fades with
        // distance and vanishes when off screen.
        void Place(float k)
        {
            var cam = Utils.GetMainCamera();
            // Host.Scale converts canvas units into screen pixels for clamping and threads.
            float scale = RavenSpeech.Host.Scale;
            float wantA = _ending ? 0f : 1f;

            bool hidden = InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()
                || StoreGui.IsVisible() || Game.IsPaused();

            // Someone else's talk is drawn a little smaller.
            float apparent = _mine ? 1.0f : 0.85f;
            if (cam == null || hidden)
                wantA = 0f;
            else
            {
                Vector3 mouth = Vector3.zero;
                int n = 0;
                foreach (var o in _owners)
                    if (o.P != null) { mouth += HeadOf(o.P); n++; }
                if (n == 0)
                    wantA = 0f;
                else
                {
                    // The average of the remaining owners' heads, lifted by Lift.
                    mouth = mouth / n + Vector3.up * Lift;
                    Vector3 sp = cam.WorldToScreenPoint(mouth);
                    bool on = sp.z > 0f && sp.x >= 0f && sp.x <= Screen.width && sp.y >= 0f && sp.y <= Screen.height;
                    // Behind the camera always hides the bubble. Someone else's talk also hides
                    // when off screen, while the local player's own talk stays, clamped to the
                    // edge.
                    if (sp.z <= 0f || (!_mine && !on))
                        wantA = 0f;
                    else
                    {
                        transform.localScale = new Vector3(apparent, apparent, 1f);
                        float halfW = Width * 0.5f * scale * apparent;
                        // Keeps the whole bubble on screen with a 4-pixel scaled margin. x uses
                        // half the width because the pivot is centred, and y uses the height from
                        // the bottom. At scale 1 and apparent 0.85, halfW is 191.25.
                        var want = new Vector2(
                            Mathf.Clamp(sp.x, halfW + 4f * scale, Screen.width - halfW - 4f * scale),
                            Mathf.Clamp(sp.y, 4f * scale, Screen.height - _height * scale * apparent - 4f * scale));

                        // Snaps on the first placement, then eases at rate 6. The position is
                        // rounded to whole pixels.
                        _pos = _placed ? Vector2.Lerp(_pos, want, 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime)) : want;
                        _placed = true;
                        _rt.position = new Vector3(Mathf.Round(_pos.x), Mathf.Round(_pos.y), 0f);

                        if (!_mine)
                        {
                            var me = Player.m_localPlayer;
                            float d = Vector3.Distance(me != null ? me.transform.position : cam.transform.position, Middle());
                            // Measured from the local player, or the camera if there is none.
                            // Alpha is 0.95 up to 6 units, falls linearly to 0.30 at 18, stays
                            // 0.30 to 30, and is zero beyond.
                            wantA *= d > 30f ? 0f : Mathf.Lerp(0.95f, 0.30f, Mathf.InverseLerp(6f, 18f, d));
                        }

                        Threads(cam, scale * apparent);
                    }
                }
            }

            // Fades out at rate 5 while ending. Below 0.02 the bubble leaves Live and is
            // destroyed.
            _cg.alpha = Mathf.Lerp(_cg.alpha, wantA, _ending ? 1f - Mathf.Exp(-5f * Time.unscaledDeltaTime) : k);
            if (_ending && _cg.alpha < 0.02f)
            {
                Live.Remove(this);
                Destroy(gameObject);
            }
        }

        // A thin straight line from the bubble's bottom edge down to each
        // owner's head. Hidden when the head is behind the camera, above the
        // bubble, or too close to it.
        void Threads(Camera cam, float scale)
        {
            foreach (var o in _owners)
            {
                if (o.Thread == null) continue;
                Vector3 head = o.P != null ? cam.WorldToScreenPoint(HeadOf(o.P)) : Vector3.zero;
                if (o.P == null || head.z <= 0f) { o.ThreadImg.enabled = false; continue; }

                // The foot is offset from the bubble centre by (Foot − 0.5) of the scaled width.
                // Foot 0.85 at scale 1 gives 157.5 pixels right, 2 pixels above the bottom edge.
                var from = new Vector2(_rt.position.x + (o.Foot - 0.5f) * Width * scale, _rt.position.y + 2f * scale);
                var d = new Vector2(head.x, head.y) - from;
                float len = d.magnitude;

                // Threads shorter than 6 scaled pixels are hidden, and so are heads above the
                // foot.
                if (len < 6f * scale || head.y > from.y) { o.ThreadImg.enabled = false; continue; }

                o.ThreadImg.enabled = true;
                o.Thread.position = new Vector3(from.x, from.y, 0f);
                // Length is divided by scale because sizeDelta is in canvas units. The rotation
                // follows the foot-to-head direction.
                o.Thread.sizeDelta = new Vector2(len / scale, 1.6f);
                o.Thread.rotation = Quaternion.Euler(0, 0,
                    Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            }
        }

        /// <summary>
        /// Keeps Live consistent however the bubble is destroyed.
        /// </summary>
        void OnDestroy() { Live.Remove(this); }
    }
}
