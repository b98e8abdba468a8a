// Stand-in for Valheim's Pickable and Plant (no engine here): a bush to pick that regrows, and a sapling that grows in time.
using UnityEngine;
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public string m_overrideName = "";
    ZNetView m_nview;
    bool m_picked;
    void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview == null || m_nview.GetZDO() == null) return; m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked); m_nview.Register<int>("RPC_Pick", RPC_Pick); }
    public int GetEnabled => m_itemPrefab != null ? 1 : 0;
    public bool CanBePicked() => !m_picked && m_itemPrefab != null;
    void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        for (int i = 0; i < m_amount + bonus; i++) Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        m_picked = true; m_nview.GetZDO().Set(ZDOVars.s_picked, true); m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        // Nothing here resets m_picked, so a bush never regrows; Valheim's Pickable regrows after
        // m_respawnTimeMinutes.
        if (m_respawnTimeMinutes <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
    public bool Interact(Humanoid character, bool repeat, bool alt) { if (repeat || !CanBePicked()) return false; m_nview.InvokeRPC("RPC_Pick", 0); if (character is Player p) p.AddStat(PlayerStatType.PickedItems); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => m_overrideName.Length > 0 ? m_overrideName : m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? m_itemPrefab.name : name;
}
/// <summary>
/// This Plant never grows; Valheim's Plant becomes its grown prefab once its growth time has
/// passed.
/// </summary>
public class Plant : MonoBehaviour
{
    public string m_name = "Plant";
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0L) m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks); }
    double TimeSincePlanted() { return m_nview == null || m_nview.GetZDO() == null ? 0.0 : (ZNet.instance.GetTime() - new System.DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime))).TotalSeconds; }
}
