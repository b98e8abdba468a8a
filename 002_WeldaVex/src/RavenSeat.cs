/*
 * Tracks which raven items sit on which player's shoulder and moves them between the player's bag
 * and a shelf outside any inventory. A raven counts as seated only when it is both flagged as
 * equipped and has an entry in Seated. Sit and TakeOff are the two core transitions; Toggle first
 * tries the player's queued equip actions through reflection and falls back to calling them
 * directly. Tick reconciles the records with the bag, shifts seated ravens to or from the shelf as
 * TalmeVikShoulders holds or lets go, and then runs the death watch. At death, Died sends each
 * raven onto the shoulder, into the bag, or into a temporary extra bag row that GraveMade removes.
 * The watch then follows those ravens by id near the place of death. Saving and Loaded carry the
 * shelf through the player's custom data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Ravens are seats, not things carried: a seated raven is kept as equipped,
    // either in the bag or, while TalmeVikShoulders holds it, on a shelf outside
    // the inventory. Taking one off puts it back into the bag and starts its wait.
    internal static class RavenSeat
    {
        // Older versions marked a worn raven with this key.
        private const string OldWornKey = "RavenWatch_worn";
        // Shoulder ravens kept outside the inventory, saved in the character.
        private const string ShelfKey = "RavenWatch_shoulderItems";
        // Set at death on a raven that left the shoulder with the gear.
        private const string ReseatKey = "RavenWatch_reseat";
        /// <summary>
        /// Near compares squared distances, so this radius of 20 becomes a cutoff of 400 on
        /// sqrMagnitude.
        /// </summary>
        private const float WatchRadius = 20f;

        /// <summary>
        /// When false, MaySit skips the wait check and TakenOff starts no wait.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Length of the wait after an offended take-off; TakenOff turns 30 into 1800 seconds, and
        /// zero or less starts no wait.
        /// </summary>
        internal static float Minutes = 30f;
        internal static bool Restoring;
        /// <summary>
        /// While set, TakeOff ignores a sulk and TakenOff starts no wait.
        /// </summary>
        internal static bool Crumbling;

        // Which raven sits on which player, and which of them are held outside the bag.
        private static readonly Dictionary<ItemDrop.ItemData, Player> Seated = new Dictionary<ItemDrop.ItemData, Player>();
        /// <summary>
        /// Items here are in no inventory, so these two collections are the only hold on them until
        /// Saving writes them into the player's data.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> Shelf = new HashSet<ItemDrop.ItemData>();

        // One warning per spell of "no room", not one per game tick.
        private static float _roomToldAt = -999f;

        /// <summary>
        /// Each kind keeps its own deadline under its own key. Until reads it and Reset clears
        /// both.
        /// </summary>
        private static string Key(bool munin) { return munin ? "RavenWatch_seatMunin" : "RavenWatch_seatHugin"; }

        /// <summary>
        /// An item that is flagged as equipped but has no Seated entry is not seated, and Tick
        /// clears its flag.
        /// </summary>
        internal static bool IsSeated(ItemDrop.ItemData item)
        {
            return item != null && item.m_equipped && Seated.ContainsKey(item);
        }

        // Seated but held outside the inventory.
        internal static bool OnShelf(ItemDrop.ItemData item) { return item != null && Shelf.Contains(item); }

        /// <summary>
        /// Scratch lists that Tick reuses. Seats are collected first and changed afterwards,
        /// because a dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Gone = new List<ItemDrop.ItemData>(4);
        private static readonly List<ItemDrop.ItemData> Move = new List<ItemDrop.ItemData>(4);

        /// <summary>
        /// Written into the item's equip duration before queueing; zero or less makes Queue refuse,
        /// so Toggle seats or unseats at once.
        /// </summary>
        internal static float EquipSeconds = 1f;
        /// <summary>
        /// Non-public game members are looked up by name; any of these handles may be null, and
        /// each use checks for that.
        /// </summary>
        private static readonly MethodInfo QueueOn = AccessTools.Method(typeof(Player), "QueueEquipAction");
        private static readonly MethodInfo QueueOff = AccessTools.Method(typeof(Player), "QueueUnequipAction");
        private static readonly FieldInfo InvHeight = AccessTools.Field(typeof(Inventory), "m_height");
        private static readonly FieldInfo InvList = AccessTools.Field(typeof(Inventory), "m_inventory");

        // The inventory grown by one row at death, so a raven fits into the grave.
        private static Inventory _grown;
        private static Player _grownFor;
        /// <summary>
        /// -1 means no inventory is currently grown; otherwise this holds the original height,
        /// which is also the y of the extra row.
        /// </summary>
        private static int _grownFrom = -1;
        /// <summary>
        /// Next free column in the extra row, so several ravens share one row.
        /// </summary>
        private static int _rowX;

        /// <summary>
        /// The owner comes from Seated, so a shelved item with no Seated entry belongs to no one
        /// and is left out.
        /// </summary>
        internal static List<ItemDrop.ItemData> Shelved(Player p)
        {
            List<ItemDrop.ItemData> left = new List<ItemDrop.ItemData>(2);
            foreach (ItemDrop.ItemData it in Shelf)
            {
                if (it != null && Owner(it) == p) left.Add(it);
            }
            return left;
        }

        private static Player Owner(ItemDrop.ItemData item)
        {
            Player p;
            return Seated.TryGetValue(item, out p) ? p : null;
        }

        /// <summary>
        /// Drops every record of the item and clears its equipped flag without moving it anywhere.
        /// </summary>
        internal static void Forget(ItemDrop.ItemData item)
        {
            if (item == null) return;
            RavenJournal.Note(Player.m_localPlayer, item, "forgotten (an old copy crumbled)");
            Seated.Remove(item);
            Shelf.Remove(item);
            item.m_equipped = false;
            RavenItem.ForgetWorn();
        }

        /// <summary>
        /// A raven counts only if it is equipped, is a raven, and is either on the shelf or in this
        /// player's bag. Entries that fail any test are skipped, leaving that output null.
        /// </summary>
        internal static void SeatedOf(Player p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin)
        {
            hugin = munin = null;
            if (p == null) return;
            Inventory inv = p.GetInventory();
            foreach (KeyValuePair<ItemDrop.ItemData, Player> seat in Seated)
            {
                if (seat.Value != p || !seat.Key.m_equipped) continue;
                bool m;
                if (!RavenItem.IsRaven(seat.Key, out m)) continue;
                if (!Shelf.Contains(seat.Key) && !inv.ContainsItem(seat.Key)) continue;
                if (m) munin = seat.Key; else hugin = seat.Key;
            }
        }

        /// <summary>
        /// The item is recorded on the shelf before it leaves the bag, so Tick never sees it
        /// outside both places. A repeated call does nothing.
        /// </summary>
        private static void ToShelf(Player p, ItemDrop.ItemData item)
        {
            if (Shelf.Contains(item)) return;
            Shelf.Add(item);
            p.GetInventory().RemoveItem(item);
        }

        private static bool FromShelf(Player p, ItemDrop.ItemData item)
        {
            // Returns true when the item is not shelved, so callers treat "already in the bag" as
            // success.
            if (!Shelf.Contains(item)) return true;
            // Back into the bag; without room it stays on the shelf.
            if (!p.GetInventory().AddItem(item)) return false;
            Shelf.Remove(item);
            return true;
        }

        private static void NoRoom(Player p, bool munin)
        {
            // Messages are throttled to one per 60 seconds. The start value of -999 lets the first
            // message through at any game time of zero or more.
            if (Time.time - _roomToldAt < 60f) return;
            _roomToldAt = Time.time;
            RavenMsg.Center(p, Lang.F("У сумці нема місця для {0}.\nЗвільни клітинку.", Plugin.RavenNameGen(munin)), 1);
        }

        // Ravens that left the shoulder with the gear at death and belong to this
        // player go back onto the shoulder once they are in the bag again.
        private static void Reseat(Player p, Inventory bag)
        {
            // Collects bag items carrying ReseatKey whose value equals this player's id string.
            // The id is built only once a marked item turns up.
            string id = null;
            List<ItemDrop.ItemData> back = null;
            string owner;
            foreach (ItemDrop.ItemData it in bag.GetAllItems())
            {
                if (it.m_customData == null || !it.m_customData.TryGetValue(ReseatKey, out owner)) continue;
                if (id == null) id = p.GetPlayerID().ToString();
                if (owner != id) continue;
                if (back == null) back = new List<ItemDrop.ItemData>();
                back.Add(it);
            }
            if (back == null) return;
            List<bool> companions = new List<bool>(2);
            bool munin;
            foreach (ItemDrop.ItemData it in back)
            {
                // The mark is removed even when the raven is then skipped, so each marked raven is
                // tried only once.
                it.m_customData.Remove(ReseatKey);
                // The raven is skipped if it is already seated, is not a raven, or its kind is
                // already worn by the player.
                if (IsSeated(it) || !RavenItem.IsRaven(it, out munin) || On(p, munin) != null) continue;
                GraveRavens.HandOff(p, it);
                // Seated quietly, so neither the wait nor the MaySit message applies to a raven
                // coming back from its own grave.
                if (!Sit(p, it, true)) continue;
                if (Plugin.Instance != null) Plugin.Instance.Log(Plugin.RavenName(munin) + " is back on the shoulder from the grave");
                if (Trust.Active(it) && !Trust.Stranger(it, p)) companions.Add(munin);
            }
            // Only a trusting raven speaks; with two, one of them is picked.
            if (companions.Count == 0 || Plugin.Instance == null) return;
            // With two trusting ravens, Munin speaks when Random.value is below 0.6, which is
            // about six times in ten.
            bool saysMunin = companions.Count == 1 ? companions[0] : UnityEngine.Random.value < 0.6f;
            string saved = Plugin.Instance.ComposeTagged(p, saysMunin, "grave_back");
            if (!string.IsNullOrEmpty(saved)) RavenSkills.SayFromShoulder(p, saysMunin, saved);
        }

        // A raven taken out of a grave goes straight onto the shoulder, past the bag.
        internal static bool FromGrave(Player p, Inventory grave, ItemDrop.ItemData item, bool wanted)
        {
            bool munin;
            // Works only for the live local player, and only for a raven item that is still in the
            // given grave.
            if (p == null || p != Player.m_localPlayer || p.IsDead() || grave == null || item == null || !RavenItem.IsRaven(item, out munin)) return false;
            // Needs TalmeVikShoulders to hold and that kind's seat to be free.
            if (!TalmeVikShoulders.Holds || On(p, munin) != null || !grave.ContainsItem(item)) return false;
            string owner = null;
            // The raven is a reseat when its ReseatKey matches this player's id, meaning it left
            // this player's shoulder at death.
            bool reseat = item.m_customData != null && item.m_customData.TryGetValue(ReseatKey, out owner) && owner == p.GetPlayerID().ToString();
            // With room in the bag, an unwanted raven takes the ordinary road.
            if (!reseat && !wanted && p.GetInventory().HaveEmptySlot()) return false;
            // A reseat bypasses MaySit, so neither the wait nor the occupancy message stops it.
            if (!reseat && !MaySit(p, item, munin)) return false;
            if (reseat) item.m_customData.Remove(ReseatKey);
            GraveRavens.HandOff(p, item);
            // The raven is put on the shelf before Sit, because Sit does not shelve an item that
            // is not in the bag. Without this step it would be seated nowhere, and Tick would drop
            // it as gone.
            item.m_equipped = false;
            Shelf.Add(item);
            if (!Sit(p, item, reseat))
            {
                // The seat was refused: left in the grave as if it never was here.
                Shelf.Remove(item);
                // The flag, the shelf and the reseat mark are restored exactly as they were, so
                // the caller's ordinary grave handling sees an untouched item.
                item.m_equipped = false;
                if (reseat) item.m_customData[ReseatKey] = owner;
                return false;
            }
            // Only now, with the seat secured: out of the grave, and the grave redrawn.
            grave.RemoveItem(item);
            InvRedraw.Changed(grave);
            RavenItem.ForgetWorn();
            RavenJournal.Note(p, item, "grave: straight onto the shoulder (past the bag)");
            if (Plugin.Instance != null) Plugin.Instance.Log(Plugin.RavenName(munin) + " is back on the shoulder from the grave, past the bag");
            if (reseat && Trust.Active(item) && !Trust.Stranger(item, p))
            {
                // Only a returning reseat speaks, and only when the raven trusts this player.
                string saved = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "grave_back") : null;
                if (!string.IsNullOrEmpty(saved)) RavenSkills.SayFromShoulder(p, munin, saved);
            }
            return true;
        }

        internal static void Saving(Player p)
        {
            // Only this player's shelf entries are written. An empty shelf removes the saved key,
            // so an old list is not read back on load.
            if (p == null) return;
            List<ItemDrop.ItemData> here = Shelved(p);
            if (here.Count == 0) { p.m_customData.Remove(ShelfKey); return; }
            try
            {
                // A 4 by 1 inventory holds the shelf while it is serialised; the loop stops at
                // four items, so any ravens beyond that are not written.
                Inventory shelf = new Inventory(ShelfKey, null, 4, 1);
                for (int i = 0; i < here.Count && i < 4; i++) shelf.AddItem(here[i], new Vector2i(i, 0));
                ZPackage pkg = new ZPackage();
                shelf.Save(pkg);
                // Stored as the package's base64 text; ReadShelf reverses this with an inventory
                // of the same name and size.
                p.m_customData[ShelfKey] = pkg.GetBase64();
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Shoulder ravens were not saved: " + ex.Message);
            }
        }

        private static void ReadShelf(Player p)
        {
            string data;
            if (!p.m_customData.TryGetValue(ShelfKey, out data)) return;
            // The key is removed before parsing, so a payload that fails to load is not retried on
            // the next load.
            p.m_customData.Remove(ShelfKey);
            Inventory shelf = new Inventory(ShelfKey, null, 4, 1);
            try { shelf.Load(new ZPackage(data)); }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Log("Shoulder ravens could not be read: " + ex.Message); return; }
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(shelf.GetAllItems()))
            {
                bool munin;
                // Items that are not ravens are ignored and stay only in the temporary inventory.
                if (!RavenItem.IsRaven(it, out munin)) continue;
                Shelf.Add(it);
                // A raven that cannot be seated goes back into the bag; if the bag is full, it is
                // dropped one unit above the player.
                if (!Sit(p, it, true)) { Shelf.Remove(it); it.m_equipped = false; if (!p.GetInventory().AddItem(it)) ItemDrop.DropItem(it, 1, p.transform.position + Vector3.up, Quaternion.identity); }
            }
        }

        // One raven's own wait; nothing from the other counts against it.
        private static double Until(Player p, bool munin)
        {
            string s;
            double v;
            // A missing or unparsable value gives 0, a deadline already in the past, so the raven
            // may sit at once.
            return p != null && p.m_customData.TryGetValue(Key(munin), out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0d;
        }

        internal static void Reset(Player p)
        {
            if (p == null) return;
            p.m_customData.Remove(Key(false));
            p.m_customData.Remove(Key(true));
        }

        // How long until this raven will sit again, or "" when it will now.
        internal static string Left(Player p, bool munin)
        {
            // Remaining time is the deadline minus WorldTime.Now, passed through WorldTime.Sane.
            // For example, a deadline of 1000 at a time of 400 leaves 600, which is shown through
            // Span.
            float left = WorldTime.Sane(Until(p, munin) - WorldTime.Now);
            return left > 0f ? RavenAbilities.Span(left) : "";
        }

        internal static bool MaySit(Player p, ItemDrop.ItemData item, bool munin)
        {
            // Other players and already seated items pass without any check.
            if (p == null || p != Player.m_localPlayer || IsSeated(item)) return true;
            ItemDrop.ItemData sH, sM;
            RavenItem.Worn(p, out sH, out sM);
            // If that kind is already worn, the player is told and the seat is refused.
            if ((munin ? sM : sH) != null)
            {
                RavenMsg.Center(p, munin ? Lang.T("На лівому плечі вже сидить Мунін.\nДругого він заклює.") : Lang.T("На правому плечі вже сидить Хугін.\nДвом там тісно."), 1);
                return false;
            }
            if (!RavenSeat.Enabled) return true;
            string left = Left(p, munin);
            // Any non-empty remaining time refuses the seat and shows how long is left.
            if (left.Length != 0) { RavenMsg.Center(p, munin ? Lang.F("Мунін ще ображений, дебіле.\nЧекай {0}.", left) : Lang.F("Хугін ще сумує.\nСяде через {0}.", left), 1); return false; }
            return true;
        }

        internal static bool Sit(Player p, ItemDrop.ItemData item, bool quiet)
        {
            bool munin;
            if (p == null || !RavenItem.IsRaven(item, out munin)) return false;
            // Seating an already seated raven succeeds without changing anything.
            if (IsSeated(item)) return true;
            // Quiet seats skip MaySit, so restores after loading or death ignore both the wait and
            // the messages.
            if (!quiet && !MaySit(p, item, munin)) return false;
            // There is only room for one Hugin (and one Munin) on a shoulder.
            foreach (KeyValuePair<ItemDrop.ItemData, Player> seat in Seated)
            {
                // Only this player's other equipped ravens that are still on the shelf or in the
                // bag are compared.
                if (seat.Value != p || seat.Key == item || !seat.Key.m_equipped) continue;
                bool m;
                if (!RavenItem.IsRaven(seat.Key, out m) || m != munin) continue;
                if (!Shelf.Contains(seat.Key) && !p.GetInventory().ContainsItem(seat.Key)) continue;
                // Another raven of the same kind already sits, so this one is refused and its
                // equipped flag is cleared.
                item.m_equipped = false;
                return false;
            }
            // Both the flag and the map entry are set, which together make IsSeated true.
            item.m_equipped = true;
            Seated[item] = p;
            if (!quiet) RavenJournal.Note(p, item, "on the shoulder");
            // Only a seat chosen by the player is shelved at once. Quiet seats are shelved later
            // by Tick while TalmeVikShoulders holds.
            if (!quiet && p == Player.m_localPlayer && TalmeVikShoulders.Holds && p.GetInventory().ContainsItem(item))
                ToShelf(p, item);
            // Called after every seat change, so worn ravens are looked up afresh.
            RavenItem.ForgetWorn();
            return true;
        }

        internal static bool TakeOff(Player p, ItemDrop.ItemData item, bool offence)
        {
            if (item == null) return false;
            bool munin;
            // A sulking raven does not step off at the player's own hand.
            if (offence && !Crumbling && p != null && p == Player.m_localPlayer && !p.IsDead() && RavenItem.IsRaven(item, out munin) && object.ReferenceEquals(On(p, munin), item))
            {
                string sulk = Quirks.Sulk(p, munin);
                // A sulking raven refuses, and the record and flags stay untouched.
                if (sulk != null) { RavenMsg.Center(p, Lang.F("{0}: і з плеча не злізе.", sulk), 1); return false; }
            }
            // Read before anything changes, because it decides the journal note and the wait
            // below.
            bool wasSeated = IsSeated(item);
            // Held on the shelf: it must find room in the bag first.
            if (Shelf.Contains(item))
            {
                // The flag is cleared while the raven goes back into the bag and restored if it
                // cannot go.
                item.m_equipped = false;
                if (p == null || !FromShelf(p, item))
                {
                    item.m_equipped = true;   // no room: nothing counted as worn changes
                    bool munin2;
                    // A dead player gets no warning, although the failure is still noted in the
                    // journal.
                    if (p != null && !p.IsDead() && RavenItem.IsRaven(item, out munin2)) NoRoom(p, munin2);
                    RavenJournal.Note(p, item, "take-off failed: no room in the bag");
                    return false;
                }
            }
            // From here on the take-off always succeeds: the record, the flag and any perch are
            // cleared.
            Seated.Remove(item);
            item.m_equipped = false;
            OffPerch(p, item);
            RavenItem.ForgetWorn();
            if (wasSeated) RavenJournal.Note(p, item, offence ? "off the shoulder into the bag" : "off the shoulder into the bag (no offence)");
            // Only an offended take-off of a seated raven starts its wait and tells Nicks.
            if (wasSeated && offence) { TakenOff(p, item); Nicks.OnTakenOff(p, item); }
            return true;
        }

        // A raven out on a perch is called back when it is taken off.
        private static void OffPerch(Player p, ItemDrop.ItemData item)
        {
            bool munin;
            // Acts only for the local player's raven that is currently on a perch. A failure in
            // CallFar is logged and does not stop the take-off.
            if (p == null || p != Player.m_localPlayer || !Perches.On(item) || !RavenItem.IsRaven(item, out munin)) return;
            try { Perches.CallFar(p, item, munin); }
            catch (Exception ex)
            { if (Plugin.Instance != null) Plugin.Instance.Log("Raven off its perch: " + ex.Message); }
        }

        /// <summary>
        /// Returns whatever RavenItem.Worn reports for that kind, which is null when that kind's
        /// seat is free.
        /// </summary>
        internal static ItemDrop.ItemData On(Player p, bool munin)
        {
            ItemDrop.ItemData h, m;
            RavenItem.Worn(p, out h, out m);
            return munin ? m : h;
        }

        // Toggle through the normal queued equip path where it can.
        internal static void Toggle(Player p, ItemDrop.ItemData item)
        {
            bool munin;
            // Acts only on the local player's ravens.
            if (p == null || p != Player.m_localPlayer || !RavenItem.IsRaven(item, out munin)) return;
            if (IsSeated(item))
            {
                // A sulk blocks only the raven actually worn; other seated copies come off without
                // the check.
                string sulk = object.ReferenceEquals(On(p, munin), item) ? Quirks.Sulk(p, munin) : null;
                if (sulk != null) { RavenMsg.Center(p, Lang.F("{0}: і з плеча не злізе.", sulk), 1); return; }
                // If the queue refuses or fails, the raven is taken off at once as an offended
                // take-off.
                if (!Queue(p, item, false)) TakeOff(p, item, true);
            }
            else
            {
                if (!MaySit(p, item, munin)) return;
                // If the queue is not used, the raven is seated directly. MaySit has already
                // passed, and Sit checks it again.
                if (!Queue(p, item, true)) Sit(p, item, false);
            }
        }

        private static bool Queue(Player p, ItemDrop.ItemData item, bool on)
        {
            MethodInfo m = on ? QueueOn : QueueOff;
            // The queue is refused when the duration is zero or less, when the method was not
            // found, or during an attack; any false result makes the caller act directly.
            if (EquipSeconds <= 0f || m == null || p.InAttack()) return false;
            item.m_shared.m_equipDuration = EquipSeconds;
            // An exception from the queued call is logged and reported as false, so Toggle still
            // completes the change.
            try { m.Invoke(p, new object[] { item }); return true; }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Log("Raven equip move: " + ex.Message); return false; }
        }

        // The first raven of the kind in the bag is toggled; without one, a short word.
        internal static void ToggleFromBag(Player p, bool munin)
        {
            if (p == null) return;
            // Goes through the bag in its own order and toggles the first unseated raven of the
            // requested kind.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                bool m;
                if (!RavenItem.IsRaven(it, out m) || m != munin || IsSeated(it)) continue;
                Toggle(p, it);
                return;
            }
            RavenMsg.Center(p, munin ? Lang.T("У сумці нема Муніна.") : Lang.T("У сумці нема Хугіна."), 1);
        }

        internal static void Tick(Player p)
        {
            if (p == null) return;
            Inventory inv = p.GetInventory();
            bool madeOff = false;

            Gone.Clear();
            foreach (KeyValuePair<ItemDrop.ItemData, Player> seat in Seated)
            {
                // Seats of other players are removed here as well as this player's ravens that are
                // neither on the shelf nor in the bag.
                if (seat.Value != p || (!Shelf.Contains(seat.Key) && !inv.ContainsItem(seat.Key))) Gone.Add(seat.Key);
            }
            if (Gone.Count > 0)
            {
                foreach (ItemDrop.ItemData item in Gone)  // dropped, put away, or another player's
                {
                    // The owner is read before the entry is removed. Another player's raven is
                    // only forgotten, not unequipped.
                    Player owner = Seated[item];
                    Seated.Remove(item);
                    Shelf.Remove(item);
                    madeOff = true;
                    if (owner != p) continue;
                    item.m_equipped = false;
                    // A dead player's ravens lose their seat silently, without a journal note, a
                    // perch recall or a wait.
                    if (!p.IsDead())
                    {
                        RavenJournal.Note(p, item, "left the bag while on the shoulder (dropped or put away)");
                        OffPerch(p, item);
                        TakenOff(p, item);
                    }
                }
            }

            // A raven marked as equipped that is not seated is unequipped.
            bool munin2;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                // Clears any stale equipped flag on a raven in the bag that has no seat record.
                if (it.m_equipped && !Seated.ContainsKey(it) && RavenItem.IsRaven(it, out munin2)) it.m_equipped = false;
            }

            bool dead = p.IsDead();
            if (!dead)
            {
                // Ravens from this player's grave go back on the shoulder only while the player is
                // alive.
                Reseat(p, inv);
                // While TalmeVikShoulders holds, seated ravens leave the bag for the shelf;
                // once it lets go, they go back into the bag.
                bool keep = TalmeVikShoulders.Holds;
                // With keep, seated ravens in the bag move to the shelf; with release, shelved
                // ravens return to the bag. With neither, nothing moves.
                bool release = !keep && TalmeVikShoulders.Released;
                Move.Clear();
                foreach (KeyValuePair<ItemDrop.ItemData, Player> seat in Seated)
                {
                    if (seat.Value == p && seat.Key.m_equipped && (keep ? inv.ContainsItem(seat.Key) : release && Shelf.Contains(seat.Key))) Move.Add(seat.Key);
                }
                foreach (ItemDrop.ItemData it in Move)
                {
                    if (keep) ToShelf(p, it);
                    else if (!FromShelf(p, it) && RavenItem.IsRaven(it, out munin2)) NoRoom(p, munin2);
                }
                if (Move.Count > 0) madeOff = true;
            }
            if (madeOff) RavenItem.ForgetWorn();   // truth changed inside the run: look afresh

            // Runs on every Tick, whether the player is alive or dead.
            TickDeathWatch(p);
        }

        // After loading: the saved shelf is read, and ravens worn under the old key sit again.
        internal static void Loaded(Player p)
        {
            if (p == null) return;
            // The shelf is read first, so a raven restored from the shelf holds the seat before
            // any raven marked in the bag.
            ReadShelf(p);
            bool munin;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                // Remove succeeds only where the old marker existed, so the marker is cleared and
                // those ravens are seated quietly, once.
                if (RavenItem.IsRaven(it, out munin) && it.m_customData != null && it.m_customData.Remove(OldWornKey) && !it.m_equipped)
                    Sit(p, it, true);
            }
        }

        internal static bool WasWorn(ItemDrop.ItemData item)
        {
            // True while the grave-return mark is present, from a death until the raven is seated
            // again or the mark is cleared.
            return item != null && item.m_customData != null && item.m_customData.ContainsKey(ReseatKey);
        }

        // At death a raven in the hotbar row is moved into the bag, so it goes to the grave.
        private static void OffHotbar(Player p, ItemDrop.ItemData item)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            // Only a raven in row 0 of this player's bag is moved.
            if (inv == null || item == null || item.m_gridPos.y != 0 || !inv.ContainsItem(item)) return;
            // Scans from row 1 downward, left to right. With a width of 8, it checks (0,1) to
            // (7,1), then (0,2), and so on. Only the grid position changes, and with no free cell
            // the raven stays where it is.
            for (int y = 1; y < inv.GetHeight(); y++)
            {
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    if (inv.GetItemAt(x, y) != null) continue;
                    item.m_gridPos = new Vector2i(x, y);
                    InvRedraw.Changed(inv);
                    RavenJournal.Note(p, item, "death: out of the hotbar into the bag (so it goes to the grave)");
                    return;
                }
            }
        }

        internal static void Died(Player p)
        {
            // _diedPlayer makes repeated calls for the same death do nothing; TickDeathWatch
            // handles deaths that never reach this method.
            if (p == null || p == _diedPlayer) return;
            _diedPlayer = p;
            Perches.Died(p);
            Loyal.Forget(p);
            // Ravens are collected first, because TakeOff and the fallbacks below change Seated.
            List<ItemDrop.ItemData> mine = new List<ItemDrop.ItemData>();
            foreach (KeyValuePair<ItemDrop.ItemData, Player> seat in Seated)
            {
                if (seat.Value == p) mine.Add(seat.Key);
            }
            foreach (ItemDrop.ItemData it in mine) Loyal.TakeStayed(it);
            WatchFrom(p);
            // When WorldKeeps is true, every raven stays, is marked loyal and is watched to come
            // back.
            if (Loyal.WorldKeeps())
            {
                foreach (ItemDrop.ItemData it in mine) { Loyal.Mark(it); Watch(it, true); }
                return;
            }
            foreach (ItemDrop.ItemData it in mine)
            {
                if (Loyal.Stays(p, it))
                {
                    RavenJournal.Note(p, it, "death: stays on the shoulder (loyal)");
                    Watch(it, true);
                    continue;
                }
                RavenJournal.Note(p, it, "death: off the shoulder with the gear");
                // The mark is set before TakeOff so it travels with the raven into the bag and the
                // grave; Reseat and FromGrave match it later.
                if (it.m_customData != null) it.m_customData[ReseatKey] = p.GetPlayerID().ToString();
                // Taken off without offence, so no sulk blocks it and no wait starts.
                if (TakeOff(p, it, false))
                {
                    OffHotbar(p, it);
                    Watch(it, false);
                }
                else if (GraveRow(p, it))
                {
                    RavenJournal.Note(p, it, "death: the bag full, into the grave in a row of its own");
                    Watch(it, false);
                }
                else
                {
                    // Nowhere to go: it stays on the shoulder.
                    if (it.m_customData != null) it.m_customData.Remove(ReseatKey);
                    it.m_equipped = true;
                    Seated[it] = p;
                    Loyal.Mark(it);
                    RavenJournal.Note(p, it, "death: the bag full, stays on the shoulder");
                    Watch(it, true);
                }
            }
            // Runs once after all seats have changed.
            RavenItem.ForgetWorn();
        }

        // The bag is full: it grows by one row until the grave is made, and the raven goes there.
        private static bool GraveRow(Player p, ItemDrop.ItemData item)
        {
            Inventory inv = p.GetInventory();
            if (InvHeight == null || inv == null) return false;
            // The inventory is grown only once per death, so further ravens share the same extra
            // row. For example, a height of 4 becomes 5, and ravens go to (0,4), then (1,4).
            if (_grown != inv)
            {
                _grown = inv;
                _grownFor = p;
                _grownFrom = (int)InvHeight.GetValue(inv);
                InvHeight.SetValue(inv, _grownFrom + 1);
                _rowX = 0;
            }
            // With the extra row, the normal return from the shelf to the bag may now find room.
            if (TakeOff(p, item, false)) return true;
            // Otherwise the raven is written straight into the inventory's internal list in the
            // next column of the extra row. Once that row is full, the attempt fails.
            List<ItemDrop.ItemData> list = InvList != null ? InvList.GetValue(inv) as List<ItemDrop.ItemData> : null;
            if (list == null || _rowX >= inv.GetWidth()) return false;
            item.m_gridPos = new Vector2i(_rowX++, _grownFrom);
            if (!list.Contains(item)) list.Add(item);
            // Removing the raven from the shelf first makes TakeOff skip the bag check and just
            // clear the seat.
            Shelf.Remove(item);
            if (TakeOff(p, item, false))
            {
                RavenJournal.Note(p, item, "death: laid straight into the grave row (an inventory mod saw no free cell)");
                return true;
            }
            // If the take-off still fails, the raven is taken back out of the internal list.
            list.Remove(item);
            return false;
        }

        // The grave is made: the extra row goes, and a raven still in it returns to the shoulder.
        internal static void GraveMade()
        {
            // Does nothing unless a grow is pending. Otherwise the original height is restored.
            if (_grown != null && _grownFrom > 0 && InvHeight != null)
            {
                InvHeight.SetValue(_grown, _grownFrom);
                List<ItemDrop.ItemData> list = InvList != null ? InvList.GetValue(_grown) as List<ItemDrop.ItemData> : null;
                if (list != null && _grownFor != null)
                {
                    // Goes backwards so RemoveAt does not skip the next item.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        ItemDrop.ItemData it = list[i];
                        bool munin;
                        // Ravens still in the extra row were not taken by a grave, so they go back
                        // on the shelf seated to the player who died, marked loyal and watched.
                        if (it == null || it.m_gridPos.y < _grownFrom || !RavenItem.IsRaven(it, out munin)) continue;
                        list.RemoveAt(i);
                        if (it.m_customData != null) it.m_customData.Remove(ReseatKey);
                        Shelf.Add(it);
                        it.m_equipped = true;
                        Seated[it] = _grownFor;
                        Loyal.Mark(it);
                        RavenJournal.Note(_grownFor, it, "death: no grave was made, back on the shoulder from the extra row");
                        Watch(it, true);
                    }
                }
                InvRedraw.Changed(_grown);
            }
            // The grow state is cleared even if no row was grown.
            _grown = null;
            _grownFor = null;
            _grownFrom = -1;
        }

        // A raven lying outside the grave's visible grid is moved into a free cell.
        internal static void GraveOpening(TombStone grave, Player p)
        {
            if (grave == null || p == null || p != Player.m_localPlayer) return;
            Container box = grave.GetComponent<Container>();
            ZNetView nv = grave.GetComponent<ZNetView>();
            // Only the owner of the grave's network view rearranges its contents.
            if (box == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            Inventory inv = box.GetInventory();
            int width = inv.GetWidth();
            int height = inv.GetHeight();
            bool moved = false;
            bool munin;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (!RavenItem.IsRaven(it, out munin)) continue;
                // Ravens already inside the visible width and height are left alone.
                if (it.m_gridPos.x < width && it.m_gridPos.y < height) continue;
                // Finds the first empty cell, row by row. moved stops the row loop and is reset
                // for the next raven. A raven at (0,4) in an 8 by 4 grave lands in the first free
                // cell from (0,0) on. Without a free cell, it stays where it is.
                for (int y = 0; y < height && !moved; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        if (inv.GetItemAt(x, y) != null) continue;
                        it.m_gridPos = new Vector2i(x, y);
                        moved = true;
                        break;
                    }
                }
                if (moved)
                {
                    RavenJournal.Note(p, it, "grave: moved into a free cell you can see");
                    moved = false;
                    InvRedraw.Changed(inv);
                }
            }
        }

        private static readonly List<Watched> DeathWatch = new List<Watched>(2);

        // A raven followed after its player's death.
        private sealed class Watched
        {
            internal string Id;               // the raven's own id
            internal bool Munin;
            internal bool Stay;               // loyal: back on the shoulder when found
            internal Container Grave;         // where it was last seen
            /// <summary>
            /// Starts empty, so the first report of any place is always logged.
            /// </summary>
            internal string Where = "";       // where it was last reported to be
        }

        private static Player _diedPlayer;   // the player whose one death is watched
        private static Player _watchFor;     // who the watch belongs to now, while on
        /// <summary>
        /// Centre of the search radius used by Near.
        /// </summary>
        private static Vector3 _diedAt;

        private static void WatchFrom(Player p)
        {
            // Starting a watch discards any watch left from before.
            DeathWatch.Clear();
            _watchFor = p;
            _diedAt = p.transform.position;
        }

        private static void Watch(ItemDrop.ItemData item, bool stay)
        {
            bool munin;
            string id = RavenJournal.IdOf(item);
            // Ravens without a readable id, given as "?", cannot be followed and are not watched.
            if (id == "?" || !RavenItem.IsRaven(item, out munin)) return;
            DeathWatch.Add(new Watched { Id = id, Munin = munin, Stay = stay });
        }

        private static bool HasId(ItemDrop.ItemData item, string id)
        {
            string s;
            // Matches on the id string stored in the item's custom data, so a copy with the same
            // id also matches.
            return item != null && item.m_customData != null && item.m_customData.TryGetValue("RavenWatch_id", out s) && s == id;
        }

        private static ItemDrop.ItemData FindIn(Inventory inv, string id)
        {
            if (inv == null) return null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (HasId(it, id)) return it;
            }
            return null;
        }

        // While the player lies dead, the watched ravens are looked for in the bag,
        // on the shelf, in graves and on the ground near the place of death.
        private static void TickDeathWatch(Player p)
        {
            // A death that did not go through Died: the seated ravens are watched as loyal.
            if (p.IsDead() && p != _diedPlayer) { _diedPlayer = p; WatchFrom(p); foreach (KeyValuePair<ItemDrop.ItemData, Player> seat in Seated) { if (seat.Value == p) { Loyal.Mark(seat.Key); Watch(seat.Key, true); } } if (Plugin.Instance != null) Plugin.Instance.Log("Death without the game's grave: the ravens on the shoulders are watched"); }
            // With nothing watched, there is nothing to search.
            if (DeathWatch.Count == 0) return;
            // The watch ends once the player is alive again or a different player is ticked.
            if (p != _watchFor || !p.IsDead()) { DeathWatch.Clear(); _watchFor = null; return; }
            List<Container> graves = null;
            List<ItemDrop> drops = null;
            foreach (Watched w in DeathWatch)
            {
                // The search goes in order: the bag, the shelf, the last grave, graves nearby, and
                // finally the ground.
                if (FindIn(p.GetInventory(), w.Id) != null) { Seen(w, "bag"); continue; }
                bool onShoulder = false;
                foreach (ItemDrop.ItemData s in Shelf)
                {
                    if (HasId(s, w.Id)) { onShoulder = true; break; }
                }
                if (onShoulder) { Seen(w, "shoulder"); continue; }

                ItemDrop.ItemData item = null;
                Container found = null;
                // The remembered grave is checked first and forgotten if it no longer holds the
                // raven.
                if (w.Grave != null)
                {
                    item = FindIn(w.Grave.GetInventory(), w.Id);
                    if (item != null) found = w.Grave; else w.Grave = null;
                }
                if (found == null)
                {
                    // Nearby graves and drops are gathered at most once per Tick and shared by
                    // every watched raven.
                    if (graves == null) graves = Near<Container>(true);
                    foreach (Container c in graves)
                    {
                        item = FindIn(c.GetInventory(), w.Id);
                        if (item != null) { found = c; break; }
                    }
                }

                if (found != null)
                {
                    w.Grave = found;
                    // A raven that was not meant to stay is only reported as being in the grave.
                    if (!w.Stay) { Seen(w, "grave"); continue; }
                    // It should have stayed: out of the grave, now it is wanted.
                    ZNetView gz = found.GetComponent<ZNetView>();
                    // Only the owner of the grave's network view may take the raven out; otherwise
                    // it is just reported.
                    if (gz == null || !gz.IsValid() || !gz.IsOwner()) { Seen(w, "grave"); continue; }
                    // The item leaves the grave only after it is back on the shoulder.
                    if (BackFromDeath(p, item, "a grave (it should have stayed)")) found.GetInventory().RemoveItem(item);
                    else Seen(w, "grave");
                    continue;
                }

                if (drops == null) drops = Near<ItemDrop>(false);
                ItemDrop lost = null;
                foreach (ItemDrop it in drops)
                {
                    if (it != null && HasId(it.m_itemData, w.Id)) { lost = it; break; }
                }
                if (lost != null)
                {
                    ZNetView nv = lost.GetComponent<ZNetView>();
                    // A drop with an invalid view is skipped without a report and tried again on
                    // the next Tick.
                    if (nv == null || !nv.IsValid()) continue;
                    // Ownership is claimed so that the dropped object can be destroyed once the
                    // raven is seated again.
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    if (BackFromDeath(p, lost.m_itemData, "the ground")) { drops.Remove(lost); ZNetScene.instance.Destroy(lost.gameObject); }
                    else Seen(w, "ground");
                    continue;
                }

                Seen(w, "nowhere near");
            }
        }

        private static void Seen(Watched w, string where)
        {
            // Logs only when the place changes, not on every Tick.
            if (w.Where == where) return;
            w.Where = where;
            if (Plugin.Instance != null) Plugin.Instance.Log("Death watch: " + Plugin.RavenName(w.Munin) + " " + w.Id + " is in the " + where);
        }

        private static bool BackFromDeath(Player p, ItemDrop.ItemData item, string from)
        {
            bool munin;
            // Refused when that kind's seat is already taken.
            if (!RavenItem.IsRaven(item, out munin) || On(p, munin) != null) return false;
            item.m_equipped = false;
            // Shelved before Sit for the same reason as in FromGrave: the item is in no bag, so
            // only the shelf keeps it seated.
            Shelf.Add(item);
            if (!Sit(p, item, true))
            {
                // Not on the shoulder after all, and not held as if it were.
                Shelf.Remove(item);
                item.m_equipped = false;
                return false;
            }
            // The grave-return mark is cleared so that Reseat does not act on it again.
            if (item.m_customData != null) item.m_customData.Remove(ReseatKey);
            Loyal.Mark(item);
            RavenItem.ForgetWorn();
            RavenJournal.Note(p, item, "death watch: back on the shoulder from " + from);
            return true;
        }

        // Containers / drops within the watch radius of the place the player died.
        private static List<T> Near<T>(bool graves) where T : Component
        {
            List<T> list = new List<T>();
            // Scans every scene object of type T on each call.
            T[] all = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                T c = all[i];
                if (c == null || (c.transform.position - _diedAt).sqrMagnitude > WatchRadius * WatchRadius) continue;
                // For graves, only containers that also carry a TombStone are kept.
                if (graves && c.GetComponent<TombStone>() == null) continue;
                list.Add(c);
            }
            return list;
        }

        // Taken off by the player: the raven is offended and will not sit again for a while.
        internal static void TakenOff(Player p, ItemDrop.ItemData item)
        {
            bool munin;
            // Only the live local player's ravens start a wait, and never while Crumbling or when
            // Enabled is false.
            if (!Enabled || Crumbling || p == null || p != Player.m_localPlayer || p.IsDead() || !RavenItem.IsRaven(item, out munin)) return;
            if (Minutes <= 0f) return;
            // The deadline is set Minutes * 60 seconds ahead, 1800 for 30, under the key for that
            // kind only; Until and Left read it back.
            WorldTime.Set(p.m_customData, Key(munin), Minutes * 60f);
            Trust.OnTakenOff(item);
            string span = RavenAbilities.Span(Minutes * 60f);
            RavenMsg.Center(p, munin ? Lang.F("Мунін образився на такого дебіла.\nНе сяде на плече ще {0}.", span) : Lang.F("Хугін сумно злетів з плеча.\nНе сяде ще {0}.", span), 1);
        }
    }
}
