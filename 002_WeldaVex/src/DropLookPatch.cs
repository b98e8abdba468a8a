/*
 * After each ItemDrop runs Start, dresses it through DropLook while RavenItem.Enabled is on. Any
 * exception is caught and logged via Plugin.Instance if it exists.
 */
using HarmonyLib;
using UnityEngine;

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

            // A failure only loses the look, because the drop's own Start has already finished.
            try
            {
                DropLook.Dress(__instance);
            }
            catch (System.Exception e)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Dropped raven look failed: " + e.Message);
                }
            }
        }
    }
}
