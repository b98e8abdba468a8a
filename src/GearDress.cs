/*
 * Turns the use of a raven gear item into a timed equip for one raven. The UseItem prefix catches
 * gear items, reads Shift to choose the raven and calls Start. Start checks Outfits, remembers the
 * item and raven in Pending and, when it can, queues the player's own equip action through
 * reflection. When that action completes, the EquipItem prefix hands the item to Done, which puts
 * it on through Outfits and broadcasts an RPC so each receiving client plays Settle's shake,
 * feathers and caw. If queuing is skipped or throws, Start calls Done at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>Raven gear used from the inventory goes through the
    /// player's equip queue, taking RavenSeat.EquipSeconds. It is then
    /// put on Hugin, or on Munin with Shift held, and everyone nearby
    /// sees the raven shake, shed feathers and caw.</summary>
    internal static class GearDress
    {
        private const string RpcH = "RavenWatch_GearDressedH";
        private const string RpcM = "RavenWatch_GearDressedM";
        /// <summary>
        /// Looked up by name once; if Player has no such method it is null, and Start skips the
        /// queue.
        /// </summary>
        private static readonly MethodInfo QueueOn =
            AccessTools.Method(typeof(Player), "QueueEquipAction");
        /// <summary>
        /// Maps an item to the raven it goes to (true for Munin). Only items passed through Start
        /// appear here.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, bool> Pending =
            new Dictionary<ItemDrop.ItemData, bool>();

        internal static float PoseSeconds = 1.2f;

        internal static void Register()
        {
            // There is one RPC per raven, so receivers know which raven to animate.
            RavenFx.Register(RpcH, delegate(Player p) { Settle(p, false); });
            RavenFx.Register(RpcM, delegate(Player p) { Settle(p, true); });
        }

        internal static bool IsThing(ItemDrop.ItemData item)
        {
            // Gear is recognized only by its drop prefab name having a key in RavenGear.
            return item != null && item.m_dropPrefab != null
                && RavenGear.KeyOfPrefab(item.m_dropPrefab.name) != null;
        }

        private static Outfits.Entry EntryOf(ItemDrop.ItemData thing)
        {
            return IsThing(thing)
                ? Outfits.Find(
                    RavenGear.KeyOfPrefab(thing.m_dropPrefab.name))
                : null;
        }

        internal static string Start(Player p, bool munin,
            ItemDrop.ItemData thing)
        {
            if (p == null || thing == null) return null;
            string refused = Outfits.CanPutOn(p, munin, EntryOf(thing));
            if (refused != null) return refused;
            // Entries whose items have left the inventory are dropped first, so stale items don't
            // build up in Pending.
            List<ItemDrop.ItemData> dead = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData k in Pending.Keys)
                if (!p.GetInventory().ContainsItem(k)) dead.Add(k);
            foreach (ItemDrop.ItemData k in dead) Pending.Remove(k);
            // Using the same item again overwrites which raven it goes to.
            Pending[thing] = munin;
            // With no equip time, no queue method or an attack under way, the gear goes on at
            // once.
            if (RavenSeat.EquipSeconds <= 0f || QueueOn == null
                || p.InAttack())
            {
                Done(p, thing);
                return null;
            }
            // This sets the item's shared equip duration, so the queued action takes
            // RavenSeat.EquipSeconds.
            thing.m_shared.m_equipDuration = RavenSeat.EquipSeconds;
            try
            {
                QueueOn.Invoke(p, new object[] { thing });
                return null;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Gear equip move: " + e.Message);
                // If the invoke fails, the gear is still put on immediately.
                Done(p, thing);
                return null;
            }
        }

        internal static bool Done(Player p, ItemDrop.ItemData thing)
        {
            bool munin;
            // An item that never passed through Start returns false and nothing is put on.
            if (thing == null || !Pending.TryGetValue(thing, out munin))
                return false;
            Pending.Remove(thing);
            string refused = Outfits.PutOn(p, munin, EntryOf(thing), thing);
            if (refused != null)
            {
                RavenMsg.Center(p, refused);
                // A refusal still returns true, because the pending entry was consumed.
                return true;
            }
            // Only a dress that succeeds is announced and followed by RavenBook.Again.
            RavenFx.Broadcast(munin ? RpcM : RpcH, p,
                delegate(Player x) { Settle(x, munin); });
            RavenBook.Again();
            return true;
        }

        private static void Settle(Player p, bool munin)
        {
            ShoulderLife life = Shoulder.LifeOf(p, munin);
            // Nothing plays when Shoulder has no life for that raven.
            if (life == null) return;
            ShoulderLife.Moment(p, munin, "dress", PoseSeconds);
            life.ShakeNow();
            Vector3 head = life.transform.position + Vector3.up * 0.1f;
            Feathers.Shed(head, munin, 6);
            ScreamFx.CawAt(life.transform, head,
                munin ? 0.9f : 1.35f, 0.45f, true,
                Voice.CodeOn(p, munin));
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class GearDressUsePatch
    {
        private static bool Prefix(Humanoid __instance,
            ItemDrop.ItemData __1)
        {
            try
            {
                // Non-gear items go on to the game's own UseItem.
                if (!GearDress.IsThing(__1)) return true;
                Player p = __instance as Player;
                // Gear used by anyone other than the local player is swallowed without effect.
                if (p == null || p != Player.m_localPlayer) return false;
                bool munin = Input.GetKey(KeyCode.LeftShift)
                    || Input.GetKey(KeyCode.RightShift);
                string msg = GearDress.Start(p, munin, __1);
                if (msg != null) RavenMsg.Center(p, msg);
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Fail("GearDressUsePatch", e);
                // On an error, the game's own UseItem runs.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class GearDressEquipPatch
    {
        private static bool Prefix(Humanoid __instance,
            ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (!GearDress.IsThing(item)) return true;
                Player p = __instance as Player;
                // Reports that the gear was not equipped, and the game's EquipItem is skipped for
                // gear on any humanoid.
                __result = false;
                // Done ignores items that Start did not queue.
                if (p != null && p == Player.m_localPlayer)
                    GearDress.Done(p, item);
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Fail("GearDressEquipPatch", e);
                return true;
            }
        }
    }
}
