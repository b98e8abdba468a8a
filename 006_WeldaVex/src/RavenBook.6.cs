/*
 * Builds parts of the raven book's interface: the back-pouch row, the outfit grid cells, the
 * preview camera and pose buttons, the admin fitting panel with its numeric axes, the help text
 * for each tab, and the hover tracking that drives tooltips. Most click handlers change state in
 * Outfits, OutfitStage or the static fields _editing and _step, then call Show(_tab, true) for the
 * current tab. The fitting panel keeps its label in _fitLabel and its input fields with their
 * getters in _fitFields. Change uses both to refresh the panel in place after a nudge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UI = UnityEngine.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// Lays out one horizontal row: a framed 44×44 icon, a text column, and a dark button that
        /// opens the pouch for the raven chosen by m.
        /// </summary>
        static void PouchRow(Transform col, bool m, ItemDrop.ItemData item, Outfits.Entry pouch)
        {
            RectTransform row = Rect("Pouch", col);
            HBox(row, 12, TextAnchor.MiddleLeft, 10, 10, 8, 8);
            Torn(row, BookArt.Card, BookArt.CardLine, 1f);

            RectTransform icon = Rect("Icon", row);
            Fixed(icon.gameObject, 44, 44);
            Box(icon, 6, new Color(0, 0, 0, 0), C("#a8843a"), 1.5f);
            // If IconOf returns null, the gold frame is still drawn but stays empty.
            Sprite pic = Outfits.IconOf(pouch);
            if (pic != null)
            {
                UI.Image img = Img(icon, "Pic", pic, Color.white);
                img.preserveAspect = true;
                Stretch(img.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(5, 5), new Vector2(-5, -5));
            }

            RectTransform words = Rect("Words", row);
            VBox(words, 0, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            // The text column takes all leftover width, which pushes the button to the row's right
            // edge.
            words.gameObject.AddComponent<UI.LayoutElement>().flexibleWidth = 1f;
            T(words, Lang.T("Торба на спині"), 18, Ink, F.Head, TextAlignmentOptions.TopLeft);
            // An empty Describe result picks the "empty" label; any other result is inserted into
            // the "now {0}" text. The capacity of 5 is a literal here, and the same literal
            // appears in the tooltip, the outfit tip and the help text.
            string holds = RavenPouch.Describe(item);
            T(words, Lang.F("1 клітинка · до {0} шматків їжі · {1}", 5, holds.Length > 0 ? Lang.F("зараз {0}", holds) : Lang.T("порожня")),
              14, Brown, F.Body, TextAlignmentOptions.TopLeft);

            RectTransform open = DarkButton(row, Lang.T("Торба"),
                () => { string p = RavenPouch.Open(Player.m_localPlayer, m); if (p != null) Tell(p); });
            Tip(open.gameObject, () => Lang.F("Відкрити торбу поруч із сумкою: поклади їжу (до {0} шматків). Голодний ворон поїсть із неї сам.", new object[] { 5 }));
        }

        // --- вкладка «Одяг» ---

        static string OpensTip()
        {
            return Lang.T("<b>Що відкриється</b>"
                + "\n\nЩо ще він згодиться вдягти — загадка. Довіра й Одін відкривають нове:"
                + " у кожного ворона свій набір.");
        }

        // Одна комірка «Вбрання» для обраного.
        static void OutfitCell(Transform grid, Outfits.Entry e, ItemDrop.ItemData item, bool munin)
        {
            // True only when the prefab worn in this entry's slot is this entry's prefab. This
            // flag sets the cell colours, the count badge rule, the tooltip's last line and which
            // branch the click takes.
            bool worn = (Outfits.WornOpen(item, e.Slot) == e.Prefab);

            RectTransform cell = Rect("Outfit_" + e.Prefab, grid);
            // Worn cells get a translucent gold fill with a solid gold border; the others get the
            // plain card fill with a faint brown border.
            Torn(cell,
                worn ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card,
                worn ? C("#a8843a") : new Color(0.227f, 0.141f, 0.078f, 0.35f),
                1.5f);

            Sprite sprite = Outfits.IconOf(e);
            if (sprite != null)
            {
                UI.Image img = Img(cell, "Icon", sprite, Color.white);
                Stretch(img.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(9, 9), new Vector2(-9, -9));
                img.preserveAspect = true;
            }
            else
            {
                // With no icon, the entry name fills the cell instead, and auto-sizing shrinks it
                // from 14 down to 9 points.
                TMP_Text t = T(cell, e.Name, 14, Ink, F.Body, TextAlignmentOptions.Center);
                Stretch(t.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(4, 4), new Vector2(-4, -4));
                t.enableAutoSizing = true;   // довгі назви речей — щоб не вилазили за комірку:
                t.fontSizeMin = 9;
                t.fontSizeMax = 14;
            }

            if (Outfits.IsNew(item, e)) NewDot(cell, 13, -4);

            // The "ok" marker appears only in tuning mode, and only for entries that Ready accepts
            // for this raven.
            if (Outfits.Tuning && Outfits.Ready(e, munin))
            {
                TMP_Text ok = T(cell, "<b>ok</b>", 12, Good, F.Body, TextAlignmentOptions.TopLeft);
                Stretch(ok.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(4, 2), new Vector2(-2, -2));
            }

            // "thing" marks a real inventory item: it has Gear, is not an own hat, and tuning is
            // off. In tuning mode every entry takes the Choose path, and the bag count stays 0.
            bool thing = e.Gear != null && !Outfits.OwnHat(e) && !Outfits.Tuning;
            int have = thing ? Outfits.CountInBag(Player.m_localPlayer, e) : 0;
            // Example: with have = 1 and the item not worn, no badge is drawn; with have = 1 and
            // the item worn, "×1" is shown; with have = 3, "×3" is shown either way.
            if (have > 1 || (have == 1 && worn))
            {
                TMP_Text kol = T(cell, "×" + have, 13, Ink, F.Body, TextAlignmentOptions.BottomRight);
                Stretch(kol.rectTransform, Vector2.zero, Vector2.one, new Vector2(2, 2), new Vector2(-5, -2));
            }

            // Entries without Gear get no effect line. Pouch gear gets the feeding text; all other
            // gear gets its GearFx description.
            string gives = e.Gear == null ? null
                : RavenGear.IsPouch(e.Gear.Key) ? Lang.F("Поклади туди їжу — до {0} шматків. Коли ворон зголодніє, поїсть із неї сам.", 5)
                : GearFx.Text(e.Gear.Id);

            // The tooltip string is rebuilt by the lambda on every hover, from values captured
            // when the cell was built. The "(returns to bag)" hint appears only for paid things.
            Tip(cell.gameObject, () =>
                "<b>" + e.Name + "</b>"
                + (e.Gear != null && !string.IsNullOrEmpty(e.Gear.Note)
                    ? "\n" + e.Gear.Note : "")
                + (gives != null ? "\n\n" + gives : "")
                + "\n" + (worn
                    ? Lang.F("надіте · клік — зняти{0}",
                        thing && Outfits.Paid(item, e.Slot) ? Lang.T(" (повернеться в сумку)") : "")
                    : thing && have > 0 ? Lang.T("у сумці · клік — надіти")
                    : Lang.T("клік — надіти")));

            // The bag is counted again at click time rather than reusing have. A worn thing is
            // taken off; a thing in the bag starts dressing with the bag item; anything else
            // toggles the choice, where a worn entry is cleared with null.
            Clickable(cell.gameObject, () =>
            {
                string fail = null;
                if (thing && worn)
                    fail = Outfits.TakeOff(Player.m_localPlayer, munin, e.Slot);
                else if (thing && Outfits.CountInBag(Player.m_localPlayer, e) > 0)
                    fail = GearDress.Start(Player.m_localPlayer, munin, Outfits.InBag(Player.m_localPlayer, e));
                else
                    Outfits.Choose(munin, e.Slot, worn ? null : e.Prefab);
                // After a take-off that succeeded, the slot's choice is also cleared. A failed
                // take-off leaves the choice untouched.
                if (thing && worn && fail == null) Outfits.Choose(munin, e.Slot, null);
                if (fail != null) { Tell(fail); }
                // worn still holds its value from before the click, so putting an item on selects
                // it for the fitting panel and taking it off clears the selection.
                _editing = worn ? null : e.Prefab;
                Show(_tab, true);
            });
        }

        // --- вбрання: превʼю на ворона й підгонка ---

        static void PreviewButtons(RectTransform left)
        {
            RectTransform views = Rect("Views", left);
            At(views, 0, 536, ColumnW, 28);
            UI.HorizontalLayoutGroup vl = HBox(views, 4, TextAnchor.MiddleLeft);
            vl.childForceExpandWidth = true;
            SmallButton(views, Lang.T("Спереду"), false, () => OutfitStage.View(180f, 0.15f));
            // The side view uses 90 for the Munin preview and 270 otherwise.
            SmallButton(views, Lang.T("Збоку"), false, () => OutfitStage.View(_dressMunin ? 90f : 270f, 0.15f));
            SmallButton(views, Lang.T("Ззаду"), false, () => OutfitStage.View(0f, 0.15f));
            SmallButton(views, Lang.T("Згори"), false, () => OutfitStage.View(180f, 6f));
            // The factors 0.8 and 1.25 multiply to 1, so one "−" exactly undoes one "+".
            SmallButton(views, "−", false, () => OutfitStage.ZoomBy(0.8f));
            SmallButton(views, "+", false, () => OutfitStage.ZoomBy(1.25f));

            RectTransform poses = Rect("Poses", left);
            At(poses, 0, 568, ColumnW, 28);
            UI.HorizontalLayoutGroup pl = HBox(poses, 4, TextAnchor.MiddleLeft);
            pl.childForceExpandWidth = true;
            // SmallButton's third argument marks the button as active, here from the Spin and
            // Still flags.
            SmallButton(poses, Lang.T("Обертати"), OutfitStage.Spin, () => { OutfitStage.Go(); Show(_tab, true); });
            SmallButton(poses, Lang.T("Стоп"), OutfitStage.Still, () => { OutfitStage.Stop(); Show(_tab, true); });
            for (int i = 0; i < OutfitStage.ModeNames.Length; i++)
            {
                // Copying i into k gives each lambda its own index; capturing i would leave every
                // button holding the final loop value.
                int k = i;
                SmallButton(poses, OutfitStage.ModeNames[i], OutfitStage.Mode == i, () =>
                {
                    OutfitStage.Mode = k;
                    // Choosing any mode other than index 1 also clears Still.
                    if (k != 1) OutfitStage.Still = false;
                    Show(_tab, true);
                });
            }
        }

        // Осі підгонки; для речей із Майстерні зсув — у сантиметрах і є ще три розміри.
        static List<Axis> AxesFor(Outfits.Entry ed)
        {
            bool gear = ed.Gear != null;
            float[] pos = gear ? new[] { 2f, 0.5f, 0.1f } : new[] { 0.1f, 0.05f, 0.01f };
            float[] rot = { 15f, 5f, 1f };
            float[] size = { 0.1f, 0.03f, 0.01f };
            float u = gear ? 100f : 1f;

            // The size axes are multiplicative, and Set clamps them at 0.01 so a fit can never
            // reach zero or a negative scale.
            List<Axis> axes = new List<Axis>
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
                    Set = (f, v) => f.RZ = v, Step = s => rot[s] },
            };

            // Gear gets three extra per-axis scale axes, giving 10 axes in total; other entries
            // have 7.
            if (gear)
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

        /// <summary>
        /// Controls are built only when _editing names an entry that is currently worn in its slot;
        /// otherwise a hint is shown.
        /// </summary>
        static void FitPanel(Transform parent, bool m, ItemDrop.ItemData item)
        {
            RectTransform p = Rect("Fitting", parent);
            Torn(p, BookArt.Card, BookArt.CardLine, 1f);
            VBox(p, 5, TextAnchor.UpperLeft, 10, 10, 8, 8);

            TMP_Text h = T(p, Lang.T("АДМІН: ПІДГОНКА"), 13, Caption, F.Body, TextAlignmentOptions.TopLeft);
            h.characterSpacing = 12;
            Outfits.Entry ed = Outfits.Find(_editing);
            // The list is cleared before the early return, so Change never writes into fields from
            // an earlier build.
            _fitFields.Clear();
            if (ed == null || Outfits.WornOpen(item, ed.Slot) != ed.Prefab)
            {
                T(p, Lang.T("Клікни річ у сітці нижче, щоб надіти її, — тут з'являться кнопки підгонки. Речі з Майстерні («Річ для ворона») з'являються, щойно їх збережено."),
                  14, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                return;
            }

            // The label is kept in _fitLabel so that Change can rewrite its text without a
            // rebuild.
            _fitLabel = T(p, FitText(ed, m), 15, GoldInk, F.Body, TextAlignmentOptions.TopLeft);

            RectTransform steps = Rect("Steps", p);
            HBox(steps, 4, TextAnchor.MiddleLeft);
            T(steps, Lang.T("Крок"), 14, Brown, F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            string[] stepNames = { Lang.T("Грубо"), Lang.T("Звичайно"), Lang.T("Точно") };
            for (int s = 0; s < stepNames.Length; s++)
            {
                int k = s;
                // _step is read by the AxisRow lambdas when they are clicked, so a new step takes
                // effect at once.
                SmallButton(steps, stepNames[s], _step == s, () => { _step = k; Show(_tab, true); });
            }

            RectTransform rows = Rect("Axes", p);
            // The axis rows flow into two columns of 232×28 cells.
            UI.GridLayoutGroup grid = rows.gameObject.AddComponent<UI.GridLayoutGroup>();
            grid.cellSize = new Vector2(232, 28);
            grid.spacing = new Vector2(8, 3);
            grid.constraint = UI.GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 2;

            foreach (Axis a in AxesFor(ed))
                AxisRow(rows, ed, m, a);

            RectTransform acts = Rect("Acts", p);
            UI.HorizontalLayoutGroup hl = HBox(acts, 4, TextAnchor.MiddleLeft);
            hl.childForceExpandWidth = true;

            // When the fit is already separate, the button offers to share it with the other
            // raven; otherwise it offers a separate fit. It toggles by passing !own.
            bool own = Outfits.Separate(ed, m);
            string mine = m ? Lang.T("Муніна") : Lang.T("Хугіна"), theirs = m ? Lang.T("Хугіна") : Lang.T("Муніна");
            SmallButton(acts, own ? Lang.F("Спільна з {0}", theirs) : Lang.F("Окремо для {0}", mine), own,
                () => { Outfits.SetSeparate(ed, m, !own); Show(_tab, true); });
            SmallButton(acts, Lang.F("Так само на {0}", theirs), false,
                () => { Outfits.CopyToOther(ed, m); Show(_tab, true); });
            SmallButton(acts, Lang.T("Скинути"), false,
                () => { Outfits.ResetFit(ed, m); Show(_tab, true); });
            SmallButton(acts, Lang.T("Готово"), true,
                () => { Outfits.Approve(ed, m); Show(_tab, true); });

            T(p, Lang.F("{0}Число можна вписати + Enter. «Готово» — позначиться «ok» і піде в мод.",
                ed.Gear != null ? Lang.T("Зсув — від місця з Майстерні, у см; права лапа — дзеркально. ") : ""), 13, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
        }

        /// <summary>
        /// Builds one axis row: a name that takes the spare width, a "−" button, a number field and
        /// a "+" button, all reading the Axis delegates.
        /// </summary>
        static void AxisRow(Transform grid, Outfits.Entry ed, bool m, Axis a)
        {
            RectTransform r = Rect("Axis", grid);
            HBox(r, 4, TextAnchor.MiddleLeft);

            TMP_Text t = T(r, a.Name, 14, Ink, F.Body, TextAlignmentOptions.TopLeft);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.gameObject.AddComponent<UI.LayoutElement>().flexibleWidth = 1f;

            // A multiplicative axis divides by (1 + step), and a "+" multiplies by it. Example:
            // size 1.0 with the coarse step 0.1 becomes 1.1 after "+", and 1.1 / 1.1 gives back
            // 1.0. Additive axes subtract or add the step.
            Fixed(SmallButton(r, "−", false, () => Change(ed, m, f =>
                a.Set(f, a.Mul ? a.Get(f) / (1 + a.Step(_step)) : a.Get(f) - a.Step(_step)))).gameObject, 30, 26);
            TMP_InputField field = NumberField(r, 66, Num(a.Get(Outfits.FitFor(ed, m))), v =>
                Change(ed, m, f => a.Set(f, v)));
            // The field is registered with its getter so Change can refresh it after any axis
            // moves.
            _fitFields.Add(new KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>>(field, a.Get));
            Fixed(SmallButton(r, "+", false, () => Change(ed, m, f =>
                a.Set(f, a.Mul ? a.Get(f) * (1 + a.Step(_step)) : a.Get(f) + a.Step(_step)))).gameObject, 30, 26);
        }

        /// <summary>
        /// Applies the change through Nudge, then reads the fit back and refreshes the label and
        /// every field. A field that has focus is skipped, so text being typed is not overwritten.
        /// </summary>
        static void Change(Outfits.Entry ed, bool m, Action<Outfits.Fit> change)
        {
            Outfits.Nudge(ed, change, m);
            Outfits.Fit f = Outfits.FitFor(ed, m);
            if (_fitLabel != null) _fitLabel.text = FitText(ed, m);
            foreach (KeyValuePair<TMP_InputField, Func<Outfits.Fit, float>> field in _fitFields)
                if (field.Key != null && !field.Key.isFocused) field.Key.text = Num(field.Value(f));
        }

        static string Num(float v)
        {
            // Magnitudes below 0.0005 print as "0", which avoids "-0". Output uses at most three
            // decimals with a dot: 1.23456 becomes "1.235".
            return (Mathf.Abs(v) < 0.0005f ? 0 : v).ToString("0.###", CultureInfo.InvariantCulture);
        }

        static TMP_InputField NumberField(Transform parent, float width, string value,
            Action<float> set)
        {
            // Builds a framed fixed-size box with a masked text area and wires a TMP_InputField to
            // it for decimal entry.
            RectTransform box = Rect("Field", parent);
            Torn(box, new Color(1f, 0.97f, 0.89f, 0.6f), BookArt.CardLine, 1f);
            Fixed(box.gameObject, width, 26);

            RectTransform area = Rect("Area", box);
            Stretch(area, Vector2.zero, Vector2.one, new Vector2(5, 2), new Vector2(-5, -2));
            area.gameObject.AddComponent<UI.RectMask2D>(); // щоб текст, довший за поле, не лазив у сусіда
            TMP_Text txt = T(area, value, 14, Ink, F.Body, TextAlignmentOptions.Center);
            txt.textWrappingMode = TextWrappingModes.NoWrap;
            Stretch(txt.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            TMP_InputField f = box.gameObject.AddComponent<TMP_InputField>();
            f.textViewport = area;
            f.textComponent = txt;
            // The box's own Image acts as the field's target graphic.
            f.targetGraphic = box.GetComponent<UI.Image>();
            f.contentType = TMP_InputField.ContentType.DecimalNumber;
            f.customCaretColor = true;
            f.caretColor = Ink;
            f.selectionColor = new Color(0.66f, 0.52f, 0.23f, 0.35f);
            UI.Navigation nav = f.navigation; // стрілки — своїм рядкам, а не в поле:
            nav.mode = UI.Navigation.Mode.None;
            f.navigation = nav;

            f.text = value;
            f.onEndEdit.AddListener(s => // onValueChanged спрацьовував би на кожну букву
            {
                float v;
                // A null string becomes empty, and commas are turned into dots, so "1,5" parses as
                // 1.5. Text that fails to parse never calls set.
                if (float.TryParse((s ?? "").Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    set(v);
            });
            return f;
        }

        static string FitText(Outfits.Entry ed, bool m)
        {
            return Lang.F("Підгонка «{0}» на {1} ({2})", ed.Name,
                m ? Lang.T("Муніні") : Lang.T("Хугіні"), Outfits.Status(ed, m));
        }

        /// <summary>
        /// Each frame feeds the preview stage the outfit and wear codes of the raven being dressed.
        /// It does nothing while there is no local player.
        /// </summary>
        static void TickOutfit()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            ItemDrop.ItemData mine, his;
            RavenItem.Worn(me, out mine, out his);
            OutfitStage.Tick(Outfits.Code(_dressMunin ? his : mine),
                             RavenWear.Code(_dressMunin ? his : mine));
        }

        // --- довідка: про що книга узагалі ---

        static string HelpFor(int tab)
        {
            // Every help text opens with the tab name in the heading font, gold and at size 26.
            string h = "<font=\"" + HeadName() + "\"><size=26><color=#E6C77C>" + TabNames[tab] + "</color></size></font>\n\n";
            // Tabs 0, 1, 2 and 4 have their own text; every other index, including 3, falls to the
            // outfit help.
            switch (tab)
            {
                case 0: return Lang.F("{0}Ліва сторінка — Мунін, ворон пам'яті, бойовий: сидить на лівому плечі. Права — Хугін, ворон думки, мандрівний: на правому. Обох продає Хальдор; правий клік на вороні в сумці садить його на плече чи знімає.\n\n<b>Довіра, Сила, Ситість.</b> Сила витрачається на дари: Хугін заряджається в мирі, Мунін — у бою. Ситість нижче {1} — ворон не слухає наказів. Наведи на золоті слова, щоб побачити все.\n\n<b>Благо й тягар</b> кожен ворон отримує випадково при покупці; Камінь долі в Хальдора перекидає їх. <b>Норов</b> — його характер, хист і примха.\n\n<b>Що далі</b> — найважливіша справа для ворона саме зараз: годування, ритуал чи наступна ціль. Печатка праворуч її робить.", h, RavenAbilities.R(15f));
                case 1: return Lang.F("{0}Дари викликаються з кола дарів (<color={1}>{2}</color>), з G → Ворони або своїми клавішами. Кожен коштує сили й має перезарядку; наведи на дар — побачиш усе про нього.\n\n<b>Клавіші</b> — за бажанням. Клікни поле на картці дару й натисни клавішу (можна з Shift, Ctrl чи Alt); Esc — скасувати, Backspace — прибрати. Або ПКМ по дару в колі. Клавіші воронів <b>нічого не забирають</b> у гри й інших модів: якщо клавіша вже зайнята, спрацює і те, і дар. <color=#FF6B6B>!</color> показує, хто ще на ній.\n\nТочка на картці: <color=#5a9a4a>●</color> готовий · <color=#d8a83a>●</color> чекає · <color=#b8322a>●</color> бракує сили. <b>Пасивні</b> дари діють самі. Закриті відкриваються з довірою.", h, GoldHex, RavenKeys.Label(RavenKeys.Get("gifts")));
                case 4: return NestHelp(h) + "\n\n" + RunesHelp("");
                case 2: return Lang.F("{0}<b>Довіра.</b> Ворон звикає до того, з ким мандрує. Довіра росте, коли годуєш його, голодного (улюблена їжа — удвічі), і коли ви разом живете — і в мирі, і в бою. Коли шкала повна, вона замерзає й чекає ритуалу: принеси трофеї наступного боса до Жертовних каменів, де висить трофей цього боса. Ворон з'їсть їх, полетить до Одіна й повернеться на новому рівні: більше сили, сильніші дари, нове вбрання.\nДовіра тане, коли ти гинеш, знімаєш ворона з плеча чи він голодує (ситість 0). На 1–2 рівнях ворон ще дичиться й іноді відлітає на кілька хвилин.\n\n<b>Вишкіл</b> — сила удару ворона («Удар в очі», «Кігті»). Кожен виліт, що когось вразив, додає досвіду. Сила не залежить від твоєї зброї: вона росте з вишколом, довірою та за кожного боса, якого ти переміг із ним на плечі.\n\n<b>Повернення.</b> Загиблого чи зниклого ворона можна повернути обрядом біля каменів (на сторінці ворона), не частіше ніж раз на {1} днів.", h, Backup.RestoreDays);
                default:
            return Lang.F("{0}Спорядження відкривається на {1}-му рівні довіри. У ворона чотири місця: голова, шия, спина, лапи.\n\n<b>Голова.</b> Шапки й шоломи відкриваються з рівнями, а інші ворон приносить від Одіна після ритуалу — по одній, і в кожного ворона свої.\n\n<b>Шия, спина, лапи.</b> Тут речі для ворона, які лежать у твоїй сумці. Клік надіває річ (вона переходить із сумки на ворона), клік по круглому слоту — знімає назад у сумку. Речі з воронячого столу дають ворону свою силу; речі з просунутого столу він дасть надіти лише з {2}-го рівня довіри.\n\n<b>Торба</b> (на спині). Кнопка «Торба» відкриває її поруч із сумкою: поклади їжу для цього ворона, до {3} шматків. Коли він зголодніє, поїсть із неї сам.\n\nВорона у вікні можна крутити мишею. Точка — річ, якої ти ще не бачив.", h, 3, 5, 5);
            }
        }

        /// <summary>
        /// Hovering makes h the current target, records the pointer and shows its tip at once.
        /// </summary>
        internal static void HoverOn(RavenBookHover h, Vector2 screen)
        {
            _hover = h;
            _pointer = screen;
            ShowTip();
        }

        internal static void HoverMove(RavenBookHover h, Vector2 screen)
        {
            // Moves from a hover that is no longer current are ignored.
            if (_hover == h) _pointer = screen;
        }

        internal static void HoverOff(RavenBookHover h)
        {
            if (_hover != h) return;
            // The search starts at the parent, so h itself is skipped and only an enclosing hover
            // is found. If that outer hover is active, its tip takes over; otherwise the tip is
            // hidden.
            RavenBookHover outer = h != null && h.isActiveAndEnabled && h.transform.parent != null
                ? h.transform.parent.GetComponentInParent<RavenBookHover>() : null;
            if (outer != null && outer.isActiveAndEnabled)
            {
                _hover = outer;
                ShowTip();
            }
            else HideTip();
        }
    }
}
