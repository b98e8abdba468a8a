// Stand-in for Valheim's Inventory (no engine here): a grid of item stacks with real adding, stacking, removing and counting.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private string m_name = "";
    private Sprite m_bkg;
    private int m_width = 8, m_height = 4;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int NrOfItems() { return m_inventory.Count; }
    public int NrOfItemsIncludingStacks() { int n = 0; foreach (ItemDrop.ItemData i in m_inventory) n += i.m_stack; return n; }
    public void GetWornItems(List<ItemDrop.ItemData> worn) { foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability()) worn.Add(i); }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }
    public bool HaveEmptySlot() { return GetEmptySlots() > 0; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public ItemDrop.ItemData GetItemAt(int x, int y) { foreach (ItemDrop.ItemData i in m_inventory) if (i.m_gridPos.x == x && i.m_gridPos.y == y) return i; return null; }
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) { foreach (ItemDrop.ItemData i in m_inventory) if (Matches(i, name, isPrefabName) && (quality < 0 || i.m_quality == quality)) return i; return null; }
    public List<ItemDrop.ItemData> GetEquippedItems() { return m_inventory.FindAll(i => i.m_equipped); }
    public float GetTotalWeight() { float w = 0f; foreach (ItemDrop.ItemData i in m_inventory) w += i.GetWeight(); return w; }
    static bool Matches(ItemDrop.ItemData i, string name, bool isPrefabName) { return isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name; }

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so stacks of every world level are counted
    /// together, unlike Valheim.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if ((name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }
    public bool HaveItem(string name, bool matchWorldLevel = true) { return CountItems(name) > 0; }

    private Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) { int yy = topFirst ? y : m_height - 1 - y; if (GetItemAt(x, yy) == null) return new Vector2i(x, yy); }
        return new Vector2i(-1, -1);
    }
    private ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == name && i.m_quality == quality && i.m_stack < i.m_shared.m_maxStackSize) return i;
        return null;
    }
    /// <summary>
    /// worldLevel is ignored in this stub, so free space is summed over every stack of that name,
    /// whatever its world level or quality.
    /// </summary>
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == name) n += i.m_shared.m_maxStackSize - i.m_stack;
        return n;
    }
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }
    public bool CanAddItem(GameObject prefab, int stack = -1) { ItemDrop d = prefab.GetComponent<ItemDrop>(); return d != null && CanAddItem(d.m_itemData, stack); }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        while (left > 0)
        {
            ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            if (stack == null || stack == item) break;
            int move = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += move; left -= move;
        }
        for (ItemDrop.ItemData part = item; left > 0; part = item.Clone())
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0) break;
            part.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = slot;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (!there.IsSameType(item) || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
        }
        else { item.m_gridPos = pos; m_inventory.Add(item); }
        Changed();
        return true;
    }
    /// <summary>
    /// allowSwap is ignored in this stub. An occupied cell holding another kind of item makes this
    /// call fail, where Valheim can swap the two items.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowSwap = false)
    {
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = Mathf.Min(amount, item.m_stack);
        return AddItem(copy, new Vector2i(x, y));
    }
    public bool AddItem(GameObject prefab, int amount) { return AddPrefab(prefab, amount) != null; }
    private ItemDrop.ItemData AddPrefab(GameObject prefab, int amount)
    {
        ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null) return null;
        ItemDrop.ItemData item = d.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? item : null;
    }
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop.ItemData item = AddPrefab(prefab, stack);
        if (item != null) { item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_pickedUp = pickedUp; }
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item) { bool had = m_inventory.Remove(item); if (had) Changed(); return had; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public bool RemoveOneItem(ItemDrop.ItemData item) { return RemoveItem(item, 1); }
    /// <summary>
    /// worldLevelBased is ignored in this stub.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name || (itemQuality >= 0 && i.m_quality != itemQuality)) continue;
            int take = Mathf.Min(amount, i.m_stack);
            i.m_stack -= take; amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return AddItem(item);
    }
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (amount <= 0 || !AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }
    public void MoveAll(Inventory fromInventory) { foreach (ItemDrop.ItemData i in fromInventory.GetAllItems().ToArray()) MoveItemToThis(fromInventory, i); }
    public void Changed() { m_onChanged?.Invoke(); }

    /// <summary>
    /// Unlike Valheim's save, this stub writes no format version first, so its data and the game's
    /// own saved inventories cannot be read by each other's Load.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : ""); pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_equipped); pkg.Write(i.m_quality); pkg.Write(i.m_variant); pkg.Write(i.m_crafterID); pkg.Write(i.m_crafterName); pkg.Write(i.m_worldLevel); pkg.Write(i.m_pickedUp);
            pkg.Write(i.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            string name = pkg.ReadString(); int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool(); int quality = pkg.ReadInt(); int variant = pkg.ReadInt(); long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString(); int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool();
            Dictionary<string, string> custom = new Dictionary<string, string>();
            int c = pkg.ReadInt();
            for (int j = 0; j < c; j++) custom[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (d == null) continue;
            ItemDrop.ItemData item = d.m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped; item.m_quality = quality; item.m_variant = variant;
            item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp; item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed();
    }
}
