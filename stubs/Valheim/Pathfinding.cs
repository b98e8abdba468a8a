// Stand-in for Valheim's Pathfinding (no engine here, no navmesh): agent settings per walker type; paths are straight lines over the ground.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBrute, HumanoidBigNoSwim, Abomination, SeekerQueen }
    class AgentSettings { public AgentType m_type; public NavMeshBuildSettings m_build; public int m_areaMask = -1; public bool m_canSwim = true; public AgentSettings(AgentType type) { m_type = type; } }
    public static Pathfinding instance;
    readonly List<AgentSettings> m_agentSettings = new List<AgentSettings>();
    void Awake() { instance = this; foreach (AgentType t in System.Enum.GetValues(typeof(AgentType))) AddAgent(t, null); }
    AgentSettings AddAgent(AgentType type, AgentSettings copy)
    {
        while ((int)type + 1 > m_agentSettings.Count) m_agentSettings.Add(null);
        var s = new AgentSettings(type); if (copy != null) { s.m_build = copy.m_build; s.m_areaMask = copy.m_areaMask; s.m_canSwim = copy.m_canSwim; }
        m_agentSettings[(int)type] = s;
        return s;
    }
    AgentSettings GetSettings(AgentType agentType) => (int)agentType < m_agentSettings.Count ? m_agentSettings[(int)agentType] : null;
    static Vector3 Ground(Vector3 p) { if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p); return p; }
    /// <summary>
    /// The path is a straight line, with a point about every four units set on the ground, and it
    /// always succeeds whatever the agent type or obstacles, while the game searches a navmesh.
    /// </summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / 4f));
        for (int i = 0; i <= steps; i++) path.Add(Ground(Vector3.Lerp(from, to, (float)i / steps)));
        return true;
    }
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => true;
    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType) { point = Ground(center); return true; }
}
