// Stand-in for Valheim's StatusEffect (no engine here): a named, timed effect on a character, ticked by SEMan.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_category = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl, m_cooldown;
    public string m_startMessage = "", m_stopMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft, m_stopMessageType = MessageHud.MessageType.TopLeft;
    public EffectList m_startEffects = new EffectList(), m_stopEffects = new EffectList();
    protected Character m_character;
    protected float m_time;
    private int m_nameHash;

    public int NameHash() { if (m_nameHash == 0) m_nameHash = name.GetStableHashCode(); return m_nameHash; }
    public StatusEffect Clone() { StatusEffect c = (StatusEffect)MemberwiseCloneObject(); c.name = name; return c; }
    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage) && character is Player p) p.Message(m_startMessageType, m_startMessage);
        m_startEffects.Create(character.transform.position, Quaternion.identity, character.transform);
    }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
    public virtual void Stop()
    {
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character is Player p) p.Message(m_stopMessageType, m_stopMessage);
        m_stopEffects.Create(m_character.transform.position, Quaternion.identity);
    }
    public virtual void ResetTime() { m_time = 0f; }
    public void SetLevel(int itemLevel, float skillLevel) { }
    public float GetRemaningTime() { return m_ttl - m_time; }
    public virtual string GetTooltipString() { return m_tooltip; }
    public virtual string GetIconText() { return m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : ""; }
    public Character GetCharacter() { return m_character; }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
}
