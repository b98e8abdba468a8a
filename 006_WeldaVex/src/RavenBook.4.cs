using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex;

// The book's footer and key capture, and the page about a raven's trust: the switch between
// the two ravens, the trust ladder with what each level opens, the meter, the ritual and the
// training.
internal static partial class RavenBook
{
    static void Footer(int tab)
    {
        // Tab 1 gets the key strip in place of a hint line.
        if (tab == 1)
        {
            var strip = Rect("Keys", _footer);
            HBox(strip, 8, TextAnchor.MiddleLeft, 12, 12, 8, 8);
            Box(strip, 8, C("#17130e"), C("#3a2e1c"), 1f);
            strip.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;

            T(strip, Lang.T("Клавіші"), 16, Gold, F.Head, TextAlignmentOptions.TopLeft)
                .textWrappingMode = TextWrappingModes.NoWrap;

            // The book, gifts and orders keys, then the perch keys for each raven and for both.
            KeyItem(strip, Lang.T("Книга"), "book");
            KeyItem(strip, Lang.T("Дари"), "gifts");
            KeyItem(strip, Lang.T("Накази"), "orders");

            KeyItem(strip, Lang.T("Жердина Мунін"), "perchM");
            KeyItem(strip, Lang.T("Хугін"), "perchH");
            KeyItem(strip, Lang.T("Обидва"), "perchBoth");

            Spring(strip);
            var clear = T(strip, Lang.T("<u>Прибрати всі клавіші</u>"), 14, BookArt.PaperDim, F.Body, TextAlignmentOptions.MidlineRight);
            clear.textWrappingMode = TextWrappingModes.NoWrap;
            // The page is redrawn so the cleared keys show at once.
            Clickable(clear.gameObject, () => { RavenKeys.ClearRaven(); Show(_tab, true); });
            // The tooltip reads the current keys each time it opens.
            Tip(clear.gameObject, () => Lang.F("<b>Прибрати всі клавіші</b>\nУсі клавіші дарів, наказів, трюків і жердин. Клавіші книги ({0}), дарів ({1}) і наказів ({2}) лишаються.", RavenKeys.Label(RavenKeys.Get("book")), RavenKeys.Label(RavenKeys.Get("gifts")), RavenKeys.Label(RavenKeys.Get("orders"))));
            return;
        }

        var text = T(_footer, FooterFor(tab), 14, Muted, F.Body, TextAlignmentOptions.MidlineLeft);
        text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
    }

