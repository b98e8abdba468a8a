using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// The beast is not pushed back.
// Older copy; 002_WeldaVex/src/Beast.2.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
[HarmonyPatch(typeof(Character), "ApplyPushback", new[] { typeof(Vector3), typeof(float) })]
internal static class BeastPushbackPatch
{
    private static bool Prefix(Character __instance)
    {
        // Returning false skips the original method, so only the local player in beast form loses
        // pushback; everyone else runs it as usual.
        return !Beast.On() || __instance != Player.m_localPlayer;
    }
}
#endif

[HarmonyPatch(typeof(Character), "Jump")]
internal static class BeastJumpPatch
{
    private static void Prefix(Character __instance, ref float __state)
    {
        __state = -1f;
        if (!Beast.On() || __instance != Player.m_localPlayer) return;
        if (Beast.JumpHeight <= 1f) return;
        var character = __instance;

        __state = character.m_jumpForce;
        // Doubling the height needs about 1.41 times the force; a height factor of 1 or less
        // leaves the jump untouched.
        character.m_jumpForce *= Mathf.Sqrt(Beast.JumpHeight); // jump height grows with the square of the force
    }

    private static void Postfix(Character __instance, float __state)
    {
        // A negative state marks that nothing was changed, so the force is only restored when it
        // was raised.
        if (__state >= 0f) __instance.m_jumpForce = __state;
    }
}

[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
internal static class BeastReachPatch
{
    private static System.Reflection.FieldInfo _secondary;
    private static bool _secondaryTried;

    private static void Prefix(Attack __instance, Humanoid ___m_character, ref Vector2 __state)
    {
        // -1 in either field means that value was not changed and must not be restored; x holds
        // range, y holds force.
        __state = new Vector2(-1f, -1f);
        if (___m_character == null || ___m_character != Player.m_localPlayer) return;
        if (Beast.On() && Kick(___m_character))
        {
            __state.y = __instance.m_forceMultiplier;
            __instance.m_forceMultiplier *= Beast.KickPush;
        }
        float scale = ___m_character.transform.localScale.x;
        // Reach grows only above body scale 1.01; smaller bodies keep the normal range.
        if (scale <= 1.01f) return;
        __state.x = __instance.m_attackRange; // the base range, restored after the attack
        __instance.m_attackRange *= scale;
    }

    private static void Postfix(Attack __instance, Vector2 __state)
    {
        if (__state.x >= 0f) __instance.m_attackRange = __state.x;
        if (__state.y >= 0f) __instance.m_forceMultiplier = __state.y;
    }

    // An unarmed secondary attack is a kick.
    private static bool Kick(Humanoid h)
    {
        var weapon = h.GetCurrentWeapon();
        if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_skillType != Skills.SkillType.Unarmed) return false;
        if (!_secondaryTried)
        {
            _secondaryTried = true;
            // The field is looked up once; if it is absent every attack counts as not a kick.
            _secondary = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");
        }
        try
        {
            return _secondary != null && (bool)_secondary.GetValue(h);
        }
        catch { return false; }
    }
}
