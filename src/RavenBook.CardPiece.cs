using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WeldaVex
{
    // The book layer: the hover tips, the boxes, the torn and pinned sheets, the seals and
    // the buttons, plus the small layout helpers they are built with.
    internal static partial class RavenBook
    {

        // ---------------------------------------------------------------- hover tips

        // Builds the tip for the glyph under the cursor: its words first, its icons below.
        // Older copy; 003_WeldaVex/src/RavenBook.9.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        static void ShowTip()
        {
            if (_tip == null || _hover == null || _hover.Text == null) { HideTip(); return; }
            string s;
            // A text source that throws counts as empty, so the tip hides rather than breaking the
            // hover.
            try { s = _hover.Text(); } catch { s = null; }
            if (string.IsNullOrEmpty(s)) { HideTip(); return; }

            _tipText.text = s;
            List<RavenBookHover.Icon> icons = null;
            try { if (_hover.Icons != null) icons = _hover.Icons(); } catch { icons = null; }
            int n = icons != null ? icons.Count : 0;
            int cols = Mathf.Min(TipIconCols, n);
            // Rounding-up division: 7 icons in 3 columns make 3 rows; no icons give no columns and
            // no rows.
            int rows = cols > 0 ? (n + cols - 1) / cols : 0;

            // The card grows to what its own words ask for, up to the ring's height; the icons
            // size the card when they are wider than the words.
            Vector2 p = _tipText.GetPreferredValues(s, RingH, 0f);
            // The words wrap at the ring's height at most, and the icon grid can only widen the
            // card; 28 is the 14-unit padding on each side. With 3 columns of 40-unit cells and a
            // 90-unit line of text, the width is 120 + 28 = 148.
            float width = Mathf.Max(Mathf.Min(RingH, p.x), cols * TipIconCell) + 28f;
            // Measured again at the final inner width, because a card widened by its icons wraps
            // its words less and stands shorter.
            Vector2 pt = _tipText.GetPreferredValues(s, width - 28f, 0f);
            float h = pt.y + 24f;
            float iconh = rows > 0 ? rows * TipIconCell + 8f : 0f;
            _tip.sizeDelta = new Vector2(width, h + iconh);
            // The words sit above the icon band, so their bottom edge is raised by the band's
            // height.
            _tipText.rectTransform.offsetMin = new Vector2(14f, 12f + iconh);
            TipIcons(icons, cols);
            _tip.gameObject.SetActive(true);
            // Last sibling draws above everything else under the same parent.
            _tip.SetAsLastSibling();
            _tipRenew = Time.unscaledTime + 1f;
            MoveTip();
        }

        static void HideTip()
        {
            _hover = null;
            if (_tip != null) _tip.gameObject.SetActive(false);
        }

        static void MoveTip()
        {
            if (_tip == null || !_tip.gameObject.activeSelf) return;
            if (_hover == null || !_hover.isActiveAndEnabled) { HideTip(); return; }
            // Rebuilding once a second lets a tip whose text or icons change while it is open
            // catch up without the cursor moving.
            if (Time.unscaledTime >= _tipRenew) { ShowTip(); return; }   // a filling-in number updates itself
            Vector2 l;
            // If the pointer cannot be mapped into the overlay this frame, the tip stays where it
            // was.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_over, _pointer, _cam, out l)) return;
            const float left = -612f, right = 612f;
            Vector2 size = _tip.sizeDelta;
            const float floor = -58f;
            const float top = 806f;
            float x = l.x + 18f, y = l.y - 18f;
            // When the tip would spill past the right edge it flips to the cursor's left side
            // instead.
            if (x + size.x > right) x = l.x - 18f - size.x;
            if (y - size.y < floor) y = floor + size.y;
            // The left and top clamps come after the flip and the floor push, so they win when the
            // tip is bigger than the room left.
            x = Mathf.Max(left, x);
            y = Mathf.Min(top, y);
            _tip.anchoredPosition = new Vector2(x, y);
        }

        // ---------------------------------------------------------------- tip icons

        // A grid of icons under the tip's words, from the top left. One small Image per
        // glyph, rebuilt each time; cols is already capped by the caller.
        static void TipIcons(List<RavenBookHover.Icon> icons, int cols)
        {
            if (_tipIcons == null)
            {
                _tipIcons = Rect("Icons", _tip);
                _tipIcons.anchorMin = new Vector2(0f, 0f); _tipIcons.anchorMax = new Vector2(1f, 0f);
                _tipIcons.pivot = new Vector2(0f, 0f);
                _tipIcons.offsetMin = new Vector2(14f, 12f);
                _tipIcons.offsetMax = new Vector2(-14f, 12f);
            }
            for (int i = _tipIcons.childCount - 1; i >= 0; i--)
            {
                GameObject k = _tipIcons.GetChild(i).gameObject;
                // Deactivated first, because Destroy only takes effect at the end of the frame and
                // the old icons would otherwise show beside the new ones until then.
                k.SetActive(false);
                UnityEngine.Object.Destroy(k);
            }
            int n = icons != null ? icons.Count : 0;
            int rows = cols > 0 ? (n + cols - 1) / cols : 0;
            _tipIcons.sizeDelta = new Vector2(0f, rows * TipIconCell);
            for (int i = 0; i < n; i++)
            {
                RectTransform r = Rect("Icon", _tipIcons);
                r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
                r.pivot = new Vector2(0f, 1f);
                r.sizeDelta = new Vector2(TipIconCell - 4f, TipIconCell - 4f);
                // Row-major from the top left: icon 4 of 3 columns lands in column 1, row 1. A
                // zero cols never reaches this line, since it only happens when there are no
                // icons.
                r.anchoredPosition = new Vector2((i % cols) * TipIconCell, -(i / cols) * TipIconCell);
                Image img = r.gameObject.AddComponent<Image>();
                img.sprite = icons[i].Sprite;
                img.preserveAspect = true;
                img.raycastTarget = false;
                // Icons that are not lit show at 30% opacity.
                img.color = icons[i].Lit ? Color.white : new Color(1f, 1f, 1f, 0.30f);
                if (icons[i].Star)
                {
                    TMP_Text star = T(r, "★", 14f, Gold, F.Body, TextAlignmentOptions.TopRight);
                    Stretch(star.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                }
            }
        }

        // A tip that carries icons under its words.
        static void TipIcons(GameObject g, Func<string> text, Func<List<RavenBookHover.Icon>> icons)
        {
            Tip(g, text);
            // Tip has just made sure the hover component exists, so this lookup finds it.
            g.GetComponent<RavenBookHover>().Icons = icons;
        }

        // A glyph that tips, whether or not it had anything of its own to catch the cursor.
        static void Tip(GameObject g, Func<string> text)
        {
            var gr = g.GetComponent<Graphic>();
            if (gr != null) gr.raycastTarget = true;
            else g.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            var h = g.GetComponent<RavenBookHover>();
            if (h == null) h = g.AddComponent<RavenBookHover>();
            h.Text = text;
        }

        static TMP_FontAsset FontOf(F f)
        {
            switch (f)
            {
                // Each face falls back to the body font, then to the game's font, so a missing art
                // font never leaves text without a font.
                case F.Head: return BookArt.Heading ?? BookArt.Body ?? _gameFont;
                case F.Italic: return BookArt.Italic ?? BookArt.Body ?? _gameFont;
                case F.Rune: return BookArt.Runic ?? BookArt.Body ?? _gameFont;
                default: return BookArt.Body ?? _gameFont;
            }
        }

        // The heading font's name, or empty when there is none.
        static string HeadName()
        {
            var f = FontOf(F.Head);
            return f != null ? f.name : "";
        }

        // ---------------------------------------------------------------- text

        static TMP_Text T(Transform parent, string text, float size, Color color,
            F font = F.Body, TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
        {
            var r = Rect("Text", parent);
            var ff = FontOf(font);
            var t = SpeechCard.NewText(r.gameObject, ff);
            // The real italic font is used as is; the synthetic slant would only slant it a second
            // time.
            if (font == F.Italic && BookArt.Italic == null) t.fontStyle = FontStyles.Italic;   // a synthetic slant only if there is no real oblique
            t.fontSize = size;
            t.alignment = align;
            t.color = color;
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        // Wrap off, shrink instead: for boxes the layout knows exactly how wide, where a
        // wrapped word would be a bug rather than a choice.
        static TMP_Text Shrink(TMP_Text t, float min)
        {
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.enableAutoSizing = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            var le = t.GetComponent<LayoutElement>();
            if (le == null) le = t.gameObject.AddComponent<LayoutElement>();
            // A preferred width of zero lets the layout decide the width from flexible space alone
            // instead of from the text's length.
            le.minWidth = 0f; le.preferredWidth = 0f;
            if (le.flexibleWidth < 1f) le.flexibleWidth = 1f;
            var fit = t.gameObject.AddComponent<BookFit>();
            fit.Text = t;
            fit.Max = t.fontSize;
            // The minimum is capped at the current size, so the fit can only shrink the text,
            // never grow it.
            fit.Min = Mathf.Min(min, t.fontSize);
            return t;
        }

        // ---------------------------------------------------------------- images & panels

        static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // The new object takes the parent's layer so the same camera and raycasts see it.
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static Image Img(Transform parent, string name, Sprite sprite, Color color)
        {
            var i = Rect(name, parent).gameObject.AddComponent<Image>();
            Stretch(i.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            i.sprite = sprite;
            i.color = color;
            i.raycastTarget = false;
            return i;
        }

        // The rounded box: one art rounded rect, sliced, with an optional line drawn on top
        // at the same radius. `line` alpha 0 or no width means no line. The line child
        // ignores layout, so boxes drop in like boxes.
        static void Box(RectTransform r, float radius, Color fill, Color line, float width)
        {
            var img = r.gameObject.GetComponent<Image>() ?? r.gameObject.AddComponent<Image>();
            // Sliced art keeps the corner radius fixed however large the box grows; the multiplier
            // of 4 has to match the line sprite's, or the two corners would not line up.
            img.sprite = BookArt.RoundFine(radius, false);
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 4f;
            img.color = fill;
            if (width <= 0f || line.a <= 0f) return;
            var le = Rect("Line", r).gameObject.AddComponent<Image>();
            Stretch(le.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            le.sprite = BookArt.FrameFine(radius, width, false);    // inner edge == the fill's radius exactly
            le.type = Image.Type.Sliced;
            le.pixelsPerUnitMultiplier = 4f;
            le.color = line;
            le.raycastTarget = false;
            le.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;  // overlay, no girth
        }

        // A torn-paper rectangle: the fill and its line share one seed so the two edges never
        // drift, and every sheet gets its OWN tear — seeded from its place in the scene, so
        // nothing ever flickers.
        static void Torn(RectTransform r, Color fill, Color line, float width)
        {
            var img = r.gameObject.GetComponent<Image>() ?? r.gameObject.AddComponent<Image>();
            // The seed mixes sibling index and name, so two sheets under one parent tear
            // differently while a given sheet keeps the same tear on every rebuild; renaming or
            // reordering it changes its tear.
            int seed = r.GetSiblingIndex();
            foreach (char c in r.name) seed = seed * 31 + c;
            // Masking the sign bit keeps the seed non-negative after the multiply wraps around.
            seed &= 0x7fffffff;
            img.sprite = BookArt.TornFill(seed);
            // Tiled rather than sliced, so the tear repeats along the edge instead of stretching.
            img.type = Image.Type.Tiled;
            img.pixelsPerUnitMultiplier = 4f;
            img.color = fill;
            if (width <= 0f || line.a <= 0f) return;
            var le = Rect("Line", r).gameObject.AddComponent<Image>();
            Stretch(le.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The standard card line is softened to 32% opacity on torn paper only.
            if (line == BookArt.CardLine) line = A(line, 0.32f);
            le.sprite = BookArt.TornLine(width, seed);
            le.type = Image.Type.Tiled;
            le.pixelsPerUnitMultiplier = 4f;
            le.color = line;
            le.raycastTarget = false;
            le.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        // A paper card held on by four photo corners, tilted a slight -1.2 to 1.2 degrees by
        // its seed, so a stack does not end up parallel.
        static void Pinned(RectTransform r, Color fill, Color corners, string seed)
        {
            int h = 0;
            foreach (char c in seed ?? "") h = h * 31 + c;
            // The hash picks one of five steps, -2 to 2, times 0.6, so the tilt is one of -1.2,
            // -0.6, 0, 0.6 or 1.2 degrees; a null or empty seed gives 0, an upright card.
            r.localRotation = Quaternion.Euler(0f, 0f, ((h & 0x7fffffff) % 5 - 2) * 0.6f);

            var sheet = Img(r, "Sheet", BookArt.SheetFill, fill);
            sheet.type = Image.Type.Tiled;
            sheet.pixelsPerUnitMultiplier = 4f;
            // The sheet and the corners ignore layout, so a layout group on the card lays out its
            // content and not its decoration.
            sheet.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var inward = new[] { new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f), new Vector2(0f, 0f) };
            for (int i = 0; i < 4; i++)
            {
                var drip = Img(r, "Corner" + i, BookArt.PhotoCorner(i), corners);
                var dr = drip.rectTransform;
                dr.anchorMin = dr.anchorMax = dr.pivot = inward[i];
                dr.sizeDelta = new Vector2(22f, 22f);
                // Each corner is pushed 4 units outward past its own corner of the card, so it
                // overlaps the sheet's edge.
                dr.anchoredPosition = new Vector2(inward[i].x > 0.5f ? 4f : -4f, inward[i].y > 0.5f ? 4f : -4f);
                drip.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            }
        }

        // ---------------------------------------------------------------- seals

        // A round seal on a soft shadow, with its caption lettered on the face. `kind` picks
        // the face's colours: "munin", "hugin", "stone", or a plain brown otherwise.
        static RectTransform SealButton(Transform parent, string caption, string kind,
            float size, float font, Action click, bool enabled, float alpha)
        {
            var host = Rect("Seal", parent);
            Fixed(host.gameObject, size, size);
            // The CanvasGroup fades the shadow, face and caption together.
            if (alpha < 1f) host.gameObject.AddComponent<CanvasGroup>().alpha = alpha;

            // The shadow's opacity is taken from AppearTime.
            var shadow = Img(host, "Shadow", BookArt.SoftDisc, new Color(0f, 0f, 0f, AppearTime));
            Stretch(shadow.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(-8f, -12f), new Vector2(8f, 4f));
            var body = kind == "munin" ? BookArt.Seal(BookArt.Munin, BookArt.MuninDark)
                     : kind == "hugin" ? BookArt.Seal(BookArt.Hugin,   BookArt.HuginDark)
                     : kind == "stone" ? BookArt.Seal(C("#8a7a5a"), C("#5a4a30"))
                     : BookArt.Seal(C("#6a5a40"), C("#5a4a30"));
            var face = Img(host, "Face", body, Color.white);
            face.raycastTarget = true;

            var t = T(face.transform, caption, font, SealInk, F.Head, TextAlignmentOptions.Center);
            // The caption keeps a margin of 12% of the size on each side and 10% top and bottom.
            Stretch(t.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(size * 0.12f, size * 0.10f), new Vector2(-size * 0.12f, -size * 0.10f));
            t.enableAutoSizing = true;
            t.fontSizeMin = Mathf.Min(11f, font);   // a long caption must still fit inside the disc
            t.fontSizeMax = font;
            t.lineSpacing = -18f;                   // two lines still sit inside

            // An enabled seal with no action only glows and gets no Button; a disabled seal always
            // gets one, made non-interactive, so it shows the disabled tint.
            if (click == null && enabled)
            {
                // no press, only a glow
                face.gameObject.AddComponent<BookGlow>();
                return host;
            }
            var b = face.gameObject.AddComponent<Button>();
            b.targetGraphic = face;
            Tint(b);
            b.interactable = enabled;
            if (click != null) b.onClick.AddListener(() => click());
            return host;
        }

        // An outlined pill button: ink outline and caption, greyed when disabled.
        static RectTransform OutlineButton(Transform parent, string caption, Action click, bool enabled)
        {
            var host = Rect("Button", parent);
            HBox(host, 0f, TextAnchor.MiddleCenter, 16, 16, 5, 6);
            Color ink = enabled ? RavenBook.Ink : RavenBook.InkGrey;
            // A disabled button has no fill, only the grey outline.
            RavenBook.Box(host, 6f, enabled ? BookArt.Initial : new Color(0f, 0f, 0f, 0f), ink, 1.5f);
            RavenBook.T(host, caption, 16, ink, F.Head, TextAlignmentOptions.Center).textWrappingMode = TextWrappingModes.NoWrap;
            var b = host.gameObject.AddComponent<Button>();
            b.targetGraphic = host.GetComponent<Image>();
            Tint(b);
            b.interactable = enabled;
            // The click is wrapped in a lambda, so a null action only fails when the button is
            // pressed.
            b.onClick.AddListener(() => click());
            return host;
        }

        // The same pill filled with ink, its caption in paper colour.
        static RectTransform DarkButton(Transform parent, string caption, Action click)
        {
            var host = Rect("Button", parent);
            HBox(host, 0f, TextAnchor.MiddleCenter, 14, 14, 5, 6);
            RavenBook.Box(host, 6f, RavenBook.Ink, new Color(0f, 0f, 0f, 0f), 0f);
            RavenBook.T(host, caption, 16, RavenBook.Paper, F.Head, TextAlignmentOptions.Center).textWrappingMode = TextWrappingModes.NoWrap;
            var b = host.gameObject.AddComponent<Button>();
            b.targetGraphic = host.GetComponent<Image>();
            Tint(b);
            b.onClick.AddListener(() => click());
            return host;
        }
#endif

        // A small toggle pill sized to its own caption: gold with seal-ink text when on,
        // ink with paper text when off.
        // Older copy; 003_WeldaVex/src/RavenBook.10.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        static RectTransform SmallButton(Transform parent, string caption, bool on, Action click)
        {
            var host = Rect("Button", parent);
            HBox(host, 0f, TextAnchor.MiddleCenter, 6, 6, 3, 3);
            Box(host, 5f, on ? C("#a8843a") : RavenBook.Ink, new Color(0f, 0f, 0f, 0f), 0f);
            var t = T(host, caption, 13, on ? RavenBook.SealInk : RavenBook.Paper, F.Body, TextAlignmentOptions.Center);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            // A width of -1 leaves the width unset, so only the height is fixed to the row height.
            Fixed(host.gameObject, -1f, RowPerks);   // sized to the caption, never stretched
            var b = host.gameObject.AddComponent<Button>();
            b.targetGraphic = host.GetComponent<Image>();
            Tint(b);
            b.onClick.AddListener(() => click());
            return host;
        }
#endif

        // A transparent clickable wrapper: gives rows and icons the real Button they need.
        // Older copy; 003_WeldaVex/src/RavenBook.10.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        static void Clickable(GameObject g, Action click)
        {
            var gr = g.GetComponent<Graphic>();
            if (gr == null) { gr = g.AddComponent<Image>(); gr.color = new Color(0f, 0f, 0f, 0f); }
            gr.raycastTarget = true;
            var b = g.GetComponent<Button>();
            if (b == null) b = g.AddComponent<Button>();
            b.targetGraphic = gr;
            Tint(b);
            b.onClick.AddListener(() => click());
        }

        // The press feedback: a slight grey on every state but highlighted, no keyboard
        // navigation, and nothing stays selected once it has been clicked.
        static void Tint(Button b)
        {
            var colors = b.colors;
            colors.normalColor = new Color(0.92f, 0.92f, 0.92f, 1f);
            colors.highlightedColor = Color.white;
            colors.selectedColor = new Color(0.92f, 0.92f, 0.92f, 1f);
            colors.pressedColor = new Color(0.75f, 0.75f, 0.75f, 1f);
            colors.disabledColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            colors.fadeDuration = 0.08f;
            b.colors = colors;
            // The graphic snaps to the normal tint at once instead of fading in from white.
            if (b.targetGraphic != null) b.targetGraphic.CrossFadeColor(colors.normalColor, 0f, true, true);
            var nav = b.navigation;
            nav.mode = Navigation.Mode.None;
            b.navigation = nav;
            // Added inside Tint, so every button styled here gives up its selection after each
            // click.
            b.onClick.AddListener(() => Unselect(b.gameObject));
        }

        // Nothing stays lit after you use it: a pressed button would otherwise keep its
        // selected colour until you click elsewhere.
        static void Unselect(GameObject g)
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es != null && es.currentSelectedGameObject == g)
                es.SetSelectedGameObject(null);
        }

        // A clickable wrapper with no colour transition, for art that should not tint.
        static void ClickArea(GameObject g, Action click)
        {
            Clickable(g, click);
            var b = g.GetComponent<Button>();
            b.transition = Selectable.Transition.None;
            // With no transition the graphic would keep any tint Tint gave it, so it is reset to
            // plain white.
            if (b.targetGraphic != null) b.targetGraphic.CrossFadeColor(Color.white, 0f, true, true);
        }

        // The same colour at another opacity
        static Color A(Color c, float a) { c.a = a; return c; }


        // The game's own icon for one of its item prefabs, or null.
        static Sprite ItemIcon(string prefab)
        {
            var g = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var id = g != null ? g.GetComponent<ItemDrop>() : null;
            if (id == null) return null;
            // A failing icon lookup counts as no icon, the same as a missing prefab.
            try { return BookArt.Smooth(id.m_itemData.GetIcon()); } catch { return null; }
        }


        // ---------------------------------------------------------------- layout helpers

        static void At(RectTransform r, float x, float top, float w, float h)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            // The top is measured downward from the parent's top edge, hence the negative y.
            r.anchoredPosition = new Vector2(x, -top);
            r.sizeDelta = new Vector2(w, h);
        }

        static HorizontalLayoutGroup HBox(RectTransform r, float spacing, TextAnchor align,
            int left = 0, int right = 0, int top = 0, int bottom = 0)
        {
            var l = r.gameObject.AddComponent<HorizontalLayoutGroup>();
            l.spacing = spacing;
            l.childAlignment = align;
            l.padding = new RectOffset(left, right, top, bottom);
            l.childControlWidth = true;
            l.childControlHeight = true;
            l.childForceExpandWidth = false;
            l.childForceExpandHeight = false;
            return l;
        }

        static VerticalLayoutGroup VBox(RectTransform r, float spacing, TextAnchor align,
            int left = 0, int right = 0, int top = 0, int bottom = 0)
        {
            var l = r.gameObject.AddComponent<VerticalLayoutGroup>();
            l.spacing = spacing;
            l.childAlignment = align;
            l.padding = new RectOffset(left, right, top, bottom);
            l.childControlWidth = true;
            l.childControlHeight = true;
            // Columns stretch their children across the full width, while rows leave widths to the
            // children.
            l.childForceExpandWidth = true;
            l.childForceExpandHeight = false;
            return l;
        }

        // Flexible space: takes whatever the row or column has left over
        static void Spring(Transform parent)
        {
            var le = Rect("Spring", parent).gameObject.AddComponent<LayoutElement>();
            // The spring grows along a row's width only when its parent has a
            // HorizontalLayoutGroup; under anything else it grows in height.
            if (parent.GetComponent<HorizontalLayoutGroup>() != null) le.flexibleWidth = 1f;
            else le.flexibleHeight = 1f;
        }

        static void Fixed(GameObject g, float w, float h)
        {
            var le = g.GetComponent<LayoutElement>() ?? g.AddComponent<LayoutElement>();
            // A negative size leaves that axis untouched.
            if (w >= 0f) { le.minWidth = le.preferredWidth = w; le.flexibleWidth = 0f; }
            if (h >= 0f) { le.minHeight = le.preferredHeight = h; le.flexibleHeight = 0f; }
        }

        static void Stretch(RectTransform r, Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax)
        {
            r.anchorMin = min; r.anchorMax = max;
            r.offsetMin = offMin; r.offsetMax = offMax;
        }
#endif

        // ---------------------------------------------------------------- card pieces

        // One art region as a sliced Image, with a rounded fallback if the art never loads
        static void CardPiece(Image im, string pic, float border, float fallbackRadius, Color fallback)
        {
            var s = BookArt.Sliced(pic, border);
            if (s != null)
            {
                im.sprite = s;
                im.type = Image.Type.Sliced;
                // Loaded art is sliced at a multiplier of 2, while the rounded fallback uses 4,
                // the same as other boxes.
                im.pixelsPerUnitMultiplier = 2f;
                im.color = Color.white;
            }
            else
            {
                im.sprite = BookArt.RoundFine(fallbackRadius, false);
                im.type = Image.Type.Sliced;
                im.pixelsPerUnitMultiplier = 4f;
                im.color = fallback;
            }
        }
    }
}
