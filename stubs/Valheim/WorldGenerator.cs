// Stand-in for Valheim's WorldGenerator (no engine here): a plain made-up world, biome rings round the centre (with meadow patches out in them) and gentle hills.
using UnityEngine;
public class WorldGenerator
{
    public static WorldGenerator instance;
    readonly int m_seed;
    public WorldGenerator(World world) { m_seed = world != null ? world.m_seed : 0; instance = this; }
    public int GetSeed() => m_seed;
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    /// <summary>
    /// oceanLevel and waterAlwaysOcean are ignored in this stub, so a point becomes Ocean only
    /// beyond 10000 from the centre; Valheim's GetBiome also makes low-lying points Ocean.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float d = new Vector2(wx, wy).magnitude;
        if (d > 10000f) return Heightmap.Biome.Ocean;
        if (IsAshlands(wx, wy)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(wx, wy)) return Heightmap.Biome.DeepNorth;
        if (d < 7000f && Mathf.PerlinNoise(wx * 0.001f, wy * 0.001f) > 0.7f) return Heightmap.Biome.Meadows;
        return d < 1000f ? Heightmap.Biome.Meadows : d < 2500f ? Heightmap.Biome.BlackForest : d < 4000f ? Heightmap.Biome.Swamp
             : d < 5500f ? Heightmap.Biome.Mountain : d < 7000f ? Heightmap.Biome.Plains : Heightmap.Biome.Mistlands;
    }
    public Heightmap.Biome GetBiomeSector(Vector3 point, bool sectorOnly = false) => GetBiome(point);
    public float GetHeight(float wx, float wy) => 32f + 4f * Mathf.Sin(wx * 0.01f) * Mathf.Cos(wy * 0.01f) + (GetBiome(wx, wy) == Heightmap.Biome.Mountain ? 60f : 0f);
    public static bool IsAshlands(float x, float y) => y < -7500f;
    public static bool IsDeepnorth(float x, float y) => y > 7500f;
    public static float GetForestFactor(Vector3 pos) => Mathf.PerlinNoise(pos.x * 0.01f, pos.z * 0.01f);
}
