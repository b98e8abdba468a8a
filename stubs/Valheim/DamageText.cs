// Stand-in for Valheim's DamageText (no engine here): each floating number is kept in a list with its timer and dropped when its time is up; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ShowText maps Weak and VeryWeak to Weak, keeps Immune and Normal as they are, and turns every
/// other modifier into Resistant. It then rounds damage up, so 4.2 shows as 5.
/// </summary>
public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }
    public static DamageText instance;
    public float m_textDuration = 1.5f;
    class WorldTextInstance { public Vector3 m_worldPos; public string m_text; public TextType m_type; public float m_timer; public float m_duration; }
    readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void LateUpdate() { foreach (var t in m_worldTexts.ToArray()) if ((t.m_timer += Time.deltaTime) > t.m_duration) m_worldTexts.Remove(t); }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false) { ShowText(type == HitData.DamageModifier.Weak || type == HitData.DamageModifier.VeryWeak ? TextType.Weak : type == HitData.DamageModifier.Immune ? TextType.Immune : type == HitData.DamageModifier.Normal ? TextType.Normal : TextType.Resistant, pos, dmg, player); }
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) { ShowText(type, pos, Mathf.CeilToInt(dmg).ToString(), player); }
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) { m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_text = text, m_type = type, m_duration = m_textDuration }); }
}
