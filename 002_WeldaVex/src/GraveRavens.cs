/*
 * Keeps one GraveBird for each worn raven item lying in a registered tombstone near the camera,
 * and guards other players' graves against theft. Tick runs at most once every SeeEvery seconds.
 * It scans graves within ViewRange and creates or refreshes birds keyed by grave ZDO uid plus
 * raven id. It then retires every bird whose key was not seen, either destroying it quietly or
 * routing it through Gone. Touched, ForeignGraveOf and TakeAllBut punish a local player who
 * touches a foreign grave, or keep its raven items in the grave during a take-all. HandOff lets a
 * bird be claimed outside the Tick cycle.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class GraveRavens
    {
        /// <summary>
        /// Registered graves; destroyed tombstones compare equal to null under Unity and are pruned
        /// in Tick.
        /// </summary>
        private static readonly List<TombStone> Graves = new List<TombStone>();
        /// <summary>
        /// Keyed by "zdoUid/ravenId", so the same raven id in two graves gives two separate birds.
        /// </summary>
        private static readonly Dictionary<string, GraveBird> Birds = new Dictionary<string, GraveBird>();
        /// <summary>
        /// Keys found during the current Tick; anything in Birds but not here is retired.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();
        /// <summary>
        /// Reused buffer, so keys are removed after the enumeration of Birds has finished rather
        /// than during it.
        /// </summary>
        private static readonly List<string> Drop = new List<string>();
        private static float _next;
        private static float _peckAt;

        internal static void Add(TombStone t)
        {
            // Duplicates are ignored, so a grave registered twice is scanned once per Tick.
            if (t != null && !Graves.Contains(t)) { Graves.Add(t); }
        }
        private const string OwnerKey = "owner";

        internal static float ViewRange = 70f;
        internal static float SeeEvery = 1f;
        internal static float StateSeconds = 45f;
        internal static float SitBase = 0.3f;
        internal static float StuffedSit = 0.25f;
        internal static float PeckShare = 0.2f;
        internal static float HandRange = 30f;

        /// <summary>
        /// Returns 0 when there is no valid net view or no stored owner; Foreign treats 0 as an
        /// ownerless grave.
        /// </summary>
        internal static long OwnerOf(TombStone t)
        {
            var z = t != null ? t.GetComponent<ZNetView>() : null;
            return z != null && z.IsValid() ? z.GetZDO().GetLong(OwnerKey, 0L) : 0L;
        }

        internal static void Tick()
        {
            // The first call runs because _next starts at 0; with SeeEvery 1, the next pass runs
            // at or after time 1.
            if (Time.time < _next) { return; }
            _next = Time.time + SeeEvery;
            // A dedicated server has no camera or local player to centre the scan on.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) { return; }
            var cam = Utils.GetMainCamera();
            var me = Player.m_localPlayer;
            if (cam == null && me == null) { return; }

            Vector3 center = cam != null ? cam.transform.position : me.transform.position;

            Seen.Clear();
            // Iterates backwards so that RemoveAt does not skip the element that follows.
            for (int i = Graves.Count - 1; i >= 0; i--)
            {
                var t = Graves[i];
                if (t == null) { Graves.RemoveAt(i); continue; }
                // Compares squared distances: 70 × 70 = 4900.
                if ((t.transform.position - center).sqrMagnitude > ViewRange * ViewRange) { continue; }

                var tz = t.GetComponent<ZNetView>();
                var container = t.GetComponent<Container>();
                if (tz == null || !tz.IsValid() || container == null || container.GetInventory() == null) { continue; }

                long owner = tz.GetZDO().GetLong(OwnerKey, 0L);
                // Counts only worn ravens. A Hugin then a Munin without ids get the fallback ids
                // "h0" and "m1".
                int idx = 0;
                foreach (var it in container.GetInventory().GetAllItems())
                {
                  bool munin;
                  if (RavenItem.IsRaven(it, out munin) && RavenSeat.WasWorn(it))
                  {
                    string tid = Backup.Id(it);
                    if (string.IsNullOrEmpty(tid)) { tid = (munin ? "m" : "h") + idx; }
                    string key = tz.GetZDO().m_uid + "/" + tid;
                    Seen.Add(key);

                    GraveBird b;
                    if (Birds.TryGetValue(key, out b) && b != null)
                    {
                        b.Item = it;
                    }
                    else
                    {
                        b = GraveBird.Make(t, it, munin, owner, tid, idx);
                        // If Make returns null, no key is stored, and the next Tick tries again.
                        if (b != null) { Birds[key] = b; }
                    }
                    idx++;
                  }
                }
            }

            Drop.Clear();
            foreach (var kv in Birds)
            {
                if (!Seen.Contains(kv.Key)) { Drop.Add(kv.Key); }
            }
            foreach (var key in Drop)
            {
                var b = Birds[key];
                Birds.Remove(key);
                if (b == null) { continue; }
                // A grave that has left view range loses its bird silently. A bird whose raven
                // vanished while the grave is in view, or whose Grave is null, goes through Gone.
                if (b.Grave != null && (b.Grave.transform.position - center).sqrMagnitude > ViewRange * ViewRange)
                {
                    UnityEngine.Object.Destroy(b.gameObject);
                }
                else
                {
                    Gone(b);
                }
            }
        }

        private static void Gone(GraveBird b)
        {
            // Checks run in order: an absent, dead or distant owner puffs the bird with a reason;
            // an occupied shoulder makes it leave; an already drawn model puffs it; otherwise it
            // is handed over.
            var owner = PerchView.PlayerOf(b.Owner);

            if (owner == null || owner.IsDead() ||
                Vector3.Distance(owner.transform.position, b.transform.position) >= HandRange)
            {
                Perches.Puff(b.gameObject, b.Munin, owner == null ? "out of its grave, its owner not here"
                             : owner.IsDead() ? "out of its grave, its owner dead"
                             : "out of its grave, its owner too far");
                return;
            }

            if (ShoulderTaken(owner, b))
            {
                b.LeaveUp();
                return;
            }

            // Reached only when the local owner's seat holds this same raven id, so a drawn model
            // means the raven already sits on the shoulder.
            if (Shoulder.ModelOf(owner, b.Munin) != null)
            {
                Perches.Puff(b.gameObject, b.Munin, "out of its grave, already drawn on the shoulder");
                return;
            }

            b.HandOver();
        }

        private static bool ShoulderTaken(Player owner, GraveBird b)
        {
            // For the local player the seated item decides: a different raven id means taken, and
            // the same id means not taken. With an empty seat, or for other players, the decision
            // falls back to whether a shoulder model exists.
            if (owner == Player.m_localPlayer)
            {
                var on = RavenSeat.On(owner, b.Munin);
                if (on != null) { return Backup.Id(on) != b.RavenId; }
            }
            return Shoulder.ModelOf(owner, b.Munin) != null;
        }

        /// <summary>
        /// Uses the first bird whose raven id and owner both match. Removing it from Birds first
        /// keeps the Drop pass in Tick from also sending it through Gone.
        /// </summary>
        internal static void HandOff(Player p, ItemDrop.ItemData item)
        {
            string id = Backup.Id(item);
            if (p == null || string.IsNullOrEmpty(id)) { return; }

            string seat = null;
            foreach (var kv in Birds)
            {
                var b = kv.Value;
                if (b != null && b.RavenId == id && b.Owner == p.GetPlayerID()) { seat = kv.Key; break; }
            }
            if (seat == null) { return; }

            var bird = Birds[seat];
            Birds.Remove(seat);

            if (Shoulder.ModelOf(p, bird.Munin) != null) { bird.LeaveUp(); return; }
            bird.HandOver();
        }

        /// <summary>
        /// Prefers a bird of the requested kind at this grave, then any bird there, else null.
        /// </summary>
        private static GraveBird BirdAt(TombStone t, bool munin)
        {
            GraveBird other = null;
            foreach (var b in Birds.Values)
            {
                if (b == null || b.Grave != t) { continue; }
                if (b.Munin == munin) { return b; }
                other = b;
            }
            return other;
        }

        /// <summary>
        /// Unlike Tick, this counts every raven item, worn or not; each entry is true for Munin.
        /// </summary>
        private static List<bool> RavensIn(TombStone t)
        {
            var ravens = new List<bool>(2);
            var container = t != null ? t.GetComponent<Container>() : null;
            if (container == null || container.GetInventory() == null) { return ravens; }
            bool munin;
            foreach (var it in container.GetInventory().GetAllItems())
            {
                if (RavenItem.IsRaven(it, out munin)) { ravens.Add(munin); }
            }
            return ravens;
        }

        /// <summary>
        /// False for a null player or an ownerless grave, so neither of those is ever guarded.
        /// </summary>
        private static bool Foreign(TombStone t, Player p)
        {
            long owner = OwnerOf(t);
            return p != null && owner != 0L && owner != p.GetPlayerID();
        }

        /// <summary>
        /// Lang.Pool is called again on each access.
        /// </summary>
        private static string[] HuginPeck => Lang.Pool(HuginPeckSrc);
        private static string[] MuninPeck => Lang.Pool(MuninPeckSrc);
        private static readonly string[] HuginPeckSrc = Lang.Keys(new[] {
            "Не твоє. І не твоя могила.", "Я пам'ятаю обличчя злодіїв.",
            "Поклади, де взяв, — і йди собі.", "Ще крок — і дзьобну в око.",
        });
        private static readonly string[] MuninPeckSrc = Lang.Keys(new[] {
            "Руки геть від могили, падлюко!", "Ще раз — і ляжеш поруч!",
            "Це не твій мотлох, щур!", "Нишпориш по мерцях? На!",
        });

        internal static void Touched(TombStone t, Player p)
        {
            if (t == null || p == null || p != Player.m_localPlayer) { return; }
            if (p.IsDead() || !Foreign(t, p)) { return; }

            var ravens = RavensIn(t);
            if (ravens.Count == 0) { return; }

            // Кількох разом інколи досить одного крику.
            if (Time.time - _peckAt < 0.8f) { return; }
            _peckAt = Time.time;

            // A single raven speaks for itself. With two or more ravens, even of the same kind,
            // Munin is picked 60% of the time.
            bool munin = ravens.Count == 1 ? ravens[0] : UnityEngine.Random.value < 0.6f;

            // Health is set directly rather than by a hit. With PeckShare 0.2 and max health 100,
            // the player loses 20.
            float dmg = p.GetMaxHealth() * PeckShare;
            p.SetHealth(p.GetHealth() - dmg);
            if (DamageText.instance != null) { DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), dmg, true); }

            var bird = BirdAt(t, munin);
            // When no bird is spawned for this grave, the caw comes from the tombstone itself.
            var src = bird != null ? bird.transform : t.transform;
            ScreamFx.CawAt(src,
                src.position + Vector3.up * 0.2f,
                munin ? 0.85f : 1.3f,
                0.6f,
                false);

            if (bird != null) { bird.Swoop(p); }

            var lines = munin ? MuninPeck : HuginPeck;
            // Random.Range with int arguments excludes the upper bound, so every index is valid.
            RavenMsg.Center(p, Plugin.RavenName(munin) + ": «" + lines[UnityEngine.Random.Range(0, lines.Length)] + "»", 1);
        }

        /// <summary>
        /// Stops at the first grave whose container owns this inventory. It returns null when that
        /// grave is the player's own or is ownerless.
        /// </summary>
        internal static TombStone ForeignGraveOf(Inventory inv)
        {
            if (inv == null) { return null; }
            foreach (var t in Graves)
            {
                if (t == null) { continue; }
                var c = t.GetComponent<Container>();
                if (c == null || c.GetInventory() != inv) { continue; }
                return Foreign(t, Player.m_localPlayer) ? t : null;
            }
            return null;
        }

        /// <summary>
        /// Also true for an ownerless grave or when there is no local player, because Foreign is
        /// then false.
        /// </summary>
        internal static bool OwnGrave(Inventory inv)
        {
            if (inv == null) { return false; }
            foreach (var t in Graves)
            {
                if (t == null) { continue; }
                var c = t.GetComponent<Container>();
                if (c == null || c.GetInventory() != inv) { continue; }
                return !Foreign(t, Player.m_localPlayer);
            }
            return false;
        }

        internal static void RavensOut(Inventory from)
        {
            var p = Player.m_localPlayer;
            if (p == null || !OwnGrave(from)) { return; }
            // Iterates a copy so FromGrave can change the inventory during the loop.
            foreach (var it in new List<ItemDrop.ItemData>(from.GetAllItems()))
            {
                RavenSeat.FromGrave(p, from, it, false);
            }
        }

        internal static void NoTaking(bool munin)
        {
            var p = Player.m_localPlayer;
            if (p != null) { RavenMsg.Center(p, Lang.F("{0} не дасться: з чужої могили ворона не взяти.", Plugin.RavenName(munin)), 1); }
        }

        /// <summary>
        /// May be null if no AddItem overload matches this signature; the loop below then uses only
        /// the plain AddItem pass.
        /// </summary>
        private static readonly MethodInfo AddAt = AccessTools.Method(typeof(Inventory), "AddItem",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });

        /// <summary>
        /// Returns true when this method leaves the take-all alone, and false when it has moved the
        /// items itself and kept the raven items in the grave.
        /// </summary>
        internal static bool TakeAllBut(Inventory to, Inventory from)
        {
            if (to == null || from == null) { return true; }
            if (ForeignGraveOf(from) == null)
            {
                // From the player's own or an unknown container, ravens are seated before the
                // normal take-all continues.
                if (Player.m_localPlayer != null && to == Player.m_localPlayer.GetInventory()) { RavensOut(from); }
                return true;
            }

            var others = new List<ItemDrop.ItemData>();
            var rest = new List<ItemDrop.ItemData>();
            bool any = false, munin = false;
            bool munin2;
            foreach (var it in from.GetAllItems())
            {
                // When there are several ravens, the message names the kind of the last one found.
                if (RavenItem.IsRaven(it, out munin2)) { any = true; munin = munin2; }
                else { others.Add(it); }
            }
            // A foreign grave without ravens is left to the normal take-all.
            if (!any) { return true; }

            foreach (var it in others)
            {
                bool moved = false;
                if (AddAt != null)
                {
                    // Tries the item's original grid slot first; any exception counts as not
                    // moved.
                    try { moved = (bool)AddAt.Invoke(to, new object[] { it, it.m_stack, it.m_gridPos.x, it.m_gridPos.y, false }); } catch { moved = false; }
                }
                if (moved) { from.RemoveItem(it); } else { rest.Add(it); }
            }
            foreach (var it in rest)
            {
                // Second pass puts leftovers in any free slot. Items that still do not fit stay in
                // the grave.
                if (to.AddItem(it)) { from.RemoveItem(it); }
            }
            InvRedraw.Changed(to);
            InvRedraw.Changed(from);
            NoTaking(munin);
            return false;
        }

        internal static bool HasBird(TombStone t)
        {
            foreach (var b in Birds.Values)
            {
                if (b != null && b.Grave == t) { return true; }
            }
            return false;
        }
    }
}
