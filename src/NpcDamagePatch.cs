using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// Damage taken by NPC folk: noted for the attacker, turned into a rescue when
// one is due, dropped for the immortal, and reduced by armour on the owner.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class NpcDamagePatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        // Early out keeps every other character's damage path unchanged while no folk are live.
        if (NpcActor.Live.Count == 0) return true;                  // no folk here: untouched
        try
        {
            if (__instance.GetComponent<NpcActor>() == null) return true;   // not folk: untouched
            // The attacker is noted before any branch below can swallow the hit, so even a rescued
            // or immortal NPC records who struck it.
            NpcActor.Hit(__instance, hit?.GetAttacker());
            // A rescue hit is consumed here and the original damage never runs; it is tested
            // before immortality so rescues still happen on immortal folk.
            if (NpcRescueHits.Take(__instance, hit)) return false;
            if (NpcActor.Immortal(__instance)) return false;        // immortal folk take no damage
            // Only the owning peer applies armour, so the reduction is not applied once per
            // client.
            if (__instance.IsOwner()) NpcActor.Armoured(__instance, hit);
            return true;
        }
        catch (Exception e) { PatchGuard.Fail(nameof(NpcDamagePatch), e); }
        // On any failure the game's normal damage goes through.
        return true;
    }
}
