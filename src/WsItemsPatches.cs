/*
 * Harmony patches run WsItems routines from game methods: items are registered into ObjectDB after
 * CopyOtherDB, network registration runs before ZNetScene.Awake and dressing runs after it, icons
 * are fixed before each GetIcon, and Spawned runs when the local player spawns. Two patches show
 * sold items, one by adding a note to requirement tooltips and one by briefly counting sold names
 * as known materials. The WsItems hooks catch exceptions, and all but the icon hook log them
 * through Plugin.Instance when it exists.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class WsItemsMenuDbPatch
    {
        /// <summary>
        /// Priority 200 is below Harmony's default of 400, so this postfix runs after postfixes
        /// left at default priority.
        /// </summary>
        [HarmonyPriority(200)]
        private static void Postfix(ObjectDB __instance) { try { WsItems.RegisterItems(__instance); } catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Workshop items: " + e); } }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class WsItemsNetPatch
    {
        /// <summary>
        /// RegisterNet runs before the Awake body executes; DressAll runs only after Awake has
        /// finished.
        /// </summary>
        private static void Prefix(ZNetScene __instance) { try { WsItems.RegisterNet(__instance); } catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Workshop items: " + e); } }
        private static void Postfix() { try { WsItems.DressAll(); } catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Workshop items: " + e); } }
    }

    // A sold item's note is added to its requirement tooltip.
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class WsSoldReqPatch
    {
        private static void Postfix(Transform elementRoot, Piece.Requirement req)
        {
            if (elementRoot == null || req == null || req.m_resItem == null) return;
            // The note is looked up by the item's shared name, and a null result means no note.
            var tip = elementRoot.GetComponent<UITooltip>(); var note = WsItems.SoldNote(req.m_resItem.m_itemData.m_shared.m_name);
            // The Contains check keeps repeated setup of the same element from appending the note
            // twice.
            if (tip == null || note == null || string.IsNullOrEmpty(tip.m_text) || tip.m_text.Contains(note)) return;
            tip.m_text += "\n<color=#FFD54F>" + note + "</color>";
        }
    }

    // Sold names count as known materials while the recipe list is updated, then are removed again.
    [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    internal static class WsSoldKnownPatch
    {
        /// <summary>
        /// m_knownMaterial is private and read by reflection; if the lookup yields null, both hooks
        /// do nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Known = AccessTools.Field(typeof(Player), "m_knownMaterial");
        /// <summary>
        /// The shared buffer is cleared before each fill and reused, not reallocated.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> Sold = new System.Collections.Generic.List<string>();

        private static void Prefix(Player __instance, out System.Collections.Generic.List<string> __state)
        {
            __state = null;
            if (!(Known?.GetValue(__instance) is System.Collections.Generic.HashSet<string> known)) return;
            Sold.Clear(); WsItems.SoldNames(Sold);
            // Only names that Add newly inserts are recorded, so materials the player already knew
            // are never removed afterwards; the list is created only if one name is new.
            foreach (var name in Sold) if (known.Add(name)) (__state ?? (__state = new System.Collections.Generic.List<string>())).Add(name);
        }

        /// <summary>
        /// A finalizer runs even when UpdateKnownRecipesList throws, so the temporary names are
        /// still removed.
        /// </summary>
        private static void Finalizer(Player __instance, System.Collections.Generic.List<string> __state)
        {
            if (__state == null) return;
            if (Known?.GetValue(__instance) is System.Collections.Generic.HashSet<string> known) foreach (var name in __state) known.Remove(name);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon")]
    internal static class WsItemsIconPatch
    {
        /// <summary>
        /// Any exception from FixIcon is swallowed without logging, so GetIcon still proceeds.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData __instance) { try { WsItems.FixIcon(__instance); } catch {} }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class WsItemsSpawnPatch
    {
        /// <summary>
        /// Spawned is called only for the local player, not for other players that spawn.
        /// </summary>
        private static void Postfix(Player __instance) { if (__instance != Player.m_localPlayer) return; try { WsItems.Spawned(); } catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Workshop items: " + e); } }
    }
}
