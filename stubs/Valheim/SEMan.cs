// Stand-in for Valheim's SEMan (no engine here): a character's status effects, added, ticked, expired and removed.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode(), s_statusEffectFreezing = "Freezing".GetStableHashCode(), s_statusEffectFrost = "Frost".GetStableHashCode(),
        s_statusEffectPoison = "Poison".GetStableHashCode(), s_statusEffectWet = "Wet".GetStableHashCode(), s_statusEffectSmoked = "Smoked".GetStableHashCode(), s_statusEffectCold = "Cold".GetStableHashCode(),
        s_statusEffectRested = "Rested".GetStableHashCode();
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private Character m_character;

    public SEMan(Character character) { m_character = character; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se != null) { if (resetTime) se.ResetTime(); return se; }
        StatusEffect proto = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return proto == null ? null : AddStatusEffect(proto, false, itemLevel, skillLevel);
    }
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int bonus = 0)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        return se != null && RemoveStatusEffect(se, quiet);
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        if (!quiet) se.Stop();
        return true;
    }
    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }
    public bool HaveStatusEffect(string name) { return HaveStatusEffect(name.GetStableHashCode()); }
    public StatusEffect GetStatusEffect(int nameHash) { foreach (StatusEffect se in m_statusEffects) if (se.NameHash() == nameHash) return se; return null; }
    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain);
        if (drain < 0f) drain = 0f;
    }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    /// <summary>
    /// Both are empty here, so status effects never change stagger or the timed-block bonus; the
    /// game's SEMan passes these values through every active effect.
    /// </summary>
    public void ModifyStagger(float baseValue, ref float use) { }
    public void ModifyTimedBlockBonus(ref float bonus) { }
}
