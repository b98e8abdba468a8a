using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Which ravens sit on the player's shoulders.
    //  - A raven on a shoulder keeps `m_equipped` TRUE and is tracked in Seated.
    //  - While shoulder items are held elsewhere, a seated raven is kept on the
    //    shelf (out of the inventory grid) instead of in the bag.
    // TakeOff() is the one way off the shoulder; taking a raven off with
    // offence starts the sulk timer.
    internal static class RavenSeat
    {
        // Old marker of a raven that was worn.
        const string OldWornKey   = "RavenWatch_worn";
        // The shelved shoulder ravens, saved into the player's custom data.
        // It has to be read before the rest of the gear is refreshed.
        const string ShelfKey     = "RavenWatch_shoulderItems";
        // The raven to be reseated after death: holds THIS player's id.
        const string ReseatKey    = "RavenWatch_reseat";
        // Radius around the death point that is searched for the ravens.
        const float WatchRadius = 20f;

        internal static bool Restoring;
        internal static bool Crumbling;

        // One raven per shoulder: each has its own sulk timer key.
        static string Key(bool munin) { return munin ? "RavenWatch_seatMunin" : "RavenWatch_seatHugin"; }

        internal static bool Enabled = true;
        internal static float Minutes = 30f;

        private static readonly Dictionary<ItemDrop.ItemData, Player> Seated = new Dictionary<ItemDrop.ItemData, Player>();

        // Seated ravens that are held out of the bag.
        private static readonly HashSet<ItemDrop.ItemData> Shelf = new HashSet<ItemDrop.ItemData>();
        private static readonly List<ItemDrop.ItemData> Gone = new List<ItemDrop.ItemData>(4);
        private static float _roomToldAt = -999f;
        internal static bool IsSeated(ItemDrop.ItemData item)
        {
            // The equipped flag and tracking in Seated are both needed. Either one alone does not
            // count as seated.
            return item != null && item.m_equipped && Seated.ContainsKey(item);
        }
        internal static bool OnShelf(ItemDrop.ItemData item)
        {
            return item != null && Shelf.Contains(item);
        }
        internal static List<ItemDrop.ItemData> Shelved(Player p)
        {
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(2);
            foreach (ItemDrop.ItemData item in Shelf)
                if (item != null && Owner(item) == p)
                    all.Add(item);
            return all;
        }

        // Loop-scoped scratch buffer, cleared at the top of each use.
        static readonly List<ItemDrop.ItemData> Move = new List<ItemDrop.ItemData>(4);

        static Player Owner(ItemDrop.ItemData item)
        {
            Player p;
            return Seated.TryGetValue(item, out p) ? p : null;
        }

        // The two seated ravens of a player: equipped and either on the shelf
        // or in the bag.
        internal static void SeatedOf(Player p, out ItemDrop.ItemData hugin,
                                      out ItemDrop.ItemData munin)
        {
            hugin = null;
            munin = null;
            if (p == null)
                return;
            Inventory inv = p.GetInventory();
            foreach (KeyValuePair<ItemDrop.ItemData, Player> e in Seated)
            {
                // A raven counts as seated only while it is held on the shelf or in the bag. Stale
                // entries are skipped.
                if (e.Value != p || !e.Key.m_equipped)
                    continue;
                bool mu;
                if (!RavenItem.IsRaven(e.Key, out mu) || (!Shelf.Contains(e.Key) &&
                                                          !inv.ContainsItem(e.Key)))
                    continue;
                if (mu) munin = e.Key;
                else    hugin = e.Key;
            }
        }

        static void ToShelf(Player p, ItemDrop.ItemData item)
        {
            // Adding a raven to the shelf twice would remove a second copy from the bag, so this
            // returns early.
            if (Shelf.Contains(item)) return;
            Shelf.Add(item);
            p.GetInventory().RemoveItem(item);
        }

        // False - no room in the bag, the raven stays on the shelf; nothing
        // changed.
        static bool FromShelf(Player p, ItemDrop.ItemData item)
        {
            if (!Shelf.Contains(item)) return true;
            // If AddItem() fails, the raven stays on the shelf and nothing changes.
            if (!p.GetInventory().AddItem(item)) return false;
            Shelf.Remove(item);
            return true;
        }

        // Told at most once a minute.
        static void NoRoom(Player p, bool munin)
        {
            // Starting at -999 lets the first message show at once. After that, at most one
            // message is shown every 60 seconds of game time.
            if (Time.time - _roomToldAt < 60f)
                return;
            _roomToldAt = Time.time;
            RavenMsg.Center(p, "У сумці нема місця для " + Plugin.RavenName(munin) +
                        "а.\nЗвільни клітинку.", 1);
        }

        // The shelved ravens go into the player's custom data.
        internal static void Saving(Player p)
        {
            if (p == null)
                return;
            List<ItemDrop.ItemData> sitting = Shelved(p);
            // With no shelved ravens, the key is removed so a stale shelf is not read on the next
            // load.
            if (sitting.Count == 0)
            {
                p.m_customData.Remove(ShelfKey);
                return;
            }
            try
            {
                Inventory box = new Inventory(ShelfKey, null, 4, 1);
                // The box is 4 × 1, so at most four shelved ravens are saved. Any beyond the
                // fourth are not written into the custom data.
                for (int i = 0; i < sitting.Count && i < 4; i++)
                    box.AddItem(sitting[i], new Vector2i(i, 0));
                ZPackage pkg = new ZPackage();
                box.Save(pkg);
                p.m_customData[ShelfKey] = pkg.GetBase64();
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Shoulder ravens were not saved: " + e.Message);
            }
        }

        static void ReadShelf(Player p)
        {
            string value;
            if (!p.m_customData.TryGetValue(ShelfKey, out value))
                return;
            // The key is removed before parsing, so the shelf is read only once per load, whether
            // or not the read succeeds.
            p.m_customData.Remove(ShelfKey);
            Inventory box = new Inventory(ShelfKey, null, 4, 1);
            try { box.Load(new ZPackage(value)); }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Shoulder ravens could not be read: " + e.Message);
                return;
            }
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(box.GetAllItems()))
            {
                bool mu;
                if (!RavenItem.IsRaven(item, out mu))
                    continue;
                // The raven is put on the shelf before Sit(). The quiet Sit() never shelves by
                // itself, and a raven neither shelved nor in the bag is not counted as held.
                Shelf.Add(item);
                // If Sit() refuses, a raven of the same kind is already seated for this player.
                if (!Sit(p, item, true))
                {
                    // No shoulder for it: into the bag, or onto the ground.
                    Shelf.Remove(item);
                    item.m_equipped = false;
                    if (!p.GetInventory().AddItem(item))
                        ItemDrop.DropItem(item, 1,
                            p.transform.position + Vector3.up, Quaternion.identity);
                }
            }
        }

        // ---- the sulk: taken off the shoulder the raven will not sit back
        // up until the configured game minutes have passed ----

        static double Until(Player p, bool munin)
        {
            string raw;
            double until;
            if (p != null && p.m_customData.TryGetValue(Key(munin), out raw) &&
                double.TryParse(raw, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out until))
                return until;
            return 0;
        }

        internal static void Reset(Player p)
        {
            if (p == null)
                return;
            p.m_customData.Remove(Key(false));
            p.m_customData.Remove(Key(true));
        }

        // The time left of the sulk, or "" when there is none.
        internal static string Left(Player p, bool munin)
        {
            // Until() returns 0 when no timer is stored, so the time left is not positive and ""
            // is returned.
            float left = WorldTime.Sane(Until(p, munin) - WorldTime.Now);
            return left > 0 ? RavenAbilities.Span(left) : "";
        }

        internal static bool MaySit(Player p, ItemDrop.ItemData item, bool munin)
        {
            // Only the local player's ravens are limited here. A raven that is already seated is
            // also let through.
            if (p == null || p != Player.m_localPlayer || IsSeated(item))
                return true; // another Humanoid's raven is no local matter
            ItemDrop.ItemData wornH, wornM;
            RavenItem.Worn(p, out wornH, out wornM);
            if ((munin ? wornM : wornH) != null)
            {
                // The shoulder slot is taken.
                RavenMsg.Center(p, munin ? "На лівому плечі вже сидить Мунін.\nДругого він заклює."
                                       : "На правому плечі вже сидить Хугін.\nДвом там тісно.", 1);
                return false;
            }
            if (!Enabled)
                return true;
            string left = Left(p, munin);
            if (left.Length == 0)
                return true;
            RavenMsg.Center(p, munin
                ? "Мунін ще ображений, дебіле.\nЧекай " + left + "."
                : "Хугін ще сумує.\nСяде через " + left + ".", 1);
            return false;
        }

        // A raven on the shoulder: m_equipped on and tracked here, so every
        // form of un-equip goes through TakeOff(). A raven of the same kind
        // already seated keeps the shoulder, and this one is refused.
        internal static bool Sit(Player p, ItemDrop.ItemData item, bool quiet)
        {
            bool munin;
            if (p == null || !RavenItem.IsRaven(item, out munin))
                return false;
            if (IsSeated(item))
                return true;
            if (!quiet && !MaySit(p, item, munin))
                return false;
            foreach (KeyValuePair<ItemDrop.ItemData, Player> e in Seated)
            {
                if (e.Value != p || e.Key == item || !e.Key.m_equipped)
                    continue;
                bool other;
                if (!RavenItem.IsRaven(e.Key, out other) || other != munin)
                    continue;
                if (!Shelf.Contains(e.Key) && !p.GetInventory().ContainsItem(e.Key))
                    continue;
                // The refused raven loses its equipped flag, so Tick() does not have to clear it
                // later.
                item.m_equipped = false;
                return false;
            }
            item.m_equipped = true;
            Seated[item] = p;
            if (!quiet)
                RavenJournal.Note(p, item, "on the shoulder");
            // Shoulder items are held elsewhere: the raven goes onto the shelf.
            if (!quiet && p == Player.m_localPlayer && TalmeVikShoulders.Holds &&
                p.GetInventory().ContainsItem(item))
                ToShelf(p, item);
            RavenItem.ForgetWorn();
            return true;
        }

        // With `offence` the raven sulks; without it, it does not.
        internal static bool TakeOff(Player p, ItemDrop.ItemData item, bool offence)
        {
            if (item == null) return false;
            {
                bool sm;
                string refusal;
                // Quirks.Sulk() runs last, so it is asked only for the raven that is actually on
                // that shoulder of the living local player.
                if (offence && !Crumbling && p != null && p == Player.m_localPlayer &&
                    !p.IsDead() && RavenItem.IsRaven(item, out sm) &&
                    ReferenceEquals(On(p, sm), item) &&
                    (refusal = Quirks.Sulk(p, sm)) != null)
                {
                    RavenMsg.Center(p, refusal + ": і з плеча не злізе.", 1);
                    return false;
                }
            }
            bool wasSeated = IsSeated(item);
            if (Shelf.Contains(item))
            {
                // Back into the bag. No room - the raven stays on the shelf
                // and the player is told.
                item.m_equipped = false;
                if (p == null || !FromShelf(p, item))
                {
                    item.m_equipped = true;
                    bool mu;
                    if (p != null && !p.IsDead() && RavenItem.IsRaven(item, out mu))
                        NoRoom(p, mu);
                    RavenJournal.Note(p, item, "take-off failed: no room in the bag");
                    return false;
                }
            }
            // This runs only once the shelf step has succeeded or was not needed. A raven that
            // could not leave the shelf stays tracked.
            Seated.Remove(item);
            item.m_equipped = false;
            OffPerch(p, item);
            RavenItem.ForgetWorn();
            if (wasSeated)
                RavenJournal.Note(p, item, offence
                    ? "off the shoulder into the bag"
                    : "off the shoulder into the bag (no offence)");
            if (wasSeated && offence)
            {
                TakenOff(p, item);
                Nicks.OnTakenOff(p, item);
            }
            return true;
        }

        // A raven off the shoulder is also called off its perch.
        static void OffPerch(Player p, ItemDrop.ItemData item)
        {
            bool mu;
            if (p == null || p != Player.m_localPlayer || !Perches.On(item) ||
                !RavenItem.IsRaven(item, out mu))
                return;
            try
            {
                Perches.CallFar(p, item, mu);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Raven off its perch: " + e.Message);
            }
        }

        // The raven is gone without the player's decision: out of the ledger,
        // and no offence.
        internal static void Forget(ItemDrop.ItemData item)
        {
            if (item == null) return;
            RavenJournal.Note(Player.m_localPlayer, item, "forgotten (an old copy crumbled)");
            Seated.Remove(item);
            Shelf.Remove(item);
            item.m_equipped = false;
            RavenItem.ForgetWorn();
        }

        // The toggle: through the game's queued equip action when possible,
        // directly otherwise.
        internal static void Toggle(Player p, ItemDrop.ItemData item)
        {
            bool munin;
            if (p == null || p != Player.m_localPlayer || !RavenItem.IsRaven(item, out munin))
                return;
            if (IsSeated(item))
            {
                string refusal = ReferenceEquals(On(p, munin), item) ? Quirks.Sulk(p, munin) : null;
                if (refusal != null)
                {
                    RavenMsg.Center(p, refusal + ": і з плеча не злізе.", 1);
                    return;
                }
                if (!Queue(p, item, false))
                    TakeOff(p, item, true);
                return;
            }
            if (!MaySit(p, item, munin))
                return;
            if (!Queue(p, item, true))
                Sit(p, item, false);
        }

        /// <summary>
        /// AccessTools resolves these by name once. A null result makes Queue() fall back to the
        /// direct path.
        /// </summary>
        static readonly MethodInfo QueueOn = AccessTools.Method(typeof(Player), "QueueEquipAction");
        static readonly MethodInfo QueueOff = AccessTools.Method(typeof(Player), "QueueUnequipAction");
        // Duration of the queued equip action.
        internal static float EquipSeconds = 1f;
        static bool Queue(Player p, ItemDrop.ItemData item, bool on)
        {
            MethodInfo method = on ? QueueOn : QueueOff;
            // Returns false when the game action cannot be used: no duration, the method was not
            // found, or the player is attacking. The caller then equips or unequips directly.
            if (EquipSeconds <= 0f || method == null || p.InAttack())
                return false;
            // This writes to the item's shared data, so every item that shares that data gets the
            // same equip duration.
            item.m_shared.m_equipDuration = EquipSeconds;
            try
            {
                method.Invoke(p, new object[] { item });
                return true;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Raven equip move: " + e.Message);
                return false;
            }
        }

        // The raven currently on one of the two shoulders, or null.
        internal static ItemDrop.ItemData On(Player p, bool munin)
        {
            ItemDrop.ItemData hugin, mun;
            RavenItem.Worn(p, out hugin, out mun);
            return munin ? mun : hugin;
        }

        internal static void ToggleFromBag(Player p, bool munin)
        {
            if (p == null)
                return;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                bool mu;
                if (!RavenItem.IsRaven(item, out mu) || mu != munin || IsSeated(item))
                    continue;
                Toggle(p, item);
                return;
            }
            RavenMsg.Center(p, munin ? "У сумці нема Муніна." : "У сумці нема Хугіна.", 1);
        }
        internal static bool SitFromBag(Player p, bool munin)
        {
            if (p == null)
                return false;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                bool mu;
                if (!RavenItem.IsRaven(item, out mu) || mu != munin || IsSeated(item))
                    continue;
                return Sit(p, item, false);
            }
            RavenMsg.Center(p, munin ? "У сумці нема Муніна." : "У сумці нема Хугіна.", 1);
            return false;
        }

        // Once per frame (Player.Update): keep everything consistent and catch
        // inventory changes without patching half of Inventory.
        internal static void Tick(Player p)
        {
            if (p == null)
                return;
            Inventory inv = p.GetInventory();
            bool reCheck = false;
            // Removals are gathered in Gone because Seated cannot change while it is being
            // enumerated.
            Gone.Clear();
            // Ravens that left the bag: off the shelf, off the tracked set.
            foreach (KeyValuePair<ItemDrop.ItemData, Player> e in Seated)
                if (e.Value != p || (!Shelf.Contains(e.Key) && !inv.ContainsItem(e.Key)))
                    Gone.Add(e.Key);
            if (Gone.Count > 0)
            {
                foreach (ItemDrop.ItemData item in Gone)
                {
                    Player was = Seated[item];
                    Seated.Remove(item);
                    Shelf.Remove(item);
                    reCheck = true;
                    // A raven of another player leaves the ledger without its equipped flag being
                    // touched.
                    if (was != p) continue;
                    item.m_equipped = false;
                    // Dying has its own path in Died().
                    if (!p.IsDead())
                    {
                        RavenJournal.Note(p, item, "left the bag while on the shoulder (dropped or put away)");
                        OffPerch(p, item);
                        TakenOff(p, item);
                    }
                }
            }
            // An equipped raven that is not tracked is not on a shoulder.
            bool munin;
            // A raven that is equipped but not tracked has lost its shoulder, so its equipped flag
            // is cleared.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item.m_equipped && !Seated.ContainsKey(item) &&
                    RavenItem.IsRaven(item, out munin))
                    item.m_equipped = false;
            if (!p.IsDead())
            {
                Reseat(p, inv);
                bool install = TalmeVikShoulders.Holds;
                // A release is acted on only while shoulder items are not held, so shelving and
                // unshelving never happen in the same tick.
                bool releasedNow = !install && TalmeVikShoulders.Released;
                Move.Clear();
                foreach (KeyValuePair<ItemDrop.ItemData, Player> e in Seated)
                {
                    if (e.Value != p || !e.Key.m_equipped)
                        continue;
                    if (install ? inv.ContainsItem(e.Key)
                                : releasedNow && Shelf.Contains(e.Key))
                        Move.Add(e.Key);
                }
                // Ravens are collected first and moved afterwards, so the shelf and the bag do not
                // change during the scan of Seated.
                foreach (ItemDrop.ItemData item in Move)
                {
                    if (install)
                    {
                        ToShelf(p, item);
                        continue;
                    }
                    // A raven that finds no room stays on the shelf, keeps its seat, and is tried
                    // again on a later tick while the release holds.
                    if (FromShelf(p, item))
                        continue;
                    // The bag is full: the raven stays on the shelf.
                    bool mu;
                    if (RavenItem.IsRaven(item, out mu))
                        NoRoom(p, mu);
                }
                if (Move.Count > 0)
                    reCheck = true;
            }
            if (reCheck)
            {
                RavenItem.ForgetWorn();
            }
            TickDeathWatch(p);
        }

        // Called after the character's data has been loaded.
        internal static void Loaded(Player p)
        {
            if (p == null)
                return;
            ReadShelf(p); // the shelf before the rest of the gear (ShelfKey)
            // A raven marked with the old worn key sits back up.
            bool munin;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                if (!RavenItem.IsRaven(item, out munin))
                    continue;
                {
                    // The old marker is removed whether or not the raven sits, so it is acted on
                    // only once.
                    if (item.m_customData != null && item.m_customData.Remove(OldWornKey))
                        if (!item.m_equipped)
                            Sit(p, item, true);
                }
            }
        }

        // Ravens stamped with this player's id at death go back onto their
        // shoulders once the character is alive again.
        static void Reseat(Player p, Inventory bag)
        {
            string me = null;
            List<ItemDrop.ItemData> ours = null;
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                string stamp;
                if (item.m_customData == null || !item.m_customData.TryGetValue(ReseatKey, out stamp))
                    continue;
                // The id is formatted only once a stamped item is found.
                if (me == null) me = p.GetPlayerID().ToString();
                if (stamp != me) continue; // stamped by another character
                if (ours == null) ours = new List<ItemDrop.ItemData>();
                ours.Add(item);
            }
            if (ours == null)
                return;
            List<bool> returned = new List<bool>(2);
            foreach (ItemDrop.ItemData item in ours)
            {
                // The marker is removed before any check, so each stamp is used once even when the
                // raven cannot be reseated.
                if (item.m_customData != null)
                    item.m_customData.Remove(ReseatKey);
                bool mu;
                // A raven is skipped when it is already seated or its shoulder is taken. Its stamp
                // was already removed above.
                if (IsSeated(item) || !RavenItem.IsRaven(item, out mu) || On(p, mu) != null)
                    continue;
                if (!Sit(p, item, true))
                    continue;
                if (Plugin.Instance != null)
                    Plugin.Instance.Log(Plugin.RavenName(mu) + " is back on the shoulder from the grave");
                // Only ravens that count as trusting this player greet them.
                if (Trust.Active(item) && !Trust.Stranger(item, p))
                    returned.Add(mu);
            }
            if (returned.Count == 0 || Plugin.Instance == null)
                return;
            // One of the returned ravens speaks.
            bool m = returned.Count == 1 ? returned[0] : UnityEngine.Random.value < 0.6f;
            string missed = Plugin.Instance.ComposeTagged(p, m, "grave_back");
            if (!string.IsNullOrEmpty(missed)) RavenSkills.SayFromShoulder(p, m, missed);
        }

        // The ravens watched after the player's death.
        static readonly List<Watched> DeathWatch = new List<Watched>(2);

        sealed class Watched
        {
            internal string Id;
            internal bool Munin;
            /// <summary>
            /// Stay means the raven was on the shoulder at death and is taken back out of a grave
            /// when found there.
            /// </summary>
            internal bool Stay; // worn at death: stays on the shoulder
            /// <summary>
            /// The container the raven was last found in is checked first on the next tick.
            /// </summary>
            internal Container Grave; // the container the raven was last found in
            internal string Where = ""; // where it was last reported
        }

        static Player _diedPlayer;
        static Player _watchFor;
        static Vector3 _diedAt;

        internal static void Died(Player p)
        {
            // Guards against handling the same death twice. TickDeathWatch() also sets
            // _diedPlayer.
            if (p == null || p == _diedPlayer)
                return;
            _diedPlayer = p;
            Perches.Died(p);
            Loyal.Forget(p);
            List<ItemDrop.ItemData> loyal = new List<ItemDrop.ItemData>();
            foreach (KeyValuePair<ItemDrop.ItemData, Player> e in Seated)
                if (e.Value == p)
                    loyal.Add(e.Key);
            foreach (ItemDrop.ItemData item in loyal)
                Loyal.TakeStayed(item);
            WatchFrom(p);
            // All ravens on the shoulder at death stay there, or each decides.
            if (Loyal.WorldKeeps())
            {
                foreach (ItemDrop.ItemData item in loyal)
                {
                    Loyal.Mark(item);
                    // When the world keeps the ravens, every seated raven is marked and watched as
                    // staying.
                    Watch(item, true);
                }
                return;
            }
            foreach (ItemDrop.ItemData item in loyal)
            {
                if (Loyal.Stays(p, item))
                {
                    RavenJournal.Note(p, item, "death: stays on the shoulder (loyal)");
                    Watch(item, true);
                    continue;
                }
                // Off the shoulder before the game collects the gear.
                RavenJournal.Note(p, item, "death: off the shoulder with the gear");
                // The respawn reseat marker first, then the grave watch.
                if (item.m_customData != null)
                    item.m_customData[ReseatKey] = p.GetPlayerID().ToString();
                // Without offence, a raven taken off at death starts no sulk timer.
                if (TakeOff(p, item, false))
                    Watch(item, false);
                else if (GraveRow(p, item))
                {
                    RavenJournal.Note(p, item, "death: the bag full, into the grave in a row of its own");
                    Watch(item, false);
                }
                else
                {
                    // Neither the bag nor the grown row took the raven, so it is put back on the
                    // shoulder as a loyal raven and its stamp is dropped.
                    if (item.m_customData != null)
                        item.m_customData.Remove(ReseatKey);
                    item.m_equipped = true;
                    Seated[item] = p;
                    Loyal.Mark(item);
                    RavenJournal.Note(p, item, "death: the bag full, stays on the shoulder");
                    Watch(item, true);
                }
            }
            RavenItem.ForgetWorn();
        }

        // No free cell in the bag: the bag grows by one row until the grave
        // is made, and GraveMade() shrinks it back.
        static bool GraveRow(Player p, ItemDrop.ItemData item)
        {
            Inventory inv = p.GetInventory();
            if (InvHeight == null || inv == null)
                return false;
            if (_grown != inv)
            {
                _grown = inv;
                // The height is grown only once per inventory. A second raven that dies in the
                // same bag reuses the extra row, and _grownFrom keeps the first height for
                // GraveMade().
                _grownFrom = (int)InvHeight.GetValue(inv);
                // With a height of 4, the bag becomes 5 rows until GraveMade() sets it back to 4.
                InvHeight.SetValue(inv, _grownFrom + 1);
            }
            return TakeOff(p, item, false);
        }
        static Inventory _grown;
        internal static void GraveMade()
        {
            // _grownFrom is -1 when nothing was grown, so the > 0 check also skips a restore that
            // was never set up.
            if (_grown != null && _grownFrom > 0 && InvHeight != null)
                InvHeight.SetValue(_grown, _grownFrom);
            _grown = null;
            _grownFrom = -1;
        }
        static int _grownFrom = -1;
        static readonly FieldInfo InvHeight = AccessTools.Field(typeof(Inventory), "m_height");

        // A raven outside the grave's visible grid is moved into a free
        // visible cell.
        internal static void GraveOpening(TombStone grave, Player p)
        {
            if (grave == null || p == null || p != Player.m_localPlayer)
                return;
            Container box = grave.GetComponent<Container>();
            ZNetView view = grave.GetComponent<ZNetView>();
            if (box == null || view == null || !view.IsValid() || !view.IsOwner())
                return;
            Inventory inv = box.GetInventory();
            int width = inv.GetWidth();
            int height = inv.GetHeight();
            bool moved = false;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                bool mu;
                // Only ravens outside the visible width and height are moved.
                if (!RavenItem.IsRaven(item, out mu) || (item.m_gridPos.x < width &&
                                                         item.m_gridPos.y < height))
                    continue;
                // moved stops the outer loop once a cell is found, and is reset for the next
                // raven.
                for (int y = 0; y < height && !moved; y++)
                    for (int x = 0; x < width; x++)
                        if (inv.GetItemAt(x, y) == null)
                        {
                            item.m_gridPos = new Vector2i(x, y);
                            moved = true;
                            break;
                        }
                if (moved)
                {
                    RavenJournal.Note(p, item, "grave: moved into a free cell you can see");
                    moved = false;
                    InvRedraw.Changed(inv);
                }
            }
        }

        // Who is watched for, and where the death happened.
        static void WatchFrom(Player p)
        {
            // A new death replaces the previous watch list and the previous death point.
            DeathWatch.Clear();
            _watchFor = p;
            _diedAt = p.transform.position;
        }

        static void Watch(ItemDrop.ItemData item, bool stay)
        {
            bool munin;
            string id = RavenJournal.IdOf(item);
            // An item whose id reads "?" cannot be matched later by HasId(), so it is not watched.
            if (id == "?" || !RavenItem.IsRaven(item, out munin))
                return;
            DeathWatch.Add(new Watched { Id = id, Munin = munin, Stay = stay });
        }

        static bool HasId(ItemDrop.ItemData item, string id)
        {
            string v;
            return item != null && item.m_customData != null &&
                item.m_customData.TryGetValue("RavenWatch_id", out v) && v == id;
        }

        static ItemDrop.ItemData FindIn(Inventory inv, string id)
        {
            if (inv == null)
                return null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (HasId(it, id))
                    return it;
            return null;
        }

        // While the player is dead, look for the watched ravens in the bag,
        // on the shelf, in nearby graves and on the ground.
        static void TickDeathWatch(Player p)
        {
            // A death that did not go through Died(): watch the seated ravens.
            if (p.IsDead() && p != _diedPlayer)
            {
                _diedPlayer = p;
                WatchFrom(p);
                foreach (KeyValuePair<ItemDrop.ItemData, Player> e in Seated)
                    if (e.Value == p)
                    {
                        Loyal.Mark(e.Key);
                        Watch(e.Key, true);
                    }
                if (Plugin.Instance != null)
                    Plugin.Instance.Log(
                        "Death without the game's grave: the ravens on the shoulders are watched");
            }
            if (DeathWatch.Count == 0)
                return;
            // Once the player is alive again, or another player is ticked, the watch ends.
            if (p != _watchFor || !p.IsDead())
            {
                DeathWatch.Clear();
                _watchFor = null;
                return;
            }
            List<Container> near = null;
            List<ItemDrop> drops = null;
            foreach (Watched w in DeathWatch)
            {
                if (FindIn(p.GetInventory(), w.Id) != null)
                {
                    Seen(w, "bag");
                    continue;
                }
                bool onShelf = false;
                foreach (ItemDrop.ItemData it in Shelf)
                    if (HasId(it, w.Id)) { onShelf = true; break; }
                if (onShelf)
                {
                    Seen(w, "shoulder");
                    continue;
                }
                ItemDrop.ItemData found = null;
                Container foundIn = null;
                // The container it was last found in is looked at first.
                if (w.Grave != null)
                {
                    found = FindIn(w.Grave.GetInventory(), w.Id);
                    if (found != null) foundIn = w.Grave;
                    else w.Grave = null;
                }
                if (foundIn == null)
                {
                    if (near == null) near = Near<Container>(true);
                    foreach (Container intact in near)
                    {
                        found = FindIn(intact.GetInventory(), w.Id);
                        if (found != null)
                        {
                            foundIn = intact;
                            break;
                        }
                    }
                }
                if (foundIn != null)
                {
                    w.Grave = foundIn;
                    if (w.Stay)
                    {
                        // It should have stayed on the shoulder: take it back
                        // out of the grave when we own it.
                        ZNetView v = foundIn.GetComponent<ZNetView>();
                        // Only the owner of the grave may change its inventory, so a grave owned
                        // elsewhere is just reported.
                        if (v == null || !v.IsValid() || !v.IsOwner())
                        { Seen(w, "grave"); continue; }
                        // Removed only once the return is confirmed.
                        if (!BackFromDeath(p, found, "a grave (it should have stayed)"))
                        { Seen(w, "grave"); continue; }
                        // The raven leaves the grave only after BackFromDeath() has put it back on
                        // the shoulder. A refusal leaves the grave unchanged.
                        foundIn.GetInventory().RemoveItem(found);
                    }
                    else
                    {
                        Seen(w, "grave");
                    }
                    continue;
                }
                if (drops == null) drops = Near<ItemDrop>(false);
                ItemDrop drop = null;
                foreach (ItemDrop d in drops)
                    if (d != null && HasId(d.m_itemData, w.Id))
                    {
                        drop = d;
                        break;
                    }
                if (drop != null)
                {
                    ZNetView v = drop.GetComponent<ZNetView>();
                    // A drop whose view is not valid is skipped without a report and looked at
                    // again on a later tick.
                    if (v == null || !v.IsValid())
                        continue;
                    // Ownership is claimed so the drop can be destroyed once the raven is back.
                    if (!v.IsOwner())
                        v.ClaimOwnership();
                    if (!BackFromDeath(p, drop.m_itemData, "the ground"))
                    { Seen(w, "ground"); continue; }
                    drops.Remove(drop);
                    // The drop is also taken out of drops so no other watched raven matches it
                    // within this tick.
                    ZNetScene.instance.Destroy(drop.gameObject);
                    continue;
                }
                Seen(w, "nowhere near");
            }
        }

        // The log line once per change of the raven's whereabouts.
        static void Seen(Watched w, string where)
        {
            // A log line is written only when the raven's whereabouts change, not on every tick.
            if (w.Where == where)
                return;
            w.Where = where;
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Death watch: " + Plugin.RavenName(w.Munin) +
                    " " + w.Id + " is in the " + where);
        }

        static bool BackFromDeath(Player p, ItemDrop.ItemData item, string from)
        {
            bool munin;
            if (!RavenItem.IsRaven(item, out munin) || On(p, munin) != null)
                return false; // not a raven, or the shoulder is taken: leave alone
            // Cleared and shelved before Sit(), so IsSeated() is false and the raven counts as
            // held while the same-kind check runs.
            item.m_equipped = false;
            Shelf.Add(item);
            // quiet is set, so MaySit() and its sulk timer do not block a raven coming back from
            // death.
            if (!Sit(p, item, true))
            {
                Shelf.Remove(item);
                item.m_equipped = false;
                return false; // refused - nothing changed, the watch continues
            }
            // After the sit: the respawn tag would otherwise reseat it again.
            if (item.m_customData != null)
                item.m_customData.Remove(ReseatKey);
            Loyal.Mark(item);
            RavenItem.ForgetWorn();
            RavenJournal.Note(p, item, "death watch: back on the shoulder from " + from);
            return true;
        }

        // Components within WatchRadius of the death point; with `graves`
        // only those on a TombStone.
        static List<T> Near<T>(bool graves) where T : Component
        {
            List<T> list = new List<T>();
            T[] all = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                T c = all[i];
                // Destroyed objects read as null from Unity.
                if (c == null)
                    continue;
                // 400 is WatchRadius squared (20 × 20). The squared distance is compared, so no
                // square root is taken.
                if ((c.transform.position - _diedAt).sqrMagnitude > 400f)
                    continue;
                // With graves set, only containers on a TombStone are kept.
                if (graves && c.GetComponent<TombStone>() == null)
                    continue;
                list.Add(c);
            }
            return list;
        }

        // ---- the sulk timer ----

        internal static void TakenOff(Player p, ItemDrop.ItemData item)
        {
            bool munin;
            // Only the living local player's ravens start a sulk, and none do while Crumbling is
            // set.
            if (!Enabled || Crumbling || p == null || p != Player.m_localPlayer ||
                p.IsDead() || !RavenItem.IsRaven(item, out munin))
                return;
            // With zero or negative minutes, no timer is written and no message is shown.
            if (Minutes <= 0f)
                return; // no sulking at all
            // Minutes are stored as seconds, so 30 minutes gives 1800.
            WorldTime.Set(p.m_customData, Key(munin), Minutes * 60f);
            Trust.OnTakenOff(item);
            string span = RavenAbilities.Span(Minutes * 60f);
            RavenMsg.Center(p, munin
                ? "Мунін образився на такого дебіла.\nНе сяде на плече ще " + span + "."
                : "Хугін сумно злетів з плеча.\nНе сяде ще " + span + ".", 1);
        }
    }
}
