// Stand-in for Valheim's Beehive, MapTable, Incinerator, StaticPhysics, RandomSpawn, PickableItem, HoverText and PieceTable (no engine here): small building and world parts the mod looks for.
using System.Collections.Generic;
using UnityEngine;
public class Beehive : MonoBehaviour
{
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public Transform m_spawnPoint;
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview?.Register("RPC_Extract", RPC_Extract); }
    public int GetHoneyLevel() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_level) : 0;
    void RPC_Extract(long caller)
    {
        int n = GetHoneyLevel(); if (n <= 0 || m_honeyItem == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        for (int i = 0; i < n; i++) Instantiate(m_honeyItem.gameObject, m_spawnPoint != null ? m_spawnPoint.position : transform.position, Quaternion.identity);
    }
}
/// <summary>
/// MapTable, Incinerator, StaticPhysics, RandomSpawn and PickableItem only carry fields here and do
/// nothing, where in Valheim they have behaviour.
/// </summary>
public class MapTable : MonoBehaviour { }
public class Incinerator : MonoBehaviour { public GameObject m_lightingAOEs; }
public class StaticPhysics : MonoBehaviour { }
public class RandomSpawn : MonoBehaviour { public float m_chanceToSpawn = 50f; }
public class PickableItem : MonoBehaviour { public ItemDrop m_itemPrefab; public int m_stack = 1; }
public class HoverText : MonoBehaviour, Hoverable { public string m_text = ""; public string GetHoverText() => m_text; public string GetHoverName() => m_text; }
public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new List<GameObject>(); }
