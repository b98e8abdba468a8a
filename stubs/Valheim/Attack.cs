// Stand-in for Valheim's Attack (no engine here): one swing of a weapon, its hit worked out plainly from the weapon's damage.
using System;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public string m_attackAnimation = "", m_drawAnimationState = "";
    public bool m_bowDraw;
    public float m_attackRange = 1.5f, m_damageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f;
    public EffectList m_hitEffect = new EffectList();
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() { return (Attack)MemberwiseClone(); }
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        OnAttackTrigger();
        return true;
    }
    private void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical) DoMeleeAttack();
    }
    private float GetLevelDamageFactor() { return 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f; }
    private void DoMeleeAttack()
    {
        Vector3 from = m_character.transform.position;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == m_character || c.IsDead() || Vector3.Distance(c.transform.position, from) > m_attackRange + 0.5f) continue;
            HitData hit = new HitData { m_damage = m_weapon.GetDamage(), m_point = c.GetCenterPoint(), m_dir = (c.transform.position - from).normalized, m_skill = m_weapon.m_shared.m_skillType, m_blockable = true, m_dodgeable = true };
            hit.m_damage.Modify(m_damageMultiplier * GetLevelDamageFactor());
            hit.SetAttacker(m_character);
            m_hitEffect.Create(hit.m_point, Quaternion.identity);
            c.Damage(hit);
        }
    }
}
