/*
 * A Harmony prefix on Character.Damage cancels tree, impact and structural hits on any character
 * that NpcActor.Of recognizes. All other hits pass through unchanged. If the check throws, the
 * error goes to PatchGuard and the damage proceeds.
 */
using System;
using HarmonyLib;

namespace WeldaVex
{
    // Дерево, що падає, удар і завал не ранять наших людей.
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class NpcNoTreeHitPatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            // With no live actors, no lookup is done.
            if (NpcActor.Live.Count == 0 || hit == null) return true;
            if (hit.m_hitType != HitData.HitType.Tree && hit.m_hitType != HitData.HitType.Impact && hit.m_hitType != HitData.HitType.Structural)
                return true;
            try
            {
                return NpcActor.Of(__instance) == null;
            }
            catch (Exception e)
            {
                PatchGuard.Fail("NpcNoTreeHitPatch", e);
                return true;
            }
        }
    }
}
