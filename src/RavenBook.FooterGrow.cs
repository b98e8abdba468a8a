/*
 * Builds three parts of the raven book: the footer, the key-capture step, and the growth page with
 * its trust ladder. Footer draws a key strip on tab 1 and a single hint line on other tabs.
 * Capture runs across frames and reads shared static fields to cancel, clear or bind the key for
 * the id in _capturing; CaptureKeys gives it the list of keys it may bind. PageGrow settles which
 * raven is shown through Choose and stores it in _growMunin. It then lays out the switcher, the
 * ladder from Ladder and LevelTip, the meters, the ritual and the training. Most actions end with
 * Show(_tab, true) or Show(2, true) so the page is rebuilt with the new state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace WeldaVex;

// Частина книги ворона: підвал із клавішами, ловля нової клавіші, сторінка вишколу й драбина довіри.
internal static partial class RavenBook
{
    // ─────────────── Підвал ───────────────

    static void Footer(int tab)
    {
        // Only tab 1 gets the key strip; the return at its end keeps the hint line from being
        // added as well.
        if (tab == 1)
        {
            RectTransform keys = Rect("Keys", _footer);
            HBox(keys, 8f, TextAnchor.MiddleLeft, 12, 12, 8, 8);
            Box(keys, 8f, C("#17130e"), C("#3a2e1c"), 1f);
            // Flexible width 1 lets the key strip take the spare width of the footer row.
            keys.gameObject.AddComponent<UnityEngine.UI.LayoutElement>().flexibleWidth = 1f;
            T(keys, Lang.T("Клавіші"), BoardDown, Gold, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            // Each id string is the key RavenKeys.Get, Set and Clashes look up for that binding.
            KeyItem(keys, Lang.T("Книга"), "book");
            KeyItem(keys, Lang.T("Дари"), "gifts");
            KeyItem(keys, Lang.T("Накази"), "orders");
            KeyItem(keys, Lang.T("Жердина Мунін"), "perchM");
            KeyItem(keys, Lang.T("Хугін"), "perchH");
            KeyItem(keys, Lang.T("Обидва"), "perchBoth");
            Spring(keys);
            TMP_Text clear = T(keys, Lang.T("<u>Прибрати всі клавіші</u>"), TalkHang, BookArt.PaperDim, F.Body, TextAlignmentOptions.MidlineRight);
            clear.textWrappingMode = TextWrappingModes.NoWrap;
            // After RavenKeys.ClearRaven the current tab is rebuilt so every key box shows its new
            // state at once.
            Clickable(clear.gameObject, () => { RavenKeys.ClearRaven(); Show(_tab, true); });
            // The tip text is built inside a lambda, so the three key labels are read each time
            // the tip opens rather than when the footer was drawn.
            Tip(clear.gameObject, () => Lang.F("<b>Прибрати всі клавіші</b>\nУсі клавіші дарів, наказів, трюків і жердин. Клавіші книги ({0}), дарів ({1}) і наказів ({2}) лишаються.", RavenKeys.Label(RavenKeys.Get("book")), RavenKeys.Label(RavenKeys.Get("gifts")), RavenKeys.Label(RavenKeys.Get("orders"))));
            return;
        }
        // Every tab except 1 takes its hint from FooterFor, and flexible width lets the hint fill
        // the row.
        TMP_Text hint = T(_footer, FooterFor(tab), TalkHang, Muted, F.Body, TextAlignmentOptions.MidlineLeft);
        hint.gameObject.AddComponent<UnityEngine.UI.LayoutElement>().flexibleWidth = 1f;
    }

    static void KeyItem(Transform strip, string label, string id)
    {
        RectTransform item = Rect("Key", strip);
        HBox(item, 5f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
        T(item, label, TalkHang, BookArt.PaperDim, F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
        // The check below requires a main key, so an id with no key never gets the clash mark,
        // even when Clashes returns entries for it.
        KeyBox(item, id);
        // Знак оклику — клавіша збігається з іншою.
        if (RavenKeys.Get(id).MainKey != KeyCode.None && RavenKeys.Clashes(id).Count > 0)
            T(item, "<b>!</b>", TalkHang, C("#FF6B6B"), F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
    }

    static string FooterFor(int tab)
    {
        // Footer handles tab 1 before calling this. Tab 3 and any other number not listed fall
        // through to the default items hint.
        switch (tab)
        {
            case 0: return Lang.T("Наведи на золотий текст — пояснення · ● на вкладці — є що зробити");
            case 2: return Lang.T("Стрічки «Мунін / Хугін» перемикають ворона · ● — ритуал можна провести");
            case 4: return Lang.T("Наведи на руну — що дає · клік — на якого ворона · ● нова руна");
            case 5: return Lang.T("Стрічки вгорі — літопис, люди, місця, знання · ● новий запис");
            default: return Lang.T("Клік по речі — вдягнути · клік по слоту — зняти · у кутках — руни · тягни ворона мишею · ● нова річ");
        }
    }

    // ─────────────── Ловля клавіші ───────────────

    internal static bool JustBound => Time.frameCount <= _boundFrame + 1;

    /// <summary>
    /// The order matters. Escape and Backspace/Delete are tested first so they can never be bound,
    /// and CaptureKeys leaves them out as well. Mouse handling comes next, and the key scan runs
    /// last.
    /// </summary>
    static void Capture()
    {
        // Esc — скасувати, Backspace чи Delete — прибрати клавішу.
        if (RavenKeys.Down(KeyCode.Escape))
        {
            _capturing = null;
            Show(_tab, true);
            return;
        }
        if (RavenKeys.Down(KeyCode.Backspace) || RavenKeys.Down(KeyCode.Delete))
        {
            // An empty shortcut stores "no key" for the id being captured.
            RavenKeys.Set(_capturing, KeyboardShortcut.Empty);
            _capturing = null;
            Show(_tab, true);
            return;
        }
        // Клік мишею — вийти з ловлі, коли кнопку відпущено.
        if (RavenKeys.Down(KeyCode.Mouse0))
        {
            // The id that was being captured at the moment of the click is remembered, and capture
            // ends only if it is still the same id once the button is up.
            _clicked = true;
            _clickedOn = _capturing;
            _releaseFrame = -1;
        }
        // Release is noted on the first frame Mouse0 is no longer held. Example: press on frame
        // 10, release seen on frame 12, and the capture is resolved on frame 13.
        if (_clicked && _releaseFrame < 0 && !RavenKeys.Held(KeyCode.Mouse0)) _releaseFrame = Time.frameCount;
        // On the resolving frame the method returns before the key scan. If capture moved to
        // another id since the click, that new capture is left running.
        if (_clicked && _releaseFrame >= 0 && Time.frameCount > _releaseFrame)
        {
            _clicked = false;
            if (_capturing == _clickedOn)
            {
                _capturing = null;
                Show(_tab, true);
            }
            return;
        }
        // The key list is built once and cached in _captureKeys for all later frames.
        _captureKeys ??= CaptureKeys();
        foreach (KeyCode key in _captureKeys)
        {
            if (RavenKeys.Down(key))
            {
                // Held modifiers are stored along with the key, so holding Ctrl while pressing K
                // binds the combination. _boundFrame feeds JustBound, which stays true on this
                // frame and the next.
                RavenKeys.Set(_capturing, new KeyboardShortcut(key, RavenKeys.HeldModifiers(key)));
                _boundFrame = Time.frameCount;
                _capturing = null;
                Show(_tab, true);
                // Only the first key found down, in enum order, is bound.
                break;
            }
        }
    }

    internal static KeyCode[] CaptureKeys()
    {
        List<KeyCode> keys = new();
        foreach (KeyCode key in (KeyCode[])Enum.GetValues(typeof(KeyCode)))
        {
            // None is meaningless here, and Mouse0 is what ends capture.
            if (key == KeyCode.None || key == KeyCode.Mouse0) continue;
            // Reserved keys, joystick buttons (every value from JoystickButton0 upward), modifiers
            // alone and keys RavenKeys does not know are skipped. Contains drops values
            // Enum.GetValues returns more than once.
            if (key != KeyCode.Mouse1 && key != KeyCode.Escape && key != KeyCode.Backspace && key != KeyCode.Delete && key < KeyCode.JoystickButton0 && !RavenKeys.IsModifier(key) && RavenKeys.Known(key) && !keys.Contains(key))
                keys.Add(key);
        }
        return keys.ToArray();
    }

    // ─────────────── Сторінка Ворона ───────────────

    // Якщо обраного ворона нема на плечі, а другий є — перемикаємо на другого.
    static bool Choose(ref bool munin, ItemDrop.ItemData hugin, ItemDrop.ItemData mu)
    {
        // Example: munin is true, mu is null and hugin is set, so munin becomes false and the
        // method returns true. With both ravens null the flag stays unchanged and the result is
        // false.
        if (munin && mu == null && hugin != null) munin = false;
        if (!munin && hugin == null && mu != null) munin = true;
        // True only when the raven finally chosen is present.
        return (munin ? mu : hugin) != null;
    }

    // Стрічки вибору ворона: спершу Мунін, потім Хугін.
    static void Switcher(Transform parent, bool current, Action<bool> pick, Func<bool, bool> dot)
    {
        foreach (bool w in new[] { true, false })
        {
            // on marks the pill of the raven currently shown; worn means Trust.Worn finds that
            // raven on the shoulder.
            bool on = w == current;
            bool worn = Trust.Worn(w) != null;
            RectTransform pill = Rect("Pick", parent);
            HBox(pill, 8f, TextAnchor.MiddleCenter, 10, 16, 5, 5);
            Color tint = w ? BookArt.Munin : BookArt.Hugin;
            Color dark = w ? BookArt.MuninDark : BookArt.HuginDark;
            UnityEngine.UI.Image back = pill.gameObject.AddComponent<UnityEngine.UI.Image>();
            back.sprite = BookArt.RoundFine(7f, true);
            back.type = UnityEngine.UI.Image.Type.Sliced;
            // The selected pill is filled with full tint, while the other one keeps only 10% of
            // it.
            back.color = on ? tint : A(tint, 0.1f);
            UnityEngine.UI.Image edge = Rect("Edge", pill).gameObject.AddComponent<UnityEngine.UI.Image>();
            edge.gameObject.AddComponent<UnityEngine.UI.LayoutElement>().ignoreLayout = true;
            Stretch(edge.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            edge.sprite = BookArt.FrameFine(7f, on ? 2.5f : 2f, true);
            edge.type = UnityEngine.UI.Image.Type.Sliced;
            edge.color = on ? A(dark, 0.85f) : A(tint, 0.55f);
            edge.raycastTarget = false;
            RectTransform face = Rect("Face", pill);
            Fixed(face.gameObject, 24f, 24f);
            UnityEngine.UI.Image ring = Img(face, "Ring", BookArt.Circle, on ? A(dark, 0.9f) : A(tint, 0.6f));
            UnityEngine.UI.Image fill = Img(face, "Fill", BookArt.Circle, C("#efe3c4"));
            Stretch(fill.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            // Portrait can be null, and then the item icon is used instead.
            UnityEngine.UI.Image raven = Img(face, "Raven", BookArt.Portrait(w) ?? RavenItem.Icon(w), Color.white);
            Stretch(raven.rectTransform, Vector2.zero, Vector2.one, new Vector2(2.5f, 2.5f), new Vector2(-2.5f, -2.5f));
            raven.preserveAspect = true;
            TMP_Text name = T(pill, Plugin.RavenName(w), 17f, on ? (w ? SealInk : C("#0e2030")) : (w ? C("#7a3020") : BookArt.HuginInk), F.Head, TextAlignmentOptions.Center);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            // Ворона нема на плечі — стрічка бліда й не клікається.
            if (!worn) pill.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
            // dot is optional. When it is given and returns true, the pill gets the new-mark dot.
            if (dot != null && dot(w)) NewDot(pill, GiftGap, 4f, -1f);
            // Only an unselected raven that is worn can be clicked. The current pill and absent
            // ravens get no button.
            if (!on && worn)
            {
                UnityEngine.UI.Button button = pill.gameObject.AddComponent<UnityEngine.UI.Button>();
                button.targetGraphic = back;
                button.transition = UnityEngine.UI.Selectable.Transition.None;
                // The foreach variable is fresh on each pass, so each listener picks its own
                // raven.
                button.onClick.AddListener(() => pick(w));
                SwitchHover.On(pill, back, edge, ring, name, tint, dark);
            }
        }
    }

    static void PageGrow(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
    {
        Player p = Player.m_localPlayer;
        bool onMunin = _growMunin;
        // Choose may switch to the other raven. The result is written back to _growMunin so the
        // choice holds on the next rebuild.
        bool any = Choose(ref onMunin, hugin, munin);
        _growMunin = onMunin;
        ItemDrop.ItemData sel = onMunin ? munin : hugin;

        // Дві колонки: ліво — довіра й їжа, право — ритуал і вишкіл.
        RectTransform left  = Column("Left", 56f, 40f, ColumnW, 9f);
        // The left column uses 9f where the right one uses AlertCorner.
        RectTransform right = Column("Right", 644f, 40f, ColumnW, AlertCorner);

        // Вибір ворона.
        RectTransform growTop = Rect("Top", left);
        HBox(growTop, 6f, TextAnchor.LowerLeft, 0, 0, 0, 0);
        // The switcher is drawn before the no-raven check, so it appears even when neither raven
        // is worn. The dot marks a raven for which RiteNow returns true.
        Switcher(growTop, onMunin, w => {  _growMunin = w;  Show(2, true); }, w => RiteNow(p, w));
        Spring(growTop);

        // With no raven on the shoulder, only the switcher and this notice are shown.
        if (!any)
        {
            T(left, Lang.T("Жодного ворона нема на плечі. Посади ворона (правий клік у сумці), щоб бачити його довіру й вишкіл. Повернути загубленого — на вкладці «Ворони»."), BoardDown, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            return;
        }
        int level = Trust.Level(sel);
        // Рівень і звання — у верхньому рядку поруч із вибором ворона.
        T(growTop, Lang.F("Рівень {0}/{1} · <color={2}><b>{3}</b></color>", level, Trust.MaxLevel, GoldInkHex, Trust.Rank(onMunin, level)), 15f, Ink, F.Italic, TextAlignmentOptions.BottomRight).textWrappingMode = TextWrappingModes.NoWrap;

        // For a raven owned by someone else, the ladder, meters, food and ritual are skipped, and
        // only the warning and training remain.
        if (Trust.Stranger(sel, p))
        {
            T(left, Lang.F("Це чужий ворон (власник — {0}): довіра, годування й ритуали — лише з ним.", Trust.OwnerName(sel) ?? Lang.T("хтось інший")), BoardDown, Bad, F.Italic, TextAlignmentOptions.TopLeft);
            Training(right, onMunin, sel);
            return;
        }

        TMP_Text ladderHead = T(left, Lang.T("ДРАБИНА ДОВІРИ"), TalkHang, Caption, F.Body, TextAlignmentOptions.TopLeft);
        ladderHead.characterSpacing = GiftGap;

        Ladder(left, onMunin, level);
        // need selects the meter. Level 0 shows an empty sleeping bar. A positive need shows
        // points over need, so 30 points of 120 gives "30 / 120" and a quarter fill, with the
        // divisor kept at least 1. Zero or less shows a full bar.
        float need = Trust.Need(sel);

        // Сон: шкала порожня до першого пробудження ритуалом.
        if (level == 0) Meter(left, Lang.T("Спить"), () => TrustTip(onMunin, sel), () => Lang.T("розбуди ритуалом"), () => 0f, "brush-gold", BarKey(onMunin, Lang.T("Рівень")));
        else if (need > 0f) Meter(left, Lang.F("До рівня {0}", level + 1), () => TrustTip(onMunin, sel), () => Mathf.FloorToInt(Trust.Points(sel)) + " / " + Mathf.RoundToInt(Trust.Need(sel)) + (Trust.Full(sel) ? Lang.T(" · повна") : ""), () => Trust.Points(sel) / Mathf.Max(1f, Trust.Need(sel)), "brush-gold", BarKey(onMunin, Lang.T("Рівень")));
        else Meter(left, Lang.T("Найвищий рівень"), () => TrustTip(onMunin, sel), () => Lang.T("довіряє цілком"), () => 1f, "brush-gold", BarKey(onMunin, Lang.T("Рівень")));

        // The food line is shown only for an awake raven that can still climb.
        if (level > 0 && need > 0f)
        {
            TMP_Text hungerLine = T(left, Lang.F("<color={0}><b>Їжа дає довіру</b></color>: лише голодному (ситість нижче {1}), до {2} за день — сьогодні лишилось {3}", GoldInkHex, RavenAbilities.R(40f), RavenAbilities.R(Trust.FoodDailyCap), RavenAbilities.R(Trust.FoodLeftToday(sel))), TalkHang, InkSoft, F.Body, TextAlignmentOptions.TopLeft);
            Tip(hungerLine.gameObject, () => HungerTip(onMunin, sel));
        }

        // While the raven is away, its absence text replaces the ritual, with line breaks
        // flattened so it reads as one sentence.
        if (Trust.Away(sel))
        {
            T(right, Lang.F("{0} Поки його нема, не нагодуєш і ритуал не проведеш.", Trust.AwayText(onMunin, sel).Replace("\n", " ")), 15f, Bad, F.Italic, TextAlignmentOptions.TopLeft);
        }
        else
        {
            // RiteFor can return null, and then no ritual block is drawn.
            Rite? rite = RiteFor(p, sel);
            if (rite != null) RitualBlock(right, p, onMunin, sel, rite);
        }

        // The divider and training are shown for any own raven, whether away or not.
        Divider(right);
        Training(right, onMunin, sel);
    }

    // Тонка чорнильна лінія між блоками.
    static void Divider(Transform parent)
    {
        UnityEngine.UI.Image line = Img(parent, "Divider", BookArt.Fade2, new Color(0.227f, 0.141f, 0.078f, 0.5f));
        Fixed(line.gameObject, -1f, 1f);
    }

    // Драбина довіри: рядок на кожен рівень — число, значки дарів, що він відкриває, і запас сили.
    static void Ladder(Transform parent, bool munin, int level)
    {
        // One row per level from 1 to MaxLevel. Rungs below the current level count as got, and
        // the rung equal to it is current.
        int levels = Trust.MaxLevel;
        for (int lv = 1; lv <= levels; lv++)
        {
            // A for-loop variable is shared by all passes, so the tip lambdas need this copy;
            // without it every rung's tip would show MaxLevel + 1.
            int n = lv;
            bool got = lv < level;
            bool cur = lv == level;
            RectTransform row = Rect("Rung" + lv, parent);
            HBox(row, AlertCorner, TextAnchor.MiddleLeft, 8, 8, 3, 3);
            Fixed(row.gameObject, -1f, 46f);
            Color accent = munin ? BookArt.Munin : BookArt.Hugin;
            if (cur) Box(row, 6f, A(accent, 0.3f), munin ? BookArt.Munin : BookArt.HuginInk, 1.5f);
            RectTransform circle = Rect("Number", row);
            Fixed(circle.gameObject, 28f, 28f);
            Img(circle, "Ring", BookArt.Circle, cur ? (munin ? BookArt.MuninDark : BookArt.HuginInk) : Ink);
            UnityEngine.UI.Image fill = Img(circle, "Fill", BookArt.Circle, got ? C("#a8843a") : cur ? accent : C("#e6d3a8"));
            Stretch(fill.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            TMP_Text num = T(circle, lv.ToString(), BoardDown, got || cur ? SealInk : Ink, F.Head, TextAlignmentOptions.Center);
            Stretch(num.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // Пояснення рівня — наведенням на кружок із числом.
            Tip(circle.gameObject, () => LevelTip(munin, n));

            // Pair gifts are listed only while BothWorn holds; other gifts are listed for their
            // own raven. Only gifts unlocked exactly at this rung are included.
            List<RavenAbility> abilities = new();
            foreach (RavenAbility a in RavenAbilities.All)
                if ((a.Pair ? RavenBook.BothWorn : a.Munin == munin) && RavenAbilities.UnlockLevel(a) == lv) abilities.Add(a);
            RectTransform icons = Rect("Icons", row);
            HBox(icons, 3f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            Fixed(icons.gameObject, CardCompact, 26f);
            int shown = 0;
            foreach (RavenAbility a in abilities)
            {
                // At most three icons are drawn. The fourth pass breaks, but the text list below
                // still names every gift.
                if (shown++ >= 3) break;
                RavenAbility act = a;
                RectTransform cell = Rect("Gift", icons);
                Fixed(cell.gameObject, 26f, 26f);
                // Icons above max(level, 1) are dimmed to 35%, so a sleeping raven shows rung 1 as
                // reached.
                UnityEngine.UI.Image ic = Img(cell, "Icon", AbilityIcons.For(a.Id, a.Munin), new Color(1f, 1f, 1f, lv <= Mathf.Max(level, 1) ? 1f : 0.35f));
                ic.preserveAspect = true;
                Tip(cell.gameObject, () => GiftTip(act));
            }
            // A rung with no gifts gets a placeholder dot, except the top rung, which always has
            // its own text.
            if (abilities.Count == 0 && lv < levels)
            {
                RectTransform empty = Rect("None", icons);
                Fixed(empty.gameObject, 26f, 26f);
                Img(empty, "Dot", BookArt.Circle, new Color(0.15f, 0.16f, 0.19f, lv <= level ? 0.9f : 0.35f));
            }
            Spring(icons);
            List<string> gifts = new();
            foreach (RavenAbility a in abilities) gifts.Add(a.Bare);
            if (lv == 3) gifts.Add(Lang.T("спорядження"));
            if (lv == levels) gifts.Add(Lang.F("найвища довіра · {0}", Trust.Rank(munin, levels)));
            // The fallback text appears only when no gift, equipment or top-rank entry was added.
            if (gifts.Count == 0) gifts.Add(Lang.T("більше сили"));

            bool ahead = lv > Mathf.Max(level, 1); // ще не досягнуті рівні — блідіші
            RectTransform words = Rect("Words", row);
            VBox(words, 0f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            words.gameObject.AddComponent<UnityEngine.UI.LayoutElement>().flexibleWidth = 1f;
            Color gift = ahead ? new Color(0.227f, 0.141f, 0.078f, 0.55f) : Ink;
            Fixed(Shrink(T(words, cur ? "<b>" + string.Join(", ", gifts.ToArray()) + "</b>" : string.Join(", ", gifts.ToArray()), 15f, cur ? munin ? BookArt.MuninDark : BookArt.HuginInk : gift, F.Body, TextAlignmentOptions.TopLeft), 11f).gameObject, -1f, 21f);
            Fixed(Shrink(T(words, Lang.F("Запас сили {0}{1}", RavenAbilities.R(StrengthAt(lv)), lv == 1 ? Lang.T(" · основа") : Lang.T(" · дари сильніші")), TalkHang, ahead ? A(GoldInk, 0.6f) : GoldInk, F.Body, TextAlignmentOptions.TopLeft), 11f).gameObject, -1f, MailTextSize);
            Tip(words.gameObject, () => LevelTip(munin, n));
        }
    }
    /// <summary>
    /// Strength rises linearly from MinStrength at level 1 to MaxStrength at MaxLevel, then is
    /// rounded. Example: 50 and 150 over 5 levels give span 4, and level 3 gives 50 + 100 × 2 / 4 =
    /// 100. The span is at least 1 to avoid dividing by zero.
    /// </summary>
    static float StrengthAt(int lv) { int span = Mathf.Max(1, Trust.MaxLevel - 1); return Mathf.Round(Trust.MinStrength + (Trust.MaxStrength - Trust.MinStrength) * (lv - 1) / span); }

    static string LevelTip(bool m, int lv)
    {
        string tip = Lang.F("<size=20><color={0}>Рівень {1} — {2}</color></size>", RavenHex(m), lv, Trust.Rank(m, lv));
        float gain = StrengthAt(lv);
        // The previous strength is shown from level 2 up.
        tip += Lang.F("\n\nЗапас сили: до <b>{0}</b>{1}", RavenAbilities.R(gain), lv > 1 ? Lang.F(" <color={0}>(було {1})</color>", DimHex, RavenAbilities.R(StrengthAt(lv - 1))) : "");

        List<RavenAbility> grants = new();
        foreach (RavenAbility a in RavenAbilities.All)
            if ((a.Pair ? BothWorn : a.Munin == m) && RavenAbilities.UnlockLevel(a) == lv) grants.Add(a);
        List<string> extras = new();
        if (lv == 3) extras.Add(Lang.T("спорядження: шапки, намиста й інші речі для ворона"));
        if (lv >= 3 && lv < 7) extras.Add(Lang.T("після ритуалу на цей рівень ворон може принести від Одіна річ"));
        if (lv == Trust.MaxLevel) extras.Add(Lang.T("найвища довіра: усе спорядження відкрите"));
        if (m && lv == Ward.ThreeBlowsAt) extras.Add(Lang.T("«Заслона» витримує три удари"));
        if (m && lv == Ward.FourBlowsAt) extras.Add(Lang.T("«Заслона» витримує чотири удари"));
        if (grants.Count > 0 || extras.Count > 0)
        {
            tip += Lang.F("\n\n<color={0}><b>Відкриває</b></color>", GoldHex);
            foreach (RavenAbility a in grants) tip += "\n• <b>" + a.Plain + "</b> — " + Lower(a.Short);
            foreach (string e in extras) tip += "\n• " + e;
        }

        // The wander note appears while lv is within WanderChance, so the array length sets how
        // many levels show it.
        if (lv <= Trust.WanderChance.Length)
            tip += Lang.F("\n\n<color={0}>Ще дичиться: часом сам відлітає на кілька хвилин{1}.</color>", DimHex, lv > 1 ? Lang.T(", уже рідше") : "");

        List<string> lines = new();
        foreach (RavenAbility a in RavenAbilities.All)
            if (a.Munin == m && !a.Pair && !RavenAbilities.Stub(a) && RavenAbilities.UnlockLevel(a) <= lv && !RavenAbilities.Free(a))
            {
                GiftAt(a, lv, out float cost, out float wait, out float lasts); // сили на цьому рівні
                float prevCost = -1f, prevWait = -1f, prevLasts = -1f;
                // Values for the level below are read only if the gift was already unlocked there.
                // Otherwise they stay -1 and no parentheses appear.
                if (lv > RavenAbilities.UnlockLevel(a)) GiftAt(a, lv - 1, out prevCost, out prevWait, out prevLasts);
                string row = "• <b>" + a.Plain + "</b>: ";
                List<string> bits = new();
                // Small values are hidden: cost up to 0.5, pause up to 1 and duration up to 0.5.
                // Smaller changes count as unchanged. Example: cost 20 now and 25 a level lower
                // gives "20 сили (25)".
                if (cost > .5f) bits.Add(Lang.F("{0} сили{1}", RavenAbilities.R(cost), Was(prevCost >= 0f && Mathf.Abs(prevCost - cost) >= .5f, RavenAbilities.R(prevCost))));
                if (wait > 1f) bits.Add((a.Passive ? Lang.T("раз на ") : Lang.T("пауза ")) + RavenAbilities.Span(wait) + Was(prevWait >= 0f && Mathf.Abs(prevWait - wait) >= 1f, RavenAbilities.Span(prevWait)));
                if (lasts > .5f) bits.Add(Lang.F("діє {0}{1}", RavenAbilities.Span(lasts), Was(prevLasts >= 0f && Mathf.Abs(prevLasts - lasts) >= .5f, RavenAbilities.Span(prevLasts))));
                // A gift with all three values hidden gets no row.
                if (bits.Count > 0) lines.Add(row + string.Join(", ", bits.ToArray()));
            }
        if (lines.Count > 0)
            tip += Lang.F("\n\n<color={0}><b>Дари на цьому рівні</b></color> <color={1}>(у дужках — як було рівнем нижче)</color>\n<size=15>{2}</size>", GoldHex, DimHex, string.Join("\n", lines.ToArray()));
        if (lv > 1) tip += Lang.F("\n\n<color={0}>Удари воронів («Удар в очі», «Кігті») з кожним рівнем ще й б'ють сильніше — дивись «Вишкіл».</color>", DimHex);
        return tip;
    }

    // Ціна, пауза й тривалість дару так, ніби довіра на рівні lv.
    static void GiftAt(RavenAbility g, int lv, out float cost, out float wait, out float lasts)
    {
        // Trust.LevelAs is overridden so Cost, Cooldown and Lasts compute for lv, clamped to
        // 1..MaxLevel. The finally block restores the saved value even when a call throws.
        int keep = Trust.LevelAs;
        Trust.LevelAs = Mathf.Clamp(lv, 1, Trust.MaxLevel);
        try
        {
            cost = g.Cost(); wait = g.Cooldown(); lasts = g.Lasts();
        }
        catch // дар, що не рахується, показуємо без чисел
        {
            // All three values drop to zero, which is below the thresholds in LevelTip, so such a
            // gift shows no row.
            cost = 0f; wait = 0f; lasts = 0f;
        }
        finally
        {
            Trust.LevelAs = keep;
        }
    }

    // Попереднє значення в дужках — лише коли воно змінилося.
    static string Was(bool changed, string before) => changed ? " <color=#6B7280>(" + before + ")</color>" : ""; // приглушений колір — той самий, що DimHex

    // Перша літера — мала, щоб опис дару продовжував речення.
    static string Lower(string s) => Lang.LowerFirst(s);
}
