// Stand-in for Valheim's WearNTear (no engine here): a building piece's health, damage, repair and breaking.
using System;
using UnityEngine;
public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    public float m_health = 100f;
    public MaterialType m_materialType;
    public GameObject m_new, m_worn, m_broken;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();
    public Action m_onDestroyed;
    public Action m_onDamaged;
    ZNetView m_nview;
    float m_healthPercentage = 1f;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
    float Health { get => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health * m_healthPercentage; set { if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_health, value); m_healthPercentage = Mathf.Clamp01(value / m_health); } }
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(Health / m_health) : 1f;
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    /// <summary>
    /// The hit's plain total is taken off at once in this stub, unlike the game, which routes the
    /// hit through an RPC to the owner and scales it by the piece's damage modifiers first.
    /// </summary>
    public void Damage(HitData hit) { RPC_Damage(0L, hit); }
    void RPC_Damage(long sender, HitData hit) { if (ApplyDamage(hit.GetTotalDamage())) { m_onDamaged?.Invoke(); m_hitEffect.Create(transform.position, Quaternion.identity); } }
    public bool ApplyDamage(float damage)
    {
        if (Health <= 0f) return false;
        Health = Health - damage;
        UpdateVisual(true);
        if (Health <= 0f) Destroy();
        return true;
    }
    public bool Repair() { if (Health >= m_health) return false; Health = m_health; UpdateVisual(true); return true; }
    public void Destroy() { m_onDestroyed?.Invoke(); m_destroyedEffect.Create(transform.position, transform.rotation); if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject); }
    void UpdateWear() { m_healthPercentage = GetHealthPercentage(); }
    void UpdateVisual(bool triggerEffects) { m_healthPercentage = GetHealthPercentage(); if (m_new) m_new.SetActive(m_healthPercentage > 0.75f); if (m_worn) m_worn.SetActive(m_healthPercentage <= 0.75f && m_healthPercentage > 0.25f); if (m_broken) m_broken.SetActive(m_healthPercentage <= 0.25f); }
}
