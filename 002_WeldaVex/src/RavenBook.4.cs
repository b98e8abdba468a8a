/*
 * Builds parts of the raven book's UI: the gifts page for one raven, the key-binding boxes, the
 * footer, key capture and the raven switcher pills. GiftsPage sorts the raven's boons into active
 * cards, passive chips and a closed line, and GiftCard, KeyBox and GiftTip fill in each card.
 * Values that change after building (power, skill dots) are refreshed through callbacks added to
 * Live. Key binding goes through the shared _capturing id: a KeyBox click sets it and redraws with
 * Show(_tab, true), then Capture reads the next key, Esc, Backspace or click and clears it again.
 * Most state changes rebuild the tab with Show(_tab, true) rather than editing widgets in place.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // ---------------- page: gifts (powered boons) ----------------

        private static void GiftsPage(RectTransform col, bool m, ItemDrop.ItemData item, int cols)
        {
            // Head: avatar medallion · title · power gauge on the right
            RectTransform head = Rect("Head", col);
            // The header row is laid out left to right with 10 units of spacing.
            HBox(head, 10, TextAnchor.MiddleLeft);
            RectTransform avatar = Rect("Avatar", head);
            Fixed(avatar.gameObject, 40, 40);
            Img(avatar, "Ring", BookArt.Circle, Ink);
            // The ?? falls back to the item icon when BookArt.Portrait gives null.
            Image face = Img(avatar, "Raven", BookArt.Portrait(m) ?? RavenItem.Icon(m), Color.white);
            // Inset by 1.5 on each side so the ring drawn underneath still shows around the
            // portrait.
            Stretch(face.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            T(head, Plugin.RavenName(m), 28, BookArt.RavenInk(m), F.Head,
                TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            // The spring takes up the free width, pushing the power gauge to the right edge.
            Spring(head);

            RectTransform gauge = Rect("Power", head);
            // The gauge column has a fixed width of 150.
            Fixed(gauge.gameObject, 150, -1);
            VBox(gauge, 2, TextAnchor.MiddleLeft);
            RectTransform gaugeHead = Rect("Head", gauge);
            HBox(gaugeHead, 4, TextAnchor.MiddleLeft);
            // The tooltip and Live callbacks below run later, long after this method returns, and
            // they read the item through this variable.
            ItemDrop.ItemData colleague = item;
            TMP_Text powerLabel = T(gaugeHead, Lang.T("<b>Сила</b>"), 14, GoldInk, F.Body,
                TextAlignmentOptions.TopLeft);
            // The tooltip text is built when it is shown, so it describes the current power rather
            // than the power at build time.
            Tip(powerLabel.gameObject, () => Lang.F("<b>Сила {0}</b>\n\n{1}",
                Plugin.RavenNameGen(m), Power.Describe(colleague, m, true)));
            Spring(gaugeHead);
            TMP_Text powerValue = T(gaugeHead, "", 14, Ink, F.Body,
                TextAlignmentOptions.MidlineRight);
            powerValue.textWrappingMode = TextWrappingModes.NoWrap;
            // Shows power floored over trust strength rounded, e.g. power 37.8 and strength 59.6
            // read "37 / 60".
            Func<string> reads = () => Mathf.FloorToInt(Power.Get(colleague)) + " / "
                + Mathf.RoundToInt(Trust.Strength(colleague));
            powerValue.text = reads();
            // The null check covers a label destroyed by a later rebuild, since Unity's destroyed
            // objects compare equal to null.
            Live.Add(() => { if (powerValue != null) powerValue.text = reads(); });
            // Fill fraction is power over strength, with strength clamped to at least 1 so zero
            // strength cannot divide by zero; power 30 of strength 60 fills half the bar.
            BrushBar(gauge, () => Power.Get(colleague) / Mathf.Max(1f, Trust.Strength(colleague)),
                m ? "brush-munin" : "brush-huginn", 5f, 8f, null, BarKey(m, Lang.T("Сила")));

            // Gift cards: every boon of this raven that is open at the current trust level.
            // Stubs and those that open later are listed underneath.
            int level = Trust.Level(item);
            // Open passives, open actives and everything still closed go into separate lists.
            var passives = new List<RavenAbility>();
            var actives = new List<RavenAbility>();
            var unwoken = new List<RavenAbility>();
            // BookOrder sets the order in which cards, chips and closed entries appear.
            foreach (RavenAbility a in BookOrder())
            {
                // Only boons whose Munin flag matches this page's raven are listed.
                if (a.Munin != m) continue;
                // Trust level 0 is treated as 1, so level-1 gifts count as open before any trust:
                // at level 0 a gift unlocking at 1 is open, one unlocking at 2 is closed. Stubs
                // are closed at any level.
                bool open = !RavenAbilities.Stub(a) && RavenAbilities.UnlockLevel(a) <= Mathf.Max(1, level);
                if (!open)
                    unwoken.Add(a);
                else (a.Passive ? passives : actives).Add(a);
            }

            // active gifts — a grid sized to the window
            RectTransform grid = Rect("Grid", col);
            GridLayoutGroup layout = grid.gameObject.AddComponent<GridLayoutGroup>();
            // Available width comes from the column's parent rect, not from the column itself.
            float area = ((RectTransform)col.parent).sizeDelta.x;
            // Cell width is the width left after the 8-unit gaps, split over the columns and
            // floored: 600 wide with 3 columns gives (600 − 16) / 3 = 194.67, so 194. Height is
            // fixed at 142.
            layout.cellSize = new Vector2(Mathf.Floor((area - (cols - 1) * 8) / cols), 142);
            layout.spacing = new Vector2(8, 8);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = cols;
            // GiftCard reads the cell size back from this layout, so it must already be set up
            // here.
            foreach (RavenAbility a in actives) GiftCard(grid, a, level);

            // passive gifts — a row of chips
            if (passives.Count > 0)
            {
                RectTransform passiveRow = Rect("Passive", col);
                HBox(passiveRow, 8, TextAnchor.MiddleLeft);
                Fixed(passiveRow.gameObject, -1, 38);
                TMP_Text beTitle = T(passiveRow, Lang.T("Пасивні"), 14, Brown, F.Body, TextAlignmentOptions.MidlineLeft);
                Fixed(beTitle.gameObject, 62, -1);
                foreach (RavenAbility p in passives)
                {
                    // The chip's tooltip closure captures this variable.
                    RavenAbility popup = p;
                    RectTransform chip = Rect("Chip", passiveRow);
                    // The extra numbers are the chip's inner padding.
                    HBox(chip, 6, TextAnchor.MiddleLeft, 6, 8, 4, 4);
                    Box(chip, 6, BookArt.Card, BookArt.CardLine, 1f);
                    // flexibleWidth 1 on every chip makes them share the row's leftover width
                    // equally.
                    chip.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
                    RectTransform chipIcon = Rect("Icon", chip);
                    Fixed(chipIcon.gameObject, 28, 28);
                    Img(chipIcon, "Ring", BookArt.Circle, Ink);
                    Image chipFace = Img(chipIcon, "Icon", AbilityIcons.For(p.Id, p.Munin), Color.white);
                    Stretch(chipFace.rectTransform, Vector2.zero, Vector2.one, new Vector2(1, 1), new Vector2(-1, -1));
                    chipFace.preserveAspect = true;
                    Shrink(T(chip, p.Plain, 14, Ink, F.Body, TextAlignmentOptions.MidlineLeft), 10f);
                    Tip(chip.gameObject, () => GiftTip(popup));
                }
            }

            // closed gifts — one line at the bottom
            if (unwoken.Count > 0)
            {
                // Each closed gift becomes one "name — reason" entry.
                var waking = new List<string>();

                // A stub is marked as in progress; any other closed gift shows the trust level it
                // unlocks at.
                foreach (RavenAbility u in unwoken) waking.Add(u.Plain + " — "
                    + (RavenAbilities.Stub(u) ? Lang.T("в роботі") : Lang.F("рів. {0}", RavenAbilities.UnlockLevel(u))));
                // All entries are joined with " · " into a single italic line under the cards.
                T(col, Lang.F("Закриті: {0}", string.Join(" · ", waking.ToArray())), 14, Brown, F.Italic,
                    TextAlignmentOptions.TopLeft);
            }
        }

        private static void GiftCard(Transform grid, RavenAbility a, int level)
        {
            // The card's object name carries the gift id.
            RectTransform card = Rect("Gift_" + a.Id, grid);
            // The border turns gold while this gift's key is being captured, since KeyBox uses the
            // gift id as its key id.
            Box(card, 8, BookArt.Card, _capturing == a.Id ? GoldInk : BookArt.CardLine, 1f);
            Tip(card.gameObject, () => GiftTip(a));
            // At trust level 0 a card can still show, because GiftsPage lets level-1 gifts
            // through; it is drawn faded at 0.55 alpha.
            if (level == 0)  // not woken yet — shows what will come, but waits
                card.gameObject.AddComponent<CanvasGroup>().alpha = 0.55f;

            // childForceExpandWidth is off so the fixed widths given to the title and key box
            // below are kept.
            VBox(card, 4, TextAnchor.UpperCenter, 8, 8, 10, 8).childForceExpandWidth = false;
            RectTransform icon = Rect("Icon", card);
            Fixed(icon.gameObject, RowNorov, RowNorov);
            Img(icon, "Ring", BookArt.Circle, Ink);
            Image face = Img(icon, "Icon", AbilityIcons.For(a.Id, a.Munin), Color.white);
            Stretch(face.rectTransform, Vector2.zero, Vector2.one, new Vector2(1, 1), new Vector2(-1, -1));
            face.preserveAspect = true;
            TMP_Text title = T(card, a.Plain, 16, Ink, F.Head,
                TextAlignmentOptions.Center);
            title.enableAutoSizing = true;
            title.fontSizeMin = 12; title.fontSizeMax = 16;
            title.textWrappingMode = TextWrappingModes.NoWrap;
            // locked width: two cells per row could otherwise shove both names far apart
            Fixed(title.gameObject, grid.GetComponent<GridLayoutGroup>().cellSize.x - 16, MailTextSize);

            // cost and cooldown, then the key box
            T(card, "−" + RavenAbilities.R(a.Cost()) + " · " + RavenAbilities.Span(a.Cooldown()), 14, Brown, F.Body,
                TextAlignmentOptions.Center).textWrappingMode = TextWrappingModes.NoWrap;
            // The key box is drawn in its paper style for the card.
            RectTransform key = KeyBox(card, a.Id, true);
            // Cell width minus 16 matches the card's 8-unit left and right padding.
            Fixed(key.gameObject, grid.GetComponent<GridLayoutGroup>().cellSize.x - 16, 28);

            // signal — comes alive by itself (SkillDots), lives in the corner
            Image dot = Img(card, "Dot", BookArt.Circle, DotReady);
            // ignoreLayout takes the dot out of the vertical stack so the anchors below place it.
            dot.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // Anchors and pivot at the top-right corner, then an 8-unit inward offset, pin the
            // 10×10 dot there.
            dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = dot.rectTransform.pivot = new Vector2(1, 1);
            dot.rectTransform.sizeDelta = new Vector2(10, 10); dot.rectTransform.anchoredPosition = new Vector2(-8, -8);
            // The ring is 1.5 larger on each side; moving it to the first sibling draws it behind
            // the fill.
            Image dotRing = Img(dot.rectTransform, "Ring", BookArt.Circle, new Color(0.227f, 0.141f, 0.078f, 0.5f));
            Stretch(dotRing.rectTransform, Vector2.zero, Vector2.one, new Vector2(-1.5f, -1.5f), new Vector2(1.5f, 1.5f));
            dotRing.transform.SetAsFirstSibling();
            Image dotFill = Img(dot.rectTransform, "Fill", BookArt.Circle, DotReady);
            Stretch(dotFill.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The dot's own image is made transparent, so only the ring and fill show.
            dot.color = new Color(0, 0, 0, 0);

            // Maps RavenSkills.Dot: 0 hides the dot, 1 is ready, 2 is waiting, and any other
            // non-zero state shows the weak colour.
            Action lit = () => {
                if (dot == null) return;
                int state = RavenSkills.Dot(a);
                dot.gameObject.SetActive(state != 0);
                dotFill.color = state == 2 ? DotWait : state == 1 ? DotReady : DotWeak;
            };
            // Runs once now so the first frame is correct, then on every Live refresh.
            lit(); Live.Add(lit);

            // A Roman numeral for the gift's upgrade level is overlaid only when the level is
            // above 0.
            int gift = GiftUp.Level(a.Id);
            if (gift > 0)
            {
                TMP_Text roman = T(card, GiftUp.Roman(gift), 15, GoldInk, F.Head,
                    TextAlignmentOptions.TopLeft);
                // Kept out of the layout and stretched over the card with 8/6 insets; top-left
                // alignment puts the numeral in that corner.
                roman.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                Stretch(roman.rectTransform, Vector2.zero, Vector2.one, new Vector2(8, 6), new Vector2(-8, -6));
            }
        }

        // ---------------- keybind boxes ----------------

        /// <summary>
        /// Click to capture a key, Backspace to clear. Diagnostic of conflicts: sitting on a key everyone
        /// uses (arrows, WASD, E, Q, F1…) means two ravens and the game would all hear it — this says so,
        /// instead of everyone thinking something is broken.
        /// <paramref name="onPaper"/>: on the paper card, or on the dark key-shelf strip.
        /// </summary>
        private static RectTransform KeyBox(Transform parent, string id, bool onPaper)
        {
            // The box shows its waiting state when its id is the one being captured.
            bool waiting = _capturing == id;
            KeyboardShortcut k = RavenKeys.Get(id);
            // A main key of None means the action is unbound.
            bool none = k.MainKey == KeyCode.None;
            RectTransform box = Rect("Key_" + id, parent);
            // No clashes are looked up while waiting, so the empty list suppresses every warning
            // mark.
            List<string> clashes = waiting ? new List<string>() : RavenKeys.Clashes(id);
            // The label is chosen from three states: waiting, unbound (a "+" hint on paper, a dash
            // on the shelf) or the bound key's label.
            string name = waiting ? Lang.T("Натисни клавішу…") : none ? (onPaper ? Lang.T("+ Клавіша") : "—") : RavenKeys.Label(k);

            if (onPaper)
            {
                // Background and border colours follow the same three states: gold while waiting,
                // faint when unbound, a dark slot when set.
                Box(box, 5, waiting ? new Color(0.66f, 0.52f, 0.23f, 0.25f)
                    : none ? new Color(0.227f, 0.141f, 0.078f, 0.06f) : C("#2a1e12"),   // dark slot for a set key
                    waiting ? GoldInk : none ? new Color(0.227f, 0.141f, 0.078f, 0.6f) : Ink, 1f);
                // A red "!" is appended when another binding shares this key.
                TMP_Text l = T(box, name + (clashes.Count > 0 ? " <color=#FF6B6B><b>!</b></color>" : ""), 14,
                    waiting ? GoldInk : none ? Brown : Paper, F.Body, TextAlignmentOptions.Center);
                // The label shrinks from 14 down to 10 to fit long key names.
                l.enableAutoSizing = true; l.fontSizeMin = 10; l.fontSizeMax = 14;
                l.textWrappingMode = TextWrappingModes.NoWrap;
                Stretch(l.rectTransform, Vector2.zero, Vector2.one, new Vector2(4, 0), new Vector2(-4, 0));
            }
            else
            {
                // a dark draw-slot in the strip: cap on a shelf, lit when captured or set
                HBox(box, 0, TextAnchor.MiddleCenter, 7, 7, 2, 4);
                // The shelf variant draws a glowing cap while waiting and an empty hole otherwise.
                Box(box, 5, waiting ? C("#3a2c1c") : new Color(0, 0, 0, 0), waiting ? Gold : C("#5a4a30"), 1.5f);   // glowing cap / empty hole
                // A 3-unit strip anchored along the bottom edge draws the cap's side.
                Image under = Img(box, "Under", BookArt.Round(5, false), C("#5a4a30"));          // the cap's visible side
                under.type = Image.Type.Sliced; under.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                under.rectTransform.anchorMin = new Vector2(0, 0); under.rectTransform.anchorMax = new Vector2(1, 0);
                under.rectTransform.pivot = new Vector2(0.5f, 0); under.rectTransform.sizeDelta = new Vector2(0, 3);
                under.rectTransform.anchoredPosition = Vector2.zero;
                TMP_Text l = T(box, name, 14, waiting ? Gold : Paper, F.Body, TextAlignmentOptions.Center);
                l.textWrappingMode = TextWrappingModes.NoWrap;
                // Height matches RowPerks so the caps line up with the ranks bar.
                Fixed(box.gameObject, -1, RowPerks);   // a pressable cap — same height as the ranks bar
                // A minimum width of 28 keeps a narrow "—" cap from shrinking below the others.
                box.gameObject.GetComponent<LayoutElement>().minWidth = 28f;   // empty and full caps line up
            }

            // Clicking sets this id as the one being captured and rebuilds the tab, so the box
            // redraws as waiting and Capture takes the next key.
            Clickable(box.gameObject, () => { _capturing = id; Show(_tab, true); });
            // The tooltip covers waiting, unbound or bound, and adds a line naming whatever else
            // shares the key when there are clashes.
            Tip(box.gameObject, () => waiting
                ? Lang.F("<b>Натисни клавішу</b>\nМожна з Shift, Ctrl чи Alt.\n<color={0}>Esc — скасувати · Backspace — прибрати · клік деінде — скасувати</color>", GreyHex)
                : (none ? Lang.T("<b>Клавіша не задана</b>\nКлікни й натисни клавішу.")
                        : Lang.F("<b>{0}</b>\nКлікни, щоб змінити (Backspace у режимі вибору — прибрати).", RavenKeys.Label(k)))
                  + (clashes.Count > 0 ? Lang.F("\n\n<color=#FF6B6B>!</color> Також на цій клавіші: {0}. Спрацює і те, і дар — клавіші воронів нічого не забирають у гри й інших модів.", string.Join(", ", clashes.ToArray())) : ""));
            // Callers can size the returned box further, as GiftCard does.
            return box;
        }

        /// <summary>Gift tip in words: what it does, how much it costs, how short it is.</summary>
        private static string GiftTip(RavenAbility a)
        {
            // the raven's own colour, the same word as on the list
            string text = "<size=20><color=" + RavenHex(a.Munin) + ">" + a.Plain + "</color></size>";
            // Passives get a note; active non-stubs get cost, the Satiety note, cooldown and a
            // duration only when Lasts() is above 0. Stubs get neither line.
            if (a.Passive)
                text += Lang.F("\n<color={0}>пасивний — діє сам</color>", DimHex);
            else if (!RavenAbilities.Stub(a))
                text += Lang.F("\n<color={0}>−{1} сили{2} · перезарядка {3}{4}</color>", GoldHex, RavenAbilities.R(a.Cost()), Satiety.CostNote(a.Munin), RavenAbilities.Span(a.Cooldown()),
                    a.Lasts() > 0 ? Lang.F(" · діє {0}", RavenAbilities.Span(a.Lasts())) : "");
            // The long description always follows the header.
            text += "\n\n" + a.Long();
            // A locked gift gets a grey unlock note; an unlocked one gets the live skill status
            // only while its raven is worn.
            if (!RavenAbilities.Unlocked(a))
                text += "\n\n<color=#8C93A1>" + (RavenAbilities.Stub(a) ? Lang.T("ще в роботі") : Lang.F("відкриється на {0}-му рівні довіри", RavenAbilities.UnlockLevel(a))) + "</color>";
            else if (Trust.Worn(a.Munin) != null)
                text += "\n\n" + RavenSkills.Status(a);
            // upgrade
            if (GiftUp.Upgradable.Contains(a.Id) && RuneBook.Of(Player.m_localPlayer).GoldEver > 0)
            {
                // The upgrade block appears only for upgradable gifts once the local player has
                // ever had a gold rune.
                int gift = GiftUp.Level(a.Id);
                // Shows the current level as a Roman numeral, or that there is none yet, followed
                // by the text for all levels.
                text += Lang.F("\n\n<color={0}>Золоті руни: {1}</color>\n",
                    GoldHex, gift > 0 ? Lang.F("рівень {0}", GiftUp.Roman(gift)) : Lang.T("ще нема")) + GiftUp.LevelsText(a.Id);
            }
            return text;
        }

        // ---------------- footer ----------------

        private static void Footer(int tab)
        {
            // Tab 1 gets the key shelf; every other tab gets a one-line hint.
            if (tab == 1)
            {
                // key shelf: every binding in one strip, conflicts flagged, reset here
                RectTransform keys = Rect("Keys", _footer);
                // Padding here keeps the items off the edges of the dark panel.
                HBox(keys, 8, TextAnchor.MiddleLeft, 12, 12, 8, 8);
                Box(keys, 8, C("#17130e"), C("#3a2e1c"), 1f);   // dark shelf panel
                keys.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;

                T(keys, Lang.T("Клавіші"), 16, Gold, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
                // The shelf lists six fixed bindings, each drawn by KeyItem.
                KeyItem(keys, Lang.T("Книга"), "book");          // open anywhere
                KeyItem(keys, Lang.T("Дари"), "gifts");           // everything the ravens can do
                KeyItem(keys, Lang.T("Накази"), "orders");        // who does what
                KeyItem(keys, Lang.T("Жердина Мунін"), "perchM");   // go to the perch
                KeyItem(keys, Lang.T("Хугін"), "perchH");         // and the same for Huginn
                KeyItem(keys, Lang.T("Обидва"), "perchBoth");     // both together

                // push the reset out
                Spring(keys);

                TMP_Text reset = T(keys, Lang.T("<u>Прибрати всі клавіші</u>"), 14, BookArt.PaperDim, F.Body, TextAlignmentOptions.MidlineRight);
                reset.textWrappingMode = TextWrappingModes.NoWrap;
                // Clears the raven bindings, then rebuilds so every box shows its new state.
                Clickable(reset.gameObject, () => { RavenKeys.ClearRaven(); Show(_tab, true); });
                // The tooltip reads the book, gifts and orders keys when it opens, so the labels
                // it names are current.
                Tip(reset.gameObject, () => Lang.F("<b>Прибрати всі клавіші</b>\nУсі клавіші дарів, наказів, трюків і жердин. Клавіші книги ({0}), дарів ({1}) і наказів ({2}) лишаються.", RavenKeys.Label(RavenKeys.Get("book")), RavenKeys.Label(RavenKeys.Get("gifts")), RavenKeys.Label(RavenKeys.Get("orders"))));
            }
            else
            {
                // The hint stretches over the whole footer width.
                TMP_Text foot = T(_footer, FooterFor(tab), 14, Muted, F.Body, TextAlignmentOptions.MidlineLeft);
                foot.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            }
        }

        private static void KeyItem(Transform strip, string label, string id)
        {
            RectTransform item = Rect("Key", strip);
            HBox(item, 5, TextAnchor.MiddleLeft);
            T(item, label, 14, BookArt.PaperDim, F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            // The shelf box does not show clashes itself, so KeyItem adds the mark after it.
            KeyBox(item, id, false);
            // A "!" is added only for a bound key that clashes with something.
            if (RavenKeys.Get(id).MainKey != KeyCode.None && RavenKeys.Clashes(id).Count > 0)
                T(item, "<b>!</b>", 14, C("#FF6B6B"), F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
        }

        private static string FooterFor(int tab)
        {
            // Tabs 0, 2 and 4 have their own hints; tab 3 and any other value get the default
            // text.
            switch (tab)
            {
                case 0: return Lang.T("Наведи на золотий текст — пояснення · ● на вкладці — є що зробити");
                case 2: return Lang.T("Стрічки «Мунін / Хугін» перемикають ворона · ● — ритуал можна провести");
                case 4: return Lang.T("Наведи на руну — що дає · клік — на якого ворона · ● нова руна");
                default: return Lang.T("Клік по речі — вдягнути · клік по слоту — зняти · у кутках — руни · тягни ворона мишею · ● нова річ");
            }
        }

        // ---------------- state tick: key capture ----------------

        /// <summary>True on the frame a key was bound and on the one after it.</summary>
        internal static bool JustBound { get { return Time.frameCount <= _boundFrame + 1; } }

        /// <summary>
        /// Checks run in a fixed order each call: Esc, then clearing, then mouse clicks, then the
        /// first other key pressed.
        /// </summary>
        private static void Capture()
        {
            // Esc cancels — never bind it, or the book couldn't be closed again
            if (RavenKeys.Down(KeyCode.Escape))
            { _capturing = null; Show(_tab, true); return; }
            // Backspace or Delete stores an empty shortcut, unbinding the key, and ends capture.
            if (RavenKeys.Down(KeyCode.Backspace) || RavenKeys.Down(KeyCode.Delete))
            { RavenKeys.Set(_capturing, KeyboardShortcut.Empty); _capturing = null; Show(_tab, true); return; }

            // a left click cancels capture, but only on the frame after the button is released:
            // a button's click settles then, so the click that started capture is not taken for one.
            if (RavenKeys.Down(KeyCode.Mouse0)) { _clicked = true; _clickedOn = _capturing; _releaseFrame = -1; }
            // Records the first frame on which the left button is seen released.
            if (_clicked && _releaseFrame < 0 && !RavenKeys.Held(KeyCode.Mouse0))
                _releaseFrame = Time.frameCount;
            // Acts only on a frame after the release, e.g. pressed on frame 100 and released by
            // frame 103, this runs on frame 104.
            if (_clicked && _releaseFrame >= 0 && Time.frameCount > _releaseFrame)
            {
                _clicked = false;
                // still capturing the same key — the click chose nothing else, so cancel
                if (_capturing == _clickedOn) { _capturing = null; Show(_tab, true); }
                // Returns even when capture moved to another id, since a click on another KeyBox
                // already changed _capturing and capture goes on for that one.
                return;
            }

            // The list of bindable keys is built once and cached.
            if (_captureKeys == null)
                _captureKeys = CaptureKeys();
            // Keys are tried in enum order and the first one down wins.
            foreach (KeyCode k in _captureKeys)
                if (RavenKeys.Down(k))
                {
                    // remember MODIFIERS too: a bound Shift+E must still only fire with Shift held
                    RavenKeys.Set(_capturing, new KeyboardShortcut(k, RavenKeys.HeldModifiers(k)));
                    // JustBound stays true on this frame and the next one.
                    _boundFrame = Time.frameCount;   // the pressing frame mustn't fire it (KeyMirror)
                    // Ends capture and rebuilds so the box shows the new label.
                    _capturing = null; Show(_tab, true); break;
                }
        }

        /// <summary>Keys that can be bound: keyboard and the extra mouse buttons, without the
        /// left and right click, Esc, Backspace, Delete and modifiers.</summary>
        internal static KeyCode[] CaptureKeys()
        {
            // Collects the bindable keys in enum order.
            var keys = new List<KeyCode>();
            // GetValues returns a value once for each name, so aliased values would repeat; the
            // Contains check drops repeats.
            foreach (KeyCode k in (KeyCode[])Enum.GetValues(typeof(KeyCode)))
            {
                // None and the left click are never bindable.
                if (k == KeyCode.None || k == KeyCode.Mouse0) continue;
                // Everything from JoystickButton0 up is cut; the extra mouse buttons sit below it
                // and stay in.
                if (k != KeyCode.Mouse1 && k != KeyCode.Escape && k != KeyCode.Backspace && k != KeyCode.Delete
                    && (int)k < (int)KeyCode.JoystickButton0 && !RavenKeys.IsModifier(k) && RavenKeys.Known(k)
                    && !keys.Contains(k))
                    keys.Add(k);
            }
            return keys.ToArray();
        }

        /// <summary>Falls back to the other raven when the chosen one isn't worn; false when neither is.</summary>
        private static bool Choose(ref bool munin, ItemDrop.ItemData hugin, ItemDrop.ItemData mu)
        {
            // e.g. Munin chosen but not worn while Huginn is: switches to Huginn.
            if (munin && mu == null && hugin != null) munin = false;
            // The mirror case switches back to Munin when only Munin is worn.
            if (!munin && hugin == null && mu != null) munin = true;
            // With both missing the flag is left as it was and false is returned.
            return (munin ? mu : hugin) != null;
        }

        // ---------------- raven switcher ----------------

        private static void Switcher(Transform parent, bool current, Action<bool> pick, Func<bool, bool> dot)
        {
            // Munin's pill comes first, then Huginn's.
            foreach (bool munin in new[] { true, false })
            {
                // The click listener below captures this copy.
                bool raven = munin;
                // on marks the pill for the raven currently shown.
                bool on = raven == current;
                bool worn = Trust.Worn(raven) != null;
                RectTransform pill = Rect("Pick", parent);
                HBox(pill, 8, TextAnchor.MiddleCenter, 10, 16, 5, 5);
                Color tint = raven ? BookArt.Munin : BookArt.Hugin;
                Color dark = raven ? BookArt.MuninDark : BookArt.HuginDark;

                Image back = pill.gameObject.AddComponent<Image>();
                back.sprite = BookArt.RoundFine(7, true);
                back.type = Image.Type.Sliced;
                back.pixelsPerUnitMultiplier = 4;
                // The active pill is filled with the raven's colour; the other is a faint 10%
                // wash.
                back.color = on ? tint : A(tint, 0.1f);

                // The edge frame is an overlay outside the layout.
                Image edge = Rect("Edge", pill).gameObject.AddComponent<Image>();
                edge.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                Stretch(edge.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                // The active pill's frame is slightly thicker.
                edge.sprite = BookArt.FrameFine(7, on ? 2.5f : 2f, true);
                edge.type = Image.Type.Sliced;
                edge.pixelsPerUnitMultiplier = 4;
                edge.color = on ? A(dark, 0.85f) : A(tint, 0.55f);
                // raycastTarget off lets clicks pass through the frame to the button's back image.
                edge.raycastTarget = false;

                RectTransform face = Rect("Face", pill);
                Fixed(face.gameObject, 24, 24);
                Img(face, "Ring", BookArt.Circle, on ? A(dark, 0.9f) : A(tint, 0.6f));
                Image fill = Img(face, "Fill", BookArt.Circle, C("#efe3c4"));
                Stretch(fill.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
                Image portrait = Img(face, "Raven", BookArt.Portrait(raven) ?? RavenItem.Icon(raven), Color.white);
                Stretch(portrait.rectTransform, Vector2.zero, Vector2.one, new Vector2(2.5f, 2.5f), new Vector2(-2.5f, -2.5f));
                portrait.preserveAspect = true;

                // Label colour depends on both the raven and whether its pill is active.
                TMP_Text label = T(pill, Plugin.RavenName(raven), 17,
                    on ? (raven ? SealInk : C("#0e2030")) : (raven ? C("#7a3020") : BookArt.HuginInk),
                    F.Head, TextAlignmentOptions.Center);
                label.textWrappingMode = TextWrappingModes.NoWrap;

                // A raven that isn't worn is drawn faded.
                if (!worn)
                    pill.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
                // The dot callback is optional; a null callback shows no dots.
                if (dot != null && dot(raven))
                    NewDot(pill, 12, 4);

                // Only the other raven's pill gets a button, and only while that raven is worn.
                if (!on && worn)
                {
                    Button button = pill.gameObject.AddComponent<Button>();
                    button.targetGraphic = back;
                    Tint(button);
                    // pick receives the raven this pill stands for.
                    button.onClick.AddListener(() => pick(raven));
                }
            }
        }
    }
}
