// Stand-in for Valheim's InventoryGrid (no engine here): one element per cell of an inventory, clicks passed to the callbacks, items dropped into cells.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public bool CanDropDragOntoItem = true;
    Inventory m_inventory;
    readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    void Awake()
    {
        var root = new GameObject("Root", typeof(RectTransform));
        root.transform.SetParent(transform, false);
        m_gridRoot = (RectTransform)root.transform;
    }

    public Inventory GetInventory() { return m_inventory; }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        // Cells are built in code here with bare icon and amount children, whereas Valheim
        // instantiates its element prefab for each cell. The player and dragItem arguments are not
        // used for drawing in this stub.
        if (m_elements.Count != w * h)
        {
            foreach (InventoryElement e in m_elements) Destroy(e.gameObject);
            m_elements.Clear();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var go = new GameObject("InventoryElement", typeof(RectTransform));
                    go.transform.SetParent(m_gridRoot, false);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    var el = go.AddComponent<InventoryElement>();
                    el.Position = new Vector2i(x, y);
                    el.m_tooltip = go.AddComponent<UITooltip>();
                    el.m_icon = new GameObject("icon", typeof(RectTransform)).AddComponent<Image>();
                    el.m_icon.transform.SetParent(go.transform, false);
                    el.m_amount = new GameObject("amount", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                    el.m_amount.transform.SetParent(go.transform, false);
                    m_elements.Add(el);
                }
        }
        foreach (InventoryElement el in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(el.Position.x, el.Position.y);
            el.m_used = item != null;
            el.m_icon.sprite = item != null ? item.GetIcon() : null;
            el.m_tooltip.Set(item != null ? item.m_shared.m_name : "", item != null ? item.GetTooltip() : "");
            el.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
        }
    }

    public void OnLeftClick(Vector2i pos, Modifier mod) { m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod); }
    public void OnRightClick(Vector2i pos) { m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos); }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item) return true;
        if (there != null && (!CanDropDragOntoItem || !there.IsSameType(item))) return false;
        if (fromInventory == m_inventory && amount >= item.m_stack && there == null) { item.m_gridPos = pos; m_inventory.Changed(); return true; }
        if (!m_inventory.AddItem(item, amount, pos.x, pos.y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }
}
