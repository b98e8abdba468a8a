using HarmonyLib;

namespace WeldaVex
{
    /// <summary>
    /// Runs ahead of every other ObjectDB.Awake prefix, so the snapshot holds only the base game's
    /// content before other plugins add to it.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class OutfitVanillaPatch
    {
        // до всіх плагінів: snapshot/wipe лише корінь ванілі
        [HarmonyPriority(Priority.First)]
        static void Prefix(ObjectDB __instance) { Outfits.Snapshot(__instance); }
    }
}
