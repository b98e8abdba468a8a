// Stand-in for Valheim's ZDO (no engine here): a networked object's data, typed values kept by key hash, owner, place and prefab.
using System.Collections.Generic;
using UnityEngine;
public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    public uint OwnerRevision;
    long m_owner;
    int m_prefab;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();
    readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();
    public ZDO() { }
    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; OwnerRevision++; } }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; }
    public Vector3 GetPosition() => m_position;
    /// <summary>
    /// In this stub this only stores the point; Valheim's SetPosition also moves the ZDO into its
    /// new sector's list, so lookups by zone follow it.
    /// </summary>
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; }
    public void SetDistant(bool distant) { Distant = distant; }
    public ZDOID GetZDOID() => m_uid;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

    /// <summary>
    /// Every Set bumps DataRevision in this stub, even when the stored value is unchanged; Valheim
    /// raises the revision only when the value really changes.
    /// </summary>
    void Changed() { DataRevision++; }
    /// <summary>
    /// The byte layout is this stub's own, matched only by Deserialize below, and is not Valheim's
    /// ZDO package format; Distant, Type and both revision counters are not written.
    /// </summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(m_owner); pkg.Write(m_position); pkg.Write(m_rotation); pkg.Write(Persistent);
        pkg.Write(m_ints.Count); foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_floats.Count); foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count); foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count); foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vecs.Count); foreach (var kv in m_vecs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count); foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_bytes.Count); foreach (var kv in m_bytes) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }
    // Stand-in only: takes what another machine sent (Serialize's layout), as the game's ZDO sync does.
    internal void Deserialize(ZPackage pkg)
    {
        m_uid = pkg.ReadZDOID(); m_prefab = pkg.ReadInt(); m_owner = pkg.ReadLong(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion(); Persistent = pkg.ReadBool();
        Read(pkg, m_ints, p => p.ReadInt()); Read(pkg, m_floats, p => p.ReadSingle()); Read(pkg, m_longs, p => p.ReadLong()); Read(pkg, m_strings, p => p.ReadString());
        Read(pkg, m_vecs, p => p.ReadVector3()); Read(pkg, m_quats, p => p.ReadQuaternion()); Read(pkg, m_bytes, p => p.ReadByteArray());
    }
    static void Read<T>(ZPackage pkg, Dictionary<int, T> d, System.Func<ZPackage, T> read) { d.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); d[k] = read(pkg); } }
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; Changed(); }
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(int hash, string value) { m_strings[hash] = value; Changed(); }
    public void Set(int hash, bool value, bool okForNotOwner = false) { Set(hash, value ? 1 : 0); }
    public void Set(int hash, Vector3 value) { m_vecs[hash] = value; Changed(); }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; Changed(); }
    public static KeyValuePair<int, int> GetHashZDOID(string name) => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id) { m_longs[hashPair.Key] = id.UserID; m_longs[hashPair.Value] = id.ID; Changed(); }
    public void Set(int hash, byte[] value) { m_bytes[hash] = value; Changed(); }
    public void Set(string name, int value, bool okForNotOwner = false) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, ZDOID value) { Set(GetHashZDOID(name), value); }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }
    static T Get<T>(Dictionary<int, T> d, int hash, T def) => d.TryGetValue(hash, out T v) ? v : def;
    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(m_vecs, hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(m_quats, hash, defaultValue);
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair) => m_longs.TryGetValue(hashPair.Key, out long u) ? new ZDOID(u, (uint)GetLong(hashPair.Value)) : ZDOID.None;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_bytes, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
}
