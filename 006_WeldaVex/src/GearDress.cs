/*
 * Lets the local player put raven gear items on a raven instead of equipping them. Using such an
 * item calls Start, which checks the outfit, remembers which raven was chosen (Shift picks munin)
 * and either queues the game's own timed equip action or finishes at once. When the queued action
 * ends, the game calls EquipItem, whose patch routes the item to Done; Done applies the outfit and
 * broadcasts an RPC whose handler, Settle, plays a pose, a shake, feathers and a caw. Pending
 * links the two calls, and Register must run first so the RPC handlers exist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class GearDress
    {
        static readonly MethodInfo QueueOn = AccessTools.Method(typeof(Player), "QueueEquipAction");
        /// <summary>
        /// Maps an item awaiting its equip action to the munin flag chosen in Start; Done consumes
        /// entries.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData, bool> Pending =
            new Dictionary<ItemDrop.ItemData, bool>();
        const string RpcH = "RavenWatch_GearDressedH";
        const string RpcM = "RavenWatch_GearDressedM";
        internal static float PoseSeconds = 1.2f;

        internal static void Register()
        {
            RavenFx.Register(RpcH, delegate(Player p) { Settle(p, false); });
            RavenFx.Register(RpcM, delegate(Player p) { Settle(p, true); });
        }

        internal static bool IsThing(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null &&
                   RavenGear.KeyOfPrefab(item.m_dropPrefab.name) != null;
        }

        static Outfits.Entry EntryOf(ItemDrop.ItemData thing)
        {
            if (!IsThing(thing)) return null;
            return Outfits.Find(RavenGear.KeyOfPrefab(thing.m_dropPrefab.name));
        }

        internal static string Start(Player p, bool munin, ItemDrop.ItemData thing)
        {
            if (p == null || thing == null) return null;
            string why = Outfits.CanPutOn(p, munin, EntryOf(thing));
            if (why != null) return why;
            var dead = new List<ItemDrop.ItemData>();
            // Entries whose items have left the inventory are pruned here, since otherwise only
            // Done removes them.
            foreach (ItemDrop.ItemData k in Pending.Keys)
                if (!p.GetInventory().ContainsItem(k)) dead.Add(k);
            foreach (ItemDrop.ItemData k in dead) Pending.Remove(k);
            Pending[thing] = munin;
            // The timed route needs a positive equip time, the reflected method and no attack in
            // progress; otherwise, or if invoking throws, the item is applied immediately.
            if (RavenSeat.EquipSeconds > 0f && QueueOn != null && !p.InAttack())
            {
                thing.m_shared.m_equipDuration = RavenSeat.EquipSeconds;
                try { QueueOn.Invoke(p, new object[] { thing }); return null; }
                catch (Exception e)
                {
                    if (Plugin.Instance != null) Plugin.Instance.Log("Gear equip move: " + e.Message);
                }
            }
            Done(p, thing);
            return null;
        }

        internal static bool Done(Player p, ItemDrop.ItemData thing)
        {
            bool munin;
            // Returns false only when the item was not started through Start; an outfit error
            // still counts as handled.
            if (thing == null || !Pending.TryGetValue(thing, out munin)) return false;
            Pending.Remove(thing);
            string err = Outfits.PutOn(p, munin, EntryOf(thing), thing);
            if (err != null)
            {
                RavenMsg.Center(p, err, 1);
                return true;
            }
            // Only a successful put-on plays the dress effect and calls RavenBook.Again.
            RavenFx.Broadcast(munin ? RpcM : RpcH, p,
                delegate(Player x) { Settle(x, munin); });
            RavenBook.Again();
            return true;
        }

        private static void Settle(Player p, bool munin)
        {
            ShoulderLife sh = Shoulder.LifeOf(p, munin);
            if (sh == null) return;
            ShoulderLife.Moment(p, munin, "dress", PoseSeconds);
            sh.ShakeNow();
            Vector3 feet = sh.transform.position + Vector3.up * 0.1f;
            Feathers.Shed(feet, munin, 6);
            ScreamFx.CawAt(sh.transform, feet, munin ? 0.9f : 1.35f, 0.45f, true, Voice.CodeOn(p, munin));
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    static class GearDressUsePatch
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1)
        {
            try
            {
                // Ordinary items fall through to the game; gear items are always swallowed, and
                // for anyone but the local player nothing else happens.
                if (!GearDress.IsThing(__1)) return true;
                Player p = __instance as Player;
                if (p == null || p != Player.m_localPlayer) return false;
                bool munin = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                string why = GearDress.Start(p, munin, __1);
                if (why != null) RavenMsg.Center(p, why, 1);
                return false;
            }
            catch (Exception e) { PatchGuard.Fail("GearDressUsePatch", e); return true; }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    static class GearDressEquipPatch
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (!GearDress.IsThing(item)) return true;
                Player p = __instance as Player;
                // Reports the equip as not done and skips the original, so a gear item does not go
                // into a real equipment slot.
                __result = false;
                if (p != null && p == Player.m_localPlayer)
                    GearDress.Done(p, item);
                return false;
            }
            catch (Exception e) { PatchGuard.Fail("GearDressEquipPatch", e); return true; }
        }
    }
}