    // One key for a control the book does not draw itself: its name, its key and whether it
    // is taken by something else while it is bound.
    static void KeyItem(Transform strip, string label, string id)
    {
        var item = Rect("Key", strip);
        HBox(item, 5, TextAnchor.MiddleLeft, 0, 0, 0, 0);
        T(item, label, 14, BookArt.PaperDim, F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
        KeyBox(item, id);
        // The mark shows only for a key that is set and clashes with another binding.
        if (RavenKeys.Get(id).MainKey != KeyCode.None && RavenKeys.Clashes(id).Count > 0)
        {
            T(item, "<b>!</b>", 14, C("#FF6B6B"), F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
        }
    }

    static string FooterFor(int tab)
    {
        switch (tab)
        {
            // Tab 1 never reaches here. The default covers every tab not listed.
            case 0:          return Lang.T("Наведи на золотий текст — пояснення · ● на вкладці — є що зробити");
            case 2:          return Lang.T("Стрічки «Мунін / Хугін» перемикають ворона · ● — ритуал можна провести");
            case 4:          return Lang.T("Наведи на руну — що дає · клік — на якого ворона · ● нова руна");
            default:         return Lang.T("Клік по речі — вдягнути · клік по слоту — зняти · у кутках — руни · тягни ворона мишею · ● нова річ");
        }
    }

    // True on the frame a key was bound and the one after, so that press is not taken
    // for anything else.
    internal static bool JustBound => Time.frameCount <= _boundFrame + 1;

    // The key a field is waiting for takes the next press. Escape keeps the old one,
    // backspace and delete clear it, and a left click released while the same field is still
    // waiting gives the waiting up.
    static void Capture()
    {
        // Escape is read before anything else, so it cancels even while a click is pending.
        if (RavenKeys.Down(KeyCode.Escape))
        {
            _capturing = null;
            Show(_tab, true);
            return;
        }
        if (RavenKeys.Down(KeyCode.Backspace) || RavenKeys.Down(KeyCode.Delete))
        {
            // Storing the empty shortcut leaves the field unbound.
            RavenKeys.Set(_capturing, BepInEx.Configuration.KeyboardShortcut.Empty);
            _capturing = null;
            Show(_tab, true);
            return;
        }

        // A left click is noted when pressed; on a frame after its release it ends the capture
        // if the same field is still waiting.
        if (RavenKeys.Down(KeyCode.Mouse0))
        {
            // The field waiting at the press is remembered, and a new press starts the release
            // count again.
            _clicked = true;
            _clickedOn = _capturing;
            _releaseFrame = -1;
        }
        if (_clicked && _releaseFrame < 0 && !RavenKeys.Held(KeyCode.Mouse0)) _releaseFrame = Time.frameCount;
        // The capture ends only on a frame after the release was seen. If the waiting has moved to
        // another field by then, the click is just dropped and that field keeps waiting. Either
        // way this frame binds no key.
        if (_clicked && _releaseFrame >= 0 && Time.frameCount > _releaseFrame)
        {
            _clicked = false;
            if (_capturing == _clickedOn) { _capturing = null; Show(_tab, true); }
            return;
        }

        // The list is built on the first capture and kept for the later ones.
        if (_captureKeys == null) _captureKeys = CaptureKeys();
        foreach (var key in _captureKeys)
        {
            if (!RavenKeys.Down(key)) continue;
            // The modifiers held with the key are stored with it. Only the first key down in the
            // list is bound, because of the break.
            RavenKeys.Set(_capturing, new BepInEx.Configuration.KeyboardShortcut(key, RavenKeys.HeldModifiers(key)));
            // Marking the frame makes JustBound hold for this frame and the next.
            _boundFrame = Time.frameCount;
            _capturing = null;
            Show(_tab, true);
            break;
        }
    }

    // The keys a binding can be: every known key below the joystick buttons, bar the left and
    // right mouse buttons, Escape, Backspace and Delete (which steer the capture itself), and the
    // modifiers, which only ever travel with another key.
    internal static KeyCode[] CaptureKeys()
    {
        var keys = new List<KeyCode>();
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
        {
            if (key == KeyCode.None
                || key == KeyCode.Mouse0 || key == KeyCode.Mouse1
                || key == KeyCode.Escape || key == KeyCode.Backspace || key == KeyCode.Delete || (int)key >= (int)KeyCode.JoystickButton0
                || RavenKeys.IsModifier(key)) continue;
            // Enum.GetValues gives one entry per name, so a value with two names would come twice,
            // and Contains drops the repeat. The list keeps enum order, which decides the key
            // bound when several go down on one frame.
            if (RavenKeys.Known(key) && !keys.Contains(key)) keys.Add(key);
        }
        return keys.ToArray();
    }

    // Which raven a page is about: the chosen one when he is there, the other one otherwise.
    // Returns whether there is any raven at all.
    static bool Choose(ref bool munin, ItemDrop.ItemData hugin, ItemDrop.ItemData mu)
    {
        // When the chosen raven is missing and the other is there, the choice switches to the
        // other. When both are missing, the choice stays as it was and the result is false. For
        // example, munin true, mu null and hugin present gives munin false and returns true.
        if (munin && mu == null && hugin != null) munin = false;
        if (!munin && hugin == null && mu != null) munin = true;
        return (munin ? mu : hugin) != null;
    }

    // One plate per raven, in his own colours, with his head and his name. The plate of the
    // raven shown is filled; another one the player has with him can be clicked to pick him.
    static void Switcher(Transform parent, bool current, Action<bool> pick, Func<bool, bool> dot)
    {
        var player = Player.m_localPlayer;
        // The foreach variable is fresh on each pass, so each click handler picks its own raven.
        foreach (var munin in new[] { true, false })
        {
            var selected = munin == current;
            var worn = Trust.Worn(munin) != null;

            var button = Rect("Pick", parent);
            HBox(button, 8, TextAnchor.MiddleCenter, 10, 16, 5, 5);
            var col  = munin ? BookArt.Munin : BookArt.Hugin;
            var dark = munin ? BookArt.MuninDark : BookArt.HuginDark;
            var panel = button.gameObject.AddComponent<Image>();
            panel.sprite = BookArt.RoundFine(7f, true);
            panel.type = Image.Type.Sliced;
            panel.pixelsPerUnitMultiplier = 4;
            panel.color = selected ? col : A(col, 0.1f);

            var edge = Rect("Edge", button).gameObject.AddComponent<Image>();
            // The edge is kept out of the layout, stretched over the whole plate, and takes no
            // raycasts, so clicks reach the panel beneath it.
            edge.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Stretch(edge.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            edge.sprite = BookArt.FrameFine(7f, selected ? 2.5f : 2f, true);
            edge.type = Image.Type.Sliced;
            edge.pixelsPerUnitMultiplier = 4;
            edge.color = selected ? A(dark, 0.85f) : A(col, 0.55f);
            edge.raycastTarget = false;

            // The raven's head within a ring of his colour, laid over a cream disc so his
            // black plumage does not vanish against the wood; the portrait where there is one,
            // the raven's own icon otherwise.
            var chip = Rect("Face", button);
            Fixed(chip.gameObject, 24, 24);
            Img(chip, "Ring", BookArt.Circle, selected ? A(dark, 0.9f) : A(col, 0.6f));
            var under = Img(chip, "Fill", BookArt.Circle, C("#efe3c4"));
            Stretch(under.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            var icon = Img(chip, "Raven", BookArt.Portrait(munin) ?? RavenItem.Icon(munin), Color.white);
            Stretch(icon.rectTransform, Vector2.zero, Vector2.one, new Vector2(2.5f, 2.5f), new Vector2(-2.5f, -2.5f));
            icon.preserveAspect = true;
            var name = T(button, Plugin.RavenName(munin), 17, selected ? (munin ? SealInk : C("#0e2030")) : (munin ? C("#7a3020") : BookArt.HuginInk), F.Head, TextAlignmentOptions.Center);
            name.textWrappingMode = TextWrappingModes.NoWrap;

            // One that is not with the player is drawn faded and cannot be picked.
            if (!worn) button.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
            // The dot is drawn on faded and selected plates too.
            if (dot != null && dot(munin)) NewDot(button, 12, 4);
            // The plate of the raven already shown takes no click.
            if (selected) continue;

            if (worn)
            {
                var tap = button.gameObject.AddComponent<Button>();
                tap.targetGraphic = panel;
                Tint(tap);
                tap.onClick.AddListener(() => pick(munin));
            }
        }
    }

    // The trust page: the switch and the level at the top, the ladder and the meter on the
    // left, the ritual and the training on the right.
    static void PageGrow(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
    {
        var player = Player.m_localPlayer;
        bool growMunin = _growMunin;
        // Choose may flip the choice, and writing it back keeps that raven on the next rebuild.
        var any = Choose(ref growMunin, hugin, munin);
        _growMunin = growMunin;
        var item = growMunin ? munin : hugin;

        var left  = Column("Left",  56f, NwColTop, ColumnW, 9);
        var right = Column("Right", 644f, NwColTop, ColumnW, 10);

        var head = Rect("Top", left);
        HBox(head, 6f, TextAnchor.LowerLeft, 0, 0, 0, 0);
        Switcher(head, growMunin, w => { _growMunin = w; Show(2, true); }, w => RiteNow(player, w));
        Spring(head);
        if (!any)
        {
            T(left, Lang.T("Жодного ворона нема на плечі. Посади ворона (правий клік у сумці), щоб бачити його довіру й вишкіл. Повернути загубленого — на вкладці «Ворони»."), 16, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            return;
        }

        int level = Trust.Level(item);
        T(head, Lang.F("Рівень {0}/{1} · <color={2}><b>{3}</b></color>", level, Trust.MaxLevel, GoldInkHex, Trust.Rank(growMunin, level)), 15, Ink, F.Italic, TextAlignmentOptions.BottomRight).textWrappingMode = TextWrappingModes.NoWrap;
        // Another player's raven gets only his training. The ladder, meter, food line and ritual
        // are left out.
        if (Trust.Stranger(item, player))
        {
            T(left, Lang.F("Це чужий ворон (власник — {0}): довіра, годування й ритуали — лише з ним.", Trust.OwnerName(item) ?? Lang.T("хтось інший")), 16, Bad, F.Italic, TextAlignmentOptions.TopLeft);
            Training(right, growMunin, item);
            return;
        }
        var ladderHead = T(left, Lang.T("ДРАБИНА ДОВІРИ"), 14, Caption, F.Body, TextAlignmentOptions.TopLeft);
        ladderHead.characterSpacing = 12;
        Ladder(left, growMunin, level);

        float need = Trust.Need(item);
        // There are three states. Level 0 sleeps until a ritual wakes him, a positive need counts
        // toward the next level, and no need left means the top level with a full bar.
        if (level == 0)
            Meter(left, Lang.T("Спить"), () => TrustTip(growMunin, item), () => Lang.T("розбуди ритуалом"), () => 0f, "brush-gold", BarKey(growMunin, Lang.T("Рівень")));
        else if (need > 0f)
            Meter(left, Lang.F("До рівня {0}", level + 1), () => TrustTip(growMunin, item), () => $"{Mathf.FloorToInt(Trust.Points(item))} / {Mathf.RoundToInt(Trust.Need(item))}" + (Trust.Full(item) ? Lang.T(" · повна") : ""), () => Trust.Points(item) / Mathf.Max(1, Trust.Need(item)), "brush-gold", BarKey(growMunin, Lang.T("Рівень")));
        else
            Meter(left, Lang.T("Найвищий рівень"), () => TrustTip(growMunin, item), () => Lang.T("довіряє цілком"), () => 1f, "brush-gold", BarKey(growMunin, Lang.T("Рівень")));

        // The food line underneath his meter: when food counts, the daily cap and what is
        // left of it today.
        if (level > 0 && need > 0f)
        {
            var note = T(left, Lang.F("<color={0}><b>Їжа дає довіру</b></color>: лише голодному (ситість нижче {1}), до {2} за день — сьогодні лишилось {3}", GoldInkHex, RavenAbilities.R(40f), RavenAbilities.R(Trust.FoodDailyCap), RavenAbilities.R(Trust.FoodLeftToday(item))), 14, InkSoft, F.Body, TextAlignmentOptions.TopLeft);
            Tip(note.gameObject, () => HungerTip(growMunin, item));
        }

        // While he is away no ritual is offered, and the training below is shown either way.
        if (Trust.Away(item))
        {
            T(right, Lang.F("{0} Поки його нема, не нагодуєш і ритуал не проведеш.", Trust.AwayText(growMunin, item).Replace("\n", " ")), 15, Bad, F.Italic, TextAlignmentOptions.TopLeft);
        }
        else
        {
            var rite = RiteFor(player, item);
            if (rite != null) RitualBlock(right, player, growMunin, item, rite);
        }

        Divider(right);
        Training(right, growMunin, item);
    }

    // The thin brown rule between the ritual and the training.
    static void Divider(Transform parent)
    {
        var line = Img(parent, "Divider", BookArt.Fade2, new Color(0.227f, 0.141f, 0.078f, 0.5f));
        Fixed(line.gameObject, -1, 1);
    }

    // The ladder he climbs: one rung per level, with the perks that level opens and the
    // strength it gives. Rungs below his level are filled gold, his own is framed in his
    // colours, the ones above are left open and faded.
    static void Ladder(Transform parent, bool m, int level)
    {
        int maxLv = Trust.MaxLevel;

        for (int lv = 1; lv <= maxLv; lv++)
        {
            // The for loop shares one variable across all rungs, so the tooltips capture this
            // copy. Without it every rung's tooltip would read one past the top level.
            int n = lv;
            // At level 0 no rung is reached or current, so every rung is drawn open.
            bool reached = lv < level;
            bool current = lv == level;

            var row = Rect("Rung" + lv, parent);
            HBox(row, 10, TextAnchor.MiddleLeft, 8, 8, 3, 3);

            var col = m ? BookArt.Munin : BookArt.Hugin;
            if (current) Box(row, 6, A(col, 0.3f), m ? BookArt.Munin : BookArt.HuginInk, 1.5f);

            var badge = Rect("Number", row);
            Fixed(badge.gameObject, 28, 28);
            Img(badge, "Ring", BookArt.Circle, current ? (m ? BookArt.MuninDark : BookArt.HuginInk) : Ink);
            var fill = Img(badge, "Fill", BookArt.Circle, reached ? C("#a8843a") : current ? col : C("#e6d3a8"));
            Stretch(fill.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            // Open rungs keep their ring, but their fill is made fully transparent.
            if (!reached && !current) fill.color = new Color(0.93f, 0.86f, 0.7f, 0f);
            var number = T(badge, lv.ToString(), 16, reached || current ? SealInk : Ink, F.Head, TextAlignmentOptions.Center);
            Stretch(number.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Tip(badge.gameObject, () => LevelTip(m, n));

            var perks = new List<RavenAbility>();
            foreach (var p in RavenAbilities.All)
                if (p.Munin == m && RavenAbilities.UnlockLevel(p) == lv) perks.Add(p);

            var icons = Rect("Icons", row);
            HBox(icons, 3, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            Fixed(icons.gameObject, 88, RowPerks);
            int i = 0;
            foreach (var p in perks)
            {
                // At most three perk icons are drawn per rung.
                if (i++ >= 3) break;
                var g = p;
                var gift = Rect("Gift", icons);
                Fixed(gift.gameObject, RowPerks, RowPerks);
                // Level 0 counts as level 1 here, so the first rung's perks show at full strength
                // before he wakes.
                var icon = Img(gift, "Icon", AbilityIcons.For(p.Id, p.Munin), new Color(1, 1, 1, lv <= Mathf.Max(level, 1) ? 1f : AppearTime));
                icon.preserveAspect = true;
                Tip(gift.gameObject, () => GiftTip(g));
            }
            // The top rung carries the rank in its words instead of a dot.
            if (perks.Count == 0 && lv < maxLv)
            {
                // a level that holds no perk still shows a dot in its place
                var none = Rect("None", icons);
                Fixed(none.gameObject, RowPerks, RowPerks);
                Img(none, "Dot", BookArt.Circle, new Color(0.15f, 0.16f, 0.19f, lv <= level ? 0.9f : AppearTime));
            }
            Spring(icons);

            // the line of what this level means, bold when it is his level
            var names = new List<string>();
            foreach (var p in perks) names.Add(p.Bare);
            // Level 3 is where gear opens, the same as in LevelTip.
            if (lv == 3) names.Add(Lang.T("спорядження"));
            if (lv == maxLv) names.Add(Lang.F("найвища довіра · {0}", Trust.Rank(m, maxLv)));
            if (names.Count == 0) names.Add(Lang.T("більше сили"));
            var words = Rect("Words", row);
            VBox(words, 0, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            var desc = T(words, current ? "<b>" + string.Join(", ", names.ToArray()) + "</b>" : string.Join(", ", names.ToArray()), 15, current ? (m ? BookArt.MuninDark : BookArt.HuginInk) : lv > Mathf.Max(level, 1) ? new Color(0.227f, 0.141f, 0.078f, 0.55f) : Ink, F.Body, TextAlignmentOptions.TopLeft);
            Shrink(desc, 11);
            var stake = T(words, Lang.F("Запас сили {0}{1}", RavenAbilities.R(StrengthAt(lv)), lv == 1 ? Lang.T(" · основа") : Lang.T(" · дари сильніші")), 14, lv > Mathf.Max(level, 1) ? A(GoldInk, 0.6f) : GoldInk, F.Body, TextAlignmentOptions.TopLeft);
            Shrink(stake, 11);
            Tip(words.gameObject, () => LevelTip(m, n));
        }
    }

    // The strength a level gives, rising evenly from the least at level 1 to the most at the
    // top level.
    static float StrengthAt(int lv)
    {
        // Level 1 gives MinStrength and the top level MaxStrength, rounded to a whole number. For
        // example, with 10 and 50 over 5 levels, level 3 is 10 + 40 × 2 / 4 = 30. The Max(1, …)
        // keeps a one-level ladder from dividing by zero.
        int maxLv = Mathf.Max(1, Trust.MaxLevel - 1);
        return Mathf.Round(Trust.MinStrength + (Trust.MaxStrength - Trust.MinStrength) * (lv - 1) / maxLv);
    }

    // Each level's own card: its strength and everything that opens on it.
    static string LevelTip(bool m, int lv)
    {
        string tip = Lang.F("<size=20><color={0}>Рівень {1} — {2}</color></size>", RavenHex(m), lv, Trust.Rank(m, lv));

        float share = StrengthAt(lv);
        tip += Lang.F("\n\nЗапас сили: до <b>{0}</b>{1}", RavenAbilities.R(share), lv > 1 ? Lang.F(" <color={0}>(було {1})</color>", DimHex, RavenAbilities.R(StrengthAt(lv - 1))) : "");

        var perks = new List<RavenAbility>();
        foreach (var p in RavenAbilities.All)
            if (p.Munin == m && RavenAbilities.UnlockLevel(p) == lv) perks.Add(p);
        var gear = new List<string>();
        if (lv == 3) gear.Add(Lang.T("спорядження: шапки, намиста й інші речі для ворона"));
        if (lv >= 3 && lv < 7) gear.Add(Lang.T("після ритуалу на цей рівень ворон може принести від Одіна річ"));
        if (lv == Trust.MaxLevel) gear.Add(Lang.T("найвища довіра: усе спорядження відкрите"));
        if (m && lv == Ward.TwoBlowsAt) gear.Add(Lang.T("«Заслона» витримує два удари"));
        if (m && lv == Ward.ThreeBlowsAt) gear.Add(Lang.T("«Заслона» витримує три удари"));
        if (perks.Count > 0 || gear.Count > 0)
        {
            tip += Lang.F("\n\n<color={0}><b>Відкриває</b></color>", GoldHex);
            foreach (var p in perks) tip += "\n• <b>" + p.Plain + "</b> — " + Lower(p.Short);
            foreach (var g in gear) tip += "\n• " + g;
        }
        // The length of WanderChance sets how many levels still fly off on their own.
        if (lv <= Trust.WanderChance.Length)
            tip += Lang.F("\n\n<color={0}>Ще дичиться: часом сам відлітає на кілька хвилин{1}.</color>", DimHex, lv > 1 ? Lang.T(", уже рідше") : "");

        // The cost, pause and length of every perk open at this level, with what the level
        // below had where it differs.
        var gifts = new List<string>();
        foreach (var p in RavenAbilities.All)
        {
            // Only perks already open at this level are listed, skipping stubs and Loyal ones.
            if (p.Munin != m || RavenAbilities.Stub(p) || RavenAbilities.UnlockLevel(p) > lv || Loyal.Is(p)) continue;
            // -1 means there is no earlier value. It is replaced only when the perk was open one
            // level below.
            float cost, wait, lasts, wasCost = -1, wasWait = -1, wasLasts = -1;
            GiftAt(p, lv, out cost, out wait, out lasts);
            if (lv > RavenAbilities.UnlockLevel(p)) GiftAt(p, lv - 1, out wasCost, out wasWait, out wasLasts);
            var line = "• <b>" + p.Plain + "</b>: ";
            var parts = new List<string>();
            // Changes under half a point of cost or length, or under 1 of pause, show no bracket.
            if (cost > 0.5f) parts.Add(Lang.F("{0} сили{1}", RavenAbilities.R(cost), Was(wasCost >= 0 && Mathf.Abs(wasCost - cost) >= 0.5f, RavenAbilities.R(wasCost))));
            if (wait > 1f) parts.Add((p.Passive ? Lang.T("раз на ") : Lang.T("пауза ")) + RavenAbilities.Span(wait) + Was(wasWait >= 0 && Mathf.Abs(wasWait - wait) >= 1f, RavenAbilities.Span(wasWait)));
            if (lasts > 0.5f) parts.Add(Lang.F("діє {0}{1}", RavenAbilities.Span(lasts), Was(wasLasts >= 0 && Mathf.Abs(wasLasts - lasts) >= 0.5f, RavenAbilities.Span(wasLasts))));
            if (parts.Count > 0) gifts.Add(line + string.Join(", ", parts.ToArray()));
        }
        if (gifts.Count > 0)
            tip += Lang.F("\n\n<color={0}><b>Дари на цьому рівні</b></color> <color={1}>(у дужках — як було рівнем нижче)</color>\n<size=15>{2}</size>", GoldHex, DimHex, string.Join("\n", gifts.ToArray()));

        // from the second level up, a note that the ravens' strikes grow stronger too
        if (lv > 1)
            tip += Lang.F("\n\n<color={0}>Удари воронів («Удар в очі», «Кігті») з кожним рівнем ще й б'ють сильніше — дивись «Вишкіл».</color>", DimHex);
        return tip;
    }

    // A perk's cost, pause and length at a given level. The trust is held at that level for
    // the reading and put back after.
    static void GiftAt(RavenAbility g, int lv, out float cost, out float wait, out float lasts)
    {
        int was = Trust.LevelAs;
        Trust.LevelAs = Mathf.Clamp(lv, 1, Trust.MaxLevel);
        // A perk whose reading throws counts as all zero, so it drops out of the level card
        // instead of breaking it. The finally puts the real level back even then.
        try { cost = g.Cost(); wait = g.Cooldown(); lasts = g.Lasts(); }
        catch { cost = wait = lasts = 0f; }
        finally { Trust.LevelAs = was; }
    }

    static string Was(bool changed, string before) => changed ? " <color=#6B7280>(" + before + ")</color>" : "";

    // A description that comes in capitalised continues a line after the perk's name.
    static string Lower(string text) => Lang.LowerFirst(text);
}
