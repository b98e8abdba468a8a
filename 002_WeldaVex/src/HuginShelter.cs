/*
 * Makes a dome count as shelter for the local player. During UpdateEnvStatusEffects,
 * Dome.Sheltering marks whether that player stands inside any dome, and while it is set
 * EnvMan.IsWet reports false. InShelter is also turned true under a dome.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Поки рахуються ефекти середовища — чи стоїть гравець під куполом
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
    internal static class DomeShelterPatch
    {
        private static void Prefix(Player __instance)
        {
            // Cleared first, so an exception inside Inside leaves it false.
            Dome.Sheltering = false;
            try
            {
                Dome.Sheltering = __instance == Player.m_localPlayer && Dome.Inside(__instance.transform.position);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cleared afterwards, so IsWet calls outside this update are not affected.
        /// </summary>
        private static void Postfix() { Dome.Sheltering = false; }
    }

    // Купол — це дах
    [HarmonyPatch(typeof(Player), nameof(Player.InShelter))]
    internal static class DomeRoofPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (__result) return;
            try { if (Dome.Roofed(__instance)) __result = true; }
            catch { }
        }
    }

    // Під куполом дощ не мочить
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsWet))]
    internal static class DomeWetPatch
    {
        private static bool Prefix(ref bool __result)
        {
            // Replaces the result only while the flag is set; otherwise the original IsWet runs.
            if (!Dome.Sheltering) return true;
            __result = false;
            return false;
        }
    }
}
