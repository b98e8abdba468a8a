// Stand-in for Valheim's EffectArea (no engine here): spheres that mark heat, fire, player bases and no-monster zones.
using System.Collections.Generic;
using UnityEngine;
public class EffectArea : MonoBehaviour
{
    [System.Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public float m_radius = 5f;
    void Awake() { s_allAreas.Add(this); }
    void OnDestroy() { s_allAreas.Remove(this); }
    /// <summary>
    /// Coverage here is a plain sphere of m_radius around the area's position, whereas the game
    /// tests physics overlap against the area's collider.
    /// </summary>
    bool Covers(Vector3 p, float extra) => Vector3.Distance(transform.position, p) <= m_radius + extra;
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) { foreach (var a in s_allAreas) if (a != null && (a.m_type & type) != 0 && a.Covers(p, radius)) return a; return null; }
    public static bool IsPointPlus025InsideBurningArea(Vector3 p) => IsPointInsideArea(p + Vector3.up * 0.25f, Type.Burning) != null;
    public static int GetBaseValue(Vector3 p, float radius) { int n = 0; foreach (var a in s_allAreas) if (a != null && (a.m_type & Type.PlayerBase) != 0 && a.Covers(p, radius)) n++; return n; }
    public static EffectArea IsPointInsideNoMonsterArea(Vector3 p) { return IsPointInsideArea(p, Type.NoMonsters); }
    public static EffectArea IsPointCloseToNoMonsterArea(Vector3 p, float maxDistance = 10f) { return IsPointInsideArea(p, Type.NoMonsters, maxDistance); }
}
