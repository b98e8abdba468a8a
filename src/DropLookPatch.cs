/*
 * Harmony postfix on ItemDrop.Start: while RavenItem.Enabled is set it dresses each started drop
 * through DropLook.Dress, and it logs any exception rather than letting it escape Start.
 */
using HarmonyLib;

namespace WeldaVex
{
    [HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class DropLookPatch
    {
        private static void Postfix(ItemDrop __instance)
        {
            if (!RavenItem.Enabled)
            {
                return;
            }
            try { DropLook.Dress(__instance); }
            catch (System.Exception e)
            {
                if (Plugin.Instance != null) { Plugin.Instance.Log("Dropped raven look failed: " + e.Message); }
            }
        }
    }
}
