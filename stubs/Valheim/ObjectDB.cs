// Stand-in for Valheim's ObjectDB (no engine here): the item prefabs, recipes and status effects, with name and hash lookups.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }
    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) { return GetItemPrefab(name.GetStableHashCode()); }
    public GameObject GetItemPrefab(int hash) { m_itemByHash.TryGetValue(hash, out GameObject go); return go; }
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        List<ItemDrop> list = new List<ItemDrop>();
        foreach (GameObject go in m_items)
        {
            ItemDrop d = go.GetComponent<ItemDrop>();
            if (d != null && d.m_itemData.m_shared.m_itemType == type && go.name.StartsWith(startWith)) list.Add(d);
        }
        return list;
    }
    public StatusEffect GetStatusEffect(int nameHash) { foreach (StatusEffect se in m_StatusEffects) if (se.NameHash() == nameHash) return se; return null; }
    public Recipe GetRecipe(ItemDrop.ItemData item) { foreach (Recipe r in m_recipes) if (r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r; return null; }
}
