using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // ApplyDamage іде вже після броні й блоку: тут видно удар, від якого гравець справді втрачає життя.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class RavenRealHitPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit != null && ReferenceEquals(__instance, Player.m_localPlayer)
                    && hit.GetTotalDamage() > 0.01f && WeakPassive.IsBlow(hit))
                    WeakPassive.LastHit = Time.time;
            }
            catch (System.Exception e) { PatchGuard.Fail("RavenRealHitPatch", e); }
        }
    }
}
