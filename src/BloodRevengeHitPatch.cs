using System;
using UnityEngine;
using HarmonyLib;

namespace WeldaVex
{
    // Scales the local player's own real blows by BloodRevenge.DamageMul.
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class BloodRevengeHitPatch
    {
        /// <summary>
        /// A void Prefix always lets Damage run; it only rescales hit beforehand.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // ApplyModifier multiplies each damage type — a blow can deal
                // several types at once.
                Player me = Player.m_localPlayer;
                if (me == null || hit == null || __instance == me) return;
                if (hit.m_attacker != me.GetZDOID()) return;
                // A hit that raises no skills is not a chosen strike.
                if (hit.m_skillRaiseAmount <= -1f) return;
                if (!Marks.RealBlow(hit)) return;
                float mul = BloodRevenge.DamageMul(__instance);
                // A factor of exactly 1 leaves the hit untouched.
                if (mul != 1f) hit.ApplyModifier(mul);
            }
            catch (System.Exception e) { PatchGuard.Fail("BloodRevengeHitPatch", e); }
        }
    }
}
