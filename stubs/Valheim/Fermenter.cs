// Stand-in for Valheim's Fermenter (no engine here): takes one mead base and gives its mead after the fermentation time.
using System.Collections.Generic;
using UnityEngine;
public class Fermenter : MonoBehaviour
{
    [System.Serializable] public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview?.Register<int>("RPC_AddItem", RPC_AddItem); m_nview?.Register("RPC_Tap", RPC_Tap); }
    void RPC_AddItem(long sender, int prefabHash) { var z = m_nview.GetZDO(); if (z.GetInt(ZDOVars.s_content) != 0) return; z.Set(ZDOVars.s_content, prefabHash); z.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks); }
    /// <summary>
    /// Tapping here only clears the content, without checking that fermentation is done and without
    /// spawning mead at m_outputPoint, unlike the game, which drops the converted items when ready.
    /// </summary>
    void RPC_Tap(long sender) { m_nview.GetZDO().Set(ZDOVars.s_content, 0); }
    bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        var conv = item == null ? null : m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (conv == null || m_nview.GetZDO().GetInt(ZDOVars.s_content) != 0) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", conv.m_from.gameObject.name.GetStableHashCode());
        return true;
    }
}
