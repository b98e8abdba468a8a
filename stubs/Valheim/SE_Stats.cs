// Stand-in for Valheim's SE_Stats (no engine here): a status effect that changes regen, speed, stamina drain, damage and carry weight.
using System.Collections.Generic;
using UnityEngine;

public class SE_Stats : StatusEffect
{
    public float m_healthOverTime, m_healthOverTimeDuration, m_healthOverTimeInterval = 5f, m_staminaOverTime;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_speedModifier, m_runStaminaDrainModifier, m_jumpStaminaUseModifier, m_attackStaminaUseModifier, m_addMaxCarryWeight, m_fallDamageModifier, m_noiseModifier, m_stealthModifier;
    public float m_damageModifier = 1f, m_dodgeStaminaUseModifier, m_swimSpeedModifier, m_blockStaminaUseModifier, m_staggerModifier, m_armorMultiplier;
    public Vector3 m_jumpModifier;
    public Skills.SkillType m_modifyAttackSkill = Skills.SkillType.None;
    public Skills.SkillType m_raiseSkill = Skills.SkillType.None;
    public float m_raiseSkillModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    private float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null) return;
        if (m_healthOverTime != 0f && (m_healthOverTimeDuration <= 0f || m_time <= m_healthOverTimeDuration))
        {
            m_tickTimer += dt;
            if (m_tickTimer >= m_healthOverTimeInterval)
            {
                m_tickTimer = 0f;
                float ticks = Mathf.Max(1f, (m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : m_ttl) / m_healthOverTimeInterval);
                if (m_healthOverTime > 0f) m_character.Heal(m_healthOverTime / ticks);
                else m_character.Damage(new HitData(-m_healthOverTime / ticks));
            }
        }
        if (m_character is Player p && m_staminaOverTime != 0f) p.AddStamina(m_staminaOverTime * dt / Mathf.Max(1f, m_ttl));
    }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed += baseSpeed * m_speedModifier; }
    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain) { drain += baseDrain * m_runStaminaDrainModifier; }
    /// <summary>
    /// While m_modifyAttackSkill is left at None, this stub scales every attack by
    /// m_damageModifier. Valheim's SE_Stats scales only attacks of the named skill, or every attack
    /// when it is set to All.
    /// </summary>
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill == Skills.SkillType.None || skill == m_modifyAttackSkill || m_modifyAttackSkill == Skills.SkillType.All) hitData.m_damage.Modify(m_damageModifier);
    }
}
