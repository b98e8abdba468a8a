/*
 * Builds the overlay UI for the book from code, with no prefabs: button and click-area helpers,
 * layout primitives, the rune emblem of a bind, a pop-up summary of a new bind, and the hanging
 * board. The layout helpers (HBox, VBox, Spring, Fixed, Stretch, At) are used by every builder
 * here, and every button goes through Tint so they all share one colour block and drop their
 * selection after a click. The bind summary keeps its root in _brRoot and its deadline in
 * _brUntil. ShowBindResult creates both, and BindResultTick or a click closes the window through
 * CloseBindResult. ShowBoard clears the previous sheet before building, then adds chains, a
 * spacer, body, posts, foot and head in a fixed order. Later siblings draw on top, so the head is
 * built last.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // Рядок у стилі головного меню - кнопки Миру й панелі
        static RectTransform SmallButton(Transform parent, string caption, bool on,
                                         System.Action click)
        {
            // The card lays out its caption with 6/3 padding, and `on` switches between gold fill
            // with SealInk text and Ink fill with Paper text.
            RectTransform card = Rect("Button", parent);
            HBox(card, 0f, TextAnchor.MiddleCenter, 6, 6, 3, 3);
            Box(card, 5f, on ? C("#a8843a") : Ink, new Color(0f, 0f, 0f, 0f), 0f);
            TMP_Text t = T(card, caption, 13f, on ? SealInk : Paper, F.Body,
                TextAlignmentOptions.Center);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            // A negative width leaves width to the parent layout, while the height is pinned at
            // 26.
            Fixed(card.gameObject, -1f, 26f);

            Button b = card.gameObject.AddComponent<Button>();
            // Points the button at the card's Image so the colour block from Tint tints the box.
            b.targetGraphic = card.GetComponent<Image>();
            Tint(b);
            // The wrapper reads `click` only when pressed, so a null action fails at click time
            // rather than here. Because Tint ran first, this listener runs after the deselect
            // listener.
            b.onClick.AddListener(() => click());
            return card;
        }
        static void Clickable(GameObject g, Action click)
        {
            // Reuses any existing Graphic. Otherwise it adds a fully transparent Image, which is
            // invisible but still catches raycasts once raycastTarget is set. Calling this twice
            // on one object reuses the Button but adds a second listener.
            Graphic gr = g.GetComponent<Graphic>();
            if (gr == null) { gr = g.AddComponent<Image>(); gr.color = new Color(0, 0, 0, 0); }
            gr.raycastTarget = true;
            Button b = g.GetComponent<Button>();
            if (b == null) b = g.AddComponent<Button>();
            b.targetGraphic = gr;
            Tint(b);
            b.onClick.AddListener(() => click());
        }
        // Однаковий ColorBlock для всіх кнопок; навігацію вимкнено, після кліку вибір знімається
        static void Tint(Button b)
        {
            // ColorBlock and Navigation are structs, so each is copied, edited and assigned back.
            // Editing b.colors in place would change nothing.
            ColorBlock cb = b.colors;
            // Colours multiply the graphic's colour. With normal and selected at 0.92, hover goes
            // to full white and a press darkens to 0.75.
            cb.normalColor      = new Color(0.92f, 0.92f, 0.92f, 1f);
            cb.highlightedColor = Color.white;
            cb.selectedColor    = new Color(0.92f, 0.92f, 0.92f, 1f);
            cb.pressedColor     = new Color(0.75f, 0.75f, 0.75f, 1f);
            cb.disabledColor    = new Color(0.85f, 0.85f, 0.85f, 1f);
            cb.fadeDuration     = 0.08f;
            b.colors = cb;
            // Zero-duration cross-fade applies the normal tint at once, so a new button does not
            // show untinted for its first frame.
            if (b.targetGraphic != null) b.targetGraphic.CrossFadeColor(cb.normalColor, 0, true, true);
            Navigation nav = b.navigation;
            // With navigation off, keyboard and gamepad cannot move focus between these buttons.
            nav.mode = Navigation.Mode.None;
            b.navigation = nav;
            // Added before any caller's listener, so the button is deselected first and does not
            // keep the selected tint.
            b.onClick.AddListener(() => Unselect(b.gameObject));
        }
        // Знімає виділення з кнопки, щоб вона не лишалася підсвіченою
        static void Unselect(GameObject g)
        {
            EventSystem es = EventSystem.current;
            // Only clears the selection when this object holds it. Without an EventSystem it does
            // nothing.
            if (es != null && es.currentSelectedGameObject == g) es.SetSelectedGameObject(null);
        }
        // Клікабельна область без зміни кольору при наведенні й натисканні
        static void ClickArea(GameObject g, Action click)
        {
            // Clickable has already run Tint, which faded the graphic to 0.92 grey. Turning
            // transitions off stops further tinting, and the white cross-fade below undoes that
            // grey.
            Clickable(g, click);
            Button b = g.GetComponent<Button>();
            b.transition = Selectable.Transition.None;
            if (b.targetGraphic != null) b.targetGraphic.CrossFadeColor(Color.white, 0, true, true);
        }

        /// <summary>
        /// Color is a struct, so the caller's colour is untouched. For example, A(ink, 0.25f)
        /// returns ink at quarter opacity.
        /// </summary>
        static Color A(Color c, float a) { c.a = a; return c; }

        static Sprite ItemIcon(string prefab)
        {
            // Returns null when the object database is not ready, the prefab is unknown, or it has
            // no ItemDrop. Any exception while fetching or smoothing the icon also yields null.
            GameObject o = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = o != null ? o.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            try { return BookArt.Smooth(drop.m_itemData.GetIcon()); }
            catch { return null; }
        }

        static void At(RectTransform r, float x, float top, float w, float h)
        {
            // Anchors and pivot go to the parent's top-left, so x runs right and `top` runs down
            // through the negated y. For example, At(head, 0, 30, BookH, 50) puts the heading 30
            // units below the panel's top.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x, -top);
            r.sizeDelta = new Vector2(w, h);
        }

        // Бокси, спейсери, фіксований розмір: три примітиви розкладки
        static HorizontalLayoutGroup HBox(RectTransform r, float spacing, TextAnchor align,
                                          int left = 0, int right = 0, int top = 0, int bottom = 0)
        {
            HorizontalLayoutGroup h = r.gameObject.AddComponent<HorizontalLayoutGroup>();
            h.spacing = spacing;
            h.childAlignment = align;
            h.padding = new RectOffset(left, right, top, bottom);
            // Children get their preferred sizes without force-expanding, so spare row width goes
            // only to flexible elements such as Spring.
            h.childControlWidth = true;
            h.childControlHeight = true;
            h.childForceExpandWidth = false;
            h.childForceExpandHeight = false;
            return h;
        }
        static VerticalLayoutGroup VBox(RectTransform r, float spacing, TextAnchor align,
                                        int left = 0, int right = 0, int top = 0, int bottom = 0)
        {
            VerticalLayoutGroup v = r.gameObject.AddComponent<VerticalLayoutGroup>();
            v.spacing = spacing;
            v.childAlignment = align;
            v.padding = new RectOffset(left, right, top, bottom);
            v.childControlWidth = true;
            v.childControlHeight = true;
            // Unlike HBox, children here stretch to the column width. Callers that need preferred
            // widths turn this off afterwards.
            v.childForceExpandWidth = true;
            v.childForceExpandHeight = false;
            return v;
        }
        // Спейсер прижимає сусідні предмети до полюсів ряда/колони
        static void Spring(Transform parent)
        {
            LayoutElement le = Rect("Spring", parent).gameObject.AddComponent<LayoutElement>();
            // Any parent without a HorizontalLayoutGroup is treated as a column and gets a
            // vertical spring.
            if (parent.GetComponent<HorizontalLayoutGroup>() != null) le.flexibleWidth = 1f;
            else le.flexibleHeight = 1f;
        }
        static void Fixed(GameObject g, float w = -1f, float height = -1f)
        {
            // An existing LayoutElement is reused, so repeated calls combine. A negative value
            // leaves that axis as it was.
            LayoutElement le = g.GetComponent<LayoutElement>();
            if (le == null) le = g.AddComponent<LayoutElement>();
            // Setting min and preferred equal, with flexible at 0, keeps the layout from shrinking
            // or growing that axis.
            if (w >= 0) { le.minWidth = le.preferredWidth = w; le.flexibleWidth = 0f; }
            if (height >= 0) { le.minHeight = le.preferredHeight = height; le.flexibleHeight = 0f; }
        }

        static void Stretch(RectTransform r, Vector2 min, Vector2 max, Vector2 offMin = default, Vector2 offMax = default)
        {
            r.anchorMin = min; r.anchorMax = max;
            // Offsets are measured from the anchor rectangle. With zero offsets the rect fills it
            // exactly, and the glow's -80/+80 pushes it 80 units past every edge.
            r.offsetMin = offMin; r.offsetMax = offMax;
        }

        // Герб зв'язки: руни-камені навколо, в середині – вузол її гілки.
        static RectTransform BindEmblem(Transform parent, Bind b, List<string> runes, float size)
        {
            // With no bind or no runes there is no emblem and null is returned.
            if (b == null || runes == null || runes.Count == 0) return null;
            RectTransform em = Rect("Emblem", parent);
            em.anchorMin = em.anchorMax = em.pivot = new Vector2(0.5f, 0.5f);
            em.sizeDelta = new Vector2(size, size);

            Image shade = Img(em, "Shade", BookArt.SoftDisc, new Color(0, 0, 0, 0.45f));
            // The shadow disc covers 15–85% of the width and 10–80% of the height, so it sits
            // slightly low behind the stones.
            Stretch(shade.rectTransform, new Vector2(0.15f, 0.10f), new Vector2(0.85f, 0.80f),
                    Vector2.zero, Vector2.zero);

            // Picks one of three placements by rune count clamped to 2..4. One rune uses the
            // two-rune layout and five use the four-rune one, and runes past the placement's point
            // count are not drawn.
            Vector3[] pts = HeapAt[Mathf.Clamp(runes.Count, 2, 4) - 2];
            for (int i = 0; i < runes.Count && i < pts.Length; i++)
            {
                RuneDef def = RuneBook.Def(runes[i]);
                // An unknown rune id is skipped, but its point is still used up, so that slot
                // stays empty.
                if (def == null) continue;
                RectTransform st = Rect("Stone", em);
                st.anchorMin = st.anchorMax = st.pivot = new Vector2(0.5f, 0.5f);
                st.sizeDelta = new Vector2(size * 0.42f, size * 0.42f);
                // Each point stores x and y as fractions of the emblem size and z as a rotation in
                // degrees. With size 200, (0.25, -0.1, 15) places a stone at (50, -20) turned 15°.
                st.anchoredPosition = new Vector2(pts[i].x * size, pts[i].y * size);
                st.localEulerAngles = new Vector3(0f, 0f, pts[i].z);
                // When RuneStone reports false, the rune falls back to its glyph as gold text at
                // 17% of the emblem size.
                if (!RuneStone(st, (int)def.Kind, def.Glyph, 2, 0f, size * 0.15f))
                {
                    TMP_Text gl = T(st, def.Glyph, size * 0.17f, Gold, F.Rune, TextAlignmentOptions.Center);
                    Stretch(gl.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                    gl.raycastTarget = false;
                }
            }

            // The knot is added after the stones, so it draws over them. The tree index is clamped
            // to 0..2 to stay inside the art table.
            Image knot = Img(em, "Knot", BookArt.Picture(KnotArt[Mathf.Clamp(b.Tree, 0, 2)]), Color.white);
            Stretch(knot.rectTransform, new Vector2(0.14f, 0.14f), new Vector2(0.86f, 0.86f),
                    Vector2.zero, Vector2.zero);
            knot.preserveAspect = true;
            return em;
        }

        // ── Підсумок зв'язки: окреме вікно з гербом і описом ─────────────
        internal static void ShowBindResult(Player p)
        {
            RuneBook.Data d = RuneBook.Of(p);
            // If the stored bind does not parse, nothing is shown and any window already open
            // stays.
            Bind b = Bind.Parse(d.Bind);
            if (b == null) return;
            // An open summary is destroyed first, so only one exists at a time.
            if (_brRoot != null) GameObject.Destroy(_brRoot);
            EnsureGameFont();
            _brRoot = OverlayCanvas("RavenWatch_BindResult", 30003, true);

            Image dim = Img(_brRoot.transform, "Dim", null, new Color(0, 0, 0, 0.5f));
            // The dim backdrop and the sheet both close the window. The text on top ignores
            // raycasts, so a click almost anywhere dismisses it.
            ClickArea(dim.gameObject, CloseBindResult);

            // The tree index is clamped to 0..2 because TreeLight and TreeSheet are indexed by it.
            Color ink = TreeLight[Mathf.Clamp(b.Tree, 0, 2)];
            RectTransform panel = Rect("Panel", _brRoot.transform);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(BookH, BookH);
            Image glow = Img(panel, "Glow", BookArt.SoftDisc, A(ink, 0.25f));
            Stretch(glow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-80, -80), new Vector2(80, 80));

            RectTransform sheet = Rect("Sheet", panel);
            Stretch(sheet, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Box(sheet, TalkHang, TreeSheet[Mathf.Clamp(b.Tree, 0, 2)], A(ink, 0.6f), 2f);
            ClickArea(sheet.gameObject, CloseBindResult);

            TMP_Text head = T(panel, Lang.T("В'язь сплелась").ToUpperInvariant(), CDot, ink,
                                        F.Head, TextAlignmentOptions.Top);
            At(head.rectTransform, 0, 30f, BookH, 50f);
            head.characterSpacing = 8f;
            head.raycastTarget = false;

            RectTransform holder = Rect("Holder", panel);
            At(holder, 190f, 90f, TalkLeast, TalkLeast);
            // The emblem is centred by its own anchors inside this TalkLeast-sized square.
            BindEmblem(holder, b, d.BindRunes, TalkLeast);

            BindPower power = BindPower.Of(b);
            TMP_Text chips = T(panel, Short(d, d.BindRunes, power), ChipTitleH,
                C("#ecdcb4"), F.Body, TextAlignmentOptions.Top);
            At(chips.rectTransform, 50f, 410f, 580f, 110f);
            // Rich text is on because the chip text from Short is passed to TMP as markup.
            chips.richText = true;
            chips.raycastTarget = false;

            TMP_Text flavor = T(panel, Lang.T("Вона вже діє на тобі. Повне речення — у книзі, «Шлях Одіна»."),
                TalkHang, A(ink, 0.7f), F.Italic, TextAlignmentOptions.Bottom);
            At(flavor.rectTransform, 50, 528, 580, 46);
            flavor.raycastTarget = false;

            RectTransform btn = Rect("Close", panel);
            At(btn, 240f, 600f, 200f, 46f);
            HBox(btn, 0, TextAnchor.MiddleCenter, 0, 0, 0, 0);
            CardButton(btn, Lang.T("Закрити"), true, CloseBindResult, "ᚱ", true);
            // The deadline uses unscaled time, so a paused or slowed game still closes the window
            // after 25 seconds.
            _brUntil = Time.unscaledTime + 25f;
        }
        internal static bool BindResultOpen => _brRoot != null;
        static void CloseBindResult()
        {
            // Destroy takes effect at frame end, but clearing the field makes BindResultOpen false
            // immediately.
            if (_brRoot != null) GameObject.Destroy(_brRoot);
            _brRoot = null;
        }
        // Закривається за часом, по Esc або коли гравця немає чи він загинув
        static void BindResultTick()
        {
            // The time limit, Esc and the player checks only take effect while this method is
            // being called.
            if (_brRoot == null) return;
            if (Time.unscaledTime > _brUntil || RavenKeys.Down(KeyCode.Escape)
                || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
                CloseBindResult();
        }

        // ══════════════════════════════════════════════════════════════
        //  Дошка: ланцюги, шапка, тіло, стовпи й низ
        // ══════════════════════════════════════════════════════════════
        internal static void ShowBoard(Board b)
        {
            EnsureGameFont();
            // Any previous sheet is removed before the new root is created.
            HideSheet();
            _board = b;
            _sheetRoot = OverlayCanvas("RavenWatch_Board", 30004, true);
            _sheetRoot.GetComponent<Canvas>().pixelPerfect = true;
            SheetKeys keys = _sheetRoot.AddComponent<SheetKeys>();
            keys.Stay = b.Stay;
            // The easing component is added disabled, so it does not act while the board is still
            // being built.
            _boardEase = _sheetRoot.AddComponent<BoardEase>();
            _boardEase.enabled = false;   // будується вимкненим

            RectTransform shared = Rect("Board", _sheetRoot.transform);
            // Scroll and edge references both point at the board rect.
            _sheetScroll = shared;
            _sheetEdge = shared;
            shared.anchorMin = shared.anchorMax = shared.pivot = new Vector2(0.5f, 0.5f);
            shared.anchoredPosition = new Vector2(0f, -BoardDown);
            VBox(shared, 0f, TextAnchor.UpperCenter).childForceExpandWidth = false;
            // The fitter drives only the height from the children. Width is pinned to BoardW both
            // as a layout element and in sizeDelta.
            shared.gameObject.AddComponent<ContentSizeFitter>()
                .verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            Fixed(shared.gameObject, BoardW, -1f);
            shared.sizeDelta = new Vector2(BoardW, shared.sizeDelta.y);

            foreach (float x in new[] { 204f, 794f })
            {
                RectTransform chain = Rect("Chain", shared);
                // Chains ignore layout and pivot at their bottom, so at x 204 and 794 they hang 80
                // units up from the board's top edge.
                chain.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                chain.anchorMin = chain.anchorMax = new Vector2(0, 1);
                chain.pivot = new Vector2(0.5f, 0f);
                chain.sizeDelta = new Vector2(18f, 80f);
                chain.anchoredPosition = new Vector2(x, 0f);
                Image ci = chain.gameObject.AddComponent<Image>();
                ci.sprite = BookArt.BoardChain;
                ci.raycastTarget = false;
            }

            // This spacer reserves 66 units at the top for the head, which ignores layout and is
            // laid over it.
            RectTransform room = Rect("HeadRoom", shared);
            Fixed(room.gameObject, BoardW, 66f);
            BoardBody(shared, b);
            BoardPosts(shared);
            BoardFoot(shared, b);
            // The head is built after body, posts and foot so it draws above them.
            BoardHead(shared, b);
            BoardDraw(false);
            SheetBox();
            if (!TalkInstant)
            {
                // Unless TalkInstant is set, the board starts fully transparent and its
                // CanvasGroup is handed to SheetKeys as Fade.
                CanvasGroup fade = shared.gameObject.AddComponent<CanvasGroup>();
                fade.alpha = 0f;
                keys.Fade = fade;
            }
        }

        // Шапка дошки: балка, кріплення, руни й плашка з назвою
        static void BoardHead(RectTransform all, Board b)
        {
            RectTransform head = Rect("Head", all);
            // The head spans the full width at the top, out of the column's layout. Its own row
            // holds runes, plate and runes, padded 60 at each end.
            head.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            head.anchorMin = new Vector2(0, 1);
            head.anchorMax = new Vector2(1, 1);
            head.pivot = new Vector2(0.5f, 1f);
            head.sizeDelta = new Vector2(0, BoardHeadH);
            head.anchoredPosition = Vector2.zero;
            HBox(head, BoardDown, TextAnchor.MiddleCenter, 60, 60, 0, 0);

            RectTransform plank = Rect("Plank", head);
            plank.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // The plank ignores the row and fills the head, inset 30 at each side.
            Stretch(plank, Vector2.zero, Vector2.one, new Vector2(30, 0), new Vector2(-30, 0));
            Image pl = plank.gameObject.AddComponent<Image>();
            pl.sprite = BookArt.BoardPlank;
            pl.raycastTarget = false;

            foreach (bool l in new[] { true, false })
            {
                RectTransform iron = Rect("Iron", head);
                iron.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                // Each iron sits at an edge, shifted by half its 48 width so it stays inside. The
                // right one reuses the left sprite, mirrored by a 180° turn about Y.
                iron.anchorMin = iron.anchorMax = new Vector2(l ? 0 : 1, 0.5f);
                iron.sizeDelta = new Vector2(48f, BoardHeadH);
                iron.anchoredPosition = new Vector2(l ? 24f : -24f, 0f);
                if (!l) iron.localRotation = Quaternion.Euler(0, 180, 0);
                Image im = iron.gameObject.AddComponent<Image>();
                im.sprite = BookArt.BoardIron(l, false);
                im.raycastTarget = false;
            }

            // The left rune row is right-aligned and the right one left-aligned, so the visible
            // runes hug the plate. Both flex equally, which keeps the plate centred.
            BoardRunes(head, b.Title, TextAlignmentOptions.MidlineRight);

            RectTransform plate = Rect("Plate", head);
            Image pi = plate.gameObject.AddComponent<Image>();
            pi.sprite = BookArt.BoardPlaque;
            pi.type = Image.Type.Sliced;
            pi.raycastTarget = false;
            VerticalLayoutGroup plv = VBox(plate, 2f, TextAnchor.MiddleCenter, 50, 50, 14, 14);
            plv.childForceExpandWidth = false;

            RectTransform over = Rect("Over", plate);
            HBox(over, 8f, TextAnchor.MiddleCenter, 0, 0, 0, 0);
            BoardDiamond(over, 5f, A(BTabOnInk, 0.7f));
            TMP_Text tab = T(over, Lang.T("СЕРЦЕ ОСЕЛІ"), 11f, A(C("#e6c77d"), 0.7f),
                                      F.Head, TextAlignmentOptions.Midline);
            tab.characterSpacing = 50f;
            tab.textWrappingMode = TextWrappingModes.NoWrap;
            BoardDiamond(over, 5f, A(BTabOnInk, 0.7f));

            TMP_Text name = T(plate, b.Title.ToUpperInvariant(), 30f, BName,
                                       F.Head, TextAlignmentOptions.Midline);
            name.characterSpacing = 30f;
            name.textWrappingMode = TextWrappingModes.NoWrap;
            // Measured after character spacing is set. Width is max(text, 150) + 100, matching the
            // 50+50 padding: a 220-wide name gives 320, and an 80-wide one gives 250.
            float plank_w = Mathf.Max(name.GetPreferredValues(name.text).x, 150f) + 100f;
            LayoutElement plle = plate.gameObject.AddComponent<LayoutElement>();
            plle.preferredWidth = plank_w;
            plle.minWidth = plank_w;
            plle.preferredHeight = 94f;
            plle.minHeight = 94f;
            BoardRunes(head, b.Title, TextAlignmentOptions.MidlineLeft);

            // The close button hangs on the board root's top-right corner, pushed right by
            // TalkHang and down 14.
            RectTransform cl = CloseButton(all, HideSheet);
            cl.anchorMin = cl.anchorMax = cl.pivot = new Vector2(1f, 1f);
            cl.anchoredPosition = new Vector2(TalkHang, -14f);
        }

        // Бічні стовпи дошки
        static void BoardPosts(RectTransform all)
        {
            foreach (bool l in new[] { true, false })
            {
                RectTransform post = Rect("Post", all);
                post.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                float an = l ? 0f : 1f;
                // Each post is 24 wide (8..32 from the left, or -32..-8 from the right) and runs
                // from 18 above the bottom to 36 below the top.
                Stretch(post, new Vector2(an, 0), new Vector2(an, 1),
                              new Vector2(l ? 8f : -32f, 18f),
                              new Vector2(l ? 32f : -8f, -36f));
                Image pi = post.gameObject.AddComponent<Image>();
                pi.sprite = BookArt.BoardPost;
                // Tiled repeats the post sprite along its height instead of stretching it.
                pi.type = Image.Type.Tiled;
                pi.raycastTarget = false;
            }
        }

        // Низ: стяжка-балка і кріплення по кутах
        static void BoardFoot(RectTransform all, Board b)
        {
            RectTransform foot = Rect("Foot", all);
            // As a layout child added after the body, the foot forms the board's 36-unit bottom
            // strip.
            Fixed(foot.gameObject, BoardW, 36f);
            HBox(foot, 0f, TextAnchor.MiddleCenter, 44, 44, 0, 0);

            RectTransform beam = Rect("Beam", foot);
            beam.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Stretch(beam, Vector2.zero, Vector2.one, new Vector2(18, 0), new Vector2(-18, 0));
            Image bi = beam.gameObject.AddComponent<Image>();
            bi.sprite = BookArt.BoardBeam;
            bi.raycastTarget = false;

            foreach (bool l in new[] { true, false })
            {
                RectTransform iron = Rect("Iron", foot);
                iron.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                iron.anchorMin = iron.anchorMax = new Vector2(l ? 0 : 1, 0.5f);
                iron.sizeDelta = new Vector2(30f, 36f);
                iron.anchoredPosition = new Vector2(l ? 15f : -15f, 0f);
                if (!l) iron.localRotation = Quaternion.Euler(0, 180, 0);
                Image im = iron.gameObject.AddComponent<Image>();
                // Both corners use the same foot sprite, and the right one is mirrored like the
                // head irons.
                im.sprite = BookArt.BoardIron(true, true);
                im.raycastTarget = false;
            }

            BoardRunes(foot, b.Title, TextAlignmentOptions.Midline, 13f, 0.3f);
        }
        // Рядок рун із назви, повторений тричі й обрізаний маскою
        static void BoardRunes(RectTransform head, string name,
                               TextAlignmentOptions align, float size = 16f, float ink = 0.42f)
        {
            RectTransform rect = Rect("Runes", head);
            LayoutElement le = rect.gameObject.AddComponent<LayoutElement>();
            // Zero min and preferred width with flexible 1 let the row take only leftover space,
            // down to nothing.
            le.flexibleWidth = 1f;
            le.minWidth = 0f;
            le.preferredWidth = 0f;
            le.preferredHeight = 24f;
            // The mask clips the title runes, repeated three times, to whatever width the row
            // gets, so it looks filled at any width. The alignment chooses which end stays
            // visible.
            rect.gameObject.AddComponent<RectMask2D>();
            string w = BookArt.RuneWords(name);
            TMP_Text t = T(rect, w + " · " + w + " · " + w, size, A(C("#e6c77d"), ink),
                                  F.Rune, align);
            t.characterSpacing = 45f;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            Stretch(t.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        }
        static void BoardDiamond(Transform to, float size, Color c, bool edge = false)
        {
            // The root is 1.5× size, so size 5 gives a 7.5 square.
            float full = size * 1.5f;
            RectTransform root = Rect("Diamond", to);
            Fixed(root.gameObject, full, full);
            if (edge)
            {
                Image e = root.gameObject.AddComponent<Image>();
                e.sprite = BookArt.Diamond;
                e.color = A(PInk, 0.5f);
                e.raycastTarget = false;
            }
            RectTransform rr = Rect("Fill", root);
            rr.anchorMin = rr.anchorMax = new Vector2(0.5f, 0.5f);
            // With an edge, a half-opacity PInk diamond sits behind a fill 3 units smaller,
            // leaving a 1.5 border. Without one, the root has no image and the fill takes the full
            // square.
            rr.sizeDelta = edge ? new Vector2(full - 3f, full - 3f) : new Vector2(full, full);
            Image ri = rr.gameObject.AddComponent<Image>();
            ri.sprite = BookArt.Diamond;
            ri.color = c;
            ri.raycastTarget = false;
        }
    }
}
