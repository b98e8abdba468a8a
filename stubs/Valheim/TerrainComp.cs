// Stand-in for Valheim's TerrainComp, TerrainOp and ClutterSystem (no engine here): per-heightmap terrain edits kept as arrays and saved into the ZDO.
using System.Collections.Generic;
using UnityEngine;
public class TerrainComp : MonoBehaviour
{
    static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    int m_width = 64;
    float[] m_levelDelta, m_smoothDelta;
    bool[] m_modifiedHeight, m_modifiedPaint;
    Color[] m_paintMask;
    bool m_initialized;
    ZNetView m_nview;
    void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        int n = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[n]; m_smoothDelta = new float[n]; m_modifiedHeight = new bool[n]; m_modifiedPaint = new bool[n]; m_paintMask = new Color[n];
        m_initialized = true;
    }
    void OnDestroy() { s_instances.Remove(this); }
    public static TerrainComp FindTerrainCompiler(Vector3 pos) { foreach (var c in s_instances) if (c != null && Mathf.Abs(c.transform.position.x - pos.x) <= 32f && Mathf.Abs(c.transform.position.z - pos.z) <= 32f) return c; return null; }
    void Save(bool clearIfEmpty)
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        var pkg = new ZPackage();
        pkg.Write(m_levelDelta.Length);
        for (int i = 0; i < m_levelDelta.Length; i++) { pkg.Write(m_modifiedHeight[i]); pkg.Write(m_levelDelta[i]); pkg.Write(m_smoothDelta[i]); }
        m_nview.GetZDO().Set(ZDOVars.s_TCData, pkg.GetArray());
    }
}
public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
    void Awake() { if (m_forceDisableTerrainOps) return; var h = Heightmap.FindHeightmap(transform.position); if (h != null) h.GetAndCreateTerrainCompiler(); }
}
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    void Awake() { instance = this; }
    GameObject m_grassRoot;
    /// <summary>
    /// This stub leaves the grass as it is, unlike the game, where ResetGrass clears the clutter
    /// patches within radius of center so they regrow over the edited terrain.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) { }
}
