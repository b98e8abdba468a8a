/*
 * Builds and animates one on-screen speech card for a raven or guide speaker. Make assembles the
 * layered UI (shadow, tinted fill, frame, masked portrait, rich text and a dock arrow) and
 * measures the card's size once from its text. Each frame Place must run before Move. Place
 * decides lifetime, whether the card sits over the talker's head or docks, and its fade, then
 * stores Target, W, H, the screen point and the previous dock state. Move eases the card toward
 * Target and draws the dock flash, the mocking pulse and wobble, and the arrow. Typing shows
 * cycling dots until Reveal puts back the full text, and End starts a fade after which Dead is
 * set.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal sealed class SpeechCard : MonoBehaviour
    {
        /// <summary>
        /// Height in world units added above the followed head transform when choosing the anchor;
        /// Move also uses it as the base alpha of the pulsing frame on mocking cards.
        /// </summary>
        internal const float OverRaven = 0.45f;

        /// <summary>
        /// Base alpha of the speaker-coloured fill layer; the dock flash raises it up to 0.55.
        /// </summary>
        private const float SideGlow = 0.22f;
        internal GameObject Talker;
        /// <summary>
        /// Top-left screen position chosen by Place and read by Move; W and H are the scaled card
        /// size from the same pass.
        /// </summary>
        internal Vector2 Target;
        /// <summary>
        /// True while the anchor is in front of the camera, inside the screen margin and within
        /// Range.
        /// </summary>
        internal bool Over;
        internal float W, H;
        /// <summary>
        /// Anchor screen point and the Docked value from before the latest Place, kept so Move can
        /// aim the arrow and spot the frame docking begins.
        /// </summary>
        Vector3 _sp = Vector3.zero; bool _wasDocked = false;
        internal Vector3 Offset;
        /// <summary>
        /// Optional head lookup; when it is null, returns null or throws, the talker position plus
        /// Offset is used instead.
        /// </summary>
        internal Func<Transform> Follow;

        /// <summary>
        /// Distance beyond which the card is not shown over the talker; it also sets where distance
        /// fading starts.
        /// </summary>
        internal float Range;
        /// <summary>
        /// Dead is set only after an ending card has faded below 0.02 alpha; Older dims a shown
        /// card to 60 percent.
        /// </summary>
        internal bool Dockable, Docked, Older, Ending, Dead;

        internal string Text;
        internal float Height;
        float _width;
        bool _munin;
        Color _own;
        bool _mock;
        float _born;
        /// <summary>
        /// _until is the Time.time at which the card ends; _held is how much unseen time has
        /// already been added to it, capped at 15 seconds.
        /// </summary>
        float _until, _held;
        RectTransform _rt, _arrowRt;
        CanvasGroup _cg;
        Image _frame, _arrow, _side;
        Vector2 _pos, _goal;
        bool _placed;
        Raven _raven;
        bool _ravenLooked;
        TextMeshProUGUI _body;
        /// <summary>
        /// _full is the complete styled text, _head only the coloured name prefix shown while dots
        /// play, and _tone the speaker colour.
        /// </summary>
        string _full, _head, _tone;
        bool _typing, _revealed;
        float _dotAt;
        int _dots;
        /// <summary>
        /// Distance fade factor from Place, multiplied into the target alpha.
        /// </summary>
        float _far = 1f;
        /// <summary>
        /// Unscaled time the dock flash started, or -1 while none has played.
        /// </summary>
        float _flashAt = -1f;

        internal bool IsMunin => _munin;

        internal static SpeechCard Make(Transform parent, bool munin, string name, string text)
        {
            var go = new GameObject(munin ? "Munin" : "Hugin", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var c = go.AddComponent<SpeechCard>();
            c._munin = munin;
            // Three zero-width spaces anywhere in the text mark a mocking line; they are removed
            // and the start time is kept for the pulse and wobble.
            c._mock = text != null && text.IndexOf("\u200B\u200B\u200B", StringComparison.Ordinal) >= 0;
            if (c._mock)
            {
                text = text.Replace("\u200B\u200B\u200B", "");
                c._born = Time.unscaledTime;
            }
            c.Text = text;
            c._rt = (RectTransform)go.transform;
            // Bottom-left anchors with a top-left pivot make the position equal to the card's
            // top-left corner in screen pixels, which the clamps in Place rely on.
            c._rt.anchorMin = c._rt.anchorMax = Vector2.zero;
            c._rt.pivot = new Vector2(0f, 1f);
            c._cg = go.AddComponent<CanvasGroup>();
            c._cg.blocksRaycasts = false;
            c._cg.interactable = false;
            c._cg.alpha = 0f;

            // A speaker whose tag-stripped name matches the translated guide name gets the guide
            // colour and portrait instead of Hugin's or Munin's.
            bool isGuide = StripTags(name) == Lang.T("Провідник");
            var own = isGuide ? RavenSpeech.GuideFrame : munin ? RavenSpeech.MuninFrame : RavenSpeech.HuginFrame;
            // Mocking cards take the mock colour for frame and fill, while the portrait rim and
            // arrow keep the speaker colour.
            c._own = c._mock ? RavenSpeech.MockFrame : own;

            var sh = Child(go.transform, "shadow");
            sh.anchorMin = Vector2.zero;
            sh.anchorMax = Vector2.one;
            sh.offsetMin = new Vector2(-14f, -18f);
            sh.offsetMax = new Vector2(14f, 8f);
            var shadow = sh.gameObject.AddComponent<Image>();
            shadow.sprite = RavenSpeech.Glow();
            shadow.color = new Color(0f, 0f, 0f, 0.35f);
            shadow.raycastTarget = false;

            var bg = Child(go.transform, "bg");
            bg.anchorMin = Vector2.zero;
            bg.anchorMax = Vector2.one;
            bg.offsetMin = bg.offsetMax = Vector2.zero;
            var image = bg.gameObject.AddComponent<Image>();
            image.sprite = RavenSpeech.Fill();
            image.type = Image.Type.Sliced;
            image.color = new Color(0.040f, 0.045f, 0.050f, 0.64f);
            image.raycastTarget = false;

            var sd = Child(bg, "side");
            sd.anchorMin = Vector2.zero;
            sd.anchorMax = Vector2.one;
            sd.offsetMin = sd.offsetMax = Vector2.zero;
            c._side = sd.gameObject.AddComponent<Image>();
            c._side.sprite = RavenSpeech.Fill();
            c._side.type = Image.Type.Sliced;
            c._side.color = new Color(c._own.r, c._own.g, c._own.b, SideGlow);
            c._side.raycastTarget = false;

            var tail = sd.gameObject.AddComponent<BandFill>();

            var fr = Child(go.transform, "frame");
            fr.anchorMin = Vector2.zero;
            fr.anchorMax = Vector2.one;
            fr.offsetMin = fr.offsetMax = Vector2.zero;
            c._frame = fr.gameObject.AddComponent<Image>();
            c._frame.sprite = RavenSpeech.Ring();
            c._frame.type = Image.Type.Sliced;
            c._frame.color = RavenSpeech.Edge;
            c._frame.raycastTarget = false;

            var pic = Child(go.transform, "pic");
            pic.anchorMin = pic.anchorMax = new Vector2(0f, 0.5f);
            pic.pivot = new Vector2(0f, 0.5f);
            pic.anchoredPosition = new Vector2(7f, 0f);
            pic.sizeDelta = new Vector2(30f, 30f);
            var rim = pic.gameObject.AddComponent<Image>();
            rim.sprite = BookArt.Circle;
            rim.color = isGuide ? RavenSpeech.GuideFrame : own;
            rim.raycastTarget = false;

            var cut = Child(pic, "cut");
            cut.anchorMin = Vector2.zero;
            cut.anchorMax = Vector2.one;
            cut.offsetMin = new Vector2(1.5f, 1.5f);
            cut.offsetMax = new Vector2(-1.5f, -1.5f);
            var bed = cut.gameObject.AddComponent<Image>();
            bed.sprite = BookArt.Circle;
            bed.color = new Color(0.030f, 0.035f, 0.045f, 1f);
            bed.raycastTarget = false;
            // The inner circle masks the portrait so the face is clipped to a disc inside the
            // coloured rim.
            cut.gameObject.AddComponent<Mask>().showMaskGraphic = true;

            var face = Child(cut, "face");
            face.anchorMin = Vector2.zero;
            face.anchorMax = Vector2.one;
            face.offsetMin = new Vector2(2f, 2f);
            face.offsetMax = new Vector2(-2f, -2f);
            // Munin's portrait is mirrored horizontally; the guide's never is.
            face.localScale = new Vector3(munin && !isGuide ? -1f : 1f, 1f, 1f);
            var fi = face.gameObject.AddComponent<Image>();
            fi.sprite = AbilityIcons.For(isGuide ? "guide" : munin ? "munin" : "hugin",
                isGuide ? false : munin);
            fi.preserveAspect = true;
            fi.raycastTarget = false;

            string raw = StripTags(name);
            // If the name is empty once tags are removed, the plugin's raven name is used.
            if (raw.Length == 0) raw = Plugin.RavenName(munin);
            string glozya = c._mock ? " <i><color=#C4E83A>" + Lang.T("глузує") + "</color></i>" : "";
            string styled = "<b><color=" + (isGuide ? "#FFB84D" : munin ? "#FF6A55" : "#6EC1FF") + ">"
                + raw + "</color></b>"
                + glozya
                + "<b><color=" + (isGuide ? "#FFB84D" : munin ? "#FF6A55" : "#6EC1FF") + ">:</color></b> "
                + RavenSpeech.MarkNames(text);
            var body = Label(go.transform, "text", RavenSpeech.Font(), 15.5f,
                FontStyles.Normal);
            body.text = styled;
            body.color = new Color(0.90f, 0.91f, 0.93f, 1f);
            c._body = body;
            c._full = styled;
            c._tone = isGuide ? "#FFB84D" : munin ? "#FF6A55" : "#6EC1FF";
            // Same prefix as in the styled text, so switching between dots and the full line keeps
            // the name steady.
            c._head = "<b><color=" + c._tone + ">" + raw + "</color></b>" + glozya
                + "<b><color=" + c._tone + ">:</color></b> ";
            body.lineSpacing = 2f;

            const float maxW = 470f;
            const float minW = 120f;
            // Width is measured up to 470 and clamped to at least 120, then height is measured at
            // that width. Example: natural width 100 gives textW 120 and card width 46+120+18=184,
            // leaving 46 on the left for the portrait; height is at least 42.
            Vector2 nat = body.GetPreferredValues(styled, maxW, 0f);
            float textW = Mathf.Clamp(nat.x + 2f, minW, maxW);
            float textH = body.GetPreferredValues(styled, textW, 0f).y;
            c.Height = Mathf.Max(42f, textH + 14f);
            c._width = 46f + textW + 18f;

            var tc = body.rectTransform;
            tc.anchorMin = tc.anchorMax = new Vector2(0f, 0.5f);
            tc.pivot = new Vector2(0f, 0.5f);
            tc.anchoredPosition = new Vector2(46f, 0f);
            tc.sizeDelta = new Vector2(textW, textH);
            body.alignment = TextAlignmentOptions.MidlineLeft;

            c._rt.sizeDelta = new Vector2(c._width, c.Height);
            tail.Set(0f, c.Height + 10f, Mathf.Min(c._width * 0.35f, 170f));

            // Arrow sits just outside the right edge and stays hidden until the card docks.
            var ar = Child(go.transform, "arrow");
            c._arrowRt = ar;
            ar.anchorMin = ar.anchorMax = new Vector2(1f, 0.5f);
            ar.sizeDelta = new Vector2(14f, 9f);
            ar.anchoredPosition = new Vector2(14f, 0f);
            c._arrow = ar.gameObject.AddComponent<Image>();
            c._arrow.sprite = RavenSpeech.Arrow();
            c._arrow.color = own;
            c._arrow.raycastTarget = false;
            ar.gameObject.SetActive(false);

            return c;
        }

        static RectTransform Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        internal static TextMeshProUGUI NewText(GameObject go, TMP_FontAsset font)
        {
            // With a font given and the object active, the object is switched off while the text
            // component is added and given its font, then switched back on; an inactive object
            // stays inactive.
            bool cycle = go.activeSelf && font != null;
            if (cycle) go.SetActive(false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            if (cycle) go.SetActive(true);
            return t;
        }

        static TextMeshProUGUI Label(Transform parent, string name, TMP_FontAsset font, float size,
            FontStyles style)
        {
            var rt = Child(parent, name);
            var t = NewText(rt.gameObject, font);
            t.fontSize = size;
            t.fontStyle = style;
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.raycastTarget = false;
            t.alignment = TextAlignmentOptions.TopLeft;
            t.outlineWidth = 0f;
            return t;
        }

        static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Removes every span between angle brackets, so rich-text tags do not affect the guide
            // check or the displayed name.
            return System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", "");
        }

        bool Gone()
        {
            // The Raven component is looked up only once and cached; a card whose talker has no
            // Raven is never counted as gone here.
            if (!_ravenLooked)
            {
                _ravenLooked = true;
                _raven = Talker != null ? Talker.GetComponent<Raven>() : null;
            }
            if (_raven == null) return false;
            return _raven.IsAway() || (_raven.m_visual != null && !_raven.m_visual.activeInHierarchy);
        }

        internal void Extend(float seconds)
        {
            // Only ever pushes the end time later, never earlier.
            _until = Mathf.Max(_until, Time.time + seconds);
        }

        internal void Typing()
        {
            // Ignored once the text is revealed or while dots are already running.
            if (_body == null || _revealed || _typing) return;
            _typing = true;
            _dots = 0;
            _dotAt = 0f;
            // Keeps the card alive for at least RavenVoice.MaxWait plus 9 seconds while waiting
            // for the line.
            Extend(RavenVoice.MaxWait + 6f + 3f);
            Dots();
        }

        internal void Reveal(float seconds)
        {
            _typing = false;
            _revealed = true;
            if (_body == null) return;
            _body.text = _full;
            // With a positive duration the restored text is handed to WordReveal; otherwise it
            // shows at once.
            if (seconds > 0f) WordReveal.Begin(_body, seconds);
        }

        void Dots()
        {
            _dotAt = Time.time + 0.35f;
            // Cycles 1, 2, 3, 1 every 0.35 seconds; that many dots are drawn full and the rest
            // dimmed.
            _dots = _dots % 3 + 1;
            string d = "";
            for (int i = 0; i < 3; i++)
                d += i < _dots ? "•" : "<alpha=#40>•<alpha=#FF>";
            _body.text = _head + "<color=" + _tone + ">" + d + "</color>";
        }

        void Update()
        {
            if (_typing && _body != null && Time.time >= _dotAt) Dots();
        }

        internal void End()
        {
            Ending = true;
        }

        /// <summary>
        /// Per-frame decision step, where s is the UI scale; it must run before Move, which reads
        /// the values stored here.
        /// </summary>
        internal void Place(Camera cam, bool hidden, Vector2 dock, float s)
        {
            // While the card is hidden, or is neither dockable nor over the talker, each frame's
            // deltaTime is added to its end time so the line is not used up unseen, up to 15
            // seconds in total.
            if (!Ending && _held < 15f && (hidden || (!Dockable && !Over)))
            {
                float add = Mathf.Min(Time.deltaTime, 15f - _held);
                _until += add;
                _held += add;
            }
            // Ends when the talker is destroyed, the time runs out, or the raven is away or its
            // visual is inactive.
            if (!Ending && (Talker == null || Time.time >= _until || Gone()))
                End();

            Vector2 want = Vector2.zero;
            bool visible = false;
            Vector3 sp = Vector3.zero;
            if (Talker != null && cam != null)
            {
                Transform head = null;
                if (Follow != null)
                {
                    try { head = Follow(); } catch { head = null; }
                }
                Vector3 anchor = head != null
                    ? head.position + Vector3.up * OverRaven
                    : Talker.transform.position + Offset;
                sp = cam.WorldToScreenPoint(anchor);
                var me = Player.m_localPlayer;
                float dist = Vector3.Distance(me != null
                    ? me.transform.position + Vector3.up * 1.6f : cam.transform.position, anchor);
                float margin = 40f * s;
                // Visible needs the point in front of the camera (z above 0), at least 40*s pixels
                // inside every screen edge, and within Range.
                visible = sp.z > 0f && sp.x > margin && sp.x < Screen.width - margin
                          && sp.y > margin && sp.y < Screen.height - margin && dist <= Range;
                float fadeAt = Mathf.Min(25f, Range * 0.7f);
                // Example: Range 30 gives fadeAt min(25, 21)=21; at distance 25.5 f is 0.5, so a
                // dockable card gets 0.91 and an undockable one 0.5.
                float f = Mathf.InverseLerp(fadeAt, Range, dist);
                _far = Dockable ? Mathf.Lerp(1f, 0.82f, f) : 1f - f;
                if (!visible && Dockable)
                    _far = Mathf.Lerp(0.82f, 0.5f, Mathf.InverseLerp(20f, 40f, dist));
                // Centres the card on the anchor with its bottom edge 6*s above it, since the
                // stored position is the top-left corner.
                if (visible) want = new Vector2(sp.x - _width * 0.5f * s, sp.y + (Height + 6f) * s);
            }

            _wasDocked = Docked;
            _sp = sp;
            Over = visible;
            Docked = !visible && Dockable && !Ending;
            if (Docked) want = dock;
            else if (!visible && _placed) want = _pos;

            bool show = !hidden && (visible || Docked || Ending);
            float target = Ending ? 0f : (show ? (Older ? 0.6f : 1f) * _far : 0f);
            // Frame-rate independent easing factor; at 60 frames per second it is about 0.15, and
            // ending cards fade more slowly at rate 6.
            float k = 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime);
            _cg.alpha = Mathf.Lerp(_cg.alpha, target, Ending ? 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime) : k);

            if (Ending && _cg.alpha < 0.02f)
            {
                Dead = true;
                return;
            }

            // Undockable cards are drawn at 85 percent size.
            float sizeScale = Dockable ? 1f : 0.85f;
            float w = _width * s * sizeScale;
            float h = Height * s * sizeScale;
            W = w; H = h;
            // Keeps the whole card on screen, with extra room on the right for the arrow drawn
            // outside the right edge.
            want.x = Mathf.Clamp(want.x, 4f * s, Screen.width - w - 24f * s);
            want.y = Mathf.Clamp(want.y, h + 4f * s, Screen.height - 4f * s);
            Target = want;
        }

        internal void Move(bool hidden, float s)
        {
            Vector2 want = new Vector2(Target.x, Mathf.Min(Target.y, Screen.height - 4f * s));
            float w = W, h = H;
            Vector3 sp = _sp;
            bool wasDocked = _wasDocked;

            float sizeScale = Dockable ? 1f : 0.85f;
            // Snaps without easing on the first placement, while hidden, or while nearly
            // transparent and not ending, so a card that reappears does not slide across the
            // screen.
            if (!_placed || hidden || (_cg.alpha < 0.05f && !Ending))
            {
                _pos = want;
                _goal = want;
                _placed = true;
            }
            else
            {
                // The goal changes only when the target moves more than 6*s pixels (36 s squared),
                // so small anchor jitter does not shake the card.
                if ((want - _goal).sqrMagnitude > 36f * s * s) _goal = want;
                _pos = Vector2.Lerp(_pos, _goal, 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime));
            }

            // Rounded to whole pixels for crisp text.
            _rt.position = new Vector3(Mathf.Round(_pos.x), Mathf.Round(_pos.y), 0f);

            // Flashes once, on the first frame the card docks while shown; _flashAt is never
            // reset, so later docks do not flash again.
            if (Docked && !wasDocked && _flashAt < 0f && !hidden) _flashAt = Time.unscaledTime;
            Color baseFrame = _own, sideC = RavenSpeech.Edge;
            float sideGlow = SideGlow, flashAmp = 0f;
            float scale = 1f;
            if (_flashAt >= 0f)
            {
                float age = Time.unscaledTime - _flashAt;
                if (age < 1.2f)
                {
                    // ph is zero at 0, 0.6 and 1.2 seconds and peaks at 0.3 and 0.9, giving two
                    // pulses of colour, glow and a 3 percent swell.
                    float ph = Mathf.Abs(Mathf.Sin(age * Mathf.PI / 0.6f));
                    sideC = Color.Lerp(sideC, baseFrame, ph);
                    sideGlow = Mathf.Lerp(SideGlow, 0.55f, ph);
                    scale = 1f + ph * 0.03f;
                }
            }
            if (_mock)
            {
                float mock = Time.unscaledTime - _born;
                float tide = 0.5f + 0.5f * Mathf.Sin(mock * 5f);
                // Mocking pulse: tide swings between 0 and 1, setting frame alpha between
                // OverRaven and OverRaven plus 0.4 unless a dock flash is still running.
                if (_flashAt < 0f || Time.unscaledTime - _flashAt >= 1.2f)
                    sideC = new Color(baseFrame.r, baseFrame.g, baseFrame.b, OverRaven + 0.40f * tide);
                sideGlow = Mathf.Max(sideGlow, 0.26f + (0.12f) * tide);
            }
            float mockWig = 0f;
            if (_mock)
            {
                float fade = Time.unscaledTime - _born;
                if (fade < 0.9f)
                {
                    // For the first 0.9 seconds a mocking card rocks up to 3.2 degrees and swells
                    // up to 5 percent, both shrinking linearly to zero.
                    float wig = 1f - fade / 0.9f;
                    mockWig = Mathf.Sin(fade * 38f) * 3.2f * wig;
                    scale *= 1f + 0.05f * wig;
                }
            }
            _frame.color = sideC;
            _side.color = new Color(baseFrame.r, baseFrame.g, baseFrame.b, sideGlow);
            _rt.localScale = new Vector3(scale * sizeScale, scale * sizeScale, 1f);
            _rt.localRotation = Quaternion.Euler(0f, 0f, mockWig);

            // Arrow shows only while docked, with a stored screen point, and when the talker is
            // not the local player.
            bool arrowOn = Docked && Talker != null && sp != Vector3.zero
                && Talker != (Player.m_localPlayer != null ? Player.m_localPlayer.gameObject : null);
            if (_arrowRt.gameObject.activeSelf != arrowOn) _arrowRt.gameObject.SetActive(arrowOn);
            if (arrowOn)
            {
                Vector2 mid = new Vector2(_pos.x + w, _pos.y - h * 0.5f);
                Vector2 t = new Vector2(sp.x, sp.y);
                // A point behind the camera comes out mirrored, so it is flipped through the
                // screen centre before aiming.
                if (sp.z < 0f) t = new Vector2(Screen.width - sp.x, Screen.height - sp.y);
                Vector2 d = t - mid;
                // Angle in degrees from the card's right-middle toward the talker, or 0 when they
                // are within a pixel.
                float ang = d.sqrMagnitude > 1f ? Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg : 0f;
                _arrowRt.localRotation = Quaternion.Euler(0f, 0f, ang);
            }
        }
    }
}
