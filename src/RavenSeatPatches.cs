using System;
using BepInEx;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(Player), "ToggleEquipped")]
    internal static class RavenSeatTogglePatch
    {
        private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            bool _;
            if (!RavenItem.IsRaven(item, out _)) return true;
            RavenSeat.Toggle(__instance, item);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class RavenSeatEquipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
            bool _;
            if (!RavenItem.IsRaven(item, out _)) return true;
            var player = __instance as Player;
            // Only players wear the bird.
            if (player == null) { __result = false; return false; }
            if (RavenSeat.Restoring)
            {
                // While inventory is being restored after loading, the sit runs with its restoring
                // flag set and bypasses the local-player path.
                __result = RavenSeat.Sit(player, item, true);
                return false;
            }
            // A remote player's raven answers for itself.
            if (player != Player.m_localPlayer)
            {
                // Reports the current equipped state unchanged, so this client never alters
                // another player's bird.
                __result = item.m_equipped;
                return false;
            }
            __result = RavenSeat.Sit(player, item, false);
            return false;
            }
            catch (System.Exception e) { PatchGuard.Fail("RavenSeatEquipPatch", e); return true; }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class RavenSeatUnequipPatch
    {
        /// <summary>
        /// Callers listed here may take the bird off; a removal reached through anything else is
        /// refused and noted in the journal.
        /// </summary>
        private static readonly string[] Allowed = { "InventoryGui", "InventoryGrid",
            "UpdateEquipQueue", "UpdateActionQueue", "QueueUnequipAction",
            "ToggleEquipped", "UseItem", "UnequipAllItems", "DropItem", "OnDeath",
            "CreateTombStone",
            "TalmeVik",
        };

        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
            bool _;
            if (!RavenItem.IsRaven(item, out _)) return true;
            var player = __instance as Player;
            // Refuses removal only for the local player's seated bird when no allowed caller is on
            // the stack and no crumble is under way; remote players and every other case fall
            // through to TakeOff.
            bool takingOff = player != null && player == Player.m_localPlayer
                && !RavenSeat.Crumbling
                && RavenSeat.IsSeated(item)
                && !RavenJournal.CalledThrough(Allowed);
            if (takingOff)
            {
                RavenJournal.Note(player, item, "REFUSED: something tried to take it off");
                return false;
            }
            // Runs the mod's own take-off and skips the game's unequip either way, so the game
            // never removes the bird itself.
            RavenSeat.TakeOff(player, item, true);
            return false;
            }
            catch (System.Exception e) { PatchGuard.Fail("RavenSeatUnequipPatch", e); return true; }
        }
    }

    // Older copy; 003_WeldaVex/src/Patch.2.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class RavenSeatRemarkPatch
    {
        /// <summary>
        /// Runs after the named UI patch and last among postfixes, so the worn mark is reapplied
        /// after other changes to the selection.
        /// </summary>
        [HarmonyAfter("talmeVik.valheim.ui")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try { RavenSeat.Remark(Player.m_localPlayer); }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Raven worn mark: " + e.Message); }
        }
    }
#endif

    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    internal static class RavenSeatLoadPatch
    {
        /// <summary>
        /// Restoring stays set for the whole inventory restore so equip calls made during it take
        /// the restoring path in the equip patch.
        /// </summary>
        private static void Prefix() { RavenSeat.Restoring = true; }
        private static void Postfix(Player __instance)
        {
            RavenSeat.Restoring = false;
            RavenSeat.Loaded(__instance);
        }
        /// <summary>
        /// Clears Restoring even when the restore throws; without it every later equip of the bird
        /// would be treated as a restore.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            RavenSeat.Restoring = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    internal static class RavenSeatSavePatch
    {
        private static void Prefix(Player __instance)
        {
            try { RavenFetch.BeforeSave(__instance); }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Saving (fetch): " + e.Message); }
            try { RavenSeat.Saving(__instance); }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Saving: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class RavenSeatDeathPatch
    {
        /// <summary>
        /// The high priority makes Died run before other prefixes on the grave call.
        /// </summary>
        [HarmonyPriority(800)]
        private static void Prefix(Player __instance)
        {
            try { RavenSeat.Died(__instance); }
            catch (System.Exception e)
            { if (Plugin.Instance != null) Plugin.Instance.Log("Death: " + e); }
        }

        /// <summary>
        /// At the lowest priority this finalizer runs after other handlers, and GraveMade runs even
        /// if making the grave threw.
        /// </summary>
        [HarmonyPriority(0)]
        private static System.Exception Finalizer(System.Exception __exception)
        {
            RavenSeat.GraveMade();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(TombStone), "Interact")]
    internal static class RavenGraveOpenPatch
    {
        // Both handlers are wrapped: a throw here must never cost the player the
        // grave's contents.
        private static void Prefix(TombStone __instance, Humanoid character, bool hold)
        {
            try
            {
                if (!hold) GraveRavens.Touched(__instance, character as Player);
            }
            catch {}
            try { RavenSeat.GraveOpening(__instance, character as Player); }
            catch {}
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class RavenSpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            // Effects and sounds are warmed only for the local player, not for every player who
            // spawns.
            if (__instance != Player.m_localPlayer) return;
            RavenFx.Warm();
            Feathers.PrepareVanish();
            SoundBack.PrepareNamed("sfx_seeker_overlay");
            SoundBack.PrepareNamed("sfx_goblinbrute_taunt");
            SoundBack.PrepareNamed("sfx_crow_idle");
        }
    }
}
