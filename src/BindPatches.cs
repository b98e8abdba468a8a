/*
 * Harmony patches that run the bind feature for the local player only. A postfix on Player.Update
 * ticks the run, rune stars, arena and effects each frame. The damage prefixes report outgoing
 * hits and let an active shield absorb incoming ones. A BlockAttack prefix and postfix pair turns
 * a successful shield block into a parry. Each patch body sends any exception to PatchGuard.Fail
 * so it does not escape into the game method.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class BindTickPatch
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // Update runs for every Player, so the reference check limits the work to the
                // local one, and the Unity bool check drops a destroyed object.
                if (!object.ReferenceEquals(__instance, Player.m_localPlayer) || !__instance) return;
                BindRun.Tick(__instance, Time.deltaTime);
                RuneStars.Tick(__instance);
                BindArena.Tick(__instance, Time.deltaTime);
                BindArena.RingsTick();
                BindFx.Watch(__instance);
            }
            catch (Exception e) { PatchGuard.Fail("BindTickPatch", e); }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class BindOutgoingPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (BindRun.Power == null || !BindRun.Active) return;
                Player p = Player.m_localPlayer;
                // A hit counts as outgoing only when its attacker id is the local player and the
                // target is someone else.
                if (!p || hit == null || object.ReferenceEquals(__instance, p) || hit.m_attacker != p.GetZDOID()) return;
                BindRun.OnOutgoing(p, __instance, hit);
            }
            catch (Exception e) { PatchGuard.Fail("BindOutgoingPatch", e); }
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class BindShieldPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (!BindRun.Shielded || hit == null || !object.ReferenceEquals(__instance, Player.m_localPlayer)) return;
                BindRun.Absorb(hit);
            }
            catch (Exception e) { PatchGuard.Fail("BindShieldPatch", e); }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class BindParryPatch
    {
        private static readonly MethodInfo Blocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        private static void Prefix(Humanoid __instance, ref bool __state)
        {
            // __state carries the shield flag from Prefix to Postfix. It starts false, so an early
            // return or exception never yields a parry.
            __state = false;
            try
            {
                if (BindRun.Power == null || !object.ReferenceEquals(__instance, Player.m_localPlayer)) return;
                ItemDrop.ItemData blocker = (ItemDrop.ItemData)Blocker.Invoke(__instance, null);
                __state = blocker != null && blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            }
            catch (Exception e) { PatchGuard.Fail("BindParryPatch", e); }
        }

        private static void Postfix(Humanoid __instance, bool __result, bool __state)
        {
            try
            {
                // A parry needs a shield as blocker and a true result. The cast holds because
                // __state is set only for the local player.
                if (__state && __result) BindRun.OnParry((Player)__instance);
            }
            catch (Exception e) { PatchGuard.Fail("BindParryPatch", e); }
        }
    }
}
