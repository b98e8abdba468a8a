// Stand-in for Valheim's Location, DungeonGenerator, DungeonDB, Room and RoomConnection (no engine here): placed places and dungeons, found by where they stand.
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;
public class Location : MonoBehaviour
{
    static readonly List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;
    public bool m_noBuild = true;
    public bool m_hasInterior;
    public DungeonGenerator m_generator;
    void Awake() { s_allLocations.Add(this); }
    void OnDestroy() { s_allLocations.Remove(this); }
    /// <summary>
    /// checkDungeons is ignored here, so any location within its exterior radius on the flat ground
    /// matches, while the game also tells dungeon interiors apart.
    /// </summary>
    public static Location GetLocation(Vector3 point, bool checkDungeons = true) { foreach (var l in s_allLocations) if (l != null && Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius) return l; return null; }
    public static Location GetZoneLocation(Vector3 point) { var zone = ZoneSystem.GetZone(point); foreach (var l in s_allLocations) if (l != null && ZoneSystem.GetZone(l.transform.position) == zone) return l; return null; }
    public static bool IsInsideLocation(Vector3 point, float distance) { foreach (var l in s_allLocations) if (l != null && Utils.DistanceXZ(l.transform.position, point) < distance) return true; return false; }
    public static bool IsInsideNoBuildLocation(Vector3 point) { foreach (var l in s_allLocations) if (l != null && l.m_noBuild && Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius) return true; return false; }
}
public class Room : MonoBehaviour
{
    [System.Flags] public enum Theme { None = 0, Crypt = 1, SunkenCrypt = 2, Cave = 4, ForestCrypt = 8, GoblinCamp = 16, MeadowsVillage = 32, MeadowsFarm = 64, DvergerTown = 128, DvergerBoss = 256, ForestCryptHildir = 512, CaveHildir = 1024, PlainsFortHildir = 2048, AshlandRuins = 4096, FortressRuins = 8192 }
    public Vector3Int m_size = new Vector3Int(8, 4, 8);
    public Theme m_theme;
    public bool m_entrance, m_endCap, m_divider, m_enabled = true;
    public int m_endCapPrio, m_minPlaceOrder;
    public float m_weight = 1f;
    public RoomConnection[] GetConnections() => GetComponentsInChildren<RoomConnection>(true);
}
public class RoomConnection : MonoBehaviour { public string m_type = ""; public bool m_entrance; public bool m_allowDoor = true; }
public class DungeonGenerator : MonoBehaviour
{
    public enum Algorithm { Dungeon, CampGrid, CampRadial }
    public Algorithm m_algorithm;
    public Room.Theme m_themes = Room.Theme.Crypt;
    public int m_minRooms = 3, m_maxRooms = 10, m_minRequiredRooms;
    public List<string> m_requiredRooms = new List<string>();
    public float m_doorChance = 0.5f;
    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);
    public bool m_useCustomInteriorTransform;
    public bool m_addBaseSeedToRandomSpawn;
}
public class DungeonDB : MonoBehaviour
{
    public class RoomData { public SoftReference<GameObject> m_prefab; public Room.Theme m_theme; public bool m_enabled = true; public Room RoomInPrefab => m_prefab.Asset != null ? m_prefab.Asset.GetComponent<Room>() : null; }
    public static DungeonDB instance;
    /// <summary>
    /// Nothing ever fills this list, so GetRooms always returns an empty list here, while the
    /// game's DungeonDB lists the rooms it loads.
    /// </summary>
    readonly List<RoomData> m_rooms = new List<RoomData>();
    void Awake() { instance = this; }
    public static List<RoomData> GetRooms() => instance != null ? instance.m_rooms : new List<RoomData>();
}
