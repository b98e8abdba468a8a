// Stand-in for Valheim's Character (no engine here): health, level, faction, damage and death are real; a body with no AI walks its move direction at its speed (no physics, no AI walking).
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_staggerDamageFactor;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f, m_runSpeed = 7f, m_speed = 4f, m_jumpForce = 8f, m_swimSpeed = 2f;
    public bool m_flying;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList(), m_deathEffects = new EffectList(), m_backstabHitEffects = new EffectList();
    public Transform m_eye, m_head;

    public ZNetView m_nview;
    protected Rigidbody m_body;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Vector3 m_moveDir, m_lookDir = Vector3.forward, m_currentVel;
    protected Quaternion m_lookYaw = Quaternion.identity;
    protected float m_maxAirAltitude, m_lastGroundTouch, m_staggerDamage;
    protected HitData m_lastHit;
    protected int m_level = 1;
    protected float m_curHealth = -1f, m_maxHealth = -1f;
    protected bool m_dead, m_tamed, m_crouch, m_run, m_walk, m_visible = true, m_onGround = true, m_swimming, m_inDodge, m_pvp;
    protected float m_liquidLevel = -10000f, m_noise;
    protected Collider m_lastGroundCollider;
    protected Ship m_standingOnShip;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        if (m_eye == null) m_eye = transform;
        if (m_head == null) m_head = transform;
        SetupMaxHealth();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<ZPackage>("RPC_Damage", (sender, pkg) => { var hit = new HitData(); hit.Deserialize(pkg); RPC_Damage(sender, hit); });
    }
    protected virtual void OnDestroy() { s_characters.Remove(this); }
    protected virtual void SetupMaxHealth() { SetMaxHealth(m_health * m_level); }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public bool IsOwner() { return m_nview == null || m_nview.IsOwner(); }
    public long GetOwner() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L; }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public virtual bool IsPlayer() { return false; }
    public bool IsBoss() { return m_boss; }
    public Faction GetFaction() { return m_faction; }
    public virtual bool IsTamed() { return m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public BaseAI GetBaseAI() { return m_baseAI; }
    public SEMan GetSEMan() { return m_seman; }

    public int GetLevel() { return m_level; }
    public void SetLevel(int level) { if (level < 1) return; m_level = level; SetupMaxHealth(); }

    public float GetHealth() { return m_curHealth < 0f ? GetMaxHealth() : m_curHealth; }
    public float GetMaxHealthBase() { return m_health; }
    public float GetMaxHealth() { return m_maxHealth < 0f ? m_health : m_maxHealth; }
    public float GetHealthPercentage() { return GetHealth() / GetMaxHealth(); }
    public void SetHealth(float health) { m_curHealth = Mathf.Clamp(health, 0f, GetMaxHealth()); if (m_curHealth <= 0f) CheckDeath(); }
    public void SetMaxHealth(float health) { m_maxHealth = health; if (m_curHealth > health) m_curHealth = health; }
    public void UseHealth(float hp) { if (hp > 0f) SetHealth(Mathf.Max(1f, GetHealth() - hp)); }
    public void Heal(float hp, bool showText = true) { if (hp > 0f && !m_dead) SetHealth(GetHealth() + hp); }
    public bool IsDead() { return m_dead; }

    public DestructibleType GetDestructibleType() { return DestructibleType.Character; }
    public void Damage(HitData hit)
    {
        // Another machine's character: the hit goes to its owner, who applies it.
        if (hit != null && m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) { var pkg = new ZPackage(); hit.Serialize(pkg); m_nview.InvokeRPC("RPC_Damage", pkg); return; }
        RPC_Damage(0L, hit);
    }
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || hit == null) return;
        m_lastHit = hit;
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        ApplyDamage(hit, true, true, mod);
        if (!m_dead && m_baseAI != null && hit.GetAttacker() != null) m_baseAI.OnDamaged(hit.GetAttacker());   // a creature hit by someone turns on him
    }
    public virtual HitData.DamageModifiers GetDamageModifiers() { return m_damageModifiers; }
    public virtual float GetBodyArmor() { return 0f; }
    /// <summary>
    /// Only the total damage comes off health here; unlike Valheim there is no blocking, armour,
    /// stagger or damage text, and showDamageText is ignored.
    /// </summary>
    protected virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
    }
    protected void CheckDeath()
    {
        if (m_dead || GetHealth() > 0f) return;
        m_dead = true;
        OnDeath();
    }
    protected virtual void OnDeath()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null && m_lastHit != null && m_lastHit.GetAttacker() == Player.m_localPlayer && Player.m_localPlayer != null)
        {
            profile.IncrementStat(m_boss ? PlayerStatType.BossKills : PlayerStatType.EnemyKills);
            profile.IncrementEnemyKill(m_name);
        }
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) m_nview.Destroy(); else Destroy(gameObject);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false) { }
    public virtual string GetHoverName() { return m_name; }
    public virtual string GetHoverText() { return m_name; }

    /// <summary>
    /// A fixed 1 m above the feet here, where Valheim takes the centre of the collider's bounds.
    /// </summary>
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }
    public Vector3 GetEyePoint() { return m_eye.position; }
    public Vector3 GetHeadPoint() { return m_head.position; }
    public Vector3 GetTopPoint() { return transform.position + Vector3.up * 2f * transform.localScale.y; }
    public float GetRadius() { return 0.5f * transform.localScale.x; }
    public Quaternion GetLookYaw() { return m_lookYaw; }
    public void FaceLookDirection() { transform.rotation = m_lookYaw; }
    public Vector3 GetVelocity() { return m_currentVel; }
    public Vector3 GetMoveDir() { return m_moveDir; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public Vector3 GetLookDir() { return m_lookDir; }
    /// <summary>
    /// transitionTime is ignored in this stub; the look direction changes at once.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { m_lookDir = dir; }
    public bool IsOnGround() { return m_onGround; }
    public bool IsSwimming() { return m_swimming; }
    public bool InWater() { return m_liquidLevel > transform.position.y; }
    public float GetLiquidLevel() { return m_liquidLevel; }
    public bool InInterior() { return transform.position.y > 3000f; }
    public Ship GetStandingOnShip() { return m_standingOnShip; }
    public bool IsAttachedToShip() { return false; }
    public Collider GetLastGroundCollider() { return m_lastGroundCollider; }
    public bool InDodge() { return m_inDodge; }
    public bool IsDodgeInvincible() { return m_inDodge; }
    public virtual bool InEmote() { return false; }
    public virtual bool InMinorAction() { return false; }
    public virtual bool IsDebugFlying() { return false; }
    public virtual bool CanMove() { return !m_dead && !IsStaggering(); }
    public bool IsPVPEnabled() { return m_pvp; }
    public void SetPVP(bool enabled) { m_pvp = enabled; }
    public void AddNoise(float range) { m_noise = Mathf.Max(m_noise, range); }
    // How far its sound carries now: a noise it made fades (10 m a second), down to a player's own body and steps (5 m; none while he sneaks).
    public float GetNoiseRange() { return m_noise; }
    public float GetSkillFactor(Skills.SkillType skill) { Skills s = GetComponent<Skills>(); return s != null ? s.GetSkillFactor(skill) : 0f; }
    public bool IsFlying() { return m_flying; }
    public bool IsCrouching() { return m_crouch; }
    public bool IsRunning() { return m_run; }
    public void SetRun(bool run) { m_run = run; }
    public bool GetWalk() { return m_walk; }
    public void SetWalk(bool walk) { m_walk = walk; }
    public virtual bool IsAttached() { return false; }
    protected void SetCrouch(bool crouch) { m_crouch = crouch; }
    protected void SetVisible(bool visible) { m_visible = visible; }
    public virtual bool InAttack() { return false; }
    public virtual bool IsStaggering() { return false; }

    public bool Jump(bool force = false)
    {
        if (!force && !m_onGround) return false;
        ForceJump(Vector3.up * m_jumpForce);
        return true;
    }
    protected void ForceJump(Vector3 vel, bool effects = true) { m_currentVel += vel; m_onGround = false; }
    /// <summary>
    /// Only the stagger build-up is cleared here; no stagger animation plays, forceDirection is
    /// ignored, and IsStaggering stays false.
    /// </summary>
    public void Stagger(Vector3 forceDirection) { m_staggerDamage = 0f; }
    public void ApplyPushback(HitData hit) { ApplyPushback(hit.m_dir, hit.m_pushForce); }
    public void ApplyPushback(Vector3 dir, float pushForce) { m_currentVel += dir.normalized * pushForce; }

    public virtual void UpdateMotion(float dt)
    {
        if (m_baseAI == null) transform.position += m_moveDir * (m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed) * dt;   // walks his move direction (a length below 1 walks slower); an AI's walking is not stood in
        if (m_onGround) m_lastGroundTouch = 0f; else m_lastGroundTouch += dt;
        // A body (the player's) is moved by the physics step, gravity on: on the ground it takes this frame's push, in the air it keeps its speed and gets the push on top.
        if (m_body != null) { m_body.useGravity = true; m_body.linearVelocity = m_onGround ? m_currentVel : m_body.linearVelocity + m_currentVel; m_currentVel = Vector3.zero; return; }
        transform.position += m_currentVel * dt;
        m_currentVel = Vector3.zero;
        m_onGround = true;
    }
    /// <summary>
    /// Swimming is never detected in this stub: the flag is cleared each step whatever the water
    /// level, unlike Valheim.
    /// </summary>
    protected virtual void UpdateSwimming(float dt) { m_swimming = false; }
    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_noise = Mathf.Max(m_noise - 10f * dt, IsPlayer() && !IsCrouching() ? 5f : 0f);
        m_seman.Update(dt);
        UpdateSwimming(dt);
        UpdateMotion(dt);
        if (m_body != null) BodyStep(dt);
    }
    // What the physics does with the body: gravity while airborne, moved by its velocity, lifted off when it rises, stopped where it comes down on the ground.
    void BodyStep(float dt)
    {
        if (m_body.isKinematic) return;
        Vector3 v = m_body.linearVelocity;
        if (!m_onGround && m_body.useGravity) v += Physics.gravity * dt;
        Vector3 pos = transform.position + v * dt;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
        if (pos.y <= ground && (!m_onGround || v.y < 0f)) { pos.y = ground; if (!m_onGround) v = Vector3.zero; m_onGround = true; }
        else if (pos.y > ground + 0.1f && v.y != 0f) m_onGround = false;
        transform.position = pos;
        m_body.linearVelocity = v;
    }
}
