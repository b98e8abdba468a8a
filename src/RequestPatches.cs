/*
 * Harmony patches that hook game methods and forward events to Requests. TerrainOp.Awake reports
 * each dig position; ZNetScene.Awake triggers registration; Container.CheckAccess is overridden
 * for the RavenWatch_Cache prefab; Container.Interact logs state when that cache is opened;
 * Minimap.UpdatePins re-tints the map. Every body sits in try/catch, so a failure is logged or
 * dropped and does not propagate into the patched game method.
 */
using System;
using HarmonyLib;
using UnityEngine;


namespace WeldaVex
{
    [HarmonyPatch(typeof(TerrainOp), "Awake")]
    internal static class RequestDigPatch
    {
        private static void Postfix(TerrainOp __instance)
        {
            try
            {
                // Dig positions are not reported while terrain operations are globally
                // force-disabled.
                if (__instance != null && !TerrainOp.m_forceDisableTerrainOps)
                    Requests.OnDig(__instance.transform.position);
            }
            catch (Exception e) { PatchGuard.Fail("RequestDigPatch", e); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class RequestChestPatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            try { Requests.Register(__instance); }
            catch (Exception e) { Requests.Log("chest: " + e); }
        }
    }

    [HarmonyPatch(typeof(Container), "CheckAccess")]
    internal static class RequestChestAccessPatch
    {
        private static void Postfix(Container __instance, long playerID, ref bool __result)
        {
            try
            {
                if (__instance == null) return;
                if (global::Utils.GetPrefabName(__instance.gameObject) != "RavenWatch_Cache") return;
                Piece p = __instance.GetComponent<Piece>();
                long creator = p != null ? p.GetCreator() : 0L;
                // Replaces the game's own answer. With creator 0 (no Piece, or no creator
                // recorded), anyone may open; with creator 42, only playerID 42 gets true.
                __result = creator == 0 || creator == playerID;
            }
            catch (Exception e) { PatchGuard.Fail("RequestChestAccessPatch", e); }
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class RequestChestOpenLog
    {
        private static void Prefix(Container __instance, bool hold)
        {
            try
            {
                // Only non-hold interactions are logged.
                if (hold || __instance == null) return;
                if (global::Utils.GetPrefabName(__instance.gameObject) != "RavenWatch_Cache") return;
                Piece p = __instance.GetComponent<Piece>();
                ZNetView rv = __instance.GetComponent<ZNetView>();
                long me = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
                long creator = p != null ? p.GetCreator() : 0L;
                // The item count is logged as -1 when the container has no inventory.
                Requests.Log("cache chest opened: creator " + creator + ", you " + me
                    + ", net " + (rv != null && rv.IsValid())
                    + ", owner " + (rv != null && rv.IsValid() && rv.IsOwner())
                    + ", items " + (__instance.GetInventory() != null ? __instance.GetInventory().NrOfItems() : -1));
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    internal static class RequestMapTintPatch
    {
        private static void Postfix()
        {
            // Runs on every pin update, but Tint is called only when Requests.Ours has entries.
            try { if (Requests.Ours.Count > 0) Requests.Tint(); }
            catch { }
        }
    }
}
