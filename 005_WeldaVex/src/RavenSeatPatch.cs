/*
 * Routes equipping, toggling and unequipping of raven items to RavenSeat, while other items pass
 * to the game's own methods; it also hooks inventory loading, saving, death, grave opening and
 * spawning. For raven items each prefix returns false, so the original method is skipped and
 * RavenSeat's answer becomes the result. RavenSeat.Restoring is raised only around
 * EquipInventoryItems, so equips made during loading take Sit's restoring path. On death, Died
 * runs before the tombstone is made and GraveMade runs afterwards, even if that threw.
 */
using HarmonyLib;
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
            // Reports success so callers treat the toggle as done, though only RavenSeat acted.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class RavenSeatEquipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            bool _;
            if (!RavenItem.IsRaven(item, out _)) return true;
            Player player = __instance as Player;
            // A non-player humanoid gets false, and the original equip is still skipped.
            if (player == null) { __result = false; return false; }
            // While loading, the raven is seated for any player, not only the local one.
            if (RavenSeat.Restoring) { __result = RavenSeat.Sit(player, item, true); return false; }
            // For a remote player nothing changes, and the result mirrors the current equipped
            // flag.
            if (player != Player.m_localPlayer) { __result = item.m_equipped; return false; }
            __result = RavenSeat.Sit(player, item, false);
            return false;
        }
    }

    // Taking it off is refused while it is seated, unless one of the
    // allowed callers asks for it.
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class RavenSeatUnequipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            bool _;
            if (!RavenItem.IsRaven(item, out _)) return true;
            Player player = __instance as Player;
            // Refusal needs every condition: local player, no crumbling, item seated, and no
            // allowed caller found.
            if (player != null && player == Player.m_localPlayer && !RavenSeat.Crumbling
                && RavenSeat.IsSeated(item) && !RavenJournal.CalledThrough(Allowed))
            {
                RavenJournal.Note(player, item, "REFUSED: something tried to take it off");
                return false;
            }
            // Here player can be null, since the as-cast fails for non-players.
            RavenSeat.TakeOff(player, item, true);
            return false;
        }

        private static readonly string[] Allowed =
        {
            "InventoryGui", "InventoryGrid", "UpdateEquipQueue", "UpdateActionQueue",
            "QueueUnequipAction", "ToggleEquipped", "UseItem", "UnequipAllItems",
            "DropItem", "OnDeath", "CreateTombStone", "TalmeVik"
        };
    }

    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    internal static class RavenSeatLoadPatch
    {
        /// <summary>
        /// Raised before the stored items are equipped, so the equip patch sees it.
        /// </summary>
        private static void Prefix() { RavenSeat.Restoring = true; }
        private static void Postfix(Player __instance)
        {
            RavenSeat.Restoring = false;
            RavenSeat.Loaded(__instance);
        }
        private static System.Exception Finalizer(System.Exception __exception)
        {
            // Clears the flag also when something inside threw.
            RavenSeat.Restoring = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    internal static class RavenSeatSavePatch
    {
        private static void Prefix(Player __instance)
        {
            // Only the message is logged, and the error is swallowed so the save itself still goes
            // ahead.
            try { RavenSeat.Saving(__instance); }
            catch (System.Exception error)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Saving: " + error.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class RavenSeatDeathPatch
    {
        /// <summary>
        /// First priority puts this prefix ahead of other prefixes on tombstone creation.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance)
        {
            try { RavenSeat.Died(__instance); }
            catch (System.Exception error)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Death: " + error);
            }
        }

        [HarmonyPriority(Priority.Last)]
        private static System.Exception Finalizer(System.Exception __exception)
        {
            // Also runs when tombstone creation threw; the exception is returned unchanged, not
            // hidden.
            RavenSeat.GraveMade();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(TombStone), "Interact")]
    internal static class RavenGraveOpenPatch
    {
        private static void Prefix(TombStone __instance, Humanoid character)
        {
            // Failures are dropped so the grave still opens; character may not be a player, giving
            // null.
            try { RavenSeat.GraveOpening(__instance, character as Player); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class RavenSpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            // Warm-up is done only for the local player's own spawn.
            if (__instance != Player.m_localPlayer) return;
            RavenFx.Warm();
            Feathers.PrepareVanish();
            // Named clips, prepared now so their first use does not wait on loading.
            SoundBack.PrepareNamed("sfx_seeker_overlay");
            SoundBack.PrepareNamed("sfx_goblinbrute_taunt");
            SoundBack.PrepareNamed("sfx_crow_idle");
        }
    }
}
