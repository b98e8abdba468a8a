using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// Stat buff that also adds a share of base speed while crouching.
internal sealed class SE_RavenRunes : SE_Stats
{
    internal const string Id = "RavenWatch_Runes";
    public float Crouch;

    public override string GetTooltipString() => m_tooltip;

    public override void ModifySpeed(float baseSpeed, ref float speed,
                                     Character character, Vector3 dir)
    {
        base.ModifySpeed(baseSpeed, ref speed, character, dir);
        // Crouch is a share of base speed: 0.25 with base speed 4 adds 1 on top of the other
        // buffs.
        if (Crouch > 0f && m_character != null && m_character.IsCrouching())
            speed += baseSpeed * Crouch;
    }
}

// Applies sneak damage and life leech to the local player's hits.
// Monster-only: players and tamed creatures are skipped.
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class RuneStarsHitPatch
{
    private static int _leechFrame = -1;

    private static void Prefix(Character __instance, HitData hit)
    {
        try
        {
            if (RuneStars.Leech <= 0f && !RuneStars.Sneak) return;
            if (hit == null || BindRun.Ours) return;
            var player = Player.m_localPlayer;
            if (player == null || ReferenceEquals(__instance, player)
                || hit.m_attacker != player.GetZDOID() || hit.m_skillRaiseAmount <= -1f)
                return;
            if (__instance.IsPlayer() || __instance.IsTamed()) return;  // fair targets

            // Sneak first: boost the backstab before the leech clone copies the hit
            if (RuneStars.Sneak && hit.m_backstabBonus > 1f)
            {
                var ai = __instance.GetBaseAI();
                if (ai != null && !ai.IsAlerted())
                    hit.m_damage.Modify(RuneStars.SneakMul);
            }

            if (RuneStars.Leech > 0f && !player.IsDead() && Time.frameCount != _leechFrame)
            {
                // the clone mirrors the hit; pickaxe and chop damage do not count
                var clone = hit.Clone();
                clone.m_damage.m_chop = 0f;
                clone.m_damage.m_pickaxe = 0f;
                // Resistances go on the clone, so the heal follows damage after the target's
                // modifiers while the real hit stays unchanged.
                clone.ApplyResistance(__instance.GetDamageModifiers(), out _);
                float total = clone.m_damage.GetTotalDamage();
                if (total > 0f)
                {
                    player.Heal(total * RuneStars.Leech, showText: true);
                    // Stamped only when a heal happens, so a zero-damage hit does not use up the
                    // frame, and later hits in the same frame then skip the leech.
                    _leechFrame = Time.frameCount;
                }
            }
        }
        catch (System.Exception e) { PatchGuard.Fail("RuneStarsHitPatch", e); }
    }
}
