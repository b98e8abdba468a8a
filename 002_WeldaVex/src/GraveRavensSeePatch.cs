/*
 * Registers each tombstone with GraveRavens after its Awake, ignoring any exception.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(TombStone), "Awake")]
    internal static class GraveRavensSeePatch
    {
        static void Postfix(TombStone __instance)
        {
            try { GraveRavens.Add(__instance); } catch { /* nothing */ }
        }
    }
}
