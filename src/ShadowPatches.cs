/*
 * Harmony patches that apply the Shadow state to game code. The local player's own attack can end
 * the shadow. A qualifying hit on a target gets a damage modifier, a full backstab bonus, a
 * cleared alert and an optional stagger; the Prefix tells the Postfix through __state whether the
 * hit qualified. Other flagged players get no enemy health bar and no footstep RPC. Each piece of
 * newly attached equipment goes to Shadow.NewGear. Errors in most of these patches go to
 * PatchGuard.Fail, but the HUD and footstep patches have no such guard.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Any attack of your own, other than one without a swing, ends the shadow.
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class ShadowAttackPatch
    {
        private static readonly FieldInfo Owner = AccessTools.Field(typeof(Attack), "m_character");

        private static void Prefix(Attack __instance)
        {
            try
            {
                Player me = Player.m_localPlayer;
                // Only the local player's own attacks count, and only while Shadow.On is true for
                // them.
                if (me == null || Owner == null || (Owner.GetValue(__instance) as Player) != me || !Shadow.On(me)) return;
                // Attacks of type None leave the shadow in place.
                if (__instance.m_attackType == Attack.AttackType.None) return;
                Shadow.Reveal(me, true);
            }
            catch (Exception e) { PatchGuard.Fail("ShadowAttackPatch", e); }
        }
    }

    // A strike from the shadow: stronger, counted as a backstab, and the target loses its alert.
    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyBefore(new string[] { "treextr.pathofvalheiman" })]
    internal static class ShadowStrikePatch
    {
        private static readonly FieldInfo Alerted = AccessTools.Field(typeof(BaseAI), "m_alerted");

        private static void Prefix(Character __instance, HitData hit, out bool __state)
        {
            __state = false;
            try
            {
                Player me = Player.m_localPlayer;
                // Hits with a skill raise amount of -1 or below are left unchanged.
                if (hit == null || me == null || hit.m_attacker != me.GetZDOID() || hit.m_skillRaiseAmount <= -1f || !Shadow.Strikes(__instance)) return;
                __state = true;
                hit.ApplyModifier(Shadow.StrikeNow());
                hit.m_backstabBonus = 1f;
                BaseAI ai = __instance.GetBaseAI();
                // Clears the alert through reflection and is skipped if the field was not found.
                if (ai != null && Alerted != null) Alerted.SetValue(ai, false);
                Shadow.StrikeFx(__instance, hit);
                HuginChores.NoteHelp(__instance.GetZDOID());
            }
            catch (Exception e) { PatchGuard.Fail("ShadowStrikePatch", e); }
        }

        private static void Postfix(Character __instance, HitData hit, bool __state)
        {
            try
            {
                // A stagger follows only a boosted hit that left the target alive, and only while
                // Shadow.Stun is set.
                if (!__state || __instance == null || __instance.IsDead() || !Shadow.Stun) return;
                // When hit is null, the target staggers along its own backward direction.
                __instance.Stagger(hit != null ? hit.m_dir : -__instance.transform.forward);
            }
            catch (Exception e) { PatchGuard.Fail("ShadowStrikePatch", e); }
        }
    }

    // Another player in the shadow shows no health bar.
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class ShadowHudPatch
    {
        private static void Postfix(Character c, ref bool __result)
        {
            // This can only hide a bar, never show one, and the local player's own bar is never
            // hidden by it.
            if (__result && c != null && c != Player.m_localPlayer && c.IsPlayer() && Shadow.Flagged(c)) __result = false;
        }
    }

    // Nor do their footsteps sound.
    [HarmonyPatch(typeof(FootStep), "RPC_Step")]
    internal static class ShadowStepPatch
    {
        private static bool Prefix(FootStep __instance)
        {
            // Shadow.Anyone false lets every step play without the component lookup.
            if (!Shadow.Anyone || __instance == null) return true;
            Player p = __instance.GetComponent<Player>();
            // Returning false skips the original RPC_Step, so steps still sound for non-players,
            // for the local player and for unflagged players.
            return p == null || p == Player.m_localPlayer || !Shadow.Flagged(p);
        }
    }

    // Freshly attached gear joins the shadow too.
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    internal static class ShadowGearItemPatch
    {
        private static void Postfix(VisEquipment __instance, GameObject __result)
        {
            try { Shadow.NewGear(__instance, __result); }
            catch (Exception e) { PatchGuard.Fail("ShadowGearItemPatch", e); }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
    internal static class ShadowGearBackPatch
    {
        private static void Postfix(VisEquipment __instance, GameObject __result)
        {
            try { Shadow.NewGear(__instance, __result); }
            catch (Exception e) { PatchGuard.Fail("ShadowGearBackPatch", e); }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    internal static class ShadowGearArmorPatch
    {
        /// <summary>
        /// Each piece in the returned list goes separately to Shadow.NewGear, and a null list is
        /// ignored.
        /// </summary>
        private static void Postfix(VisEquipment __instance, List<GameObject> __result)
        {
            try
            {
                if (__result != null)
                    foreach (GameObject piece in __result) Shadow.NewGear(__instance, piece);
            }
            catch (Exception e) { PatchGuard.Fail("ShadowGearArmorPatch", e); }
        }
    }
}
