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
        m_synced.Remove(zdo.m_uid);
        if (!m_receiving && ZNet.Linked) ZNet.Send(0L, p => { p.Write((byte)3); p.Write(zdo.m_uid); });   // the other machines drop it too
        ZNetScene.instance?.ZDODestroyed(zdo);
    }

    // Stand-in only: the ZDO sync. Each frame this machine sends the objects that changed here since it last sent
    // or got them (values, place, turn, owner); what comes from another machine is taken whole.
    readonly Dictionary<ZDOID, (uint rev, long owner, Vector3 pos, Quaternion rot)> m_synced = new Dictionary<ZDOID, (uint, long, Vector3, Quaternion)>();
    bool m_receiving;
    static (uint, long, Vector3, Quaternion) State(ZDO z) => (z.DataRevision, z.GetOwner(), z.GetPosition(), z.GetRotation());
    static byte[] Message(ZDO z) { var p = new ZPackage(); p.Write((byte)2); p.Write(z.DataRevision); z.Serialize(p); return p.GetArray(); }
    internal void Flush(System.Action<byte[]> send)
    {
        foreach (var z in All()) { var s = State(z); if (m_synced.TryGetValue(z.m_uid, out var was) && was.Equals(s)) continue; m_synced[z.m_uid] = s; send(Message(z)); }
    }
    internal void SendAll(System.Action<byte[]> send) { foreach (var z in All()) { m_synced[z.m_uid] = State(z); send(Message(z)); } }
    internal void Received(ZPackage pkg)
    {
        uint rev = pkg.ReadUInt(); int at = pkg.GetPos(); var id = pkg.ReadZDOID(); pkg.SetPos(at);
        bool fresh = !m_objectsByID.TryGetValue(id, out var zdo);
        if (fresh) zdo = new ZDO();
        zdo.Deserialize(pkg); zdo.DataRevision = rev;
        if (fresh) { m_objectsByID[id] = zdo; int i = SectorToIndex(zdo.GetSector()); if (i >= 0) (m_objectsBySector[i] ??= new List<ZDO>()).Add(zdo); }
        m_synced[id] = State(zdo);
    }
    internal void Gone(ZDOID id)
    {
        var zdo = GetZDO(id); if (zdo == null) return;
        m_receiving = true;
        try { var go = ZNetScene.instance?.FindInstance(id); if (go != null) ZNetScene.instance.Destroy(go); else DestroyZDO(zdo); }
        finally { m_receiving = false; }
    }
    void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> seen)
    {
        foreach (var z in m_objectsByID.Values) if (z.GetSector().Equals(sector)) objects.Add(z);
    }
    /// <summary>
    /// Gathers every match in one call and returns true at once, unlike the game, which scans a few
    /// sectors per call, moves index along and returns false until it is done; a loop that calls
    /// until true ends after one pass here.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (var z in m_objectsByID.Values) if (z.GetPrefab() == hash) zdos.Add(z);
        index = 1;
        return true;
    }
}
