/*
 * Runs early among the prefixes on ObjectDB.Awake, handing the instance to Outfits.Snapshot before
 * Awake itself.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class OutfitVanillaPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ObjectDB __instance)
        {
            Outfits.Snapshot(__instance);
        }
    }
}
