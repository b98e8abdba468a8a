// Stand-in for Valheim's WaterVolume (no engine here): a body of water whose surface stands at the world's water level, with small waves.
using System.Collections.Generic;
using UnityEngine;
public class WaterVolume : MonoBehaviour
{
    static readonly List<WaterVolume> s_instances = new List<WaterVolume>();
    public static List<WaterVolume> Instances => s_instances;
    void Awake() { s_instances.Add(this); }
    void OnDestroy() { s_instances.Remove(this); }
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) + waveFactor * 0.3f * Mathf.Sin(Time.time + point.x * 0.1f);
}
