/*
 * Harmony patches that apply a place's settings and current state to the pieces of its blueprint
 * copies, finding the place through the KOf stamp in each piece's ZDO. Marked fires get infinite
 * fuel and are added to LocState.Unlit when their layer is hidden or the place is ruined. Chest
 * names, crafting stations and beds go dead when the place locks them. Hidden pieces drop out of
 * comfort searches, and item stands report to LocState whenever their visual item is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class LocLightPatch
    {
        private static void Postfix(Fireplace __instance)
        {
            try
            {
                Lay(__instance);
            }
            catch (Exception e)
            {
                PatchGuard.Fail("LocLightPatch", e);
            }
        }

        private static void Lay(Fireplace __instance)
        {
            var wear = __instance.GetComponent<WearNTear>();
            var mine = __instance.GetComponent<ZNetView>();
            // Infinite fuel applies to any marked piece, even one whose ZDO names no known place.
            if (Blueprint.Marked(mine) || wear != null && BlueprintWearPatch.IsMarked(wear))
                __instance.m_infiniteFuel = true;

            Loc loc = mine != null && mine.IsValid()
                ? Locs.Get(mine.GetZDO().GetString(LocParts.KOf, ""))
                : null;
            if (loc == null)
                return;
            int step = LocState.StateOf(loc);
            // Recorded as unlit when its layer is not shown at the current step, or when the place
            // is ruined and this fire is not one that stays lit in ruin; Unlit is keyed by
            // instance id.
            if (!LocState.Shows(LocParts.LayerOf(loc.Id, mine), step, LocState.SubOf(loc))
                || LocState.Ruined(loc, step) && !LocState.LitInRuin(loc, mine, step, LocState.SubOf(loc)))
                LocState.Unlit.Add(__instance.GetInstanceID());
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverName")]
    [HarmonyPriority(Priority.Last)]
    internal static class LocChestNamePatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            if (LocChestLock.Shut(__instance))
                __result = "";
        }
    }


    [HarmonyPatch(typeof(CraftingStation), "Interact")]
    internal static class LocStationPatch
    {
        /// <summary>
        /// True only for a station in a copy whose known place has LockStations set.
        /// </summary>
        internal static bool Dead(CraftingStation s)
        {
            ZNetView nv = s != null ? s.GetComponentInParent<ZNetView>() : null;
            if (!Blueprint.Copy(nv))
                return false;
            Loc loc = Locs.Get(nv.GetZDO().GetString(LocParts.KOf, ""));
            return loc != null && loc.LockStations;
        }

        /// <summary>
        /// On an exception the game's Interact runs; for a dead station the original is skipped and
        /// reports false.
        /// </summary>
        private static bool Prefix(CraftingStation __instance, ref bool __result)
        {
            try
            {
                if (!Dead(__instance))
                    return true;
            }
            catch (Exception e)
            {
                PatchGuard.Fail("LocStationPatch", e);
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
    internal static class LocStationHoverPatch
    {
        private static void Postfix(CraftingStation __instance, ref string __result)
        {
            try
            {
                if (LocStationPatch.Dead(__instance))
                    __result = "";
            }
            catch (Exception e)
            {
                PatchGuard.Fail("LocStationHoverPatch", e);
            }
        }
    }


    [HarmonyPatch(typeof(Bed), "Interact")]
    internal static class LocBedPatch
    {
        private static bool Prefix(Bed __instance, Humanoid human, ref bool __result)
        {
            ZNetView nv = __instance.GetComponentInParent<ZNetView>();
            if (!Blueprint.Copy(nv))
                return true;
            Loc loc = Locs.Get(nv.GetZDO().GetString(LocParts.KOf, ""));
            if (loc == null || !loc.LockBeds)
                return true;

            // Only the local player gets the message, but the bed refuses every humanoid.
            if (human == Player.m_localPlayer)
                human.Message(MessageHud.MessageType.Center, Lang.T("Це ліжко не для тебе: тут спав хтось інший."));
            __result = false;
            return false;
        }
    }

    // Pieces the place's current state hides give no comfort.
    [HarmonyPatch(typeof(Piece), "GetAllComfortPiecesInRadius")]
    internal static class LocComfortPatch
    {
        private static void Postfix(List<Piece> pieces)
        {
            try
            {
                // AnyHidden is checked first so the list is scanned only while something is
                // hidden.
                if (LocState.AnyHidden && pieces != null)
                    pieces.RemoveAll(LocState.IsHidden);
            }
            catch (Exception e)
            {
                PatchGuard.Fail("LocComfortPatch", e);
            }
        }
    }

    [HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
    internal static class LocStandItemPatch
    {
        private static void Postfix(ItemStand __instance)
        {
            // Runs after every visual item change and passes the stand's network view to
            // LocState.StandMade.
            LocState.StandMade(__instance.GetComponent<ZNetView>());
        }
    }
}
