/*
 * Runs several parts of a conversation with an NPC: the worry he presses and what happens when the
 * player lets it go, moving items between the player's bag and the NPC's gear cells, the gift menu
 * and the NPC's reaction to a gift, idle detection while the talk window is open, and a small
 * per-player memo of rows. Each memo row is keyed by a kind letter, the NPC's seed and a cleaned
 * key. Rows(p) parses the rows from the player's custom data and caches them. FindRow and PutRow
 * read or create rows, and SaveRows writes them back, trimming with Spare. Ignoring, favours, told
 * themes and walking off are all stored through this memo. The idle fields (_touched, _alerted,
 * _nextAlert, _silenceIrk) are shared between IdleTick, IdleBack and IdleOff.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    internal static partial class NpcTalk
    {
        /// <summary>
        /// The threshold a worry must reach to be pressed: InsistAt divided by the NPC's "insist"
        /// way. When the "time" bond is negative, the way is first multiplied by
        /// NpcThreads.CutInsist, and the product is floored at 0.3 so a tiny trait can't blow the
        /// threshold up. For example, a way of 0.2 gives a divisor of 0.3, so the threshold is
        /// about 3.3 times InsistAt. A resident whose mood is under OpenAt then gets 0.85 of that,
        /// so he presses sooner.
        /// </summary>
        private static float InsistOf(NpcActor a, Player p)
        {
            return InsistAt / Mathf.Max(0.3f, Way(a, "insist") * (Bond(p, "time") < 0
                ? NpcThreads.CutInsist : 1f)) * (NpcResident.Is(a) && NpcToil.Mood(a) < OpenAt ? 0.85f : 1f);
        }

        /// <summary>
        /// Pressing needs all of these: an unfinished top worry, a greeting already done, a "time"
        /// bond of zero or less, and a worry weight at or above InsistOf for the NPC currently
        /// talked to.
        /// </summary>
        private static bool Insists(Player p)
        {
            return _top != null && !_topDone && _greeted && Bond(p, "time") <= 0
                && _top.Weight >= InsistOf(With, p);
        }

        internal static bool IgnoredLately(NpcActor a, Player p, string theme)
        {
            // The "i" row exists only after MarkIgnored. A row dated in the future counts as not
            // recent, so it never reports true.
            Row r = FindRow(p, "i", a, theme);
            return r != null && !Elsewhere(r) && NowSec - r.At < IgnoredFor * GameHour;
        }

        // Having let this one go once makes letting it go again worse.
        internal static float IgnoredWeighs(NpcActor a)
        {
            // With a grudge of 0 the weight stays at 1. It rises linearly by IgnoredMore for each
            // unit of grudge.
            return 1f + IgnoredMore * Way(a, "grudge");
        }

        private static void MarkIgnored(Player p)
        {
            // Nothing is recorded unless the talk is properly under way. The guard also skips the
            // case where the talk was ended by a door reason (WalkedOff sets one), an idle alert
            // is showing, a foe hurt the player since the talk opened, or a scene is playing.
            if (p == null || With == null || _top == null || _topDone || !_greeted || !Minded
                || _doorWhy != null || _alerted || Senses.HurtByFoeAt > _openedAt || ScenePlaying)
            {
                return;
            }
            // This must be read before r.At is overwritten below; if read after, the fresh
            // timestamp would always make it true.
            bool again = IgnoredLately(With, p, _top.Theme);
            Row r = PutRow(p, "i", With, _top.Theme);
            // A repeat within the IgnoredFor window adds to the count. Otherwise the count
            // restarts at 1, even if an old row still exists.
            r.Count = again ? r.Count + 1 : 1;
            r.At = NowSec;
            SaveRows(p);
            // The patience cost scales with the NPC's grudge, so a grudge of 0 costs nothing.
            NpcPatience.Spend(With, p, IgnoredCost * Way(With, "grudge"));
            if (again)
            {
                NpcMemory.Tell(With, "brushed_off", p.GetPlayerID(), "");
            }
            RavenBook.TalkNote(With.Form(Grammar.Fix(Lang.F("{0}: ти не вислуха{{в|ла}} про своє — це запам'ятається", With.Name), p)), false);
            Npcs.Log(With.Id + ": its worry «" + _top.Theme + "» left unanswered" + (again ? " again" : ""));
        }

        private static void Answered(Player p)
        {
            // Deleting the "i" row means the next time this theme is let go, it counts as the
            // first time again (Count 1, no "brushed_off" memory).
            Row r = _top != null ? FindRow(p, "i", With, _top.Theme) : null;
            if (r == null)
            {
                return;
            }
            Rows(p).Remove(r);
            SaveRows(p);
        }

        private static void WalkedOff(Player p)
        {
            // The "o" row uses an empty key, so there is one per NPC. Setting _doorWhy also makes
            // MarkIgnored return early for the rest of this talk.
            Row r = PutRow(p, "o", With, "");
            r.At = NowSec;
            SaveRows(p);
            _doorWhy = "walked";
            RavenBook.TalkNote(DoorNote("walked", p), false);
        }

        private static RavenBook.TalkRel Relation(Player p, string tip, float now, float toYou)
        {
            // Bundles the current patience, the attitude toward the player and their words, plus
            // the NPC's knots with the player, for the talk window.
            RavenBook.TalkRel r = new RavenBook.TalkRel
            {
                Now = now, ToYou = toYou, Tip = tip,
                NowWord = NpcPatience.NowWord(now),
                YouWord = NpcAttitude.Adjective(With, NpcAttitude.Level(With, p)),
            };
            r.Knots.AddRange(NpcThreads.Knots(With, p));
            return r;
        }

        private static void WireDoor()
        {
            // Registers DoorSorry as the deed named "doorsorry".
            Deeds["doorsorry"] = DoorSorry;
        }

        internal static string ItemWord(ItemDrop.ItemData it)
        {
            // Falls back to the raw shared name, untranslated, when no Localization instance
            // exists.
            return Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
        }

        private static ItemDrop.ItemData InCells(NpcGear g, Func<ItemDrop.ItemData, bool> which)
        {
            // Returns the first matching item in the NPC's gear cells. It returns null when there
            // is no gear, no cells, or no match.
            if (g == null || g.Cells == null)
            {
                return null;
            }

            foreach (ItemDrop.ItemData it in g.Cells.GetAllItems())
            {
                if (which(it))
                {
                    return it;
                }
            }

            return null;
        }

        private static List<ItemDrop.ItemData> InBag(Player p, Func<ItemDrop.ItemData, bool> which)
        {
            // Only unequipped items are listed, and the list stops growing at MostListed entries.
            List<ItemDrop.ItemData> r = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                if (!it.m_equipped && which(it) && r.Count < MostListed)
                {
                    r.Add(it);
                }
            }

            return r;
        }

        private static bool Claim(NpcActor a, NpcGear g)
        {
            // Returns false, with no side effect, if any precondition fails. On success this
            // client holds ownership of the NPC's network object, and g.Read has refreshed the
            // gear before any change.
            ZNetView zdo = a.GetComponent<ZNetView>();
            if (zdo == null || !zdo.IsValid() || g == null || g.Cells == null || !NpcLocker.Ready(a))
            {
                return false;
            }

            if (!zdo.IsOwner())
            {
                zdo.ClaimOwnership();
            }

            g.Read();
            return true;
        }

        // Into the player's own bag with the plain look, or thrown at his feet if
        // there's no room.
        private static void ToBag(Player p, NpcGear g, ItemDrop.ItemData it)
        {
            // The item leaves the cells and loses the NPC look before it is offered to the player.
            // If the bag is full, the whole stack is dropped 0.8 units ahead of the player and 0.5
            // up.
            g.Cells.RemoveItem(it);
            NpcGear.Look(it, false);
            if (!p.GetInventory().AddItem(it))
            {
                ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward * 0.8f + Vector3.up * 0.5f, Quaternion.identity);
            }
        }

        private static bool ToCells(Player p, NpcGear g, ItemDrop.ItemData it, bool look)
        {
            // Fails at once if the player no longer holds this item, for example because it was
            // moved after the menu opened.
            if (!p.GetInventory().ContainsItem(it))
            {
                return false;
            }

            p.GetInventory().RemoveItem(it);
            if (look)
            {
                NpcGear.Look(it, true);
            }

            // If the cells can't take the item, its look is undone and it goes back into the
            // player's inventory, and the call reports false.
            if (!g.Cells.AddItem(it))
            {
                NpcGear.Look(it, false);
                p.GetInventory().AddItem(it);
                return false;
            }

            return true;
        }

        private static void Rows(Player p, string says, List<KeyValuePair<string, Action>> rows)
        {
            // Shortcut for a menu with a single spoken text and no player line.
            Rows(p, RavenBook.Says(says), rows, null);
        }

        private static void Rows(Player p, List<RavenBook.TalkSay> lines, List<KeyValuePair<string, Action>> rows, string you)
        {
            List<RavenBook.TalkRow> items = new List<RavenBook.TalkRow>();
            foreach (KeyValuePair<string, Action> row in rows)
            {
                items.Add(new RavenBook.TalkRow { Text = row.Key });
            }

            // The NPC is captured now. If the talk has moved to another NPC by the time a row is
            // clicked, or the index is out of range, the window closes instead of running the
            // action.
            NpcActor who = With;
            RavenBook.ShowTalk(who.Name, lines, items, delegate (int i)
            {
                if (With != who || i < 0 || i >= rows.Count)
                {
                    Close();
                    return;
                }

                // A click counts as activity, so it resets the idle timer before the row's action
                // runs.
                IdleStir();
                rows[i].Value();
            }, Close, _rel, null, false, you);
        }

        private static void ShowDress(Player p, string says)
        {
            NpcGear g = With.Gear;
            // Dressing is offered only for the NPC that NpcFavours.DressFor points at. Otherwise
            // the menu falls back to the start page.
            if (g == null || NpcFavours.DressFor != With)
            {
                Show("start", p);
                return;
            }

            List<KeyValuePair<string, Action>> rows = new List<KeyValuePair<string, Action>>();
            foreach (KeyValuePair<ItemDrop.ItemData.ItemType, string> slot in DressSlots)
            {
                // Copied into loop locals so each row's delegate opens its own slot.
                ItemDrop.ItemData.ItemType type = slot.Key;
                string label = Lang.T(slot.Value);
                ItemDrop.ItemData on = g.LookIn(type);
                // Each slot row shows the item currently shown in that slot, or the "own clothes"
                // label when nothing is set.
                rows.Add(new KeyValuePair<string, Action>(on != null ? label + ": " + ItemWord(on) : label + ": " + Lang.T("своє"),
                    delegate { ShowDressSlot(p, type, label); }));
            }

            rows.Add(new KeyValuePair<string, Action>(Lang.T("Годі, досить."), delegate { Show("start", p); }));
            // The opening text falls back in order: the text passed in, then a composed
            // "dress_ask" phrase, then a fixed line.
            Rows(p, says ?? NpcPhrases.Compose(With, "dress_ask", p) ?? With.Form(Lang.T("Ну, що там у тебе?")), rows);
        }

        internal static void OpenHand(NpcActor a, Player p)
        {
            Open(a, p, ShowHand);
        }

        internal static string GiftKind(ItemDrop.ItemData it)
        {
            // Equipped items are never gifts. The checks run in order, so the earlier rules win.
            // For example, "Honey" is "sweet" before its food value is looked at. A non-food item
            // that matches none of the name rules returns null. Food that is neither fish nor meat
            // by name is "bread".
            if (it == null || it.m_shared == null || it.m_equipped)
            {
                return null;
            }

            string name = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
            {
                return "trophy";
            }
            if (name.StartsWith("Mead", StringComparison.Ordinal))
            {
                return "drink";
            }
            if (name.StartsWith("Mushroom", StringComparison.Ordinal))
            {
                return "mushroom";
            }
            if (name == "Dandelion" || name == "Thistle")
            {
                return "flower";
            }
            if (name == "Amber" || name == "AmberPearl" || name == "Ruby" || name.EndsWith("Necklace", StringComparison.Ordinal))
            {
                return "shiny";
            }
            if (name == "Honey" || name == "Raspberry" || name == "Blueberries" || name == "Cloudberry" || name.Contains("Jam"))
            {
                return "sweet";
            }
            if (it.m_shared.m_food <= 0f)
            {
                return null;
            }
            if (name.Contains("Fish"))
            {
                return "fish";
            }
            if (name.Contains("Meat") || name.Contains("Sausage") || name.Contains("Pudding") || name.Contains("Ham"))
            {
                return "meat";
            }
            return "bread";
        }

        private static float Liking(NpcActor a, string kind)
        {
            // The base taste is a per-NPC hash, lerped into 0.4 to 1.6 (Lerp clamps), times the
            // nature's liking for the kind. Each matching knack multiplies it by 1.5. For example,
            // a hash of 0.5 gives 1.0; with a Like of 1 and the cook knack, bread comes to 1.5.
            float like = Mathf.Lerp(0.4f, 1.6f, NpcNature.H(SeedOf(a), "taste_" + kind)) * NpcNature.Like(NpcNature.Of(a), kind);
            if (kind == "bread" && NpcBackstory.Knack(a, "cook") > 0f)
            {
                like *= 1.5f;
            }
            if ((kind == "mushroom" || kind == "flower") && NpcBackstory.Knack(a, "gatherer") > 0f)
            {
                like *= 1.5f;
            }
            if (kind == "trophy" && (NpcBackstory.Knack(a, "melee") > 0f || NpcBackstory.Knack(a, "guard") > 0f))
            {
                like *= 1.5f;
            }
            return like;
        }

        // 1 liked, 0 plain, -1 the kind he likes least.
        private static int Taste(NpcActor a, string kind, string name)
        {
            // Something the NPC has eaten at least twice under this name is always liked, whatever
            // the scores say.
            if (AteOf(a, name) >= 2)
            {
                return 1;
            }

            // Counts how many kinds score strictly higher and finds the lowest score among all
            // GiftKinds. For example, with bread 1.2, meat 1.3, fish 1.4 and drink 0.5: fish is
            // liked (0 better), bread is plain (2 better), and drink is disliked (the lowest, and
            // under 0.8).
            float like = Liking(a, kind);
            int better = 0;
            float least = float.MaxValue;
            foreach (string other in GiftKinds)
            {
                float l = Liking(a, other);
                if (other != kind && l > like)
                {
                    better++;
                }
                if (l < least)
                {
                    least = l;
                }
            }

            if (better < 2 && like >= 1.1f)
            {
                return 1;
            }
            // The 0.001 tolerance lets a kind that ties the minimum still count as the least
            // liked.
            return like <= least + 0.001f && like < 0.8f ? -1 : 0;
        }

        private static int AteOf(NpcActor a, string name)
        {
            return NpcToil.AteOf(a, name);
        }

        private static List<ItemDrop.ItemData> Giftable(Player p, int most = 6)
        {
            List<ItemDrop.ItemData> r = new List<ItemDrop.ItemData>();
            if (p == null)
            {
                return r;
            }

            // One entry per shared name, so several stacks of the same item show only once. The
            // list stops at most entries.
            HashSet<string> seen = new HashSet<string>();
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                if (r.Count >= most)
                {
                    break;
                }
                if (GiftKind(it) != null && seen.Add(it.m_shared.m_name))
                {
                    r.Add(it);
                }
            }

            return r;
        }

        private static void ShowGift(Player p)
        {
            NpcActor a = With;
            List<KeyValuePair<string, Action>> rows = new List<KeyValuePair<string, Action>>();
            foreach (ItemDrop.ItemData it in Giftable(p, 6))
            {
                // Copied so each row's delegate gives its own item. The same "you" text is later
                // echoed as the player's line in the reply.
                ItemDrop.ItemData x = it;
                string you = Lang.F("Ось, тримай: {0}.", ItemWord(it));
                rows.Add(new KeyValuePair<string, Action>(you, delegate { Give(p, x, you); }));
            }

            rows.Add(new KeyValuePair<string, Action>(Lang.T("Ні, потім."), delegate { Show("start", p); }));
            Rows(p, NpcPhrases.Compose(a, "gift_ask", p) ?? a.Form(Lang.T("Мені? А що там?")), rows);
        }

        private static void Give(Player p, ItemDrop.ItemData it, string you)
        {
            NpcActor a = With;
            string kind = GiftKind(it);
            // Everything is checked again at click time: the item must still be a gift kind and
            // still be in the bag, and FirstToday must pass for GiftRow. Otherwise the player goes
            // back to the start page with nothing taken.
            if (a == null || kind == null || !p.GetInventory().ContainsItem(it) || !FirstToday(a, p, GiftRow))
            {
                Show("start", p);
                return;
            }

            string word = ItemWord(it);
            // The taste is read from the localized word before the item is fed or removed.
            int taste = Taste(a, kind, word);
            // Food goes through Feed; anything else loses one unit from its stack.
            if (it.m_shared.m_food > 0f)
            {
                Feed(a, p, it);
            }
            else
            {
                p.GetInventory().RemoveItem(it, 1);
            }

            // An NPC counts as grumpy if his tones include "бурч" or his nature is "bully". Only a
            // grumpy NPC turns a disliked gift into an insult.
            bool grumpy = NpcPhrases.Tones(a).Contains("бурч") || NpcNature.Is(a, "bully");
            string theme = taste > 0 ? "gift_liked" : taste < 0 ? (grumpy ? "gift_insult" : "gift_disliked") : "gift_plain";
            long id = p.GetPlayerID();
            // Liked gifts pass a negative patience cost and warm the NPC. Plain gifts nudge the
            // attitude by GiftPlainWarm. A disliked gift to a non-grumpy NPC changes nothing but
            // the line he says.
            if (taste > 0)
            {
                NpcMemory.Tell(a, "gift_liked", id, NpcMemory.Thing(NpcKit.PrefabOf(it), 1));
                NpcPatience.Spend(a, p, -GiftLikedPatience);
                Warmer(a);
            }
            else if (taste == 0)
            {
                NpcAttitude.Tell(a, id, GiftPlainWarm, 100f);
            }
            else if (grumpy)
            {
                NpcMemory.Tell(a, "gift_insult", id, NpcMemory.Thing(NpcKit.PrefabOf(it), 1));
                NpcPatience.Irritate(a, p, GiftIrk);
                Colder(a, false);
            }

            // Falls back to an ellipsis when no phrase exists for the theme.
            string line = NpcPhrases.Compose(a, theme, p, new Dictionary<string, string> { { "item", word } }) ?? "…";
            Npcs.Log(a.Id + ": given " + word + " (" + kind + ", " + (taste > 0 ? "liked" : taste < 0 ? "not liked" : "plain") + ")");
            List<KeyValuePair<string, Action>> rows = new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>(Welcome(a, p), delegate { Show("start", p); }),
                new KeyValuePair<string, Action>(Bye(a, p), Close),
            };
            Rows(p, RavenBook.Says(NpcBody.Spoken(a, line)), rows, you);
        }

        private static void WireGift()
        {
            // The "giftable" condition tests Him rather than With. Passing 1 to Giftable stops
            // after the first gift-worthy item.
            Places[GiftPlace] = ShowGift;
            StoryCond.Register("giftable", new StoryCond.Kind
            {
                Usage = "giftable   (у тебе є що йому подарувати, і сьогодні ти ще не дарував)",
                Test = (pl, w) => Him != null && pl != null && !DoneToday(Him, pl, GiftRow) && Giftable(pl, 1).Count > 0,
            });
        }

        private static bool IdleTick(Player p)
        {
            // Activity means a mouse move beyond StirMoved (squared distances are compared,
            // avoiding a square root), any key press, or scrolling.
            Vector3 mouse = Input.mousePosition;
            bool moved = (mouse - _mouseAt).sqrMagnitude > StirMoved * StirMoved;
            if (moved || Input.anyKeyDown || Input.mouseScrollDelta.y != 0f)
            {
                _mouseAt = mouse;
                _touched = Time.time;
            }

            float idle = Time.time - _touched;
            // True is returned only here, after Gone has closed the talk.
            if (idle > IdleFor)
            {
                Gone(p);
                return true;
            }

            // Between AlertAt and IdleFor, an alert is shown at most once every AlertEvery
            // seconds.
            if (idle < AlertAt || Time.time < _nextAlert)
            {
                return false;
            }

            _nextAlert = Time.time + AlertEvery;
            // No line is used while the NPC is in a rescue state. Setting _nextAlert to MaxValue
            // then stops further alerts until IdleOff resets it to 0.
            string line = NpcRescueTalk.State(With) != null ? null
                : IdleLine(_alerted ? "idle_alert_more" : "idle_alert", p);
            if (line == null)
            {
                _nextAlert = float.MaxValue;
                return false;
            }

            bool first = !_alerted;
            _alerted = true;
            RavenBook.ShowTalkAlert(With.Name, NpcBody.Spoken(With, (first ? "{~shrug} " : "") + line).Trim());
            // The irk only accumulates in _silenceIrk; it is applied in IdleOff. The first alert
            // also adds a shrug and records the ZonedOut memory.
            if (Minded)
            {
                _silenceIrk += first ? AlertIrk : MoreIrk;
                if (first)
                {
                    NpcMemory.Tell(With, ZonedOut, p.GetPlayerID(), "");
                }
            }

            return false;
        }

        private static void Gone(Player p)
        {
            NpcActor a = With;
            // An NPC in a rescue state says nothing and adds no irk, but the talk still closes.
            if (Minded && NpcRescueTalk.State(a) == null)
            {
                _silenceIrk += GoneIrk;
                string line = NpcPhrases.Compose(a, "idle_gone", p);
                if (!string.IsNullOrEmpty(line))
                {
                    a.Say(line, p);
                }
            }

            Close();
        }

        private static string IdleLine(string theme, Player p)
        {
            // The "_close" variant is tried first for NPCs at the "close" attitude level, falling
            // back to the plain theme. An empty result becomes null.
            string texts = NpcAttitude.Level(With, p) == "close" ? NpcPhrases.Compose(With, theme + "_close", p) : null;
            if (string.IsNullOrEmpty(texts))
            {
                texts = NpcPhrases.Compose(With, theme, p);
            }

            return string.IsNullOrEmpty(texts) ? null : texts;
        }

        internal static void IdleStir()
        {
            _touched = Time.time;
        }

        private static string IdleBack(Player p)
        {
            // The timer is always reset. Only when an alert was showing does this clear the alert
            // state, applying the stored irk, and return an "idle_back" line (null if none
            // exists).
            _touched = Time.time;
            if (!_alerted)
            {
                return null;
            }

            IdleOff();
            string line = NpcPhrases.Compose(With, "idle_back", p);
            return string.IsNullOrEmpty(line) ? null : line;
        }

        private static void IdleOff()
        {
            // The irk goes to the local player, not to any player passed elsewhere. Resetting
            // _nextAlert to 0 lets alerts fire again.
            if (_silenceIrk > 0 && With != null && Minded)
            {
                NpcPatience.Irritate(With, Player.m_localPlayer, _silenceIrk);
            }

            _silenceIrk = 0;
            _alerted = false;
            _nextAlert = 0;
            RavenBook.HideTalkAlert();
        }

        // The rows are kept in the player's custom data and read back only when
        // the stored text has changed.
        private static List<Row> Rows(Player p)
        {
            // The format is "kind|seed|key|count|at|words" with ';' after each row. For example,
            // "i|42|storm|2|7200|" gives kind i, seed 42, key storm, count 2, at 7200 and empty
            // words. Malformed parts, including the empty one after the last ';', are skipped
            // silently.
            string raw;
            if (p == null || !p.m_customData.TryGetValue(MemoKey, out raw))
            {
                raw = "";
            }

            // One static cache serves all players, matched only by the raw text. A null player
            // reads as empty text.
            if (_rows != null && raw == _rowsRaw)
            {
                return _rows;
            }

            _rowsRaw = raw;
            _rows = new List<Row>();
            foreach (string part in raw.Split(';'))
            {
                string[] f = part.Split('|');
                uint seed;
                int count;
                long at;
                if (f.Length >= 6
                    && uint.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out seed)
                    && int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                    && long.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out at))
                {
                    _rows.Add(new Row { Kind = f[0], Seed = seed, Key = f[2], Count = count, At = at, Words = f[5] });
                }
            }

            return _rows;
        }

        private static void SaveRows(Player p)
        {
            // This writes whatever _rows holds, so Rows(p) must have loaded this player's rows
            // first.
            if (p == null || _rows == null)
            {
                return;
            }

            // Caps the memo at 160 rows, dropping one row at a time as chosen by Spare.
            while (_rows.Count > 160)
            {
                _rows.Remove(Spare(_rows));
            }

            StringBuilder sb = new StringBuilder();
            foreach (Row r in _rows)
            {
                sb.Append(r.Kind).Append('|')
                    .Append(r.Seed.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(r.Key).Append('|')
                    .Append(r.Count.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(r.At.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(r.Words).Append(';');
            }

            p.m_customData[MemoKey] = sb.ToString();
            // Storing the written text keeps the cache valid, so the next Rows(p) returns the same
            // list without parsing it again.
            _rowsRaw = p.m_customData[MemoKey];
        }

        private static uint SeedOf(NpcActor a)
        {
            // A missing actor or ZDO gives seed 0, so all such NPCs share their rows.
            if (a == null || a.Zdo == null)
            {
                return 0u;
            }

            return NpcKit.Seed(a.Zdo);
        }

        private static Row FindRow(Player p, string kind, NpcActor a, string key)
        {
            uint seed = SeedOf(a);
            // Cleaned the same way as in PutRow, so a raw theme matches the stored key.
            key = Clean(key, 60);
            foreach (Row r in Rows(p))
            {
                if (r.Seed == seed && r.Kind == kind && r.Key == key)
                {
                    return r;
                }
            }

            return null;
        }

        private static Row PutRow(Player p, string kind, NpcActor a, string key)
        {
            // A new row starts with count 0 and at 0 and is not saved here. Callers set the fields
            // and call SaveRows.
            Row r = FindRow(p, kind, a, key);
            if (r != null)
            {
                return r;
            }

            uint seed = SeedOf(a);
            List<Row> rows = Rows(p);
            List<Row> his = rows.FindAll(x => x.Seed == seed);
            // Once this NPC already holds MostOfOne rows, one of his own is evicted first, so one
            // NPC can't crowd out the others.
            if (his.Count >= MostOfOne)
            {
                rows.Remove(Spare(his));
            }

            r = new Row { Kind = kind, Seed = seed, Key = Clean(key, 60) };
            rows.Add(r);
            return r;
        }

        // The row to let go first: stale "told" rows, then ordinary ones, then
        // those that hold a promise; the oldest within a rank.
        private static Row Spare(List<Row> among)
        {
            // Rank 0 is "t" rows that are future-dated or older than ToldFor hours. Rank 2 is done
            // favours, "m", "q" and the gift row. For example, an old ordinary row goes before a
            // fresh promise. Ties go to the smaller At, and the earliest in the list wins an exact
            // tie. An empty list gives null.
            Row best = null;
            int bestRank = int.MaxValue;
            foreach (Row r in among)
            {
                int rank;
                if (r.Kind == "t" && (Elsewhere(r) || NowSec - r.At >= ToldFor * GameHour))
                {
                    rank = 0;
                }
                else if ((r.Kind == "f" && r.Count == 1) || r.Kind == "m" || r.Kind == "q" || (r.Kind == "g" && r.Key == GiftRow))
                {
                    rank = 2;
                }
                else
                {
                    rank = 1;
                }

                if (best == null || rank < bestRank || (rank == bestRank && r.At < best.At))
                {
                    best = r;
                    bestRank = rank;
                }
            }

            return best;
        }

        private static string Clean(string s, int most)
        {
            // Separators are replaced so a key can't break the row format, for example "a|b;c"
            // becomes "a/b,c". Newlines become spaces and the result is cut to most characters.
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '|':
                        sb.Append('/');
                        break;
                    case ';':
                        sb.Append(',');
                        break;
                    case '\n':
                    case '\r':
                        sb.Append(' ');
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }

            string r = sb.ToString();
            return r.Length <= most ? r : r.Substring(0, most);
        }

        private static long NowSec
        {
            // Truncated to whole seconds, matching the long stored in rows.
            get { return (long)NpcRescue.Now; }
        }

        private static int Today
        {
            // Whole game days elapsed. For example, with a 1800 s day and Now at 4000, this gives
            // day 2.
            get { return (int)(NpcRescue.Now / (GameHour * 24f)); }
        }

        // A row dated in the future belongs to another world or a reset clock.
        private static bool Elsewhere(Row r)
        {
            // Future-dated rows are treated as absent or expired by every reader in this file.
            return r.At > NowSec;
        }

        private static float GameHour
        {
            // Falls back to a 1800-second day (75 s per hour) when EnvMan isn't there yet.
            get { return (EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f) / 24f; }
        }

        internal static bool ToldLately(NpcActor a, Player p, string theme)
        {
            Row r = FindRow(p, "t", a, theme);
            // True only for a "t" row set within the last ToldFor game hours.
            return r != null && !Elsewhere(r) && NowSec - r.At < ToldFor * GameHour;
        }

        internal static long AwayToldAt(NpcActor a, Player p)
        {
            // Returns 0 when there is no row or it is future-dated, otherwise the time of the last
            // "w" mark.
            Row r = FindRow(p, "w", a, "");
            if (r == null || Elsewhere(r))
            {
                return 0L;
            }

            return r.At;
        }

        internal static void AwayTold(NpcActor a, Player p)
        {
            Row r = PutRow(p, "w", a, "");
            r.At = NowSec;
            SaveRows(p);
        }

        internal static void MarkTold(Player p, NpcActor a, string theme)
        {
            Told(p, a, theme);
        }

        private static void Told(Player p, NpcActor a, string theme)
        {
            // Creates or refreshes the "t" row with the current time, then saves.
            Row r = PutRow(p, "t", a, theme);
            r.At = NowSec;
            SaveRows(p);
        }

        internal static bool FavourShut(NpcActor a, Player p, string id, bool once)
        {
            Row r = FindRow(p, "f", a, id);
            if (r == null)
            {
                return false;
            }

            // A done favour (count 1) is shut exactly when once is true, regardless of time. An
            // asked but unfinished one is shut for FavourOff game hours. For example, with
            // FavourOff 2 and a 75 s hour, it is shut for 150 s.
            return r.Count == 1 ? once : !Elsewhere(r) && NowSec - r.At < FavourOff * GameHour;
        }

        internal static void FavourAsked(NpcActor a, Player p, string id, bool done)
        {
            Row r = PutRow(p, "f", a, id);
            // The count doubles as a done flag: 1 for done, 0 for only asked.
            r.Count = done ? 1 : 0;
            r.At = NowSec;
            SaveRows(p);
        }

        private static void ParseRaven(Node n, string line, List<string> errors)
        {
            int colon = line.IndexOf(':');
            // Skips the first character, the line's marker. The split makes at most three parts,
            // so conditions keep their own spaces. With no colon, or a colon at index 0, the head
            // is empty and the line is rejected.
            string[] head = colon > 0
                ? line.Substring(1, colon - 1).Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries)
                : new string[0];
            if (head.Length < 2
                || (head[0] != "hugin" && head[0] != "munin" && head[0] != "any")
                || (head[1] != "aside" && head[1] != "aloud"))
            {
                errors.Add("«" + line + "»: ~hugin|munin|any aside|aloud: words");
                return;
            }

            RavenLine r = new RavenLine { Who = head[0], Aloud = head[1] == "aloud", Text = line.Substring(colon + 1).Trim() };
            if (head.Length > 2)
            {
                // A leading '?' before the conditions is dropped before parsing.
                r.When.AddRange(StoryCond.Parse(head[2].TrimStart('?').Trim(), errors));
            }

            n.Ravens.Add(r);
        }

        private static bool RavenHere(Player p, string who, out bool munin)
        {
            // "hugin" and "munin" each restrict to one raven, and any other value allows both.
            // When both are free, a coin flip picks one.
            bool hugin = who != "munin" && EmoteTalk.Free(p, false);
            bool second = who != "hugin" && EmoteTalk.Free(p, true);
            munin = hugin && second ? UnityEngine.Random.value < 0.5f : second;
            // Also needs RavenBook.Given. The munin output is set even when this returns false.
            return (hugin || second) && RavenBook.Given(p);
        }

        private static bool Present(Player p, string who, out bool munin)
        {
            // The same choice as RavenHere, but using shoulder presence and without the
            // RavenBook.Given check.
            bool hugin = who != "munin" && Shoulder.Present(p, false);
            bool second = who != "hugin" && Shoulder.Present(p, true);
            munin = hugin && second ? UnityEngine.Random.value < 0.5f : second;
            return hugin || second;
        }
    }
}
