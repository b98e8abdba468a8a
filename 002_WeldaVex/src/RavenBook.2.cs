/*
 * Builds parts of the raven book: a change-detection string, tab badges with their hover text,
 * scrolling columns, and each raven's page with portrait, carved name, bars, perks and the Норов
 * row. Snapshot joins every value the open tab depends on into one string, and Bag counts the
 * inventory by prefab for it. TabDots decides which badges show. TabWhy reads those same active
 * flags to build its tooltip, so TabDots has to run first for TabWhy to return anything. Act runs
 * a command, echoes its answer above the crosshair and redraws the current tab through Show. Name
 * and FitAround place text by measured glyph bounds and baselines, so they force a mesh update
 * before reading TextMeshPro layout data.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // What the book shows depends on worn gear and on clocks that run on their own; rebuild
        // whenever any of that moves.
        static string Snapshot()
        {
            Player p = Player.m_localPlayer;
            // With no local player the snapshot is a fixed value, so nothing looks changed until a
            // player exists.
            if (p == null) return "";
            RavenItem.Worn(p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin);
            // The header holds the tab, the capture flag, the outfit tuning and, depending on the
            // tab, one of the two raven-selection flags. Fields are split by "|" so that
            // neighbouring values cannot run together into the same string.
            string s = _tab + "|" + _capturing + "|" + Outfits.Tuning + "|" + (_tab == 2 ? _growMunin.ToString() : Dressing(_tab) ? _dressMunin.ToString() : "") + "|";
            Dictionary<string, int> bag = null;
            // Hugin is handled before Munin. A slot with no raven adds "-;", so both ravens keep
            // fixed positions in the string.
            foreach (ItemDrop.ItemData it in new[] { hugin, munin })
            {
                if (it == null) { s += "-;"; continue; }
                // m marks Munin by comparing references with the worn Munin item.
                bool m = it == munin;
                // Each raven adds trust, satiety, strike, order, perch and nickname state joined
                // by ":". The segment ends with "out"/"in" for off or on the shoulder, then
                // "+"/"-" for shoulder presence.
                s += Trust.Level(it) + ":" + Mathf.FloorToInt(Trust.Points(it)) + ":" + Trust.FedToday(it) + ":" + Satiety.Zone(it)
                     + ":" + Satiety.FavKnown(it) + ":" + Trust.Away(it) + ":" + Trust.ShownLevel(m, it) + ":" + Trust.SettledLevel(it)
                     + ":" + Strike.Level(it) + ":" + Strike.Flights(it) + ":" + Strike.Tier(it) + ":" + Norov.Code(it) + ":" + Orders.Of(p, m) + ":" + Perches.On(it)
                     + ":" + Nicks.Snapshot(it) + ":" + (RavenSkills.OffShoulder(p, m, out _) ? "out" : "in") + (Shoulder.Present(p, m) ? "+" : "-");
                // Dressing tabs also depend on the raven's outfit code and pouch contents.
                if (Dressing(_tab)) s += ":" + Outfits.Code(it) + ":" + RavenPouch.Describe(it);
                // Tabs 0 and 2 show item counts for the next trust step and for foods. The bag is
                // built once here and reused for both ravens.
                if (_tab == 0 || _tab == 2)
                {
                    Trust.Step step = Trust.NextStep(it);
                    if (bag == null) bag = Bag(p);
                    // With no next step the step fields are left out. Each food still adds a count
                    // after ",", including zero counts.
                    if (step != null) s += ":" + Count(bag, step.Prefab) + ":" + Trust.AtStones(p) + ":" + Trust.TrophyHung(p, step.Prefab);
                    foreach (Trust.Food f in Trust.Foods(m)) s += "," + Count(bag, f.Prefab);
                }
                // Tab 1 adds one letter per ability that belongs to this raven: "u" if unlocked,
                // "l" if locked.
                if (_tab == 1)
                    foreach (RavenAbility a in RavenAbilities.All)
                        if (a.Munin == m) s += RavenAbilities.Unlocked(a) ? "u" : "l";
                s += ";";
            }
            // This is the number of distinct prefab names carried, not the total of their stacks.
            // It is built fresh here.
            if (Dressing(_tab)) s += Bag(p).Count;
            if (_tab == 4)
            {
                // The nest cooldown is rounded up to tens and the flight time up to fives, so the
                // string changes only when a step is crossed. For example, 23.4 left gives 3 and
                // 20.0 gives 2. When nothing is flying the value is -1.
                s += "|n" + Errands.Version + ":" + RuneBook.Version + ":" + WearCatalog.Stamp
                     + ":" + Mathf.CeilToInt(Nest.CooldownLeft(p) / 10f) + ":"
                     + (Nest.Flying(out _, out float fe) ? Mathf.CeilToInt(fe / 5f) : -1);
                ErrandRun er = Errands.Of(p);
                // The current errand step describes itself only when a run with a current errand
                // exists.
                if (er != null && er.Current != null) s += ":" + er.Current.Describe(er, er.Step, p);
                // Both shoulder flags are appended as their bool text, Hugin's first.
                s += ":" + Shoulder.Present(p, false) + Shoulder.Present(p, true) + "|";
            }
            if (Dressing(_tab)) s += "|w" + RuneBook.Version + ":" + WearCatalog.Stamp + "|";
            // Every tab except 1 lists lost ravens: id, "+" if with you, days left, and whether
            // the price item is carried when a price exists.
            if (_tab != 1)
            {
                bool stones = false;
                foreach (Backup.Lost lost in Backup.Ravens(p))
                {
                    s += lost.Id + (lost.WithYou ? "+" : "-") + lost.DaysLeft + (lost.Price != null ? ":" + Trust.Have(p, lost.Price.Prefab) : "") + ";";
                    // stones becomes true if any lost raven is not with you. The stones check is
                    // then added once, not once per raven.
                    stones |= !lost.WithYou;
                }
                if (stones) s += Trust.AtStones(p);
            }
            return s;
        }

        /// <summary>
        /// Sums stack sizes per drop-prefab name and skips items with no drop prefab. For example,
        /// stacks of 20 and 15 of one prefab give 35.
        /// </summary>
        static Dictionary<string, int> Bag(Player p)
        {
            var bag = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData d in p.GetInventory().GetAllItems())
                if (d.m_dropPrefab != null)
                {
                    // TryGetValue leaves n at 0 for a name not seen yet, so the first stack starts
                    // the total.
                    bag.TryGetValue(d.m_dropPrefab.name, out int n);
                    bag[d.m_dropPrefab.name] = n + d.m_stack;
                }
            return bag;
        }

        /// <summary>
        /// A prefab that is not carried counts as 0.
        /// </summary>
        static int Count(Dictionary<string, int> bag, string prefab) { return bag.TryGetValue(prefab, out int n) ? n : 0; }

        // Gold badges: under the index for raven pages with something to do, under the whole tab
        // where an unseen outfit or nickname waits.
        static void TabDots()
        {
            Player p = Player.m_localPlayer;
            // The badge array must exist. Indices 0 to 3 are used without a length check, and
            // index 4 only when the array is longer than four.
            if (p == null || _tabDots == null) return;
            RavenItem.Worn(p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin);
            bool hungry = HungryNow(p, false) || HungryNow(p, true);
            // Badge 0 is recolored on every call, so it always uses Munin's color.
            _tabDots[0].color = BookArt.Munin;
            _tabDots[0].gameObject.SetActive(hungry);
            _tabDots[2].gameObject.SetActive(RiteNow(p, false) || RiteNow(p, true));
            // SeenStart is called on both worn ravens before the outfit-news check below.
            Outfits.SeenStart(hugin);
            Outfits.SeenStart(munin);
            // The rune tab's badge shows while the rune book has new entries.
            if (_tabDots.Length > 4) _tabDots[4].gameObject.SetActive(RuneBook.Of(p).New.Count > 0);
            _tabDots[3].gameObject.SetActive(OutfitNews(p, false) || OutfitNews(p, true));
        }

        static bool OutfitNews(Player p, bool munin)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            // True only for a worn raven with a new outfit entry or a new nickname.
            return item != null && (Outfits.AnyNew(p, item) || Nicks.HasNew(item));
        }

        // A small gold circle at a corner.
        static void NewDot(RectTransform owner, float size, float over)
        {
            var dot = Img(owner, "New", BookArt.Circle, C("#5a3c14"));
            dot.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            dot.raycastTarget = false;
            dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = dot.rectTransform.pivot = new Vector2(1f, 1f);
            dot.rectTransform.sizeDelta = new Vector2(size, size);
            dot.rectTransform.anchoredPosition = new Vector2(over, over);
            // Gold's too dark for a 12px circle to read; a pale core inside the dark ring fixes it.
            var core = Img(dot.rectTransform, "Core", BookArt.Circle, C("#FFD98A"));
            core.raycastTarget = false;
            Stretch(core.rectTransform, Vector2.zero, Vector2.one, new Vector2(2, 2), new Vector2(-2, -2));
        }

        // A NewDot in its own cell at the end of a title line.
        static void NewDotInline(RectTransform row)
        {
            RectTransform cell = Rect("NewMark", row);
            Fixed(cell.gameObject, 12f, 22f);
            NewDot(cell, 11f, 0f);
        }

        /// <summary>
        /// Up to four names are listed in full. Five or more show the first three and a count of
        /// the rest, so six names give "a, b, c і ще 3".
        /// </summary>
        static string Few(List<string> names)
        {
            return names.Count <= 4 ? string.Join(", ", names.ToArray())
                : Lang.F("{0} і ще {1}", string.Join(", ", names.GetRange(0, 3).ToArray()), names.Count - 3);
        }

        static bool HungryNow(Player p, bool munin)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            // A raven counts as hungry only if it is worn, not away, and belongs to this player.
            return item != null && !Trust.Away(item) && !Trust.Stranger(item, p) && Trust.Hungry(item, p);
        }

        static bool RiteNow(Player p, bool munin)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            // The same presence and ownership gate as HungryNow; a raven that fails it never
            // offers a rite.
            if (item == null || Trust.Away(item) || Trust.Stranger(item, p)) return false;
            Rite r = RiteFor(p, item);
            // The rite is ready only when one exists for this raven and its All flag is set.
            return r != null && r.All;
        }

        static string TabWhy(int tab)
        {
            Player p = Player.m_localPlayer;
            // Returns null unless the tab's badge is currently on, so the tooltip always agrees
            // with what the badges show.
            if (p == null || _tabDots == null || !_tabDots[tab].gameObject.activeSelf) return null;
            var lines = new List<string>();
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Trust.Worn(munin);
                if (item == null) continue;
                // Satiety is rounded to a whole number out of 100. The trust hint is added only
                // while the raven still needs trust and isn't full.
                if (tab == 0 && HungryNow(p, munin))
                    lines.Add(Lang.F("<b><color=#FF6B6B>●</color> {0} {1}</b> · ситість {2}/100{3}", Plugin.RavenName(munin), Satiety.ZoneWord(item),
                        Mathf.RoundToInt(Satiety.Value(item)), Trust.Need(item) > 0 && !Trust.Full(item) ? Lang.T(" (зараз їжа дає довіру)") : ""));
                if (tab == 2 && RiteNow(p, munin))
                    lines.Add(Lang.F("<b><color={0}>●</color> {1}</b>: можна провести ритуал — ти біля каменів і все готово", GoldHex, Plugin.RavenName(munin)));
                // Tab 3 joins new outfit entries and new nicknames into one entry per raven, each
                // list shortened by Few.
                if (tab == 3)
                {
                    var news = new List<string>();
                    foreach (Outfits.Entry e in Outfits.NewOnPage(p, item)) news.Add(e.Name);
                    var names = new List<string>();
                    foreach (Nicks.Nick n in Nicks.NewOnes(item)) names.Add(n.Name);
                    if (news.Count + names.Count > 0)
                        lines.Add(Lang.F("<b><color={0}>●</color> {1}</b>", GoldHex, Plugin.RavenName(munin))
                            + (news.Count > 0 ? Lang.F("\nнові речі: {0}", Few(news)) : "")
                            + (names.Count > 0 ? Lang.F("\nнові прізвиська: {0}", Few(names)) : ""));
                }
            }
            // The rune stick's page is gold-dotted when a new rune's in its book.
            if (tab == 4)
                lines.Add(Lang.F("<b><color={0}>●</color> Нові руни</b> · загорілися руни, яких ти ще не бачив.", GoldHex));
            // The gold-dot legend is added only when tab 3 already has at least one line.
            if (tab == 3 && lines.Count > 0) lines.Add(Lang.T("<i>Золота крапка позначає нове: на вороні, на речі, на прізвиську.</i>"));
            // No lines gives null rather than an empty tooltip.
            return lines.Count > 0 ? string.Join("\n", lines.ToArray()) : null;
        }

        // A command's answer also shows above the crosshair. The book stays open.
        static void Act(Func<string> action)
        {
            // The answer appears only when it is non-empty and a player exists. The tab is redrawn
            // even when the command returns nothing.
            string msg = action();
            Player p = Player.m_localPlayer;
            if (p != null && !string.IsNullOrEmpty(msg)) RavenMsg.Center(p, msg);
            Show(_tab, true);
        }

        /// <summary>
        /// Same echo as Act, but without redrawing the book.
        /// </summary>
        static void Tell(string message)
        {
            Player p = Player.m_localPlayer;
            if (p != null && !string.IsNullOrEmpty(message)) RavenMsg.Center(p, message);
        }

        // Two ravens facing each other: Munin's column on the left, Hugin's on the right.
        static float ColumnX(bool munin) { return munin ? 56f : 644f; }

        // A scrolling column between two horizontal lines with no background of its own.
        static RectTransform Column(string name, float x, float top, float width, float spacing)
        {
            // The host is both viewport and scroll owner. The mask clips rows, and the fully
            // transparent Image gives the host something for pointer events to hit.
            var host = Rect(name, _pages);
            // The column runs from top down to PageBottom.
            At(host, x, top, width, PageBottom - top);
            host.gameObject.AddComponent<RectMask2D>();
            host.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            var content = Rect("Content", host);
            // Content is pinned to the top and stretched across the width. With the pivot at the
            // top, added rows grow it downward.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            VBox(content, spacing, TextAnchor.UpperLeft, 0, 0, 0, 6);
            // The fitter sizes content to its preferred height, so the scroll range matches what
            // the rows need.
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = host.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = host;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 50f;
            scroll.inertia = false;
            // The gate gets the scroll rect. Callers receive content, not host, and add their rows
            // to it.
            host.gameObject.AddComponent<BookScrollGate>().Scroll = scroll;
            return content;
        }

        // ---- the ravens: a column each, sharing the top and bottom lines ----
        static void PageRavens(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            // Munin's column is built first, then Hugin's. Each starts at RowNorov and ends at the
            // page bottom.
            foreach (bool m in new[] { true, false })
            {
                ItemDrop.ItemData item = m ? munin : hugin;
                RectTransform col = Column(m ? "Munin" : "Hugin", ColumnX(m), RowNorov, ColumnW, 11f);
                // Any slot without a worn raven gets the empty page instead.
                if (item != null) RavenPage(col, m, item); else EmptyPage(col, m, true);
            }
        }

        static void RavenPage(RectTransform col, bool m, ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            int level = Trust.Level(item);
            bool stranger = Trust.Stranger(item, p);
            // A perched raven is not off duty even while away, so its portrait stays opaque.
            bool offDuty = Trust.Away(item) && !Perches.On(item);

            // Portrait + name + rank + where the raven sits, then the two bars.
            var top = Rect("Top", col);
            HBox(top, 16f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            Image portrait = Portrait(top, m, RowNext);
            // Level 0 greys the portrait, which takes priority over the half-transparent off-duty
            // look.
            if (level == 0) portrait.color = new Color(0.62f, 0.58f, 0.52f, 1f);
            else if (offDuty) portrait.color = new Color(1f, 1f, 1f, 0.5f);

            var info = Rect("Info", top);
            VBox(info, 2f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            // The info block takes whatever width is left beside the portrait.
            info.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // Strangers are shown without a nickname.
            Name(info, m, 34f, stranger ? null : Nicks.Current(item));
            TMP_Text lvl = T(info, Lang.F("Рівень {0}/{1} · <color={2}><b>{3}</b></color> · {4}", level, Trust.MaxLevel, GoldInkHex, Trust.Rank(m, level),
                m ? Lang.T("ліве плече") : Lang.T("праве плече")), 15f, Ink, RavenBook.F.Italic, TextAlignmentOptions.TopLeft);
            lvl.textWrappingMode = TextWrappingModes.NoWrap;
            // StateLine's bad flag switches the line to the warning color.
            string st = StateLine(p, m, item, out bool bad);
            TMP_Text where = T(info, st, 14f, bad ? Bad : BookArt.RavenInk(m), RavenBook.F.Body, TextAlignmentOptions.TopLeft);
            where.textWrappingMode = TextWrappingModes.NoWrap;

            // A stranger's raven says who owns it. Trust, feeding and rituals stay with the owner.
            if (stranger)
            {
                T(col, Lang.F("Чужий ворон: його власник — {0}. Довіри, годування й ритуалів з тобою не буде.", Trust.OwnerName(item) ?? Lang.T("хтось інший")),
                    15f, Bad, RavenBook.F.Italic, TextAlignmentOptions.TopLeft);
            }

            var bars = Rect("Bars", col);
            VBox(bars, 11f, TextAnchor.UpperLeft, 0, 0, 0, 0);

            // The meters receive functions instead of values, and these read from this local.
            ItemDrop.ItemData it = item;
            // At level 0 the trust bar reads "спить" and stays empty. Otherwise it shows points
            // over need, so 37.8 of 50 reads "37 / 50" and fills 0.756. When need is 0 the bar
            // reads "найвища" and is full.
            if (level == 0)
                Meter(bars, Lang.T("Довіра"), () => TrustTip(m, it), () => Lang.T("спить"), () => 0f, "brush-gold", BarKey(m, Lang.T("Довіра")));
            else
                Meter(bars, Lang.T("Довіра"), () => TrustTip(m, it),
                    () => Trust.Need(it) > 0 ? Mathf.FloorToInt(Trust.Points(it)) + " / " + Mathf.RoundToInt(Trust.Need(it)) : Lang.T("найвища"),
                    () => Trust.Need(it) > 0 ? Trust.Points(it) / Trust.Need(it) : 1f, "brush-gold", BarKey(m, Lang.T("Довіра")));
            // The strength fill divides by at least 1, so a strength of 0 gives no division by
            // zero.
            Meter(bars, Lang.T("Сила"), () => Lang.F("<b>Сила {0}</b>\n\n{1}", Plugin.RavenNameGen(m), Power.Describe(it, m, true)),
                () => Mathf.FloorToInt(Power.Get(it)) + " / " + Mathf.RoundToInt(Trust.Strength(it)), () => Power.Get(it) / Mathf.Max(1f, Trust.Strength(it)),
                m ? "brush-munin" : "brush-huginn", BarKey(m, Lang.T("Сила")));
            // The satiety gauge is only for an active raven owned by this player.
            if (level > 0 && !stranger) SatietyGauge(bars, m, item);

            // Благо й тягар side by side.
            RectTransform perks = Rect("Perks", col);
            HorizontalLayoutGroup r = HBox(perks, 16f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            // Not forcing expansion lets the two texts split the row through their own
            // flexibleWidth.
            r.childForceExpandWidth = false;
            Fixed(perks.gameObject, -1f, RowPerks);
            // If Perks.Lines fails, a single placeholder line is shown instead.
            if (Perks.Lines(item, out string perkText, out string quirkText))
            {
                string perkLine = Lang.F("<color={0}><b>Благо</b></color> <color={1}>{2}</color>", GoldInkHex, "#2f5a2a", perkText);
                string quirkLine = Lang.F("<color={0}><b>Тягар</b></color> <color={1}>{2}</color>", GoldInkHex, BadHex, quirkText);

                TMP_Text perk = Shrink(T(perks, perkLine, 15f, Ink, RavenBook.F.Body, TextAlignmentOptions.TopLeft), 11f);
                perk.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                // Both halves use the same tooltip: both lines plus the general explanation.
                Tip(perk.gameObject, () => perkLine + "\n" + quirkLine + "\n\n" + PerksTip());
                TMP_Text quirk = Shrink(T(perks, quirkLine, 15f, Ink, RavenBook.F.Body, TextAlignmentOptions.TopLeft), 11f);
                quirk.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                Tip(quirk.gameObject, () => perkLine + "\n" + quirkLine + "\n\n" + PerksTip());
            }
            else Shrink(T(perks, Lang.T("Благо й тягар відкриються після покупки."), 15f, InkSoft, RavenBook.F.Italic, TextAlignmentOptions.TopLeft), 11f);

            // The remaining sections stack in call order within the column.
            NorovRow(col, m, item);
            GiftsRow(col, m);

            RuneDivider(col);
            NextCard(col, p, m, item);
        }

        static string PerksTip()
        {
            return Lang.F("<b><color={0}>Благо й тягар</color></b>\n\nКожен ворон при покупці отримує одне випадкове благо (тобі на користь) і один тягар (тобі на шкоду). Не подобається, що випало? <color={1}>Камінь долі</color> (у Хальдора) перекине їх наново — тоді зміниться й тягар.", GoldHex, GoldHex);
        }

        // The raven's name with its lead letter carved like a woodblock initial — a gold slab
        // with the letter drawn over it.
        static void Name(Transform parent, bool m, float size, Nicks.Nick nick = null)
        {
            // A name shorter than two characters, including an empty one, is drawn whole without a
            // carved initial.
            string n = Plugin.RavenName(m);
            // The row wraps its own block, so the next line knows where the name ended.
            RectTransform block = Rect("Name", parent);
            if (n.Length < 2)
            {
                HBox(block, 0f, TextAnchor.LowerLeft, 0, 0, 0, 0);
                TMP_Text whole = T(block, n, size, BookArt.RavenInk(m), RavenBook.F.Head, TextAlignmentOptions.TopLeft);
                whole.textWrappingMode = TextWrappingModes.NoWrap;
                return;
            }
            // The lead letter wears its own frame, sized and set around its shape.
            RectTransform initial = Rect("Initial", block);
            // The initial, rest and nickname are positioned by hand from the block's bottom-left.
            // The block's fixed size at the end tells the layout how much room they take.
            initial.anchorMin = initial.anchorMax = initial.pivot = Vector2.zero;
            Box(initial, 4f, new Color(0.66f, 0.52f, 0.23f, 0.12f), new Color(0.66f, 0.52f, 0.23f, 0.6f), 1.5f);
            // The letter is 1.7 times the name size.
            TMP_Text letter = T(initial, n.Substring(0, 1), size * 1.7f, BookArt.Initial, RavenBook.F.Head, TextAlignmentOptions.Center);
            letter.textWrappingMode = TextWrappingModes.NoWrap;
            // up is the initial's baseline height inside its frame. The rest of the name is
            // aligned to it.
            float up = FitAround(initial, letter, 6f, 4f, 1.5f);
            TMP_Text rest = T(block, n.Substring(1), size, BookArt.RavenInk(m), RavenBook.F.Head, TextAlignmentOptions.BottomLeft);
            rest.textWrappingMode = TextWrappingModes.NoWrap;
            RectTransform rr = rest.rectTransform;
            rr.anchorMin = rr.anchorMax = rr.pivot = Vector2.zero;
            // The width is the measured text width plus 4, and the height is 1.6 times the size.
            rr.sizeDelta = new Vector2(Mathf.Ceil(rest.GetPreferredValues().x) + 4f, size * 1.6f);
            // Forcing the mesh fills textInfo, so the baseline can be read. Without a line it
            // falls back to 0.3 times the size.
            rest.ForceMeshUpdate();
            float baseline = rest.textInfo != null && rest.textInfo.lineCount > 0 ? rest.textInfo.lineInfo[0].baseline : size * 0.3f;
            // The rest starts 2 past the frame. Its y puts its baseline on the initial's: with up
            // 20 and a baseline of 12, y is 8.
            rr.anchoredPosition = new Vector2(initial.sizeDelta.x + 2f, up - baseline);
            // The nickname sits on the name's baseline at half its size; the box keeps the
            // initial's height.
            float width = initial.sizeDelta.x + 2f + rr.sizeDelta.x;
            if (nick != null)
            {
                // The nickname is rounded to half the name size, so 34 gives 17. It is drawn in
                // the nickname's paper color at 75% opacity.
                TMP_Text nk = T(block, nick.Name, Mathf.Round(size * 0.5f), A(C(Nicks.PaperHex(nick.K)), 0.75f), RavenBook.F.Italic, TextAlignmentOptions.BottomLeft);
                nk.textWrappingMode = TextWrappingModes.NoWrap;
                RectTransform nr = nk.rectTransform;
                nr.anchorMin = nr.anchorMax = nr.pivot = Vector2.zero;
                nr.sizeDelta = new Vector2(Mathf.Ceil(nk.GetPreferredValues().x) + 4f, size);
                nk.ForceMeshUpdate();
                float nkBase = nk.textInfo != null && nk.textInfo.lineCount > 0 ? nk.textInfo.lineInfo[0].baseline : size * 0.2f;
                // The nickname starts 10 past the name and is baseline-aligned the same way, with
                // a fallback of 0.2 times the size.
                nr.anchoredPosition = new Vector2(width + 10f, up - nkBase);
                width += 10f + nr.sizeDelta.x;
                // A separate local is captured by the tooltip function.
                Nicks.Nick nk2 = nick;
                Tip(nk.gameObject, () => NickTip(nk2, true, false, false, null));
            }
            // The block takes the summed width and the initial's height.
            Fixed(block.gameObject, width, initial.sizeDelta.y);
        }

        // A glyph slab whose box is set around its shape.
        static float FitAround(RectTransform frame, TMP_Text letter, float side, float over) { return FitAround(frame, letter, side, over, over); }

        // over is the top margin, under the bottom one; returns the letter's baseline height
        // within the frame.
        static float FitAround(RectTransform frame, TMP_Text letter, float side, float over, float under)
        {
            RectTransform r = letter.rectTransform;
            // Pivot at the middle, so the glyph's center can be set on the frame's.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            // A square of twice the font size gives the glyph room before it is measured.
            r.sizeDelta = new Vector2(letter.fontSize * 2f, letter.fontSize * 2f);
            // The mesh update makes textBounds and textInfo match the current letter.
            letter.ForceMeshUpdate();
            Bounds b = letter.textBounds;
            // Empty bounds fall back on the preferred size.
            Vector2 sz = b.size.x > 0.5f && b.size.y > 0.5f ? new Vector2(b.size.x, b.size.y) : letter.GetPreferredValues();
            Vector2 center = b.size.x > 0.5f && b.size.y > 0.5f ? new Vector2(b.center.x, b.center.y) : Vector2.zero;
            // The shift moves the glyph by half the margin difference. With over 4 and under 1.5
            // it is -1.25, which lowers the glyph so the top margin is the larger one.
            float shift = (under - over) / 2f;
            // Subtracting the glyph's center cancels its offset inside the letter rect, so the
            // visible shape centers on the frame.
            r.anchoredPosition = -center + new Vector2(0f, shift);
            // For example, a 30×40 glyph with side 6, over 4 and under 1.5 gives a box of 42×46,
            // since 45.5 is rounded up.
            Vector2 box = new Vector2(Mathf.Ceil(sz.x + side * 2f), Mathf.Ceil(sz.y + over + under));
            frame.sizeDelta = box;
            // The layout sizes the slot from this.
            Fixed(frame.gameObject, box.x, box.y);
            float baseline = letter.textInfo != null && letter.textInfo.lineCount > 0 ? letter.textInfo.lineInfo[0].baseline : b.min.y;
            // Converts the letter-space baseline to a height above the frame's bottom edge: remove
            // the centering, add the shift, then add half the box.
            return baseline - center.y + shift + box.y / 2f;
        }

        /// <summary>
        /// Checks run in priority order and the first match wins. bad is set only for a stranger, a
        /// sleeping raven, an away raven, or satiety zone 1 or lower.
        /// </summary>
        static string StateLine(Player p, bool m, ItemDrop.ItemData item, out bool bad)
        {
            bad = false;
            if (Trust.Stranger(item, p)) { bad = true; return Lang.F("● чужий — власник {0}", Trust.OwnerName(item) ?? Lang.T("інший")); }
            if (!Trust.Active(item)) { bad = true; return Lang.T("● спить · довіра 0"); }
            // The spot wording follows the player's grammatical gender.
            if (Perches.OnSpot(item)) return "● " + (Grammar.Female(p) ? Lang.T("сидить, де ти показала") : Lang.T("сидить, де ти показав"));
            if (Perches.On(item)) return Lang.F("● сидить на жердині · {0}", Perches.DayText(item));
            if (Trust.Away(item))
            {
                bad = true;
                // A "post" absence shows no return time.
                return Trust.AwayWhy(item) == "post" ? "● " + Trust.AwayWord(m, item)
                    : Lang.F("● {0} — повернеться за ~{1}", Trust.AwayWord(m, item), RavenAbilities.Span(Trust.AwayLeft(item)));
            }
            int zone = Satiety.Zone(item);
            // Zones 0 and 1 pick their word from ZoneWords and mark the raven as refusing orders.
            if (zone <= 1) { bad = true; return Lang.F("● {0} — накази не виконує", Satiety.ZoneWords[zone]); }
            if (p != null && Strike.Busy(p, m)) return Lang.T("● в атаці");
            int order = Orders.Of(p, m);
            // Order 0 means none. A value outside Names falls through to the shoulder checks.
            if (order != 0 && order > 0 && order < Orders.Names.Length) return Lang.F("● виконує «{0}»", Orders.Names[order]);
            if (RavenSkills.OffShoulder(p, m, out string perch)) return "● " + perch;
            return Lang.T("● на плечі");
        }

        // The raven's portrait art, or his item icon where there is none, inside a ring.
        static Image Portrait(Transform parent, bool m, float size)
        {
            RectTransform root = Rect("Portrait", parent);
            // The root is 12 larger than size. The ring layers sit inset by 1 and 4, and the art
            // by 6.
            Fixed(root.gameObject, size + 12, size + 12);
            Img(root, "Ring", BookArt.Circle, Ink);
            Image band = Img(root, "Band", BookArt.Circle, C("#d8c497")); Stretch(band.rectTransform, Vector2.zero, Vector2.one, new Vector2(1, 1), new Vector2(-1, -1));
            Image core = Img(root, "Inner", BookArt.Circle, Ink); Stretch(core.rectTransform, Vector2.zero, Vector2.one, new Vector2(4, 4), new Vector2(-4, -4));
            // Without portrait art, the raven's item icon is used.
            Image img = Img(root, "Raven", BookArt.Portrait(m) ?? RavenItem.Icon(m), Color.white); Stretch(img.rectTransform, Vector2.zero, Vector2.one, new Vector2(6, 6), new Vector2(-6, -6));
            return img;
        }

        // Норов: character, knack and quirk, each with its own hover text.
        static void NorovRow(Transform col, bool m, ItemDrop.ItemData item)
        {
            // Strangers and empty slots get no Норов row at all.
            if (item == null || Trust.Stranger(item, Player.m_localPlayer)) return;
            RectTransform row = Rect("Norov", col);
            HorizontalLayoutGroup h = HBox(row, 8f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            h.childForceExpandHeight = true;
            Fixed(row.gameObject, -1f, RowNorov);
            TMP_Text label = T(row, Lang.T("Норов"), 14f, Brown, RavenBook.F.Body, TextAlignmentOptions.MidlineLeft);
            Fixed(label.gameObject, 58f, -1f);
            Norov.Character character = Norov.CharOf(item);
            Norov.Knack knack = Norov.KnackOf(item);
            Norov.Quirk quirk = Norov.QuirkOf(item);
            // If any one of the three traits is missing, the row shows only the placeholder and a
            // spring.
            if (character == null || knack == null || quirk == null)
            {
                T(row, Lang.T("відкриється після покупки"), 14f, InkSoft, RavenBook.F.Italic, TextAlignmentOptions.MidlineLeft);
                Spring(row);
                return;
            }
            ItemDrop.ItemData it = item;
            // Each trait gets its slot index, id, caption and a tooltip function.
            Trait(row, 0, character.Id, character.Name, () => Norov.CharTip(it));
            Trait(row, 1, knack.Id, knack.Name(m), () => Norov.KnackTip(it, m));
            // The quirk caption gets a "ображений" mark while the sulk time left is above zero.
            Trait(row, 2, quirk.Id, quirk.Name + (Quirks.SulkLeft(item) > 0f ? Lang.F(" <color={0}>(ображений)</color>", BadHex) : ""),
                () => Norov.QuirkTip(it, m));
        }

        // The trait captions, translated.
        static string[] TraitCaption { get { return Lang.Arr(TraitCaptionSrc); } }
    }
}
