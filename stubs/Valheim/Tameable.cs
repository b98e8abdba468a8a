// Stand-in for Valheim's Tameable (no engine here): taming time that runs down while fed (both kept in the ZDO), then the creature is tamed.
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f, m_tamingTime = 1800f;
    public EffectList m_tamedEffect = new EffectList(), m_sootheEffect = new EffectList(), m_petEffect = new EffectList();
    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        if (m_monsterAI != null) m_monsterAI.m_onConsumedItem = OnConsumedItem;   // what it eats feeds it
        InvokeRepeating("TamingUpdate", 3f, 3f);
    }
    private void TamingUpdate()
    {
        if (m_character == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsTamed() || IsHungry()) return;
        DecreaseRemainingTime(3f);
        if (GetRemainingTime() <= 0f) Tame();
    }
    private void DecreaseRemainingTime(float time) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, GetRemainingTime() - time)); }
    public bool IsTamed() { return m_character != null && m_character.IsTamed(); }
    public bool HaveRider() { Sadle s = GetComponentInChildren<Sadle>(); return s != null && s.HaveValidUser(); }
    public float GetRemainingTime() { return m_nview == null || !m_nview.IsValid() ? 0f : m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime); }
    public float GetTameness() { return m_tamingTime <= 0f ? 100f : 100f * (1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)); }
    // Hungry when its last meal (world time, in the ZDO) is longer ago than a meal lasts.
    public bool IsHungry() { return m_nview != null && m_nview.IsValid() && (ZNet.instance.GetTime() - new System.DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L))).TotalSeconds > m_fedDuration; }
    public void OnConsumedItem(ItemDrop item) { if (IsHungry()) m_sootheEffect.Create(transform.position, transform.rotation); m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks); }
    public void Tame()
    {
        if (m_character == null || m_character.IsTamed()) return;
        if (m_monsterAI != null) m_monsterAI.MakeTame(); else m_character.SetTamed(true);
        m_tamedEffect.Create(transform.position, transform.rotation);
        Player p = Player.GetClosestPlayer(transform.position, 30f);
        if (p != null) { p.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone"); p.AddStat(PlayerStatType.CreatureTamed); }
    }
    /// <summary>
    /// Only pets the creature here; the game's Tameable also switches a commandable creature
    /// between following the user and staying.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_character == null || !m_character.IsTamed()) return false;
        m_petEffect.Create(transform.position, transform.rotation);
        if (user is Player p) p.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " $hud_tamelove");
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public string GetHoverText() { return m_character == null ? "" : m_character.GetHoverName() + (m_character.IsTamed() ? " ( $hud_tame )" : " ( $hud_tameness " + (int)GetTameness() + "% )"); }
    public string GetHoverName() { return m_character == null ? "" : m_character.GetHoverName(); }
}
