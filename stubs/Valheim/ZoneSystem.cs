// Stand-in for Valheim's ZoneSystem (no engine here): 64 m zones (the ground of those around the player, or poked, loaded as he moves, a placed location's prefab put down with its zone), the world's global keys, ground heights from WorldGenerator, placed locations.
using System.Collections.Generic;
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;
/// <summary>
/// Gives zone ids, ground heights and global keys, and builds a Heightmap terrain object for each
/// zone within two of the local player as he crosses zones, putting down the zone's location prefab
/// on it.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public struct SectorIndex { public int x, y; }
    public class ZoneLocation { public string m_prefabName = ""; public SoftReference<GameObject> m_prefab; public float m_exteriorRadius = 20f; public float m_interiorRadius; }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public float m_zoneSize = 64f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public List<GlobalKeys> m_globalKeysEnums = new List<GlobalKeys>();
    public bool LocationsGenerated => true;
    readonly Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    void Awake() { instance = this; }
    Vector2s m_playerZone = new Vector2s(short.MinValue, short.MinValue);
    // The zones within two of the player's get their ground (a heightmap) as he comes near, as the game loads them.
    void Update()
    {
        if (Player.m_localPlayer == null || GetZone(Player.m_localPlayer.transform.position).Equals(m_playerZone)) return;
        m_playerZone = GetZone(Player.m_localPlayer.transform.position);
        for (int x = -2; x <= 2; x++) for (int z = -2; z <= 2; z++) LoadGround(new Vector2s(m_playerZone.x + x, m_playerZone.y + z));
    }
    void LoadGround(Vector2s zone)
    {
        var at = GetZonePos(zone);
        if (Heightmap.FindHeightmap(at) != null) return;
        var t = new GameObject("Terrain", typeof(Heightmap), typeof(HeightmapCollider)); t.layer = LayerMask.NameToLayer("terrain"); t.transform.position = at;
        // The zone's location comes with it: its prefab (the place and what it holds, e.g. a runestone) stands on the ground at its spot.
        if (m_locationInstances.TryGetValue(zone, out var li) && li.m_location.m_prefab.IsValid)
            Instantiate(li.m_location.m_prefab.Asset, new Vector3(li.m_position.x, GetGroundHeight(li.m_position), li.m_position.z), Quaternion.identity);
    }
    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * 64f, 0f, id.y * 64f);
    public static bool IsLavaPreHeightmap(Vector3 p, float lavaValue) => WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.AshLands && lavaValue < 0f;
    /// <summary>
    /// Every zone counts as loaded here, while Valheim's returns false for zones not yet loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;
    public bool IsZoneLoaded(Vector2s zone) => true;
    bool PokeLocalZone(Vector2s zoneID) { LoadGround(zoneID); return m_generatedZones.Add(zoneID); }
    /// <summary>
    /// The height comes straight from WorldGenerator, or the water level without one, not from a
    /// raycast against loaded terrain as in Valheim.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : m_waterLevel;
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }
    public float GetSolidHeight(Vector3 p) => GetGroundHeight(p);
    /// <summary>
    /// heightMargin is ignored and the call always succeeds, so built pieces never count as solid
    /// ground here.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) { height = GetGroundHeight(p); return true; }
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        // The normal is always straight up and the biome area always Median, whatever the slope.
        p.y = GetGroundHeight(p); normal = Vector3.up; biomeArea = Heightmap.BiomeArea.Median;
        biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.Meadows;
        hmap = Heightmap.FindHeightmap(p);
    }
    static string KeyName(string key) { int i = key.IndexOf(' '); return (i < 0 ? key : key.Substring(0, i)).ToLowerInvariant(); }
    public void SetGlobalKey(string name) { int i = name.IndexOf(' '); m_globalKeysValues[KeyName(name)] = i < 0 ? "" : name.Substring(i + 1); }
    public void SetGlobalKey(GlobalKeys key, float value) { SetGlobalKey(key + " " + value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
    public void SetGlobalKey(GlobalKeys key) { SetGlobalKey(key.ToString()); }
    public void RemoveGlobalKey(string name) { m_globalKeysValues.Remove(KeyName(name)); }
    public void RemoveGlobalKey(GlobalKeys key) { RemoveGlobalKey(key.ToString()); }
    public bool GetGlobalKey(string name) => m_globalKeysValues.ContainsKey(KeyName(name));
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name, out string value) => m_globalKeysValues.TryGetValue(KeyName(name), out value);
    public bool GetGlobalKey(GlobalKeys key, out string value) => GetGlobalKey(key.ToString(), out value);
    public bool GetGlobalKey(GlobalKeys key, out float value) { value = 0f; return GetGlobalKey(key, out string s) && float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value); }
    public List<string> GetGlobalKeys() => m_globalKeysValues.Select(kv => kv.Value.Length == 0 ? kv.Key : kv.Key + " " + kv.Value).ToList();
    public Dictionary<Vector2s, LocationInstance>.ValueCollection GetLocationList() => m_locationInstances.Values;
    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default; float best = float.MaxValue;
        foreach (var li in m_locationInstances.Values)
            if (li.m_location != null && li.m_location.m_prefabName == name && Vector3.Distance(li.m_position, point) < best) { best = Vector3.Distance(li.m_position, point); closest = li; }
        return best < float.MaxValue;
    }
    public bool GetLocationIcon(string name, out Vector3 pos) { bool ok = FindClosestLocation(name, Vector3.zero, out var li); pos = li.m_position; return ok; }
    internal void AddLocation(string prefabName, Vector3 at, GameObject prefab = null) { m_locationInstances[GetZone(at)] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = prefabName, m_prefab = new SoftReference<GameObject>(prefab) }, m_position = at, m_placed = true }; }
}
