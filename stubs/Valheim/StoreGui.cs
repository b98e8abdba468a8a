// Stand-in for Valheim's StoreGui (no engine here): the trader's list while open; buying takes coins and gives the item.
using System.Collections.Generic;
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public List<Trader.TradeItem> m_itemList = new List<Trader.TradeItem>();
    Trader m_trader;
    Trader.TradeItem m_selectedItem;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() { return instance != null && instance.m_trader != null; }

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_itemList = trader.GetAvailableItems();
        m_selectedItem = m_itemList.Count > 0 ? m_itemList[0] : null;
    }

    public void Hide() { m_trader = null; m_selectedItem = null; }

    public void SelectItem(int index) { m_selectedItem = index >= 0 && index < m_itemList.Count ? m_itemList[index] : null; }

    public void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || m_selectedItem.m_prefab == null || player == null) return;
        Inventory inv = player.GetInventory();
        if (inv.CountItems("$item_coins") < m_selectedItem.m_price || !inv.CanAddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack)) return;
        inv.RemoveItem("$item_coins", m_selectedItem.m_price);
        inv.AddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack);
        m_selectedItem.m_buyPlayerEffects.Create(player.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.Center, "$msg_bought " + m_selectedItem.m_prefab.m_itemData.m_shared.m_name);
    }
}
