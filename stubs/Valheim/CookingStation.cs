// Stand-in for Valheim's CookingStation (no engine here): slots that cook raw items into food over time, kept in the ZDO.
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// Only the ZDO owner advances the slots, and each slot keeps an item name and a timer in the ZDO.
/// A slot is done once its name has no conversion. Unlike the game, items never burn into
/// m_overCookedItem and m_useFuel is never read, so Status.Burnt never comes up.
/// </summary>
public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { NotDone, Done, Burnt }
    [System.Serializable] public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public float m_cookTime = 10f; }
    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public Transform[] m_slots = new Transform[0];
    public bool m_requireFire = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public Transform m_roofCheckPoint;
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview?.Register<string>("RPC_AddItem", RPC_AddItem); m_nview?.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem); }
    ZDO Z => m_nview != null ? m_nview.GetZDO() : null;
    void Update()
    {
        if (Z == null || !m_nview.IsOwner() || m_requireFire && !IsFireLit()) return;   // it cooks over a burning fire
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Z.GetString("slot" + i); if (item.Length == 0) continue;
            float t = Z.GetFloat("slot" + i, 0f) + Time.deltaTime; Z.Set("slot" + i, t);
            var conv = GetItemConversion(item);
            if (conv != null && t > conv.m_cookTime) { Z.Set("slot" + i, conv.m_to.gameObject.name); Z.Set("slot" + i, 0f); }
        }
    }
    int GetFreeSlot() { for (int i = 0; i < m_slots.Length; i++) if (Z.GetString("slot" + i).Length == 0) return i; return -1; }
    bool IsFireLit() => EffectArea.IsPointPlus025InsideBurningArea(transform.position);
    ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    bool HaveDoneItem() { for (int i = 0; i < m_slots.Length; i++) { string s = Z?.GetString("slot" + i) ?? ""; if (s.Length > 0 && GetItemConversion(s) == null) return true; } return false; }
    Status NextItemStatus() { return HaveDoneItem() ? Status.Done : Status.NotDone; }
    void RPC_AddItem(long sender, string itemName) { for (int i = 0; i < m_slots.Length; i++) if (Z.GetString("slot" + i).Length == 0) { Z.Set("slot" + i, itemName); Z.Set("slot" + i, 0f); return; } }
    void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        for (int i = 0; i < m_slots.Length; i++) { string s = Z.GetString("slot" + i); if (s.Length > 0 && GetItemConversion(s) == null) { Z.Set("slot" + i, ""); var p = ZNetScene.instance.GetPrefab(s); if (p != null) Instantiate(p, userPoint, Quaternion.identity); return; } }
    }
    bool OnInteract(Humanoid user)
    {
        if (HaveDoneItem()) { m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position, 1); return true; }
        return false;
    }
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && OnInteract(user);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var conv = m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (conv == null) return false;
        if (m_requireFire && !IsFireLit()) { user.Message(MessageHud.MessageType.Center, "$msg_needfire"); return false; }
        if (GetFreeSlot() < 0) { user.Message(MessageHud.MessageType.Center, "$msg_nocookroom"); return false; }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", conv.m_from.gameObject.name);
        return true;
    }
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}
