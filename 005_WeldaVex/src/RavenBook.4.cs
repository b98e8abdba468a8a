/*
 * Builds the raven book's widgets for names, the food pouch, outfits and outfit fitting, and
 * drives them from clicks. Every click changes state through the Nicks, Outfits, RavenPouch or
 * OutfitStage helpers and then calls Show(_tab, true) to rebuild the page from scratch. A few
 * static fields carry state across those rebuilds. _nickArm and _nickArmAt hold the two-click
 * rename confirmation, _editing holds the selected outfit, and _step holds the step size.
 * _fitFields and _fitLabel let Change refresh numbers in place without a rebuild. FitPanel must
 * clear _fitFields before AxisRow adds to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
    /// <summary>
    /// Draws one nickname cell. The tooltip is always attached, but the click handler is only
    /// attached when the name is neither the current one nor on another player's raven.
    /// </summary>
    static void NickCell(Transform grid, Nicks.Nick n, bool chosen, bool fresh,
        bool m, ItemDrop.ItemData item, bool stranger)
    {
        var a = Rect("Nick_" + n.Id, grid);
        var accent = C(Nicks.PaperHex(n.K));
        // The key carries the raven as a prefix, so arming a name on one raven does not arm the
        // same id on the other. For example, id x gives "m:x" for Munin and "h:x" for Hugin.
        var key = (m ? "m:" : "h:") + n.Id;
        var armed = _nickArm == key;
        // Chosen wins over armed for the border colour. Either state widens the border from 1 to
        // 2.
        Box(a, 6f, chosen ? NickDark : NickPaper,
            chosen ? NickRing : armed ? Bad : A(Brown, 0.5f),
            chosen || armed ? 2f : 1f);
        // Kinds at Legend or above, or the current name, get the heading font. This relies on the
        // order of the Kind enum values.
        var t = T(a, n.Name, 16f, chosen ? NickLight : accent,
            n.K >= Nicks.Kind.Legend || chosen ? F.Head : F.Body,
            TextAlignmentOptions.Center);
        Stretch(t.rectTransform, Vector2.zero, Vector2.one, new Vector2(6f, 2f), new Vector2(-6f, -2f));
        // With no wrap and auto sizing, a long name shrinks to as little as 11 instead of breaking
        // onto a second line.
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.enableAutoSizing = true;
        t.fontSizeMin = 11f;
        t.fontSizeMax = 16f;
        // A small marker pinned to the top-right corner, 8 across and inset 4 from each edge.
        if (fresh)
        {
            var dot = Img(a, "New", BookArt.Circle, C("#a8843a"));
            dot.rectTransform.anchorMin = dot.rectTransform.anchorMax =
                dot.rectTransform.pivot = new Vector2(1f, 1f);
            dot.rectTransform.sizeDelta = new Vector2(8f, 8f);
            dot.rectTransform.anchoredPosition = new Vector2(-4f, -4f);
        }
        // An armed cell shows the price of the second click in its own text.
        if (armed) { t.text = n.Name + "\n<size=70%><color=#8E1E1E>ще клік: довіра −" + Nicks.RenameCost(item) + "</color></size>"; t.lineSpacing = -20f; }
        // The tooltip is built when it is shown, so block, price and free state are read fresh
        // each time.
        Tip(a.gameObject, () => NickTip(n, chosen, stranger, m, item));
        // Read-only cells return here, and the tooltip explains why.
        if (chosen || stranger) return;
        Clickable(a.gameObject, () =>
        {
            // A refusal says what blocks the rename.
            var who = Player.m_localPlayer;
            // The block is checked at click time rather than when the cell was drawn, so changes
            // since the last rebuild still count. Null means the rename may go ahead.
            var blocked = Nicks.RenameBlock(who, item, m);
            if (blocked != null)
            {
                Tell(blocked);
                return;
            }
            // A rename that costs trust waits for a second click within 5 seconds.
            var warn = !Nicks.FreeRename(item) && Nicks.RenameCost(item) > 0;
            // First click on a paid name: _nickArm differs, so the cell is armed and the method
            // returns. A second click on the same cell under 5 seconds later fails both tests and
            // falls through to the rename. A late second click, or a click on another cell, arms
            // again. Unscaled time keeps the window unchanged by time scale.
            if (warn && (_nickArm != key || Time.unscaledTime - _nickArmAt >= 5f))
            {
                _nickArm = key;
                _nickArmAt = Time.unscaledTime;
                // The rebuild makes the armed cell show its price line and warning border.
                Show(_tab, true);
                return;
            }
            // The arm is cleared before Choose, so no cell stays armed whatever Choose reports.
            _nickArm = null;
            var said = Nicks.Choose(who, item, m, n.Id);
            if (said != null) Tell(said);
            Show(_tab, true);
        });
    }

    /// <summary>
    /// Assembles the tooltip as a header with the kind, then why the raven has the name, then what
    /// a click would do. The action checks follow the same order as RenameLine: blocked, free, a
    /// positive price, then a zero price.
    /// </summary>
    static string NickTip(Nicks.Nick n, bool chosen, bool stranger, bool m,
        ItemDrop.ItemData item)
    {
        // Names without a reason get the default-name text. The "why" prefix only appears when the
        // name was earned.
        var what = n.Why != null ? ((n.Earned != null ? "За що: " : "") + n.Why)
            : "Просте ім'я, з яким ворон до тебе прийшов.";
        string act;
        if (chosen) act = "Зараз його так звуть.";
        else if (stranger) act = "Чужий ворон: ім'я йому дав власник.";
        else
        {
            var blocked = Nicks.RenameBlock(Player.m_localPlayer, item, m);
            var price = Nicks.RenameCost(item);
            // A zero price that is not free still means a wait afterwards, which is why the last
            // branch differs from the free one.
            act = blocked != null ? "<color=#FF6B6B>" + blocked + "</color>"
                : Nicks.FreeRename(item)
                    ? "Клік — назвати так. <color=#9FD49F>Безкоштовно.</color>"
                    : price > 0
                        ? "Клік — назвати так: <color=#FF6B6B>довіра −" + price
                            + "</color>, далі нове ім'я лише через 3 доби. Спитає ще раз."
                        : "Клік — назвати так. Довіра не зменшиться (шкала повна або найвищий рівень), але далі нове ім'я лише через 3 доби.";
        }
        return "<b><color=" + Nicks.Hex(n.K) + ">" + n.Name + "</color></b> · "
            + Nicks.KindName(n.K) + "\n\n" + what + "\n\n" + act;
    }

    // The rename line: free now, away, still waiting, or what it costs in trust.
    static string RenameLine(ItemDrop.ItemData item, bool m)
    {
        // The checks run in order, and the first match wins. Free beats away, away beats a pending
        // wait, and a wait beats the trust price. With no wait and a cost of 0, the last line is
        // returned.
        if (Nicks.FreeRename(item)) return "<color=#2f5a2a>✦ Нове ім'я зараз безкоштовне</color>";
        if (Trust.Away(item)) return "<color=#8c7a5c>Нове ім'я — коли ворон повернеться</color>";
        var wait = Nicks.RenameWait(item);
        if (wait > 0f) return "<color=#8c7a5c>Нове ім'я — через " + Nicks.WaitText(wait) + "</color>";
        var cost = Nicks.RenameCost(item);
        return cost > 0
            ? "Нове ім'я: <color=#8E1E1E>довіра −" + cost + "</color> · далі раз на 3"
                + " доби"
            : "Нове ім'я: без втрати довіри · далі раз на 3 доби";
    }

    /// <summary>
    /// A fixed rules text. The 20 and the 3 are written in here, not read from Nicks, so a change
    /// to the rename rules has to be copied into this text.
    /// </summary>
    static string RenameRules()
    {
        return "<b><color=#E6C77C>Зміна імені</color></b>\n\n"
            + "Ворон звикає до свого імені. Нове ім'я забирає <color=#FF6B6B>" + Mathf.RoundToInt(20f)
            + "% шкали довіри</color> до наступного рівня (рівень не падає), а наступне можна дати лише через "
            + 3 + " ігрові доби.\n\n"
            + "<color=#9FD49F>Безкоштовно</color> — без втрати довіри і без очікування:\n"
            + "• перший вибір імені;\n"
            + "• один раз після того, як ворон заслужить <color="
            + Nicks.Hex(Nicks.Kind.Deed) + ">золоте</color> чи <color="
            + Nicks.Hex(Nicks.Kind.Legend) + ">легендарне</color> прізвисько. "
            + "Кілька заслужених поспіль дають лише одну безкоштовну зміну.\n\n"
            + "Коли шкала довіри повна (чекає ритуалу) чи рівень найвищий, "
            + "довіра не зменшується — лишається тільки очікування.";
    }

    // The food pouch: one row that says what is in it and a button that
    // opens it beside the inventory.
    static void PouchRow(Transform col, bool m, ItemDrop.ItemData item, Outfits.Entry pouch)
    {
        // The row is laid out left to right: a fixed 44×44 icon well, a text column with flexible
        // width that takes the remaining space, and the open button.
        var a = Rect("Pouch", col);
        HBox(a, 12f, TextAnchor.MiddleLeft, 10, 10, 8, 8);
        Box(a, 8f, BookArt.Card, BookArt.CardLine, 1f);
        var iconWell = Rect("Icon", a);
        Fixed(iconWell.gameObject, 44f, 44f);
        // The well has a fully transparent fill, so only its ring shows. Without an icon the ring
        // stays empty.
        Box(iconWell, 6f, new Color(0f, 0f, 0f, 0f), C("#a8843a"), 1.5f);
        var pic = Outfits.IconOf(pouch);
        if (pic != null)
        {
            var img = Img(iconWell, "Pic", pic, Color.white);
            img.preserveAspect = true;
            // The icon is inset 5 on each side so it sits inside the ring.
            Stretch(img.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(5f, 5f), new Vector2(-5f, -5f));
        }
        var words = Rect("Words", a);
        VBox(words, 0f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
        words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        T(words, "Торба на спині", 18f, Ink, F.Head, TextAlignmentOptions.TopLeft);
        // An empty description selects the "empty" wording, so Describe is expected to return a
        // string, never null.
        var what = RavenPouch.Describe(item);
        T(words, "1 клітинка · до " + 5 + " шматків їжі · "
            + (what.Length > 0 ? "зараз " + what : "порожня"),
            14f, Brown, F.Body, TextAlignmentOptions.TopLeft);
        var open = DarkButton(a, "Торба", () =>
        {
            // Open returns text only when there is something to tell the player. Null shows
            // nothing.
            var said = RavenPouch.Open(Player.m_localPlayer, m);
            if (said != null) Tell(said);
        });
        Tip(open.gameObject, () => "Відкрити торбу поруч із сумкою: поклади їжу (до "
            + 5 + " шматків). Голодний ворон поїсть із неї сам.");
    }

    // What the next rituals will give, counted from the catalog.
    static string OpensTip(int slot)
    {
        // Counts listed catalog entries in this slot for each unlock level from 3 to 6. The
        // catalog is scanned once per level. For example, two entries unlocking at 4 add the line
        // "4-й рівень — 2". Levels with no entries are skipped, and if every level is empty the
        // whole list block is left out.
        var lines = new List<string>();
        for (var rang = 3; rang < 7; rang++)
        {
            var n = 0;
            foreach (var e in Outfits.Catalog())
                if (e.Slot == slot && Outfits.Listed(e) && Outfits.UnlockLevel(e) == rang) n++;
            if (n > 0) lines.Add(rang + "-й рівень — " + n);
        }
        return "<b>Що відкриється</b>\n\n"
            + (lines.Count > 0 ? string.Join("\n", lines.ToArray()) + "\n\n" : "")
            + "Після кожного ритуалу на рівнях " + 3 + "–" + 6
            + " ворон може принести від Одіна ще одну річ — свою: у кожного ворона інший набір.";
    }

    /// <summary>
    /// Draws one outfit cell. Worn means the slot's open item is this entry's prefab.
    /// </summary>
    static void OutfitCell(Transform grid, Outfits.Entry e, ItemDrop.ItemData item, bool munin)
    {
        var worn = Outfits.WornOpen(item, e.Slot) == e.Prefab;
        var a = Rect("Outfit_" + e.Prefab, grid);
        // Worn cells get a tinted fill and a solid ring. Other cells use the plain card colour.
        Box(a, 6f, worn ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card,
            worn ? C("#a8843a") : new Color(0.227f, 0.141f, 0.078f, 0.35f), 1.5f);
        var icon = Outfits.IconOf(e);
        if (icon != null)
        {
            var ico = Img(a, "Icon", icon, Color.white);
            Stretch(ico.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(9f, 9f), new Vector2(-9f, -9f));
            ico.preserveAspect = true;
        }
        else
        {
            var nm = T(a, e.Name, 14f, Ink, F.Body, TextAlignmentOptions.Center);
            Stretch(nm.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(4f, 4f), new Vector2(-4f, -4f));
            nm.enableAutoSizing = true;
            nm.fontSizeMin = 9f;
            nm.fontSizeMax = 14f;
        }
        if (Outfits.IsNew(item, e))
        {
            var dot = Img(a, "New", BookArt.Circle, C("#a8843a"));
            dot.rectTransform.anchorMin = dot.rectTransform.anchorMax =
                dot.rectTransform.pivot = new Vector2(1f, 1f);
            dot.rectTransform.sizeDelta = new Vector2(9f, 9f);
            dot.rectTransform.anchoredPosition = new Vector2(-5f, -5f);
        }
        // In tuning mode, pieces that pass Ready for this raven get an "ok" mark in the top-left
        // corner.
        if (Outfits.Tuning && Outfits.Ready(e, munin))
        {
            var ok = T(a, "<b>ok</b>", 12f, Good, F.Body, TextAlignmentOptions.TopLeft);
            Stretch(ok.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 2f), new Vector2(-2f, -2f));
        }
        // Gear that is not the raven's own hat is a thing to wear, outside
        // tuning mode.
        var thing = e.Gear != null && !Outfits.OwnHat(e) && !Outfits.Tuning;
        // How many copies of this look are in the bag.
        var have = thing ? Outfits.CountInBag(Player.m_localPlayer, e) : 0;
        // The count is hidden for a single copy that is not worn. It appears for two or more
        // copies, or for one copy while the piece is worn.
        if (have > 1 || (have == 1 && worn))
        {
            var cnt = T(a, "×" + have, 13f, Ink, F.Body, TextAlignmentOptions.BottomRight);
            Stretch(cnt.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-5f, -2f));
        }
        // Looks without gear get no effect line. A pouch gets its own fixed text, and other gear
        // asks GearFx.
        var gives = e.Gear == null ? null
            : RavenGear.IsPouch(e.Gear.Key)
                ? "Поклади туди їжу — до " + 5
                    + " шматків. Коли ворон зголодніє, поїсть із неї сам."
            : GearFx.Text(e.Gear.Id);
        // The footer is chosen from worn and have as they were when the cell was built. The note
        // about returning to the bag only appears for gear that was paid for in that slot.
        Tip(a.gameObject, () => "<b>" + e.Name + "</b>"
            + (e.Gear != null && !string.IsNullOrEmpty(e.Gear.Note) ? "\n" + e.Gear.Note : "")
            + (gives != null ? "\n\n" + gives : "")
            + "\n" + (worn ? "надіте · клік — зняти" + (thing && Outfits.Paid(item, e.Slot) ? " (повернеться в сумку)" : "")
                : thing && have > 0 ? "у сумці · клік — надіти" : "клік — надіти"));
        Clickable(a.gameObject, () =>
        {
            // There are three paths. Worn gear is taken off. Gear with a copy in the bag is
            // dressed from that copy. Anything else toggles the look, clearing it if worn and
            // choosing it if not. The bag is counted again here rather than reusing have.
            var said = (string)null;
            if (thing && worn) said = Outfits.TakeOff(Player.m_localPlayer, munin, e.Slot);
            // A worn thing comes off; otherwise a copy from the bag is put on,
            // and without one only the look is chosen.
            else if (thing && Outfits.CountInBag(Player.m_localPlayer, e) > 0) said = GearDress.Start(Player.m_localPlayer, munin, Outfits.InBag(Player.m_localPlayer, e));
            else Outfits.Choose(munin, e.Slot, worn ? null : e.Prefab);
            // The look is cleared only after TakeOff reported nothing. A refused take-off leaves
            // the look in place.
            if (thing && worn && said == null) Outfits.Choose(munin, e.Slot, null);
            if (said != null) Tell(said);
            // Putting a piece on selects it for FitPanel, and taking it off clears the selection.
            _editing = worn ? null : e.Prefab;
            Show(_tab, true);
        });
    }

    // A greyed placeholder for a look the next ritual will fetch from Odin,
    // so the picker shows what is coming and when instead of looking empty.
    static void LockedCell(Transform grid, Outfits.Entry e)
    {
        var a = Rect("Later_" + e.Prefab, grid);
        // A faint fill and ring, with the icon at 0.3 alpha, mark the cell as not yet available.
        Box(a, 6f, new Color(0.227f, 0.141f, 0.078f, 0.08f), new Color(0.227f, 0.141f, 0.078f, 0.3f), 1.5f);
        var icon = Outfits.IconOf(e);
        if (icon != null)
        {
            var ico = Img(a, "Icon", icon, new Color(1f, 1f, 1f, 0.3f));
            // The bottom inset of 18 against 8 at the top leaves room for the level label
            // underneath.
            Stretch(ico.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(14f, 18f), new Vector2(-14f, -8f));
            ico.preserveAspect = true;
        }
        var when = T(a, "рівень " + Outfits.UnlockLevel(e), 13f, Bad, F.Body,
            TextAlignmentOptions.Bottom);
        Stretch(when.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
        Tip(a.gameObject, () => "<b>" + e.Name + "</b>\nвідкриється на "
            + Outfits.UnlockLevel(e) + "-му рівні довіри");
    }

    // Stages the raven on the left of the pick page and the buttons that
    // drive it, so a cape can be judged from front, back or top.
    static void PreviewButtons(RectTransform left)
    {
        // Camera row: views and zoom across the column.
        var view = Rect("Views", left);
        // The two rows sit at fixed heights 536 and 568, each 28 tall, so they stack 4 apart.
        At(view, 0f, 536f, ColumnW, 28f);
        ((HorizontalOrVerticalLayoutGroup)HBox(view, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0)).childForceExpandWidth = true;
        SmallButton(view, "Спереду", false, () => OutfitStage.View(180f, 0.15f));
        // The side view turns to 90 for Munin and 270 for Hugin.
        SmallButton(view, "Збоку", false, () => OutfitStage.View(_dressMunin ? 90f : 270f, 0.15f));
        SmallButton(view, "Ззаду", false, () => OutfitStage.View(0f, 0.15f));
        // Uses the same 180 as the front view, with 6 in place of 0.15 as the second value.
        SmallButton(view, "Згори", false, () => OutfitStage.View(180f, 6f));
        // The two zoom factors are reciprocals, so one minus undoes one plus.
        SmallButton(view, "−", false, () => OutfitStage.ZoomBy(1f / 1.25f));
        SmallButton(view, "+", false, () => OutfitStage.ZoomBy(1.25f));
        // Pose row: spin, stop and one button per stage mode.
        var pose = Rect("Poses", left);
        At(pose, 0f, 568f, ColumnW, 28f);
        ((HorizontalOrVerticalLayoutGroup)HBox(pose, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0)).childForceExpandWidth = true;
        // Each button's highlight comes from the matching OutfitStage flag. The rebuild refreshes
        // it after a press.
        SmallButton(pose, "Обертати", OutfitStage.Spin, () => { OutfitStage.Go(); Show(_tab, true); });
        SmallButton(pose, "Стоп", OutfitStage.Still, () => { OutfitStage.Stop(); Show(_tab, true); });
        for (var i = 0; i < OutfitStage.ModeNames.Length; i++)
        {
            // The index is copied for the closure. C# shares a for-loop variable across
            // iterations, so without the copy every button would see the final value.
            var k = i;
            SmallButton(pose, OutfitStage.ModeNames[i], OutfitStage.Mode == i, () =>
            {
                OutfitStage.Mode = k;
                // Picking any mode except 1 clears Still. Mode 1 keeps whatever Still was.
                if (k != 1) OutfitStage.Still = false;
                Show(_tab, true);
            });
        }
    }

    // The fitting sliders for one item: size, offset and turn, and for gear
    // also the size along each axis. Gear offsets are shown in centimetres,
    // the rest in metres; steps come coarse, normal and fine.
    static List<Axis> AxesFor(Outfits.Entry ed)
    {
        // Gear gets centimetre offsets and the extra per-axis sizes. Each step array is indexed by
        // _step: 0 coarse, 1 normal, 2 fine.
        var cm = ed.Gear != null;
        var pos = cm ? new[] { 2f, 0.5f, 0.1f } : new[] { 0.1f, 0.05f, 0.01f };
        var rot = new[] { 15f, 5f, 1f };
        var size = new[] { 0.1f, 0.03f, 0.01f };
        // Offsets are scaled on display and scaled back on input. For example, a gear X of 0.02
        // shows as 2, and typing 3 stores 0.03.
        var showPos = cm ? 100f : 1f;
        var axes = new List<Axis>();
        // Mul makes AxisRow scale by the step instead of adding it. Set keeps size at 0.01 or
        // above, so repeated minus presses or a typed zero or negative value cannot collapse the
        // piece.
        axes.Add(new Axis
        {
            Name = "Розмір",
            Get = f => f.S,
            Set = (f, v) => f.S = Mathf.Max(0.01f, v),
            Step = s => size[s],
            Mul = true
        });
        axes.Add(new Axis
        {
            Name = cm ? "Вбік, см" : "Вбік",
            Get = f => f.X * showPos,
            Set = (f, v) => f.X = v / showPos,
            Step = s => pos[s]
        });
        axes.Add(new Axis
        {
            Name = cm ? "Вгору, см" : "Вгору",
            Get = f => f.Y * showPos,
            Set = (f, v) => f.Y = v / showPos,
            Step = s => pos[s]
        });
        axes.Add(new Axis
        {
            Name = cm ? "Вперед, см" : "Вперед",
            Get = f => f.Z * showPos,
            Set = (f, v) => f.Z = v / showPos,
            Step = s => pos[s]
        });
        // Rotations are in degrees, with no display scaling and no clamp.
        axes.Add(new Axis { Name = "Нахил, °", Get = f => f.RX, Set = (f, v) => f.RX = v, Step = s => rot[s] });
        axes.Add(new Axis { Name = "Поворот, °", Get = f => f.RY, Set = (f, v) => f.RY = v, Step = s => rot[s] });
        axes.Add(new Axis { Name = "Крен, °", Get = f => f.RZ, Set = (f, v) => f.RZ = v, Step = s => rot[s] });
        // Gear gets ten axes and other looks get seven. In the two-column grid that makes five
        // rows or four.
        if (cm)
        {
            axes.Add(new Axis
            {
                Name = "Ширина",
                Get = f => f.SX,
                Set = (f, v) => f.SX = Mathf.Max(0.01f, v),
                Step = s => size[s],
                Mul = true
            });
            axes.Add(new Axis
            {
                Name = "Висота",
                Get = f => f.SY,
                Set = (f, v) => f.SY = Mathf.Max(0.01f, v),
                Step = s => size[s],
                Mul = true
            });
            axes.Add(new Axis
            {
                Name = "Довжина",
                Get = f => f.SZ,
                Set = (f, v) => f.SZ = Mathf.Max(0.01f, v),
                Step = s => size[s],
                Mul = true
            });
        }
        return axes;
    }

    static void FitPanel(Transform parent, bool m, ItemDrop.ItemData item)
    {
        // Builds the admin fitting panel for the selected piece. The panel has a step picker, axis
        // rows and actions.
        var b = Rect("Fitting", parent);
        Box(b, 8f, BookArt.Card, BookArt.CardLine, 1f);
        VBox(b, 5f, TextAnchor.UpperLeft, 10, 10, 8, 8);

        var head = T(b, "АДМІН: ПІДГОНКА", 13f, Caption, F.Body, TextAlignmentOptions.TopLeft);
        head.characterSpacing = 12f;
        var ed = Outfits.Find(_editing);
        // _fitFields is cleared before the early return. Otherwise Change could refresh fields
        // from an earlier build.
        _fitFields.Clear();
        // Fitting applies only to the selected piece while it is worn.
        if (ed == null || Outfits.WornOpen(item, ed.Slot) != ed.Prefab)
        {
            T(b, "Клікни річ у сітці нижче, щоб надіти її, — тут з'являться кнопки підгонки. Речі з Майстерні («Річ для ворона») з'являються, щойно їх збережено.",
                14f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            return;
        }

        // The label is kept so that Change can rewrite it without a rebuild.
        _fitLabel = T(b, FitText(ed, m), 15f, GoldInk, F.Body, TextAlignmentOptions.TopLeft);

        var stepRow = Rect("Steps", b);
        HBox(stepRow, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
        T(stepRow, "Крок", 14f, Brown, F.Body, TextAlignmentOptions.TopLeft)
            .textWrappingMode = TextWrappingModes.NoWrap;
        var names = new[] { "Грубо", "Звичайно", "Точно" };
        for (var i = 0; i < names.Length; i++)
        {
            var k = i;
            // Highlights the current step. A press stores the new index, which every axis button
            // reads at click time.
            SmallButton(stepRow, names[i], _step == i, () => { _step = k; Show(_tab, true); });
        }

        // Axis rows in two columns.
        var axes = AxesFor(ed);
        var half = Rect("Axes", b);
        // The grid uses a fixed two columns of 232×28 cells, filled in axis order.
        var grid = half.gameObject.AddComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(232f, 28f);
        grid.spacing = new Vector2(8f, 3f);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = 2;
        foreach (var a in axes) AxisRow(half, ed, m, a);

        var actsRow = Rect("Acts", b);
        ((HorizontalOrVerticalLayoutGroup)HBox(actsRow, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0)).childForceExpandWidth = true;
        // The fit is shared by both ravens or kept for this one; it can be
        // copied to the other, reset or approved.
        var own = Outfits.Separate(ed, m);
        var side = m ? "Муніна" : "Хугіна";
        var other = m ? "Хугіна" : "Муніна";
        SmallButton(actsRow, own ? "Спільна з " + other : "Окремо для " + side, own,
            () => { Outfits.SetSeparate(ed, m, !own); Show(_tab, true); });
        SmallButton(actsRow, "Так само на " + other, false,
            () => { Outfits.CopyToOther(ed, m); Show(_tab, true); });
        SmallButton(actsRow, "Скинути", false, () => { Outfits.ResetFit(ed, m); Show(_tab, true); });
        SmallButton(actsRow, "Готово", true, () => { Outfits.Approve(ed, m); Show(_tab, true); });

        T(b, (ed.Gear != null ? "Зсув — від місця з Майстерні, у см; права лапа — дзеркально. " : "") + "Число можна вписати + Enter. «Готово» — позначиться «ok» і піде в мод.",
            13f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
    }

    // One slider row: name, minus, the exact value as a field, plus.
    static void AxisRow(Transform grid, Outfits.Entry ed, bool m, Axis a)
    {
        // One row per axis. Minus and plus read the current _step when clicked, and every edit
        // goes through Change.
        var row = Rect("Axis", grid);
        HBox(row, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
        var nm = T(row, a.Name, 14f, Ink, F.Body, TextAlignmentOptions.TopLeft);
        nm.textWrappingMode = TextWrappingModes.NoWrap;
        nm.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        Fixed(SmallButton(row, "−", false, () => Change(ed, m, f =>
        {
            // Multiplicative axes divide by (1 + step), so one minus undoes one plus. For example,
            // size 1.0 with coarse step 0.1 goes plus to 1.1 and back to 1.0. Additive axes
            // subtract: a gear height of 5 cm on the normal step goes to 4.5.
            a.Set(f, a.Mul ? a.Get(f) / (1f + a.Step(_step)) : a.Get(f) - a.Step(_step));
        })).gameObject, 30f, RowPerks);
        // The field opens on the current fit value. A typed value goes straight to Set, so the
        // centimetre scaling applies to it.
        var input = NumberField(row, 66f, Num(a.Get(Outfits.FitFor(ed, m))),
            v => Change(ed, m, f => a.Set(f, v)));
        // Registers the field with its getter so Change can write the new value back into it.
        _fitFields.Add(new KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>>(input, a.Get));
        Fixed(SmallButton(row, "+", false, () => Change(ed, m, f =>
        {
            a.Set(f, a.Mul ? a.Get(f) * (1f + a.Step(_step)) : a.Get(f) + a.Step(_step));
        })).gameObject, 30f, RowPerks);
    }

    // Applies a fit change to the one item that is being edited — the same
    // one that is worn, since that is what drives the raven — pulls every
    // number but the one being typed back in, and leaves it be otherwise.
    static void Change(Outfits.Entry ed, bool m, Action<Outfits.Fit> change)
    {
        // Applies the change through Outfits, then reads the fit back so the display shows what
        // was actually stored, clamps included.
        Outfits.Nudge(ed, change, m);
        var f = Outfits.FitFor(ed, m);
        if (_fitLabel != null) _fitLabel.text = FitText(ed, m);
        foreach (var p in _fitFields)
            if (p.Key != null && !p.Key.isFocused) p.Key.text = Num(p.Value(f));
    }

    static string Num(float v)
    {
        // For example, -0.0003 shows as "0" and 0.12345 as "0.123". The invariant culture always
        // uses a dot as the decimal separator, whatever the locale.
        var r = Mathf.Abs(v) < 0.0005f ? 0f : v; // Tiny values and -0 show as 0
        return r.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
}
