// Stand-in for Valheim's MonsterAI (no engine here): a target creature or static target picked among enemies it sees or hears; with none, a near food it likes is eaten.
using System.Linq;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_attackRange;
    public System.Collections.Generic.List<ItemDrop> m_consumeItems = new System.Collections.Generic.List<ItemDrop>();
    public float m_consumeRange = 2f, m_consumeSearchRange = 5f, m_consumeSearchInterval = 10f;
    public System.Action<ItemDrop> m_onConsumedItem;

    protected Character m_targetCreature;
    protected StaticTarget m_targetStatic;
    protected float m_timeSinceAttacking;
    protected GameObject m_follow;
    ItemDrop m_consumeTarget;
    float m_consumeSearchTimer;

    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_timeSinceAttacking += dt;
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if ((!IsAlerted() || m_targetCreature == null && m_targetStatic == null) && UpdateConsumeItem(dt)) return true;
        if (m_targetCreature != null)
        {
            SetAlerted(true);
            MoveTo(dt, m_targetCreature.transform.position, 1.5f, true);
            // The attack starts within a fixed two units and ignores the weapon's range, while the
            // game checks each attack's own range.
            if (humanoid != null && Vector3.Distance(transform.position, m_targetCreature.transform.position) < 2f && SelectBestAttack(humanoid, dt) != null) { humanoid.StartAttack(m_targetCreature, false); m_timeSinceAttacking = 0f; }
        }
        else if (m_follow != null) MoveTo(dt, m_follow.transform.position, 3f, false);
        return true;
    }
    protected void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        if (m_targetCreature != null)
        {
            canSeeTarget = CanSeeTarget(transform, m_character.GetEyePoint(), m_viewRange, m_viewAngle, m_alerted, m_passiveAggresive, m_targetCreature);
            canHearTarget = CanHearTarget(transform, m_hearRange, m_targetCreature);
        }
    }
    // Every search interval a hungry one looks for the closest food it eats lying near; it walks up to it and eats one.
    bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            Tameable tameable = GetComponent<Tameable>();
            if (tameable != null && !tameable.IsHungry()) return false;
            m_consumeTarget = ItemDrop.s_instances.Where(d => d != null && CanConsume(d.m_itemData) && Vector3.Distance(d.transform.position, transform.position) < m_consumeSearchRange)
                .OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).FirstOrDefault();
        }
        if (m_consumeTarget == null) return false;
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            LookAt(m_consumeTarget.transform.position);
            if (m_consumeTarget.RemoveOne()) { m_onConsumedItem?.Invoke(m_consumeTarget); m_consumeTarget = null; }
        }
        return true;
    }
    bool CanConsume(ItemDrop.ItemData item) { return m_consumeItems.Exists(c => c.m_itemData.m_shared.m_name == item.m_shared.m_name); }
    Character FindEnemy()
    {
        Character best = null; float bestD = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || !IsEnemy(c)) continue;
            float d = Vector3.Distance(transform.position, c.transform.position);
            if (d < bestD && (CanSeeTarget(transform, m_character.GetEyePoint(), m_viewRange, m_viewAngle, m_alerted, m_passiveAggresive, c) || CanHearTarget(transform, m_hearRange, c))) { bestD = d; best = c; }
        }
        return best;
    }
    /// <summary>
    /// This simply returns the weapon in hand, while the game's MonsterAI chooses among the
    /// creature's weapons by range and by how it is used.
    /// </summary>
    protected ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt) { return humanoid.GetCurrentWeapon(); }
    // Tamed: it calms down and lets go of what it was after.
    public void MakeTame() { m_character.SetTamed(true); SetAlerted(false); m_targetCreature = null; m_targetStatic = null; }
    public void SetTarget(Character attacker) { if (attacker != null && !attacker.IsDead()) m_targetCreature = attacker; }
    public Character GetTargetCreature() { return m_targetCreature; }
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public GameObject GetFollowTarget() { return m_follow; }
}
