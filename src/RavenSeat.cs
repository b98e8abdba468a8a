/*
 * Keeps raven items on a player's shoulders instead of in inventory cells: Seated maps each worn
 * raven to its player, and Shelf holds the instances lifted out of the bag. Sit, TakeOff and
 * Toggle move a raven between bag and shoulder, and Tick reconciles both collections with the bag
 * and drives the death watch. Saving and Loaded carry the shoulder through the character's custom
 * data. Died chooses, for each raven, between staying and the grave, and grows a full bag by one
 * row that GraveMade closes again. Sulk timers in custom data block re-seating after a voluntary
 * take-off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>The raven sits on the shoulder instead of being worn in a slot.
    ///
    /// Two ravens, one per shoulder. A raven dropped out of the bag while on
    /// the shoulder is taken off.</summary>
    internal static class RavenSeat
    {
        /// <summary>
        /// Custom-data key that Loaded strips from bag ravens; an item that carried it and is not
        /// already equipped is seated quietly, so it stays in its bag cell until Tick lifts it onto
        /// the shoulder.
        /// </summary>
        private const string OldWornKey = "RavenWatch_worn";
        /// <summary>
        /// Character custom-data key holding the base64 text of a serialized four-by-one inventory
        /// of shoulder ravens; Saving writes it, and ReadShelf reads it and then removes it.
        /// </summary>
        private const string ShelfKey = "RavenWatch_shoulderItems";

        /// <summary>Marks a raven to be put back on its owner's shoulder when
        /// it comes back into the bag (set when it leaves with the gear on death).</summary>
        private const string ReseatKey = "RavenWatch_reseat";

        /// <summary>How far from the place of death the watch looks for a raven.</summary>
        private const float WatchRadius = 20f;

        internal static bool Restoring;

        /// <summary>
        /// While true, TakeOff never refuses because of a sulk, and TakenOff starts no timer.
        /// </summary>
        internal static bool Crumbling;

        private static string Key(bool munin)
        {
            // Character custom-data key of each raven's sulk deadline: TakenOff writes it, Until
            // parses it, and Reset deletes both.
            return munin ? "RavenWatch_seatMunin" : "RavenWatch_seatHugin";
        }

        /// <summary>
        /// Each raven treated as worn, keyed by the item instance and mapped to the player it sits
        /// on. An entry only counts when the item's m_equipped is also set, and most readers also
        /// require the item to be either in Shelf or in that player's bag; Tick drops entries that
        /// are in neither.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Player> Seated =
            new Dictionary<ItemDrop.ItemData, Player>();

        /// <summary>Item instances taken out of the bag while on the shoulder.</summary>
        private static readonly HashSet<ItemDrop.ItemData> Shelf =
            new HashSet<ItemDrop.ItemData>();

        /// <summary>
        /// Set when the saved shoulder blob failed to load; while set, Saving with nothing shelved
        /// keeps that blob instead of deleting the only copy of those ravens.
        /// </summary>
        private static bool _shelfUnread;

        /// <summary>When the no-room message was last shown; it comes at most once a minute.</summary>
        private static float _roomToldAt = -999f;

        /// <summary>
        /// When false, Waiting reports no sulk, MaySit skips the sulk check and TakenOff sets no
        /// timer; the rule of one raven per shoulder still holds.
        /// </summary>
        internal static bool Enabled = true;

        /// <summary>
        /// Sulk length; TakenOff stores Minutes * 60 seconds, so 30 gives 1800, and zero or less
        /// sets no timer at all.
        /// </summary>
        internal static float Minutes = 30f;

        /// <summary>Equip and unequip duration on the shoulder, so a raven hops
        /// up and down briskly.</summary>
        internal static float EquipSeconds = 1f;

        /// <summary>
        /// Found by name through reflection; when null, Queue returns false and Toggle seats the
        /// raven at once instead.
        /// </summary>
        private static readonly MethodInfo QueueOn =
            AccessTools.Method(typeof(Player), "QueueEquipAction");

        /// <summary>
        /// The same lookup for taking off; a null result makes Toggle call TakeOff directly.
        /// </summary>
        private static readonly MethodInfo QueueOff =
            AccessTools.Method(typeof(Player), "QueueUnequipAction");

        /// <summary>
        /// The inventory's private row count, raised by one in GraveRow and put back in GraveMade.
        /// </summary>
        private static readonly FieldInfo InvHeight =
            AccessTools.Field(typeof(Inventory), "m_height");

        /// <summary>
        /// The inventory's private item list. GraveRow writes a raven into it directly when AddItem
        /// finds no cell, and GraveMade searches it for ravens still lying in the extra row.
        /// </summary>
        private static readonly FieldInfo InvList =
            AccessTools.Field(typeof(Inventory), "m_inventory");

        /// <summary>
        /// The one bag grown by GraveRow, kept until GraveMade restores it.
        /// </summary>
        private static Inventory _grown;
        /// <summary>
        /// The player whose bag was grown; GraveMade seats leftover ravens back on this player.
        /// </summary>
        private static Player _grownFor;
        /// <summary>
        /// Height before growing, which is also the y of the extra row; -1 means nothing is grown.
        /// </summary>
        private static int _grownFrom = -1;
        /// <summary>
        /// Next free column in the extra row; once it reaches the bag's width, GraveRow gives up.
        /// </summary>
        private static int _rowX;

        /// <summary>The player whose death was last handled.</summary>
        private static Player _diedPlayer;

        /// <summary>The player whose ravens the death watch follows.</summary>
        private static Player _watchFor;

        /// <summary>
        /// Position taken in WatchFrom; Near measures the watch radius from it.
        /// </summary>
        private static Vector3 _diedAt;

        /// <summary>
        /// The ravens followed after the latest death. The list is cleared by WatchFrom, and also
        /// once the watched player is alive again or another player ticks.
        /// </summary>
        private static readonly List<Watched> DeathWatch = new List<Watched>(2);

        /// <summary>
        /// One followed raven: its journal id, its kind, whether it was meant to stay on the
        /// shoulder, the grave it was last found in (searched first next time), and the last place
        /// logged, so Seen reports only changes.
        /// </summary>
        private sealed class Watched
        {
            internal string Id;
            internal bool Munin;
            internal bool Stay;
            internal Container Grave;
            internal string Where = "";
        }

        internal static bool IsSeated(ItemDrop.ItemData item)
        {
            // Both conditions are needed: Sit and Died clear m_equipped to make an item read as
            // unseated even while its Seated entry remains.
            return item != null && item.m_equipped && Seated.ContainsKey(item);
        }

        /// <summary>This raven is on the shoulder rather than in a slot.</summary>
        internal static bool OnShelf(ItemDrop.ItemData item)
        {
            // Membership is by item instance, so a copy with the same data does not count.
            return item != null && Shelf.Contains(item);
        }

        /// <summary>The ravens this player has on the shoulder, out of the bag.</summary>
        internal static List<ItemDrop.ItemData> Shelved(Player p)
        {
            // Gathers the items in Shelf whose Seated owner is p; a shelved item without a Seated
            // entry gets no owner and is skipped for any real player.
            List<ItemDrop.ItemData> ours = new List<ItemDrop.ItemData>(2);
            foreach (ItemDrop.ItemData item in Shelf)
            {
                if (item != null && Owner(item) == p)
                {
                    ours.Add(item);
                }
            }
            return ours;
        }

        private static Player Owner(ItemDrop.ItemData item)
        {
            Player p;
            // Null for items that have no Seated entry.
            return Seated.TryGetValue(item, out p) ? p : null;
        }

        /// <summary>Reused by Tick, so the once-a-second loop does not allocate.</summary>
        private static readonly List<ItemDrop.ItemData> Gone =
            new List<ItemDrop.ItemData>(4);

        /// <summary>
        /// Reused by Tick for seated ravens still in the bag; they are gathered during the walk
        /// over Seated and moved onto Shelf only after that walk ends.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Move =
            new List<ItemDrop.ItemData>(4);

        internal static void SeatedOf(Player p, out ItemDrop.ItemData hugin,
            out ItemDrop.ItemData munin)
        {
            // Fills each out value with at most one raven; if several of a kind qualify, the last
            // one met in the dictionary walk wins. Both stay null for a null player.
            hugin = null;
            munin = null;
            if (p == null)
            {
                return;
            }
            Inventory inv = p.GetInventory();
            foreach (KeyValuePair<ItemDrop.ItemData, Player> kv in Seated)
            {
                if (kv.Value != p || !kv.Key.m_equipped)
                {
                    continue;
                }
                bool munin2;
                if (!RavenItem.IsRaven(kv.Key, out munin2))
                {
                    continue;
                }
                // An entry that is neither shelved nor in the bag has left it, and Tick will drop
                // it; it is not reported in the meantime.
                if (!Shelf.Contains(kv.Key) && !inv.ContainsItem(kv.Key))
                {
                    continue;
                }
                if (munin2)
                {
                    munin = kv.Key;
                }
                else
                {
                    hugin = kv.Key;
                }
            }
        }

        private static void ToShelf(Player p, ItemDrop.ItemData item)
        {
            // An item that is already shelved returns here, so the bag removal runs once per item.
            if (Shelf.Contains(item))
            {
                return;
            }
            // The item is added to Shelf first and then taken out of the bag; the result of
            // RemoveItem is not checked, so the item counts as shelved either way.
            Shelf.Add(item);
            p.GetInventory().RemoveItem(item);
        }

        /// <summary>Puts a raven straight onto its shoulder instead of into the bag.</summary>
        internal static bool OntoShoulder(Player p, ItemDrop.ItemData item)
        {
            bool munin;
            // Only the local player, a raven, and a shoulder that MaySit allows get through;
            // otherwise the method returns false and changes nothing.
            if (p == null || item == null || p != Player.m_localPlayer ||
                !RavenItem.IsRaven(item, out munin) || !MaySit(p, item, munin))
            {
                return false;
            }
            // The raven goes on Shelf before the quiet Sit, so it reaches the shoulder without
            // ever passing through a bag cell; Sit with quiet set does no shelving itself.
            Shelf.Add(item);
            if (Sit(p, item, true))
            {
                RavenJournal.Note(p, item, "on the shoulder (back from home)");
                RavenItem.ForgetWorn(); //--- a stale answer would say the raven wasn't on its shoulder
                return true;
            }
            // Sit refused, for example because another raven of the same kind already sits there.
            // Both steps are undone, so the caller can place the item elsewhere.
            Shelf.Remove(item);
            item.m_equipped = false;
            return false;
        }

        /// <summary>--- Back to the bag ---</summary>
        private static bool FromShelf(Player p, ItemDrop.ItemData item)
        {
            // An item not on Shelf counts as already back. A shelved one leaves Shelf only after
            // AddItem succeeds, so with a full bag it stays shelved and false is returned.
            if (!Shelf.Contains(item))
            {
                return true;
            }
            if (!p.GetInventory().AddItem(item))
            {
                return false;
            }
            Shelf.Remove(item);
            return true;
        }

        private static void NoRoom(Player p, bool munin)
        {
            // Time.time is in seconds: after a message at 10, a call at 40 is silent and one at 71
            // shows again.
            if (Time.time - _roomToldAt < 60f)
            {
                return;
            }
            _roomToldAt = Time.time;
            RavenMsg.Center(p, Lang.F("У сумці нема місця для {0}.\nЗвільни клітинку.", Plugin.RavenNameGen(munin)), 1);
        }

        /// <summary>--- Both shoulders in the character save ---

        /// The bag's own save only carries the bag: the raven sits in no cell
        /// while worn, so the shoulders are saved with the character.</summary>
        internal static void Saving(Player p)
        {
            if (p == null)
            {
                return;
            }
            // Only ravens out of the bag are written; seated ravens still in a bag cell travel
            // with the bag's own save.
            List<ItemDrop.ItemData> ours = Shelved(p);
            // With nothing on the shoulder, the key is removed so an old blob does not bring
            // ravens back on the next load, except when that blob could not be read.
            if (ours.Count == 0)
            {
                if (!_shelfUnread)
                {
                    p.m_customData.Remove(ShelfKey);
                }
                return;
            }
            try
            {
                Inventory shelfInv = new Inventory(ShelfKey, null, 4, 1);
                // The shelf inventory is four cells wide and one high, so at most four ravens are
                // written, each into its own cell j.
                for (int j = 0; j < ours.Count && j < 4; j++)
                {
                    shelfInv.AddItem(ours[j], new Vector2i(j, 0));
                }
                // Serialized through the inventory's own Save into a ZPackage and stored in custom
                // data as base64 text.
                ZPackage pkg = new ZPackage();
                shelfInv.Save(pkg);
                p.m_customData[ShelfKey] = pkg.GetBase64();
            }
            catch (Exception e)
            {
                // On failure only a log line is written; the key keeps whatever value it had
                // before.
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Shoulder ravens were not saved: " + e.Message);
                }
            }
        }

        private static void ReadShelf(Player p)
        {
            // Cleared first, so a later successful read lifts the hold that Saving honours.
            _shelfUnread = false;
            string blob;
            if (!p.m_customData.TryGetValue(ShelfKey, out blob))
            {
                return;
            }
            // A fresh four-by-one inventory to read into. If Load throws, _shelfUnread is set and
            // the blob stays in custom data.
            Inventory shelfInv = new Inventory(ShelfKey, null, 4, 1);
            try
            {
                shelfInv.Load(new ZPackage(blob));
            }
            catch (Exception e)
            {
                _shelfUnread = true;
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Shoulder ravens could not be read (kept in the character): " + e.Message);
                }
                return;
            }
            // The key is removed only after a good read; from here on, the ravens exist in memory
            // until the next Saving writes them again.
            p.m_customData.Remove(ShelfKey);
            // Walks a copy of the loaded items.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(shelfInv.GetAllItems()))
            {
                bool munin;
                if (!RavenItem.IsRaven(item, out munin))
                {
                    continue;
                }
                // Shelved and seated quietly, so there is no sulk check or message; Sit still
                // refuses a second raven of a kind that is already seated.
                Shelf.Add(item);
                // When Sit refuses, the raven is unshelved and goes into the bag, or, failing
                // that, is dropped one unit above the player's position.
                if (!Sit(p, item, true))
                {
                    Shelf.Remove(item);
                    item.m_equipped = false;
                    //--- no room in the bag: drop it at the player's feet
                    //--- rather than lose it
                    if (!p.GetInventory().AddItem(item))
                    {
                        ItemDrop.DropItem(item, 1, p.transform.position + Vector3.up,
                            Quaternion.identity);
                    }
                }
            }
        }

        private static double Until(Player p, bool munin)
        {
            string value;
            double parsed;
            // The deadline is stored as text and parsed with the invariant culture.
            if (p != null && p.m_customData.TryGetValue(Key(munin), out value) &&
                double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture,
                    out parsed))
            {
                return parsed;
            }
            // A missing key or text that is not a number gives 0, a time already past, so no sulk
            // is reported.
            return 0;
        }

        /// <summary>Clears both ravens' sulking timers on this character.</summary>
        internal static void Reset(Player p)
        {
            if (p == null)
            {
                return;
            }
            p.m_customData.Remove(Key(false));
            p.m_customData.Remove(Key(true));
        }

        /// <summary>Is a raven still sitting out its sulk?</summary>
        internal static bool Waiting(Player p, bool munin)
        {
            // True only while Enabled and some time is still left.
            return Enabled && Left(p, munin).Length > 0;
        }

        /// <summary>How long is left on that raven, in words, or nothing.
        ///
        /// Saying the raven holds a grudge means saying how long it holds it.</summary>
        internal static string Left(Player p, bool munin)
        {
            double until = Until(p, munin);
            // The deadline minus the current world time, passed through WorldTime.Sane. For
            // example, a deadline of 1000 with the time now at 400 leaves 600 seconds, which
            // RavenAbilities.Span turns into words; zero or less gives the empty string.
            float left = WorldTime.Sane(until - WorldTime.Now);
            return left > 0 ? RavenAbilities.Span(left) : "";
        }

        /// <summary>Can this raven sit on its shoulder now?
        /// Says why not in the middle of the screen.</summary>
        internal static bool MaySit(Player p, ItemDrop.ItemData item, bool munin)
        {
            // Other players, and a raven that is already seated, pass without any check or
            // message.
            if (p == null || p != Player.m_localPlayer || IsSeated(item))
            {
                return true;
            }
            ItemDrop.ItemData worn, other;
            RavenItem.Worn(p, out worn, out other);
            // RavenItem.Worn gives the Hugin raven first and the Munin one second, as On shows, so
            // this looks at the shoulder of this raven's own kind.
            if ((munin ? other : worn) != null)
            {
                RavenMsg.Center(p, munin ? Lang.T("На лівому плечі вже сидить Мунін.\nДругого він заклює.")
                    : Lang.T("На правому плечі вже сидить Хугін.\nДвом там тісно."), 1);
                return false;
            }
            // The occupied-shoulder rule above is enforced even when sulking is switched off.
            if (!Enabled)
            {
                return true;
            }
            // An empty string means no time is left, so the raven may sit.
            string left = Left(p, munin);
            if (left.Length == 0)
            {
                return true;
            }
            RavenMsg.Center(p, munin
                ? Lang.F("Мунін ще ображений, дебіле.\nЧекай {0}.", left)
                : Lang.F("Хугін ще сумує.\nСяде через {0}.", left), 1);
            return false;
        }

        /// <summary>Put the raven onto its shoulder.
        ///
        /// Says why in the middle of the screen when it will not sit.</summary>
        internal static bool Sit(Player p, ItemDrop.ItemData item, bool quiet)
        {
            bool munin;
            // Sit requires a raven. With quiet set, it skips MaySit, the journal note and the move
            // to Shelf; quiet callers either shelve the item themselves first or leave it in the
            // bag, where Tick later lifts it onto Shelf.
            if (p == null || !RavenItem.IsRaven(item, out munin))
            {
                return false;
            }
            // Already seated counts as success, and nothing changes.
            if (IsSeated(item))
            {
                return true;
            }
            if (!quiet && !MaySit(p, item, munin))
            {
                return false;
            }
            // Looks for another equipped raven of the same kind seated on p that is still shelved
            // or in the bag; stale entries that have left both do not block.
            foreach (KeyValuePair<ItemDrop.ItemData, Player> kv in Seated)
            {
                if (kv.Value != p || kv.Key == item || !kv.Key.m_equipped)
                {
                    continue;
                }
                bool otherMunin;
                if (!RavenItem.IsRaven(kv.Key, out otherMunin) || otherMunin != munin)
                {
                    continue;
                }
                if (!Shelf.Contains(kv.Key) &&
                    !p.GetInventory().ContainsItem(kv.Key))
                {
                    continue;
                }
                //--- Another raven of the same kind already sits on that
                //--- shoulder ---
                item.m_equipped = false;
                // The refusal also clears m_equipped on the new item, so it never reads as seated.
                return false;
            }
            // Marked worn and recorded only after every check has passed.
            item.m_equipped = true;
            Seated[item] = p;
            if (!quiet)
            {
                RavenJournal.Note(p, item, "on the shoulder");
            }
            // Only a non-quiet sit by the local player, of a raven in the bag, lifts it out at
            // once.
            if (!quiet && p == Player.m_localPlayer && p.GetInventory().ContainsItem(item))
            {
                ToShelf(p, item);
            }
            RavenItem.ForgetWorn(); //--- it just sat down; don't let a stale answer say it wasn't worn
            return true;
        }

        /// <summary>Take the raven off the shoulder back into the bag.
        ///
        /// offence: the writing and the sulking only for the player doing it
        /// himself, not for taking off the ones left behind when he dies.
        /// False when the raven refused or there was no room in the bag; it
        /// stays worn in that case.</summary>
        internal static bool TakeOff(Player p, ItemDrop.ItemData item, bool offence)
        {
            if (item == null)
            {
                return false;
            }
            bool munin;
            // The sulk may refuse only when this is the local, living player's own act, and not
            // while Crumbling. It also applies only to the raven that actually sits on that
            // shoulder.
            if (offence && !Crumbling && p != null && p == Player.m_localPlayer &&
                !p.IsDead() && RavenItem.IsRaven(item, out munin) &&
                ReferenceEquals(On(p, munin), item))
            {
                string why = Quirks.Sulk(p, munin);
                if (why != null)
                {
                    RavenMsg.Center(p, Lang.F("{0}: і з плеча не злізе.", why), 1);
                    return false;
                }
            }
            // Read before anything changes, since clearing m_equipped would make IsSeated false;
            // the journal note, the sulk and the book refresh follow only for a raven that was
            // seated.
            bool seated = IsSeated(item);
            if (Shelf.Contains(item))
            {
                // The mark is cleared before the bag takes the item and put back if it cannot, so
                // on failure the raven stays shelved, worn and in Seated.
                item.m_equipped = false;
                // A null player has no bag, which counts as no room.
                if (p == null || !FromShelf(p, item))
                {
                    item.m_equipped = true;
                    bool muninNone;
                    if (p != null && !p.IsDead() && RavenItem.IsRaven(item, out muninNone))
                    {
                        NoRoom(p, muninNone);
                    }
                    RavenJournal.Note(p, item, "take-off failed: no room in the bag");
                    return false;
                }
            }
            // A raven still in a bag cell skips the step above; here it is only unmarked and
            // dropped from Seated.
            Seated.Remove(item);
            item.m_equipped = false;
            // Called back from a perch only for the local player; OffPerch checks that itself.
            OffPerch(p, item);
            RavenItem.ForgetWorn();
            if (seated)
            {
                RavenJournal.Note(p, item, offence
                    ? "off the shoulder into the bag"
                    : "off the shoulder into the bag (no offence)");
            }
            if (seated)
            {
                if (offence)
                {
                    // Only a take-off by the player's own hand starts the sulk timer and informs
                    // Nicks; the death path passes offence as false.
                    TakenOff(p, item);
                    Nicks.OnTakenOff(p, item);
                }
            }
            if (seated && p == Player.m_localPlayer)
            {
                RavenBook.Refresh();
            }
            return true;
        }

        /// <summary>A raven taken off while away on a perch is called back.</summary>
        private static void OffPerch(Player p, ItemDrop.ItemData item)
        {
            bool munin;
            // Only for the local player and a raven that Perches reports as on a perch. Anything
            // thrown while calling it back is logged and swallowed, so the take-off still
            // completes.
            if (p == null || p != Player.m_localPlayer || !Perches.On(item) ||
                !RavenItem.IsRaven(item, out munin))
            {
                return;
            }
            try
            {
                Perches.CallFar(p, item, munin);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Raven off its perch: " + e.Message);
                }
            }
        }

        /// <summary>Forgets a copy that crumbled.</summary>
        internal static void Forget(ItemDrop.ItemData item)
        {
            Forget(item, "forgotten (an old copy crumbled)");
        }

        /// <summary>Forgets a copy, noting why in the journal.</summary>
        internal static void Forget(ItemDrop.ItemData item, string why)
        {
            if (item == null)
            {
                return;
            }
            // Removes the item from both collections and unmarks it without putting it into any
            // inventory; it stays wherever it currently lies.
            RavenJournal.Note(Player.m_localPlayer, item, why);
            Seated.Remove(item);
            Shelf.Remove(item);
            item.m_equipped = false;
            RavenItem.ForgetWorn();
        }

        /// <summary>--- One button both ways on the shoulder ---

        /// Takes the raven off when it sits, otherwise puts it on, through the
        /// game's queued equip actions when it can.</summary>
        internal static void Toggle(Player p, ItemDrop.ItemData item)
        {
            bool munin;
            // Only the local player and raven items are handled.
            if (p == null || p != Player.m_localPlayer || !RavenItem.IsRaven(item,
                out munin))
            {
                return;
            }
            if (IsSeated(item))
            {
                // The sulk check runs here as it does in TakeOff, so the refusal shows before any
                // equip action is queued.
                string why = ReferenceEquals(On(p, munin), item)
                    ? Quirks.Sulk(p, munin)
                    : null;
                if (why != null)
                {
                    RavenMsg.Center(p, Lang.F("{0}: і з плеча не злізе.", why), 1);
                    return;
                }
                // When the unequip action is queued, nothing else happens now; otherwise the raven
                // is taken off at once, as an offence.
                if (!Queue(p, item, false))
                {
                    TakeOff(p, item, true);
                }
                return;
            }
            // MaySit runs before queuing, so a refusal appears at once rather than after the equip
            // time.
            if (!MaySit(p, item, munin))
            {
                return;
            }
            // As with taking off, Sit runs directly only if no action could be queued.
            if (!Queue(p, item, true))
            {
                Sit(p, item, false);
            }
        }

        private static bool Queue(Player p, ItemDrop.ItemData item, bool on)
        {
            MethodInfo method = on ? QueueOn : QueueOff;
            // Nothing is queued when the duration is zero or negative, when the reflected method
            // was not found, or while the player is in an attack; each of these makes the caller
            // act directly.
            if (EquipSeconds <= 0 || method == null || p.InAttack())
            {
                return false;
            }
            // The item's m_shared.m_equipDuration is overwritten with EquipSeconds before queuing.
            item.m_shared.m_equipDuration = EquipSeconds;
            try
            {
                // Invoked through reflection; any exception is logged and reported as false, so
                // the caller falls back to acting directly.
                method.Invoke(p, new object[] { item });
                return true;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Raven equip move: " + e.Message);
                }
                return false;
            }
        }

        /// <summary>--- The raven on one shoulder ---</summary>
        internal static ItemDrop.ItemData On(Player p, bool munin)
        {
            ItemDrop.ItemData hugin, muninItem;
            // This is whatever RavenItem.Worn reports for that shoulder, which is read separately
            // from Seated.
            RavenItem.Worn(p, out hugin, out muninItem);
            return munin ? muninItem : hugin;
        }

        // The first raven of the kind in the bag is toggled; without one, a short word.
        internal static void ToggleFromBag(Player p, bool munin)
        {
            if (p == null) return;
            // Walks the bag in its own order and toggles the first raven of the requested kind
            // that is not already seated; the message is shown only when none is found.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                bool m;
                if (!RavenItem.IsRaven(it, out m) || m != munin || IsSeated(it)) continue;
                Toggle(p, it);
                return;
            }
            RavenMsg.Center(p, munin ? Lang.T("У сумці нема Муніна.") : Lang.T("У сумці нема Хугіна."), 1);
        }

        /// <summary>Reconcile the shoulders with the bag.</summary>
        /// <summary>Puts the worn mark back on this player's seated ravens, after the
        /// inventory screen changed its selection.</summary>
        internal static void Remark(Player p)
        {
            // Restores the mark on each of p's Seated entries that is still shelved or in the bag;
            // entries that left both are left for Tick to drop.
            if (p == null) return;
            foreach (KeyValuePair<ItemDrop.ItemData, Player> kv in Seated)
                if (kv.Value == p && (Shelf.Contains(kv.Key) || p.GetInventory().ContainsItem(kv.Key))) kv.Key.m_equipped = true;
        }

        internal static void Tick(Player p)
        {
            if (p == null)
            {
                return;
            }
            // Runs its passes in order: drop Seated entries that have left, unmark stray bag
            // ravens, reseat and shelve while alive, then run the death watch. The changed flag
            // records whether cached worn answers must be forgotten.
            Inventory bag = p.GetInventory();
            bool changed = false;
            //--- Swap and count into fixed fields, so none of this allocates
            //--- in the once-a-second loop.
            Gone.Clear();
            // Entries are collected first, since Seated cannot change while it is being walked.
            // Entries belonging to another player are dropped as well.
            foreach (KeyValuePair<ItemDrop.ItemData, Player> kv in Seated)
            {
                if (kv.Value != p || (!Shelf.Contains(kv.Key) &&
                    !bag.ContainsItem(kv.Key)))
                {
                    Gone.Add(kv.Key);
                }
            }
            if (Gone.Count > 0)
            {
                foreach (ItemDrop.ItemData key in Gone)
                {
                    // The owner is read before removal; another player's entry is only removed
                    // from both collections, not unmarked.
                    Player owner = Seated[key];
                    Seated.Remove(key);
                    Shelf.Remove(key);
                    changed = true;
                    if (owner != p)
                    {
                        continue;
                    }
                    key.m_equipped = false;
                    // For a dead player the removal is silent: no journal note, no perch call-back
                    // and no sulk.
                    if (p.IsDead())
                    {
                        continue;
                    }
                    RavenJournal.Note(p, key, "left the bag while on the shoulder (dropped or put away)");
                    // A raven dropped, stored or moved out by any path other than TakeOff still
                    // gets the perch call-back and the sulk.
                    OffPerch(p, key);
                    //--- taken off by other means still makes the raven sulk
                    TakenOff(p, key);
                }
            }
            bool munin;
            //--- A raven in the bag that is not seated is not worn.
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                // A raven in the bag carrying the worn mark without a Seated entry is unmarked, so
                // a mark alone never makes a raven worn.
                if (item.m_equipped && !Seated.ContainsKey(item) &&
                    RavenItem.IsRaven(item, out munin))
                {
                    item.m_equipped = false;
                }
            }
            // Only while alive: marked ravens returning to the bag are reseated, then every
            // equipped Seated raven still in a bag cell, such as one seated quietly, is lifted
            // onto Shelf.
            if (!p.IsDead())
            {
                Reseat(p, bag);
                Move.Clear();
                foreach (KeyValuePair<ItemDrop.ItemData, Player> kv in Seated)
                {
                    if (kv.Value == p && kv.Key.m_equipped &&
                        bag.ContainsItem(kv.Key))
                    {
                        Move.Add(kv.Key);
                    }
                }
                foreach (ItemDrop.ItemData moved in Move)
                {
                    ToShelf(p, moved);
                }
                if (Move.Count > 0)
                {
                    changed = true;
                }
            }
            // Cached worn answers are dropped only when something moved.
            if (changed)
            {
                RavenItem.ForgetWorn();
            }
            // Runs on every call, alive or dead; it clears itself once the player is alive again.
            TickDeathWatch(p);
        }

        /// <summary>--- A copy worn from before becomes the shoulder's again ---</summary>
        internal static void Loaded(Player p)
        {
            if (p == null)
            {
                return;
            }
            // The shoulder blob is read first, so the ravens it seats already count when Sit
            // checks for a raven of the same kind below.
            ReadShelf(p);
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                bool munin;
                if (!RavenItem.IsRaven(item, out munin))
                {
                    continue;
                }
                // Remove returns true only when the marker was present, so each marker is consumed
                // once; an already-equipped raven loses the marker without being seated again.
                if (item.m_customData != null && item.m_customData.Remove(OldWornKey))
                {
                    if (!item.m_equipped)
                    {
                        Sit(p, item, true);
                    }
                }
            }
        }

        /// <summary>This raven is marked to go back onto its shoulder.</summary>
        internal static bool WasWorn(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null &&
                item.m_customData.ContainsKey(ReseatKey);
        }

        /// <summary>Puts marked ravens of this player that came back into the
        /// bag onto their shoulders again.</summary>
        private static void Reseat(Player p, Inventory bag)
        {
            // Only markers equal to this player's id count; markers of other players stay on the
            // item. The id string is built once, on the first marker met.
            string me = null;
            List<ItemDrop.ItemData> marked = null;
            string value;
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item.m_customData == null || !item.m_customData.TryGetValue(ReseatKey, out value))
                {
                    continue;
                }
                if (me == null)
                {
                    me = p.GetPlayerID().ToString();
                }
                if (value != me)
                {
                    continue;
                }
                if (marked == null)
                {
                    marked = new List<ItemDrop.ItemData>();
                }
                marked.Add(item);
            }
            if (marked == null)
            {
                return;
            }
            List<bool> gone = new List<bool>(2);
            // Marked items are collected first and handled after the walk over the bag ends.
            foreach (ItemDrop.ItemData item in marked)
            {
                if (item.m_customData != null)
                {
                    // The marker is removed before any check, so each marked raven is handled
                    // once, whether or not it ends up seated.
                    item.m_customData.Remove(ReseatKey);
                }
                bool munin;
                if (!RavenItem.IsRaven(item, out munin))
                {
                    continue;
                }
                // The grave-return hooks run for every marked raven of this player, even one that
                // is not seated afterwards.
                BloodRevenge.BackFromGrave(p, item, munin);
                Trust.BackFromGrave(p, item, munin);
                // A raven that is already seated, or whose shoulder is already taken, stays in the
                // bag without its marker.
                if (IsSeated(item) || On(p, munin) != null)
                {
                    continue;
                }
                GraveRavens.HandOff(p, item);
                // A quiet sit: the raven stays in its bag cell until the shelving pass later in
                // Tick.
                if (!Sit(p, item, true))
                {
                    continue;
                }
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log(Plugin.RavenName(munin) + " is back on the shoulder from the grave");
                }
                // Only ravens that sat again, still hold active trust and do not treat p as a
                // stranger may speak.
                if (Trust.Active(item) && !Trust.Stranger(item, p))
                {
                    gone.Add(munin);
                }
            }
            if (gone.Count == 0 || Plugin.Instance == null)
            {
                return;
            }
            //--- One raven back speaks itself; of two, one is picked at random.
            bool munin2 = gone.Count == 1 ? gone[0] : UnityEngine.Random.value < 0.6f;
            // With two ravens back, Random.value < 0.6f picks Munin about six times in ten.
            string line = Plugin.Instance.ComposeTagged(p, munin2, "grave_back");
            if (!string.IsNullOrEmpty(line))
            {
                RavenSkills.SayFromShoulder(p, munin2, line);
            }
        }

        /// <summary>--- A raven taken from a grave goes straight onto its
        /// shoulder, past the bag ---</summary>
        internal static bool FromGrave(Player p, Inventory grave, ItemDrop.ItemData item, bool wanted = false)
        {
            bool munin;
            // Returns false and changes nothing unless the local, living player takes a raven that
            // really lies in this grave and whose shoulder is free.
            if (p == null || p != Player.m_localPlayer || p.IsDead() || grave == null ||
                item == null || !RavenItem.IsRaven(item, out munin))
            {
                return false;
            }
            if (On(p, munin) != null || !grave.ContainsItem(item))
            {
                return false;
            }
            string me = null;
            // mine means the raven carries the reseat marker with this player's id; me keeps that
            // value so it can be restored on failure.
            bool mine = item.m_customData != null && item.m_customData.TryGetValue(ReseatKey, out me) &&
                me == p.GetPlayerID().ToString();
            // Someone else's raven, or an unmarked one, goes this way only when the bag has no
            // free slot (or when dragged there on purpose); otherwise the game's usual move into
            // the bag is left to do it.
            if (!mine && !wanted && p.GetInventory().HaveEmptySlot())
            {
                return false;
            }
            // A raven that is not the player's own must pass MaySit, with its messages; an own
            // raven sits quietly.
            if (!mine && !MaySit(p, item, munin))
            {
                return false;
            }
            if (mine)
            {
                item.m_customData.Remove(ReseatKey);
            }
            GraveRavens.HandOff(p, item);
            // Unmarked and shelved before Sit, as in OntoShoulder; on failure Shelf, the mark and
            // the reseat marker are all put back as they were.
            item.m_equipped = false;
            Shelf.Add(item);
            if (!Sit(p, item, mine))
            {
                Shelf.Remove(item);
                item.m_equipped = false;
                if (mine)
                {
                    item.m_customData[ReseatKey] = me;
                }
                return false;
            }
            //--- Out of the grave in the same breath; the game's own move then has
            //--- nothing left of it to take.
            grave.RemoveItem(item);
            // The grave-return hooks run only for the player's own marked ravens.
            if (mine)
            {
                BloodRevenge.BackFromGrave(p, item, munin);
            }
            if (mine)
            {
                Trust.BackFromGrave(p, item, munin);
            }
            InvRedraw.Changed(grave);
            RavenItem.ForgetWorn();
            RavenJournal.Note(p, item, "grave: straight onto the shoulder (past the bag)");
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log(Plugin.RavenName(munin) + " is back on the shoulder from the grave, past the bag");
            }
            string line;
            // Only an own raven with active trust, not treating p as a stranger, speaks its
            // grave-return line.
            if (mine && Trust.Active(item) && !Trust.Stranger(item, p))
            {
                line = Plugin.Instance != null
                    ? Plugin.Instance.ComposeTagged(p, munin, "grave_back") : null;
                if (!string.IsNullOrEmpty(line))
                {
                    RavenSkills.SayFromShoulder(p, munin, line);
                }
            }
            return true;
        }

        private static void OffHotbar(Player p, ItemDrop.ItemData item)
        {
            Inventory bag = p != null ? p.GetInventory() : null;
            // Acts only on a bag item in row 0. It scans rows from 1 down, left to right, and
            // moves the raven by setting m_gridPos to the first empty cell: in a bag eight wide
            // with row 1 full, the first cell tried in row 2 is (0,2). With no empty cell, the
            // raven stays where it is.
            if (bag == null || item == null || item.m_gridPos.y != 0 ||
                !bag.ContainsItem(item))
            {
                return;
            }
            for (int y = 1; y < bag.GetHeight(); y++)
            {
                for (int x = 0; x < bag.GetWidth(); x++)
                {
                    if (bag.GetItemAt(x, y) != null)
                    {
                        continue;
                    }
                    item.m_gridPos = new Vector2i(x, y);
                    InvRedraw.Changed(bag);
                    RavenJournal.Note(p, item, "death: out of the hotbar into the bag (so it goes to the grave)");
                    return;
                }
            }
        }

        /// <summary>--- Death: keep them where loyalty says, otherwise into the
        /// bag before the grave is made ---

        /// An item on the shoulder does not go into the grave by itself.</summary>
        internal static void Died(Player p)
        {
            // Runs once per player object: _diedPlayer blocks a second call for the same player,
            // including a call after TickDeathWatch has already handled this death.
            if (p == null || p == _diedPlayer)
            {
                return;
            }
            _diedPlayer = p;
            Perches.Died(p);
            Loyal.Forget(p);
            // Copied out first, because TakeOff removes entries from Seated.
            List<ItemDrop.ItemData> taken = new List<ItemDrop.ItemData>();
            foreach (KeyValuePair<ItemDrop.ItemData, Player> kv in Seated)
            {
                if (kv.Value == p)
                {
                    taken.Add(kv.Key);
                }
            }
            foreach (ItemDrop.ItemData nestItem in taken)
            {
                Loyal.TakeStayed(nestItem);
            }
            //--- The death watch starts before anything takes a raven off the
            //--- shoulder.
            WatchFrom(p);
            // When Loyal.WorldKeeps is true, no raven is taken off; each one is marked and watched
            // as staying.
            if (Loyal.WorldKeeps())
            {
                foreach (ItemDrop.ItemData item in taken)
                {
                    Loyal.Mark(item);
                    Watch(item, true);
                }
                return;
            }
            foreach (ItemDrop.ItemData item in taken)
            {
                // Otherwise each raven either stays because it is loyal, or tries in turn the bag,
                // an extra grave row, and finally a place back on the shoulder.
                if (Loyal.Stays(p, item))
                {
                    RavenJournal.Note(p, item, "death: stays on the shoulder (loyal)");
                    Watch(item, true);
                }
                else
                {
                    RavenJournal.Note(p, item, "death: off the shoulder with the gear");
                    //--- The marker rides on the copy itself, so it is there
                    //--- whichever way the copy goes next (a bag slot is not
                    //--- always free at this moment).
                    if (item.m_customData != null)
                    {
                        item.m_customData[ReseatKey] = p.GetPlayerID().ToString();
                    }
                    // With offence false there is no sulk. On success the raven is moved out of
                    // row 0, so it goes into the grave.
                    if (TakeOff(p, item, false))
                    {
                        OffHotbar(p, item);
                        Watch(item, false);
                    }
                    else if (GraveRow(p, item))
                    {
                        RavenJournal.Note(p, item, "death: the bag full, into the grave in a row of its own");
                        Watch(item, false);
                    }
                    else
                    {
                        // Neither the bag nor an extra row took it: the marker is removed and the
                        // raven is restored as seated and marked loyal, so the death watch treats
                        // it as staying.
                        if (item.m_customData != null)
                        {
                            item.m_customData.Remove(ReseatKey);
                        }
                        item.m_equipped = true;
                        Seated[item] = p;
                        Loyal.Mark(item);
                        RavenJournal.Note(p, item, "death: the bag full, stays on the shoulder");
                        Watch(item, true);
                    }
                }
            }
            RavenItem.ForgetWorn();
        }

        /// <summary>--- The bag full on death: an extra row for the raven ---

        /// The bag is grown by one row so the raven still goes into the grave;
        /// GraveMade closes the row again.</summary>
        private static bool GraveRow(Player p, ItemDrop.ItemData item)
        {
            // The bag is grown only once per death, and further ravens share the same extra row.
            // For example, a bag four rows high becomes five; the first raven lands at (0,4) and
            // the next at (1,4).
            Inventory bag = p.GetInventory();
            if (InvHeight == null || bag == null)
            {
                return false;
            }
            if (!ReferenceEquals(_grown, bag))
            {
                _grown = bag;
                _grownFor = p;
                _grownFrom = (int)InvHeight.GetValue(bag);
                InvHeight.SetValue(bag, _grownFrom + 1);
                _rowX = 0;
            }
            // The first try lets AddItem use the new row.
            if (TakeOff(p, item, false))
            {
                return true;
            }
            List<ItemDrop.ItemData> list =
                InvList != null ? InvList.GetValue(bag) as List<ItemDrop.ItemData> : null;
            // With no reachable list, or a full row, the result is false and Died keeps the raven
            // on the shoulder.
            if (list == null || _rowX >= bag.GetWidth())
            {
                return false;
            }
            // Placed by writing its grid position and the list directly, without AddItem.
            item.m_gridPos = new Vector2i(_rowX++, _grownFrom);
            if (!list.Contains(item))
            {
                list.Add(item);
            }
            //--- If TakeOff refused it, it was already where the grave looks:
            //--- putting it back into the character save would create it again.
            Shelf.Remove(item);
            // With the item off Shelf, TakeOff skips the bag step and only removes the Seated
            // entry and the mark, so the raven now lies in the extra row.
            if (TakeOff(p, item, false))
            {
                RavenJournal.Note(p, item, "death: laid straight into the grave row (an inventory mod saw no free cell)");
                return true;
            }
            list.Remove(item);
            return false;
        }

        /// <summary>Closes the extra row again; ravens still lying in it went
        /// into no grave and go back onto the shoulder.</summary>
        internal static void GraveMade()
        {
            // Only when a bag was grown: the height goes back first, so any raven still at y >=
            // _grownFrom now lies outside the bag.
            if (_grown != null && _grownFrom > 0 && InvHeight != null)
            {
                InvHeight.SetValue(_grown, _grownFrom);
                List<ItemDrop.ItemData> list = InvList != null
                    ? InvList.GetValue(_grown) as List<ItemDrop.ItemData> : null;
                if (list != null && _grownFor != null)
                {
                    // Walked backwards so that RemoveAt does not skip the next item.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        ItemDrop.ItemData item = list[i];
                        bool munin;
                        // Only ravens at or below the extra row are taken back.
                        if (item == null || item.m_gridPos.y < _grownFrom ||
                            !RavenItem.IsRaven(item, out munin))
                        {
                            continue;
                        }
                        list.RemoveAt(i);
                        if (item.m_customData != null)
                        {
                            item.m_customData.Remove(ReseatKey);
                        }
                        // Each such raven is shelved, marked worn, seated on the player whose bag
                        // grew, marked loyal and watched as staying.
                        Shelf.Add(item);
                        item.m_equipped = true;
                        Seated[item] = _grownFor;
                        Loyal.Mark(item);
                        RavenJournal.Note(_grownFor, item, "death: no grave was made, back on the shoulder from the extra row");
                        Watch(item, true);
                    }
                }
                InvRedraw.Changed(_grown);
            }
            // The state is cleared on every call, whether or not anything was grown.
            _grown = null;
            _grownFor = null;
            _grownFrom = -1;
        }

        /// <summary>A grave is opened: a raven lying outside the cells the
        /// player can see is moved into a free one.</summary>
        internal static void GraveOpening(TombStone grave, Player p)
        {
            if (grave == null || p == null || p != Player.m_localPlayer)
            {
                return;
            }
            Container container = grave.GetComponent<Container>();
            ZNetView view = grave.GetComponent<ZNetView>();
            // Only when this client owns the grave's network view are items moved.
            if (container == null || view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            Inventory inv = container.GetInventory();
            GraveRavens.RavensOut(inv);
            int width = inv.GetWidth();
            int height = inv.GetHeight();
            bool munin;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (!RavenItem.IsRaven(item, out munin))
                {
                    continue;
                }
                // A raven inside the visible width and height stays put; one outside, such as one
                // at y=4 in a grave four rows high, is moved.
                if (item.m_gridPos.x < width && item.m_gridPos.y < height)
                {
                    continue;
                }
                bool placed = false;
                // Scans rows top to bottom, left to right, for the first empty cell; with no empty
                // cell the raven is left where it was and nothing is noted.
                for (int y = 0; y < height && !placed; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        if (inv.GetItemAt(x, y) != null)
                        {
                            continue;
                        }
                        item.m_gridPos = new Vector2i(x, y);
                        placed = true;
                        break;
                    }
                }
                if (placed)
                {
                    RavenJournal.Note(p, item, "grave: moved into a free cell you can see");
                    InvRedraw.Changed(inv);
                }
            }
        }

        /// <summary>--- The death watch: where each raven went after death ---</summary>
        private static void WatchFrom(Player p)
        {
            // Starts a fresh watch for p: forgets earlier entries and records where p stands now.
            DeathWatch.Clear();
            _watchFor = p;
            _diedAt = p.transform.position;
        }

        private static void Watch(ItemDrop.ItemData item, bool stay)
        {
            bool munin;
            // A raven whose journal id comes back as "?" is not watched, since all later lookups
            // match on that id.
            string id = RavenJournal.IdOf(item);
            if (id == "?" || !RavenItem.IsRaven(item, out munin))
            {
                return;
            }
            DeathWatch.Add(new Watched { Id = id, Munin = munin, Stay = stay });
        }

        private static bool HasId(ItemDrop.ItemData item, string id)
        {
            string value;
            // Matches the item's "RavenWatch_id" custom-data value exactly; items without custom
            // data never match.
            return item != null && item.m_customData != null &&
                item.m_customData.TryGetValue("RavenWatch_id", out value) && value == id;
        }

        private static ItemDrop.ItemData FindIn(Inventory inv, string id)
        {
            if (inv == null)
            {
                return null;
            }
            // Returns the first match in the inventory's order, or null for a null inventory.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (HasId(item, id))
                {
                    return item;
                }
            }
            return null;
        }

        private static void TickDeathWatch(Player p)
        {
            // A dead player not yet handled by Died gets a watch here, with every seated raven
            // marked loyal and watched as staying.
            if (p.IsDead() && p != _diedPlayer)
            {
                //--- dead without Died being called: watch every raven on the
                //--- shoulders as one that stays
                _diedPlayer = p;
                WatchFrom(p);
                foreach (KeyValuePair<ItemDrop.ItemData, Player> kv in Seated)
                {
                    if (kv.Value == p)
                    {
                        Loyal.Mark(kv.Key);
                        Watch(kv.Key, true);
                    }
                }
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Death without the game's grave: the ravens on the shoulders are watched");
                }
            }
            if (DeathWatch.Count == 0)
            {
                return;
            }
            // The watch lasts only while the same player stays dead; revival, or a tick for
            // another player, clears it.
            if (p != _watchFor || !p.IsDead())
            {
                DeathWatch.Clear();
                _watchFor = null;
                return;
            }
            // Graves and drops near the place of death are looked up lazily, at most once each per
            // call, and shared by all entries.
            List<Container> graves = null;
            List<ItemDrop> drops = null;
            foreach (Watched w in DeathWatch)
            {
                // The search order for each raven is the bag, the shoulder, the grave found
                // before, other nearby graves, and then loose drops nearby.
                if (FindIn(p.GetInventory(), w.Id) != null)
                {
                    Seen(w, "bag");
                    continue;
                }
                bool onShelf = false;
                foreach (ItemDrop.ItemData shelved in Shelf)
                {
                    if (HasId(shelved, w.Id))
                    {
                        onShelf = true;
                        break;
                    }
                }
                if (onShelf)
                {
                    Seen(w, "shoulder");
                    continue;
                }
                ItemDrop.ItemData found = null;
                Container grave = null;
                if (w.Grave != null)
                {
                    found = FindIn(w.Grave.GetInventory(), w.Id);
                    if (found != null)
                    {
                        grave = w.Grave;
                    }
                    else
                    {
                        // The remembered grave no longer holds it, so the nearby graves are
                        // searched again.
                        w.Grave = null;
                    }
                }
                if (grave == null)
                {
                    if (graves == null)
                    {
                        graves = Near<Container>(true);
                    }
                    foreach (Container near in graves)
                    {
                        found = FindIn(near.GetInventory(), w.Id);
                        if (found != null)
                        {
                            grave = near;
                            break;
                        }
                    }
                }
                if (grave != null)
                {
                    w.Grave = grave;
                    // A raven meant to go to the grave is simply reported as being there.
                    if (!w.Stay)
                    {
                        Seen(w, "grave");
                        continue;
                    }
                    //--- it should have stayed: only the grave's owner may take it out
                    ZNetView graveView = grave.GetComponent<ZNetView>();
                    // A raven that should have stayed is pulled out only when this client owns the
                    // grave's view and BackFromDeath seats it; only then is it removed from the
                    // grave.
                    if (graveView == null || !graveView.IsValid() || !graveView.IsOwner() ||
                        !BackFromDeath(p, found, "a grave (it should have stayed)"))
                    {
                        Seen(w, "grave");
                    }
                    else
                    {
                        grave.GetInventory().RemoveItem(found);
                    }
                    continue;
                }
                if (drops == null)
                {
                    drops = Near<ItemDrop>(false);
                }
                ItemDrop drop = null;
                foreach (ItemDrop near in drops)
                {
                    if (near != null && HasId(near.m_itemData, w.Id))
                    {
                        drop = near;
                        break;
                    }
                }
                if (drop == null)
                {
                    // Not found anywhere within reach: this is logged once, and the raven is
                    // searched for again on the next call.
                    Seen(w, "nowhere near");
                    continue;
                }
                ZNetView dropView = drop.GetComponent<ZNetView>();
                if (dropView == null || !dropView.IsValid())
                {
                    // A drop with no valid view is skipped silently on this call and tried again
                    // on the next.
                    continue;
                }
                if (!dropView.IsOwner())
                {
                    // Ownership is claimed before the item is taken and seated through
                    // BackFromDeath.
                    dropView.ClaimOwnership();
                }
                if (BackFromDeath(p, drop.m_itemData, "the ground"))
                {
                    // Removed from the shared list so a later entry cannot match the same drop,
                    // and the world object is destroyed.
                    drops.Remove(drop);
                    ZNetScene.instance.Destroy(drop.gameObject);
                }
                else
                {
                    Seen(w, "ground");
                }
            }
        }

        /// <summary>Logs where a watched raven is, once per change.</summary>
        private static void Seen(Watched w, string where)
        {
            // Writes only when the place differs from the last one logged; Where starts empty, so
            // the first report always shows.
            if (w.Where == where)
            {
                return;
            }
            w.Where = where;
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Death watch: " + Plugin.RavenName(w.Munin) + " " + w.Id +
                    " is in the " + where);
            }
        }

        private static bool BackFromDeath(Player p, ItemDrop.ItemData item, string from)
        {
            bool munin;
            // Fails when the item is not a raven or that shoulder already has one. Like
            // OntoShoulder, it shelves the raven before a quiet Sit and undoes both on refusal;
            // the caller removes the item from the grave or the ground only on success.
            if (!RavenItem.IsRaven(item, out munin) || On(p, munin) != null)
            {
                return false;
            }
            item.m_equipped = false;
            Shelf.Add(item);
            if (!Sit(p, item, true))
            {
                Shelf.Remove(item);
                item.m_equipped = false;
                return false;
            }
            if (item.m_customData != null)
            {
                // The reseat marker is removed so that Reseat does not handle this raven again if
                // it reaches the bag.
                item.m_customData.Remove(ReseatKey);
            }
            Loyal.Mark(item);
            RavenItem.ForgetWorn();
            RavenJournal.Note(p, item, "death watch: back on the shoulder from " + from);
            return true;
        }

        /// <summary>Objects of this kind near the place of death; with graves,
        /// only those that are a grave.</summary>
        private static List<T> Near<T>(bool graves) where T : Component
        {
            List<T> near = new List<T>();
            // FindObjectsByType scans every loaded object of the type on each call; the callers
            // fetch each list at most once per call.
            foreach (T found in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
            {
                if (found == null)
                {
                    continue;
                }
                // Squared distances avoid a square root: the limit is 20 * 20 = 400, so an object
                // 15 units away (225) is kept and one 21 units away (441) is not.
                if ((found.transform.position - _diedAt).sqrMagnitude > WatchRadius * WatchRadius)
                {
                    continue;
                }
                // For graves, only objects that also carry a TombStone count.
                if (graves && found.GetComponent<TombStone>() == null)
                {
                    continue;
                }
                near.Add(found);
            }
            return near;
        }

        /// <summary>The player took the raven off himself: it sulks for a while.</summary>
        internal static void TakenOff(Player p, ItemDrop.ItemData item)
        {
            bool munin;
            // Only for the local, living player, while Enabled and not Crumbling; with Minutes
            // zero or less nothing happens.
            if (!Enabled || Crumbling || p == null || p != Player.m_localPlayer || p.IsDead() ||
                !RavenItem.IsRaven(item, out munin))
            {
                return;
            }
            if (Minutes <= 0)
            {
                return;
            }
            // The deadline goes into the character's custom data under that raven's key, set
            // through WorldTime.Set with Minutes * 60 seconds, and Until reads it back from there.
            WorldTime.Set(p.m_customData, Key(munin), Minutes * 60f);
            Trust.OnTakenOff(item);
            string span = RavenAbilities.Span(Minutes * 60f);
            // The message gives the same span in words.
            RavenMsg.Center(p, munin
                ? Lang.F("Мунін образився на такого дебіла.\nНе сяде на плече ще {0}.", span)
                : Lang.F("Хугін сумно злетів з плеча.\nНе сяде ще {0}.", span), 1);
        }
    }
}
