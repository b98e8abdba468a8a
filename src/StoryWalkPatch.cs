/*
 * Two Harmony postfixes: one keeps the camera rotating with the local player while he backs up,
 * and one runs StoryWalk.Steer after each PlayerController FixedUpdate while a move is on.
 */
using System;
using UnityEngine;
using HarmonyLib;

namespace WeldaVex {
[HarmonyPatch(typeof(Player), "AlwaysRotateCamera")]
internal static class StoryWalkBackPatch {
    static void Postfix(Player __instance, ref bool __result) {
        // Any exception goes to PatchGuard.Fail instead of escaping the game method.
        try { if (StoryWalk.Backing && ReferenceEquals(__instance, Player.m_localPlayer)) __result = true; }
        catch (Exception e) { PatchGuard.Fail("StoryWalkBackPatch", e); }
    }
}
[HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
internal static class StoryWalkPatch {
    static void Postfix(Player ___m_character) {
        try { if (StoryWalk.On) StoryWalk.Steer(___m_character); }
        catch (Exception e) { PatchGuard.Fail("StoryWalkPatch", e); }
    }
}
}
