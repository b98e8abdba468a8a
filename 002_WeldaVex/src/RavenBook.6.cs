/*
 * Builds the outfit side of the raven book in Unity UI: one grid cell per outfit entry, the
 * preview view and pose buttons, and an admin fitting panel whose rows nudge a per-raven fit. It
 * also builds the help text for each tab and shows the hover tooltip. A cell click dresses or
 * undresses the raven, sets _editing to the clicked prefab (or clears it) and rebuilds the tab
 * through Show(_tab, true). FitPanel then reads _editing and shows axis rows only while that entry
 * is worn in its slot. Each axis row registers its input field in _fitFields, and Change uses that
 * list to refresh the numbers in place without a rebuild. The tooltip state (_hover, _pointer,
 * _tip) is shared by the HoverOn, HoverMove and HoverOff entry points and by ShowTip and HideTip.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// Draws one outfit cell for the raven picked by munin, with icon or name, markers, count,
        /// tooltip and click action; item is the raven item whose slots are read.
        /// </summary>
        private static void OutfitCell(Transform grid, Outfits.Entry e, ItemDrop.ItemData item, bool munin)
        {
            // The cell counts as worn only when the slot currently holds exactly this entry's
            // prefab, so another item in the same slot leaves it unworn.
            bool worn = Outfits.WornOpen(item, e.Slot) == e.Prefab;
            var cell = Rect("Outfit_" + e.Prefab, grid);
            Box(cell, 6f, worn ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card,
                worn ? C("#a8843a") : new Color(0.227f, 0.141f, 0.078f, 0.35f), 1.5f);

            var icon = Outfits.IconOf(e);
            if (icon != null)
            {
                var img = Img(cell, "Icon", icon, Color.white);
                // The icon is inset 9 units from every edge of the cell and keeps its aspect, so
                // non-square art is not stretched.
                Stretch(img.rectTransform, Vector2.zero, Vector2.one, new Vector2(9f, 9f), new Vector2(-9f, -9f));
                img.preserveAspect = true;
            }
            else
            {
                // Немає малюнка — пишемо назву.
                var name = T(cell, e.Name, 14f, Ink, F.Body, TextAlignmentOptions.Center);
                Stretch(name.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -4f));
                // Auto-sizing lets a long name shrink from 14 down to 9 so it fits the cell
                // instead of overflowing.
                name.enableAutoSizing = true; name.fontSizeMin = 9f; name.fontSizeMax = 14f;
            }

            if (Outfits.IsNew(item, e)) NewDot(cell, 13f, -4f);

            // The "ok" mark appears only in tuning mode and only when this entry's fit is ready
            // for the raven being dressed.
            if (Outfits.Tuning && Outfits.Ready(e, munin))
            {
                var ok = T(cell, "<b>ok</b>", 12f, Good, F.Body, TextAlignmentOptions.TopLeft);
                Stretch(ok.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 2f), new Vector2(-2f, -2f));
            }

            // «×N» у правому нижньому куті клітинки — скільки таких речей у сумці.
            bool thing = e.Gear != null && !Outfits.OwnHat(e) && !Outfits.Tuning;
            // Bag counts apply only to real gear: hats of the raven's own and every entry in
            // tuning mode get zero, so they never show a count or take the bag paths below.
            int have = thing ? Outfits.CountInBag(Player.m_localPlayer, e) : 0;
            // With have 1 and the item not worn, no count is drawn; with have 1 and it worn, "×1"
            // shows; with have 3, "×3" shows either way.
            if (have > 1 || (have == 1 && worn))
            {
                var count = T(cell, "×" + have, 13f, Ink, F.Body, TextAlignmentOptions.BottomRight);
                Stretch(count.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-5f, -2f));
            }

            // The effect text is empty for non-gear, a fixed food-pouch text with a limit of 5 for
            // pouches, and the GearFx description for other gear.
            string gives = e.Gear == null ? null
                : RavenGear.IsPouch(e.Gear.Key) ? Lang.F("Поклади туди їжу — до {0} шматків. Коли ворон зголодніє, поїсть із неї сам.", 5)
                : GearFx.Text(e.Gear.Id);
            // The tooltip text is built in a lambda, but worn, thing and have are captured when
            // the cell is built, so it reflects the state at the last rebuild. The footer says
            // take off when worn, adding the back-to-bag note only for paid gear; otherwise it
            // says put on from the bag or plain put on.
            Tip(cell.gameObject, () => "<b>" + e.Name + "</b>"
                + (e.Gear != null && !string.IsNullOrEmpty(e.Gear.Note) ? "\n" + e.Gear.Note : "")
                + (gives != null ? "\n\n" + gives : "")
                + "\n" + (worn ? Lang.F("надіте · клік — зняти{0}", thing && Outfits.Paid(item, e.Slot) ? Lang.T(" (повернеться в сумку)") : "")
                : (thing && have > 0) ? Lang.T("у сумці · клік — надіти")
                : Lang.T("клік — надіти")));
            // Worn gear is taken off; gear still in the bag (recounted at click time) is dressed
            // with the bag's item; anything else toggles the slot choice, clearing it when worn
            // and setting this prefab when not.
            Clickable(cell.gameObject, () =>
            {
                string err = null;
                if (thing && worn) err = Outfits.TakeOff(Player.m_localPlayer, munin, e.Slot);
                else if (thing && Outfits.CountInBag(Player.m_localPlayer, e) > 0)
                    err = GearDress.Start(Player.m_localPlayer, munin, Outfits.InBag(Player.m_localPlayer, e));
                else Outfits.Choose(munin, e.Slot, worn ? null : e.Prefab);
                // The slot choice is cleared only after a successful take-off, so a failed one
                // leaves the raven dressed as before.
                if (thing && worn && err == null) Outfits.Choose(munin, e.Slot, null);
                if (err != null) Tell(err);
                // The fitting panel follows the click: putting something on makes it the edited
                // entry, and taking it off clears that.
                _editing = worn ? null : e.Prefab;
                // The whole tab is rebuilt so worn highlights, counts and the fitting panel all
                // match the new state.
                Show(_tab, true);
            });
        }

        /// <summary>
        /// Adds two button rows under the preview: camera angles and zoom at y 536, then spin, stop
        /// and pose modes at y 568.
        /// </summary>
        private static void PreviewButtons(RectTransform left)
        {
            var bar = Rect("Views", left);
            At(bar, 0f, 536f, ColumnW, 28f);
            var box = HBox(bar, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            box.childForceExpandWidth = true;
            SmallButton(bar, Lang.T("Спереду"), false, () => OutfitStage.View(180f, 0.15f));
            // The side view uses 90 degrees when dressing Munin and 270 otherwise.
            SmallButton(bar, Lang.T("Збоку"), false, () => OutfitStage.View(_dressMunin ? 90f : 270f, 0.15f));
            SmallButton(bar, Lang.T("Ззаду"), false, () => OutfitStage.View(0f, 0.15f));
            SmallButton(bar, Lang.T("Згори"), false, () => OutfitStage.View(180f, 6f));
            // Zoom steps are reciprocal, so one "−" after one "+" returns to the same zoom (1.25 ×
            // 1/1.25 = 1).
            SmallButton(bar, "−", false, () => OutfitStage.ZoomBy(1f / 1.25f));
            SmallButton(bar, "+", false, () => OutfitStage.ZoomBy(1.25f));

            var t = Rect("Poses", left);
            At(t, 0f, 568f, ColumnW, 28f);
            var mode = HBox(t, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            mode.childForceExpandWidth = true;
            // The Spin and Stop buttons are highlighted from the stage's current flags, and the
            // tab is rebuilt after each press so the highlight follows.
            SmallButton(t, Lang.T("Обертати"), OutfitStage.Spin, () => { OutfitStage.Go(); Show(_tab, true); });
            SmallButton(t, Lang.T("Стоп"),    OutfitStage.Still, () => { OutfitStage.Stop(); Show(_tab, true); });
            for (int m = 0; m < OutfitStage.ModeNames.Length; m++)
            {
                // A local copy is needed because the lambda would otherwise capture the shared
                // loop variable and every button would set the final value of m.
                int k = m;
                // Picking any mode other than 1 also clears the still flag.
                SmallButton(t, OutfitStage.ModeNames[m], OutfitStage.Mode == m,
                    () => { OutfitStage.Mode = k; if (k != 1) OutfitStage.Still = false; Show(_tab, true); });
            }
        }

        /// <summary>
        /// Lists the editable axes for one entry. Gear entries measure position in metres but
        /// display centimetres (factor 100), so X = 0.05 shows as 5 and typing 7 stores 0.07. Each
        /// step array holds the coarse, normal and fine steps chosen by the index k.
        /// </summary>
        private static List<Axis> AxesFor(Outfits.Entry ed)
        {
            bool meters = ed.Gear != null;
            float[] pos  = meters ? new[] { 2f, 0.5f, 0.1f } : new[] { 0.1f, 0.05f, 0.01f };
            float[] rot  = { 15f, 5f, 1f };                              // °
            float[] size = { 0.1f, 0.03f, 0.01f };                       // частки
            float s = meters ? 100f : 1f;                                // см ↔ м
            var axes = new List<Axis>
            {
                new Axis { Name = Lang.T("Розмір"), Get = f => f.S,
                    Set = (f, v) => f.S = Mathf.Max(0.01f, v), Step = k => size[k], Mul = true },
                new Axis { Name = meters ? Lang.T("Вбік, см") : Lang.T("Вбік"),
                    Get = f => f.X * s, Set = (f, v) => f.X = v / s, Step = k => pos[k] },
                new Axis { Name = meters ? Lang.T("Вгору, см") : Lang.T("Вгору"),
                    Get = f => f.Y * s, Set = (f, v) => f.Y = v / s, Step = k => pos[k] },
                new Axis { Name = meters ? Lang.T("Вперед, см") : Lang.T("Вперед"),
                    Get = f => f.Z * s, Set = (f, v) => f.Z = v / s, Step = k => pos[k] },
                new Axis { Name = Lang.T("Нахил, °"), Get = f => f.RX,
                    Set = (f, v) => f.RX = v, Step = k => rot[k] },
                new Axis { Name = Lang.T("Поворот, °"), Get = f => f.RY,
                    Set = (f, v) => f.RY = v, Step = k => rot[k] },
                new Axis { Name = Lang.T("Крен, °"), Get = f => f.RZ,
                    Set = (f, v) => f.RZ = v, Step = k => rot[k] }
            };
            // Only gear entries get separate width, height and length scales, which, like overall
            // size, are multiplicative and clamped to at least 0.01.
            if (meters)
            {
                axes.Add(new Axis { Name = Lang.T("Ширина"), Get = f => f.SX,
                    Set = (f, v) => f.SX = Mathf.Max(0.01f, v), Step = k => size[k], Mul = true });
                axes.Add(new Axis { Name = Lang.T("Висота"), Get = f => f.SY,
                    Set = (f, v) => f.SY = Mathf.Max(0.01f, v), Step = k => size[k], Mul = true });
                axes.Add(new Axis { Name = Lang.T("Довжина"), Get = f => f.SZ,
                    Set = (f, v) => f.SZ = Mathf.Max(0.01f, v), Step = k => size[k], Mul = true });
            }
            return axes;
        }

        /// <summary>
        /// Builds the admin fitting panel for raven m. When nothing is being edited, or the edited
        /// entry is not worn, it shows a hint instead of controls.
        /// </summary>
        private static void FitPanel(Transform parent, bool m, ItemDrop.ItemData item)
        {
            var panel = Rect("Fitting", parent);
            Box(panel, 8f, BookArt.Card, BookArt.CardLine, 1f);
            VBox(panel, 5f, TextAnchor.UpperLeft, 10, 10, 8, 8);

            var title = T(panel, Lang.T("АДМІН: ПІДГОНКА"), 13f, Caption, F.Body);
            title.characterSpacing = 12f;

            var ed = Outfits.Find(_editing);
            // The field list is cleared before the early return, so Change never refreshes fields
            // from a previous build that are no longer shown.
            _fitFields.Clear();
            if (ed == null || Outfits.WornOpen(item, ed.Slot) != ed.Prefab)
            {
                T(panel, Lang.T("Клікни річ у сітці нижче, щоб надіти її, — тут з'являться кнопки підгонки. Речі з Майстерні («Річ для ворона») з'являються, щойно їх збережено."),
                    14f, InkSoft, F.Italic);
                return;
            }

            _fitLabel = T(panel, FitText(ed, m), 15f, GoldInk, F.Body);

            var st = Rect("Steps", panel); HBox(st, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            T(st, Lang.T("Крок"), 14f, Brown, F.Body).textWrappingMode = TextWrappingModes.NoWrap;
            string[] names = { Lang.T("Грубо"), Lang.T("Звичайно"), Lang.T("Точно") };
            for (int i = 0; i < names.Length; i++)
            {
                int k = i;
                // The current step index _step is shared by every axis row; the button for the
                // active step is highlighted.
                SmallButton(st, names[i], _step == i, () => { _step = k; Show(_tab, true); });
            }

            // Осі двома колонками.
            var axes = Rect("Axes", panel);
            // The grid layout lays out the axis rows in two fixed columns of 232 × 28 cells.
            var grid = axes.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(232f, 28f);
            grid.spacing = new Vector2(8f, 3f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 2;
            foreach (var ax in AxesFor(ed)) AxisRow(axes, ed, m, ax);

            var acts = Rect("Acts", panel);
            var actsBox = HBox(acts, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            actsBox.childForceExpandWidth = true;
            // own reports whether this raven has its own fit; the button label offers the opposite
            // state, and a press flips it.
            bool own = Outfits.Separate(ed, m);
            SmallButton(acts, own ? Lang.F("Спільна з {0}", m ? Lang.T("Хугіна") : Lang.T("Муніна"))
                                  : Lang.F("Окремо для {0}", m ? Lang.T("Муніна") : Lang.T("Хугіна")),
                own, () => { Outfits.SetSeparate(ed, m, !own); Show(_tab, true); });
            SmallButton(acts, Lang.F("Так само на {0}", m ? Lang.T("Хугіна") : Lang.T("Муніна")), false,
                () => { Outfits.CopyToOther(ed, m); Show(_tab, true); });
            SmallButton(acts, Lang.T("Скинути"), false, () => { Outfits.ResetFit(ed, m); Show(_tab, true); });
            // "Done" approves the fit for this raven, which is what the "ok" mark on the cell
            // checks in tuning mode.
            SmallButton(acts, Lang.T("Готово"), true, () => { Outfits.Approve(ed,m); Show(_tab, true); });

            T(panel, Lang.F("{0}Число можна вписати + Enter. «Готово» — позначиться «ok» і піде в мод.",
                ed.Gear != null ? Lang.T("Зсув — від місця з Майстерні, у см; права лапа — дзеркально. ") : ""),
                13f, InkSoft, F.Italic);
        }

        /// <summary>
        /// Builds one axis row: a name, a "−" button, an editable number field and a "+" button.
        /// </summary>
        private static void AxisRow(Transform grid, Outfits.Entry ed, bool m, Axis a)
        {
            var row = Rect("Axis", grid);
            HBox(row, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);

            // «−» і «+» з числом поміж них; число можна й вписати.
            var name = T(row, a.Name, 14f, Ink, F.Body); name.textWrappingMode = TextWrappingModes.NoWrap;
            name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // Multiplicative axes divide or multiply by (1 + step), so size 1.0 with step 0.1 goes
            // to 1.1 and back to 1.0; additive axes subtract or add the step.
            Fixed(SmallButton(row, "−", false, () => Change(ed, m, f => a.Set(f,
                a.Mul ? a.Get(f) / (1f + a.Step(_step)) : a.Get(f) - a.Step(_step)))).gameObject, 30f, RowPerks);
            var field = NumberField(row, 66f, Num(a.Get(Outfits.FitFor(ed, m))),
                v => Change(ed, m, f => a.Set(f, v)));
            // Each field is stored with its getter so Change can refill it from the updated fit.
            _fitFields.Add(new KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>>(field, a.Get));
            Fixed(SmallButton(row, "+", false, () => Change(ed, m, f => a.Set(f,
                a.Mul ? a.Get(f) * (1f + a.Step(_step)) : a.Get(f) + a.Step(_step)))).gameObject, 30f, RowPerks);
        }

        /// <summary>
        /// Applies one edit through Outfits.Nudge, then reads the resulting fit back and updates
        /// the title and every field from it.
        /// </summary>
        private static void Change(Outfits.Entry ed, bool m, Action<Outfits.Fit> change)
        {
            Outfits.Nudge(ed, change, m);
            var fit = Outfits.FitFor(ed, m);
            if (_fitLabel != null) _fitLabel.text = FitText(ed, m);
            foreach (var pair in _fitFields)
                if (pair.Key != null && !pair.Key.isFocused) pair.Key.text = Num(pair.Value(fit));
        }

        /// <summary>
        /// Formats with up to three decimals in the invariant culture: 0.12345 gives "0.123", and
        /// -0.0003 is snapped to 0 so it prints "0" and never "-0".
        /// </summary>
        private static string Num(float v) { var z = Mathf.Abs(v) < 0.0005f ? 0f : v; return z.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Creates a decimal-only TMP input field with a masked text area; set receives the parsed
        /// value when editing ends.
        /// </summary>
        private static TMP_InputField NumberField(Transform parent, float width, string value, Action<float> set)
        {
            var field = Rect("Field", parent);
            Box(field, 4f, new Color(1f, 0.97f, 0.89f, 0.6f), BookArt.CardLine, 1f);
            Fixed(field.gameObject, width, RowPerks);
            var area = Rect("Area", field);
            Stretch(area, Vector2.zero, Vector2.one, new Vector2(5f, 2f), new Vector2(-5f, -2f));
            area.gameObject.AddComponent<RectMask2D>();
            var t = T(area, value, 14f, Ink, F.Body, TextAlignmentOptions.Center);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            Stretch(t.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            var input = field.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = area; input.textComponent = t;
            input.targetGraphic = field.GetComponent<Image>();
            input.contentType = TMP_InputField.ContentType.DecimalNumber;
            input.customCaretColor = true; input.caretColor = Ink;
            input.selectionColor = new Color(0.66f, 0.52f, 0.23f, 0.35f);
            // Navigation is set to None so this field takes no part in automatic navigation
            // between selectables.
            var nav = input.navigation; nav.mode = Navigation.Mode.None; input.navigation = nav;
            input.text = value;
            input.onEndEdit.AddListener(s =>
            {
                // A comma is accepted as the decimal separator, so "1,5" parses as 1.5; text that
                // fails to parse does not call set.
                if (float.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) set(v);
            });
            return input;
        }

        private static string FitText(Outfits.Entry ed, bool m)
        {
            // Returns the title line with the entry name, the raven's name and the status Outfits
            // reports for it.
            return Lang.F("Підгонка «{0}» на {1} ({2})", ed.Name, m ? Lang.T("Муніні") : Lang.T("Хугіні"), Outfits.Status(ed, m));
        }

        /// <summary>
        /// Each tick feeds the preview stage the outfit code and wear code of one worn raven,
        /// chosen by _dressMunin; without a local player it does nothing.
        /// </summary>
        private static void TickOutfit()
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            RavenItem.Worn(me, out var munin, out var hugin);
            OutfitStage.Tick(Outfits.Code(_dressMunin ? hugin : munin), RavenWear.Code(_dressMunin ? hugin : munin));
        }

        static string HelpFor(int tab)
        {
            // The heading shows the tab's name in the header font, size 26 and gold, followed by a
            // blank line.
            var head = "<font=\"" + HeadName() + "\"><size=26><color=#E6C77C>" + TabNames[tab]
                + "</color></size></font>\n\n";
            switch (tab)
            {
                case 0: return Lang.F("{0}Ліва сторінка — Мунін, ворон пам'яті, бойовий: сидить на лівому плечі. Права — Хугін, ворон думки, мандрівний: на правому. Обох продає Хальдор; правий клік на вороні в сумці садить його на плече чи знімає.\n\n<b>Довіра, Сила, Ситість.</b> Сила витрачається на дари: Хугін заряджається в мирі, Мунін — у бою. Ситість нижче {1} — ворон не слухає наказів. Наведи на золоті слова, щоб побачити все.\n\n<b>Благо й тягар</b> кожен ворон отримує випадково при покупці; Камінь долі в Хальдора перекидає їх. <b>Норов</b> — його характер, хист і примха.\n\n<b>Що далі</b> — найважливіша справа для ворона саме зараз: годування, ритуал чи наступна ціль. Печатка праворуч її робить.",
                    head, RavenAbilities.R(15f));
                case 1: return Lang.F("{0}Дари викликаються з кола дарів (<color={1}>{2}</color>), з G → Ворони або своїми клавішами. Кожен коштує сили й має перезарядку; наведи на дар — побачиш усе про нього.\n\n<b>Клавіші</b> — за бажанням. Клікни поле на картці дару й натисни клавішу (можна з Shift, Ctrl чи Alt); Esc — скасувати, Backspace — прибрати. Або ПКМ по дару в колі. Клавіші воронів <b>нічого не забирають</b> у гри й інших модів: якщо клавіша вже зайнята, спрацює і те, і дар. <color=#FF6B6B>!</color> показує, хто ще на ній.\n\nТочка на картці: <color=#5a9a4a>●</color> готовий · <color=#d8a83a>●</color> чекає · <color=#b8322a>●</color> бракує сили. <b>Пасивні</b> дари діють самі. Закриті відкриваються з довірою.",
                    head, GoldHex, RavenKeys.Label(RavenKeys.Get("gifts")));
                // Tab 4 joins the nest help and the rune help; every tab without its own case
                // falls to default, the equipment text, whose placeholders are filled with 3, 5
                // and 5.
                case 4: return NestHelp(head) + "\n\n" + RunesHelp("");
                case 2: return Lang.F("{0}<b>Довіра.</b> Ворон звикає до того, з ким мандрує. Довіра росте, коли годуєш його, голодного (улюблена їжа — удвічі), і коли ви разом живете — і в мирі, і в бою. Коли шкала повна, вона замерзає й чекає ритуалу: принеси трофеї наступного боса до Жертовних каменів, де висить трофей цього боса. Ворон з'їсть їх, полетить до Одіна й повернеться на новому рівні: більше сили, сильніші дари, нове вбрання.\nДовіра тане, коли ти гинеш, знімаєш ворона з плеча чи він голодує (ситість 0). На 1–2 рівнях ворон ще дичиться й іноді відлітає на кілька хвилин.\n\n<b>Вишкіл</b> — сила удару ворона («Удар в очі», «Кігті»). Кожен виліт, що когось вразив, додає досвіду. Сила не залежить від твоєї зброї: вона росте з вишколом, довірою та за кожного боса, якого ти переміг із ним на плечі.\n\n<b>Повернення.</b> Загиблого чи зниклого ворона можна повернути обрядом біля каменів (на сторінці ворона), не частіше ніж раз на {1} днів.",
                    head, Backup.RestoreDays);
                default: return Lang.F("{0}Спорядження відкривається на {1}-му рівні довіри. У ворона чотири місця: голова, шия, спина, лапи.\n\n<b>Голова.</b> Шапки й шоломи відкриваються з рівнями, а інші ворон приносить від Одіна після ритуалу — по одній, і в кожного ворона свої.\n\n<b>Шия, спина, лапи.</b> Тут речі для ворона, які лежать у твоїй сумці. Клік надіває річ (вона переходить із сумки на ворона), клік по круглому слоту — знімає назад у сумку. Речі з воронячого столу дають ворону свою силу; речі з просунутого столу він дасть надіти лише з {2}-го рівня довіри.\n\n<b>Торба</b> (на спині). Кнопка «Торба» відкриває її поруч із сумкою: поклади їжу для цього ворона, до {3} шматків. Коли він зголодніє, поїсть із неї сам.\n\nВорона у вікні можна крутити мишею. Точка — річ, якої ти ще не бачив.",
                    head, 3, 5, 5);
            }
        }

        /// <summary>
        /// Pointer entry takes over the tooltip at once, even while another element's tooltip is
        /// showing.
        /// </summary>
        internal static void HoverOn(RavenBookHover h, Vector2 screen) { _hover = h; _pointer = screen; ShowTip(); }
        /// <summary>
        /// Moves from an element that is not the current hover are ignored, so stale events cannot
        /// move the tooltip.
        /// </summary>
        internal static void HoverMove(RavenBookHover h, Vector2 screen) { if (_hover == h) _pointer = screen; }
        /// <summary>
        /// A leave event counts only for the current hover; the search for an enclosing hover
        /// starts at the parent so it cannot find h itself.
        /// </summary>
        internal static void HoverOff(RavenBookHover h)
        {
            if (_hover != h) return;
            // Зійшли з вкладеної підказки — показуємо підказку батька, якщо вона є.
            var outer = h != null && h.isActiveAndEnabled && h.transform.parent != null
                ? h.transform.parent.GetComponentInParent<RavenBookHover>() : null;
            if (outer != null && outer.isActiveAndEnabled)
            {
                _hover = outer;
                ShowTip();
                return;
            }
            HideTip();
        }

        /// <summary>
        /// Fills, sizes and shows the tooltip for _hover. Text or icon providers that throw are
        /// treated as empty, and empty text hides the tooltip.
        /// </summary>
        private static void ShowTip()
        {
            if (_tip == null || _hover == null || _hover.Text == null) { HideTip(); return; }
            string text;
            try { text = _hover.Text(); } catch { text = null; }
            if (string.IsNullOrEmpty(text)) { HideTip(); return; }

            _tipText.text = text;
            List<RavenBookHover.Icon> list = null;
            try { if (_hover.Icons != null) list = _hover.Icons(); } catch { list = null; }
            int n = list == null ? 0 : list.Count;
            int cols = Mathf.Min(TipIconCols, n);
            // Rows are rounded up: with 5 icons and a column limit of 4, rows = (5 + 3) / 4 = 2.
            int rows = cols > 0 ? (n + cols - 1) / cols : 0;

            var pv = _tipText.GetPreferredValues(text, 420f, 0f);
            // The width is the text's preferred width capped at 420, widened if the icon grid is
            // wider, plus 28 for padding; the height is then measured again at that width.
            float width = Mathf.Max(Mathf.Min(420f, pv.x), cols * TipIconCell) + 28f;
            var want = _tipText.GetPreferredValues(text, width - 28f, 0f);
            float icons = rows > 0 ? rows * TipIconCell + 8f : 0f;
            _tip.sizeDelta = new Vector2(width, want.y + 24f + icons);
            // The text's bottom edge is raised by the icon block's height, leaving room for the
            // icons beneath the text.
            _tipText.rectTransform.offsetMin = new Vector2(14f, 12f + icons);

            TipIcons(list, cols);

            // Making the tooltip the last sibling draws it above the rest of the book.
            _tip.gameObject.SetActive(true); _tip.SetAsLastSibling();
            // The renew time uses unscaled time, so it still advances while game time is slowed or
            // paused.
            _tipRenew = Time.unscaledTime + 1f;
            MoveTip();
        }

        private static void HideTip()
        {
            // Clearing _hover also makes later HoverMove and HoverOff calls from the old element
            // do nothing.
            _hover = null;
            if (_tip != null) _tip.gameObject.SetActive(false);
        }
    }
}
