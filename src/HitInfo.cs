/*
 * Reads a character's last hit through reflection on Character.m_lastHit and turns character names
 * into diary tokens. A Harmony prefix on Player.OnDeath uses both, before the game's own death
 * handling, to log the local player's death with either the killer's token or the hit type.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Who last hit this character, read from Character.m_lastHit, and the
    /// name token used for a character in the diary.
    /// </summary>
    internal static class HitInfo
    {
        private static readonly FieldInfo LastHitField =
            AccessTools.Field(typeof(Character), "m_lastHit");

        internal static HitData LastHit(Character c)
        {
            // Null when the field is missing or holds no HitData.
            return LastHitField != null ? LastHitField.GetValue(c) as HitData : null;
        }

        internal static string Token(Character c)
        {
            if (c == null || string.IsNullOrEmpty(c.m_name)) { return ""; }
            // A leading "$" is stripped, so "$enemy_boar" becomes "enemy_boar"; a null or empty
            // name gives "".
            return c.m_name.StartsWith("$") ? c.m_name.Substring(1) : c.m_name;
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerDeathPatch
    {
        private static void Prefix(Player __instance)
        {
            BloodRevenge.Died(__instance); // any body, not just the crow's own
            if (__instance != Player.m_localPlayer) { return; }
            Diary.OnOwnDeath();
            Power.OnDeath();
            Trust.OnDeath();
            HitData lastHit = HitInfo.LastHit(__instance);
            Character attacker = lastHit != null ? lastHit.GetAttacker() : null;
            // Only a non-player attacker other than the victim counts as a creature; otherwise the
            // Death entry gets value 0 and the hit type, or "Undefined".
            bool byCreature = attacker != null && attacker != __instance && !(attacker is Player);
            string by = byCreature ? HitInfo.Token(attacker) : (lastHit != null ? lastHit.m_hitType.ToString() : "Undefined");
            Diary.Add(Ev.Death, by, byCreature ? 1 : 0);
            Memory.OnDeath(__instance, by, byCreature, byCreature && Champions.TrueBoss(attacker));
            PerkFx.OnDeath(__instance, byCreature ? by : null);
            Nicks.OnDeath(__instance, lastHit, attacker);
            BloodRevenge.OnDeath(__instance, attacker);
            Guide.Died(__instance);
        }
    }
}
