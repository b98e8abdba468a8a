// Stand-in for Valheim's SpawnSystem, SpawnArea and CreatureSpawner (no engine here): what puts creatures into the world.
using System.Collections.Generic;
using UnityEngine;
public class SpawnSystem : MonoBehaviour
{
    [System.Serializable] public class SpawnData { public string m_name = ""; public bool m_enabled = true; public GameObject m_prefab; public Heightmap.Biome m_biome = Heightmap.Biome.Meadows; public int m_minLevel = 1, m_maxLevel = 1; public float m_overrideLevelupChance = -1f, m_levelUpMinCenterDistance; public bool m_huntPlayer; public string m_requiredGlobalKey = ""; }
    void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        if (critter.m_prefab == null) return;
        var go = Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        var c = go.GetComponent<Character>();
        // Picks a level uniformly here and ignores eventSpawner, m_huntPlayer and the level-up
        // fields, where the game raises levels step by step by chance.
        if (c != null && critter.m_maxLevel > 1) c.SetLevel(Random.Range(critter.m_minLevel, critter.m_maxLevel + 1));
    }
}
public class SpawnArea : MonoBehaviour
{
    [System.Serializable] public class SpawnData { public GameObject m_prefab; public float m_weight = 1f; public int m_minLevel = 1, m_maxLevel = 1; }
    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_spawnRadius = 2f;
    bool SpawnOne()
    {
        if (m_prefabs.Count == 0) return false;
        // Ignores m_weight, so every entry is equally likely, unlike the game's weighted pick.
        var d = m_prefabs[Random.Range(0, m_prefabs.Count)];
        if (d.m_prefab == null) return false;
        Instantiate(d.m_prefab, transform.position + Random.insideUnitSphere * m_spawnRadius, Quaternion.identity);
        return true;
    }
}
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f;
    public int m_minLevel = 1, m_maxLevel = 1;
    ZNetView Spawn() { if (m_creaturePrefab == null) return null; var go = Instantiate(m_creaturePrefab, transform.position, transform.rotation); return go.GetComponent<ZNetView>(); }
}
