// Stand-in for Valheim's ZNetScene (no engine here): the prefab registry by name hash and the live networked objects by ZDO.
using System.Collections.Generic;
using UnityEngine;
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (var p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    internal void RemoveInstance(ZDO zdo) { m_instances.Remove(zdo); }
    internal void ZDODestroyed(ZDO zdo) { if (m_instances.TryGetValue(zdo, out var v) && v != null) Object.Destroy(v.gameObject); m_instances.Remove(zdo); }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id) { var v = FindInstance(ZDOMan.instance?.GetZDO(id)); return v != null ? v.gameObject : null; }
    public bool HaveInstance(ZDO zdo) => FindInstance(zdo) != null;
    public int NrOfInstances() => m_instances.Count;
    /// <summary>
    /// Always true in this stub, unlike the game, which reports false until the zones around the
    /// point are loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    // Objects come to life for the ZDOs in the zones around the local player, as the game loads its area.
    void Update()
    {
        if (ZDOMan.instance == null || Player.m_localPlayer == null) return;
        Vector2s here = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
        foreach (var zdo in ZDOMan.instance.All())
            if (Mathf.Abs(zdo.GetSector().x - here.x) <= 1 && Mathf.Abs(zdo.GetSector().y - here.y) <= 1 && !m_instances.ContainsKey(zdo)) CreateObject(zdo);
    }
    GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); } finally { ZNetView.m_initZDO = null; }
    }
    public void Destroy(GameObject go)
    {
        var view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null) { var zdo = view.GetZDO(); view.ResetZDO(); m_instances.Remove(zdo); ZDOMan.instance.DestroyZDO(zdo); }
        Object.Destroy(go);
    }
}
