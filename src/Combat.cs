/*
 * Turns the local player's fights into chance-based reactions from two shoulder companions, Hugin
 * and Munin. Harmony postfixes on attack start, damage dealt and blocking call Combat's entry
 * points. Those roll each companion's chance separately and, on success, ask that companion's sit
 * director to react after a short random delay. The block patch decides in its prefix whether the
 * block is a parry and passes that to its postfix through the Harmony state argument.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The fight ambience: swung, they duck; a blow landed, they cheer; a
    /// block, they jolt; a parry, they triumph; a drink, they wince.
    /// Comments only; never rewards, never commands, never health.
    /// </summary>
    internal static class Combat
    {
        /// <summary>
        /// Each reaction has a chance for Hugin (H) and one for Munin (M), from 0 to 1. A chance of
        /// 0 switches it off, so Hugin never cheers. A chance of 1 makes it certain, so both always
        /// jolt on a plain block.
        /// </summary>
        internal static float DuckH = 0.55f, DuckM = 0.30f;
        internal static float CheerH = 0f, CheerM = 0.35f;
        internal static float JoltH = 1f, JoltM = 1f;
        internal static float TriumphH = 0.70f, TriumphM = 0.80f;
        /// <summary>
        /// These hold the Time.time of the last swing and the last drink. The negative starting
        /// values place both far in the past before either event happens.
        /// </summary>
        internal static float SwingAt = -10f;
        internal static float DrankAt = -1000f;
        internal const string DuckName = "Пригинається";
        internal const string CheerName = "Підбадьорює";
        internal const string JoltName = "Здригається";
        internal const string TriumphName = "Тріумфує";

        internal static void Swing() { SwingAt = Time.time; Both(DuckName, DuckH, DuckM, 0.08f); }
        internal static void Drank() { DrankAt = Time.time; Both("Кривиться", 0.5f, 0.75f, 0.5f); }
        internal static void Landed() { Both(CheerName, CheerH, CheerM, 0.15f); }
        internal static void Blocked(bool parry) { if (parry) Both(TriumphName, TriumphH, TriumphM, 0.12f); else Both(JoltName, JoltH, JoltM, 0.05f); }

        /// <summary>
        /// Each companion is rolled independently, so one event can draw a reaction from one, both
        /// or neither.
        /// </summary>
        static void Both(string template, float h, float m, float lag)
        {
            One(false, template, h, lag); One(true, template, m, lag);
        }
        static void One(bool munin, string template, float chance, float lag)
        {
            // With a chance of 0.55, the roll passes on about 55 of 100 tries.
            if (chance <= 0 || Random.value > chance) return;
            ShoulderLife s = Shoulder.LocalLife(munin);
            if (s == null || !s.SitNew) return;
            // The delay is random up to lag, plus 0.04 s for Hugin. For a plain block (lag 0.05),
            // Munin waits 0 to 0.05 s and Hugin 0.04 to 0.09 s.
            s.SitDirectorNow.React(s, template, Random.Range(0f, lag) + (munin ? 0f : 0.04f));
            if (Studio.On && Plugin.Instance != null) Plugin.Instance.Log("Combat: " + (munin ? "Munin " : "Hugin ") + template);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    static class CombatSwingPatch
    {
        static void Postfix(Humanoid __instance, bool __result)
        {
            try { if (__result && Player.m_localPlayer != null && ReferenceEquals(__instance, Player.m_localPlayer)) Combat.Swing(); }
            catch (System.Exception e) { PatchGuard.Fail("CombatSwingPatch", e); }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    static class CombatLandedPatch
    {
        static float _last;
        static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                var p = Player.m_localPlayer;
                // After a counted hit, further hits within 0.40 s are ignored, so one wide swing
                // cheers once. Players hit by the player never count.
                if (p == null || hit == null || __instance == null || __instance.IsPlayer() || Time.time - _last < 0.40f) return;
                // Only hits attributed to the local player count. Hits with a skill raise of -1 or
                // less, or rejected by Marks.RealBlow, are skipped.
                if (hit.m_attacker != p.GetZDOID() || hit.m_skillRaiseAmount <= -1f || !Marks.RealBlow(hit)) return;
                _last = Time.time; Combat.Landed();
            }
            catch (System.Exception e) { PatchGuard.Fail("CombatLandedPatch", e); }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    static class CombatBlockPatch
    {
        static readonly FieldInfo BlockTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        static readonly MethodInfo Blocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
        /// <summary>
        /// The blocker and timer are read before BlockAttack runs. A parry means a weapon with a
        /// timed-block bonus above 1, raised under 0.25 s; a timer of -1 is excluded.
        /// </summary>
        static void Prefix(Humanoid __instance, ref bool __state)
        {
            __state = false;
            try
            {
                if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
                var bl = (ItemDrop.ItemData)Blocker.Invoke(__instance, null);
                float t = (float)BlockTimer.GetValue(__instance);
                __state = bl != null && bl.m_shared.m_timedBlockBonus > 1f && t != -1f && t < 0.25f;
            }
            catch (System.Exception e) { PatchGuard.Fail("CombatBlockPatch", e); }
        }
        /// <summary>
        /// Reacts only when BlockAttack reports success, using the prefix's parry verdict.
        /// </summary>
        static void Postfix(Humanoid __instance, bool __result, bool __state)
        {
            try { if (__result && ReferenceEquals(__instance, Player.m_localPlayer)) Combat.Blocked(__state); }
            catch (System.Exception e) { PatchGuard.Fail("CombatBlockPatch", e); }
        }
    }
}
