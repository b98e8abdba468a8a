using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WeldaVex
{
    /// <summary>
    /// The raven's book, the letter for a freshly earned boon, and the nest window.
    /// </summary>
    internal static partial class RavenBook
    {
        /// <summary>The accent of a raven's lines: red for Huginn, blue for Muninn.</summary>
        private static Color NwRaven(bool m) { return m ? C("#e07a66") : C("#8fb8e8"); }
        private static Color NwRavenLine(bool m) { return m ? C("#a8402f") : C("#5a8cd9"); }
        internal static bool NestWindowOpen { get { return _nwRoot != null && _nwRoot.activeSelf; } }

        // ===================== The letter (a freshly earned boon) ===================

        /// <summary>A page position/size in letter-page coordinates, chrome included,
        /// shrunk to the window's step (PaperK), for a piece of the letter.</summary>
        private static void Px(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.pivot = new Vector2(0, 1);
            // Page coordinates grow downward, so y is negated. Everything is multiplied by PaperK
            // to keep the layout at the window's scale.
            r.anchoredPosition = new Vector2(x * PaperK, -y * PaperK);
            r.sizeDelta = new Vector2(w * PaperK, h * PaperK);
        }

        /// <summary>The crow's-foot initial: never empty, so the seal always has a letter.</summary>
        private static string Initial(string name)
        {
            // A null or blank name gives "?" instead of throwing or returning an empty seal.
            string t = (name ?? "").Trim();
            return t.Length > 0 ? char.ToUpperInvariant(t[0]).ToString() : "?";
        }

        private static void OpenLetterNow()
        {
            // Only a letter that is still sealed can be opened. Repeated presses during Opening,
            // Open or Folding do nothing here.
            if (_lwRoot == null || (_lState != LState.Appear && _lState != LState.Closed)) return;
            // Opening from Appear first snaps the appear animation to its end values. Without
            // this, the closed box and the dim would stay part-faded while the opening starts.
            if (_lState == LState.Appear) LetterAnimate(AppearTime);   // the seal lands wherever it is, mid-flight
            _lState = LState.Opening;
            _lAt = Time.unscaledTime;
            _lSeal.gameObject.SetActive(false);     // the wax breaks: the seal goes, the halves fly
            _lHalvesG.alpha = 1f;
            _lOpenG.alpha = 0f;
            SetFold(-1f);                           // the hinge face opens as the tail of the reading
        }

        private static void FoldLetter()
        {
            if (_lwRoot == null || _lState != LState.Open) return;
            _lState = LState.Folding;
            _lAt = Time.unscaledTime;
            _lWordsG.blocksRaycasts = false;        // the page's own buttons go with it, faster than it folds
        }

        private static void CloseLetter()
        {
            if (_lwRoot != null) { Object.Destroy(_lwRoot); _lwRoot = null; }
            // The queue is checked only after the old root is destroyed and cleared. NextLetter
            // therefore always builds onto an empty slot.
            if (Letters.Count > 0) NextLetter();     // a second boon arrived during the fold: roll it next
        }

        /// <summary>The open page's vertical scale, -1..1: -1 is the hinge sheet's face (the
        /// paper back), +1 the letter's own face. The faces switch at edge-on.</summary>
        private static void SetFold(float s)
        {
            // Flattening the page to exactly zero height would make it vanish and lose its facing.
            // Under 0.02 it is held at a sliver of ±0.02, and the sign picks the face. The +1e-4
            // makes s = 0 count as the letter's own face, since Mathf.Sign(0) is +1 anyway but a
            // tiny negative s stays negative.
            _lTop.localScale = new Vector3(1f, Mathf.Abs(s) < 0.02f ? 0.02f * Mathf.Sign(s + 1e-4f) : s, 1f);
            // Without a texture, both faces show as plain Paper. With one, the negative half is
            // tinted LetterBack and the positive half keeps the texture's own colours.
            _lTopImg.color = _lTopImg.texture == null ? Paper : (s < 0f ? LetterBack : Color.white);
        }

        private static float EaseOut(float t) { t = Mathf.Clamp01(t); float u = 1f - t; return 1f - u * u * u; }
        private static float EaseInOut(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
        private static float Seg(float t, float a, float b) { return Mathf.Clamp01((t - a) / (b - a)); }

        /// <summary>One frame of the letter's current state, t seconds into it.</summary>
        private static void LetterAnimate(float t)
        {
            switch (_lState)
            {
                case LState.Appear:
                {
                    float a = EaseOut(t / AppearTime);
                    _lClosedG.alpha = a;
                    _lClosed.localScale = Vector3.one * Mathf.Lerp(0.5f, 1f, a);
                    // The dim's alpha is AppearTime times the eased progress, so the final
                    // darkness follows AppearTime. With AppearTime at 0.5, the screen ends half
                    // dimmed. Folding runs the same product back down to zero.
                    _lDim.color = new Color(0, 0, 0, AppearTime * a);
                    if (t >= AppearTime) { _lState = LState.Closed; _lAt = Time.unscaledTime; }
                    break;
                }
                case LState.Closed:
                {
                    // The seal waits: a slow breathe, grown to full size when the
                    // cursor is on it (the pointer shows it is the thing to press).
                    float tg = (_lHover != null && _lHover.Over) ? 1.08f
                        : 1f + 0.025f * Mathf.Sin(Time.unscaledTime * 3.2f);
                    // This is a frame-rate-independent ease toward the target scale. About 1 -
                    // e^(-14·dt) of the gap closes each frame, so one second closes roughly all of
                    // it at any frame rate.
                    _lSeal.localScale = Vector3.Lerp(_lSeal.localScale, Vector3.one * tg,
                        1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
                    // This clock runs from _lShown, not _lAt. The auto-open counts from when the
                    // letter was first shown, including the appear phase.
                    if (Time.unscaledTime - _lShown >= LetterAutoOpen) OpenLetterNow();
                    break;
                }
                case LState.Opening:
                {
                    // The wax snaps first: a fast twist that decays.
                    float shake = t < 0.16f ? Mathf.Sin(t * 95f) * 2.4f * (1f - t / 0.16f) : 0f;
                    _lClosed.localRotation = Quaternion.Euler(0, 0, shake);
                    // Two sides of the roll lift off and arc apart: left up and out to
                    // the left, right up and out to the right, settled by 0.55.
                    float u = Seg(t, 0f, 0.55f);
                    _lHalvesG.alpha = 1f - Seg(t, 0.20f, 0.55f);
                    // This is a parabola in u. The left half rises 50u and falls 340u², so it
                    // peaks near u≈0.07 and ends at (-80, -290) when u=1. The right half ends at
                    // (70, -320).
                    _lHalfL.anchoredPosition = new Vector2(-80f * u, 50f * u - 340f * u * u);
                    _lHalfL.localRotation = Quaternion.Euler(0, 0, 38f * u);
                    _lHalfR.anchoredPosition = new Vector2(70f * u, 60f * u - 380f * u * u);
                    _lHalfR.localRotation = Quaternion.Euler(0, 0, -46f * u);
                    // The unrolled page grows up from its middle width as the box dies
                    // (0.25..0.50), and opens up the rest of the way (the fold) by 1.0.
                    float spread = Seg(t, 0.20f, 0.45f);
                    _lClosedG.alpha = 1f - spread;
                    _lClosed.localScale = Vector3.one * (1f + 0.06f * spread);
                    float grow = EaseOut(Seg(t, 0.25f, 0.50f));
                    _lOpenG.alpha = grow;
                    _lOpen.localScale = Vector3.one * Mathf.Lerp(0.86f, 1f, grow);
                    // The fold starts at -1, the hinge face that OpenLetterNow set. It passes
                    // edge-on, where the faces swap in SetFold, and reaches +1 by t=1.0.
                    SetFold(Mathf.Lerp(-1f, 1f, EaseInOut(Seg(t, 0.45f, 1.0f))));
                    // This ramps from 0.95 to OpenTime. It assumes OpenTime is later than 0.95. If
                    // OpenTime were 0.95 or less, Seg would divide by zero or run backwards.
                    _lWordsG.alpha = Seg(t, 0.95f, OpenTime);   // the page's own button appears only at the end
                    if (t >= OpenTime)
                    {
                        _lState = LState.Open; _lAt = Time.unscaledTime;
                        _lClosed.gameObject.SetActive(false);
                        // Raycasts are enabled only once the page has fully opened. Presses during
                        // the animation therefore fall through to nothing.
                        _lOpenG.blocksRaycasts = true; _lWordsG.blocksRaycasts = true;
                    }
                    break;
                }
                case LState.Folding:
                {
                    float u = EaseOut(t / FoldTime);
                    _lOpenG.alpha = 1f - u;
                    _lOpen.localScale = Vector3.one * Mathf.Lerp(1f, 0.88f, u);     // the paper recedes as it rolls shut
                    _lDim.color = new Color(0, 0, 0, AppearTime * (1f - u));
                    // CloseLetter destroys the letter's root and may start the next queued letter.
                    // Nothing after this call may touch the old letter's fields.
                    if (t >= FoldTime) CloseLetter();
                    break;
                }
            }
        }

        /// <summary>One letter at a time: the next one shows when this one is dismissed.</summary>
        private static void LetterTick()
        {
            if (!LetterOpen) return;
            // With no local player, for example after logout, the queue is dropped and the letter
            // is torn down. The letters are not kept for a later session.
            if (Player.m_localPlayer == null) { Letters.Clear(); if (_lwRoot != null) { GameObject.Destroy(_lwRoot); _lwRoot = null; } return; }
            if (RavenKeys.Down(KeyCode.Escape))
            {
                if (_lState == LState.Open) FoldLetter();
                else if (_lState == LState.Appear || _lState == LState.Closed) OpenLetterNow();   // press to open, press to fold
            }
            // Each state is driven by time since _lAt, which every state change resets. This makes
            // each state's animation start from t=0.
            if (_lwRoot != null) LetterAnimate(Time.unscaledTime - _lAt);
        }

        // ===================== The left column: Odin's errand ================
        private static void ErrandSide(Player p)
        {
            RectTransform col = Column("Left", 56f, NwColTop, ColumnW, 10f);
            T(col, Lang.T("Доручення Одіна"), RowPerks, Ink, F.Head);
            ErrandRun cur = Errands.Of(p);
            bool flying; float left;
            bool away = Nest.Flying(out flying, out left);
            if (cur != null) ErrandCard(col, p, cur);
            else if (away)
                T(col, Lang.F("{0} летить до Одіна. Повернеться за {1} — з дорученням.", Plugin.RavenName(flying), RavenAbilities.Span(left)), 17f, InkSoft, F.Italic);
            else
            {
                T(col, Lang.T("Доручення нема. Посади воронів у Вороняче гніздо (E на гніздо вгорі) і чекай: коли над ним засяє золото, Одін змилувався. Тоді зазирни в чашу внизу й прийми його волю. За доручення Одін дає руни."), 16f, InkSoft, F.Body);
                string stuck = Nest.Blocked(p);             // why the nest idles, while it still could go
                if (stuck != null) T(col, stuck, 15f, Bad, F.Italic);
            }
            RectTransform gap0 = Rect("Gap", col); Fixed(gap0.gameObject, -1f, 8f);
            var data = RuneBook.Of(p);
            T(col, Lang.T("Золотий шлях"), 20f, GoldInk, F.Head);
            if (data.Opened < RuneBook.GoldFrom)
            {
                RectTransform path = Rect("Path", col);
                HBox(path, 6f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
                for (int i = 0; i < RuneBook.GoldFrom; i++)
                {
                    // There is one pip per rune up to GoldFrom. The lit ones are filled diamonds
                    // and the rest are faint outlines.
                    var pip = T(path, i < data.Opened ? "◆" : "◇", 22f, i < data.Opened ? GoldInk : A(Ink, 0.35f), F.Body);
                    pip.textWrappingMode = TextWrappingModes.NoWrap;
                }
                Spring(path);
                T(col, Lang.F("Коли загориться {0} руни, Одін може покликати й на золоте доручення.", RuneBook.GoldFrom), 15f, InkSoft, F.Italic);
            }
            else
                T(col, Lang.T("Тепер Одін може покликати й на золоте доручення. Що більше рун горить, то частіше."), 15f, InkSoft, F.Italic);
        }

        /// <summary>The open errand: name, trial badge, the step list, the way to it,
        /// and where it can be handed in or refused.</summary>
        private static void ErrandCard(RectTransform col, Player p, ErrandRun r)
        {
            RectTransform card = Rect("Errand", col);
            VBox(card, 6f, TextAnchor.UpperLeft, 18, 18, 16, 16);
            bool gold = r.Def != null && r.Def.Golden;
            Pinned(card, gold ? new Color(0.98f, 0.88f, 0.60f, 1f) : new Color(0.98f, 0.94f, 0.85f, 1f),
                gold ? C("#c9a24a") : Color.white, r.Id);
            if (r.Def == null)
                T(card, r.Elsewhere ? Lang.T("Це доручення Одін дав в іншому світі: воно чекає, доки ти туди повернешся.") : Lang.F("Доручення «{0}» з іншої версії мода: його можна лише відкласти.", r.Id), 16f, InkSoft, F.Italic);
            else
            {
                RectTransform head = Rect("Head", card);
                HBox(head, 8f, TextAnchor.LowerLeft, 0, 0, 0, 0);      // a badge in the flow, at the foot of the line
                T(head, Lang.T(r.Def.Name), 21f, r.Def.Golden ? GoldInk : Ink, F.Head).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                var mod = T(head, Trial.From(r), 14f, Brown, F.Body, TextAlignmentOptions.BottomRight);
                mod.textWrappingMode = TextWrappingModes.NoWrap;        // the name takes the flex, the badge keeps its one line
                if (r.Def.Text.Length > 0) T(card, Lang.T(r.Def.Text), 15f, InkSoft, F.Italic);
                foreach (string line in ErrandMods.Lines(r))
                    T(card, line, 15f, new Color(0.62f, 0.16f, 0.12f), F.Head);            // the wrong way, in strap red
                for (int i = 0; i < r.Steps.Length; i++)
                {
                    // Steps before r.Step are done and r.Step is the current one. If r.Step is
                    // past the end, every step shows as done.
                    bool done = i < r.Step, now = i == r.Step;
                    T(card, (done ? "✓" : now ? "•" : "·") + "  " + r.Steps[i].Describe(r, i, p), 16f,
                        done ? Good : now ? Ink : A(Ink, 0.45f), now ? F.Body : F.Italic);
                }
            }
            // The way: a blue ring on the place, a button to open the map there, and a
            // teleport button for trying it out.
            Vector3 at = Vector3.zero; float rad = 0f; bool marked = false;
            if (r.Current != null && r.Current.Where(r, r.Step, out at, out rad))
            {
                marked = true;
                // Only the horizontal distance counts, so height differences are ignored. The
                // radius is subtracted, and the result is clamped at 0 once inside the ring.
                Vector3 to = at - p.transform.position; to.y = 0f;
                T(col, Lang.F("Місце позначене на мапі синім колом: до нього ~{0} м.", Mathf.RoundToInt(Mathf.Max(0, to.magnitude - rad))), 14f, InkSoft, F.Italic);
            }
            if (marked)
            {
                RectTransform way = Rect("Buttons", col);
                HBox(way, 10f, TextAnchor.MiddleLeft, 0, 0, 4, 0);
                // The coordinates are copied into a local so the button's lambda captures this
                // value and not the method's out variable.
                Vector3 dest = at;
                var track = OutlineButton(way, Lang.T("Відстежити"), () => ErrandMap.Show(dest));
                Tip(track.gameObject, () => Lang.T("Відкрити мапу на місці доручення."));   // the pin is marked on it
                if (Outfits.Tuning)
                {
                    var tp = OutlineButton(way, "Телепорт (тест)", () => ErrandMap.Teleport(p, dest));
                    Tip(tp.gameObject, () => "Лише для тесту (адмін з «Outfits all for tuning»): одразу в зону доручення.");
                }
                Spring(way);
            }
            T(col, Nest.AsksToHandIn(p) ? Lang.T("Віддати річ і відмовитись можна в чаші воронячого гнізда.")
                : Lang.T("Відмовитись можна в чаші воронячого гнізда."), 14f, Brown, F.Italic);
        }

        // ===================== The nest: the one place that knows both ================
        /// <summary>The nest's help text: how an errand is got, what gifts do, how errands
        /// turn into runes, and when golden errands come.</summary>
        private static string NestHelp(string h)
        {
            return Lang.F("{0}Тут видно твоє доручення, де б ти не був.\n\n"
                + "<b>Як отримати доручення.</b> Посади обох воронів у Вороняче гніздо (E на гніздо вгорі) і чекай: від десяти секунд до хвилини. "
                + "Коли над гніздом засяє золото — Одін змилувався. Зазирни в чашу внизу гнізда "
                + "й прийми його волю: чого він хоче, Одін не каже. Один із воронів злетить до нього в хмари й "
                + "за кілька хвилин повернеться на плече вже з дорученням. Одне доручення на ігровий день.\n\n"
                + "<b>Милість Одіна.</b> Дари в чашу (трофеї й м'ясо, руда й метал, мед і їжа, монети й самоцвіти) схиляють, "
                + "яке доручення він дасть.\n\n"
                + "<b>Доручення</b> — убити, принести, дійти чи зробити щось. Кроки йдуть по черзі; річ для "
                + "кроку віддають у чашу гнізда. Виконане доручення робить зарубки на різі, а {1} зарубок "
                + "запалюють руну. Відмовитись можна в чаші, без кари, але нове — лише наступного дня.\n\n"
                + "Коли горить {2} руни, Одін може покликати й на <b>золоте</b> доручення.",
                h, RuneBook.NotchesPerRune, RuneBook.GoldFrom);
        }

        // ===================== The nest window ===================

        /// <summary>Opens the nest window over the given nest, closing the book and the
        /// other windows first.</summary>
        internal static void OpenNestWindow(NestView v)
        {
            // The book is closed before the nest window opens. Only one of the two is ever open at
            // a time through this path.
            if (IsOpen) Close();       // the book goes first
            CloseTreeWindow();
            OrdersMenu.CloseNow();
            // The game font is taken once, from the first of the two inventory texts that exists.
            // If neither exists, _gameFont stays null and the next open tries again.
            if (_gameFont == null && InventoryGui.instance != null)
            {
                var title = InventoryGui.instance.m_recipeName != null ? InventoryGui.instance.m_recipeName
                          : InventoryGui.instance.m_playerName;
                _gameFont = title != null ? title.font : null;
                BookArt.Fonts(_gameFont);
            }
            if (_nwRoot == null)
            {
                _nwRoot = new GameObject("RavenWatch_NestWindow", typeof(RectTransform));
                var canvas = _nwRoot.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // This sorting order puts the window over other overlay canvases that use lower
                // orders.
                canvas.sortingOrder = 30002;
                var scaler = _nwRoot.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                // Setting the match to 1 scales by height only. The 1080-tall layout keeps its
                // proportions on wide screens.
                scaler.matchWidthOrHeight = 1f;
                _nwRoot.AddComponent<GraphicRaycaster>();
                // The root survives scene loads. Later opens reuse it instead of building a new
                // canvas.
                Object.DontDestroyOnLoad(_nwRoot);
                // One window over the play: the page's own dim.
                var dim = Rect("Dim", _nwRoot.transform).gameObject.AddComponent<Image>();
                Stretch(dim.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                dim.color = new Color(0f, 0f, 0f, 0.55f);
            }
            _nwAt = v;
            // Per-open state is reset each time. Reopening over another nest does not carry over a
            // feed choice, a pending refusal or an old stamp.
            _nwFeed = -1;
            _nwRefuseAsk = false;
            // An empty stamp never equals a built stamp, so the first tick after opening sees a
            // change.
            _nwStamp = "";
            ClearOffer();
            _nwRoot.SetActive(true);
            NestWindowDraw();
        }

        internal static void CloseNestWindow()
        {
            if (_nwRoot != null) _nwRoot.SetActive(false);
            _nwAt = null;
            ClearOffer();
            // The drag ghost is destroyed on close. Without this, a half-finished drag would leave
            // its picture on screen.
            if (_nwGhost != null) Object.Destroy(_nwGhost.gameObject);
            _nwGhost = null; _nwDragging = null;
            _nwWait = null;
            _nwTipFn = null;
        }

        private static void NestWindowTick()
        {
            if (!NestWindowOpen) return;
            var p = Player.m_localPlayer;
            // Nobody left to read it for: you walked away, fell, or no raven of yours
            // sits in the nest or is aloft.
            if (p == null || p.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible()
                || RavenKeys.Down(KeyCode.Escape)
                || _nwAt == null || !_nwAt.Near(p) || (Nest.MineIn(p, _nwAt).Count == 0 && !Nest.Flying(out _nwB, out _nwF)))
            { CloseNestWindow(); return; }
            NwTipTick();
            if (Time.time < _nwNext) return;
            // Checks run at most every 0.3 s of scaled time. Time.time stops while the game is
            // paused, so the window freezes with it.
            _nwNext = Time.time + 0.3f;     // rebuilds are cheap and the stamp only changes on things that move
            if (_nwWait != null) _nwWait.text = WaitDots();
            foreach (var live in NwLive.ToArray()) live();   // the ticking lines of the window
            // The window is not rebuilt while a drag is in progress. Rebuilding would destroy the
            // card being dragged along with the panel.
            if (_nwDragging == null && NestStamp(p) != _nwStamp) NestWindowDraw();
        }

        /// <summary>The wait line: the text with one to three dots.</summary>
        private static string WaitDots()
        { return Lang.T("Ворони кличуть Одіна") + new string('.', 1 + Mathf.FloorToInt(Nest.Waited) % 3); }

        private static string NestStamp(Player p)
        {
            bool inF; float f;
            var mine = Nest.MineIn(p, _nwAt);
            var b = Errands.Version + ":" + Favour.Version + ":" + RuneBook.Version + ":" + mine.Count + ":"
                + (Nest.OdinOver(_nwAt) ? 1 : 0) + ":"
                + Mathf.CeilToInt(Nest.CooldownLeft(p) / 10f) + ":" + (Nest.Flying(out inF, out f) ? Mathf.CeilToInt(f / 5f) : -1) + ":"   // the board and its hints
                + _nwFeed + ":" + _nwRefuseAsk + ":" + (Nest.Waited > 0f ? 1 : 0) + ":" + OfferCode();
            foreach (var m in mine) { var it = Perches.MineOn(p, _nwAt.Perch, m); b += ":" + (it != null ? Mathf.RoundToInt(Satiety.Value(it)) : -1); }
            // The stacks are joined with no separator. Stacks of 1 and 12 read the same as 11 and
            // 2, so such a swap does not trigger a rebuild on its own.
            foreach (var it in p.GetInventory().GetAllItems()) b += it.m_stack;     // the cards of your own pack read from your pack
            return b;
        }

        private static void NestWindowDraw()
        {
            var p = Player.m_localPlayer;
            if (_nwRoot == null || p == null || _nwAt == null) return;
            _nwStamp = NestStamp(p);
            _nwTipFn = null;
            NwLive.Clear();
            // The old panel is hidden before Destroy. Destroy only takes effect at the end of the
            // frame, and the old panel would otherwise draw under the new one for that frame.
            if (_nwPanel != null) { _nwPanel.gameObject.SetActive(false); Object.Destroy(_nwPanel.gameObject); }

            bool red = Errands.RiddleOpen(p);
            var gifts = red ? AnyThings(p) : Favour.Giftable(p);   // any thing in the pack, or only what counts as a gift
            // This is a ceiling division clamped to 1..2. With NwCols at 8, 0 gifts give 1 row, 9
            // give 2, and 30 still give 2.
            int giftRows = Mathf.Clamp((gifts.Count + NwCols - 1) / NwCols, 1, 2);   // one or two rows of cards
            // The gift strip's height is 44 for the header, 78 for each row and 28 for the foot.
            // One row gives 150 and two give 228, so panelH comes to 828 or 906.
            float giftH = 44f + giftRows * 78f + 28f;
            float panelH = 656f + giftH + 22f;
            // Layout: the ravens on the left, the bowl in the middle, Odin's page on the
            // right, the gifts along the foot and the plaque on top.
            _nwPanel = Rect("Panel", _nwRoot.transform);
            _nwPanel.anchorMin = _nwPanel.anchorMax = new Vector2(0.5f, 0.5f);
            _nwPanel.pivot = new Vector2(0.5f, 0.5f);
            _nwPanel.anchoredPosition = new Vector2(0f, -24f);
            _nwPanel.sizeDelta   = new Vector2(1240f, panelH);
            var card = _nwPanel.gameObject.AddComponent<Image>();
            CardPiece(card, "card_frame", 32f, 12f, C("#2a1b10"));
            // A transition-less Button on the panel takes clicks on its empty areas. Those clicks
            // stop there instead of reaching the dim behind it.
            var panelBtn = _nwPanel.gameObject.AddComponent<Button>();
            panelBtn.transition = Selectable.Transition.None;

            NwPicture(_nwPanel, "nest_twigs", 310f, -86f, 620f, 145f, 0f, 0.95f);     // the nest's twigs over the frame's top edge

            // ----- the ravens, on the left.
            var hp = Rect("Ravens", _nwPanel);
            At(hp, 28f, 46f, 272f, 594f);
            NestRavens(hp, p);

            // ----- the bowl, in the middle.
            var bowl = Rect("Bowl", _nwPanel);
            At(bowl, NwMidX, NwColTop, NwMidW, NwColH);
            Box(bowl, 10f, NwDark, A(C("#6e5a38"), 0.45f), 1f);
            NestBowl(bowl, p, red);

            // ----- Odin's page, on the right.
            var mp = Rect("Odin", _nwPanel);
            At(mp, 900f, NwColTop, NwOdinW, NwColH);
            CardPiece(mp.gameObject.AddComponent<Image>(), "card_paper", 24f, 10f, Paper);
            VBox(mp, 8f, TextAnchor.UpperLeft, 26, 24, 24, 22);
            NestOdin(mp, p);

            // ----- the gifts, along the foot, one or two rows.
            var gp = Rect("Gifts", _nwPanel);
            At(gp, 28f, 656f, 1184f, giftH);
            Box(gp, 8f, new Color(0f, 0f, 0f, 0.22f), A(C("#6e5a38"), 0.55f), 1f);
            NestGifts(gp, p, gifts, red, giftRows);

            NwPicture(_nwPanel, "nest_feather", -46f, NwBowlY, 124f, 292f, -14f, 1f);   // the quill, over the frame's left edge
            // A gold-studded strap slipping off the slate's left edge.
            var strap = Rect("Strap", _nwPanel);
            At(strap, -30f, 452f, 64f, 16f);
            strap.localEulerAngles = new Vector3(0f, 0f, -14f);
            Box(strap, 3f, C("#5a3a20"), C("#2a1a0e"), 1f);
            var slat = Img(strap, "Stud", BookArt.Circle, C("#d8b46a"));
            slat.rectTransform.anchorMin = slat.rectTransform.anchorMax = new Vector2(0.62f, 0.5f);
            slat.rectTransform.sizeDelta = new Vector2(9, 9);
            NwPicture(_nwPanel, "nest_birch", 992f, -64f, 300f, 206f, 0f, 1f);    // the birch over the top-right corner

            // ----- the plaque and the close button.
            Plaque(_nwPanel, _nwAt.Name, 50f, true);
            NwClose(_nwPanel, RowNorov);
        }

        /// <summary>A window's drawn picture from the book's art, turned and faded as asked;
        /// nothing when the art is missing.</summary>
        private static void NwPicture(RectTransform parent, string name, float x, float top, float w, float hh, float deg, float alpha)
        {
            var sprite = BookArt.Picture(name);
            if (sprite == null) return;
            var r = Rect(name, parent);
            At(r, x, top, w, hh);
            // At sets a top-left pivot. Moving the pivot to the middle and shifting by half the
            // size keeps the picture in place while any turn happens about its centre.
            r.pivot = new Vector2(0.5f, 0.5f); r.anchoredPosition += new Vector2(w / 2f, -hh / 2f);   // turn about the picture's own middle
            if (deg != 0f) r.localEulerAngles = new Vector3(0f, 0f, deg);
            var img = r.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            img.color = new Color(1f, 1f, 1f, alpha);
        }

        /// <summary>The window's close button: the drawn roundel with a cross, or a plain
        /// dark circle when the art is missing.</summary>
        private static void NwClose(RectTransform frame, float size)
        {
            var close = Rect("Close", frame);
            close.anchorMin = close.anchorMax = new Vector2(1f, 1f);
            close.pivot = new Vector2(0.5f, 0.5f);
            close.anchoredPosition = new Vector2(-size * 0.12f, -size * 0.12f);
            close.sizeDelta = new Vector2(size, size);
            var bg = close.gameObject.AddComponent<Image>();
            bg.sprite = BookArt.Picture("card_close");
            // If the close art is missing, a plain circle in the slate colour stands in, so the
            // button still shows.
            if (bg.sprite == null) { bg.sprite = BookArt.Circle; bg.color = C("#2a1b10"); }   // the drawn roundel when it is made, the warm slate otherwise
            var x = Img(close, "Cross", BookArt.Cross, PlaqueInk);
            float inset = size * 0.31f;
            Stretch(x.rectTransform, Vector2.zero, Vector2.one, new Vector2(inset, inset), new Vector2(-inset, -inset));
            Clickable(close.gameObject, CloseNestWindow);
        }

        /// <summary>A section heading: the mark and the title in spaced capitals, then a
        /// thin rule to the end of the line.</summary>
        private static void NwSection(Transform parent, string mark, string text, float x, float top, float w)
        {
            var row = Rect("Section", parent);
            At(row, x, top, w, 20f);
            HBox(row, 10f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            var t = T(row, mark + " · " + text.ToUpperInvariant(), 13f, NwMark, F.Head);
            t.characterSpacing = 6f;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            var rule = Rect("Rule", row);
            var le = rule.gameObject.AddComponent<LayoutElement>();
            // The rule takes all the width left after the title and is held at exactly 1 unit
            // tall.
            le.flexibleWidth = 1f; le.preferredHeight = 1f; le.minHeight = 1f;
            rule.gameObject.AddComponent<Image>().color = A(NwMark, 0.45f);
        }
    }
}
