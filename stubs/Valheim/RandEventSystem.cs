// Stand-in for Valheim's RandEventSystem and RandomEvent (no engine here): raids picked on a timer near players, one active at a time.
using System.Collections.Generic;
using UnityEngine;
[System.Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public bool m_nearBaseOnly = true;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public string m_startMessage = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public float m_eventRange = 96f;
    public Vector3 m_pos;
    public float m_time;
    public RandomEvent Clone() { var e = (RandomEvent)MemberwiseClone(); e.m_spawn = new List<SpawnSystem.SpawnData>(m_spawn); return e; }
}
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public float m_eventIntervalMin = 46f;
    public float m_eventChance = 20f;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    float m_eventTimer;
    RandomEvent m_randomEvent;
    RandomEvent m_activeEvent;
    void Awake() { instance = this; }
    /// <summary>
    /// An event here only runs out its time; nothing spawns the creatures in m_spawn, which
    /// Valheim's spawn system does while the event is active.
    /// </summary>
    void FixedUpdate() { UpdateRandomEvent(Time.fixedDeltaTime); if (m_randomEvent != null && (m_randomEvent.m_time += Time.fixedDeltaTime) > m_randomEvent.m_duration) m_randomEvent = null; m_activeEvent = m_randomEvent; }
    void UpdateRandomEvent(float dt)
    {
        if (Game.m_eventRate <= 0f) return;
        m_eventTimer += dt * Game.m_eventRate;
        if (m_eventTimer <= m_eventIntervalMin * 60f) return;
        m_eventTimer = 0f;
        if (Random.Range(0f, 100f) > m_eventChance) return;
        var possible = GetPossibleRandomEvents();
        if (possible.Count > 0) { var pick = possible[Random.Range(0, possible.Count)]; SetRandomEvent(pick.Key, pick.Value); }
    }
    List<KeyValuePair<RandomEvent, Vector3>> GetPossibleRandomEvents()
    {
        var list = new List<KeyValuePair<RandomEvent, Vector3>>();
        var players = ZNet.instance != null ? ZNet.instance.GetPlayerList() : new List<ZNet.PlayerInfo>();
        foreach (var ev in m_events)
        {
            if (!ev.m_enabled || !ev.m_random || !HaveGlobalKeys(ev)) continue;
            var points = GetValidEventPoints(ev, players);
            if (points.Count > 0) list.Add(new KeyValuePair<RandomEvent, Vector3>(ev, points[Random.Range(0, points.Count)]));
        }
        return list;
    }
    bool HaveGlobalKeys(RandomEvent ev) => ZoneSystem.instance == null || (ev.m_requiredGlobalKeys.TrueForAll(k => ZoneSystem.instance.GetGlobalKey(k)) && !ev.m_notRequiredGlobalKeys.Exists(k => ZoneSystem.instance.GetGlobalKey(k)));
    List<Vector3> GetValidEventPoints(RandomEvent ev, List<ZNet.PlayerInfo> characters)
    {
        var points = new List<Vector3>();
        // Takes every player in the event's biome; m_nearBaseOnly is not read, while Valheim's
        // RandEventSystem then keeps only players near a base.
        foreach (var c in characters) if (WorldGenerator.instance == null || (WorldGenerator.instance.GetBiome(c.m_position) & ev.m_biome) != 0) points.Add(c.m_position);
        return points;
    }
    bool IsInsideRandomEventArea(RandomEvent re, Vector3 position) { return re != null && Utils.DistanceXZ(position, re.m_pos) < re.m_eventRange; }
    void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev?.Clone(); if (m_randomEvent == null) return;
        m_randomEvent.m_pos = pos; m_randomEvent.m_time = 0f;
        if (m_randomEvent.m_startMessage.Length > 0 && MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, m_randomEvent.m_startMessage);
    }
    public void SetRandomEventByName(string name, Vector3 pos) { SetRandomEvent(m_events.Find(e => e.m_name == name), pos); m_activeEvent = m_randomEvent; }
    public RandomEvent GetActiveEvent() => m_activeEvent;
    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
}
