using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // ── Руни ──────────────────────────────────────────────────────────────

        private static void PageRunes()
        {
            // Opening the page with no local player builds nothing, so the page stays empty until
            // a player exists.
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            // ErrandSide and FillWaiting run before RuneBook.Of, so the data read below already
            // includes anything they change.
            ErrandSide(p);
            RuneBook.FillWaiting(p);

            // New ids are copied into _freshRunes before RuneBook.Seen runs, so the "new" dot
            // still shows on this redraw even though the book already counts the runes as seen.
            RuneBook.Data d = RuneBook.Of(p);
            // The Contains check keeps _freshRunes free of duplicates when the same id shows up as
            // new on more than one pass.
            foreach (string id in d.New)
            {
                if (!_freshRunes.Contains(id))
                {
                    _freshRunes.Add(id);
                }
            }
            RuneBook.Seen(p);

            RectTransform col = Column("Right", 644f, NwColTop, ColumnW, 4f);

            RectTransform head = Rect("Head", col);
            HBox(head, 8f, TextAnchor.LowerLeft, 0, 0, 0, 0);
            T(head, Lang.T("Руни"), RowPerks, Ink, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode =
                TextWrappingModes.NoWrap;
            Spring(head);
            T(head, Lang.F("відкрито {0} із {1}", d.Opened, RuneBook.All.Length), 15f, Brown, F.Body, TextAlignmentOptions.BottomRight).textWrappingMode =
                TextWrappingModes.NoWrap;

            Stick(col, d);

            // Three kinds, numbered 0 to 2. KindTitles and KindWhat are indexed by the same k, and
            // each rune is placed by casting its Kind to int, so every Kind value has to fall in
            // this range or its rune never appears.
            for (int k = 0; k < 3; k++)
            {
                RectTransform kind = Rect("Kind", col);
                HBox(kind, 6f, TextAnchor.LowerLeft, 0, 0, 4, 0);
                T(kind, Lang.T(RuneBook.KindTitles[k]), 18f, Ink, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode =
                    TextWrappingModes.NoWrap;
                Spring(kind);
                T(kind, Lang.T(RuneBook.KindWhat[k]), 13f, Brown, F.Italic, TextAlignmentOptions.BottomRight).textWrappingMode =
                    TextWrappingModes.NoWrap;

                RectTransform grid = Rect("Grid", col);
                GridLayoutGroup g = grid.gameObject.AddComponent<GridLayoutGroup>();
                g.cellSize = new Vector2(56f, 58f);
                g.spacing = new Vector2(6f, 4f);
                g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                // Eight columns of 56-wide cells with 6 spacing come to 8*56 + 7*6 = 490 units
                // across.
                g.constraintCount = 8;
                // Each grid walks the full rune list and keeps only its own kind, so runes stay in
                // list order inside each kind.
                foreach (RuneDef r in RuneBook.All)
                {
                    if ((int)r.Kind != k)
                    {
                        continue;
                    }
                    RuneCell(grid, p, d, r);
                }
            }

            GoldPage(col, p, d);
            BindPage(col, p, d);
        }

        private static void GoldPage(RectTransform col, Player p, RuneBook.Data d)
        {
            // Until the player has ever had a gold rune, only a hint is shown: no header, no grid,
            // and no spent cells.
            if (d.GoldEver == 0)
            {
                T(col, Lang.T("Кажуть, в Одіна є й золоті руни — для тих, хто служить йому найвірніше."), 15f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                return;
            }

            RectTransform head = Rect("Gold", col);
            HBox(head, 6f, TextAnchor.LowerLeft, 0, 0, 4, 0);
            T(head, Lang.T("Золоті руни"), 18f, GoldInk, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode =
                TextWrappingModes.NoWrap;
            Spring(head);
            T(head, Lang.F("у тебе {0} · усього {1}", d.Gold, d.GoldEver), 14f, Brown, F.Body, TextAlignmentOptions.BottomRight).textWrappingMode =
                TextWrappingModes.NoWrap;

            RectTransform grid = Rect("GoldGrid", col);
            GridLayoutGroup g = grid.gameObject.AddComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(94f, 80f);
            g.spacing = new Vector2(5f, 4f);
            g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.constraintCount = 5;
            // One free cell for each gold rune still held; cells for runes already invested are
            // added to the same grid after these, so free ones always come first.
            for (int i = 0; i < d.Gold; i++)
            {
                GoldCell(grid);
            }

            // Уже вкладені — меркнуть поряд із вільними, щоб було видно, куди пішло.
            int spent = 0;
            ItemDrop.ItemData worn;
            ItemDrop.ItemData lost;
            RavenItem.Worn(p, out worn, out lost);
            // Hugin is walked first, then Munin, so spent cells group by raven in that order.
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData a = munin ? lost : worn;
                // A raven that is not worn, or that Trust reports as a stranger to this player,
                // adds no spent cells, so gold invested in someone else's raven is not listed
                // here.
                if (a == null || Trust.Stranger(a, p))
                {
                    continue;
                }
                foreach (KeyValuePair<string, int> lv in GiftUp.Of(a))
                {
                    // Levels start at 1: a gift at level 3 draws three cells, marked I, II and
                    // III, and each one counts as a spent rune.
                    for (int i = 1; i <= lv.Value; i++)
                    {
                        SpentGoldCell(grid, munin, lv.Key, i);
                        spent++;
                    }
                }
            }
            // This note shows only when the grid came out empty. It counts only ravens worn now,
            // so a player whose invested ravens are both off the shoulder also sees it.
            if (d.Gold == 0 && spent == 0)
            {
                T(col, Lang.T("Усі золоті руни вже вкладені в дари."), 14f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            }
        }

        private static void BindPage(RectTransform col, Player p, RuneBook.Data d)
        {
            // An empty d.Bind means no binding. The header with its on/off switch and the bind
            // cell appear only when one exists.
            if (d.Bind.Length > 0)
            {
                RectTransform head = Rect("Binds", col);
                HBox(head, 6f, TextAnchor.LowerLeft, 0, 0, 4, 0);
                T(head, Lang.T("В'язь"), 18f, Ink, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode =
                    TextWrappingModes.NoWrap;
                Spring(head);
                bool on = BindRun.On;
                T(head, on ? Lang.T("діє") : Lang.T("вимкнено"), 13f, Brown, F.Italic, TextAlignmentOptions.BottomRight).textWrappingMode =
                    TextWrappingModes.NoWrap;
                TMP_Text act = T(head, on ? Lang.T("Вимкнути") : Lang.T("Увімкнути"), 13f, GoldInk, F.Head, TextAlignmentOptions.BottomRight);
                act.textWrappingMode = TextWrappingModes.NoWrap;
                Tip(act.gameObject, () => Lang.T("Вимкнена в'язь не спрацьовує й не відновлює заряди. Те саме — перемикач у колі дарів (Q)."));
                // The toggle reads BindRun.On at click time rather than the on captured above,
                // then rebuilds the current tab so the label and state match again.
                Clickable(act.gameObject, () =>
                {
                    BindRun.SetOn(p, !BindRun.On);
                    Show(_tab, true);
                });

                BindCell(col, p, d);
                return;
            }

            // With no binding, the tree hint appears only once at least two runes are open.
            if (d.Opened >= 2)
            {
                T(col, Lang.T("Десь у світі ростуть Воронячі дерева. Біля їхнього коріння руни сплітаються у в'язі."), 14f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            }
        }

        private static void Stick(RectTransform col, RuneBook.Data d)
        {
            RectTransform st = Rect("Stick", col);
            HBox(st, 5f, TextAnchor.MiddleLeft, 0, 0, 2, 4);

            T(st, Lang.T("Різа"), 15f, GoldInk, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode =
                TextWrappingModes.NoWrap;
            for (int i = 0; i < RuneBook.NotchesPerRune; i++)
            {
                RectTransform cut = Rect("Cut", st);
                Fixed(cut.gameObject, 8f, 22f);
                // Cuts with index below d.Notches are filled. With NotchesPerRune of 5 and 3
                // notches, cuts 0 to 2 are lit and 3 to 4 are faint.
                Box(cut, 2f, i < d.Notches ? BookArt.Initial : A(Ink, 0.08f), A(Ink, 0.45f), 1f);
            }
            TMP_Text num = T(st, Lang.F("{0} / {1}", d.Notches, RuneBook.NotchesPerRune), 14f, InkSoft, F.Body, TextAlignmentOptions.TopLeft);
            num.textWrappingMode = TextWrappingModes.NoWrap;

            Spring(st);

            Tip(st.gameObject, () => Lang.F(
                "<b>Різа</b>\n\n" +
                "За кожне виконане доручення Одіна на різі з'являються зарубки. Коли їх {0}, " +
                "загоряється одна руна, навмання з тих, що ще не відкриті, і разом з нею — її сила.",
                RuneBook.NotchesPerRune));
        }

        // Older copy; 003_WeldaVex/src/RavenBook.16.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        private static void RuneCell(Transform grid, Player p, RuneBook.Data d, RuneDef r)
        {
            bool open = d.Has(r.Id);
            // A rune that sits in the binding is never reported as worn, and it takes no click; it
            // stays locked until the binding is undone.
            bool taken = open && d.InBind(r.Id);
            var eff = open ? RuneBook.EffectOf(d, r.Id) : null;
            // on is 0 for nobody, 1 for Hugin and 2 for Munin; the dot colour and the tooltip text
            // both follow this.
            int on = open && !taken ? RuneBook.WornBy(p, r.Id) : 0;
            int stars = open ? d.StarsOf(r.Id) : 0;
            bool fresh = _freshRunes.Contains(r.Id);

            RectTransform cell = Rect("Rune_" + r.Id, grid);

            if (stars > 0 && !taken)
            {
                Image glow = Img(cell, "SparkGlow", BookArt.Glow, A(Gold, 0.6f));
                Stretch(glow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-24f, -12f), new Vector2(24f, 24f));
                glow.raycastTarget = false;
                SparkBreath breath = glow.gameObject.AddComponent<SparkBreath>();
                // Glow range grows with stars. One star breathes from 0.55 to 0.85. From three
                // stars on, High is capped at 1: 0.75 + 0.3 = 1.05 becomes 1.
                breath.Low = 0.45f + 0.1f * stars;
                breath.High = Mathf.Min(1f, 0.75f + 0.1f * stars);
            }

            // 24 руни врізані в камінні — і відкриті, і закриті.
            bool hit = RuneStone(cell, (int)r.Kind, r.Glyph,
                !open ? 0 : on == 0 ? (stars > 0 && !taken ? 2 : 1) : 2, 13f, 22f);
            // A false return from RuneStone means no stone art was drawn, so a torn card with a
            // text glyph is drawn in its place.
            if (!hit)
            {
                Torn(cell, open ? (on != 0 ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card) : A(Ink, 0.05f),
                    open ? C("#a8843a") : A(Ink, 0.22f), 1.5f);
                TMP_Text glyph = T(cell, r.Glyph, 30f, open ? (eff != null ? GoldInk : Muted) : A(Ink, 0.22f), F.Rune, TextAlignmentOptions.Center);
                Stretch(glyph.rectTransform, Vector2.zero, Vector2.one, new Vector2(0f, 10f), new Vector2(0f, 0f));
            }

            TMP_Text name = T(cell, Lang.T(r.Name), 11f, open ? Brown : A(Ink, 0.3f), F.Body, TextAlignmentOptions.Bottom);
            Stretch(name.rectTransform, Vector2.zero, Vector2.one, new Vector2(1f, 3f), new Vector2(-1f, 0f));
            name.textWrappingMode = TextWrappingModes.NoWrap;

            if (on != 0)
            {
                Image dot = Img(cell, "On", BookArt.Circle, on == 2 ? BookArt.Munin : BookArt.Hugin);
                dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = dot.rectTransform.pivot = new Vector2(0f, 1f);
                dot.rectTransform.sizeDelta = new Vector2(10f, 10f);
                dot.rectTransform.anchoredPosition = new Vector2(5f, -5f);
            }
            // The dull disc and the clamp are drawn after the glyph and name, so they sit on top
            // of them; raycasts are off so the cell still gets its tooltip.
            if (taken)
            {
                Image dull = Img(cell, "Dull", BookArt.SoftDisc, new Color(0.22f, 0.16f, 0.08f, 0.6f));
                Stretch(dull.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 15f), new Vector2(-2f, -2f));
                dull.raycastTarget = false;
                Image knot = Img(cell, "Clamp", BookArt.Picture("tree_clamp"), Color.white);
                Stretch(knot.rectTransform, Vector2.zero, Vector2.one, new Vector2(-6f, 6f), new Vector2(6f, 6f));
                knot.preserveAspect = true;
                knot.raycastTarget = false;
            }
            if (stars > 0)
            {
                SparkRow(cell, stars, true);
            }
            if (fresh)
            {
                Image newd = Img(cell, "New", BookArt.Circle, Gold);
                newd.rectTransform.anchorMin = newd.rectTransform.anchorMax = newd.rectTransform.pivot = new Vector2(1f, 1f);
                newd.rectTransform.sizeDelta = new Vector2(10f, 10f);
                newd.rectTransform.anchoredPosition = new Vector2(-4f, -4f);
            }

            string kind = Lang.T(RuneBook.KindTitles[(int)r.Kind]);
            // The tooltip text is built on hover, but eff, on and taken are values from when the
            // page was built. They are refreshed only when the page is redrawn.
            Tip(cell.gameObject, () =>
            {
                string head = "<b>" + Glyph(r) + Lang.T(r.Name) + "</b> · " + kind;
                if (!open)
                {
                    return head + "\n\n" + Lang.F(
                        "Ще не відкрита. Руни загоряються за доручення Одіна: {0} зарубок на різі — одна руна, навмання.",
                        RuneBook.NotchesPerRune);
                }
                if (eff == null)
                {
                    return head + "\n\n" + Lang.T("Руна горить, але її сила ще не проявилась.");
                }
                if (taken)
                {
                    return head + "\n\n<color=#E6C77C>" + eff.Name + "</color>\n\n" +
                           Lang.T("Ця руна зараз у в'язі. Розплети в'язь, щоб вдягти її окремо.");
                }
                string wornBy = on == 1 ? Lang.T("Зараз на Хугіні.")
                              : on == 2 ? Lang.T("Зараз на Муніні.")
                              : Lang.T("Зараз ні на кому.");
                return head + "\n\n<color=#E6C77C>" + eff.Name + "</color>" +
                       (eff.Desc.Length > 0 ? "\n" + eff.Desc : "") +
                       "\n\n" + RuneStars.Describe(d, r.Id) +
                       "\n\n" + wornBy + "\n" + Lang.T("Клік — на якого ворона повісити.");
            });

            // Only open, bound-free runes that already have an effect take a click; any other
            // state shows the tooltip alone.
            if (open && eff != null && !taken)
            {
                Clickable(cell.gameObject, () => RuneAsk(cell, r, eff));
            }
        }

        private static void BindCell(Transform col, Player p, RuneBook.Data d)
        {
            bool on = BindRun.On;
            Bind b = Bind.Parse(d.Bind);
            RectTransform cell = Rect("Bind", col);
            Fixed(cell.gameObject, -1f, 100f);
            Torn(cell, on ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card, C("#7a5ab0"), 1.5f);

            RectTransform box = Rect("Holder", cell);
            At(box, 4f, 2f, RowNext, RowNext);
            BindEmblem(box, b, d.BindRunes, RowNext);

            BindPower pw = BindRun.PowerOf(d.Bind);
            // When the binding has no known power, the text falls back to a plain list of its rune
            // names.
            TMP_Text text = T(cell, pw != null ? Short(d, d.BindRunes, pw) : BindRunes(d), 14f,
                on ? Ink : InkSoft, F.Body, TextAlignmentOptions.Left);
            Stretch(text.rectTransform, Vector2.zero, Vector2.one, new Vector2(108f, 6f), new Vector2(-10f, -6f));
            text.richText = true;
            text.raycastTarget = false;
            text.enableAutoSizing = true;
            text.fontSizeMin = 10f;
            text.fontSizeMax = 14f;

            Tip(cell.gameObject, () => "<b>" + Lang.T("В'язь") + "</b>\n\n" +
                (pw != null ? pw.Sentence() : "") + "\n\n" +
                (BindRun.On ? Lang.T("Діє на тобі.") : Lang.T("Вимкнена: не спрацьовує й не відновлює заряди.")) + "\n" +
                Lang.T("Розплести її можна лише біля Воронячого дерева."));
        }

        private static string BindRunes(RuneBook.Data d)
        {
            var parts = new List<string>();
            // Ids that RuneBook.Def cannot resolve are skipped, so an unknown id leaves no empty
            // slot or stray " + ".
            foreach (string id in d.BindRunes)
            {
                RuneDef r = RuneBook.Def(id);
                if (r != null)
                {
                    parts.Add(Glyph(r) + Lang.T(r.Name));
                }
            }
            return string.Join(" + ", parts.ToArray());
        }

        private static void GoldCell(Transform grid)
        {
            RectTransform cell = Rect("Gold", grid);
            RectTransform in24 = GoldStone(cell);
            // Gold cells use stone kind 3, one past the three normal kinds.
            if (!RuneStone(in24, 3, "ᚨ", 2, 0f, 24f))
            {
                Box(in24, 6f, new Color(0.9f, 0.75f, 0.35f, 0.3f), C("#a8843a"), 2f);
                TMP_Text s = T(in24, "ᚨ", 28f, GoldInk, F.Rune, TextAlignmentOptions.Center);
                Stretch(s.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            }
            GoldWords(cell, Lang.T("вільна"), null, Brown);

            Tip(cell.gameObject, () => Lang.F(
                "<b>Золота руна</b>\n\n" +
                "Вкладається в один дар одного ворона — назавжди: дар стає сильнішим. " +
                "У ворона до {0} золотих рун, у дару до {1} рівнів.\nКлік — у який дар вкласти.",
                5, 3));
            Clickable(cell.gameObject, () => GoldAsk(cell));
        }

        private static void SpentGoldCell(Transform grid, bool munin, string gift, int level)
        {
            RectTransform cell = Rect("GoldIn", grid);
            Color ink = BookArt.RavenInk(munin);
            RectTransform in24 = GoldStone(cell);
            if (!RuneStone(in24, 3, "ᚨ", 1, 0f, 22f))
            {
                Box(in24, 6f, new Color(ink.r, ink.g, ink.b, 0.12f), new Color(ink.r, ink.g, ink.b, 0.6f), 2f);
                TMP_Text s = T(in24, "ᚨ", 28f, ink, F.Rune, TextAlignmentOptions.Center);
                Stretch(s.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            }

            Image hole = Img(in24, "Dull", BookArt.SoftDisc, new Color(0.22f, 0.16f, 0.08f, 0.55f));
            Stretch(hole.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -4f));
            Image knot = Img(in24, "Clamp", BookArt.Picture("tree_clamp"), Color.white);
            Stretch(knot.rectTransform, Vector2.zero, Vector2.one, new Vector2(-8f, -8f), new Vector2(8f, 8f));
            knot.preserveAspect = true;

            RavenAbility a = RavenAbilities.Find(gift);
            string name = a != null ? a.Plain : gift;
            GoldWords(cell, "<b>" + name + " " + GiftUp.Roman(level) + "</b>", Plugin.RavenName(munin), Ink);

            Tip(cell.gameObject, () => Lang.F("<b>Золота руна · вкладена</b>\n\n{0}, дар «{1}» — рівень {2}.",
                Plugin.RavenName(munin), name, GiftUp.Roman(level)));
        }

        private static void SparkRow(RectTransform cell, int n, bool top)
        {
            // Zero or fewer sparks creates no row object at all.
            if (n <= 0)
            {
                return;
            }
            RectTransform row = Rect("Sparks", cell);
            row.anchorMin = row.anchorMax = row.pivot = new Vector2(0.5f, top ? 1f : 0f);
            // Row width is n sparks of 15 with a gap of 1: three sparks give 3*15 + 2 = 47, which
            // matches the 16-unit step used to place each one.
            row.sizeDelta = new Vector2(n * 15f + (n - 1) * 1f, 15f);
            row.anchoredPosition = new Vector2(0f, top ? 1f : -4f);
            for (int i = 0; i < n; i++)
            {
                Image spark = Img(row, "Spark", BookArt.Picture("tree_spark"), Color.white);
                spark.rectTransform.anchorMin = spark.rectTransform.anchorMax = spark.rectTransform.pivot = new Vector2(0f, 0.5f);
                spark.rectTransform.sizeDelta = new Vector2(15f, 15f);
                spark.rectTransform.anchoredPosition = new Vector2(i * 16f, 0f);
            }
        }

        private static RectTransform GoldStone(RectTransform cell)
        {
            RectTransform in24 = Rect("Stone", cell);
            in24.anchorMin = in24.anchorMax = in24.pivot = new Vector2(0.5f, 1f);
            in24.sizeDelta = new Vector2(48f, 48f);
            in24.anchoredPosition = new Vector2(0f, -2f);
            return in24;
        }

        private static void GoldWords(RectTransform cell, string first, string second, Color ink)
        {
            string line = first + (second != null
                ? "\n<size=90%><color=#" + ColorUtility.ToHtmlStringRGB(Brown) + ">" + second + "</color></size>"
                : "");
            TMP_Text text = T(cell, line, 11f, ink, F.Body, TextAlignmentOptions.Bottom);
            // The text's top edge sits 50 units below the cell top, clearing the 48-tall stone
            // placed 2 down.
            Stretch(text.rectTransform, Vector2.zero, Vector2.one, new Vector2(0f, 0f), new Vector2(0f, -50f));
            text.richText = true;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
            text.fontSizeMin = 8f;
            text.fontSizeMax = 11f;
        }

        /// <summary>
        /// One dialog, three steps chosen by its arguments: raven not picked, then gift not picked,
        /// then the confirm. Each button reopens GoldAsk with one more argument, and Back drops
        /// one.
        /// </summary>
        private static void GoldAsk(RectTransform at, bool? munin = null, string gift = null)
        {
            // Any open popup and the tooltip are closed first so the dialog never stacks on top of
            // them.
            ClosePopup();
            HideTip();
            Player p = Player.m_localPlayer;
            if (_root == null || p == null)
            {
                return;
            }
            Card c = OpenCard("GoldAsk", Lang.T("Золота руна"), 460f, true, false);
            RectTransform box = c.Paper;
            box.GetComponent<VerticalLayoutGroup>().spacing = 8f;
            RectTransform foot = c.Foot;

            if (munin == null)
            {
                T(box, Lang.T("Золота руна — у дар якого ворона?"), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                // Munin's button is added before Hugin's. A raven not on the shoulder gets no
                // button.
                foreach (bool whom in new[] { true, false })
                {
                    ItemDrop.ItemData held = Trust.Worn(whom);
                    if (held == null)
                    {
                        continue;
                    }
                    CardButton(foot, Lang.F("{0} ({1}/{2})", Plugin.RavenName(whom), GiftUp.Used(held), 5), true,
                        () => GoldAsk(at, whom), "ᚨ", true);
                }
                if (Trust.Worn(false) == null && Trust.Worn(true) == null)
                {
                    T(box, Lang.T("Жодного ворона нема на плечі."), 15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
                }
            }
            else if (gift == null)
            {
                bool m = munin.Value;
                ItemDrop.ItemData held = Trust.Worn(m);
                T(box, Lang.F("Який дар {0} покращити?", m ? Lang.T("Муніна") : Lang.T("Хугіна")), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                T(box, Lang.F("Золотих рун у ньому: {0} з {1}.", GiftUp.Used(held), 5), 15f, PSoft, F.Body, TextAlignmentOptions.TopLeft);
                foreach (RavenAbility a in RavenAbilities.All)
                {
                    if (a.Munin != m || !GiftUp.Upgradable.Contains(a.Id))
                    {
                        continue;
                    }
                    int lv = GiftUp.LevelIn(held, a.Id);
                    string why = GiftUp.CanInvest(p, m, a.Id);
                    RectTransform row = PaperChoice(box, false, why == null);
                    HBox(row, 8f, TextAnchor.MiddleLeft, 10, 10, 5, 5);
                    TMP_Text name = T(row, a.Plain, 17f, why == null ? PInk : PSoft, F.Head, TextAlignmentOptions.TopLeft);
                    name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                    T(row, lv > 0 ? GiftUp.Roman(lv) : "—", 16f, lv > 0 ? BookArt.GoldInk : PSoft, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode =
                        TextWrappingModes.NoWrap;
                    Tip(row.gameObject, () => "<b>" + a.Plain + "</b>\n\n" + GiftUp.LevelsText(a.Id) +
                        (why != null ? "\n\n<color=#FF6B6B>" + why + "</color>" : ""));
                    if (why == null)
                    {
                        Clickable(row.gameObject, () => GoldAsk(at, m, a.Id));
                    }
                }
                AskButton(foot, Lang.T("Назад"), false, () => GoldAsk(at));
            }
            else
            {
                bool m = munin.Value;
                RavenAbility a = RavenAbilities.Find(gift);
                // The confirm step offers the level one above the current one. This value is also
                // used in the success message, which is built before the rebuild.
                int lv = GiftUp.LevelIn(Trust.Worn(m), gift) + 1;
                T(box, Lang.F("«{0}» {1} — рівень {2}?", a != null ? a.Plain : gift, Plugin.RavenName(m), GiftUp.Roman(lv)), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                T(box, GiftUp.LevelsText(gift), 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
                T(box, Lang.T("<color=#FF6B6B>Назавжди.</color> Золоту руну з дару вже не витягти: вона лишиться в цьому вороні, навіть якщо віддаси його іншому.").Replace("#FF6B6B", BadHex), 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
                Action invest = () =>
                {
                    ClosePopup();
                    // Invest returns null when it succeeds, or a message that is shown in place of
                    // the success text.
                    string issue = GiftUp.Invest(Player.m_localPlayer, m, gift);
                    Tell(issue ?? Lang.F("Золота руна в дарі «{0}»: рівень {1}.", a != null ? a.Plain : gift, GiftUp.Roman(lv)));
                    Show(_tab, true);
                };
                AskButton(foot, Lang.T("Назад"), false, () => GoldAsk(at, m));
                CardButton(foot, Lang.T("Так, назавжди"), true, invest, "ᚨ", true);
                // The same invest action is kept in _nickYes as well as bound to the button, so
                // whatever reads that field runs the same step.
                _nickYes = invest;
            }
            PlaceCard(c, at, false);
        }
#endif
    }
}
