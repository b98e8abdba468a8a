// Stand-in for Valheim's ZDOMan (no engine here): creates, finds and destroys this world's ZDOs, kept by id and by zone.
using System.Collections.Generic;
using UnityEngine;
public class ZDOMan
{
    public static ZDOMan instance;
    internal static long s_sessionID = 54321987L;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    const int Width = 64;
    readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[Width * Width];
    public ZDOMan() { instance = this; }
    public static long GetSessionID() => s_sessionID;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetOwner(s_sessionID); zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        int i = SectorToIndex(zdo.GetSector());
        if (i >= 0) (m_objectsBySector[i] ??= new List<ZDO>()).Add(zdo);
        return zdo;
    }
    static int SectorToIndex(Vector2s s) { int x = s.x + Width / 2, y = s.y + Width / 2; return x < 0 || y < 0 || x >= Width || y >= Width ? -1 : y * Width + x; }
    internal List<ZDO> All() => new List<ZDO>(m_objectsByID.Values);
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        foreach (var l in m_objectsBySector) l?.Remove(zdo);
        ZNetScene.instance?.ZDODestroyed(zdo);
    }
    void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> seen)
    {
        foreach (var z in m_objectsByID.Values) if (z.GetSector().Equals(sector)) objects.Add(z);
    }
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (var z in m_objectsByID.Values) if (z.GetPrefab() == hash) zdos.Add(z);
        index = 1;
        return true;
    }
}
