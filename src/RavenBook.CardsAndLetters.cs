using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        private static Card OpenCard(string name, string title, float width,
                                     bool foot = true, bool big = false)
        {
            RectTransform layer = Rect(name, _over);
            Stretch(layer, Vector2.zero, Vector2.one,
                    Vector2.zero, Vector2.zero);
            // A fully transparent image still takes raycasts, so a click anywhere outside the
            // frame reaches this button and closes the popup.
            layer.gameObject.AddComponent<Image>().color =
                new Color(0f, 0f, 0f, 0f);
            layer.gameObject.AddComponent<Button>().onClick
                 .AddListener(ClosePopup);
            // Only this layer is kept as the open popup; it owns the frame and everything in it.
            _popup = layer.gameObject;

            var card = new Card { Layer = layer, Width = width };
            RectTransform frame = Rect("Frame", layer);
            card.Frame = frame;
            Image frameImg = frame.gameObject.AddComponent<Image>();
            CardPiece(frameImg, "card_frame", RowGifts, 12f, C("#2a1b10"));

            // The frame swallows clicks so only the dim layer closes.
            Button frameBtn = frame.gameObject.AddComponent<Button>();
            frameBtn.transition = Selectable.Transition.None;

            float plaqueH = big ? 50f : 38f;
            // Top padding leaves room for the half of the plaque that hangs into the frame. A big
            // title gives 50*0.5+16 = 41, a small one 38*0.5+12 = 31, and no title gives 16. With
            // a foot there is no bottom padding, as the foot row has its own.
            VBox(frame, 0f, TextAnchor.UpperCenter, 16, 16,
                 Mathf.RoundToInt(title != null
                     ? plaqueH * 0.5f + (big ? 16f : 12f)
                     : 16f),
                 foot ? 0 : 16);

            RectTransform paper = Rect("Paper", frame);
            CardPiece(paper.gameObject.AddComponent<Image>(), "card_paper",
                      24f, 10f, Paper);
            VBox(paper, 10f, TextAnchor.UpperLeft,
                 big ? 30 : 24, big ? 30 : 24, big ? 26 : 20, big ? 22 : 18);
            card.Paper = paper;

            if (foot)
            {
                RectTransform row = Rect("Foot", frame);
                HBox(row, 12f, TextAnchor.MiddleRight, 6, 0,
                     big ? 16 : 12, big ? 18 : 14);
                RectTransform words = Rect("Words", row);
                VBox(words, 0f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
                words.gameObject.AddComponent<LayoutElement>()
                     .flexibleWidth = 1f;
                card.Foot = row;
                card.FootWords = words;
            }

            // Plaque and close button come after the laid-out children so they draw on top. They
            // ignore the layout and place themselves.
            if (title != null) Plaque(frame, title, plaqueH, big);
            CloseRound(frame, big ? RowNorov : 36f);
            return card;
        }

        private static void Plaque(RectTransform frame, string title,
                                   float h, bool big)
        {
            RectTransform p = Rect("Plaque", frame);
            p.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // The centre pivot on the top edge makes the plaque straddle the frame's top border.
            p.anchorMin = p.anchorMax = new Vector2(0.5f, 1f);
            p.pivot = new Vector2(0.5f, 0.5f);
            p.anchoredPosition = new Vector2(0f, -2f);

            Image bg = p.gameObject.AddComponent<Image>();
            CardPiece(bg, "card_plaque", 18f, 4f, C("#281a0f"));
            // Lets clicks on the plaque reach the frame, which swallows them.
            bg.raycastTarget = false;
            HBox(p, big ? 16f : 10f, TextAnchor.MiddleCenter,
                 big ? 30 : 20, big ? 30 : 20, 0, 4);

            float size = big ? 30f : 18f;
            T(p, "ᚱ", size * 0.5f, A(PlaqueInk, 0.7f), F.Rune,
              TextAlignmentOptions.Center).textWrappingMode =
                TextWrappingModes.NoWrap;
            TMP_Text name = T(p, title.ToUpperInvariant(), size, PlaqueInk,
                              F.Head, TextAlignmentOptions.Center);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.characterSpacing = big ? 14f : 8f;
            T(p, "ᚱ", size * 0.5f, A(PlaqueInk, 0.7f), F.Rune,
              TextAlignmentOptions.Center).textWrappingMode =
                TextWrappingModes.NoWrap;

            // The width is measured from the rebuilt row of runes and title, and never drops below
            // 260 (big) or 140.
            LayoutRebuilder.ForceRebuildLayoutImmediate(p);
            p.sizeDelta = new Vector2(
                Mathf.Max(big ? 260f : 140f,
                          LayoutUtility.GetPreferredWidth(p)), h);
        }

        private static void CloseRound(RectTransform frame, float size)
        {
            RectTransform r = Rect("Close", frame);
            r.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            r.anchorMin = r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            // Moves the disc inward by 12% of its size, 4.32 for 36, so most of it overhangs the
            // corner.
            r.anchoredPosition = new Vector2(-size * 0.12f, -size * 0.12f);
            r.sizeDelta = new Vector2(size, size);

            Image disc = r.gameObject.AddComponent<Image>();
            disc.sprite = BookArt.Picture("card_close");
            if (disc.sprite == null)
            {
                disc.sprite = BookArt.Circle;
                disc.color = C("#2a1b10");
            }

            Image cross = Img(r, "Cross", BookArt.Cross, PlaqueInk);
            // The cross is inset 31% on every side. A 36 disc gives 11.16 of pad and a 13.68
            // cross.
            float pad = size * 0.31f;
            Stretch(cross.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(pad, pad), new Vector2(-pad, -pad));
            Clickable(r.gameObject, ClosePopup);
        }

        private static RectTransform CardButton(Transform row, string caption,
                                                bool main, System.Action click,
                                                string rune = "ᚱ",
                                                bool enabled = true)
        {
            RectTransform b = Rect("Button", row);
            if (main)
            {
                HBox(b, 10f, TextAnchor.MiddleLeft, 4, 22, 0, 0);
                Fixed(b.gameObject, -1f, RowNorov);
                CardPiece(b.gameObject.AddComponent<Image>(), "card_gold",
                          23f, 20f, Gold);

                RectTransform seal = Rect("Seal", b);
                Fixed(seal.gameObject, 38f, 38f);
                Image sealImg = seal.gameObject.AddComponent<Image>();
                sealImg.sprite = BookArt.Picture("card_seal");
                if (sealImg.sprite == null)
                {
                    sealImg.sprite = BookArt.Circle;
                    sealImg.color = C("#a8302a");
                }
                sealImg.raycastTarget = false;
                TMP_Text mark = T(seal, rune, 17f, C("#f6d9b8"), F.Rune,
                                  TextAlignmentOptions.Center);
                Stretch(mark.rectTransform, Vector2.zero, Vector2.one,
                        Vector2.zero, Vector2.zero);

                T(b, caption, MailTextSize, PInk, F.Body,
                  TextAlignmentOptions.MidlineLeft).textWrappingMode =
                    TextWrappingModes.NoWrap;
            }
            else
            {
                HBox(b, 0f, TextAnchor.MiddleCenter, 20, 20, 0, 0);
                Fixed(b.gameObject, -1f, 42f);
                Box(b, 6f, new Color(0f, 0f, 0f, 0f), C("#6e5a38"), 1.5f);
                T(b, caption, 18f, FootInk, F.Body,
                  TextAlignmentOptions.Center).textWrappingMode =
                    TextWrappingModes.NoWrap;
            }

            Button btn = b.gameObject.AddComponent<Button>();
            // Uses the Image that CardPiece or Box put on the button as its tint target.
            btn.targetGraphic = b.GetComponent<Image>();
            Tint(btn);
            btn.interactable = enabled;
            // A disabled button stays visible but faded to 45% and takes no clicks.
            if (!enabled)
                b.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
            // click is read only when the button is pressed.
            btn.onClick.AddListener(() => click());
            return b;
        }

        private static RectTransform InkButton(Transform row, string caption,
                                               System.Action click)
        {
            RectTransform b = Rect("Button", row);
            HBox(b, 0f, TextAnchor.MiddleCenter, 16, 16, 0, 0);
            Fixed(b.gameObject, -1f, 34f);
            Box(b, 5f, new Color(0f, 0f, 0f, 0f), C("#8a7350"), 1.5f);
            TMP_Text label = T(b, caption, 16f, PInk, F.Body,
                               TextAlignmentOptions.Center);
            label.textWrappingMode = TextWrappingModes.NoWrap;

            Button btn = b.gameObject.AddComponent<Button>();
            btn.targetGraphic = b.GetComponent<Image>();
            Tint(btn);
            btn.onClick.AddListener(() => click());

            Transform edge = b.Find("Line");
            // Adds the button's own InkHover before the edge's, because the edge looks it up
            // through from.GetComponent to follow the button's hover state.
            Hover(b.gameObject, new Graphic[] { label }, PInk,
                  b.GetComponent<Image>());
            if (edge != null)
                Hover(edge.gameObject,
                      new Graphic[] { edge.GetComponent<Image>() },
                      C("#8a7350"), null, b.gameObject);
            return b;
        }

        private static void Hover(GameObject g, Graphic[] targets,
                                  Color normal, Image fill = null,
                                  GameObject from = null)
        {
            InkHover h = g.AddComponent<InkHover>();
            h.Targets = targets;
            h.Normal = normal;
            h.HoverColor = PHover;
            h.Fill = fill;
            if (fill != null)
            {
                // The fill's colour at setup time is what hover returns to.
                h.FillNormal = fill.color;
                h.FillHover = A(PHover, 0.12f);
            }
            // Source is never set to the component's own object.
            if (from != null && from != g)
                h.Source = from.GetComponent<InkHover>();
        }

        private static RectTransform PaperChoice(Transform parent, bool here,
                                                 bool can)
        {
            RectTransform r = Rect("Choice", parent);
            Box(r, 5f,
                here ? PDark : new Color(1f, 1f, 1f, can ? 0.22f : 0.08f),
                here ? PGoldLine : A(PEdge, can ? 1f : 0.5f),
                here ? 1.5f : 1.2f);
            return r;
        }

        private static Vector2 PlaceCard(Card c, RectTransform by,
                                         bool left = false,
                                         Vector2? keep = null)
        {
            RectTransform f = c.Frame;
            f.anchorMin = f.anchorMax = new Vector2(0.5f, 0f);
            f.pivot = new Vector2(0.5f, 0f);
            f.sizeDelta = new Vector2(c.Width, 0f);
            // The height is read only after a forced rebuild at the fixed width, because the
            // layout would otherwise report stale sizes this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(f);
            float w = c.Width;
            float h = LayoutUtility.GetPreferredHeight(f);
            f.sizeDelta = new Vector2(w, h);

            Vector2 at;
            if (keep.HasValue)
            {
                at = keep.Value;
            }
            else if (by == null)
            {
                // With no anchor, the middle of the card plus RowPerks sits at 340.
                at = new Vector2(0f, 340f - (h + RowPerks) / 2f);
            }
            else
            {
                var corners = new Vector3[4];
                by.GetWorldCorners(corners);
                // Unity gives world corners as bottom-left, top-left, top-right, bottom-right, so
                // 0 and 2 are the opposite corners.
                Vector3 lo = _over.InverseTransformPoint(corners[0]);
                Vector3 hi = _over.InverseTransformPoint(corners[2]);
                if (left)
                {
                    // Puts the card 14 left of the anchor with its top level with the anchor's
                    // top.
                    at = new Vector2(lo.x - 14f - w / 2f, hi.y - h);
                }
                else
                {
                    at = new Vector2((lo.x + hi.x) / 2f, hi.y + 12f);
                    // If a card above the anchor would pass the 806 top limit, it flips below the
                    // anchor with the same 12 gap.
                    if (at.y + h + RowPerks > 806f)
                        at.y = lo.y - 12f - h - RowPerks;
                }
            }

            // Keeps the whole card width inside ±592. A 400 wide card can be centred from -392 to
            // 392.
            at.x = Mathf.Clamp(at.x, -592f + w / 2f, 592f - w / 2f);
            // Max runs last, so a card too tall to fit is pinned at 8 from the bottom and its top
            // goes past the limit.
            at.y = Mathf.Max(8f, Mathf.Min(at.y, 806f - h - RowPerks));
            f.anchoredPosition = at;
            c.Layer.SetAsLastSibling();
            return at;
        }

        // Older copy; 003_WeldaVex/src/RavenBook.12.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        private static void BuildGuideCorner()
        {
            _guideCorner = CornerButton("Guide", 100f,
                                        AbilityIcons.Get("guide"));
            // The icon is taken as the corner button's second child.
            GameObject icon = _guideCorner.GetChild(1).gameObject;
            Clickable(icon, GuidePopup);
            Tip(icon, () => "<b>" + Lang.T("Поради Провідника") + "</b>\n"
                          + Lang.T("Усе, що Провідник уже розповів: перечитати."));
            _guideCorner.SetAsLastSibling();
        }

        private static void GuideCorner()
        {
            if (_guideCorner != null)
                _guideCorner.gameObject.SetActive(
                    Guide.Told(Player.m_localPlayer).Count > 0);
        }

        private static void GuidePopup()
        {
            Player pl = Player.m_localPlayer;
            // Any open popup closes even when there is nothing to show after the checks below.
            ClosePopup();
            HideTip();
            if (_root == null || pl == null) return;

            var told = Guide.Told(pl);
            if (told.Count == 0) return;

            Card c = OpenCard("GuideTips", Lang.T("Поради Провідника"),
                              GuideCardW, false);
            RectTransform view = Rect("View", c.Paper);
            Fixed(view.gameObject, -1f, 440f);
            view.gameObject.AddComponent<RectMask2D>();
            // A transparent image gives the scroll view a raycast target, so scrolling works over
            // gaps between tips.
            view.gameObject.AddComponent<Image>().color =
                new Color(0f, 0f, 0f, 0f);

            RectTransform list = Rect("List", view);
            // Top-anchored with a top pivot, the list grows downward as the fitter sets its
            // height.
            list.anchorMin = new Vector2(0f, 1f);
            list.anchorMax = new Vector2(1f, 1f);
            list.pivot = new Vector2(0.5f, 1f);
            list.sizeDelta = Vector2.zero;
            VBox(list, 14f, TextAnchor.UpperLeft, 0, 10, 0, 0);
            list.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect sr = view.gameObject.AddComponent<ScrollRect>();
            sr.viewport = view;
            sr.content = list;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 120f;

            foreach (KeyValuePair<string, string> tip in told)
            {
                RectTransform topic = Rect("Topic", list);
                VBox(topic, 4f, TextAnchor.UpperLeft, 0, 0, 0, 0);
                T(topic, tip.Key, MailTextSize, PInk, F.Head,
                  TextAlignmentOptions.TopLeft);
                T(topic, tip.Value, 15f, PSoft, F.Body,
                  TextAlignmentOptions.TopLeft);
            }

            PlaceCard(c, null);
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            Fixed(view.gameObject, -1f,
                  Mathf.Min(440f, LayoutUtility.GetPreferredHeight(list)));
            // Two passes: the first places the card with the view at its full 440, then the view
            // shrinks to the list's real height and the card is placed again. A 300-high list
            // gives a 300 view, and a 900-high list stays at 440 and scrolls.
            PlaceCard(c, null);
        }
#endif

        internal static bool LetterOpen
        {
            // True only while the letter root exists and is active.
            get { return _lwRoot != null && _lwRoot.activeSelf; }
        }

        internal static void ShowLetter(string from, bool munin,
                                        string text, string line)
        {
            // Letters are shown in arrival order. A new one waits in the queue while another is
            // open.
            Letters.Enqueue(new Got { From = from, Text = text,
                                      Line = line, Munin = munin });
            if (!LetterOpen) NextLetter();
        }

        private static void NextLetter()
        {
            if (Letters.Count == 0)
            {
                // With the queue empty, the last letter is hidden rather than destroyed.
                if (_lwRoot != null) _lwRoot.SetActive(false);
                return;
            }

            Got g = Letters.Dequeue();

            // The game font is looked up once, from the inventory's recipe name or else the player
            // name.
            if (_gameFont == null && InventoryGui.instance != null)
            {
                TMP_Text tg = InventoryGui.instance.m_recipeName != null
                            ? InventoryGui.instance.m_recipeName
                            : InventoryGui.instance.m_playerName;
                _gameFont = tg != null ? tg.font : null;
                BookArt.Fonts(_gameFont);
            }
            // Each letter gets a fresh root. The previous one is destroyed first.
            if (_lwRoot != null) Object.Destroy(_lwRoot);
            _lwRoot = new GameObject("RavenWatch_Letter",
                                     typeof(RectTransform));
            var lc = _lwRoot.AddComponent<Canvas>();
            lc.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws the letter above overlay canvases with lower orders.
            lc.sortingOrder = 30003;
            var lsc = _lwRoot.AddComponent<UnityEngine.UI.CanvasScaler>();
            lsc.uiScaleMode =
                UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            lsc.referenceResolution = new Vector2(1920f, 1080f);
            // Scales by height only. At 2560x1440 the scale is 1.333 whatever the width.
            lsc.matchWidthOrHeight  = 1f;
            _lwRoot.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            // Kept across scene loads until the next letter replaces it.
            Object.DontDestroyOnLoad(_lwRoot);

            Transform W = _lwRoot.transform;
            _lDim = Rect("Dim", W).gameObject.AddComponent<UnityEngine.UI.Image>();
            Stretch(_lDim.rectTransform, Vector2.zero, Vector2.one,
                    Vector2.zero, Vector2.zero);
            _lDim.color = new Color(0f, 0f, 0f, 0f);

            // The open sheet is built first so the envelope and seal halves, as later siblings,
            // draw over it.
            BuildOpenSheet(W, g);
            BuildEnvelope(W, g);

            _lState = LState.Appear;
            _lAt = _lShown = Time.unscaledTime;
            LetterAnimate(0f);

            Player pl = Player.m_localPlayer;
            if (pl != null)
                ScreamFx.CawAt(pl.transform,
                               pl.transform.position + Vector3.up * 1.6f,
                               g.Munin ? 0.95f : 1.40f, 0.45f, false);
        }

        // Closed: parchment envelope, wax seal.

        private static void BuildEnvelope(Transform root, Got g)
        {
            // The closed and halves groups share this size, so the seal halves line up with the
            // whole seal.
            _lClosed = Centered(Rect("Closed", root), 432.00003f, 604.80005f);
            _lClosedG = _lClosed.gameObject.AddComponent<CanvasGroup>();

            var env = Img(_lClosed, "Envelope",
                          BookArt.Picture("letter_envelope"), Color.white);
            if (env.sprite == null) env.color = Paper;
            env.raycastTarget = true;

            var from = T(_lClosed, g.From, 31.68f, C("#4a2e14"),
                         F.Italic, TextAlignmentOptions.Center);
            // The sender name is shown literally, with angle brackets not read as tags.
            from.richText = false;
            from.textWrappingMode = TextWrappingModes.NoWrap;
            from.overflowMode = TextOverflowModes.Ellipsis;
            RectTransform fr = from.rectTransform;
            // A band from 11.3% to 20.8% of the 604.8 height: about 68.4 to 126 from the bottom.
            fr.anchorMin = new Vector2(0.08f, 0.11309524f);
            fr.anchorMax = new Vector2(0.92f, 0.20833333f);
            fr.offsetMin = fr.offsetMax = Vector2.zero;

            var hint = T(_lClosed, Lang.T("Зламай печатку"), 17f,
                         A(Paper, 0.75f), F.Italic,
                         TextAlignmentOptions.Center);
            RectTransform hr = hint.rectTransform;
            hr.anchorMin = new Vector2(0f, 0f);
            hr.anchorMax = new Vector2(1f, 0f);
            // With a top pivot on the bottom edge, the 28 high hint hangs 10 below the envelope.
            hr.pivot = new Vector2(0.5f, 1f);
            hr.sizeDelta = new Vector2(0f, 28f);
            hr.anchoredPosition = new Vector2(0f, -10f);

            _lSeal = SealPiece(_lClosed, "letter_seal");
            Image sim = _lSeal.GetComponent<Image>();
            sim.raycastTarget = true;
            Button sb = _lSeal.gameObject.AddComponent<Button>();
            sb.targetGraphic = sim;
            sb.transition = Selectable.Transition.None;
            sb.onClick.AddListener(OpenLetterNow);
            _lHover = _lSeal.gameObject.AddComponent<LetterSealHover>();

            RectTransform halves = Centered(Rect("Halves", root),
                                            432.00003f, 604.80005f);
            _lHalvesG = halves.gameObject.AddComponent<CanvasGroup>();
            _lHalvesG.alpha = 0f;
            // The halves stay invisible and let clicks through until the seal breaks.
            _lHalvesG.blocksRaycasts = false;
            _lHalfL = SealPiece(halves, "letter_seal_l");
            _lHalfR = SealPiece(halves, "letter_seal_r");
        }

        private static RectTransform SealPiece(Transform parent,
                                               string pic)
        {
            var img = Img(parent, pic, BookArt.Picture(pic), Color.white);
            if (img.sprite == null)
            {
                img.sprite = BookArt.Circle;
                img.color = C("#a42e29");
            }
            RectTransform r = img.rectTransform;
            // All three seal pieces share this placement. On the 604.8 envelope the anchor is
            // about 296.6 up, and the pivot is about 97.9 up the 172.8 high piece.
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.4904762f);
            r.pivot = new Vector2(0.5f, 0.56666666f);
            r.sizeDelta = new Vector2(158.40001f, 172.8f);
            r.anchoredPosition = Vector2.zero;
            return r;
        }

        private static RectTransform Centered(RectTransform r, float w, float h)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(w, h);
            r.anchoredPosition = Vector2.zero;
            return r;
        }

        // Open: two halves of one page.

        private static void BuildOpenSheet(Transform root, Got g)
        {
            _lOpen = Centered(Rect("Open", root), 621.60004f, 828.8f);
            _lOpenG = _lOpen.gameObject.AddComponent<CanvasGroup>();
            _lOpenG.alpha = 0;
            // The sheet starts hidden and ignores clicks while the envelope is showing.
            _lOpenG.blocksRaycasts = false;

            Texture2D tex = BookArt.Texture("letter_paper", false);
            float ty = 0.39821428f;

            // Two slices of one picture, each keeping its own pixels.

            var lo = Rect("Lower", _lOpen)
                        .gameObject.AddComponent<UnityEngine.UI.RawImage>();
            lo.texture = tex;
            // Without the texture, both slices fall back to a flat paper colour.
            lo.color = tex != null ? Color.white : Paper;
            // The uvRect matches the anchors, so each slice shows exactly its own band of the
            // texture, unstretched. Of 828.8 height, about 330.0 goes to the upper slice and 498.8
            // to the lower.
            lo.uvRect = new Rect(0f, 0f, 1f, 1f - ty);
            RectTransform lor = lo.rectTransform;
            lor.anchorMin = Vector2.zero;
            lor.anchorMax = new Vector2(1f, 1f - ty);
            lor.offsetMin = lor.offsetMax = Vector2.zero;

            _lTopImg = Rect("Upper", _lOpen)
                        .gameObject.AddComponent<UnityEngine.UI.RawImage>();
            _lTopImg.texture = tex;
            _lTopImg.color = tex != null ? Color.white : Paper;
            _lTopImg.uvRect = new Rect(0f, 1f - ty, 1f, ty);
            _lTop = _lTopImg.rectTransform;
            _lTop.anchorMin = new Vector2(0f, 1f - ty);
            _lTop.anchorMax = Vector2.one;
            _lTop.offsetMin = _lTop.offsetMax = Vector2.zero;
            // The pivot sits on the fold line, so the upper slice turns or scales about the seam
            // with the lower one.
            _lTop.pivot = new Vector2(0.5f, 0f);

            RectTransform words = Rect("Words", _lOpen);
            Stretch(words, Vector2.zero, Vector2.one,
                    Vector2.zero, Vector2.zero);
            _lWordsG = words.gameObject.AddComponent<CanvasGroup>();
            _lWordsG.alpha = 0;
            _lWordsG.blocksRaycasts = false;

            var head = T(words, (Lang.T("Лист") + " · " + g.From)
                                .ToUpperInvariant(), 16.28f,
                         C("#6b4a26"), F.Head,
                         TextAlignmentOptions.TopLeft);
            head.richText = false;
            head.characterSpacing = 18f;
            head.textWrappingMode = TextWrappingModes.NoWrap;
            head.overflowMode = TextOverflowModes.Ellipsis;
            Px(head.rectTransform, 92f, 92f, 656f, NwColTop);

            string body = Post.Clean(g.Text,
                BookArt.Italic ?? BookArt.Body);
            var line = T(words, body, 29.6f, C("#2a1a0c"),
                         F.Italic, TextAlignmentOptions.TopLeft);
            line.richText = false;
            line.lineSpacing = 22f;

            const float colW = 485.44f;
            const float colTop = 540.2f;
            float fsize = 29.6f;
            float hgt = 0f;

            // Shrinks the body one point at a time until its height plus 2.2 lines of room fits in
            // colTop. At 29.6 the text may be at most 475.08 high. The floor check stops at 13.6,
            // not 14, since steps from 29.6 skip 14. Text that is still too tall then overflows.
            while (true)
            {
                line.fontSize = fsize;
                hgt = line.GetPreferredValues(body, colW, 0).y;
                if (hgt + fsize * 2.2f <= colTop || fsize <= 14f) break;
                fsize -= 1f;
            }
            // Preferred heights are divided by PaperK where Px takes them. The 6 adds a small
            // margin.
            Px(line.rectTransform, 92f, 160f, 656f, hgt / PaperK + 6f);

            var sign = T(words, "— " + Initial(g.From) + ".",
                         fsize, C("#2a1a0c"), F.Italic,
                         TextAlignmentOptions.TopRight);
            sign.richText = false;
            // Placed 14 below the end of the body.
            Px(sign.rectTransform, 92f, 160f + hgt / PaperK + 14f,
               656f, fsize * 1.6f / PaperK);

            RectTransform slip = Rect("Slip", words);
            slip.anchorMin = slip.anchorMax = new Vector2(0f, 1f);
            slip.pivot = new Vector2(0.5f, 0.5f);
            slip.sizeDelta = new Vector2(337.44f, 97.68f);
            slip.anchoredPosition = new Vector2(236.8f, -725.2f);
            slip.localRotation = Quaternion.Euler(0f, 0f, 2f);
            Box(slip, 4f, new Color(0f, 0f, 0f, 0f), C("#6b5f52"), 1.5f);
            var pone = T(slip, Plugin.RavenName(g.Munin) + ": «"
                                + g.Line + "»",
                         17.76f, g.Munin ? C(BadHex) : C("#26304a"),
                         F.Italic, TextAlignmentOptions.MidlineLeft);
            pone.richText = false;
            Stretch(pone.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(14f, 8f), new Vector2(-14f, -8f));
            // The raven's line shrinks to as little as 11 to fit the tilted slip.
            pone.enableAutoSizing = true;
            pone.fontSizeMin = 11f;
            pone.fontSizeMax = 17.76f;

            RectTransform okr = DarkButton(words, Lang.T("Скласти"),
                                           FoldLetter);
            Px(okr, 572f, 968f, 176f, 72f);
        }
    }
}
