/*
 * Two Harmony prefixes pass each damage hit to Strike.Cut and each dying character to
 * Strike.BossDied. Any exception goes to PatchGuard.Fail instead of escaping into the game method.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using TMPro;
using Splatform;
using SoftReferenceableAssets;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace WeldaVex
{
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class StrikeCutPatch
    {
        /// <summary>
        /// Priority.Last runs this after other prefixes on ApplyDamage.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(HitData hit)
        {
            try { Strike.Cut(hit); }
            catch (Exception e) { PatchGuard.Fail("StrikeCutPatch", e); }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class StrikeBossDeathPatch
    {
        private static void Prefix(Character __instance)
        {
            try { Strike.BossDied(__instance); }
            catch (Exception e) { PatchGuard.Fail("StrikeBossDeathPatch", e); }
        }
    }
}
