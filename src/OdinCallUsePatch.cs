/*
 * A Harmony prefix on Humanoid.UseItem intercepts the call-stone and hands it to OdinCall.Use.
 * Every other item, and any exception, lets the normal use run.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeldaVex
{
    /// <summary>
    /// Using the call-stone opens Odin's call instead of the item's normal use.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class OdinCallUsePatch
    {
        [HarmonyPriority(800)]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1)
        {
            try
            {
                if (!OdinCall.IsStone(__1))
                {
                    return true;
                }
                OdinCall.Use(__instance as Player);
                // Returning false skips the original UseItem, so the stone itself is never used as
                // an ordinary item.
                return false;
            }
            catch (Exception exception)
            {
                // Falls back to the original method after logging, so an error here never blocks
                // item use.
                PatchGuard.Fail("OdinCallUsePatch", exception);
                return true;
            }
        }
    }
}
