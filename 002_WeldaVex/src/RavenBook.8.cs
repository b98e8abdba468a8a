/*
 * Builds the book's interface pieces and the raven letter overlay. Buttons, choice boxes and cards
 * are made from layout helpers, and PlaceCard sizes each card to its content and keeps it within
 * the book's area. The Guide corner and its scrolling tips card appear only once Guide.Told
 * returns topics. Letters queue through ShowLetter. NextLetter builds a separate overlay canvas
 * with an envelope, seal halves and a two-part sheet, sets _lState to Appear, and stamps _lAt with
 * unscaled time. OpenLetterNow, FoldLetter and CloseLetter then move that shared state forward,
 * and CloseLetter starts the next queued letter.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex
{
    /// <summary>
    /// The book's buttons and cards, the Guide's tips, and the sealed letter
    /// a raven brings.
    /// </summary>
    internal static partial class RavenBook
    {
        /// <summary>
        /// Hover component on the current envelope's seal, replaced each time BuildEnvelope runs.
        /// </summary>
        private static LetterSealHover _lHover;

        // ---- buttons ----

        private static RectTransform CardButton(Transform row, string caption, bool main, Action click,
            string rune = "ᚱ", bool enabled = true)
        {
            RectTransform button = Rect("Button", row);
            // The main style is a gold card with a round seal and a left-aligned caption. The
            // other style is a transparent box with a thin outline and a centred caption.
            if (main)
            {
                HBox(button, 10f, TextAnchor.MiddleLeft, 4, 22, 0, 0);
                Fixed(button.gameObject, -1f, RowNorov);
                CardPiece(button.gameObject.AddComponent<Image>(), "card_gold", 23f, 20f, Gold);
                RectTransform seal = Rect("Seal", button);
                Fixed(seal.gameObject, 38f, 38f);
                Image sealImg = seal.gameObject.AddComponent<Image>();
                sealImg.sprite = BookArt.Picture("card_seal");
                // If the "card_seal" art is missing, a plain circle tinted red stands in, so the
                // seal still shows.
                if (sealImg.sprite == null)
                {
                    sealImg.sprite = BookArt.Circle;
                    sealImg.color = C("#a8302a");
                }
                // The seal lets raycasts pass, so a press on it reaches the button's own image
                // underneath.
                sealImg.raycastTarget = false;
                TMP_Text mark = T(seal, rune, 17f, C("#f6d9b8"), F.Rune, TextAlignmentOptions.Center);
                Stretch(mark.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                T(button, caption, MailTextSize, PInk, F.Body, TextAlignmentOptions.MidlineLeft).textWrappingMode =
                    TextWrappingModes.NoWrap;
            }
            else
            {
                HBox(button, 0f, TextAnchor.MiddleCenter, 20, 20, 0, 0);
                Fixed(button.gameObject, -1f, 42f);
                Box(button, 6f, new Color(0f, 0f, 0f, 0f), C("#6e5a38"), 1.5f);
                T(button, caption, 18f, FootInk, F.Body, TextAlignmentOptions.Center).textWrappingMode =
                    TextWrappingModes.NoWrap;
            }
            Button press = button.gameObject.AddComponent<Button>();
            // Points at whatever Image the branch above left on the button object, so tinting and
            // raycasts use the card or box graphic.
            press.targetGraphic = button.GetComponent<Image>();
            Tint(press);
            press.interactable = enabled;
            // A disabled button cannot be pressed and is faded to 45% opacity through a
            // CanvasGroup, which also fades its children.
            if (!enabled)
                button.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
            // The lambda calls click only at press time, so a null click fails on the first press
            // rather than here.
            press.onClick.AddListener(() => click());
            return button;
        }

        /// <summary>
        /// A smaller outlined button that recolours on hover. If a child named "Line" exists, it
        /// gets its own hover.
        /// </summary>
        private static RectTransform InkButton(Transform row, string caption, Action click)
        {
            RectTransform button = Rect("Button", row);
            HBox(button, 0f, TextAnchor.MiddleCenter, 16, 16, 0, 0);
            Fixed(button.gameObject, -1f, 34f);
            Box(button, 5f, new Color(0f, 0f, 0f, 0f), C("#8a7350"), 1.5f);
            TMP_Text label = T(button, caption, 16f, PInk, F.Body, TextAlignmentOptions.Center);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            Button press = button.gameObject.AddComponent<Button>();
            press.targetGraphic = button.GetComponent<Image>();
            Tint(press);
            press.onClick.AddListener(() => click());
            Transform line = button.Find("Line");
            // The button's InkHover must exist before the next call, because Hover looks it up on
            // the button to link the line through Source.
            Hover(button.gameObject, new Graphic[] { label }, PInk, button.GetComponent<Image>());
            if (line != null)
                Hover(line.gameObject, new Graphic[] { line.GetComponent<Image>() }, C("#8a7350"), null, button.gameObject);
            return button;
        }

        /// <summary>
        /// Sets the hover's normal and hover colours. The optional fill keeps its current colour as
        /// the normal state and uses PHover at 12% alpha when hovered.
        /// </summary>
        private static void Hover(GameObject g, Graphic[] targets, Color normal, Image fill, GameObject from = null)
        {
            InkHover hover = g.AddComponent<InkHover>();
            hover.Targets = targets;
            hover.Normal = normal;
            hover.HoverColor = PHover;
            hover.Fill = fill;
            if (fill != null)
            {
                hover.FillNormal = fill.color;
                hover.FillHover = A(PHover, 0.12f);
            }
            // Source is left unset when from is the same object, so a hover never points at
            // itself.
            if (from != null && from != g)
                hover.Source = from.GetComponent<InkHover>();
        }

        /// <summary>
        /// Three looks. The current choice is dark with a 1.5 gold edge. An available one is white
        /// at 22% with a full edge. An unavailable one is white at 8% with the edge at half alpha.
        /// </summary>
        private static RectTransform PaperChoice(Transform parent, bool here, bool can)
        {
            RectTransform choice = Rect("Choice", parent);
            Box(choice, 5f,
                here ? PDark : new Color(1f, 1f, 1f, can ? 0.22f : 0.08f),
                here ? PGoldLine : A(PEdge, can ? 1f : 0.5f),
                here ? 1.5f : 1.2f);
            return choice;
        }

        /// <summary>
        /// Sizes a card to its contents and places it: where it was kept, in the
        /// middle, or next to the element it came from, always inside the book.
        /// </summary>
        private static Vector2 PlaceCard(Card card, RectTransform by, bool left = false, Vector2? keep = null)
        {
            // Anchored and pivoted at the bottom centre, so anchoredPosition is the card's
            // bottom-centre point.
            RectTransform frame = card.Frame;
            frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0f);
            frame.pivot = new Vector2(0.5f, 0f);
            // Height starts at zero and the layout is rebuilt at the fixed width, so the preferred
            // height reflects wrapped content at that width.
            frame.sizeDelta = new Vector2(card.Width, 0f);
            LayoutRebuilder.ForceRebuildLayoutImmediate(frame);
            float w = card.Width;
            float h = LayoutUtility.GetPreferredHeight(frame);
            frame.sizeDelta = new Vector2(w, h);

            Vector2 at;
            if (keep.HasValue)
            {
                // A kept position is used as is, apart from the clamping below.
                at = keep.Value;
            }
            else if (by == null)
            {
                // Centres card plus RowPerks around y 340. With h + RowPerks = 400, y = 340 − 200
                // = 140.
                at = new Vector2(0f, 340f - (h + RowPerks) / 2f);
            }
            else
            {
                Vector3[] corners = new Vector3[4];
                by.GetWorldCorners(corners);
                // GetWorldCorners gives bottom-left at index 0 and top-right at index 2. Both are
                // converted into _over's local space for comparison with the card.
                Vector3 low = _over.InverseTransformPoint(corners[0]);
                Vector3 high = _over.InverseTransformPoint(corners[2]);
                if (left)
                {
                    // The card sits 14 left of the element's left edge, and its top lines up with
                    // the element's top.
                    at = new Vector2(low.x - 14f - w / 2f, high.y - h);
                }
                else
                {
                    // Centred above the element with a 12 gap.
                    at = new Vector2((low.x + high.x) / 2f, high.y + 12f);
                    // If the top, including RowPerks, would pass 806, the card flips to hang 12
                    // below the element instead.
                    if (at.y + h + RowPerks > 806f)
                        at.y = low.y - 12f - h - RowPerks;
                }
            }
            // Keeps both card edges within ±592. For w = 400, x stays in [−392, 392].
            at.x = Mathf.Clamp(at.x, -592f + w / 2f, 592f - w / 2f);
            // The top is capped at 806 − h − RowPerks, then the bottom is floored at 8. Because
            // Max is applied last, a card too tall to fit keeps its bottom at 8.
            at.y = Mathf.Max(8f, Mathf.Min(at.y, 806f - h - RowPerks));
            frame.anchoredPosition = at;
            // The card's layer becomes the last sibling so it draws over the others. The final
            // position is returned and can be passed back as keep.
            card.Layer.SetAsLastSibling();
            return at;
        }

        // ---- the Guide's tips ----

        private static void BuildGuideCorner()
        {
            _guideCorner = CornerButton("Guide", 100f, AbilityIcons.Get("guide"));
            // The click and tooltip both go on child 1 of the corner button.
            Clickable(_guideCorner.GetChild(1).gameObject, GuidePopup);
            Tip(_guideCorner.GetChild(1).gameObject, () => "<b>" + Lang.T("Поради Провідника") + "</b>\n" +
                Lang.T("Усе, що Провідник уже розповів: перечитати."));
            _guideCorner.SetAsLastSibling();
        }

        private static void GuideCorner()
        {
            // Does nothing before BuildGuideCorner has run. Otherwise the corner shows only while
            // the Guide has told at least one topic.
            if (_guideCorner != null)
                _guideCorner.gameObject.SetActive(Guide.Told(Player.m_localPlayer).Count > 0);
        }

        private static void GuidePopup()
        {
            Player player = Player.m_localPlayer;
            // Any open popup and tooltip are closed first, so the tips card never stacks on
            // another card.
            ClosePopup();
            HideTip();
            // Returns without a card when there is no book root, no local player, or no topics.
            if (_root == null || player == null) return;

            List<KeyValuePair<string, string>> topics = Guide.Told(player);
            if (topics.Count == 0) return;

            Card card = OpenCard("GuideTips", Lang.T("Поради Провідника"), GuideCardW, false, false);
            RectTransform scroll = Rect("View", card.Paper);
            Fixed(scroll.gameObject, -1f, 440f);
            // RectMask2D clips the list to the 440-high view. The fully transparent Image gives
            // the view a raycast surface for wheel and drag input.
            scroll.gameObject.AddComponent<RectMask2D>();
            scroll.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            RectTransform content = Rect("List", scroll);
            // The list is pinned to the top and stretched across the width, and it grows downward.
            // The ContentSizeFitter sets its height to the preferred height of its entries.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            VBox(content, 14f, TextAnchor.UpperLeft, 0, 10, 0, 0);
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroller = scroll.gameObject.AddComponent<ScrollRect>();
            scroller.viewport = scroll;
            scroller.content = content;
            scroller.horizontal = false;
            scroller.vertical = true;
            // Clamped stops the list at its ends instead of letting it spring past them.
            scroller.movementType = ScrollRect.MovementType.Clamped;
            scroller.scrollSensitivity = 120f;

            // Each topic shows its key as a heading and its value as body text beneath it.
            foreach (KeyValuePair<string, string> topic in topics)
            {
                RectTransform entry = Rect("Topic", content);
                VBox(entry, 4f, TextAnchor.UpperLeft, 0, 0, 0, 0);
                T(entry, topic.Key, MailTextSize, PInk, F.Head, TextAlignmentOptions.TopLeft);
                T(entry, topic.Value, 15f, PSoft, F.Body, TextAlignmentOptions.TopLeft);
            }

            // The first placement lays out the card so the list has its final width, and the
            // rebuild below then measures it. For a list 260 high, the view becomes 260. At 900 it
            // stays at 440 and scrolls. The second placement resizes and moves the card for that
            // height.
            PlaceCard(card, null);
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            // Content that fits needs no scrolling, and an all-stretched scroll
            // view then fills the card as one empty block. Give it its height.
            Fixed(scroll.gameObject, -1f, Mathf.Min(440f, LayoutUtility.GetPreferredHeight(content)));
            PlaceCard(card, null);
        }

        // ---- the sealed letter ----

        /// <summary>True while a letter is being shown.</summary>
        internal static bool LetterOpen { get { return _lwRoot != null && _lwRoot.activeSelf; } }

        /// <summary>
        /// Every letter is queued. One is built only when none is showing, so later letters wait
        /// until CloseLetter takes them.
        /// </summary>
        internal static void ShowLetter(string from, bool munin, string text, string line)
        {
            Letters.Enqueue(new Got { From = from, Text = text, Line = line, Munin = munin });
            if (!LetterOpen) NextLetter();
        }

        private static void NextLetter()
        {
            // With nothing queued, any existing overlay is hidden and the method stops.
            if (Letters.Count == 0) { if (_lwRoot != null) _lwRoot.SetActive(false); return; }
            Got last = Letters.Dequeue();
            // The game font is read once from the inventory's recipe-name text, or the player-name
            // text if that is missing, and handed to BookArt. Without an inventory GUI it stays
            // null and is tried again on the next letter.
            if (_gameFont == null && InventoryGui.instance != null)
            {
                TMP_Text t = InventoryGui.instance.m_recipeName != null
                    ? InventoryGui.instance.m_recipeName : InventoryGui.instance.m_playerName;
                _gameFont = t != null ? t.font : null;
                BookArt.Fonts(_gameFont);
            }
            // Each letter gets a fresh overlay, so the previous one is destroyed first.
            if (_lwRoot != null) UnityEngine.Object.Destroy(_lwRoot);

            _lwRoot = new GameObject("RavenWatch_Letter", typeof(RectTransform));
            Canvas canvas = _lwRoot.AddComponent<Canvas>();
            // A separate overlay canvas with sorting order 30003 draws above canvases with a lower
            // order.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30003;
            CanvasScaler scaler = _lwRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // With matchWidthOrHeight at 1, scaling follows screen height against the 1080
            // reference.
            scaler.matchWidthOrHeight = 1f;
            _lwRoot.AddComponent<GraphicRaycaster>();
            // The overlay survives scene loads until CloseLetter destroys it.
            UnityEngine.Object.DontDestroyOnLoad(_lwRoot);
            Transform root = _lwRoot.transform;

            // A full-screen dimming layer that starts fully transparent.
            _lDim = Rect("Dim", root).gameObject.AddComponent<Image>();
            Stretch(_lDim.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _lDim.color = new Color(0f, 0f, 0f, 0f);

            // The sheet is built before the envelope, so the envelope and seal halves are later
            // siblings and draw on top of it.
            BuildOpenSheet(root, last);
            BuildEnvelope(root, last);

            _lState = LState.Appear;
            // Timing uses unscaled time, so a paused or slowed game does not stall the animation.
            // LetterAnimate(0) sets the first frame right away.
            _lAt = _lShown = Time.unscaledTime;
            LetterAnimate(0f);

            Player player = Player.m_localPlayer;
            // A caw plays near the player, 1.6 above their position. Munin letters pass 0.95 where
            // others pass 1.4.
            if (player != null)
                ScreamFx.CawAt(player.transform, player.transform.position + Vector3.up * 1.6f,
                    last.Munin ? 0.95f : 1.4f, 0.45f, false);
        }

        private static void BuildEnvelope(Transform root, Got got)
        {
            // The envelope is centred at 432 × 604.8. Its CanvasGroup lets the whole closed letter
            // fade as one.
            _lClosed = Centered(Rect("Closed", root), 432f, 604.8f);
            _lClosedG = _lClosed.gameObject.AddComponent<CanvasGroup>();
            Image paper = Img(_lClosed, "Envelope", BookArt.Picture("letter_envelope"), Color.white);
            // If the envelope art is missing, the image is tinted with the Paper colour. It
            // catches raycasts, so clicks on the envelope stop there.
            if (paper.sprite == null) paper.color = Paper;
            paper.raycastTarget = true;

            // the address, where an envelope is written
            TMP_Text to = T(_lClosed, got.From, 31.68f, C("#4a2e14"), F.Italic,
                TextAlignmentOptions.Center);
            // Rich text is off, so the sender name shows literally. A long name is cut with an
            // ellipsis on one line.
            to.richText = false;
            to.textWrappingMode = TextWrappingModes.NoWrap;
            to.overflowMode = TextOverflowModes.Ellipsis;
            RectTransform toR = to.rectTransform;
            // The address box spans 8%–92% of the envelope's width and about 11.3%–20.8% of its
            // height from the bottom.
            toR.anchorMin = new Vector2(0.08f, 0.11309524f);
            toR.anchorMax = new Vector2(0.92f, 0.20833333f);
            toR.offsetMin = toR.offsetMax = Vector2.zero;

            // the hint under the envelope
            TMP_Text hint = T(_lClosed, Lang.T("Зламай печатку"), 17f,
                A(Paper, 0.75f), F.Italic, TextAlignmentOptions.Center);
            RectTransform hR = hint.rectTransform;
            // Anchored to the envelope's bottom edge with a top pivot, the 28-high hint starts 10
            // below the envelope.
            hR.anchorMin = new Vector2(0f, 0f);
            hR.anchorMax = new Vector2(1f, 0f);
            hR.pivot = new Vector2(0.5f, 1f);
            hR.sizeDelta = new Vector2(0f, 28f);
            hR.anchoredPosition = new Vector2(0f, -10f);

            // the seal itself, something to press
            _lSeal = SealPiece(_lClosed, "letter_seal");
            Image mark = _lSeal.GetComponent<Image>();
            mark.raycastTarget = true;
            Button b = _lSeal.gameObject.AddComponent<Button>();
            b.targetGraphic = mark;
            // No transition is used, so pressing the seal changes nothing visually except through
            // OpenLetterNow.
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(OpenLetterNow);
            _lHover = _lSeal.gameObject.AddComponent<LetterSealHover>();

            // the two halves of the seal as it parts
            RectTransform halves = Centered(Rect("Halves", root), 432f, 604.8f);
            _lHalvesG = halves.gameObject.AddComponent<CanvasGroup>();
            _lHalvesG.alpha = 0f;
            _lHalvesG.blocksRaycasts = false;
            _lHalfL = SealPiece(halves, "letter_seal_l");
            _lHalfR = SealPiece(halves, "letter_seal_r");
        }

        /// <summary>
        /// One piece of the seal, placed where the seal sits on the envelope.
        /// </summary>
        private static RectTransform SealPiece(Transform parent, string pic)
        {
            // Missing art falls back to a red circle, so each piece is still visible.
            Image img = Img(parent, pic, BookArt.Picture(pic), Color.white);
            if (img.sprite == null) { img.sprite = BookArt.Circle; img.color = C("#a42e29"); }
            RectTransform r = img.rectTransform;
            // Every piece shares this anchor, pivot and size, which is why the whole seal and both
            // halves overlap exactly.
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.4904762f);
            r.pivot = new Vector2(0.5f, 0.56666666f);
            r.sizeDelta = new Vector2(158.4f, 172.8f);
            r.anchoredPosition = Vector2.zero;
            return r;
        }

        private static RectTransform Centered(RectTransform r, float w, float h)
        {
            // Anchor and pivot sit at the parent's centre, so the given size is centred with no
            // offset.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(w, h);
            r.anchoredPosition = Vector2.zero;
            return r;
        }

        private static void BuildOpenSheet(Transform root, Got got)
        {
            // The open sheet is centred at 621.6 × 828.8 and starts invisible and click-through.
            _lOpen = Centered(Rect("Open", root), 621.6f, 828.8f);
            _lOpenG = _lOpen.gameObject.AddComponent<CanvasGroup>();
            _lOpenG.alpha = 0f;
            _lOpenG.blocksRaycasts = false;

            // A null texture leaves both halves tinted Paper instead of showing the art.
            Texture2D tex = BookArt.Texture("letter_paper", false);

            // The artwork has the fold printed on it; only the page above the
            // fold lifts.
            float seam = 0.39821428f;
            // The lower image uses the bottom 1 − seam of the texture on the bottom 1 − seam of
            // the sheet. The upper image uses the remaining top band. Together they read as one
            // unbroken picture.
            RawImage lo = Rect("Lower", _lOpen).gameObject.AddComponent<RawImage>();
            lo.texture = tex;
            lo.color = tex != null ? Color.white : Paper;
            lo.uvRect = new Rect(0f, 0f, 1f, 1f - seam);
            RectTransform lower = lo.rectTransform;
            lower.anchorMin = Vector2.zero;
            lower.anchorMax = new Vector2(1f, 1f - seam);
            lower.offsetMin = lower.offsetMax = Vector2.zero;

            _lTopImg = Rect("Upper", _lOpen).gameObject.AddComponent<RawImage>();
            _lTopImg.texture = tex;
            _lTopImg.color = tex != null ? Color.white : Paper;
            _lTopImg.uvRect = new Rect(0f, 1f - seam, 1f, seam);
            _lTop = _lTopImg.rectTransform;
            _lTop.anchorMin = new Vector2(0f, 1f - seam);
            _lTop.anchorMax = Vector2.one;
            _lTop.offsetMin = _lTop.offsetMax = Vector2.zero;
            // The upper page's pivot sits on the fold line, so scaling its height by SetFold
            // swings it about the fold.
            _lTop.pivot = new Vector2(0.5f, 0f);

            RectTransform words = Rect("Words", _lOpen);
            Stretch(words, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The text layer starts hidden and click-through, so the fold button cannot be pressed
            // before the letter is open.
            _lWordsG = words.gameObject.AddComponent<CanvasGroup>();
            _lWordsG.alpha = 0f;
            _lWordsG.blocksRaycasts = false;

            // The heading joins the translated label and the sender, uppercased. Rich text is off
            // and it is cut with an ellipsis on one line.
            TMP_Text head = T(words, (Lang.T("Лист") + " · " + got.From).ToUpperInvariant(),
                16.28f, C("#6b4a26"), F.Head, TextAlignmentOptions.TopLeft);
            head.richText = false; head.characterSpacing = 18f;
            head.textWrappingMode = TextWrappingModes.NoWrap;
            head.overflowMode = TextOverflowModes.Ellipsis;
            // Px takes design coordinates measured from the sheet's top-left, which PaperK scales.
            Px(head.rectTransform, 92f, 92f, 656f, 40f);

            // One size wherever the text fits; only a longer letter steps down,
            // a point at a time, until it fits above the signature.
            string text = Post.Clean(got.Text, BookArt.Italic ?? BookArt.Body);
            // The body is cleaned with the italic font, or the body font if there is no italic.
            TMP_Text body = T(words, text, 29.6f, C("#2a1a0c"), F.Italic, TextAlignmentOptions.TopLeft);
            body.richText = false; body.lineSpacing = 22f;
            float fitW = 485.44f, fitH = 540.2f;
            float size = 29.6f;
            float height = 0f;
            // Shrinks the text until the body plus 2.2 × size of room for the signature fits in
            // 540.2. At 29.6, a height of 500 needs 565.12, so the size drops to 28.6. The loop
            // stops once size is 14 or less, so the smallest size reached is 13.6, even if the
            // text still does not fit.
            while (true)
            {
                body.fontSize = size;
                height = body.GetPreferredValues(text, fitW, 0f).y;
                if (height + size * 2.2f <= fitH || size <= 14f) break;
                size--;
            }
            // The measured height is divided by PaperK because Px multiplies by it again. The
            // extra 6 leaves some slack.
            Px(body.rectTransform, 92f, 160f, 656f, height / PaperK + 6f);
            TMP_Text sign = T(words, "— " + Initial(got.From) + ".",
                size, C("#2a1a0c"), F.Italic, TextAlignmentOptions.TopRight);
            sign.richText = false;
            // The signature sits 14 design units below the body at the same size, in a box 1.6 ×
            // size high.
            Px(sign.rectTransform, 92f, 160f + height / PaperK + 14f, 656f, size * 1.6f / PaperK);

            // the raven's own line, on a slip laid across the page
            RectTransform slip = Rect("Slip", words);
            slip.anchorMin = slip.anchorMax = new Vector2(0f, 1f);
            slip.pivot = new Vector2(0.5f, 0.5f);
            slip.sizeDelta = new Vector2(337.44f, 97.68f);
            slip.anchoredPosition = new Vector2(236.8f, -725.2f);
            slip.localRotation = Quaternion.Euler(0f, 0f, 2f);
            Box(slip, 4f, new Color(0f, 0f, 0f, 0f), C("#6b5f52"), 1.5f);
            TMP_Text line = T(slip, Plugin.RavenName(got.Munin) + ": «" + got.Line + "»",
                17.76f, got.Munin ? C(BadHex) : C("#26304a"),
                F.Italic, TextAlignmentOptions.MidlineLeft);
            line.richText = false;
            Stretch(line.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(14f, 8f), new Vector2(-14f, -8f));
            // Auto-sizing lets a long raven line shrink from 17.76 down to 11 to fit inside the
            // slip's 14 × 8 padding.
            line.enableAutoSizing = true;
            line.fontSizeMin = 11f;
            line.fontSizeMax = 17.76f;
            // The fold button sits in the lower right of the sheet and starts FoldLetter.
            RectTransform fold = DarkButton(words, Lang.T("Скласти"), FoldLetter);
            Px(fold, 572f, 968f, 176f, 72f);
        }

        private static void Px(RectTransform r, float x, float y, float w, float h)
        {
            // The rect is pinned to the parent's top-left corner, so design y grows downward as
            // negative anchored y. Position and size are both multiplied by PaperK.
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x * PaperK, -y * PaperK);
            r.sizeDelta = new Vector2(w * PaperK, h * PaperK);
        }

        /// <summary>The first letter of the sender's name, for the signature.</summary>
        private static string Initial(string name)
        {
            // A null or blank name signs as "?". Otherwise it is the uppercased first character
            // after trimming.
            string s = (name ?? "").Trim();
            return s.Length > 0 ? char.ToUpperInvariant(s[0]).ToString() : "?";
        }

        /// <summary>Break the seal now, even while the envelope is still appearing.</summary>
        private static void OpenLetterNow()
        {
            // Acts only while the envelope is appearing or closed, so repeated presses during
            // opening do nothing.
            if (_lwRoot == null || _lState != LState.Appear && _lState != LState.Closed) return;
            // If the envelope is still appearing, the animation jumps to its end so opening starts
            // from the settled envelope.
            if (_lState == LState.Appear) LetterAnimate(AppearTime);
            _lState = LState.Opening;
            _lAt = Time.unscaledTime;
            // The whole seal is swapped for its two halves. The sheet stays hidden, and its upper
            // page starts folded over the lower one.
            _lSeal.gameObject.SetActive(false);
            _lHalvesG.alpha = 1f;
            _lOpenG.alpha = 0f;
            SetFold(-1f);
        }

        private static void FoldLetter()
        {
            // Folding starts only from the Open state.
            if (_lwRoot == null || _lState != LState.Open) return;
            _lState = LState.Folding;
            _lAt = Time.unscaledTime;
            // The text layer stops taking clicks, so the fold button cannot fire again mid-fold.
            _lWordsG.blocksRaycasts = false;
        }

        private static void CloseLetter()
        {
            // Nulling the root makes LetterOpen false. A letter queued from now on then starts at
            // once through ShowLetter.
            if (_lwRoot != null) { UnityEngine.Object.Destroy(_lwRoot); _lwRoot = null; }
            if (Letters.Count > 0) NextLetter();       // the next sealed letter waiting
        }

        /// <summary>1 lies the upper page open, -1 folds it back over the lower one.</summary>
        private static void SetFold(float s)
        {
            // The height scale follows s but never gets within 0.02 of zero. Adding 0.0001 makes s
            // = 0 count as positive, giving 0.02, while s = −0.01 gives −0.02.
            _lTop.localScale = new Vector3(1f, Mathf.Abs(s) < 0.02f ? 0.02f * Mathf.Sign(s + 0.0001f) : s, 1f);
            // When folded back (s < 0), the upper page shows the LetterBack tint as its reverse
            // side. Without a texture it stays Paper.
            _lTopImg.color = _lTopImg.texture == null ? Paper : s < 0f ? LetterBack : Color.white;
        }

        // ---- timing helpers ----

        private static float EaseOut(float t)
        {
            // Cubic ease-out, fast at first and slowing near the end. For t = 0.5, this gives 1 −
            // 0.125 = 0.875.
            t = Mathf.Clamp01(t);
            float rest = 1f - t;
            return 1f - rest * rest * rest;
        }

        private static float EaseInOut(float t)
        {
            // Smoothstep, slow at both ends. For t = 0.25, this gives 0.0625 × 2.5 = 0.15625.
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        private static float Seg(float t, float from, float to)
        {
            // Maps t within [from, to] onto 0–1 and clamps outside it. For example, Seg(0.6, 0.4,
            // 0.8) = 0.5.
            return Mathf.Clamp01((t - from) / (to - from));
        }
    }
}
