// Stand-in for Valheim's Skills (no engine here): skill levels that rise with use and fall on death.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Dodge = 108, Ride = 110, All = 999 }

    public class SkillDef { public SkillType m_skill; public Sprite m_icon; public string m_description = ""; public float m_increseStep = 1f; }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
        public float GetNextLevelRequirement() { return Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f; }
    }

    public float m_DeathLowerFactor = 0.25f;
    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    private void Awake() { m_player = GetComponent<Player>(); }

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill s))
        {
            SkillDef def = m_skills.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
            m_skillData[skillType] = s = new Skill(def);
        }
        return s;
    }
    public float GetSkillLevel(SkillType skillType) { return skillType == SkillType.None ? 0f : GetSkill(skillType).m_level; }
    public float GetSkillFactor(SkillType skillType) { return GetSkillLevel(skillType) / 100f; }
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill s = GetSkill(skillType);
        if (s.Raise(factor) && m_player != null) m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)s.m_level, 0, s.m_info.m_icon);
    }
    public List<Skill> GetSkillList() { return new List<Skill>(m_skillData.Values); }
    public void OnDeath() { LowerAllSkills(m_DeathLowerFactor); }
    public void LowerAllSkills(float factor)
    {
        foreach (Skill s in m_skillData.Values) { s.m_level -= s.m_level * factor; s.m_accumulator = 0f; }
    }
    public void Clear() { m_skillData.Clear(); }
}
