/*
 * Builds the raven book's pages and the small state they depend on. Snapshot folds everything the
 * current tab shows into one string. That covers the tab, both worn ravens, backpack counts,
 * errands, runes and lost ravens, so comparing two snapshots shows whether a rebuild is needed.
 * TabDots and TabWhy decide which tabs carry a notice dot and what its tooltip says, using the
 * same HungryNow, RiteNow and OutfitNews checks. Column makes a masked, wheel-scrollable column.
 * PageRavens fills one column per raven through RavenPage, whose name line uses FitAround to share
 * a baseline with a drop-cap initial. Actions run through Act, which toasts the result and
 * rebuilds the current tab.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Common;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // Identity of everything shown. Anything that changes gets the pages rebuilt.
        private static string Snapshot()
        {
            // With no local player the snapshot is the empty string, so any later snapshot taken
            // with a player differs from it.
            var player = Player.m_localPlayer;
            if (player == null) return "";
            RavenItem.Worn(player, out var h, out var m);
            // The header carries the tab, the capture flag and the outfit tuning. It also carries
            // the raven chosen on tab 2 (_growMunin), or on a dressing tab (_dressMunin), or
            // nothing on other tabs, so switching that choice alone forces a rebuild.
            var s = $"{_tab}|{_capturing}|{Outfits.Tuning}|{(_tab == 2 ? _growMunin.ToString() : Dressing(_tab) ? _dressMunin.ToString() : "")}|";
            // Left null and filled at most once on the first use below, so both ravens read the
            // same backpack tally.
            Dictionary<string, int> bag = null;
            // Each raven adds one ';'-terminated segment; an empty slot adds "-;" so the later
            // fields of the other raven keep their place.
            foreach (var item in new[] { h, m })
            {
                if (item == null) { s += "-;"; continue; }
                var munin = item == m;
                // Points are floored, so the string changes only when the shown whole number does;
                // 41.2 and 41.9 both give 41.
                s += $"{Trust.Level(item)}:{Mathf.FloorToInt(Trust.Points(item))}:{Trust.FedToday(item)}:{Satiety.Zone(item)}:{Satiety.FavKnown(item)}:{Trust.Away(item)}:{Trust.ShownLevel(munin, item)}:{Trust.SettledLevel(item)}:{Strike.Level(item)}:{Strike.Flights(item)}:{Strike.Tier(item)}:{Norov.Code(item)}:{Orders.Of(player, munin)}:{Perches.On(item)}:{Nicks.Snapshot(item)}";
                // Adds "out" or "in" from OffShoulder, then '+' or '-' from Shoulder.Present, so
                // either flip triggers a rebuild.
                s += ":" + (RavenSkills.OffShoulder(player, munin, out _) ? "out" : "in") + (Shoulder.Present(player, munin) ? "+" : "-");
                if (Dressing(_tab)) s += ":" + Outfits.Code(item) + ":" + RavenPouch.Describe(item);
                if (_tab == 0 || _tab == 2) // what's in the backpack matters on these tabs
                {
                    // The counts of the next step's item and of each food only matter when that
                    // number can change what the page shows, as with a new item picked up.
                    var next = Trust.NextStep(item);
                    bag ??= Bag(player);
                    // Appended only when NextStep returns something; the food counts follow either
                    // way, comma-separated.
                    if (next != null) s += $":{Count(bag, next.Prefab)}:{Trust.AtStones(player)}:{Trust.TrophyHung(player, next.Prefab)}";
                    foreach (var f in Trust.Foods(munin)) s += "," + Count(bag, f.Prefab);
                }
                // One character per ability of this raven, 'u' or 'l', so unlocking any ability on
                // tab 1 changes the key.
                if (_tab == 1) foreach (var a in RavenAbilities.All)
                    if (a.Munin == munin) s += RavenAbilities.Unlocked(a) ? "u" : "l";
                s += ";";
            }
            // On dressing tabs the number of distinct item kinds in the backpack is part of the
            // key.
            if (Dressing(_tab)) s += Bag(player).Count;
            if (_tab == 4)
            {
                // Flying also reports readiness and time left through out parameters; the
                // readiness value is not put into the string.
                var fly = Nest.Flying(out var homeReady, out var left);
                // The cooldown is rounded up in steps of 10 and the flight time in steps of 5, so
                // the key changes far less often than every frame. A cooldown of 95 or 91 gives
                // 10, and 90 gives 9; -1 stands in when nothing is flying.
                s += $"|n{Errands.Version}:{RuneBook.Version}:{WearCatalog.Stamp}:{Mathf.CeilToInt(Nest.CooldownLeft(player) / 10f)}:{(fly ? Mathf.CeilToInt(left / 5f) : -1)}";
                var run = Errands.Of(player);
                // Appended only when an errand run exists and has a current step, using that
                // step's own description.
                if (run != null && run.Current != null) s += ":" + run.Current.Describe(run, run.Step, player);
                s += $":{Shoulder.Present(player, false)}{Shoulder.Present(player, true)}|";
            }

            if (Dressing(_tab)) s += $"|w{RuneBook.Version}:{WearCatalog.Stamp}|";

            // Every tab except 1 lists the lost ravens, since those pages show their recovery
            // state.
            if (_tab != 1)
            {
                bool lost = false;
                foreach (var lost1 in Backup.Ravens(player))
                {
                    // Each entry holds the id, '+' or '-' for whether it is with the player, the
                    // days left and, when there is a price, whether the player has that prefab.
                    s += $"{lost1.Id}{(lost1.WithYou ? '+' : '-')}{lost1.DaysLeft}{(lost1.Price != null ? ":" + Trust.Have(player, lost1.Price.Prefab) : "")};";
                    lost |= !lost1.WithYou;
                }

                // Standing at the stones matters only when at least one listed raven is not with
                // the player.
                if (lost) s += Trust.AtStones(player);
            }

            return s;
        }

        /// <summary>
        /// Tallies the inventory by drop prefab name, summing stacks; stacks of 20 and 5 of the
        /// same prefab give 25. Items without a drop prefab are skipped.
        /// </summary>
        private static Dictionary<string, int> Bag(Player p)
        {
            var bag = new Dictionary<string, int>();
            foreach (var it in p.GetInventory().GetAllItems())
            {
                if (it.m_dropPrefab == null) continue;
                bag.TryGetValue(it.m_dropPrefab.name, out var c);
                bag[it.m_dropPrefab.name] = c + it.m_stack;
            }
            return bag;
        }

        /// <summary>
        /// Absent prefabs count as 0 rather than throwing.
        /// </summary>
        private static int Count(Dictionary<string, int> bag, string prefab)
            => bag.TryGetValue(prefab, out var c) ? c : 0;

        private static void TabDots()
        {
            var player = Player.m_localPlayer;
            // Quietly does nothing before the tab dots exist or without a local player.
            if (player == null || _tabDots == null) return;
            RavenItem.Worn(player, out var h, out var m);
            var hungry = HungryNow(player, false) || HungryNow(player, true);
            // Tab 0's dot is recoloured on each call, so its colour holds whatever theme is
            // applied.
            _tabDots[0].color = BookArt.Munin; // gold on every theme, parchment included
            _tabDots[0].gameObject.SetActive(hungry);
            // Tab 2 shows a dot when either raven has a rite that is fully ready; tab 1 is never
            // given a dot here.
            _tabDots[2].gameObject.SetActive(RiteNow(player, false) || RiteNow(player, true));
            // SeenStart runs for both worn items before the outfit check on tab 3 is made.
            Outfits.SeenStart(h);
            Outfits.SeenStart(m);
            // Tab 4's dot is only touched when the array has more than four entries; it shows
            // while any rune is still unseen.
            if (_tabDots.Length > 4) _tabDots[4].gameObject.SetActive(RuneBook.Of(player).New.Count > 0);
            _tabDots[3].gameObject.SetActive(OutfitNews(player, false) || OutfitNews(player, true));
        }

        /// <summary>
        /// True only when a raven is worn and either has a new outfit item or a new nickname.
        /// </summary>
        private static bool OutfitNews(Player p, bool munin)
        {
            var item = Trust.Worn(munin);
            return item != null && (Outfits.AnyNew(p, item) || Nicks.HasNew(item));
        }

        /// <summary>
        /// Draws a dark ring pinned by its top-right corner to the owner's top-right corner, offset
        /// outward by over. The pale core is inset 2 units on every side, so the ring shows as a
        /// 2-unit rim.
        /// </summary>
        private static void NewDot(RectTransform owner, float size, float over)
        {
            var ring = Img(owner, "New", BookArt.Circle, C("#5a3c14"));
            // ignoreLayout keeps a parent layout group from moving or sizing the dot; it stays
            // where the anchors put it.
            ring.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // Neither image takes raycasts, so the dot never blocks clicks or tooltips on what it
            // overlaps.
            ring.raycastTarget = false;
            ring.rectTransform.anchorMin = ring.rectTransform.anchorMax = ring.rectTransform.pivot = new Vector2(1f, 1f);
            ring.rectTransform.sizeDelta = new Vector2(size, size);
            ring.rectTransform.anchoredPosition = new Vector2(over, over);
            var core = Img(ring.rectTransform, "Core", BookArt.Circle, C("#FFD98A"));
            core.raycastTarget = false;
            Stretch(core.rectTransform, Vector2.zero, Vector2.one, new Vector2(2, 2), new Vector2(-2, -2));
        }

        /// <summary>
        /// Reserves a 12×22 slot in a row's layout and puts an 11-unit dot in its top-right corner
        /// with no overhang.
        /// </summary>
        private static void NewDotInline(RectTransform row)
        {
            var slot = Rect("NewMark", row);
            Fixed(slot.gameObject, 12f, 22f);
            NewDot(slot, size: 11f, over: 0f);
        }

        /// <summary>
        /// Up to four names are all listed. From five on, only the first three appear plus a count
        /// of the rest: six names give three names and 3.
        /// </summary>
        private static string Few(List<string> names)
        {
            if (names.Count <= 4) return string.Join(", ", names.ToArray());
            return Lang.F("{0} і ще {1}", string.Join(", ", names.GetRange(0, 3).ToArray()), names.Count - 3);
        }

        /// <summary>
        /// A raven counts as hungry for the dot only when it is worn, present and the player's own.
        /// </summary>
        private static bool HungryNow(Player p, bool munin)
        {
            var item = Trust.Worn(munin);
            return item != null && !Trust.Away(item) && !Trust.Stranger(item, p) && Trust.Hungry(item, p);
        }

        /// <summary>
        /// Uses the same presence and ownership gate as HungryNow, then requires the rite from
        /// RiteFor to be non-null with All set.
        /// </summary>
        private static bool RiteNow(Player p, bool munin)
        {
            var item = Trust.Worn(munin);
            if (item == null || Trust.Away(item) || Trust.Stranger(item, p)) return false;
            var rite = RiteFor(p, item);
            return rite != null && rite.All;
        }

        // One short reason for a shown tab dot; null when there's nothing to say.
        private static string TabWhy(int tab)
        {
            var p = Player.m_localPlayer;
            // Returns nothing unless the tab's dot is currently showing, so the tooltip never
            // explains a hidden dot.
            if (p == null || _tabDots == null || !_tabDots[tab].gameObject.activeSelf) return null;
            var lines = new List<string>();
            foreach (var munin in new[] { false, true })
            {
                var o = Trust.Worn(munin);
                if (o == null) continue;
                // The satiety value is rounded to a whole number out of 100. The extra note is
                // added only when the raven still needs trust and is not full.
                if (tab == 0 && HungryNow(p, munin)) lines.Add(Lang.F("<b><color=#FF6B6B>●</color> {0} {1}</b> · ситість {2}/100{3}", Plugin.RavenName(munin), Satiety.ZoneWord(o), Mathf.RoundToInt(Satiety.Value(o)), Trust.Need(o) > 0f && !Trust.Full(o) ? Lang.T(" (зараз їжа дає довіру)") : ""));
                if (tab == 2 && RiteNow(p, munin)) lines.Add(Lang.F("<b><color={0}>●</color> {1}</b>: можна провести ритуал — ти біля каменів і все готово", GoldHex, Plugin.RavenName(munin)));
                if (tab == 3)
                {
                    var parts = new List<string>();
                    var names = new List<string>();
                    // New outfit items and new nicknames are gathered separately so each gets its
                    // own line under the raven's heading.
                    foreach (var entry in Outfits.NewOnPage(p, o)) parts.Add(entry.Name);
                    foreach (var nick in Nicks.NewOnes(o)) names.Add(nick.Name);
                    if (parts.Count + names.Count > 0)
                        lines.Add(Lang.F("<b><color={0}>●</color> {1}</b>", GoldHex, Plugin.RavenName(munin)) + (parts.Count > 0 ? Lang.F("\nнові речі: {0}", Few(parts)) : "") + (names.Count > 0 ? Lang.F("\nнові прізвиська: {0}", Few(names)) : ""));
                }
            }
            // Tab 4's line sits outside the raven loop, so it is added once and does not depend on
            // any raven being worn.
            if (tab == 4) lines.Add(Lang.F("<b><color={0}>●</color> Нові руни</b> · загорілися руни, яких ти ще не бачив.", GoldHex));
            // The explanatory footer is appended only on tab 3 and only after at least one raven
            // line.
            if (tab == 3 && lines.Count > 0) lines.Add(Lang.T("<i>Золота крапка позначає нове: на вороні, на речі, на прізвиську.</i>"));
            return lines.Count > 0 ? string.Join("\n", lines.ToArray()) : null;
        }

        // ---- Actions (each one toasts its own line, keeps the page open) ----

        private static void Act(Func<string> action)
        {
            // The action runs first, so the rebuild below already reflects whatever it changed.
            var message = action();
            var p = Player.m_localPlayer;
            // A null or empty message means no toast.
            if (p != null && !string.IsNullOrEmpty(message)) RavenMsg.Center(p, message);
            // Rebuilds the current tab in place rather than closing the book.
            Show(_tab, true);
        }

        /// <summary>
        /// Toasts like Act but leaves the page as it is.
        /// </summary>
        private static void Tell(string message)
        {
            var p = Player.m_localPlayer;
            if (p != null && !string.IsNullOrEmpty(message)) RavenMsg.Center(p, message);
        }

        // ---- Page skeleton: two raven columns on the left, one shared strip on the right ----

        private static float ColumnX(bool munin) => munin ? 56f : 644f; // the player's left shoulder is on the page's left

        /// <summary>
        /// Returns the scrolling content, not the host, so callers add rows inside the scroll area.
        /// </summary>
        private static RectTransform Column(string name, float x, float top, float width, float spacing)
        {
            var host = Rect(name, _pages);      // viewport with its mask
            // The host stretches from top down to PageBottom, so every column ends on the same
            // line whatever its start.
            At(host, x, top, width, PageBottom - top);
            host.gameObject.AddComponent<RectMask2D>();
            // A fully transparent image gives the ScrollRect a raycast target across the whole
            // card, not only where text is.
            host.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0); // catches the wheel anywhere on the card
            var content = Rect("Content", host);
            // Content is anchored to the top and spans the host's width with its pivot at the top,
            // so it grows downward as rows are added.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            VBox(content, spacing, TextAnchor.UpperLeft, 0, 0, 0, 6);
            // The fitter sets the content's height to its preferred size, which makes the scroll
            // range exactly the overflow beyond the host.
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = host.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = host;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement with no inertia stops scrolling exactly at the ends; 160 makes each
            // wheel notch move a large step.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 160f;
            scroll.inertia = false;
            host.gameObject.AddComponent<BookScrollGate>().Scroll = scroll; // no scroll while the page fits
            return content;
        }

        private static void PageRavens(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            // Munin is built first; ColumnX still sets each column's position.
            foreach (var isMunin in new[] { true, false }) // Munin's column sits on the page's left
            {
                var item = isMunin ? munin : hugin;
                var col = Column(isMunin ? "Munin" : "Hugin", ColumnX(isMunin), RowNorov, ColumnW, 11f);
                // A missing raven gets the empty page in its column instead of being skipped, so
                // both columns always exist.
                if (item != null) RavenPage(col, isMunin, item);
                else EmptyPage(col, isMunin, true);
            }
        }

        private static void RavenPage(RectTransform col, bool m, ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            var level = Trust.Level(item);
            var stranger = Trust.Stranger(item, player);
            // Away alone is not enough: a raven on a perch counts as present for the dim tint
            // below.
            var away = Trust.Away(item) && !Perches.On(item); // on the perch he's here, just silent

            // Identity: a portrait next to the name, level and plaque.
            var top = Rect("Top", col);
            HBox(top, 16f, TextAnchor.MiddleLeft);
            var icon = Portrait(top, m, size: RowNext);
            // Level 0 takes precedence over away: a sleeping raven gets the greyish tint and an
            // away one is only made half transparent.
            if (level == 0) icon.color = new Color(0.62f, 0.58f, 0.52f, 1f);
            else if (away) icon.color = new Color(1f, 1f, 1f, 0.5f);
            var info = Rect("Info", top);
            VBox(info, 2f, TextAnchor.MiddleLeft);
            info.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // A stranger's raven is shown without its nickname.
            Name(info, m, 34f, stranger ? null : Nicks.Current(item));
            var lvl = T(info, Lang.F("Рівень {0}/{1} · <color={2}><b>{3}</b></color> · {4}", level, Trust.MaxLevel, GoldInkHex, Trust.Rank(m, level), m ? Lang.T("ліве плече") : Lang.T("праве плече")), 15f, Ink, F.Italic, TextAlignmentOptions.TopLeft);
            lvl.textWrappingMode = TextWrappingModes.NoWrap;
            // StateLine also reports through bad whether the state should be drawn in the Bad
            // colour instead of the raven's ink.
            var state = StateLine(player, m, item, out var bad);
            var stateText = T(info, state, 14f, bad ? Bad : BookArt.RavenInk(m), F.Body, TextAlignmentOptions.TopLeft);
            stateText.textWrappingMode = TextWrappingModes.NoWrap;

            // For a raven owned by someone else a warning line is added, with a fallback when the
            // owner's name is unknown.
            if (stranger) T(col, Lang.F("Чужий ворон: його власник — {0}. Довіри, годування й ритуалів з тобою не буде.", Trust.OwnerName(item) ?? Lang.T("хтось інший")), 15f, Bad, F.Italic, TextAlignmentOptions.TopLeft);

            var bars = Rect("Bars", col);
            VBox(bars, 11f, TextAnchor.UpperLeft);
            // A local copy is captured by the meter lambdas, which run again on refresh and on
            // hover.
            var it = item;
            // At level 0 the trust bar is fixed at empty with its own text.
            if (level == 0) Meter(bars, Lang.T("Довіра"), () => TrustTip(m, it), () => Lang.T("спить"), () => 0f, "brush-gold", BarKey(m, Lang.T("Довіра")));
            else Meter(bars, Lang.T("Довіра"), () => TrustTip(m, it), () => Trust.Need(it) > 0 ? $"{Mathf.FloorToInt(Trust.Points(it))} / {Mathf.RoundToInt(Trust.Need(it))}" : Lang.T("найвища"), () => Trust.Need(it) > 0 ? Trust.Points(it) / Trust.Need(it) : 1f, "brush-gold", BarKey(m, Lang.T("Довіра")));
            // The strength ratio divides by at least 1, so a strength of 0 gives an empty bar
            // instead of dividing by zero.
            Meter(bars, Lang.T("Сила"), () => Lang.F("<b>Сила {0}</b>\n\n{1}", Plugin.RavenNameGen(m), Power.Describe(it, m, true)), () => $"{Mathf.FloorToInt(Power.Get(it))} / {Mathf.RoundToInt(Trust.Strength(it))}", () => Power.Get(it) / Mathf.Max(1, Trust.Strength(it)), m ? "brush-munin" : "brush-huginn", BarKey(m, Lang.T("Сила")));
            // The satiety gauge is only built for an awake raven that belongs to the player.
            if (level > 0 && !stranger) SatietyGauge(bars, m, item);

            // Sections: blessings/burdens, then mannerisms.
            var perks = Rect("Perks", col);
            var perksRow = HBox(perks, 16f, TextAnchor.MiddleLeft);
            perksRow.childForceExpandWidth = false;
            // The perk row has a fixed height, so the rows below keep their place whatever the
            // perk text length.
            Fixed(perks.gameObject, height: RowPerks);
            if (Perks.Lines(item, out var blessing, out var burden))
            {
                var half = Lang.F("<color={0}><b>Благо</b></color> <color={1}>{2}</color>", GoldInkHex, "#2f5a2a", blessing);
                var other = Lang.F("<color={0}><b>Тягар</b></color> <color={1}>{2}</color>", GoldInkHex, BadHex, burden);
                var blessingText = Shrink(T(perks, half, 15f, Ink, F.Body, TextAlignmentOptions.TopLeft), 11f);
                blessingText.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                // Both halves get the same tooltip: both lines and then the general perk
                // explanation, so hovering either one shows the whole picture.
                Tip(blessingText.gameObject, () => half + "\n" + other + "\n\n" + PerksTip());
                var burdenText = Shrink(T(perks, other, 15f, Ink, F.Body, TextAlignmentOptions.TopLeft), 11f);
                burdenText.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                Tip(burdenText.gameObject, () => half + "\n" + other + "\n\n" + PerksTip());
            }
            else Shrink(T(perks, Lang.T("Благо й тягар відкриються після покупки."), 15f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft), 11f);

            // The rows below stack in this order under the perk row.
            NorovRow(col, m, item);
            GiftsRow(col, m);
            RuneDivider(col);
            NextCard(col, player, m, item);
        }

        /// <summary>
        /// Builds the shared blessing and burden tooltip, with GoldHex filled into both colour
        /// slots.
        /// </summary>
        private static string PerksTip() => Lang.F("<b><color={0}>Благо й тягар</color></b>\n\nКожен ворон при покупці отримує одне випадкове благо (тобі на користь) і один тягар (тобі на шкоду). Не подобається, що випало? <color={1}>Камінь долі</color> (у Хальдора) перекине їх наново — тоді зміниться й тягар.", GoldHex, GoldHex);

        // The page's own line: a framed first letter, then the rest of the name, then the nickname.
        private static void Name(Transform parent, bool m, float size, Nicks.Nick nick = null)
        {
            // The row is laid out by hand with bottom-left anchors, so the pieces are positioned
            // explicitly rather than by a layout group.
            var name = Plugin.RavenName(m);
            var row = Rect("Name", parent);
            // A name of zero or one character is drawn whole, without the framed initial or a
            // nickname.
            if (name.Length < 2) // too short to split off a first letter
            {
                HBox(row, 0f, TextAnchor.LowerLeft);
                var whole = T(row, name, size, BookArt.RavenInk(m), F.Head, TextAlignmentOptions.TopLeft);
                whole.textWrappingMode = TextWrappingModes.NoWrap;
                return;
            }
            var frame = Rect("Initial", row);
            frame.anchorMin = frame.anchorMax = frame.pivot = Vector2.zero;
            Box(frame, 4f, new Color(0.66f, 0.52f, 0.23f, 0.12f), new Color(0.66f, 0.52f, 0.23f, 0.6f), 1.5f);
            // The initial is 1.7 times the name size and centred in its frame by FitAround.
            var letter = T(frame, name.Substring(0, 1), size * 1.7f, BookArt.Initial, F.Head, TextAlignmentOptions.Center); // gold everywhere, parchment included
            letter.textWrappingMode = TextWrappingModes.NoWrap;
            // under is the initial's baseline height above the frame's bottom edge, which the rest
            // of the name and the nickname align to.
            var under = FitAround(frame, letter, 6f, 4f, 1.5f);
            var rest = T(row, name.Substring(1), size, BookArt.RavenInk(m), F.Head, TextAlignmentOptions.BottomLeft);
            rest.textWrappingMode = TextWrappingModes.NoWrap;
            var restRect = rest.rectTransform;
            restRect.anchorMin = restRect.anchorMax = restRect.pivot = Vector2.zero;
            // The width is the text's preferred width plus 4 and the height is 1.6 times the size,
            // so the text stays on one line with room above and below.
            restRect.sizeDelta = new Vector2(Mathf.Ceil(rest.GetPreferredValues().x) + 4f, size * 1.6f);
            rest.ForceMeshUpdate();
            // The first line's baseline is read after a forced mesh update; without line info it
            // falls back to 0.3 of the size.
            var under0 = rest.textInfo != null && rest.textInfo.lineCount > 0 ? rest.textInfo.lineInfo[0].baseline : size * 0.3f;
            // Placed 2 units right of the frame and lowered by its own baseline, so its baseline
            // lands at height under. With under 12 and a baseline of 9 it sits 3 units up.
            restRect.anchoredPosition = new Vector2(frame.sizeDelta.x + 2f, under - under0); // baselines on a line
            var width = frame.sizeDelta.x + 2f + restRect.sizeDelta.x;
            if (nick != null)
            {
                // The nickname is half the name size, rounded, in its paper colour at 75% opacity.
                var mark = T(row, nick.Name, Mathf.Round(size * 0.5f), A(C(Nicks.PaperHex(nick.K)), 0.75f), F.Italic, TextAlignmentOptions.BottomLeft);
                mark.textWrappingMode = TextWrappingModes.NoWrap;
                var markRect = mark.rectTransform;
                markRect.anchorMin = markRect.anchorMax = markRect.pivot = Vector2.zero;
                markRect.sizeDelta = new Vector2(Mathf.Ceil(mark.GetPreferredValues().x) + 4f, size);
                mark.ForceMeshUpdate();
                var under2 = mark.textInfo != null && mark.textInfo.lineCount > 0 ? mark.textInfo.lineInfo[0].baseline : size * 0.2f;
                // It is placed 10 units after everything drawn so far and shares the same
                // baseline.
                markRect.anchoredPosition = new Vector2(width + 10f, under - under2);
                width += 10f + markRect.sizeDelta.x;
                // A separate local is captured for the tooltip lambda.
                var title = nick;
                Tip(mark.gameObject, () => NickTip(title, true));
            }
            // The row's width sums the frame, the gap, the rest of the name and any nickname, so
            // layout reserves the whole name. Its height is the frame's.
            Fixed(row.gameObject, width, frame.sizeDelta.y); // the whole name, not just the first letter
        }

        // Centers the letter in its frame and sizes the frame around the glyph: side = space left and
        // right, over = gap above, under = gap below. Returns the letter's baseline measured from the
        // frame's bottom edge, so whatever follows can share it.
        private static float FitAround(RectTransform frame, TMP_Text letter, float side, float over) => FitAround(frame, letter, side, over, over);
        private static float FitAround(RectTransform frame, TMP_Text letter, float side, float over, float under)
        {
            var r = letter.rectTransform;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            // The letter's rect is made twice the font size on each side so the glyph fits and
            // does not wrap before it is measured.
            r.sizeDelta = new Vector2(letter.fontSize * 2f, letter.fontSize * 2f);
            letter.ForceMeshUpdate();
            var b = letter.textBounds;
            // If the measured bounds are degenerate (0.5 units or less on an axis), it falls back
            // to the preferred size and a zero centre.
            var glyph = b.size.x > 0.5f && b.size.y > 0.5f ? new Vector2(b.size.x, b.size.y) : letter.GetPreferredValues();
            var middle = b.size.x > 0.5f && b.size.y > 0.5f ? new Vector2(b.center.x, b.center.y) : Vector2.zero;
            var shift = (under - over) / 2f; // pull the letter down so there's enough space under it
            // Offsets by the glyph's centre so the visible glyph, not the rect, sits in the
            // frame's middle, then moves it by shift. In Name's call over is 4 and under is 1.5,
            // giving a shift of -1.25, which moves it down.
            r.anchoredPosition = -middle + new Vector2(0f, shift);
            // With a 30×40 glyph, side 6, over 4 and under 1.5, the frame becomes ceil(42)=42 by
            // ceil(45.5)=46.
            var size = new Vector2(Mathf.Ceil(glyph.x + side * 2f), Mathf.Ceil(glyph.y + over + under));
            frame.sizeDelta = size;
            Fixed(frame.gameObject, size.x, size.y);
            // The baseline falls back to the bottom of the bounds when there is no line info.
            var baseline = letter.textInfo != null && letter.textInfo.lineCount > 0 ? letter.textInfo.lineInfo[0].baseline : b.min.y;
            // Converts the baseline from the letter's centred coordinates into height above the
            // frame's bottom edge by undoing the centring and adding half the frame height.
            return baseline - middle.y + shift + size.y / 2f; // distance from the frame's bottom edge to the baseline
        }

        /// <summary>
        /// The checks run in priority order and the first that matches decides the line.
        /// </summary>
        private static string StateLine(Player p, bool m, ItemDrop.ItemData item, out bool bad)
        {
            bad = false;
            if (Trust.Stranger(item, p))
            {
                bad = true;
                return Lang.F("● чужий — власник {0}", Trust.OwnerName(item) ?? Lang.T("інший"));
            }
            if (!Trust.Active(item))
            {
                bad = true;
                return Lang.T("● спить · довіра 0");
            }
            // Perch states are checked before Away so a perched raven reads as sitting instead of
            // as away.
            if (Perches.OnSpot(item))
            {
                // The wording is picked by Grammar.Female for the player.
                return "● " + (Grammar.Female(p) ? Lang.T("сидить, де ти показала") : Lang.T("сидить, де ти показав"));
            }
            if (Perches.On(item))
            {
                return Lang.F("● сидить на жердині · {0}", Perches.DayText(item));
            }
            if (Trust.Away(item))
            {
                bad = true;
                if (Trust.AwayWhy(item) == "post") return "● " + Trust.AwayWord(m, item); // an order post keeps its own words
                return Lang.F("● {0} — повернеться за ~{1}", Trust.AwayWord(m, item), RavenAbilities.Span(Trust.AwayLeft(item)));
            }
            var zone = Satiety.Zone(item);
            // Satiety zones 0 and 1 are reported as refusing orders and marked bad.
            if (zone <= 1)
            {
                bad = true;
                return Lang.F("● {0} — накази не виконує", Satiety.ZoneWords[zone]);
            }
            if (p != null && Strike.Busy(p, m)) return Lang.T("● в атаці");
            var order = Orders.Of(p, m);
            // Order 0 and indexes past the end of Names fall through to the later checks.
            if (order > 0 && order < Orders.Names.Length) return Lang.F("● виконує «{0}»", Orders.Names[order]);
            // OffShoulder supplies its own phrase through already, which is used as the state.
            if (RavenSkills.OffShoulder(p, m, out var already))
            {
                return "● " + already;
            }
            return Lang.T("● на плечі");
        }

        // The raven's portrait: a dark outer ring, a pale band, a thin dark inner ring, then the art.
        private static Image Portrait(Transform parent, bool m, float size)
        {
            var r = Rect("Portrait", parent);
            // The box is 12 units larger than size. The art's 6-unit inset on each side leaves the
            // raven image exactly size across, with the band inset 1 and the inner ring inset 4
            // between.
            Fixed(r.gameObject, size + 12f, size + 12f);
            Img(r, "Ring", BookArt.Circle, Ink);                    // outer frame
            var band = Img(r, "Band", BookArt.Circle, C("#d8c497"));   // pale band inside the ring
            Stretch(band.rectTransform, Vector2.zero, Vector2.one, new Vector2(1, 1), new Vector2(-1, -1));
            var inner = Img(r, "Inner", BookArt.Circle, Ink);             // inner frame, thin, tight
            Stretch(inner.rectTransform, Vector2.zero, Vector2.one, new Vector2(4, 4), new Vector2(-4, -4));
            // Falls back to the item icon when no portrait art is returned.
            var art = Img(r, "Raven", BookArt.Portrait(m) ?? RavenItem.Icon(m), Color.white);
            Stretch(art.rectTransform, Vector2.zero, Vector2.one, new Vector2(6, 6), new Vector2(-6, -6));
            // The art image is returned, so RavenPage's tint touches only the raven and not its
            // frame.
            return art;
        }

        private static void NorovRow(Transform col, bool m, ItemDrop.ItemData item)
        {
            // No row at all for an empty slot or a raven owned by someone else.
            if (item == null || Trust.Stranger(item, Player.m_localPlayer)) return;
            var row = Rect("Norov", col);
            var h = HBox(row, 8f, TextAnchor.MiddleLeft);
            h.childForceExpandHeight = true;
            // The row has a fixed height; the label is held at 58 units wide so the three traits
            // start at the same x on both pages.
            Fixed(row.gameObject, height: RowNorov);
            var label = T(row, Lang.T("Норов"), 14f, Brown, F.Body, TextAlignmentOptions.MidlineLeft);
            Fixed(label.gameObject, 58f);
            var c = Norov.CharOf(item);
            var kn = Norov.KnackOf(item);
            var qu = Norov.QuirkOf(item);
            // If any of the three traits is missing, one placeholder is shown and a spring fills
            // the rest of the row.
            if (c == null || kn == null || qu == null)
            {
                T(row, Lang.T("відкриється після покупки"), 14f, InkSoft, F.Italic, TextAlignmentOptions.MidlineLeft);
                Spring(row);
                return;
            }
            var it = item;
            // Voice availability is read once for the caption, while the tooltip checks it again
            // each time it is built.
            var aloud = RavenVoice.Available;
            Trait(row, 0, c.Id, c.Name + (aloud ? " <size=78%><color=#8a6420>· " + Lang.T("голос") + "</color></size>" : ""), () => Norov.CharTip(it) + (RavenVoice.Available ? "\n\n" + Lang.T("Говорить уголос — голосом свого характеру.") : ""));
            Trait(row, 1, kn.Id, kn.Name(m), () => Norov.KnackTip(it, m));
            // The quirk name gets a note in the Bad colour while SulkLeft is above 0.
            Trait(row, 2, qu.Id, qu.Name + (Quirks.SulkLeft(item) > 0 ? Lang.F(" <color={0}>(ображений)</color>", BadHex) : ""), () => Norov.QuirkTip(it, m));
        }

        /// <summary>
        /// Recomputed by Lang.Arr on every access rather than cached.
        /// </summary>
        private static string[] TraitCaption => Lang.Arr(TraitCaptionSrc);
    }
}
