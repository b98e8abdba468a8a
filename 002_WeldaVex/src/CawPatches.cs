using HarmonyLib;

namespace WeldaVex
{
    // A raven is not equipped through the ordinary toggle; it is seated on, or
    // taken off, your person instead.
    [HarmonyPatch(typeof(Player), "ToggleEquipped")]
    static class RavenSeatTogglePatch
    {
        static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            bool tall;
            if (!RavenItem.IsRaven(item, out tall)) return true;
            RavenSeat.Toggle(__instance, item);
            __result = true;
            // The raven is seated or taken off instead of toggled, and the toggle always reports
            // success.
            return false;
        }
    }

    // Equipping a raven one layer lower seats it too; other players' ravens
    // only report what they already are.
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    static class RavenSeatEquipPatch
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                bool tall;
                if (!RavenItem.IsRaven(item, out tall)) return true;
                Player player = __instance as Player;
                // A non-player humanoid can't seat a raven, so the equip reports failure and the
                // original never runs.
                if (player == null) { __result = false; return false; }
                // While the inventory is being restored on load, the raven is seated regardless of
                // whose player it is, before the local-player check below can report only its
                // current state.
                if (RavenSeat.Restoring) { __result = RavenSeat.Sit(player, item, true); return false; }
                if (player != Player.m_localPlayer) { __result = item.m_equipped; return false; }
                __result = RavenSeat.Sit(player, item, false);
                return false;
            }
            catch (System.Exception e) { PatchGuard.Fail("RavenSeatEquipPatch", e); return true; }
        }
    }

    // Taking one off. A seated raven of the local player is only taken off
    // when the call comes through one of the allowed callers.
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    static class RavenSeatUnequipPatch
    {
        // Who may take the raven off.
        static readonly string[] Allowed = new[] {
            "InventoryGui", "InventoryGrid", "UpdateEquipQueue",
            "UpdateActionQueue", "QueueUnequipAction", "ToggleEquipped",
            "UseItem", "UnequipAllItems", "DropItem", "OnDeath",
            "CreateTombStone",
            "TalmeVik",
        };

        /// <summary>
        /// Skipping the original is the only way the raven comes off: a refused call just returns,
        /// and an allowed one goes to RavenSeat.TakeOff instead of the game's own unequip.
        /// </summary>
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                bool tall; if (!RavenItem.IsRaven(item, out tall)) return true;
                Player player = __instance as Player;
                if (player != null
                    && player == Player.m_localPlayer
                    && !RavenSeat.Crumbling
                    && RavenSeat.IsSeated(item)
                    && !RavenJournal.CalledThrough(Allowed))
                {
                    RavenJournal.Note(player, item, "REFUSED: something tried to take it off");
                    return false;
                }
                RavenSeat.TakeOff(player, item, true);
                return false;
            }
            catch (System.Exception e)
            {
                PatchGuard.Fail("RavenSeatUnequipPatch", e);
                // On an error, the game's own unequip runs, so the item can still be removed.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    static class RavenSeatLoadPatch
    {
        /// <summary>
        /// RavenSeat.Restoring stays set for the whole of EquipInventoryItems, so every raven
        /// equipped during the load is seated as restored.
        /// </summary>
        static void Prefix() { RavenSeat.Restoring = true; }
        /// <summary>
        /// Loaded runs only after a load that completed; a failed one is handled by the finalizer
        /// alone.
        /// </summary>
        static void Postfix(Player __instance) { RavenSeat.Restoring = false; RavenSeat.Loaded(__instance); }
        // The state is a global while the enumeration runs and must not survive a
        // load that died.
        static System.Exception Finalizer(System.Exception __exception)
        {
            RavenSeat.Restoring = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    static class RavenSeatSavePatch
    {
        static void Prefix(Player __instance)
        {
            // Both, each its own try: the fetch has to happen whether or not
            // the seat had anything to say, and nothing one of them reports
            // may decide whether the other runs.
            try { RavenFetch.BeforeSave(__instance); }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Saving (fetch): " + e.Message); }
            try { RavenSeat.Saving(__instance); }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Saving: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    static class RavenSeatDeathPatch
    {
        /// <summary>
        /// A high priority lets the seat hear of the death before lower-priority prefixes act on
        /// the inventory.
        /// </summary>
        [HarmonyPriority(800)]
        static void Prefix(Player __instance)
        {
            try { RavenSeat.Died(__instance); }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Death: " + e); }
        }

        // Every exit from CreateTombStone, at low priority.
        [HarmonyPriority(0)]
        static System.Exception Finalizer(System.Exception __exception)
        {
            RavenSeat.GraveMade();
            return __exception;
        }
    }

    // Opening a grave: the ravens in it are noted before the seat is told.
    [HarmonyPatch(typeof(TombStone), "Interact")]
    static class RavenGraveOpenPatch
    {
        static void Prefix(TombStone __instance, Humanoid character, bool hold)
        {
            // A held interaction is not treated as touching the grave. Each call has its own try,
            // so a failure noting the ravens still lets the seat hear about the opening.
            try { if (!hold) GraveRavens.Touched(__instance, character as Player); } catch { }
            try { RavenSeat.GraveOpening(__instance, character as Player); } catch { }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class RavenSpawnPatch
    {
        static void Postfix(Player __instance)
        {
            // Gated to the local player: other players' ravens are silent.
            if (__instance != Player.m_localPlayer) return;
            // Effects and sounds are loaded ahead so their first use on this player has nothing
            // left to load.
            RavenFx.Warm();
            Feathers.PrepareVanish();
            SoundBack.PrepareNamed("sfx_seeker_overlay");
            SoundBack.PrepareNamed("sfx_goblinbrute_taunt");
            SoundBack.PrepareNamed("sfx_crow_idle");
        }
    }
}
