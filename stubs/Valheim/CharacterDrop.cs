// Stand-in for Valheim's CharacterDrop (no engine here): what a creature drops on death, rolled by chance and amount.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each Drop is rolled on its own against m_chance, and its amount is scaled by the character's
/// level (a missing Character counts as level 1). A stackable item is spawned once as a single
/// stack of the remaining amount.
/// </summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true, m_levelMultiplierNotAmount;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;
    private Character m_character;

    private void Start() { m_character = GetComponent<Character>(); }
    public void OnDeath() { DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f); }
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int n = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier && !d.m_levelMultiplierNotAmount) n *= level;
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return list;
    }
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> kv in drops)
            for (int i = 0; i < kv.Value; i++)
            {
                GameObject go = Instantiate(kv.Key, centerPos + UnityEngine.Random.insideUnitSphere * dropArea, Quaternion.identity);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item != null && item.m_itemData.m_shared.m_maxStackSize > 1 && kv.Value - i > 1) { item.SetStack(kv.Value - i); break; }
            }
    }
}
