/*
 * Harmony hooks that feed PerkFx's values into the game for the local player: hit damage, skill
 * loss on death, food drain, rested length and map reveal radius, plus the resting line. The
 * rested and explore hooks save the original fields in __state and restore them in the postfix, so
 * the scaling lasts only for that one call. Dying is raised by the Skills.OnDeath prefix and
 * cleared in its postfix, so LowerAllSkills can tell it runs inside the local player's death.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class PerkHitPatch
    {
        /// <summary>
        /// Only the local player's blows on non-players count. Hits with m_skillRaiseAmount at or
        /// below -1, and those Marks.RealBlow rejects, are left alone. Errors go to PatchGuard, so
        /// the game's own damage still runs.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || hit == null || __instance == p || __instance is Player ||
                    hit.m_attacker != p.GetZDOID())
                {
                    return;
                }
                if (hit.m_skillRaiseAmount <= -1f)
                {
                    return;
                }
                if (!Marks.RealBlow(hit))
                {
                    return;
                }
                float m = PerkFx.DamageMul(__instance);
                if (m != 1f) { hit.ApplyModifier(m); }
            }
            catch (System.Exception e) { PatchGuard.Fail("PerkHitPatch", e); }
        }
    }

    [HarmonyPatch(typeof(Skills), "OnDeath")]
    internal static class PerkSkillDeathPatch
    {
        internal static bool Dying;
        private static void Prefix(Skills __instance)
        {
            Dying = Player.m_localPlayer != null && object.ReferenceEquals(__instance, Player.m_localPlayer.GetSkills());
        }

        private static void Postfix() { Dying = false; }
    }

    [HarmonyPatch(typeof(Skills), "LowerAllSkills")]
    internal static class PerkSkillLowerPatch
    {
        /// <summary>
        /// Keep 0.75 turns a loss factor of 0.05 into 0.0125, a quarter of the usual loss.
        /// </summary>
        private static void Prefix(ref float factor)
        {
            if (!PerkSkillDeathPatch.Dying)
            {
                return;
            }
            float keep = PerkFx.SkillKept();
            if (keep > 0f) { factor *= 1f - keep; }
        }
    }

    // One scale on both the bite and the breath, so a day's rate costs what it
    // says it does.
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class PerkFoodPatch
    {
        /// <summary>
        /// Extra time is added to the food timer in proportion to m−1: with m 1.5 it advances 1.5
        /// times as fast, and below 1 it is held back.
        /// </summary>
        private static void Prefix(Player __instance, float dt, ref float ___m_foodUpdateTimer)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            float m = PerkFx.FoodMul();
            if (m != 1f)
            {
                ___m_foodUpdateTimer += dt * Game.m_foodRate * (m - 1f);
            }
        }
    }

    [HarmonyPatch(typeof(SE_Rested), "UpdateTTL")]
    internal static class PerkRestedPatch
    {
        /// <summary>
        /// Both durations are scaled by RestedMul for this call only; a null __state means there is
        /// nothing to restore.
        /// </summary>
        private static void Prefix(SE_Rested __instance, Character ___m_character, out float[] __state)
        {
            __state = null;
            if (___m_character == null || ___m_character != Player.m_localPlayer) { return; }
            float m = PerkFx.RestedMul();
            if (m == 1f) { return; }
            __state = new[] { __instance.m_baseTTL, __instance.m_TTLPerComfortLevel };
            __instance.m_baseTTL *= m;
            __instance.m_TTLPerComfortLevel *= m;
        }

        private static void Postfix(SE_Rested __instance, float[] __state)
        {
            if (__state == null) { return; }
            __instance.m_baseTTL = __state[0];
            __instance.m_TTLPerComfortLevel = __state[1];
        }
    }

    // The sleeper's line must land once, in the Setup of a fresh bed-spell,
    // which happens once per sleep.
    [HarmonyPatch(typeof(SE_Rested), "Setup")]
    internal static class PerkRestedWordPatch
    {
        private static void Postfix(Character character)
        {
            if (character != null && character == Player.m_localPlayer) { PerkFx.OnRested(); }
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    internal static class PerkExplorePatch
    {
        private static void Prefix(Minimap __instance, out float __state)
        {
            // ExploreMul 2.5 turns radius r into 2.5r for this update.
            __state = __instance.m_exploreRadius;
            __instance.m_exploreRadius *= PerkFx.ExploreMul();
        }

        private static void Postfix(Minimap __instance, float __state)
        {
            __instance.m_exploreRadius = __state;
        }
    }
}
