/*
 * Keeps the raven book on screen current and builds its ravens page. Renew runs the live readouts,
 * refreshes the tab badges and builds a text fingerprint with Snapshot, and it rebuilds the open
 * tab through Show only when that fingerprint changes. After a rebuild, RestoreScroll puts each
 * list back at its old position, matching lists by a path key made from object names. Column
 * builds the clipped, scrolling list each page fills, with a down-arrow button. PageRavens fills
 * one column per raven through RavenPage. Act runs a player action, reports its message and then
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // Scroll positions outlive the page they were made on: the page is rebuilt with a
        // fresh ScrollRect, so each list's position is put back by its path.
        static void RestoreScroll(Dictionary<string, float> d)
        {
            // With nothing saved, or no page root to search, there is nothing to put back.
            if (d.Count == 0 || _pages == null)
            {
                return;
            }

            // Each list is matched by the path ScrollKey builds. A list with no content or
            // viewport, or with no saved entry, keeps the position it was built with.
            foreach (var sr in _pages.GetComponentsInChildren<ScrollRect>())
            {
                float y;
                if (sr.content == null || sr.viewport == null || !d.TryGetValue(ScrollKey(sr), out y))
                {
                    continue;
                }

                // room is how far the content can travel. For example, content 900 tall in a 600
                // viewport gives 300, so a saved 450 is clamped to 300. When the content fits
                // (room of 1 or less), nothing is moved.
                float room = sr.content.rect.height - sr.viewport.rect.height;
                if (room > 1f)
                {
                    sr.content.anchoredPosition =
                        new Vector2(sr.content.anchoredPosition.x, Mathf.Min(y, room));
                }
            }
        }
        static string ScrollKey(ScrollRect sr)
        {
            string key = "";
            // Walks up from the ScrollRect to _pages, putting each name in front. A view named
            // "Munin" directly under _pages gives "Munin/", and the name of _pages itself is not
            // included.
            for (Transform t = sr.transform; t != null && t != _pages; t = t.parent)
            {
                key = t.name + "/" + key;
            }

            return key;
        }
        // The popup's own scroll position.
        static float PopupScroll()
        {
            if (_popup == null)
            {
                return 0f;
            }

            // Only the first ScrollRect found under the popup is read; with none, or with no
            // content, the result is 0.
            ScrollRect sr = _popup.GetComponentInChildren<ScrollRect>();
            return sr != null && sr.content != null ? sr.content.anchoredPosition.y : 0f;
        }

        // The open tab leans out of its stack; every other becomes a notch to pull.
        static void MarkTab(int i, bool on)
        {
            RectTransform rt = _tabs[i];
            // _tabH holds a target height per tab index. When it exists, the new height is written
            // there instead of straight into sizeDelta, and the width is left alone.
            if (_tabH != null)
            {
                _tabH[i] = on ? 40f : 32f;   // the first Update settles them
            }
            else
            {
                rt.sizeDelta = new Vector2(TabW, on ? 40f : 32f);
            }

            // The fill and the label colors are switched together, so an open tab and a closed tab
            // each get a matching pair.
            rt.GetComponent<Image>().color = on ? Gold : C("#3a2c1c");
            // Passing true finds the label even when its object is inactive.
            TMP_Text lab = rt.GetComponentInChildren<TMP_Text>(true);
            if (lab != null)
            {
                lab.color = on ? C("#2a1a0c") : C("#d8c497");
            }
        }

        // The live readouts refresh in place; the whole page is rebuilt only when its
        // snapshot differs from the one last shown.
        static void Renew()
        {
            foreach (Action a in Live.ToArray())   // a dead readout removes itself while swept
            {
                try { a(); } catch { /* one bad readout must not hide the page */ }
            }

            // Badges are refreshed on every renewal, whether or not the page is rebuilt.
            TabDots();
            // The time spent building the fingerprint is added to _snapMs, and _snaps counts the
            // calls, so _snapMs / _snaps gives the average cost of one snapshot.
            long t0 = Stopwatch.GetTimestamp();
            string now = Snapshot();
            _snapMs += Ms(t0, Stopwatch.GetTimestamp());
            _snaps++;
            // The whole string is compared. Any difference rebuilds the open tab, and an identical
            // string leaves the page's objects as they are.
            if (now != _shown)
            {
                Show(_tab, true);
            }
        }
        static string Snapshot()
        {
            // A fingerprint of everything the open page draws from.
            Player p = Player.m_localPlayer;
            // With no local player, the fingerprint is an empty string.
            if (p == null)
            {
                return "";
            }

            ItemDrop.ItemData hugin, munin;
            // Both out values are filled, and either one may be null when that raven is not worn.
            RavenItem.Worn(p, out hugin, out munin);
            if (_tab == 5)
            {
                // The saga page depends only on its own stamp.
                return _tab + "|g" + StorySaga.Stamp(p);
            }
            // The header holds the tab, the capture flag, the tuning and the selected raven:
            // _growMunin on tab 2, _dressMunin on dressing tabs, and nothing otherwise. For
            // example, tab 2 gives "2|<capturing>|<tuning>|True|".
            string s = _tab + "|" + _capturing + "|" + Outfits.Tuning + "|"
                + (_tab == 2 ? _growMunin.ToString() : Dressing(_tab) ? _dressMunin.ToString() : "") + "|";
            // The bag is read once, not once per raven.
            Dictionary<string, int> bag = null;
            // Each raven adds one segment ending in ";". A missing raven writes "-;", so taking a
            // raven off still changes the string and the segments keep their order.
            foreach (ItemDrop.ItemData it in new[] { hugin, munin })
            {
                if (it == null)
                {
                    s += "-;";
                    continue;
                }

                // Which raven this is comes from comparing the reference with munin.
                bool isMunin = it == munin;
                // The fields are joined by ":" so that neighbouring numbers cannot merge ("3:12"
                // rather than "312"). The points are floored: 12.7 points writes 12, so the page
                // is rebuilt only when a whole point is reached.
                s += Trust.Level(it) + ":" + Mathf.FloorToInt(Trust.Points(it)) + ":"
                    + Trust.FedToday(it) + ":" + Satiety.Zone(it) + ":"
                    + Satiety.FavKnown(it) + ":" + Trust.Away(it) + ":"
                    + Trust.ShownLevel(isMunin, it) + ":" + Trust.SettledLevel(it) + ":"
                    + Strike.Level(it) + ":" + Strike.Flights(it) + ":" + Strike.Tier(it) + ":"
                    + Norov.Code(it)
                    + ":" + Orders.Of(p, isMunin) + ":" + Perches.On(it) + ":" + Nicks.Snapshot(it);
                string shoulderReason;
                // Writes "out" or "in", then "+" or "-" for whether the raven is on the shoulder.
                // The reason text is not used here.
                s += ":" + (RavenSkills.OffShoulder(p, isMunin, out shoulderReason) ? "out" : "in")
                    + (Shoulder.Present(p, isMunin) ? "+" : "-");
                // Dressing tabs also follow the outfit code and the pouch contents.
                if (Dressing(_tab))
                {
                    s += ":" + Outfits.Code(it) + ":" + RavenPouch.Describe(it);
                }
                // On the feeding and growth tabs, the inventory is tallied once, on first need,
                // and the same tally serves both ravens.
                if (_tab == 0 || _tab == 2)
                {
                    Trust.Step next = Trust.NextStep(it);
                    if (bag == null)
                    {
                        bag = Bag(p);
                    }
                    // Without a next step, only the food counts are added for this raven.
                    if (next != null)
                    {
                        s += ":" + Count(bag, next.Prefab) + ":" + Trust.AtStones(p)
                            + ":" + Trust.TrophyHung(p, next.Prefab);
                    }
                    // Every food tier counts too: a carried meat changes what the page tells the player.
                    foreach (Trust.Food f in Trust.Foods(isMunin))
                    {
                        s += "," + Count(bag, f.Prefab);
                    }
                }
                if (_tab == 1)
                {
                    // The rows' buttons and hints read unlocked-ness, so it decides the fingerprint too.
                    foreach (RavenAbility a in RavenAbilities.All)
                    {
                        // Only this raven's abilities are added, as one letter each, in the order
                        // of RavenAbilities.All.
                        if (a.Munin == isMunin)
                        {
                            s += RavenAbilities.Unlocked(a) ? "u" : "l";
                        }
                    }
                }
                s += ";";
            }
            // Bag(p).Count is the number of distinct item names, not the number of items. Picking
            // up more of something already carried does not change it; a new kind of item does.
            if (Dressing(_tab))
            {
                s += Bag(p).Count;
            }
            // The rune page follows errands, the rune book, the catalogue, the nest and both shoulders.
            if (_tab == 4)
            {
                // The cooldown is added only as 0 or 1, so a cooldown counting down does not force
                // a rebuild on every renewal. Flight adds 2 when outbound is set, 1 for any other
                // flight and 0 when not flying.
                s += "|n" + Errands.Version + ":" + RuneBook.Version + ":" + WearCatalog.Stamp
                    + ":" + (Nest.CooldownLeft(p) > 0f ? 1 : 0)
                    + ":" + (Nest.Flying(out bool outbound, out float fk) ? (outbound ? 2 : 1) : 0);
                // The errand step is added only while an errand exists.
                ErrandRun km = Errands.Of(p);
                if (km != null)
                {
                    s += ":" + km.Step;
                }
                // The two shoulder flags are written as "True" or "False" with no separator
                // between them.
                s += ":" + Shoulder.Present(p, false) + Shoulder.Present(p, true) + "|";
            }
            if (Dressing(_tab))
            {
                s += "|w" + RuneBook.Version + ":" + WearCatalog.Stamp + "|";
            }

            // The home version counts on every tab except the saga, which has already returned.
            s += "|h" + Home.Version;

            // Lost ravens count on every page but the abilities one.
            if (_tab != 1)
            {
                // Each lost raven adds its id, whether it is with you, its days left and, when it
                // has a price, the owned count of that item. The stones check is added only when
                // at least one raven is not with you.
                bool lacking = false;
                foreach (Backup.Lost l in Backup.Ravens(p))
                {
                    s += l.Id + (l.WithYou ? "+" : "-") + l.DaysLeft
                        + (l.Price != null ? ":" + Trust.Have(p, l.Price.Prefab) : "") + ";";
                    lacking |= !l.WithYou;
                }
                if (lacking)
                {
                    s += Trust.AtStones(p);
                }
            }

            return s;
        }
        static Dictionary<string, int> Bag(Player p)
        {
            // Stack sizes are summed by drop prefab name. Two stacks of 20 and 5 of the same item
            // give 25, and items without a drop prefab are skipped.
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                if (it.m_dropPrefab == null)
                {
                    continue;
                }

                int c;
                counts.TryGetValue(it.m_dropPrefab.name, out c);
                counts[it.m_dropPrefab.name] = c + it.m_stack;
            }

            return counts;
        }
        static int Count(Dictionary<string, int> bag, string prefab)
        {
            int c;
            // An item that is not carried counts as 0.
            return bag.TryGetValue(prefab, out c) ? c : 0;
        }
        // A badge on a tab says what is waiting there.
        static void TabDots()
        {
            Player p = Player.m_localPlayer;
            // Before the tabs are built, _tabDots is null, so there is nothing to update.
            if (p == null || _tabDots == null)
            {
                return;
            }

            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(p, out hugin, out munin);
            bool hungry = HungryNow(p, false) || HungryNow(p, true);
            // Slots 0, 2, 3, 4 and 5 are set here; slot 1 is not changed by this method.
            _tabDots[0].color = BookArt.Munin;
            _tabDots[0].gameObject.SetActive(hungry);
            bool rites = RiteNow(p, false) || RiteNow(p, true);
            _tabDots[2].gameObject.SetActive(rites);
            // SeenStart is called for both ravens before OutfitNews reads them.
            Outfits.SeenStart(hugin);
            Outfits.SeenStart(munin);
            // Slot 4 is set only when the dot array is longer than four.
            if (_tabDots.Length > 4)
            {
                _tabDots[4].gameObject.SetActive(RuneBook.Of(p).New.Count > 0);
            }

            _tabDots[3].gameObject.SetActive(OutfitNews(p, false) || OutfitNews(p, true));
            // The saga's dot shows only for a fresh entry, and not while its own page is open.
            _tabDots[5].gameObject.SetActive(_tab != 5 && StorySaga.Fresh(p));
        }
        // A new outfit or a nickname nobody has used yet: one dot for both.
        static bool OutfitNews(Player p, bool munin)
        {
            // A missing raven has no news.
            ItemDrop.ItemData item = Trust.Worn(munin);
            return item != null && (Outfits.AnyNew(p, item) || Nicks.HasNew(item));
        }
        // The same mark at any size, so every kind of news reads as one thing.
        static void NewDot(RectTransform owner, float size, float over)
        {
            NewDot(owner, size, over, over);
        }
        static void NewDot(RectTransform owner, float size, float over, float up)
        {
            // A dark disc with a lighter core inset by 2 px on each side.
            Image dot = Img(owner, "New", BookArt.Circle, C("#5a3c14"));
            // Ignoring layout keeps the dot from pushing its siblings, and turning off raycasts
            // lets clicks reach the owner underneath.
            dot.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            dot.raycastTarget = false;
            // Anchor and pivot sit on the owner's top-right corner. Positive over and up move the
            // dot right and up from that corner.
            dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = dot.rectTransform.pivot = new Vector2(1f, 1f);
            dot.rectTransform.sizeDelta = new Vector2(size, size);
            dot.rectTransform.anchoredPosition = new Vector2(over, up);   // out from under the corner
            Image core = Img(dot.rectTransform, "Core", BookArt.Circle, C("#FFD98A"));
            core.raycastTarget = false;
            Stretch(core.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
        }
        // A small mark in its own fixed slot inside a row.
        static void NewDotInline(RectTransform row)
        {
            RectTransform rt = Rect("NewMark", row);
            // A GiftGap by ChipTitleH slot holds an 11 px dot, pinned to the slot's corner with no
            // offset.
            Fixed(rt.gameObject, GiftGap, ChipTitleH);
            NewDot(rt, 11f, 0f);
        }
        // Four names ride a sentence and no more.
        static string Few(List<string> names)
        {
            // Up to four names are joined in full. Five or more show the first three plus the
            // count of the rest, so five names give three names and 2.
            return names.Count <= 4 ? string.Join(", ", names.ToArray())
                : Lang.F("{0} і ще {1}", string.Join(", ", names.GetRange(0, 3).ToArray()), names.Count - 3);
        }
        static bool HungryNow(Player p, bool munin)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            // A raven that is away or belongs to someone else never shows as hungry, whatever his
            // satiety.
            return item != null && !Trust.Away(item) && !Trust.Stranger(item, p) && Trust.Hungry(item, p);
        }
        static bool RiteNow(Player p, bool munin)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (item == null || Trust.Away(item) || Trust.Stranger(item, p))
            {
                return false;
            }

            // The rite counts only when its All flag is set.
            Rite r = RiteFor(p, item);
            return r != null && r.All;
        }
        // Everything a badged tab has to say right now: each raven that wants something on
        // it, his name first.
        static string TabWhy(int tab)
        {
            Player p = Player.m_localPlayer;
            // Returns null when the tab's badge is hidden, so the text matches the dots that
            // TabDots set.
            if (p == null || _tabDots == null || !_tabDots[tab].gameObject.activeSelf)
            {
                return null;
            }

            List<string> all = new List<string>();
            // Hugin comes first, then Munin; a raven who is not worn adds nothing.
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Trust.Worn(munin);
                if (item == null)
                {
                    continue;
                }
                if (tab == 0 && HungryNow(p, munin))
                {
                    // Satiety is rounded for display. The trust suffix appears only while trust is
                    // still needed and the raven is not full.
                    all.Add(Lang.F("<b><color=#FF6B6B>●</color> {0} {1}</b> · ситість {2}/100{3}",
                        Plugin.RavenName(munin), Satiety.ZoneWord(item), Mathf.RoundToInt(Satiety.Value(item)),
                        Trust.Need(item) > 0f && !Trust.Full(item) ? Lang.T(" (зараз їжа дає довіру)") : ""));
                }
                if (tab == 2 && RiteNow(p, munin))
                {
                    all.Add(Lang.F("<b><color={0}>●</color> {1}</b>: можна провести ритуал — ти біля каменів і все готово",
                        GoldHex, Plugin.RavenName(munin)));
                }
                if (tab == 3)
                {
                    List<string> outfits = new List<string>(), names = new List<string>();
                    foreach (Outfits.Entry e in Outfits.NewOnPage(p, item))
                    {
                        outfits.Add(e.Name);
                    }

                    foreach (Nicks.Nick n in Nicks.NewOnes(item))
                    {
                        names.Add(n.Name);
                    }

                    if (outfits.Count + names.Count > 0)
                    {
                        // One entry per raven, with a line for new outfits and a line for new
                        // nicknames, each shortened by Few.
                        all.Add(Lang.F("<b><color={0}>●</color> {1}</b>", GoldHex, Plugin.RavenName(munin))
                            + (outfits.Count > 0 ? Lang.F("\nнові речі: {0}", Few(outfits)) : "")
                            + (names.Count > 0 ? Lang.F("\nнові прізвиська: {0}", Few(names)) : ""));
                    }
                }
            }
            // Tabs 4 and 5 add one general line, not one per raven.
            if (tab == 4)
            {
                all.Add(Lang.F("<b><color={0}>●</color> Нові руни</b> · загорілися руни, яких ти ще не бачи{{в|ла}}.", GoldHex));
            }
            if (tab == 5)
            {
                all.Add(Lang.F("<b><color={0}>●</color> Нове в сазі</b> · з'явився запис, якого ти ще не чита{{в|ла}}.",
                    GoldHex));
            }
            // The legend is added only when tab 3 already has something to explain.
            if (tab == 3 && all.Count > 0)
            {
                all.Add(Lang.T("<i>Золота крапка позначає нове: на вороні, на речі, на прізвиську.</i>"));
            }

            // Entries are joined with newlines; with none, null is returned.
            return all.Count > 0 ? string.Join("\n", all.ToArray()) : null;
        }
        static void Act(Func<string> action)
        {
            // The action runs before any message is shown or the page is rebuilt.
            string msg = action();            // the answer from the action that ran
            Player p = Player.m_localPlayer;
            if (p != null && !string.IsNullOrEmpty(msg))
            {
                RavenMsg.Center(p, msg);      // what the book says is what the player gets told
            }

            // The tab is rebuilt even when the action returns no message.
            Show(_tab, true);
        }
        static void Tell(string message)
        {
            // Like Act, but it shows the message without running an action or rebuilding the page.
            Player p = Player.m_localPlayer;
            if (p != null && !string.IsNullOrEmpty(message))
            {
                RavenMsg.Center(p, message);
            }
        }

        // The left page belongs to Munin and the right one to Hugin.
        static float ColumnX(bool munin)
        {
            // Fixed left edges for the two page halves.
            return munin ? 56f : 644f;
        }

        // Every page builds its column this way: a masked view from its top down to the page
        // bottom, with a list inside it that scrolls when it does not fit.
        static RectTransform Column(string name, float x, float top, float width, float spacing)
        {
            RectTransform view = Rect(name, _pages);
            // The view runs from top down to PageBottom, so its height is PageBottom - top.
            At(view, x, top, width, PageBottom - top);
            // RectMask2D hides the rows that scroll outside the view.
            view.gameObject.AddComponent<RectMask2D>();
            view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);   // the view's to react

            RectTransform list = Rect("Content", view);
            // The list is pinned to the top, stretched to the view's width and pivoted at its top
            // edge, so it grows downward.
            list.anchorMin = new Vector2(0f, 1f);
            list.anchorMax = new Vector2(1f, 1f);
            list.pivot = new Vector2(0.5f, 1f);
            list.sizeDelta = Vector2.zero;
            // Children are stacked with the given spacing and 6 px of bottom padding.
            VBox(list, spacing, TextAnchor.UpperLeft, 0, 0, 0, Mathf.RoundToInt(6f));
            // The size fitter sets the list's height from its children, which gives the ScrollRect
            // its range.
            list.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = list;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement with no inertia stops at the ends and stops when the wheel stops.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // One wheel notch moves the list by LeafH.
            scroll.scrollSensitivity = LeafH;
            scroll.inertia = false;
            // Wherever the cursor rests in the section, the wheel scrolls its page.
            view.gameObject.AddComponent<BookScrollGate>().Scroll = scroll;

            // The arrow says there is more below.
            ScrollArrow(view, scroll, 30f);
            // The list is returned, not the view, so callers add their rows straight into the
            // scrolling content.
            return list;
        }

        // A round arrow button at the bottom of the view. Only its disc takes clicks.
        static void ScrollArrow(RectTransform view, ScrollRect sr, float size)
        {
            RectTransform box = Rect("ScrollDown", view);
            // Bottom-center of the view, raised 6 px.
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0.5f, 0f);
            box.sizeDelta = new Vector2(size, size);
            box.anchoredPosition = new Vector2(0f, 6f);
            Image shadow = Img(box, "Shadow", BookArt.SoftDisc, new Color(0f, 0f, 0f, 0.3f));
            Stretch(shadow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-4f, -7f), new Vector2(4f, 1f));

            Image disc = Img(box, "Ring", BookArt.Circle, NickRing);
            Image face = Img(box, "Face", BookArt.Circle, NickDark);
            Stretch(face.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
            // k scales the drawing from a 30 px design. A size of 30 gives k = 1 and arms of 10.5
            // by 2.4; a size of 45 gives arms of 15.75 by 3.6.
            float k = size / 30f;
            // Two arms turned by -45 and +45 degrees form the down-pointing mark.
            foreach (float dir in new[] { -1f, 1f })
            {
                RectTransform arm = Img(box, "Stroke", null, NickLight).rectTransform;
                arm.anchorMin = arm.anchorMax = arm.pivot = new Vector2(0.5f, 0.5f);
                arm.sizeDelta = new Vector2(10.5f * k, 2.4f * k);
                arm.anchoredPosition = new Vector2(dir * 3.4f * k, -1f * k);
                arm.localRotation = Quaternion.Euler(0f, 0f, dir * 45f);
            }
            // Only the ring disc takes raycasts; the shadow, face and arms let clicks through.
            foreach (Image p in box.GetComponentsInChildren<Image>(true))
            {
                p.raycastTarget = p == disc;
            }

            Button b = disc.gameObject.AddComponent<Button>();
            b.targetGraphic = disc;
            Tint(b);
            // Stops any motion, then jumps to the bottom (normalized position 0).
            b.onClick.AddListener(() => { sr.StopMovement(); sr.verticalNormalizedPosition = 0f; });
            // The arrow starts hidden. BookScrollArrow is given the scroll and the arrow object.
            box.gameObject.SetActive(false);
            BookScrollArrow w = view.gameObject.AddComponent<BookScrollArrow>();
            w.Scroll = sr;
            w.Arrow = box.gameObject;
        }
        static float RavensX(bool munin)
        {
            // Munin's column starts at RowNext and Hugin's at 630.
            return munin ? RowNext : 630f;
        }

        // One full-size column per raven.
        static void PageRavens(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            // Munin's column is built first, then Hugin's.
            foreach (bool m in new[] { true, false })
            {
                ItemDrop.ItemData item = m ? munin : hugin;
                RectTransform col = Column(m ? "Munin" : "Hugin", RavensX(m), 46f, RavensW, 8f);
                if (item != null)
                {
                    RavenPage(col, m, item);
                    // The rail is added only for the player's own raven.
                    if (!Trust.Stranger(item, Player.m_localPlayer))
                    {
                        Rail(m, item);
                    }
                    FootZone(col, m, false);
                }
                else
                {
                    EmptyPage(col, m, true);   // no raven on this side
                }
            }
        }

        // A click on the band of a seated raven's portrait offers to take him off the shoulder.
        static void TakeOffPortrait(UnityEngine.UI.Image portrait, bool m, ItemDrop.ItemData item)
        {
            // Only a seated raven gets the click on his portrait band.
            if (Player.m_localPlayer == null || !RavenSeat.IsSeated(item))
            {
                return;
            }

            // The band is looked up by name under the portrait's parent.
            RectTransform seal = (RectTransform)portrait.transform.parent;
            GameObject band = seal.Find("Band").gameObject;
            Clickable(band, () => TakeOffAsk(seal, m, item));
            Tip(band, () => Lang.T("Зняти з плеча"));
        }
        static void TakeOffAsk(RectTransform by, bool m, ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            if (p == null || _root == null)
            {
                return;
            }
            // A sulk message stops the removal before any card opens.
            string sue = Quirks.Sulk(p, m);
            if (sue != null)
            {
                Tell(Lang.F("{0}: і з плеча не злізе.", sue));   // a sulk has nothing to take off
                return;
            }

            // The raven goes into the bag, so a free slot is required first.
            if (!p.GetInventory().HaveEmptySlot())
            {
                Tell(Lang.F("У сумці нема місця для {0}.\nЗвільни клітинку.", Plugin.RavenNameGen(m)));
                return;
            }

            // Any open popup and tip are closed first, so the card is the only one shown.
            ClosePopup();
            HideTip();
            var card = OpenCard("TakeOffAsk", Lang.T("Зняти з плеча"), 380f, true, false);
            TMP_Text t1 = T(card.Paper, Lang.F("Зняти {0} з плеча?", m ? Lang.T("Муніна") : Lang.T("Хугіна")), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
            t1.textWrappingMode = TextWrappingModes.Normal;
            T(card.Paper, Lang.T("Ворон перейде в сумку й образиться: довіра трохи розтане, а на плече він сяде не одразу."), 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
            AskButton(card.Foot, Lang.T("Ні"), false, ClosePopup);
            // Confirming closes the card, then toggles the seat for the captured player and item.
            AskButton(card.Foot, Lang.T("Зняти"), true, () => { ClosePopup(); RavenSeat.Toggle(p, item); });
            PlaceCard(card, by);
        }

        static void RavenPage(RectTransform col, bool m, ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            int level = Trust.Level(item);
            bool stranger = Trust.Stranger(item, p);
            // A raven on a perch does not count as away.
            bool away = Trust.Away(item) && !Perches.On(item);

            // Top: the portrait, then his name, his level and rank, and a one-line state.
            RectTransform top = Rect("Top", col);
            HBox(top, BoardDown, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            Image portrait = Portrait(top, m, 92f);
            // Asleep takes priority over away; an active raven keeps the portrait's own color.
            if (level == 0)
            {
                portrait.color = new Color(0.62f, 0.58f, 0.52f, 1f);   // sleeping
            }
            else if (away)
            {
                portrait.color = new Color(1f, 1f, 1f, 0.5f);   // away: faded
            }
            TakeOffPortrait(portrait, m, item);
            RectTransform info = Rect("Info", top);
            VBox(info, 2f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            info.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // A raven who belongs to someone else is shown without a nickname.
            Name(info, m, CDot, stranger ? null : Nicks.Current(item));
            TMP_Text rankLabel = T(info, Lang.F("Рівень {0}/{1} · <color={2}><b>{3}</b></color> · {4}", level, Trust.MaxLevel, GoldInkHex, Trust.Rank(m, level), m ? Lang.T("ліве плече") : Lang.T("праве плече")),
                15f, Ink, F.Italic, TextAlignmentOptions.TopLeft);
                rankLabel.textWrappingMode = TextWrappingModes.NoWrap;
            bool redText;
            string state = StateText(p, m, item, out redText);
            TMP_Text st = T(info, state, TalkHang, redText ? Bad : BookArt.RavenInk(m), F.Body, TextAlignmentOptions.TopLeft);   // ink in his own tone
            ItemDrop.ItemData stItem = item;
            // The refresh reads the state line again and sets its color from the same call, so the
            // words and the color change together.
            Ticking(st, () =>
            {
                bool increasedState;
                string latestState = StateText(p, m, stItem, out increasedState);   // the raven is read at redraw
                if (st != null)
                {
                    st.color = increasedState ? Bad : BookArt.RavenInk(m);   // the color tracks the words
                }

                return latestState;
            });
            Shrink(st, 11f);
            // A dirty raven's state line carries the bath tip.
            Tip(st.gameObject, () => Filthy(p, stItem) ? Bath.BookTip(stItem, m) : null);
            // The seal appears only on the player's own raven once he is awake.
            if (!stranger && level > 0)
            {
                RequestSeal(top, m, item);
            }
            if (stranger)
            {
                T(col, Lang.F("Чужий ворон: його власник — {0}. Довіри, годування й ритуалів з тобою не буде.",
                    Trust.OwnerName(item) ?? Lang.T("хтось інший")), 15f, Bad, F.Italic, TextAlignmentOptions.TopLeft);
            }

            // Meters: trust, strength, and satiety once he is awake and his own.
            RectTransform bars = Rect("Bars", col);
            VBox(bars, 8f, TextAnchor.UpperLeft, 0, 0, 0, 0);
            ItemDrop.ItemData it = item;
            if (level == 0)
            {
                // At level 0 the bar stays at 0 and reads as asleep.
                Meter(bars, Lang.T("Довіра"), () => TrustTip(m, it), () => Lang.T("спить"), () => 0f, "brush-gold", BarKey(m, Lang.T("Довіра")));   // he cannot grow yet
            }
                else
                {
                    // A Need of 0 means there is no next level, so the bar is full. Otherwise 45
                    // points of a 120 need shows "45 / 120" and fills 0.375.
                    Meter(bars, Lang.T("Довіра"), () => TrustTip(m, it), () => Trust.Need(it) > 0f ? Mathf.FloorToInt(Trust.Points(it)) + " / " + Mathf.RoundToInt(Trust.Need(it)) : Lang.T("найвища"), () => Trust.Need(it) > 0f ? Trust.Points(it) / Trust.Need(it) : 1f,
                    "brush-gold", BarKey(m, Lang.T("Довіра")));
                }

            // The fill divides by at least 1, so a strength of 0 causes no division by zero.
            Meter(bars, Lang.T("Сила"), () => Lang.F("<b>Сила {0}</b>\n\n{1}", Plugin.RavenNameGen(m), Power.Describe(it, m, true)),
                () => Mathf.FloorToInt(Power.Get(it)) + " / " + Mathf.RoundToInt(Trust.Strength(it)),
                () => Power.Get(it) / Mathf.Max(1f, Trust.Strength(it)), m ? "brush-munin" : "brush-huginn", BarKey(m, Lang.T("Сила")));
            if (level > 0 && !stranger)
            {
                // They only hunger once awake.
                SatietyGauge(bars, m, item);
            }

            // Perks: what he gives, and what he costs.
            string badText, curseText;
            RectTransform perks = Rect("Perks", col);
            HorizontalLayoutGroup perkRow = HBox(perks, 20f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            perkRow.childForceExpandWidth = false;
            Fixed(perks.gameObject, -1f, 20f); 
            TMP_Text goodLabel, badLabel;
                // When Perks.Lines gives nothing, a placeholder line is shown instead. The first
                // out value fills the good line, and the second fills the burden line.
                if (Perks.Lines(item, out badText, out curseText))
                {
                // Golden perks use GoldInkHex and bold text; other perks use the fixed color.
                string goodLine = Lang.F("<color={0}><b>Благо</b></color> <color={1}>{2}</color>", GoldInkHex, Perks.Golden(item) ? GoldInkHex : "#2f5a2a", Perks.Golden(item) ? "<b>" + badText + "</b>" : badText);
                string badLine = Lang.F("<color={0}><b>Тягар</b></color> <color={1}>{2}</color>", GoldInkHex, BadHex, curseText);
                goodLabel = Shrink(T(perks, goodLine, TalkHang, Ink, F.Body, TextAlignmentOptions.TopLeft), TalkHang);
                // Both labels show the same tip: both lines followed by PerksTip.
                Tip(goodLabel.gameObject, () => goodLine + "\n" + badLine + "\n\n" + PerksTip());
                badLabel = Shrink(T(perks, badLine, TalkHang, Ink, F.Body, TextAlignmentOptions.TopLeft), TalkHang);
                Tip(badLabel.gameObject, () => goodLine + "\n" + badLine + "\n\n" + PerksTip());
                }
                else
                {
                    Shrink(T(perks, Lang.T("Благо й тягар відкриються після покупки."), TalkHang, InkSoft, F.Italic, TextAlignmentOptions.TopLeft), 11f);
                }

            // His nature grid, only on your own raven.
            if (!stranger)
            {
                NatureGrid(col, m, item);
            }

            // What you can give him.
            GiftsRow(col, m);

            // A rune divider separates the raven's own sections from the next card.
            RuneDivider(col, true);
            NextCard(col, p, m, item);
        }

        static bool Filthy(Player p, ItemDrop.ItemData item)
        {
            // Only the player's own raven, while active, counts as filthy once his dirt reaches
            // Bath.FilthyAt.
            return item != null && !Trust.Stranger(item, p) && Trust.Active(item) && Bath.DirtOf(item) >= Bath.FilthyAt;
        }
        static string StateText(Player p, bool m, ItemDrop.ItemData item, out bool bad)
        {
            // The dirty tag is added to the text, and the bad flag from StateLine is passed
            // through unchanged.
            string state = StateLine(p, m, item, out bad);
            return Filthy(p, item) ? state + Lang.F(" · <b><color={0}>брудний</color></b>", GoldInkHex) : state;
        }
    }
}
