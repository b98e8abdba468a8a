using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// The flight tick, after UpdateMotion.
[HarmonyPatch(typeof(Character), "UpdateMotion")]
internal static class LeapFlightPatch
{
    private static void Postfix(Character __instance)
    {
        try { Leap.Hold(__instance); }
        catch (Exception e) { PatchGuard.Fail("LeapFlightPatch", e); }
    }
}

// Marks a jump that starts on the ground while the spell lasts.
[HarmonyPatch(typeof(Character), "Jump")]
internal static class LeapJumpPatch
{
    private static void Prefix(Character __instance)
    {
        // Checked before the engine's jump runs, while the player is still on the ground.
        try { Leap.FromGround = Leap.On(__instance) && __instance.IsOnGround(); }
        catch (Exception e) { PatchGuard.Fail("LeapJumpPatch", e); }
    }

    private static void Postfix()
    {
        // Cleared after the jump so a later ForceJump from another cause is not shaped.
        try { Leap.FromGround = false; }
        catch (Exception e) { PatchGuard.Fail("LeapJumpPatch", e); }
    }
}

// Shapes a marked ground jump as it is launched and starts its flight.
[HarmonyPatch(typeof(Character), "ForceJump")]
internal static class LeapForceJumpPatch
{
    private static void Prefix(Character __instance, ref Vector3 vel)
    {
        try
        {
            if (!Leap.FromGround || __instance != Player.m_localPlayer) return;
            // Cleared at once so one marked jump is shaped only once.
            Leap.FromGround = false;

            // Shape must run before Begin, which reads the shaped velocity for the flight's
            // direction and speed.
            Leap.Shape(ref vel);
            Leap.Begin((Player)(object)__instance, vel);
            LeapFx.Flap((Player)(object)__instance);
        }
        catch (Exception e) { PatchGuard.Fail("LeapForceJumpPatch", e); }
    }
}
