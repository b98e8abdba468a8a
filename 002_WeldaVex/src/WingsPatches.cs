/*
 * Harmony prefixes that route the local player's motion to OdinWings.Motion while airborne and
 * suppress jump, crouch, dodge and attack during the flight. Each patch leaves other characters
 * and the remote players' copies on the normal game path.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

[HarmonyPatch(typeof(Character), "UpdateMotion")]
internal static class WingsMotionPatch
{
    private static bool Prefix(Character __instance, float dt, Rigidbody ___m_body, ZSyncAnimation ___m_zanim,
        Vector3 ___m_moveDir, Quaternion ___m_lookYaw,
        ref float ___m_maxAirAltitude, ref Vector3 ___m_currentVel, ref float ___m_lastGroundTouch)
    {
        // Only the Lift, Fly and Sink phases take over motion. In Ground the normal movement runs.
        if (!OdinWings.InAir()) return true;
        if (!(__instance is Player p) || p != Player.m_localPlayer || p.IsDead() || ___m_body == null) return true;
        try
        {
            OdinWings.Motion(p, dt, ___m_body, ___m_zanim, ___m_moveDir, ___m_lookYaw,
                ref ___m_maxAirAltitude, ref ___m_currentVel, ref ___m_lastGroundTouch);
            return false;
        }
        catch (System.Exception ex)
        {
            // If Motion throws, the failure is reported and the original UpdateMotion runs for
            // that step.
            PatchGuard.Fail("WingsMotionPatch", ex);
            return true;
        }
    }
}

[HarmonyPatch(typeof(Character), "Jump")]
internal static class WingsJumpPatch
{
    private static bool Prefix(Character __instance)
    {
        if (!OdinWings.Flying() || __instance != Player.m_localPlayer) return true;
        // Any jump during flight is skipped. On Ground, Leap handles it and returns true both when
        // it relifts and when it refuses.
        return OdinWings.OnGround() && !OdinWings.Leap((Player)__instance);
    }
}

[HarmonyPatch(typeof(Player), "SetControls")]
internal static class WingsCrouchPatch
{
    private static void Prefix(Player __instance, ref bool crouch)
    {
        // Crouch is forced off while airborne and while the post-landing crouch block holds.
        if (__instance == Player.m_localPlayer && (OdinWings.InAir() || OdinWings.CrouchBlocked())) crouch = false;
    }
}

[HarmonyPatch(typeof(Player), "Dodge")]
internal static class WingsDodgePatch
{
    private static bool Prefix(Player __instance) => !(OdinWings.InAir() && __instance == Player.m_localPlayer);
}

[HarmonyPatch(typeof(Humanoid), "StartAttack")]
internal static class WingsAttackPatch
{
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        if (!OdinWings.InAir() || __instance != Player.m_localPlayer) return true;
        // Reports the attack as not started and skips the original.
        __result = false;
        return false;
    }
}
