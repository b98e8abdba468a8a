using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // Older copy; 006_WeldaVex/src/RavenBook.9.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        private static void LetterAnimate(float t)
        {
            switch (_lState)
            {
                case LState.Appear:
                {
                    var a = EaseOut(t / AppearTime);
                    _lClosedG.alpha = a;
                    _lClosed.localScale = Vector3.one * Mathf.Lerp(0.5f, 1f, a);
                    _lDim.color = new Color(0, 0, 0, 0.35f * a);
                    // The clock restarts on each state change, so t is always the time spent in
                    // the current state.
                    if (t >= AppearTime) { _lState = LState.Closed; _lAt = Time.unscaledTime; }
                    break;
                }
                case LState.Closed:
                {
                    // Under the pointer the seal grows to 1.08; otherwise it pulses gently between
                    // 0.975 and 1.025.
                    var target = _lHover != null && _lHover.Over ? 1.08f : 1f + 0.025f * Mathf.Sin(Time.unscaledTime * 3.2f);
                    // This lerp factor does not depend on frame rate: the seal covers the same
                    // share of the distance per second at any frame time.
                    _lSeal.localScale = Vector3.Lerp(_lSeal.localScale, Vector3.one * target,
                        1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
                    // Measured from _lShown, not _lAt, so the auto-open delay counts from when the
                    // letter was first shown, including the appear animation.
                    if (Time.unscaledTime - _lShown >= LetterAutoOpen) OpenLetterNow();
                    break;
                }
                case LState.Opening:
                {
                    // The shake only runs in the first 0.16 s and its amplitude fades linearly to
                    // zero, so the rotation is back at 0 by the time the halves fly.
                    float shakeP = t < 0.16f ? t / 0.16f : 0f;
                    var shake = t < 0.16f ? Mathf.Sin(t * 95f) * 2.4f * (1f - shakeP) : 0f;
                    _lClosed.localRotation = Quaternion.Euler(0, 0, shake);

                    var b = Seg(t, 0f, 0.55f);
                    _lHalvesG.alpha = 1f - Seg(t, 0.2f, 0.55f);
                    // Each half follows a parabola: it rises while b is small, then the -b² term
                    // takes over. At b = 1 the left half ends at (-80, -290) and the right at (70,
                    // -320).
                    _lHalfL.anchoredPosition = new Vector2(-80f * b, 50f * b - 340f * b * b);
                    _lHalfL.localRotation = Quaternion.Euler(0, 0, 38f * b);
                    _lHalfR.anchoredPosition = new Vector2(70f * b, 60f * b - 380f * b * b);
                    _lHalfR.localRotation = Quaternion.Euler(0, 0, -46f * b);

                    var c = Seg(t, 0.2f, 0.45f);
                    _lClosedG.alpha = 1f - c;
                    _lClosed.localScale = Vector3.one * (1f + 0.06f * c);

                    var d = EaseOut(Seg(t, 0.25f, 0.5f));
                    _lOpenG.alpha = d;
                    _lOpen.localScale = Vector3.one * Mathf.Lerp(0.86f, 1f, d);

                    var e = EaseInOut(Seg(t, 0.45f, 1f));
                    // The fold runs from -1 to 1 over the second half of the opening, and it
                    // starts after the open sheet has already faded in at 0.5.
                    SetFold(Mathf.Lerp(-1f, 1f, e));
                    // The words fade in only at the very end, from 0.95 to OpenTime, so the text
                    // appears on the unfolded sheet.
                    _lWordsG.alpha = Seg(t, 0.95f, OpenTime);

                    // Raycasts are turned on only once the letter is fully open, so clicks during
                    // the animation do not reach the sheet or its words.
                    if (t >= OpenTime)
                    {
                        _lState = LState.Open;
                        _lAt = Time.unscaledTime;
                        _lClosed.gameObject.SetActive(false);
                        _lOpenG.blocksRaycasts = true;
                        _lWordsG.blocksRaycasts = true;
                    }
                    break;
                }
                case LState.Folding:
                {
                    var f = EaseOut(t / FoldTime);
                    _lOpenG.alpha = 1f - f;
                    _lOpen.localScale = Vector3.one * Mathf.Lerp(1f, 0.88f, f);
                    _lDim.color = new Color(0, 0, 0, 0.35f * (1f - f));
                    if (t >= FoldTime) CloseLetter();
                    break;
                }
            }
        }

        private static void LetterTick()
        {
            if (!LetterOpen) return;
            // If the local player is gone, queued letters are dropped and the letter UI is
            // destroyed rather than kept across sessions.
            if (Player.m_localPlayer == null) { Letters.Clear(); if (_lwRoot != null) { UnityEngine.Object.Destroy(_lwRoot); _lwRoot = null; } return; }
            // Escape folds an open letter, and skips straight to opening while it is appearing or
            // closed. During opening or folding it has no effect.
            if (RavenKeys.Down(KeyCode.Escape))
            {
                if (_lState == LState.Open) FoldLetter();
                else if (_lState == LState.Appear || _lState == LState.Closed) OpenLetterNow();
            }
            if (_lwRoot != null) LetterAnimate(Time.unscaledTime - _lAt);
        }

        /// <summary>Ліва колонка воронячого стовпа: доручення й золотий шлях.</summary>
        private static void ErrandSide(Player p)
        {
            var left = Column("Left", 56, 40, ColumnW, 10);
            T(left, Lang.T("Доручення Одіна"), RowPerks, Ink, F.Head);

            var active = Errands.Of(p);
            var flying = Nest.Flying(out var f, out var fLeft);
            if (active != null)
            {
                ErrandCard(left, p, active);
            }
            else if (flying)
            {
                T(left, Lang.F("{0} летить до Одіна. Повернеться за {1} — з дорученням.",
                    Plugin.RavenName(f), RavenAbilities.Span(fLeft)), 17, InkSoft, F.Italic);
            }
            else
            {
                T(left, Lang.T("Доручення нема. Посади воронів у Вороняче гніздо (E на гніздо вгорі) і чекай: коли над ним засяє золото, Одін змилувався. Тоді зазирни в чашу внизу й прийми його волю. За доручення Одін дає руни."), 16, InkSoft, F.Body);
                var blocked = Nest.Blocked(p);
                if (blocked != null) T(left, blocked, 15, Bad, F.Italic);
            }

            var gap = Rect("Gap", left);
            Fixed(gap.gameObject, -1, 8);

            var book = RuneBook.Of(p);
            T(left, Lang.T("Золотий шлях"), 20, GoldInk, F.Head);
            // The pips are shown only until the golden threshold is reached; after that the count
            // is no longer displayed.
            if (book.Opened < RuneBook.GoldFrom)
            {
                var path = Rect("Path", left);
                HBox(path, 6, TextAnchor.MiddleLeft, 0, 0, 0, 0);
                for (var i = 0; i < RuneBook.GoldFrom; i++)
                {
                    var full = i < book.Opened;
                    var pip = T(path, full ? "◆" : "◇", 22, full ? GoldInk : A(Ink, 0.35f), F.Body);
                    pip.textWrappingMode = TextWrappingModes.NoWrap;
                }
                Spring(path);
                T(left, Lang.F("Коли загориться {0} руни, Одін може покликати й на золоте доручення.", RuneBook.GoldFrom), 15, InkSoft, F.Italic);
            }
            else
            {
                T(left, Lang.T("Тепер Одін може покликати й на золоте доручення. Що більше рун горить, то частіше."), 15, InkSoft, F.Italic);
            }
        }

        private static void ErrandCard(RectTransform col, Player p, ErrandRun r)
        {
            var card = Rect("Errand", col);
            VBox(card, 6, TextAnchor.UpperLeft, 14, 14, 12, 12);
            Box(card, 8, r.Def != null && r.Def.Golden ? new Color(0.90f, 0.75f, 0.35f, 0.25f) : BookArt.Card,
                r.Def != null && r.Def.Golden ? C("#a8843a") : BookArt.CardLine,
                r.Def != null && r.Def.Golden ? 2 : 1);

            // An errand without a definition still gets a card so it can be seen, and set aside,
            // instead of vanishing.
            if (r.Def == null)
            {
                T(card, r.Elsewhere
                    ? Lang.T("Це доручення Одін дав в іншому світі: воно чекає, доки ти туди повернешся.")
                    : Lang.F("Доручення «{0}» з іншої версії мода: його можна лише відкласти.", r.Id),
                    16, InkSoft, F.Italic);
            }
            else
            {
                var head = Rect("Head", card);
                HBox(head, 8, TextAnchor.LowerLeft, 0, 0, 0, 0);
                T(head, Lang.T(r.Def.Name), 21, r.Def.Golden ? GoldInk : Ink, F.Head).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
                var trial = T(head, Trial.From(r), 14, Brown, F.Body, TextAlignmentOptions.BottomRight);
                trial.textWrappingMode = TextWrappingModes.NoWrap;

                if (r.Def.Text.Length > 0) T(card, Lang.T(r.Def.Text), 15, InkSoft, F.Italic);
                foreach (var mod in ErrandMods.Lines(r))
                    T(card, mod, 15, new Color(0.62f, 0.16f, 0.12f), F.Head);

                for (var i = 0; i < r.Steps.Length; i++)
                {
                    var done = i < r.Step;
                    var now = i == r.Step;
                    var mark = done ? "✓" : now ? "•" : "·";
                    T(card, mark + "  " + r.Steps[i].Describe(r, i, p), 16,
                        done ? Good : now ? Ink : A(Ink, 0.45f), now ? F.Head : F.Body);
                }
            }

            // The distance is measured on the ground plane and to the edge of the marked circle,
            // never below 0. E.g. 130 m to the centre with radius 30 shows ~100 m.
            if (r.Current != null && r.Current.Where(r, r.Step, out var place, out var pRadius))
            {
                var d = place - p.transform.position;
                d.y = 0;
                T(col, Lang.F("Місце позначене на мапі синім колом: до нього ~{0} м.",
                    Mathf.RoundToInt(Mathf.Max(0, d.magnitude - pRadius))), 14, InkSoft, F.Italic);

                var buttons = Rect("Buttons", col);
                HBox(buttons, 10, TextAnchor.MiddleLeft, 0, 0, 4, 0);
                var track = OutlineButton(buttons, Lang.T("Відстежити"), () => ErrandMap.Show(place), true);
                Tip(track.gameObject, () => Lang.T("Відкрити мапу на місці доручення."));
                // The teleport button appears only when Outfits.Tuning is set.
                if (Outfits.Tuning)
                {
                    var go = OutlineButton(buttons, "Телепорт (тест)", () => ErrandMap.Teleport(p, place), true);
                    Tip(go.gameObject, () => "Лише для тесту (адмін з «Outfits all for tuning»): одразу в зону доручення.");
                }
                Spring(buttons);
            }

            T(col, Nest.AsksToHandIn(p)
                ? Lang.T("Віддати річ і відмовитись можна в чаші воронячого гнізда.")
                : Lang.T("Відмовитись можна в чаші воронячого гнізда."), 14, Brown, F.Italic);
        }

        private static string NestHelp(string hugin)
        {
            return Lang.F(
                "{0}Тут видно твоє доручення, де б ти не був.\n\n" +
                "<b>Як отримати доручення.</b> Посади обох воронів у Вороняче гніздо (E на гніздо вгорі) і чекай: від десяти секунд до хвилини. Коли над гніздом засяє золото — Одін змилувався. Зазирни в чашу внизу гнізда й прийми його волю: чого він хоче, Одін не каже. Один із воронів злетить до нього в хмари й за кілька хвилин повернеться на плече вже з дорученням. Одне доручення на ігровий день.\n\n" +
                "<b>Милість Одіна.</b> Дари в чашу (трофеї й м'ясо, руда й метал, мед і їжа, монети й самоцвіти) схиляють, яке доручення він дасть.\n\n" +
                "<b>Доручення</b> — убити, принести, дійти чи зробити щось. Кроки йдуть по черзі; річ для кроку віддають у чашу гнізда. Виконане доручення робить зарубки на різі, а {1} зарубок запалюють руну. Відмовитись можна в чаші, без кари, але нове — лише наступного дня.\n\n" +
                "Коли горить {2} руни, Одін може покликати й на <b>золоте</b> доручення.",
                hugin, RuneBook.NotchesPerRune, RuneBook.GoldFrom);
        }

        internal static bool NestWindowOpen { get { return _nwRoot != null && _nwRoot.activeSelf; } }

        internal static void OpenNestWindow(NestView v)
        {
            // Only one book window is shown at a time; the other windows are closed first.
            if (IsOpen) Close();
            CloseTreeWindow();
            OrdersMenu.CloseNow();

            // The game font is read once from the inventory UI and reused. It stays null if the
            // inventory GUI does not exist yet.
            if (_gameFont == null && InventoryGui.instance != null)
            {
                var src = InventoryGui.instance.m_recipeName != null ? InventoryGui.instance.m_recipeName : InventoryGui.instance.m_playerName;
                _gameFont = src != null ? src.font : null;
                BookArt.Fonts(_gameFont);
            }
            if (_nwRoot == null)
            {
                _nwRoot = new GameObject("RavenWatch_NestWindow", typeof(RectTransform));
                var c = _nwRoot.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                // The high sorting order keeps the nest window above the game HUD canvases.
                c.sortingOrder = 30002;
                var s = _nwRoot.AddComponent<CanvasScaler>();
                s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                s.referenceResolution = new Vector2(1920, 1080);
                // Matching height only, so the layout scales with screen height and stays the same
                // on wider screens.
                s.matchWidthOrHeight = 1;
                _nwRoot.AddComponent<GraphicRaycaster>();
                // The canvas is built once, survives scene loads and is then only shown or hidden.
                UnityEngine.Object.DontDestroyOnLoad(_nwRoot);

                var dim = Rect("Dim", _nwRoot.transform).gameObject.AddComponent<Image>();
                Stretch(dim.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                dim.color = new Color(0, 0, 0, 0.4f);
            }
            _nwAt = v;
            // Each opening starts with the feeding list collapsed, no refusal prompt and an empty
            // stamp, so the next tick always redraws.
            _nwFeed = -1; _nwRefuseAsk = false; _nwStamp = "";
            ClearOffer();
            _nwRoot.SetActive(true);
            NestWindowDraw();
        }

        internal static void CloseNestWindow()
        {
            if (_nwRoot != null) _nwRoot.SetActive(false);
            _nwAt = null;
            ClearOffer();
            // A drag ghost left after closing would stay on screen, so it is destroyed here.
            if (_nwGhost != null) UnityEngine.Object.Destroy(_nwGhost.gameObject);
            _nwGhost = null; _nwDragging = null; _nwWait = null;
        }

        private static void NestWindowTick()
        {
            if (!NestWindowOpen) return;
            var p = Player.m_localPlayer;
            // The window closes when the player dies, leaves the nest, opens another game menu or
            // presses Escape, or when no own raven is perched here and none is flying to Odin.
            if (p == null || p.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible() || RavenKeys.Down(KeyCode.Escape)
                || _nwAt == null || !_nwAt.Near(p) || (Nest.MineIn(p, _nwAt).Count == 0 && !Nest.Flying(out _nwB, out _nwF)))
            { CloseNestWindow(); return; }
            // The window checks every 0.3 s of scaled game time, not every frame; the close checks
            // above still run each frame.
            if (Time.time < _nwNext) return;
            _nwNext = Time.time + 0.3f;
            if (_nwWait != null) _nwWait.text = WaitDots();
            // No rebuild while dragging, because NestWindowDraw destroys the panel and with it the
            // dragged element.
            if (_nwDragging == null && NestStamp(p) != _nwStamp) NestWindowDraw();
        }

        private static string WaitDots()
        {
            // Gives one to three dots, cycling each whole second of Nest.Waited: 0.4 gives one
            // dot, 1.2 two, 2.9 three, 3.1 one again.
            return Lang.T("Ворони кличуть Одіна") + new string('.', 1 + Mathf.FloorToInt(Nest.Waited) % 3);
        }

        private static string NestStamp(Player p)
        {
            var here = Nest.MineIn(p, _nwAt);
            // The stamp packs every value the window shows; any change makes NestWindowTick
            // rebuild the panel. Cooldown is bucketed in 10 s steps and the flight time in 5 s
            // steps so a ticking timer rebuilds at most every 10 or 5 seconds, e.g. 47 s left
            // gives 5, unchanged until it drops to 40.
            var s = Errands.Version + ":" + Favour.Version + ":" + RuneBook.Version + ":" + here.Count + ":" + (Nest.OdinOver(_nwAt) ? 1 : 0)
                + ":" + Mathf.CeilToInt(Nest.CooldownLeft(p) / 10f) + ":"
                + (Nest.Flying(out _, out var fromShout) ? Mathf.CeilToInt(fromShout / 5f) : -1) + ":" + _nwFeed + ":" + _nwRefuseAsk + ":"
                + (Nest.Waited > 0 ? 1 : 0) + ":" + OfferCode();
            foreach (var m in here)
            {
                var raven = Perches.MineOn(p, _nwAt.Perch, m);
                s += ":" + (raven != null ? Mathf.RoundToInt(Satiety.Value(raven)) : -1);
            }
            // Stack sizes are appended without separators, so the stamp changes whenever the food
            // counts in the bag change after feeding or looting.
            foreach (var item in p.GetInventory().GetAllItems()) s += item.m_stack;
            return s;
        }

        private static void NestWindowDraw()
        {
            var p = Player.m_localPlayer;
            if (_nwRoot == null || p == null || _nwAt == null) return;
            _nwStamp = NestStamp(p);

            // The panel is rebuilt from scratch on every draw instead of being updated in place.
            if (_nwPanel != null) UnityEngine.Object.Destroy(_nwPanel.gameObject);
            _nwPanel = Rect("Panel", _nwRoot.transform);
            _nwPanel.anchorMin = _nwPanel.anchorMax = _nwPanel.pivot = new Vector2(0.5f, 0.5f);
            _nwPanel.sizeDelta = new Vector2(1000, 660);
            var shadow = Img(_nwPanel, "Shadow", BookArt.SoftDisc, new Color(0, 0, 0, 0.5f));
            Stretch(shadow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-30, -36), new Vector2(30, 20));

            var sheet = Rect("Sheet", _nwPanel);
            Stretch(sheet, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Box(sheet, 10, Paper, C("#a8843a"), 2);
            // The bare Button on the sheet catches clicks on the panel background so they do not
            // fall through to the dim layer.
            sheet.gameObject.AddComponent<Button>();

            var title = T(_nwPanel, _nwAt.Name.ToUpperInvariant(), 28, Ink, F.Head);
            title.characterSpacing = 8;
            title.textWrappingMode = TextWrappingModes.NoWrap;
            At(title.rectTransform, 36, 24, 700, 40);
            var x = Rect("Close", _nwPanel);
            At(x, 948, 20, 30, 30);
            var cross = Img(x, "Cross", BookArt.Cross, Muted);
            Stretch(cross.rectTransform, Vector2.zero, Vector2.one, new Vector2(4, 4), new Vector2(-4, -4));
            Clickable(x.gameObject, CloseNestWindow);

            var left = Rect("Left", _nwPanel);
            At(left, 36, 80, 400, 550);
            VBox(left, 8, TextAnchor.UpperLeft, 0, 0, 0, 0);

            NestRavens(left, p);
            var right = Rect("Right", _nwPanel);
            At(right, 470, 80, 494, 550);
            VBox(right, 8, TextAnchor.UpperLeft, 0, 0, 0, 0);
            NestOdin(right, p);
            NestFavour(right, p);
        }
#endif

        private static void NestRavens(RectTransform col, Player p)
        {
            T(col, Lang.T("Ворони в гнізді"), 21, Ink, F.Head);

            var here = Nest.MineIn(p, _nwAt);
            if (Nest.Flying(out var fromHere, out var fromShout))
                T(col, Lang.F("{0} у хмарах, в Одіна. Повернеться на плече за {1}.",
                    Plugin.RavenName(fromHere), RavenAbilities.Span(fromShout)), 15, GoldInk, F.Italic);

            foreach (var m in here)
            {
                var raven = Perches.MineOn(p, _nwAt.Perch, m);
                if (raven == null) continue;
                // The loop variable is copied so each button's lambda keeps its own raven.
                var mm = m;

                var row = Rect("Raven", col);
                HBox(row, 8, TextAnchor.MiddleLeft, 0, 0, 4, 0);
                T(row, Plugin.RavenName(m), 18, m ? BookArt.Munin : BookArt.HuginDark, F.Head).textWrappingMode = TextWrappingModes.NoWrap;
                var ps = T(row, Lang.F("ситість {0}/100 · {1}", Mathf.RoundToInt(Satiety.Value(raven)), Satiety.ZoneWord(raven)), 14, Brown, F.Body);
                ps.textWrappingMode = TextWrappingModes.NoWrap;
                Spring(row);
                OutlineButton(row, _nwFeed == (m ? 1 : 0) ? Lang.T("Сховати") : Lang.T("Нагодувати"),
                    () => { _nwFeed = _nwFeed == (mm ? 1 : 0) ? -1 : (mm ? 1 : 0); NestWindowDraw(); }, true);

                if (_nwFeed == (m ? 1 : 0)) NestFoods(col, p, m, raven);
            }
            if (here.Count == 0) T(col, Lang.T("Твоїх воронів у гнізді нема."), 15, InkSoft, F.Italic);
            Spring(col);
            T(col, Lang.T("Забрати воронів — E на гніздо вгорі."), 14, InkSoft, F.Italic);
        }

        private static void NestFoods(RectTransform col, Player p, bool m, ItemDrop.ItemData raven)
        {
            var box = Rect("Foods", col);
            var g = box.gameObject.AddComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(190, 34);
            g.spacing = new Vector2(6, 6);
            g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.constraintCount = 2;
            var shown = 0;
            foreach (var f in Trust.EdibleFoods(m, raven))
            {
                var n = Trust.Have(p, f.Prefab);
                // Foods the player has none of are left out; the empty-state line depends on this
                // count.
                if (n <= 0) continue;
                shown++;
                var food = f;
                var btn = Rect("Food", box);
                Box(btn, 6, BookArt.Card, BookArt.CardLine, 1);
                HBox(btn, 6, TextAnchor.MiddleLeft, 6, 6, 2, 2);
                var ic = ItemIcon(f.Prefab);
                if (ic != null)
                {
                    var r = Rect("Icon", btn);
                    Fixed(r.gameObject, RowPerks, RowPerks);
                    var i = Img(r, "I", ic, Color.white);
                    i.preserveAspect = true;
                }
                var l = T(btn, (Satiety.KnownFav(raven, f.Prefab) ? "★ " : "") + f.Name + " ×" + n, 14, Ink, F.Body);
                l.textWrappingMode = TextWrappingModes.NoWrap;
                l.overflowMode = TextOverflowModes.Ellipsis;
                l.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
                // A redraw follows each feeding so the counts and fullness are current without
                // waiting for the stamp check.
                Clickable(btn.gameObject, () => { Tell(Trust.FeedInNest(p, m, food)); NestWindowDraw(); });
            }
            if (shown == 0) T(col, Lang.F("У сумці нема їжі, яку {0} зараз їсть.", Plugin.RavenName(m)), 14, InkSoft, F.Italic);
        }
    }
}
