// Stand-in for Valheim's ItemStand (no engine here): a stand that holds one item (a trophy on a boss stone), kept in the ZDO.
using System.Collections.Generic;
using UnityEngine;
public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_itemstand";
    public Transform m_attachOther;
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public bool m_canBeRemoved = true;
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>(); }
    ZDO Z => m_nview != null ? m_nview.GetZDO() : null;
    public string GetAttachedItem() => Z != null ? Z.GetString(ZDOVars.s_item) : "";
    public bool HaveAttachment() => GetAttachedItem().Length > 0;
    bool CanAttach(ItemDrop.ItemData item) { return item != null && (m_supportedItems.Count == 0 || m_supportedItems.Exists(i => i != null && i.m_itemData.m_shared.m_name == item.m_shared.m_name)); }
    /// <summary>
    /// This only shows or hides m_attachOther, while the game's ItemStand puts a model of the held
    /// item on the stand.
    /// </summary>
    void SetVisualItem(string itemName, int variant, int quality) { if (m_attachOther) m_attachOther.gameObject.SetActive(itemName.Length > 0); }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || !CanAttach(item) || Z == null) return false;
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        user.GetInventory().RemoveOneItem(item);
        Z.Set(ZDOVars.s_item, prefab); Z.Set(ZDOVars.s_variant, item.m_variant); Z.Set(ZDOVars.s_quality, item.m_quality);
        SetVisualItem(prefab, item.m_variant, item.m_quality);
        return true;
    }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment() || !m_canBeRemoved) return false;
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetAttachedItem()) : null;
        if (prefab != null) user.GetInventory().AddItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone());
        Z.Set(ZDOVars.s_item, "");
        SetVisualItem("", 0, 0);
        return true;
    }
    public string GetHoverText() { return GetHoverName(); }
    public string GetHoverName() { return m_name; }
}
