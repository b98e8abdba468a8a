/*
 * Builds the UI pieces of a book-styled overlay out of plain Unity UI objects: a pointer-following
 * tooltip with an optional icon grid, factories for text, images and buttons, layout-group
 * helpers, and popup cards with a title plaque and close round. Nearly everything starts from
 * Rect, which makes a child RectTransform on the parent's layer; the other helpers then add Image,
 * TMP text, Button or LayoutElement components to it. The tooltip code shares the static fields
 * _tip, _tipIcons, _hover, _tipRenew, _over, _pointer and _cam, and MoveTip reads them each time
 * it runs. OpenCard stores its layer in _popup and wires both the scrim and the close round to
 * ClosePopup.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// Each call either stops (tip hidden), hides the tip (the hovered element is gone or
        /// disabled), calls ShowTip again once _tipRenew has passed, or moves the tip next to the
        /// pointer in _over's local space. The arithmetic treats anchoredPosition as the tip's
        /// top-left corner. Example: pointer (500, 100), tip size (200, 80) gives x = 518, and 518
        /// + 200 = 718 &gt; 612, so the tip flips left to x = 500 − 18 − 200 = 282; y = 82, and 82
        /// − 80 = 2 is above −58, so it stays.
        /// </summary>
        static void MoveTip()
        {
            if (_tip == null || !_tip.gameObject.activeSelf) return;
            if (_hover == null || !_hover.isActiveAndEnabled) { HideTip(); return; }
            if (Time.unscaledTime >= _tipRenew) { ShowTip(); return; }
            // If the pointer can't be mapped into the rectangle, the tip keeps its previous
            // position for this call.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_over, _pointer, _cam, out var p)) return;
            var s = _tip.sizeDelta;
            float minX = -612f, maxX = 612f, minY = -58f, maxY = 806f;
            var x = p.x + 18f; var y = p.y - 18f;
            if (x + s.x > maxX) x = p.x - 18f - s.x;
            if (y - s.y < minY) y = minY + s.y;
            x = Mathf.Max(minX, x); y = Mathf.Min(maxY, y);
            _tip.anchoredPosition = new Vector2(x, y);
        }

        static void TipIcons(List<RavenBookHover.Icon> icons, int cols)
        {
            // The icon strip is made once and reused. It is anchored along the tip's bottom edge,
            // inset 14 at each side and raised 12.
            if (_tipIcons == null)
            {
                _tipIcons = Rect("Icons", _tip);
                _tipIcons.anchorMin = new Vector2(0, 0);
                _tipIcons.anchorMax = new Vector2(1, 0);
                _tipIcons.pivot = new Vector2(0, 0);
                _tipIcons.offsetMin = new Vector2(14f, 12f);
                _tipIcons.offsetMax = new Vector2(-14f, 12f);
            }
            // Old icons are destroyed from the last child backwards, so each call rebuilds the
            // grid from the given list.
            for (int c = _tipIcons.childCount - 1; c >= 0; c--) UnityEngine.Object.Destroy(_tipIcons.GetChild(c).gameObject);
            int count = icons == null ? 0 : icons.Count;
            // Ceiling division gives the row count: 5 icons in 3 columns gives (5 + 2) / 3 = 2
            // rows, so the strip is 2 × TipIconCell tall. A null list gives 0 rows.
            int rows = cols <= 0 ? 0 : (count + cols - 1) / cols;
            _tipIcons.sizeDelta = new Vector2(0f, rows * TipIconCell);
            for (int i = 0; i < count; i++)
            {
                var cell = Rect("Icon", _tipIcons);
                cell.anchorMin = cell.anchorMax = new Vector2(0, 1);
                cell.pivot = new Vector2(0, 1);
                cell.sizeDelta = new Vector2(TipIconCell - 4f, TipIconCell - 4f);
                // Cells fill row by row from the top-left. With 3 columns, icon 4 lands in column
                // 1, row 1, at (TipIconCell, −TipIconCell). Each cell is 4 smaller than its pitch,
                // which leaves a gap between icons.
                cell.anchoredPosition = new Vector2((i % cols) * TipIconCell, -(i / cols) * TipIconCell);
                var im = cell.gameObject.AddComponent<Image>();
                im.sprite = icons[i].Sprite;
                im.preserveAspect = true;
                im.raycastTarget = false;
                // Unlit icons keep their sprite but are drawn at 30% opacity.
                im.color = icons[i].Lit ? Color.white : new Color(1f, 1f, 1f, 0.3f);
                if (icons[i].Star)
                {
                    var star = T(cell, "★", 14f, Gold, F.Body, TextAlignmentOptions.TopRight);
                    Stretch(star.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                }
            }
        }

        static void TipIcons(GameObject g, Func<string> text, Func<List<RavenBookHover.Icon>> icons)
        {
            // Tip runs first so the RavenBookHover component exists before GetComponent reads it.
            // The icons are stored as a delegate, so the list is built whenever it is read rather
            // than now.
            Tip(g, text);
            g.GetComponent<RavenBookHover>().Icons = icons;
        }

        static void Tip(GameObject g, Func<string> text)
        {
            // Pointer events need a raycast target. An existing graphic is switched on as one;
            // otherwise a fully transparent Image is added so the object can be hovered without
            // being seen.
            var graphic = g.GetComponent<Graphic>();
            if (graphic != null) graphic.raycastTarget = true;
            else
            {
                var im = g.AddComponent<Image>();
                im.color = new Color(0, 0, 0, 0);
            }
            // An existing hover component is reused, so a second call replaces the text delegate
            // instead of stacking components.
            var hover = g.GetComponent<RavenBookHover>();
            if (hover == null) hover = g.AddComponent<RavenBookHover>();
            hover.Text = text;
        }

        static TMP_FontAsset FontOf(F f)
        {
            // Each face falls back first to the body font and then to _gameFont. The result is
            // null only when both of those are missing as well.
            switch (f)
            {
                case F.Head: return BookArt.Heading ?? BookArt.Body ?? _gameFont;
                case F.Italic: return BookArt.Italic ?? BookArt.Body ?? _gameFont;
                case F.Rune: return BookArt.Runic ?? BookArt.Body ?? _gameFont;
                default: return BookArt.Body ?? _gameFont;
            }
        }

        // the name of the heading face, or empty when there is none
        static string HeadName()
        {
            var f = FontOf(F.Head);
            // FontOf can return null when no font is loaded, and this check turns that case into
            // an empty string.
            return f != null ? f.name : "";
        }

        static TMP_Text T(Transform parent, string text, float size, Color color,
            F font = F.Body, TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
        {
            var rt = Rect("Text", parent);
            var tmp = SpeechCard.NewText(rt.gameObject, FontOf(font));
            // When no italic face is loaded, italics are faked with the font style on the body
            // face.
            if (font == F.Italic && BookArt.Italic == null) tmp.fontStyle = FontStyles.Italic;
            tmp.fontSize = size;
            tmp.alignment = align;
            tmp.color = color;
            tmp.richText = true;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            // Raycasts are off so text never blocks clicks meant for the button or card beneath
            // it.
            tmp.raycastTarget = false;
            tmp.text = text;
            return tmp;
        }
        // one line that gives way before the row's icons do
        static TMP_Text Shrink(TMP_Text t, float min)
        {
            // The text stays on one line and is cut with an ellipsis instead of wrapping.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.enableAutoSizing = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            var le = t.GetComponent<LayoutElement>();
            if (le == null) le = t.gameObject.AddComponent<LayoutElement>();
            // A preferred width of 0 and a flexible width of at least 1 make a horizontal layout
            // group give this text only the width left over after its siblings.
            le.minWidth = 0f; le.preferredWidth = 0f;
            if (le.flexibleWidth < 1f) le.flexibleWidth = 1f;
            var fit = t.gameObject.AddComponent<BookFit>();
            // The minimum size is capped at the current size. For a 16-point text, min 12 gives a
            // range of 12–16, while min 20 gives 16–16.
            fit.Text = t; fit.Max = t.fontSize; fit.Min = Mathf.Min(min, t.fontSize);
            return t;
        }

        static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // The new object takes the parent's layer. SetParent with false keeps local values, so
            // the child isn't offset to preserve a world position.
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static Image Img(Transform parent, string name, Sprite sprite, Color color)
        {
            var im = Rect(name, parent).gameObject.AddComponent<Image>();
            // The image fills its parent exactly and ignores raycasts, so it only decorates.
            Stretch(im.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            im.sprite = sprite;
            im.color = color;
            im.raycastTarget = false;
            return im;
        }

        // A rounded fill with an optional ring of its own colour round it
        static void Box(RectTransform r, float radius, Color fill, Color line, float width)
        {
            // An existing Image is reused, which lets Box restyle an object that already has one.
            var im = r.gameObject.GetComponent<Image>();
            if (im == null) im = r.gameObject.AddComponent<Image>();
            im.sprite = BookArt.RoundFine(radius);
            im.type = Image.Type.Sliced; im.pixelsPerUnitMultiplier = 4f;
            im.color = fill;
            // No ring is made when the width is zero or the line colour is fully transparent;
            // DarkButton and SmallButton rely on this.
            if (width <= 0f || line.a <= 0f) return;
            var ring = Rect("Line", r).gameObject.AddComponent<Image>();
            Stretch(ring.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            ring.sprite = BookArt.FrameFine(radius, width);
            ring.type = Image.Type.Sliced; ring.pixelsPerUnitMultiplier = 4f;
            ring.color = line; ring.raycastTarget = false;
            // The ring is excluded from layout, so a layout group on r doesn't size or place it as
            // a content child.
            ring.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        // A round seal — the two-mind sigil or the rune shield — with its caption
        static RectTransform SealButton(Transform parent, string caption, string kind,
            float size, float font, Action click, bool enabled, float alpha)
        {
            var r = Rect("Seal", parent);
            Fixed(r.gameObject, size, size);
            // A CanvasGroup fades the whole seal (shadow, face and caption) together.
            if (alpha < 1f) r.gameObject.AddComponent<CanvasGroup>().alpha = alpha;
            var shadow = Img(r, "Shadow", BookArt.SoftDisc, new Color(0f, 0f, 0f, 0.35f));
            // The shadow extends 8 past each side, 12 below and 4 above, so it reads as being cast
            // downward.
            Stretch(shadow.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(-8f, -12f), new Vector2(8f, 4f));
            Sprite seal;
            // kind picks the seal colours: "munin", "hugin" and "stone" each have their own pair,
            // and anything else uses the asleep pair.
            if (kind == "munin") seal = BookArt.Seal(BookArt.Munin, BookArt.MuninDark);
            else if (kind == "hugin") seal = BookArt.Seal(BookArt.Hugin, BookArt.HuginDark);
            else if (kind == "stone") seal = BookArt.Seal(C("#8a7a5a"), C("#5a4a30"));
            // any other seal is asleep: grey runestone, not its colours
            else seal = BookArt.Seal(C("#6a5a40"), C("#5a4a30"));
            var face = Img(r, "Face", seal, Color.white);
            face.raycastTarget = true;
            var label = T(face.transform, caption, font, SealInk, F.Head, TextAlignmentOptions.Center);
            // The caption is inset by 12% of the seal's size at the sides and 10% top and bottom;
            // a 100-unit seal gives 12 and 10.
            Stretch(label.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(size * 0.12f, size * 0.1f), new Vector2(-size * 0.12f, -size * 0.1f));
            label.enableAutoSizing = true;
            // Auto-sizing may shrink the caption down to 11, or to the requested size if that is
            // already smaller.
            label.fontSizeMin = Mathf.Min(11f, font);
            label.fontSizeMax = font;
            // a cap with a descender would otherwise spill past the rim
            label.lineSpacing = -18f;
            // With no click and enabled set, the seal only gets a glow and no Button. With no
            // click and enabled unset, it falls through to a non-interactable Button with no
            // listener.
            if (click == null)
            {
                if (enabled) { face.gameObject.AddComponent<BookGlow>(); return r; }
            }
            var b = face.gameObject.AddComponent<Button>();
            b.targetGraphic = face;
            Tint(b);
            b.interactable = enabled;
            if (click != null) b.onClick.AddListener(() => click());
            return r;
        }

        // A word-shaped button: a plain border that fills at the pointer
        static RectTransform OutlineButton(Transform parent, string caption, Action click, bool enabled)
        {
            var r = Rect("Button", parent);
            // The padding around the label sets the button's size, because the
            // HorizontalLayoutGroup sizes r from its children.
            HBox(r, 0f, TextAnchor.MiddleCenter, 16, 16, 5, 6);
            Color c = enabled ? Ink : InkGrey;
            // A disabled button has a transparent fill and grey ink, so only its outline shows.
            Box(r, 6f, enabled ? BookArt.Initial : new Color(0, 0, 0, 0), c, 1.5f);
            var label = T(r, caption, 16f, c, F.Head, TextAlignmentOptions.Center);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            var b = r.gameObject.AddComponent<Button>();
            // The target graphic is the fill Image that Box put on r, so Tint colours the whole
            // face.
            b.targetGraphic = r.GetComponent<Image>();
            Tint(b);
            b.interactable = enabled;
            b.onClick.AddListener(() => click());
            return r;
        }

        // A filled dark button with a light caption
        static RectTransform DarkButton(Transform parent, string caption, Action click)
        {
            var r = Rect("Button", parent);
            HBox(r, 0f, TextAnchor.MiddleCenter, 14, 14, 5, 6);
            Box(r, 6f, Ink, new Color(0, 0, 0, 0), 0f);
            T(r, caption, 16f, Paper, F.Head, TextAlignmentOptions.Center).textWrappingMode = TextWrappingModes.NoWrap;
            var b = r.gameObject.AddComponent<Button>();
            b.targetGraphic = r.GetComponent<Image>();
            Tint(b);
            b.onClick.AddListener(() => click());
            return r;
        }

        // A small button on the roster row: Active, Asleep, Remove
        static RectTransform SmallButton(Transform parent, string caption, bool on, Action click)
        {
            var r = Rect("Button", parent);
            HBox(r, 0f, TextAnchor.MiddleCenter, 6, 6, 3, 3);
            // The on state uses a gold fill with seal ink; the off state uses ink with
            // paper-coloured text.
            Box(r, 5f, on ? C("#a8843a") : Ink, new Color(0, 0, 0, 0), 0f);
            var label = T(r, caption, 13f, on ? SealInk : Paper, F.Body, TextAlignmentOptions.Center);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // A width of −1 leaves the width to the label and padding; only the height is fixed to
            // RowPerks.
            Fixed(r.gameObject, -1f, RowPerks);
            var b = r.gameObject.AddComponent<Button>();
            b.targetGraphic = r.GetComponent<Image>();
            Tint(b);
            b.onClick.AddListener(() => click());
            return r;
        }

        static void Clickable(GameObject g, Action click)
        {
            // An existing graphic and Button are reused. The listener is still added on every
            // call, so calling this twice on one object makes a click run both actions.
            var graphic = g.GetComponent<Graphic>();
            if (graphic == null)
            {
                graphic = g.AddComponent<Image>();
                graphic.color = new Color(0, 0, 0, 0);
            }
            graphic.raycastTarget = true;
            var b = g.GetComponent<Button>();
            if (b == null) b = g.AddComponent<Button>();
            b.targetGraphic = graphic;
            Tint(b);
            b.onClick.AddListener(() => click());
        }

        static void Tint(Button b)
        {
            var c = b.colors;
            // The selected colour matches the normal colour, so a button doesn't stay highlighted
            // after it is clicked.
            c.normalColor = new Color(0.92f, 0.92f, 0.92f);
            c.highlightedColor = Color.white;
            c.selectedColor = new Color(0.92f, 0.92f, 0.92f);
            c.pressedColor = new Color(0.75f, 0.75f, 0.75f);
            c.disabledColor = new Color(0.85f, 0.85f, 0.85f);
            c.fadeDuration = 0.08f;
            b.colors = c;
            var nav = b.navigation;
            // Navigation is off, so keyboard or gamepad navigation can't move focus onto these
            // buttons.
            nav.mode = Navigation.Mode.None;
            b.navigation = nav;
        }

        /// <summary>
        /// Color is a struct, so only the local copy is changed and the caller's value stays as it
        /// was.
        /// </summary>
        static Color A(Color c, float a) { c.a = a; return c; }

        // the prefab's own icon, so the card shows the thing itself
        static Sprite ItemIcon(string prefab)
        {
            // This returns null when ObjectDB isn't ready, the prefab isn't found, or the prefab
            // has no ItemDrop. Any exception from GetIcon or Smooth also becomes null.
            var p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var item = p != null ? p.GetComponent<ItemDrop>() : null;
            if (item == null) return null;
            try { return BookArt.Smooth(item.m_itemData.GetIcon()); }
            catch { return null; }
        }

        #region Layout

        static void At(RectTransform r, float x, float top, float w, float h)
        {
            // The anchors and pivot go to the top-left, so top is measured downward from the
            // parent's top edge.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x, -top);
            r.sizeDelta = new Vector2(w, h);
        }

        static HorizontalLayoutGroup HBox(RectTransform r, float spacing, TextAnchor align,
            int left = 0, int right = 0, int top = 0, int bottom = 0)
        {
            var g = r.gameObject.AddComponent<HorizontalLayoutGroup>();
            g.spacing = spacing; g.childAlignment = align;
            g.padding = new RectOffset(left, right, top, bottom);
            g.childControlWidth = true; g.childControlHeight = true;
            // Children get their preferred sizes and aren't stretched; VBox differs by forcing
            // full width so rows fill the column.
            g.childForceExpandWidth = false; g.childForceExpandHeight = false;
            return g;
        }

        static VerticalLayoutGroup VBox(RectTransform r, float spacing, TextAnchor align,
            int left = 0, int right = 0, int top = 0, int bottom = 0)
        {
            var g = r.gameObject.AddComponent<VerticalLayoutGroup>();
            g.spacing = spacing; g.childAlignment = align;
            g.padding = new RectOffset(left, right, top, bottom);
            g.childControlWidth = true; g.childControlHeight = true;
            g.childForceExpandWidth = true; g.childForceExpandHeight = false;
            return g;
        }

        static void Spring(Transform parent)
        {
            var le = Rect("Spring", parent).gameObject.AddComponent<LayoutElement>();
            // The spring grows along the parent's axis. Any parent without a HorizontalLayoutGroup
            // gets a vertical spring.
            if (parent.GetComponent<HorizontalLayoutGroup>() != null) le.flexibleWidth = 1f;
            else le.flexibleHeight = 1f;
        }

        static void Fixed(GameObject g, float w, float h)
        {
            var le = g.GetComponent<LayoutElement>();
            if (le == null) le = g.AddComponent<LayoutElement>();
            // A negative value leaves that axis alone, as in SmallButton's Fixed(g, −1, RowPerks).
            if (w >= 0) { le.minWidth = le.preferredWidth = w; le.flexibleWidth = 0f; }
            if (h >= 0) { le.minHeight = le.preferredHeight = h; le.flexibleHeight = 0f; }
        }

        /// <summary>Anchors and padding as numbers, so a box can be written as a value.</summary>
        static void Stretch(RectTransform r, Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax)
        {
            r.anchorMin = min; r.anchorMax = max; r.offsetMin = offMin; r.offsetMax = offMax;
        }

        #endregion

        #region Card

        // A set picture with a fallback painted in the same box when it is not there
        static void CardPiece(Image im, string pic, float border, float fallbackRadius, Color fallback)
        {
            var sprite = BookArt.Sliced(pic, border);
            // A found picture is drawn untinted at 2 pixels per unit. The fallback is a rounded
            // sprite at 4 pixels per unit, tinted with the fallback colour.
            if (sprite != null) { im.sprite = sprite; im.type = Image.Type.Sliced;
                im.pixelsPerUnitMultiplier = 2f; im.color = Color.white; return; }
            im.sprite = BookArt.RoundFine(fallbackRadius);
            im.type = Image.Type.Sliced; im.pixelsPerUnitMultiplier = 4f;
            im.color = fallback;
        }

        // A card over the prose: its own layers stretched across the whole popup —
        // a scrim to tap it closed, the frame, the title band only when there is one.
        // The title and close round are drawn over the frame's edge, so nothing is
        // cut away by it.
        static Card OpenCard(string name, string title, float width, bool foot, bool big = false)
        {
            // The layer covers all of _over. Its transparent Image plus Button form a scrim, so a
            // click anywhere outside the card calls ClosePopup.
            var layer = Rect(name, _over);
            Stretch(layer, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var scrim = layer.gameObject.AddComponent<Image>();
            scrim.color = new Color(0f, 0f, 0f, 0f);
            layer.gameObject.AddComponent<Button>().onClick.AddListener(ClosePopup);
            _popup = layer.gameObject;
            var card = new Card { Layer = layer, Width = width };

            var frame = Rect("Frame", layer);
            card.Frame = frame;
            var fr = frame.gameObject.AddComponent<Image>();
            CardPiece(fr, "card_frame", 32f, 12f, C("#2a1b10"));
            // a plain button so a click on the card does not reach the scrim
            var fb = frame.gameObject.AddComponent<Button>();
            // The frame's Button has no transition and no listener; it only stops clicks on the
            // card from reaching the scrim.
            fb.transition = Selectable.Transition.None;
            float band = big ? 50f : 38f;
            // The top padding leaves room for the plaque, which hangs half above the frame. A
            // small card gets 38 × 0.5 + 12 = 31, a big card gets 50 × 0.5 + 16 = 41, and a card
            // without a title gets 16. With a foot there is no bottom padding, because the foot
            // row brings its own.
            VBox(frame, 0f, TextAnchor.UpperCenter, 16, 16,
                Mathf.RoundToInt(title != null ? band * 0.5f + (big ? 16f : 12f) : 16f), foot ? 0 : 16);

            var paper = Rect("Paper", frame);
            CardPiece(paper.gameObject.AddComponent<Image>(), "card_paper", 24f, 10f, Paper);
            VBox(paper, 10f, TextAnchor.UpperLeft, big ? 30 : 24, big ? 30 : 24,
                big ? 26 : 20, big ? 22 : 18);
            card.Paper = paper;

            if (foot)
            {
                var r = Rect("Foot", frame);
                HBox(r, 12f, TextAnchor.MiddleRight, 6, 0, big ? 16 : 12, big ? 18 : 14);
                var words = Rect("Words", r);
                VBox(words, 0f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
                // The flexible words column takes the spare width and pushes the foot's buttons to
                // the right.
                words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                card.Foot = r; card.FootWords = words;
            }
            // The plaque and close round are added after the paper and foot, so as later siblings
            // they draw on top of them.
            if (title != null) Plaque(frame, title, band, big);
            CloseRound(frame, big ? RowNorov : 36f);
            return card;
        }

        static void Plaque(RectTransform frame, string title, float h, bool big)
        {
            var r = Rect("Plaque", frame);
            // The plaque is excluded from the frame's layout and anchored at the top centre with a
            // centred pivot, so it straddles the frame's top edge.
            r.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(0f, -2f);
            var im = r.gameObject.AddComponent<Image>();
            CardPiece(im, "card_plaque", 18f, 4f, C("#281a0f"));
            im.raycastTarget = false;
            HBox(r, big ? 16f : 10f, TextAnchor.MiddleCenter, big ? 30 : 20, big ? 30 : 20, 0, 4);
            float rune = big ? 30f : 18f;
            // a flanking rune either side of the title
            T(r, "ᚱ", rune * 0.5f, A(PlaqueInk, 0.7f), F.Rune, TextAlignmentOptions.Center)
                .textWrappingMode = TextWrappingModes.NoWrap;
            var text = T(r, title.ToUpperInvariant(), rune, PlaqueInk, F.Head, TextAlignmentOptions.Center);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.characterSpacing = big ? 14f : 8f;
            T(r, "ᚱ", rune * 0.5f, A(PlaqueInk, 0.7f), F.Rune, TextAlignmentOptions.Center)
                .textWrappingMode = TextWrappingModes.NoWrap;
            // Rebuilding now makes the preferred width reflect the runes and the title text. The
            // plaque is then at least 140 wide, or 260 for a big card.
            LayoutRebuilder.ForceRebuildLayoutImmediate(r);
            r.sizeDelta = new Vector2(Mathf.Max(big ? 260f : 140f, LayoutUtility.GetPreferredWidth(r)), h);
        }

        // The close round drawn over the frame's top corner
        static void CloseRound(RectTransform frame, float size)
        {
            var r = Rect("Close", frame);
            r.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            r.anchorMin = r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            // The centred pivot sits on the frame's corner, pulled in by 12% of the size; a size
            // of 36 moves it 4.32 inward on each axis.
            r.anchoredPosition = new Vector2(-size * 0.12f, -size * 0.12f);
            r.sizeDelta = new Vector2(size, size);
            var back = r.gameObject.AddComponent<Image>();
            back.sprite = BookArt.Picture("card_close");
            // Without a "card_close" picture, a tinted plain circle is used instead.
            if (back.sprite == null) { back.sprite = BookArt.Circle; back.color = C("#2a1b10"); }
            var x = Img(r, "Cross", BookArt.Cross, PlaqueInk);
            // The cross is inset by 31% on every side; at size 36 that is 11.16, leaving a cross
            // about 13.7 across.
            float inset = size * 0.31f;
            Stretch(x.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(inset, inset), new Vector2(-inset, -inset));
            // Clickable reuses the back Image as the button's target graphic.
            Clickable(r.gameObject, ClosePopup);
        }

        #endregion
    }
}
