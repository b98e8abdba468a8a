/*
 * Builds parts of the raven book page: nickname cells, the rename confirmation card, rename
 * tooltips and rule texts, the food pouch row, outfit cells, preview camera buttons and the admin
 * fitting panel. Each click handler first calls into Nicks, Outfits, RavenPouch or OutfitStage,
 * then mostly calls Show(_tab, true) to rebuild the tab from the new state. Shared static fields
 * carry state between calls: _editing names the outfit that FitPanel edits, _step picks the
 * coarse, normal or fine step, and _fitFields is cleared and refilled on every FitPanel rebuild.
 * Tooltips are passed as lambdas, so their text is built when the tip is shown and reflects the
 * state at that moment.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// Draws one nickname cell in the grid. The current name gets a dark fill, ring colour and
        /// a 2px outline; any other name gets paper fill with a half-transparent brown 1px outline.
        /// When fresh is set, a new-dot is added. When stranger is set, the cell is read-only.
        /// </summary>
        static void NickCell(Transform grid, Nicks.Nick n, bool chosen, bool fresh,
            bool m, ItemDrop.ItemData item, bool stranger)
        {
            var cell = Rect("Nick_" + n.Id, grid);
            Color c = C(Nicks.PaperHex(n.K));
            Box(cell, 6f,
                chosen ? NickDark : NickPaper,
                chosen ? NickRing : A(Brown, 0.5f),
                chosen ? 2f : 1f);
            // The current name, or any kind whose numeric value is at least Deed, uses the head
            // font; lower kinds use italics. The text colour is NickLight when chosen, otherwise
            // the kind's paper colour.
            var nick = T(cell, n.Name, 16f, chosen ? NickLight : c,
                (int) n.K >= (int) Nicks.Kind.Deed || chosen ? F.Head : F.Italic,
                TextAlignmentOptions.Center);
            Stretch(nick.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(6f, 2f), new Vector2(-6f, -2f));
            nick.textWrappingMode = TextWrappingModes.NoWrap;
            // Wrapping is off, so auto-sizing between 11 and 16 is what keeps a long name inside
            // the cell.
            nick.enableAutoSizing = true; nick.fontSizeMin = 11f; nick.fontSizeMax = 16f;
            if (fresh) NewDot(cell, 11f, -3f);
            // The hover effect reuses the cell's own Image as fill and an optional child named
            // Line as outline; with no Line child, Line stays null.
            var hover = ((Component) cell).gameObject.AddComponent<NickHover>();
            hover.Fill = ((Component) cell).GetComponent<Image>();
            var line = ((Transform) cell).Find("Line");
            hover.Line = line != null ? line.GetComponent<Image>() : null;
            // A name that is not current lights up as paper colour at alpha 0.18 on hover; the
            // current name keeps its dark fill.
            hover.FillOn = chosen ? NickDark : new Color(NickPaper.r, NickPaper.g, NickPaper.b, 0.18f);
            hover.LineOn = NickRing;
            Tip(((Component) cell).gameObject, () => NickTip(n, chosen, stranger, m, item));
            // The current name and a stranger's names get no click area; they only show the
            // tooltip.
            if (chosen || stranger) return;
            ClickArea(((Component) cell).gameObject, () =>
            {
                // The block is checked again at click time, not when the cell was built. A
                // non-null message is shown and the question card never opens.
                string block = Nicks.RenameBlock(Player.m_localPlayer, item, m);
                if (block != null) { Tell(block); return; }
                NickAsk(cell, n, m, item);
            });
        }

        /// Питання перед новим іменем: ціна й очікування, потім так-ні.
        static void NickAsk(RectTransform cell, Nicks.Nick n, bool m, ItemDrop.ItemData item)
        {
            // Any open popup and tip are closed first so only one card is on screen. Without a
            // built _root, nothing is shown.
            ClosePopup(); HideTip();
            if (_root == null) return;
            // The current name is read before anything changes, so the footnote can say that it
            // stays in the list.
            var was = Nicks.Current(item);
            bool free = Nicks.FreeRename(item);
            // A free rename forces cost to 0, so the card never shows a trust loss for it, even if
            // RenameCost would return more.
            int cost = free ? 0 : Nicks.RenameCost(item);
            string who = m ? Lang.T("Муніна") : Lang.T("Хугіна");
            var c = OpenCard("NickAsk", Lang.T("Ім'я"), 440f, true, false);
            RectTransform paper = c.Paper;
            var head = T(paper, Lang.F("Назвати {0} «<color={1}>{2}</color>»?", who, Nicks.PaperHex(n.K), n.Name),
                21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
            head.textWrappingMode = TextWrappingModes.Normal;
            string rule;
            // The first match wins: free, then cost > 0, then a zero-cost explanation. The
            // zero-cost text says the bar is full, or Need <= 0 means top level, or else there is
            // nothing on the bar to take. For example, cost 5 gives "Довіра −5 (20% …)", and the
            // yes button reads "Так, довіра −5".
            if (free)
                rule = Lang.F(
                    "<color={0}>★ Безкоштовно</color> — без втрати довіри й без очікування.\n" +
                    "Після неї наступне нове ім'я коштуватиме довіри (ще одну безкоштовну дасть лише заслужене золоте чи легендарне прізвисько).", "#2f5a2a");
            else if (cost > 0)
                rule = Lang.F("<color={0}>Довіра −{1}</color> ({2}% шкали до наступного рівня). Рівень не впаде.",
                    BadHex, cost, Mathf.RoundToInt(20f));
            else
                rule = Lang.F("<color={0}>Довіра не зменшиться</color> — {1}", "#2f5a2a",
                    Trust.Full(item) ? Lang.T("шкала повна й чекає ритуалу.")
                    : Trust.Need(item) <= 0f ? Lang.T("рівень уже найвищий.")
                    : Lang.T("на шкалі довіри зараз нічого забрати."));
            T(paper, rule, 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
            // Only a paid or zero-cost rename starts the wait, written here as the literal 3 game
            // days.
            T(paper, free
                    ? Lang.T("Очікування після неї не почнеться: якщо передумаєш, знову зміниш одразу, але вже з утратою довіри.")
                    : Lang.F("Наступне нове ім'я — лише через {0} ігрові доби.", 3),
                15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
            // The note about the old name staying in the list is added only when a current name
            // exists.
            T(paper, Lang.F(
                "Нове ім'я бачитимуть інші гравці: над головою ворона, у чаті й у розмовах воронів.{0}",
                was != null ? Lang.F(" «{0}» лишиться у списку — до нього можна повернутись за тими ж правилами.", was.Name) : ""),
                14f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            // On confirm, the card closes, Nicks.Choose is called with this nickname's Id, and any
            // returned message is shown. The tab is rebuilt either way, so cells and costs
            // refresh.
            System.Action go = () =>
            {
                ClosePopup();
                string block = Nicks.Choose(Player.m_localPlayer, item, m, n.Id);
                if (block != null) Tell(block);
                Show(_tab, true);
            };
            AskButton(c.Foot, Lang.T("Ні"), false, ClosePopup);
            // The yes caption repeats the cost only when it is positive.
            AskButton(c.Foot, cost > 0 ? Lang.F("Так, довіра −{0}", cost) : Lang.T("Так"), true, go);
            // The same confirm delegate used by the Так button is also kept in _nickYes.
            _nickYes = go;
            // The card is placed against the clicked cell.
            PlaceCard(c, cell, false, null);
        }

        /// Кнопка спливного питання: «Так» — головна, «Ні» — звичайна.
        static void AskButton(Transform row, string caption, bool main, System.Action click)
            => CardButton(row, caption, main, click, "ᚱ", true);

        /// <summary>
        /// The tooltip shows a bold, kind-coloured name and the kind name, then the reason, then a
        /// status line. With no Why, a default plain-name sentence is used. The "За що:" prefix
        /// appears only when Earned is set.
        /// </summary>
        static string NickTip(Nicks.Nick n, bool chosen, bool stranger, bool m, ItemDrop.ItemData item)
        {
            string why = n.Why != null
                ? (n.Earned != null ? Lang.T("За що: ") : "") + n.Why
                : Lang.T("Просте ім'я, з яким ворон до тебе прийшов.");
            string status;
            if (chosen) status = Lang.T("Зараз його так звуть.");
            else if (stranger) status = Lang.T("Чужий ворон: ім'я йому дав власник.");
            else
            {
                // The status is chosen by priority: a block, in red, first, then a free rename,
                // then a positive cost, then the zero-cost text. The 3-day wait is a literal here,
                // as it is in NickAsk and RenameRules, so all of them change together.
                string block = Nicks.RenameBlock(Player.m_localPlayer, item, m);
                int cost = Nicks.RenameCost(item);
                status = block != null ? "<color=#FF6B6B>" + block + "</color>"
                    : Nicks.FreeRename(item)
                        ? Lang.F("Клік — назвати так. <color={0}>Безкоштовно.</color> Перед зміною спитає.", OkHex)
                    : cost > 0
                        ? Lang.F("Клік — назвати так: <color=#FF6B6B>довіра −{0}</color>, далі нове ім'я лише через {1} доби. Перед зміною спитає.", cost, 3)
                        : Lang.F("Клік — назвати так. Довіра не зменшиться (шкала повна або найвищий рівень), але далі нове ім'я лише через {0} доби. Перед зміною спитає.", 3);
            }
            return "<b><color=" + Nicks.Hex(n.K) + ">" + n.Name + "</color></b> · " + Nicks.KindName(n.K) +
                "\n\n" + why + "\n\n" + status;
        }

        /// «Що буде з новим іменем» — одним рядком біля кнопки.
        static string RenameLine(ItemDrop.ItemData item, bool m)
        {
            // The checks run in order and the first match returns. A raven that is away shows the
            // return message even while a wait is running. The wait is checked before cost, so a
            // pending wait hides the cost.
            if (Nicks.FreeRename(item)) return Lang.F("<color={0}>★ Нове ім'я зараз безкоштовне</color>", "#2f5a2a");
            if (Trust.Away(item)) return Lang.F("<color={0}>Нове ім'я — коли ворон повернеться</color>", MutedHex);
            // WaitText formats the remaining wait; any positive value takes this branch.
            float wait = Nicks.RenameWait(item);
            if (wait > 0f) return Lang.F("<color={0}>Нове ім'я — через {1}</color>", MutedHex, Nicks.WaitText(wait));
            int cost = Nicks.RenameCost(item);
            if (cost <= 0) return Lang.F("Нове ім'я: без втрати довіри · далі раз на {0} доби", 3);
            return Lang.F("Нове ім'я: <color={0}>довіра −{1}</color> · далі раз на {2} доби", BadHex, cost, 3);
        }

        /// <summary>
        /// The full rename rules tooltip. The 20% share and 3 days are passed as literals, matching
        /// those hard-coded in NickAsk and NickTip. The golden and legendary colours come from the
        /// Deed and Legend kinds.
        /// </summary>
        static string RenameRules()
        {
            return Lang.F(
                "<b><color={0}>Зміна імені</color></b>\n\n" +
                "Ворон звикає до свого імені. Нове ім'я забирає <color=#FF6B6B>{1}% шкали довіри</color> до наступного рівня (рівень не падає), а наступне можна дати лише через {2} ігрові доби.\n\n" +
                "<color={3}>Безкоштовно</color> — без втрати довіри і без очікування:\n" +
                "• перший вибір імені;\n" +
                "• один раз після того, як ворон заслужить <color={4}>золоте</color> чи <color={5}>легендарне</color> прізвисько. Кілька заслужених поспіль дають лише одну безкоштовну зміну.\n\n" +
                "Коли шкала довіри повна (чекає ритуалу) чи рівень найвищий, довіра не зменшується — лишається тільки очікування.",
                GoldHex, Mathf.RoundToInt(20f), 3, OkHex, Nicks.Hex(Nicks.Kind.Deed), Nicks.Hex(Nicks.Kind.Legend));
        }

        /// <summary>
        /// Builds a horizontal row: a 44×44 framed icon, a text column that takes all spare width,
        /// and a button. The frame is drawn even when no sprite exists.
        /// </summary>
        static void PouchRow(Transform col, bool m, ItemDrop.ItemData item, Outfits.Entry pouch)
        {
            var row = Rect("Pouch", col);
            HBox(row, 12f, TextAnchor.MiddleLeft, 10, 10, 8, 8);
            Torn(row, BookArt.Card, BookArt.CardLine, 1f);
            var icon = Rect("Icon", row);
            Fixed(icon.gameObject, 44f, 44f);
            Box(icon, 6f, new Color(0, 0, 0, 0), C("#a8843a"), 1.5f);
            var sprite = Outfits.IconOf(pouch);
            if (sprite != null) { var img = Img(icon, "Pic", sprite, Color.white); img.preserveAspect = true;
                Stretch(img.rectTransform, Vector2.zero, Vector2.one, new Vector2(5f, 5f), new Vector2(-5f, -5f)); }
            var words = Rect("Words", row);
            VBox(words, 0f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            ((Component) words).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            T(words, Lang.T("Торба на спині"), 18f, Ink, F.Head, TextAlignmentOptions.TopLeft);
            // An empty description string makes the subtitle say "порожня"; otherwise it names the
            // current contents.
            string what = RavenPouch.Describe(item);
            T(words, Lang.F("1 клітинка · до {0} шматків їжі · {1}",
                RavenPouch.Cap(item),
                what.Length > 0 ? Lang.F("зараз {0}", what) : Lang.T("порожня")),
                14f, Brown, F.Body, TextAlignmentOptions.TopLeft);
            var btn = DarkButton(row, Lang.T("Торба"), () =>
            {
                // Opening the pouch returns null on success; any other string is shown as a
                // message.
                string e = RavenPouch.Open(Player.m_localPlayer, m);
                if (e != null) Tell(e);
            });
            // The tooltip reads Cap again on each hover.
            Tip(((Component) btn).gameObject, () => Lang.F(
                "Відкрити торбу поруч із сумкою: поклади їжу (до {0} шматків). Голодний ворон поїсть із неї сам.",
                RavenPouch.Cap(item)));
        }

        /// <summary>
        /// Fixed tooltip text with no state.
        /// </summary>
        static string OpensTip() => Lang.T(
            "<b>Що відкриється</b>\n\nЩо ще він згодиться вдягти — загадка. Довіра й Одін відкривають нове: у кожного ворона свій набір.");

        /// Картка одного вбрання в сітці: іконка чи назва, мітка ok, клік — надіти/зняти.
        static void OutfitCell(Transform grid, Outfits.Entry e, ItemDrop.ItemData item, bool munin)
        {
            // The entry counts as worn when the prefab open in its slot equals this entry's
            // prefab.
            bool worn = Outfits.WornOpen(item, e.Slot) == e.Prefab;
            var cell = Rect("Outfit_" + e.Prefab, grid);
            // A worn entry gets a translucent gold fill and gold outline; other entries get the
            // card fill and a faint brown outline.
            Torn(cell, worn ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card,
                worn ? C("#a8843a") : new Color(0.227f, 0.141f, 0.078f, 0.35f), 1.5f);
            var sprite = Outfits.IconOf(e);
            // With no icon, the name is drawn instead and auto-sized between 9 and 14.
            if (sprite != null)
            {
                var img = Img(cell, "Icon", sprite, Color.white);
                Stretch(img.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(9f, 9f), new Vector2(-9f, -9f));
                img.preserveAspect = true;
            }
            else
            {
                var t = T(cell, e.Name, 14f, Ink, F.Body, TextAlignmentOptions.Center);
                Stretch(t.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(4f, 4f), new Vector2(-4f, -4f));
                t.enableAutoSizing = true; t.fontSizeMin = 9f; t.fontSizeMax = 14f;
            }
            if (Outfits.IsNew(item, e)) NewDot(cell, 13f, -4f);
            // The ok mark appears only in tuning mode, and only once Ready holds for this raven.
            if (Outfits.Tuning && Outfits.Ready(e, munin))
            {
                var o = T(cell, "<b>ok</b>", 12f, Good, F.Body, TextAlignmentOptions.TopLeft);
                Stretch(o.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(4f, 2f), new Vector2(-2f, -2f));
            }
            // Only gear that is not the raven's own hat is a bag item. In tuning mode nothing is,
            // so have stays 0 and no counter is drawn.
            bool thing = e.Gear != null && !Outfits.OwnHat(e) && !Outfits.Tuning;
            int have = thing ? Outfits.CountInBag(Player.m_localPlayer, e) : 0;
            // The counter shows when more than one copy is in the bag, or exactly one while worn.
            // For example, a single unworn copy gets no badge.
            if (have > 1 || (have == 1 && worn))
            {
                var n = T(cell, "×" + have, 13f, Ink, F.Body, TextAlignmentOptions.BottomRight);
                Stretch(n.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-5f, -2f));
            }
            // Pouch gear describes its food capacity, other gear uses its effect text, and entries
            // without gear get no paragraph.
            string gives = e.Gear != null
                ? (RavenGear.IsPouch(e.Gear.Key)
                    ? Lang.F("Поклади туди їжу — до {0} шматків. Коли ворон зголодніє, поїсть із неї сам.", RavenPouch.CapOf(e.Gear.Key))
                    : GearFx.Text(e.Gear.Id))
                : null;
            // The last line depends on state. Worn items say click to take off, and mention the
            // return to the bag when the slot was paid. Unworn bag items say "у сумці". Everything
            // else just says click to wear.
            Tip(((Component) cell).gameObject, () => "<b>" + e.Name + "</b>" + (!string.IsNullOrEmpty(e.Gear?.Note) ? "\n" + e.Gear.Note : "")
                + (gives != null ? "\n\n" + gives : "")
                + "\n" + (worn
                    ? Lang.F("надіте · клік — зняти{0}", thing && Outfits.Paid(item, e.Slot) ? Lang.T(" (повернеться в сумку)") : "")
                    : (thing && have > 0 ? Lang.T("у сумці · клік — надіти") : Lang.T("клік — надіти"))));
            // A worn bag item is taken off; an unworn one with copies in the bag starts dressing
            // with that bag item. Anything else toggles through Choose: worn clears the slot,
            // unworn sets this prefab.
            Clickable(((Component) cell).gameObject, () =>
            {
                string block = null;
                if (thing && worn) block = Outfits.TakeOff(Player.m_localPlayer, munin, e.Slot);
                else if (thing && Outfits.CountInBag(Player.m_localPlayer, e) > 0)
                    block = GearDress.Start(Player.m_localPlayer, munin, Outfits.InBag(Player.m_localPlayer, e));
                else Outfits.Choose(munin, e.Slot, worn ? null : e.Prefab);
                // The slot is cleared for a worn item only after TakeOff reports no block, so a
                // failed take-off leaves it shown as worn.
                if (thing && worn && block == null) Outfits.Choose(munin, e.Slot, null);
                if (block != null) Tell(block);
                // Putting something on makes it the item being fitted; taking it off clears
                // _editing, which hides the fitting controls.
                _editing = worn ? null : e.Prefab;
                Show(_tab, true);
            });
        }

        /// Два рядки кнопок під віконцем огляду: ракурси й масштаб, потім пози.
        static void PreviewButtons(RectTransform left)
        {
            // Two rows of the same width, 32 units apart vertically. childForceExpandWidth spreads
            // the buttons evenly.
            var row = Rect("Views", left);
            At(row, 0f, 536f, ColumnW, 28f);
            var hr = HBox(row, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            hr.childForceExpandWidth = true;
            // Front is angle 180 and back is 0. The side view uses 90 or 270 depending on
            // _dressMunin. The top view keeps 180 but changes the second argument from 0.15 to 6.
            SmallButton(row, Lang.T("Спереду"), false, () => OutfitStage.View(180f, 0.15f));
            SmallButton(row, Lang.T("Збоку"), false, () => OutfitStage.View(_dressMunin ? 90f : 270f, 0.15f));
            SmallButton(row, Lang.T("Ззаду"), false, () => OutfitStage.View(0f, 0.15f));
            SmallButton(row, Lang.T("Згори"), false, () => OutfitStage.View(180f, 6f));
            // 0.8 and 1.25 multiply to 1, so one − and one + return to the same zoom.
            SmallButton(row, "−", false, () => OutfitStage.ZoomBy(0.8f));
            SmallButton(row, "+", false, () => OutfitStage.ZoomBy(1.25f));

            var row2 = Rect("Poses", left);
            At(row2, 0f, 568f, ColumnW, 28f);
            var hr2 = HBox(row2, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            hr2.childForceExpandWidth = true;
            // Spin and Still set which button is highlighted. Both rebuild the tab so the
            // highlight follows.
            SmallButton(row2, Lang.T("Обертати"), OutfitStage.Spin, () => { OutfitStage.Go(); Show(_tab, true); });
            SmallButton(row2, Lang.T("Стоп"), OutfitStage.Still, () => { OutfitStage.Stop(); Show(_tab, true); });
            for (int i = 0; i < OutfitStage.ModeNames.Length; i++)
            {
                // A per-iteration copy, so each lambda keeps its own mode index instead of the
                // final loop value.
                int idx = i;
                // Picking any mode other than 1 also clears Still.
                SmallButton(row2, OutfitStage.ModeNames[i], OutfitStage.Mode == idx,
                    () => { OutfitStage.Mode = idx; if (idx != 1) OutfitStage.Still = false; Show(_tab, true); });
            }
        }

        /// Осі підгонки одного вбрання.
        static List<Axis> AxesFor(Outfits.Entry ed)
        {
            // Gear positions are shown in centimetres. Getters multiply by u = 100 and setters
            // divide, so X = 0.02 reads as 2, and the coarse step adds 2 cm. Clothing uses metres
            // with steps of 0.1, 0.05 and 0.01. Each step array is indexed by _step, from 0 to 2.
            bool gear = ed.Gear != null; // у речей «см», у одягу — у метрах
            float[] pos = gear ? new[] { 2f, 0.5f, 0.1f } : new[] { 0.1f, 0.05f, 0.01f };
            float[] rot = { 15f, 5f, 1f };
            // Size steps are relative factors because Mul is set; their setters clamp to at least
            // 0.01, so scale never reaches zero or goes negative.
            float[] size = new float[] { 0.1f, 0.03f, 0.01f };
            float u = gear ? 100f : 1f;
            var axes = new List<Axis>
            {
                new Axis { Name = Lang.T("Розмір"), Get = f => f.S,
                    Set = (f, v) => f.S = Mathf.Max(0.01f, v), Step = s => size[s], Mul = true },
                new Axis { Name = gear ? Lang.T("Вбік, см") : Lang.T("Вбік"), Get = f => f.X * u,
                    Set = (f, v) => f.X = v / u, Step = s => pos[s] },
                new Axis { Name = gear ? Lang.T("Вгору, см") : Lang.T("Вгору"), Get = f => f.Y * u,
                    Set = (f, v) => f.Y = v / u, Step = s => pos[s] },
                new Axis { Name = gear ? Lang.T("Вперед, см") : Lang.T("Вперед"), Get = f => f.Z * u,
                    Set = (f, v) => f.Z = v / u, Step = s => pos[s] },
                new Axis { Name = Lang.T("Нахил, °"), Get = f => f.RX,
                    Set = (f, v) => f.RX = v, Step = s => rot[s] },
                new Axis { Name = Lang.T("Поворот, °"), Get = f => f.RY,
                    Set = (f, v) => f.RY = v, Step = s => rot[s] },
                new Axis { Name = Lang.T("Крен, °"), Get = f => f.RZ,
                    Set = (f, v) => f.RZ = v, Step = s => rot[s] }
            };
            // Gear gets three extra per-axis scale rows, for 10 axes in all; clothing has 7.
            if (gear) // ширина, висота й довжина — лише для речей
            {
                axes.Add(new Axis { Name = Lang.T("Ширина"), Get = f => f.SX,
                    Set = (f, v) => f.SX = Mathf.Max(0.01f, v), Step = s => size[s], Mul = true });
                axes.Add(new Axis { Name = Lang.T("Висота"), Get = f => f.SY,
                    Set = (f, v) => f.SY = Mathf.Max(0.01f, v), Step = s => size[s], Mul = true });
                axes.Add(new Axis { Name = Lang.T("Довжина"), Get = f => f.SZ,
                    Set = (f, v) => f.SZ = Mathf.Max(0.01f, v), Step = s => size[s], Mul = true });
            }
            return axes;
        }

        /// Панель підгонки вибраного вбрання.
        static void FitPanel(Transform parent, bool m, ItemDrop.ItemData item)
        {
            var panel = Rect("Fitting", parent);
            Torn(panel, BookArt.Card, BookArt.CardLine, 1f);
            VBox(panel, 5f, TextAnchor.UpperLeft, 10, 10, 8, 8);
            var head = T(panel, Lang.T("АДМІН: ПІДГОНКА"), 13f, Caption, F.Body, TextAlignmentOptions.TopLeft);
            head.characterSpacing = 12f;
            var ed = Outfits.Find(_editing);
            // The list is emptied before every rebuild. When nothing is being fitted it stays
            // empty after the early return.
            _fitFields.Clear();
            // The controls show only while the edited entry is actually worn in its slot;
            // otherwise a hint is shown.
            if (ed == null || Outfits.WornOpen(item, ed.Slot) != ed.Prefab)
            {
                T(panel, Lang.T("Клікни річ у сітці нижче, щоб надіти її, — тут з'являться кнопки підгонки. Речі з Майстерні («Річ для ворона») з'являються, щойно їх збережено."), 14f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                return;
            }
            // The label is kept in _fitLabel.
            _fitLabel = T(panel, FitText(ed, m), 15f, GoldInk, F.Body, TextAlignmentOptions.TopLeft);
            var steps = Rect("Steps", panel);
            HBox(steps, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            T(steps, Lang.T("Крок"), 14f, Brown, F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            string[] names = { Lang.T("Грубо"), Lang.T("Звичайно"), Lang.T("Точно") };
            // The idx copy gives each step button its own index; the current step is highlighted.
            for (int i = 0; i < names.Length; i++) { int idx = i;
                SmallButton(steps, names[i], _step == i, () => { _step = idx; Show(_tab, true); }); }
            // Осі рядами по дві.
            var axes = Rect("Axes", panel);
            // Axes are laid out two per row in fixed 232×28 cells.
            var grid = ((Component) axes).gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(232f, 28f);
            grid.spacing = new Vector2(8f, 3f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 2;
            foreach (var a in AxesFor(ed)) AxisRow(axes, ed, m, a);
            var btns = Rect("Acts", panel);
            var br = HBox(btns, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            br.childForceExpandWidth = true;
            // When the fit is separate for this raven, the button offers to make it shared and is
            // highlighted. Clicking flips the setting.
            bool own = Outfits.Separate(ed, m);
            string who = m ? Lang.T("Муніна") : Lang.T("Хугіна");
            string other = m ? Lang.T("Хугіна") : Lang.T("Муніна");
            SmallButton(btns, own ? Lang.F("Спільна з {0}", other) : Lang.F("Окремо для {0}", who),
                own, () => { Outfits.SetSeparate(ed, m, !own); Show(_tab, true); });
            // Copy, reset and approve each change the fit, then rebuild.
            SmallButton(btns, Lang.F("Так само на {0}", other), false,
                () => { Outfits.CopyToOther(ed, m); Show(_tab, true); });
            SmallButton(btns, Lang.T("Скинути"), false, () => { Outfits.ResetFit(ed, m); Show(_tab, true); });
            SmallButton(btns, Lang.T("Готово"), true,
                () => { Outfits.Approve(ed, m); Show(_tab, true); });
            T(panel, Lang.F("{0}Число можна вписати + Enter. «Готово» — позначиться «ok» і піде в мод.",
                ed.Gear != null ? Lang.T("Зсув — від місця з Майстерні, у см; права лапа — дзеркально. ") : ""),
                13f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
        }

        /// Рядок підгонки: підпис, «−», числове віконце, «+».
        static void AxisRow(Transform grid, Outfits.Entry ed, bool m, Axis a)
        {
            // Builds one axis row: a label that takes spare width, −, a 66-wide number field, +.
            var row = Rect("Axis", grid);
            HBox(row, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            var l = T(row, a.Name, 14f, Ink, F.Body, TextAlignmentOptions.TopLeft);
            l.textWrappingMode = TextWrappingModes.NoWrap;
            ((Component) l).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // For Mul axes, − divides and + multiplies by 1 + step, so the two undo each other.
            // For example, size 1.0 at coarse step 0.1 goes to 1.1, and − brings it back to 1.0.
            // Other axes subtract or add the step. _step is read at click time.
            Fixed(SmallButton(row, "−", false, () => Change(ed, m, f =>
                a.Set(f, a.Mul ? a.Get(f) / (1f + a.Step(_step)) : a.Get(f) - a.Step(_step)))).gameObject, 30f, 26f);
            // The field starts at the current fit value. A typed value goes through the axis
            // setter, so centimetres are converted back and sizes are clamped.
            var field = NumberField(row, 66f, Num(a.Get(Outfits.FitFor(ed, m))),
                v => Change(ed, m, f => a.Set(f, v)));
            // Each field is paired with the getter that reads its value from a Fit.
            _fitFields.Add(new KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>>(field, a.Get));
            Fixed(SmallButton(row, "+", false, () => Change(ed, m, f =>
                a.Set(f, a.Mul ? a.Get(f) * (1f + a.Step(_step)) : a.Get(f) + a.Step(_step)))).gameObject, 30f, 26f);
        }
    }
}
