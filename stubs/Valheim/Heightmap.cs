// Stand-in for Valheim's Heightmap (no engine here): a terrain tile's biome, heights and lava; biome and area enums.
using System;
using System.Collections.Generic;
using UnityEngine;
public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    [Flags] public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
    public static Color m_paintMaskDirt = Color.red;
    public static Color m_paintMaskNothing = Color.black;
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public bool IsDistantLod;
    TerrainComp m_terrainCompiler;
    void Awake() { s_heightmaps.Add(this); }
    void OnDestroy() { s_heightmaps.Remove(this); }
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var h in s_heightmaps) if (h != null && Mathf.Abs(h.transform.position.x - point.x) <= h.m_width * h.m_scale / 2f && Mathf.Abs(h.transform.position.z - point.z) <= h.m_width * h.m_scale / 2f) return h;
        return null;
    }
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps) { foreach (var h in s_heightmaps) if (h != null && Utils.DistanceXZ(h.transform.position, point) <= radius + h.m_width * h.m_scale * 0.71f) heightmaps.Add(h); }
    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.Meadows;
    public Biome GetBiome(Vector3 point) => FindBiome(point);
    public float GetHeight(int x, int y) => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position + new Vector3((x - m_width / 2) * m_scale, 0f, (y - m_width / 2) * m_scale)) : 0f;
    /// <summary>
    /// Reports true even for points off this tile and reads ZoneSystem rather than the tile's own
    /// heights, unlike the game, which returns false outside the tile.
    /// </summary>
    public bool GetHeight(Vector3 worldPos, out float height) { height = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(worldPos) : 0f; return true; }
    /// <summary>
    /// Always 0 here, so no point ever counts as lava, whereas the game reads the tile's lava mask.
    /// </summary>
    public float GetLava(Vector3 worldPos) => 0f;
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainCompiler == null) { var go = new GameObject("_TerrainCompiler"); go.transform.position = transform.position; go.AddComponent<ZNetView>(); m_terrainCompiler = go.AddComponent<TerrainComp>(); }
        return m_terrainCompiler;
    }
    /// <summary>
    /// Empty here, so terrain edits never rebuild the tile, whereas the game queues a rebuild of
    /// its mesh and collider.
    /// </summary>
    public void Poke(float delay, bool paintOnly) { }
}
// The tile's ground as a collider (the game's terrain mesh): a ray from above the tile hits where it first dips under the ground height.
public class HeightmapCollider : MeshCollider
{
    public override bool Raycast(Ray ray, out RaycastHit hit, float max)
    {
        hit = default;
        if (Heightmap.FindHeightmap(ray.origin) != GetComponent<Heightmap>()) return false;
        var zs = ZoneSystem.instance; Vector3 p = ray.origin; float t = 0f, g = zs.GetGroundHeight(p);
        if (p.y <= g) return false;   // from under the ground: the surface is one-sided
        while ((t += Mathf.Max(0.02f, (p.y - g) * 0.5f)) <= Mathf.Min(max, 1000f))
        {
            p = ray.origin + ray.direction * t; g = zs.GetGroundHeight(p);
            if (p.y > g) continue;
            hit = new RaycastHit { point = new Vector3(p.x, g, p.z), normal = new Vector3(g - zs.GetGroundHeight(p + Vector3.right), 1f, g - zs.GetGroundHeight(p + Vector3.forward)).normalized, distance = t, collider = this };
            return true;
        }
        return false;
    }
}
