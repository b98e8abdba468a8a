// Stand-in for Valheim's BaseAI (no engine here): who is an enemy, alert state and simple sight/hearing checks; movement only held.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> m_instances = new List<BaseAI>();
    public float m_viewRange = 50f, m_viewAngle = 90f, m_hearRange = 9999f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public EffectList m_alertedEffects = new EffectList();
    public bool m_passiveAggresive, m_avoidFire, m_afraidOfFire, m_avoidWater = true;
    public float m_idleSoundChance = 0.5f, m_randomMoveInterval = 5f, m_jumpInterval;

    protected Character m_character;
    protected bool m_alerted, m_huntPlayer;
    protected Vector3 m_moveTarget;
    protected bool m_moving;

    protected virtual void Awake()
    {
        m_instances.Add(this);
        m_character = GetComponent<Character>();
    }
    protected virtual void OnDestroy() { m_instances.Remove(this); }
    protected virtual void FixedUpdate() { UpdateAI(Time.fixedDeltaTime); }
    protected virtual bool UpdateAI(float dt) { return m_character != null && !m_character.IsDead(); }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsTamed() && b.IsPlayer() || b.IsTamed() && a.IsPlayer()) return false;
        if (a.IsTamed() && b.IsTamed()) return false;
        if (a.GetFaction() == b.GetFaction()) return false;
        if (a.GetFaction() == Character.Faction.Players && b.IsTamed() || b.GetFaction() == Character.Faction.Players && a.IsTamed()) return false;
        return true;
    }
    public static bool HaveEnemyInRange(Character me, Vector3 point, float range)
    {
        foreach (Character c in Character.GetAllCharacters()) if (IsEnemy(me, c) && !c.IsDead() && Vector3.Distance(c.transform.position, point) < range) return true;
        return false;
    }
    /// <summary>
    /// Only distance and the view cone count here, with no line-of-sight test for blocking terrain
    /// or pieces, and passiveAggresive is ignored; an alerted creature sees all around.
    /// </summary>
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool isAlerted, bool passiveAggresive, Character target)
    {
        if (target == null) return false;
        Vector3 to = target.GetCenterPoint() - eyePoint;
        if (to.magnitude > viewRange) return false;
        return isAlerted || Vector3.Angle(me.forward, to) <= viewAngle / 2f;
    }
    // Heard: within its ears' range and within the range the target's sound carries.
    public static bool CanHearTarget(Transform me, float hearRange, Character target) { return target != null && Vector3.Distance(me.position, target.transform.position) < Mathf.Min(hearRange, target.GetNoiseRange()); }

    public bool IsAlerted() { return m_alerted; }
    protected void SetAlerted(bool alert)
    {
        if (alert && !m_alerted) m_alertedEffects.Create(transform.position, Quaternion.identity);
        m_alerted = alert;
    }
    public void Alert() { SetAlerted(true); }
    public virtual void OnDamaged(Character attacker) { SetAlerted(true); }
    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }
    public virtual bool IsEnemy(Character other) { return IsEnemy(m_character, other); }
    public bool IsEventCreature() { return false; }

    // True once within dist of the point.
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        m_moveTarget = point;
        m_moving = Vector3.Distance(transform.position, point) > dist;
        if (m_character != null) m_character.SetMoveDir(m_moving ? (point - transform.position).normalized : Vector3.zero);
        return !m_moving;
    }
    public void StopMoving() { m_moving = false; if (m_character != null) m_character.SetMoveDir(Vector3.zero); }
    protected void LookAt(Vector3 point) { if (m_character != null) m_character.SetLookDir((point - transform.position).normalized); }
    protected bool Flee(float dt, Vector3 from)
    {
        MoveTo(dt, transform.position + (transform.position - from).normalized * 10f, 0.5f, true);
        return true;
    }
}
