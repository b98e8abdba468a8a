/*
 * Reports the local player's combat to Mastery through three Harmony patches. The Damage prefix
 * passes on blows the local player lands on other characters, but not hits with a skill raise
 * amount of -1 or below, nor hits Marks.RealBlow rejects. The ApplyDamage prefix passes on each
 * hit that reaches the local player. The BlockAttack prefix decides whether the block is a timed
 * one and hands that to the postfix through Harmony's __state, so Mastery.Parried runs only after
 * a block that succeeded.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class MasteryOutgoingPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                var local = Player.m_localPlayer;
                // Hits the local player takes are handled by the ApplyDamage patch instead.
                if (local == null || hit == null || ReferenceEquals(__instance, local))
                    return;
                // Only blows whose attacker ZDOID is the local player's count as outgoing.
                if (hit.m_attacker != local.GetZDOID()) return;
                if (hit.m_skillRaiseAmount <= -1f) return;

                if (!Marks.RealBlow(hit)) return; // DoT and deflections are not blows
                Mastery.Outgoing(local, __instance, hit);
            }
            catch (Exception ex) { PatchGuard.Fail("MasteryOutgoingPatch", ex); }
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class MasteryIncomingPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // A prefix, so Mastery sees the hit before the game applies it.
                if (hit == null || !ReferenceEquals(__instance, Player.m_localPlayer))
                    return;
                Mastery.Incoming((Player)__instance, hit);
            }
            catch (Exception ex) { PatchGuard.Fail("MasteryIncomingPatch", ex); }
        }
    }

    /// <summary>The timed block only.</summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class MasteryParryPatch
    {
        /// <summary>
        /// Both private members are looked up once and reused on every block.
        /// </summary>
        private static readonly System.Reflection.FieldInfo BlockTimer =
            AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        private static readonly System.Reflection.MethodInfo Blocker =
            AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        private static void Prefix(Humanoid __instance, ref bool __state)
        {
            // Starts as false, so the postfix does nothing if this prefix returns early or throws.
            __state = false;
            try
            {
                if (!Mastery.On("h_riposte") || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
                var item = (ItemDrop.ItemData)Blocker.Invoke(__instance, null);
                var timer = (float)BlockTimer.GetValue(__instance);
                // Example: a blocker with a timed block bonus of 1.5 and a timer of 0.1 counts as
                // a parry. A timer of 0.3 or exactly -1 does not, and neither does a bonus of 1.
                __state = item != null && item.m_shared.m_timedBlockBonus > 1f
                    && timer != -1f && timer < 0.25f;
            }
            catch (Exception ex) { PatchGuard.Fail("MasteryParryPatch", ex); }
        }

        private static void Postfix(Humanoid __instance, Character attacker, bool __result, bool __state)
        {
            try
            {
                // The parry counts only if the prefix saw a timed block and BlockAttack itself
                // returned true.
                if (__state && __result)
                    Mastery.Parried((Player)__instance, attacker);
            }
            catch (Exception ex) { PatchGuard.Fail("MasteryParryPatch", ex); }
        }
    }
}
