using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Warm up the orders menu once the local player has spawned.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class OrdersMenuWarmPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            // A failed warm-up is only logged, so spawning continues and the menu is not prepared.
            try
            {
                OrdersMenu.Warm();
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Orders menu warm-up: " + e.Message);
                }
            }
        }
    }

    // Report the store window as visible while either menu shields input.
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.IsVisible))]
    internal static class OrdersMenuAsWindowPatch
    {
        private static void Postfix(ref bool __result)
        {
            // Each menu is checked separately, and neither ever sets the result to false, so the
            // game's own visibility is kept when no menu shields.
            if (OrdersMenu.Shields)
            {
                __result = true;
            }
            if (NpcMenu.Shields)
            {
                __result = true;
            }
        }
    }

    // While a menu shields input, drop the local player's attack and block
    // intents. Outside the menus, a requested block release only clears the
    // block intents.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class OrdersMenuNoSwingPatch
    {
        private static void Prefix(Player __instance,
            ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold)
        {
            var stood = OrdersMenu.Shields;
            stood |= NpcMenu.Shields;
            // A block release applies only when no menu shields input, since the full clear below
            // already drops the block flags.
            if (!stood && __instance == Player.m_localPlayer
                && NpcMenu.HoldsBlock)
            {
                block = blockHold = false;
            }
            // Other players pass through untouched; only the local player's controls are filtered.
            if (!stood || __instance != Player.m_localPlayer)
            {
                return;
            }
            // Attack, block and their hold flags are cleared together so no input half survives
            // while a menu is open.
            attack = attackHold = secondaryAttack = secondaryAttackHold =
                block = blockHold = false;
        }
    }
}
