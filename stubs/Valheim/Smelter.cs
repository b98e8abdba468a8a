// Stand-in for Valheim's Smelter (no engine here): ore and fuel queued in the ZDO, turned into bars at the output point.
using System.Collections.Generic;
using UnityEngine;
public class Smelter : MonoBehaviour
{
    [System.Serializable] public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview?.Register<string>("RPC_AddOre", RPC_AddOre); m_nview?.Register("RPC_AddFuel", RPC_AddFuel); m_nview?.Register("RPC_EmptyProcessed", RPC_EmptyProcessed); }
    ZDO Z => m_nview != null ? m_nview.GetZDO() : null;
    public int GetQueueSize() => Z != null ? Z.GetInt(ZDOVars.s_queued) : 0;
    public float GetFuel() => Z != null ? Z.GetFloat(ZDOVars.s_fuel) : 0f;
    void RPC_AddOre(long sender, string name) { if (GetQueueSize() < m_maxOre) { Z.Set("item" + GetQueueSize(), name); Z.Set(ZDOVars.s_queued, GetQueueSize() + 1); } }
    void RPC_AddFuel(long sender) { Z.Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, GetFuel() + 1f)); }
    /// <summary>
    /// Empty here, and queued ore is never smelted at all; the game's Smelter burns fuel to turn
    /// queued ore into bars, and this RPC drops them at the output.
    /// </summary>
    void RPC_EmptyProcessed(long sender) { }
    bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        var conv = item == null ? null : m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (conv == null || GetQueueSize() >= m_maxOre) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddOre", conv.m_from.gameObject.name);
        return true;
    }
}
