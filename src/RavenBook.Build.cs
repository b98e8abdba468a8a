using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    // === The book itself =======================================================

    internal static partial class RavenBook
    {

        // --- The sheets --------------------------------------------------------

        // The book is drawn on its own stage and shown through a full-screen
        // overlay picture; a build failure leaves nothing half-built behind.
        private static void Build()
        {
            try
            {
                EnsureGameFont();
                _ = InventoryGui.instance;
                _root = new GameObject("RavenWatch_Book", typeof(RectTransform));
                Canvas canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 30001;
                _scaler = _root.AddComponent<CanvasScaler>();
                _root.AddComponent<GraphicRaycaster>();
                // Both the overlay root and the stage survive scene loads and have to be destroyed
                // by hand.
                UnityEngine.Object.DontDestroyOnLoad(_root);

                Image dim = Rect("Dim", _root.transform).gameObject.AddComponent<Image>();
                Stretch(dim.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                dim.color = new Color(0f, 0f, 0f, 0.45f);
                // The overlay images take no clicks, and input goes through the stage's raycaster
                // instead.
                dim.raycastTarget = false;
                _view = Rect("Book picture", _root.transform).gameObject.AddComponent<RawImage>();
                Stretch(_view.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                _view.raycastTarget = false;

                // The book stages for ITSELF - its own camera and canvas, far
                // above the world.
                (_stage = new GameObject("RavenWatch_BookStage")).transform.position = new Vector3(0f, 20000f, 0f);
                UnityEngine.Object.DontDestroyOnLoad(_stage);
                GameObject camGo = new GameObject("Camera"); camGo.transform.SetParent(_stage.transform, false);
                _cam = camGo.AddComponent<Camera>();
                // A clear, fully transparent background, so only the book shows over the dimmed
                // game through the overlay picture.
                _cam.clearFlags = CameraClearFlags.SolidColor; _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                _cam.cullingMask = 1 << 5; // the UI layer only
                _cam.nearClipPlane = 1f; _cam.farClipPlane = BoardLeftW; _cam.depth = 100f;
                _cam.allowHDR = false; _cam.allowMSAA = true; _cam.useOcclusionCulling = false;
                _cam.enabled = false; // rendered deliberately, into our own texture
                GameObject stageRoot = new GameObject("Canvas", typeof(RectTransform));
                // Must sit on layer 5 to match the camera's culling mask.
                stageRoot.layer = 5;
                stageRoot.transform.SetParent(_stage.transform, false);
                _stageCanvas = stageRoot.AddComponent<Canvas>();
                _stageCanvas.renderMode = RenderMode.ScreenSpaceCamera;
                _stageCanvas.worldCamera = _cam; _stageCanvas.planeDistance = 100f;
                _stageScaler = stageRoot.AddComponent<CanvasScaler>();
                stageRoot.AddComponent<BookRaycaster>(); // aims through the render camera

                // A transparent catch over the whole stage: alpha zero still
                // takes the click.
                Image catcher = Rect("Catch", stageRoot.transform).gameObject.AddComponent<Image>();
                // Reaches 200 past every edge, so clicks just outside the canvas are still caught.
                Stretch(catcher.rectTransform, Vector2.zero, Vector2.one, new Vector2(-200f, -200f), new Vector2(200f, 200f));
                catcher.color = new Color(0f, 0f, 0f, 0f);

                // The window holds the book, its tab bar and the footer.
                _window = Rect("Window", stageRoot.transform);
                _window.anchorMin = _window.anchorMax = new Vector2(0.5f, 0.5f);
                _window.sizeDelta = new Vector2(1240f, H);
                Sprite arch = BookArt.Picture("yggdrasil-tree"); // world-tree backdrop

                if (arch != null)
                {
                    Image ah = Img(_window, "Yggdrasil", arch, Color.white);
                    At(ah.rectTransform, 372.57574f, GiftGap, 460f, 156.81818f);
                }

                // The title plaque, with a rune on each end.
                RectTransform plaque = Rect("Plaque", _window);

                At(plaque, 440f, 56f, WhyW, 50f);
                Image pShadow = Img(plaque, "Shadow", BookArt.SoftDisc, new Color(0f, 0f, 0f, 0.5f));

                Stretch(pShadow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-14f, -14f), new Vector2(TalkHang, 6f));
                RectTransform pFace = Rect("Face", plaque);
                Stretch(pFace, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                Box(pFace, 4f, C("#2a1f12"), C("#a8843a"), 1.5f);
                RectTransform pInner = Rect("Inner", pFace);
                Stretch(pInner, Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -4f));
                Box(pInner, 2f, new Color(0f, 0f, 0f, 0f), A(C("#a8843a"), 0.45f), 1f);
                TMP_Text plabel = T(plaque, Lang.T("КНИГА ВОРОНІВ"), 28f, Gold, F.Head, TextAlignmentOptions.Center);
                plabel.characterSpacing = TalkHang;
                plabel.textWrappingMode = TextWrappingModes.NoWrap;
                Stretch(plabel.rectTransform, Vector2.zero, Vector2.one, new Vector2(CDot, 1f), new Vector2(-34f, -1f));

                foreach (bool left in new[] { true, false })
                {
                    TMP_Text vertex = T(plaque, left ? "ᚺ" : "ᛗ", 15f, A(Gold, 0.75f), F.Rune, TextAlignmentOptions.Center);
                    vertex.rectTransform.anchorMin = vertex.rectTransform.anchorMax = new Vector2(left ? 0f : 1f, 0.5f);
                    vertex.rectTransform.sizeDelta = new Vector2(24f, 30f);
                    vertex.rectTransform.anchoredPosition = new Vector2(left ? 18f : -18f, 0f);
                }

                // --- The book ------------------------------------------------
                _book = Rect("Book", _window);
                _book.anchorMin = _book.anchorMax = new Vector2(0f, 1f);
                _book.pivot = new Vector2(0.5f, 0f);
                _book.sizeDelta = new Vector2(BookW, BookH);
                _book.anchoredPosition = new Vector2(620f, -814f);
                _book.localRotation = Quaternion.Euler(8f, 0f, 0f); // leans back

                _chrome = Img(_book, "Chrome", BookArt.Picture("chrome"), Color.white);
                At(_chrome.rectTransform, -50f, -50f, 1300f, 780f);
                _pages = Rect("Pages", _book);
                Stretch(_pages, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

                // Corner chips, on the BOOK itself: a '?' for help and a cross
                // that closes.
                RectTransform giftsB = CornerButton("Ask", -4f, null);
                TMP_Text qm = T(giftsB, "?", 24f, Gold, F.Head, TextAlignmentOptions.Center);

                qm.fontStyle = FontStyles.Bold;
                Stretch(qm.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0f, -1f));
                // Child 1 is the ring, since the shadow is created first as child 0. That is why
                // only the ring takes the click.
                Clickable(giftsB.GetChild(1).gameObject, ToggleHelp);

                RectTransform sealB = CornerButton("Close", 1204f, BookArt.Cross);
                Clickable(sealB.GetChild(1).gameObject, Close);

                BuildMailCorner();
                BuildGuideCorner();

                RectTransform leaf = Rect("Leaf", _window);
                // Taking the book's index puts the leaf just before it, so the book draws over it.
                leaf.SetSiblingIndex(_book.GetSiblingIndex()); // lies under the cover
                At(leaf, 6f, 774f, 236f, 106f);
                leaf.localRotation = Quaternion.Euler(0f, 0f, 3f);

                Image leafGlow = Img(leaf, "Shadow", BookArt.SoftDisc, new Color(0f, 0f, 0f, 0.4f));
                Stretch(leafGlow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-10f, -12f), new Vector2(AlertCorner, -30f));
                RectTransform sheet = Rect("Sheet", leaf);
                Stretch(sheet, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                Box(sheet, 2f, C("#e9dab4"), A(C("#8a6a3a"), 0.45f), 1f);

                for (int sh = 0; sh < 3; sh++) // depth instead of lines
                {
                    Image band = Img(sheet, "Shade", null, new Color(0.23f, SheetFade, 0.08f, 0.16f - sh * 0.05f));

                    Stretch(band.rectTransform, new Vector2(0f, 1f), Vector2.one, new Vector2(1f, -40f - (sh + 1) * 5f), new Vector2(-1f, -40f - sh * 5f));
                }

                TMP_Text sign = T(sheet, Lang.T("ПРОПОЗИЦІЇ ТА ПОМИЛКИ"), 13f, A(Brown, 0.85f), F.Head, TextAlignmentOptions.Center);
                sign.characterSpacing = 3f;
                sign.textWrappingMode = TextWrappingModes.NoWrap;
                Shrink(sign, AlertCorner);
                Stretch(sign.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(AlertCorner, CDot), new Vector2(-10f, 54f));
                // Its own way out: the Discord server for suggestions and bug reports.
                TMP_Text discord = T(sheet, "<u>" + Lang.T("Пиши нам у Discord") + "</u>", 17f, GoldInk, F.Body, TextAlignmentOptions.Center);

                discord.textWrappingMode = TextWrappingModes.NoWrap;

                // Keep the label inside the sheet - long captions resize to fit.
                float dw = discord.GetPreferredValues().x;

                if (dw > 212f)
                {
                    // Shrinks the font by the overshoot, floored at GiftGap. A 265 wide caption
                    // gives 17 × 212 / 265 ≈ 13.6.
                    discord.fontSize = Mathf.Max(GiftGap, 17f * 212f / dw);
                    dw = discord.GetPreferredValues().x;
                }

                discord.rectTransform.anchorMin = discord.rectTransform.anchorMax = discord.rectTransform.pivot = new Vector2(0.5f, 0f);
                // The width is capped at 212, plus 6 of slack, even when the floored font still
                // measures wider.
                discord.rectTransform.sizeDelta = new Vector2(Mathf.Min(dw, 212f) + 6f, 26f);
                discord.rectTransform.anchoredPosition = new Vector2(0f, 8f);
                // The sheet lets clicks through, and only the link itself takes them.
                sheet.GetComponent<Image>().raycastTarget = false;
                discord.raycastTarget = true;

                BookLink dlink = discord.gameObject.AddComponent<BookLink>();
                dlink.Rest = GoldInk;
                // Any exception from OpenURL is swallowed, so a failed open never breaks the click
                // handler.
                dlink.Click = () => { try { Application.OpenURL(DiscordUrl); } catch { } };
                Tip(discord.gameObject, () => Lang.T("Відкриє наш сервер RavenWatch у Discord: пиши туди про баги, ідеї й помилки в словах воронів."));

                // --- Tabs: a row of boards above the book.
                _tabsBar = Rect("Tabs", _window);
                At(_tabsBar, 0f, 118f, 1240f, 44f);
                HorizontalLayoutGroup row = HBox(_tabsBar, 7f, TextAnchor.LowerCenter, 0, 0, 0, 0);

                row.childControlHeight = false; row.childControlWidth = false;
                _tabs = new RectTransform[TabNames.Length];
                _tabH = new float[TabNames.Length];
                _tabDots = new Image[TabNames.Length];

                for (int i = 0; i < TabNames.Length; i++)
                {
                    // A copy per pass: the click and tip closures must keep this tab's index, not
                    // the loop variable.
                    int tab = i;
                    RectTransform t = Rect("Tab", _tabsBar);

                    t.sizeDelta = new Vector2(TabW, 32f);
                    Image img = t.gameObject.AddComponent<Image>();

                    img.sprite = BookArt.RoundFine(AlertCorner, true);
                    img.type = Image.Type.Sliced;
                    TMP_Text lbl = T(t, TabNames[i], BoardDown, C("#d8c497"), F.Head, TextAlignmentOptions.Top);
                    Shrink(lbl, 11f);
                    Stretch(lbl.rectTransform, Vector2.zero, Vector2.one, new Vector2(5f, 0f), new Vector2(-5f, -6f));
                    // News badge, hung on the tab's top-right corner.
                    Image tabDot = Img(t, "Dot", BookArt.Circle, Gold);

                    tabDot.rectTransform.anchorMin = tabDot.rectTransform.anchorMax = tabDot.rectTransform.pivot = new Vector2(1f, 1f);
                    tabDot.rectTransform.sizeDelta = new Vector2(AlertCorner, AlertCorner);
                    tabDot.rectTransform.anchoredPosition = new Vector2(3f, 3f);
                    tabDot.gameObject.SetActive(false);
                    Button b = t.gameObject.AddComponent<Button>();

                    b.targetGraphic = img; Tint(b);

                    b.onClick.AddListener(() =>
                    {
                        // A click on the tab already open ends live capturing and
                        // refreshes it.
                        bool open = _capturing != null;

                        _capturing = null;
                        // Another tab opens normally. The open tab is redrawn only if capturing
                        // was live, and otherwise the click does nothing.
                        if (tab != _tab) Show(tab); else if (open) Show(_tab, true);
                    });
                    _tabs[i] = t; _tabDots[i] = tabDot; _tabH[i] = 32f;
                    Tip(t.gameObject, () => TabWhy(tab));
                }

                // --- Footer: this tab's own verbs, rides the window under the book.
                _footer = Rect("Footer", _window);
                _footer.anchorMin = new Vector2(0f, 0f);
                _footer.anchorMax = new Vector2(1f, 0f);
                _footer.pivot = new Vector2(0.5f, 0f);
                _footer.offsetMin = new Vector2(262f, 8f);
                _footer.offsetMax = new Vector2(-28f, 54f);
                HBox(_footer, TalkHang, TextAnchor.MiddleLeft, 0, 0, 0, 0);

                // --- Help corner (on top) -----------------------------------
                giftsB.SetAsLastSibling();
                sealB.SetAsLastSibling();

                // --- Help and tips: a layer over the book --------------------
                _over = Rect("Over book", _window);
                _over.anchorMin = _over.anchorMax = new Vector2(0f, 1f); _over.pivot = new Vector2(0.5f, 0f);
                // The layer copies the book's position and lean, so the help and tips line up with
                // the tilted pages.
                _over.sizeDelta = new Vector2(1240f, 900f); _over.anchoredPosition = _book.anchoredPosition;
                _over.localRotation = _book.localRotation;

                _help = Rect("Help", _over);
                _help.anchorMin = _help.anchorMax = new Vector2(0.5f, 0f);
                _help.pivot = new Vector2(0.5f, 0.5f); _help.sizeDelta = new Vector2(1000f, NwColH);
                _help.anchoredPosition = new Vector2(0f, 364f);
                TipPlate(_help, AlertCorner);
                _helpText = T(_help, "", 17f, BookArt.TipInk, F.Body, TextAlignmentOptions.TopLeft);
                Stretch(_helpText.rectTransform, Vector2.zero, Vector2.one, new Vector2(28f, 24f), new Vector2(-28f, -24f));

                // One tap on the leaf closes it.
                ClickArea(_help.gameObject, () => _help.gameObject.SetActive(false));
                RectTransform hClose = Rect("Close", _help);
                hClose.anchorMin = hClose.anchorMax = hClose.pivot = new Vector2(1f, 1f);
                hClose.sizeDelta = new Vector2(26f, 26f); hClose.anchoredPosition = new Vector2(-12f, -12f);
                Image hx = Img(hClose, "Cross", BookArt.Cross, Muted);
                Stretch(hx.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -4f));
                Clickable(hClose.gameObject, () => _help.gameObject.SetActive(false));
                Tip(hClose.gameObject, () => Lang.T("Закрити"));
                _help.gameObject.SetActive(false);
                _tip = Rect("Tip", _over); _tip.pivot = new Vector2(0f, 1f);
                _tip.anchorMin = _tip.anchorMax = new Vector2(0.5f, 0f);
                TipPlate(_tip, 8f);
                // Tip images never take the pointer, so the tip cannot block the element it
                // describes.
                foreach (Image part in _tip.GetComponentsInChildren<Image>(true)) part.raycastTarget = false;
                _tipText = T(_tip, "", 15f, BookArt.TipInk, F.Body, TextAlignmentOptions.TopLeft);
                Stretch(_tipText.rectTransform, Vector2.zero, Vector2.one, new Vector2(TalkHang, GiftGap), new Vector2(-14f, -12f));
                // Hidden until a hover shows it.
                _tip.gameObject.SetActive(false);
                // Stood down from the first frame until somebody opens it.
                _stage.SetActive(false); _root.SetActive(false);
            }
            catch (Exception ex)
            {
                // A build failure must not leave a half-built panel behind - a
                // screen that has to be killed instead of closed.
                if (Plugin.Instance != null) Plugin.Instance.Log("Book of ravens could not be built: " + ex);
                // Whatever part got created is destroyed, so nothing half-built is left behind.
                if (_root != null) UnityEngine.Object.Destroy(_root);
                if (_stage != null) UnityEngine.Object.Destroy(_stage);
                // Nulling the fields lets later checks treat the book as never built.
                _root = null; _stage = null; _cam = null;
            }
        }

        // --- One cover mark (the '?' for help, the cross that closes) ----------

        // One corner mark on the cover: a gold ring around a dark face, with an
        // optional gold icon inside it. The ring is the clickable child.
        private static RectTransform CornerButton(string name, float x, Sprite icon)
        {
            RectTransform button = Rect(name, _book);
            At(button, x - ChipTitleH, -24f, 44f, 44f);

            Image shadow = Img(button, "Shadow", BookArt.SoftDisc, new Color(0f, 0f, 0f, 0.5f));
            Stretch(shadow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-7f, -10f), new Vector2(7f, 3f));

            Image ring = Img(button, "Ring", BookArt.Circle, C("#a8843a"));
            // The only raycast target in the chip. Click handlers are attached to this child.
            ring.raycastTarget = true;
            Image face = Img(ring.transform, "Face", BookArt.Circle, C("#241a10"));
            Stretch(face.rectTransform, Vector2.zero, Vector2.one, new Vector2(2.5f, 2.5f), new Vector2(-2.5f, -2.5f));

            if (icon != null)
            {
                Image mark = Img(ring.transform, "Icon", icon, Gold);
                Stretch(mark.rectTransform, Vector2.zero, Vector2.one, new Vector2(13f, 13f), new Vector2(-13f, -13f));
            }

            return button;
        }

        // --- Animation ------------------------------------------------------------

        // Tab heights glide toward their chosen height at one steady speed
        // instead of stepping.
        private static void Animate()
        {
            if (_tabs != null && _tabH != null)
            {
                for (int i = 0; i < _tabs.Length; i++)
                {
                    Vector2 s = _tabs[i].sizeDelta;

                    // Anything closer than 0.05 is left as it is. MoveTowards never passes the
                    // target, and unscaled time keeps the glide running while the game's timeScale
                    // is 0.
                    if (Mathf.Abs(s.y - _tabH[i]) >= 0.05f)
                        _tabs[i].sizeDelta = new Vector2(s.x, Mathf.MoveTowards(s.y, _tabH[i],
                            Time.unscaledDeltaTime * RTop));
                }
            }
        }

        // --- Help / tip layer (drawn above everything, in the book) -------------

        // The help leaf carries the open page's whole answer.
        private static void ToggleHelp()
        {
            if (_help == null) return;
            // Each call flips the leaf: open if closed, closed if open.
            bool on = !_help.gameObject.activeSelf;

            _help.gameObject.SetActive(on);
            // The text is set before FitHelp, because FitHelp measures it. Last sibling puts the
            // leaf above the tip within the layer.
            if (on) { _helpText.text = HelpFor(_tab); FitHelp(); _help.SetAsLastSibling(); }
        }

        // The leaf grows with its text up to a limit; beyond it the words
        // shrink instead of overflowing.
        private static void FitHelp()
        {
            // The text width is the leaf minus the 28 margin on each side set in Build. A 1000
            // wide leaf gives 944.
            float w = _help.sizeDelta.x - 2f * 28f;

            // Auto-sizing is reset to a fixed 17 first, so a long answer shown earlier does not
            // leave its shrunk size on a short one.
            _helpText.enableAutoSizing = false; _helpText.fontSize = 17f;
            // Adds 48 for the 24 top and bottom margins around the text.
            float want = _helpText.GetPreferredValues(_helpText.text, w, 0f).y + 48f;

            // Past 660 the leaf stops growing and the text shrinks between GiftGap and 17 to fit.
            // A want of 900 gives a 660 leaf with auto-sized text.
            if (want > 660f)
            {
                _helpText.enableAutoSizing = true; _helpText.fontSizeMin = GiftGap; _helpText.fontSizeMax = 17f;
            }

            // The height is held between 200 and 660, so a one-line answer still gets a 200 tall
            // leaf.
            _help.sizeDelta = new Vector2(_help.sizeDelta.x, Mathf.Clamp(want, 200f, 660f));
            // Replaces the 364 position set in Build each time the leaf is fitted.
            _help.anchoredPosition = new Vector2(0f, 474f);
        }

        // --- Pages ----------------------------------------------------------

        private static void Show(int tab)
        {
            Show(tab, false);
        }

        // Asks for the open page again.
        internal static void Again()
        {
            if (IsOpen) Show(_tab, true);
        }

        private static void Show(int tab, bool refresh)
        {
            if (_pages == null) return; // the book was never built - the close keeps working
            long all = Stopwatch.GetTimestamp();
            // Taken before the tuning fallback, from the tab as asked for.
            bool mark = refresh && tab == _tab;

            // Checked against the previous _tab, before it is overwritten below: leaving a
            // dressing tab for one that is not calls LeaveOutfits once.
            if (Dressing(_tab) && !Dressing(tab)) LeaveOutfits();

            // The tuning tab falls back to Outfits when tuning is not allowed.
            if (tab == 6 && !Outfits.TuningAllowed) tab = 3;
            // Worked out after the tuning fallback, so a request for 6 that lands on 3 while 3 is
            // open counts as the same tab. True only when switching to a different tab without a
            // refresh.
            _barsAtOnce = !refresh && tab != _tab;

            // A refresh of the SAME page keeps where it is read to; a new page
            // starts from the top.
            var scrolls = refresh && tab == _tab ? KeepScroll() : null;

            // Must come after KeepScroll and every comparison with the old tab above, which all
            // read _tab as the page being left.
            _tab = tab;

            Outfits.PlayerView = tab == 3;
            if (_tabs.Length > 6) _tabs[6].gameObject.SetActive(Outfits.TuningAllowed);
            HideTip();

            // Asking anew does not survive a page turn.
            if (!refresh && _help != null) _help.gameObject.SetActive(false);

            // A refresh keeps open the feed list and the live words it offered;
            // a new page starts clean.
            bool? feed = refresh ? _feedFor : null;
            // Anchors and the popup scroll are read here, before ClosePopup runs further down. The
            // scroll is 0 when no feed list was open.
            Vector2 feedAnchor = _feedAt;
            float feedScroll = feed != null ? PopupScroll() : 0f;
            bool? words = refresh ? _wordsFor : null;
            Vector2 wordsAnchor = _wordsAt;

            ClosePopup();
            Live.Clear(); // a new page works items of its own
            if (!refresh)
            {
                // A page turn forgets the bar sizes and both nick kinds; -1 marks them unset. A
                // refresh keeps them.
                BookBar.Last.Clear(); BookBar.LastWidth.Clear(); _nickKind[0] = _nickKind[1] = -1;
            }

            if (!Dressing(tab)) OutfitStage.Close();

            // A new page's runes come out fresh; a refresh keeps them where they
            // were drawn.
            if (tab != _runesDrawnFor || !refresh) { _freshRunes.Clear(); _runesDrawnFor = tab; }
            Clear(_pages);
            Clear(_footer);

            for (int i = 0; i < _tabs.Length; i++) MarkTab(i, i == tab);

            RavenItem.Worn(Player.m_localPlayer, out ItemDrop.ItemData bird, out ItemDrop.ItemData gift);
            long built = Stopwatch.GetTimestamp();

            // A failing page is logged, not thrown. The footer, layout and scroll restore still
            // run, so the book stays usable with a partial page.
            try
            {
                if (tab == 0) PageRavens(bird, gift);
                else if (tab == 1) PageGifts(bird, gift);
                else if (tab == 2) PageGrow(bird, gift);
                else if (tab == 4) PageRunes();
                else if (tab == 5) PageSaga();
                else PageOutfits(bird, gift); // 3 and 6
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Book of ravens page failed: " + ex);
            }

            long footer = Stopwatch.GetTimestamp();

            try { Footer(tab); }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Log("Book of ravens footer failed: " + ex); }

            long laid = Stopwatch.GetTimestamp();
            Relayout();
            long fitted = Stopwatch.GetTimestamp();

            // The overflow check runs for the Ravens page only.
            if (tab == 0) TooTall();
            // Restored only after Relayout, so each content has its final height before the saved
            // offset is applied.
            if (scrolls != null) RestoreScroll(scrolls);
            _shown = Snapshot();
            TabDots();

            // The feed list the page was already showing comes back with it.
            if (feed != null && tab == 0 && Trust.Worn(feed.Value) != null)
                FeedPicker(null, feed.Value, feedAnchor, feedScroll);

            WordsAgain(words, wordsAnchor);
            Drawn(tab, mark, Ms(all, Stopwatch.GetTimestamp()), Ms(built, footer), Ms(laid, fitted));
        }

        private static void Clear(RectTransform r)
        {
            // Walks backwards so the indexes stay valid whatever the destroy does to the child
            // list.
            for (int i = r.childCount - 1; i >= 0; i--)
            {
                // Hidden at once, in case the destroy defers a frame.
                GameObject part = r.GetChild(i).gameObject;

                part.SetActive(false);
                UnityEngine.Object.Destroy(part);
            }
        }

        // Remembers how far each scrolled list on the page was read down.
        private static System.Collections.Generic.Dictionary<string, float> KeepScroll()
        {
            var saved = new System.Collections.Generic.Dictionary<string, float>();
            if (_pages == null) return saved;
            ScrollRect[] all = _pages.GetComponentsInChildren<ScrollRect>();

            // Only lists scrolled below the top are saved. Lists at 0 are left out and simply
            // start at the top again. Two lists with the same ScrollKey share one entry, and the
            // last one wins.
            foreach (ScrollRect sr in all)
                if (sr.content != null && sr.content.anchoredPosition.y > 0f)
                    saved[ScrollKey(sr)] = sr.content.anchoredPosition.y;

            return saved;
        }

        // The layout is worked out once more before the first frame.
        private static void Relayout()
        {
            if (_pages == null) return;

            foreach (ScrollRect sr in _pages.GetComponentsInChildren<ScrollRect>())
                if (sr.content != null) LayoutRebuilder.ForceRebuildLayoutImmediate(sr.content);
        }

        // Too tall for its page: a layout fault is told, never left silent.
        // ONCE per shortfall.
        private static void TooTall()
        {
            foreach (ScrollRect sr in _pages.GetComponentsInChildren<ScrollRect>())
            {
                if (sr.content == null || sr.viewport == null) continue;
                float over = sr.content.rect.height - sr.viewport.rect.height;

                // _tallTold.Add is false for a key already seen, so each list and overshoot pair
                // is logged once. The key rounds the overshoot, so 37.4 px gives "List:37". A
                // different overshoot on the same list logs again.
                if (over > 1f && _tallTold.Add(sr.name + ":" + Mathf.RoundToInt(over)) && Plugin.Instance != null)
                    Plugin.Instance.Log("Book of ravens: the Ravens page of " + sr.name + " runs " + Mathf.RoundToInt(over) + " px past the page");
            }
        }
    }
}
