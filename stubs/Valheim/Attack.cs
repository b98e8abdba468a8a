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
    // The swing lasts this long; the next one can start after it.
    public float m_attackDuration = 0.6f;
    private float m_time;
    public bool Update(float dt) { m_time += dt; return m_time >= m_attackDuration; }
    // The blow lands on every creature and breakable thing in reach ahead of the swinger (within 45° of where it faces).
    private void DoMeleeAttack()
    {
        Vector3 from = m_character.transform.position, ahead = m_character.transform.forward;
        foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!(b is IDestructible d) || b.gameObject == m_character.gameObject || (b is Character c && c.IsDead())) continue;
            Vector3 to = b.transform.position - from;
            if (to.magnitude > m_attackRange + 0.5f || Vector3.Angle(new Vector3(to.x, 0f, to.z), ahead) > 45f) continue;
            HitData hit = new HitData { m_damage = m_weapon.GetDamage(), m_point = b is Character ch ? ch.GetCenterPoint() : b.transform.position, m_dir = to.normalized, m_skill = m_weapon.m_shared.m_skillType, m_toolTier = (short)m_weapon.m_shared.m_toolTier, m_blockable = true, m_dodgeable = true };
            hit.m_damage.Modify(m_damageMultiplier * GetLevelDamageFactor());
            hit.SetAttacker(m_character);
            m_hitEffect.Create(hit.m_point, Quaternion.identity);
            d.Damage(hit);
        }
    }
}
