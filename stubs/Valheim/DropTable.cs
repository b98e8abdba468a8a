// Stand-in for Valheim's DropTable and DropOnDestroyed (no engine here): weighted item drops rolled with Unity's Random.
using System;
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// Each drop is picked uniformly and m_weight is never read, unlike the game's weighted roll. Stack
/// bounds below 1 count as 1.
/// </summary>
[Serializable]
public class DropTable
{
    [Serializable] public struct DropData { public GameObject m_item; public int m_stackMin; public int m_stackMax; public float m_weight; }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n; i++) { var d = m_drops[UnityEngine.Random.Range(0, m_drops.Count)]; int k = UnityEngine.Random.Range(Math.Max(1, d.m_stackMin), Math.Max(1, d.m_stackMax) + 1); for (int j = 0; j < k; j++) list.Add(d.m_item); }
        return list;
    }
}
public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public void OnDestroyed() { foreach (var go in m_dropWhenDestroyed.GetDropList()) if (go != null) Instantiate(go, transform.position + Vector3.up * 0.5f, Quaternion.identity); }
}
