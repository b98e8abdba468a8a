// Stand-in for Valheim's ZNet (no engine here): the session, here always the server of a single-player game with optional joined peers.
using System.Collections.Generic;
using UnityEngine;
public class ZNet : MonoBehaviour
{
    public struct PlayerInfo { public string m_name; public string m_host; public ZDOID m_characterID; public bool m_publicPosition; public Vector3 m_position; }
    public class SimulationSettings { public int TotalSimulationDistance = 4; }
    public static ZNet instance;
    public static World World { get; set; }
    public static bool m_openServer = true;
    bool m_isServer = true;
    double m_netTime = 2040.0;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();
    void Awake() { instance = this; if (ZDOMan.instance == null) new ZDOMan(); if (ZRoutedRpc.instance == null) new ZRoutedRpc(); }
    void Update() { m_netTime += Time.deltaTime; for (int n = m_sent.Count; n > 0; n--) { var (uid, call) = m_sent.Dequeue(); HostRun(uid, call); } }
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public static long GetUID() => ZDOMan.GetSessionID();
    public long GetWorldUID() => World != null ? World.m_uid : 0L;
    public string GetWorldName() => World != null ? World.m_name : "";
    public System.DateTime GetTime() => new System.DateTime(2040, 1, 1).AddSeconds(m_netTime);
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) { m_netTime = time; }
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetPeerByPlayerName(string name) => m_peers.Find(p => p.m_playerName == name);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server) ?? new ZNetPeer(s_home.session, s_home.player != null ? s_home.player.GetPlayerName() : "", "server") { m_server = true };
    static (Player player, long session) s_home;
    readonly Queue<(long uid, System.Action call)> m_sent = new Queue<(long, System.Action)>();
    // Stand-in only: a joined peer's client is played on this machine; a call sent to it runs on the next frame
    // with its session and character, the server a peer.
    internal void HostSend(long uid, System.Action call) { m_sent.Enqueue((uid, call)); }
    internal void HostRun(long uid, System.Action call)
    {
        if (uid == ZDOMan.s_sessionID) { call(); return; }
        if (!m_isServer) { m_sent.Enqueue((uid, call)); return; }   // sent while a joined client plays: delivered after
        var peer = GetPeer(uid);
        if (peer == null) return;
        s_home = (Player.m_localPlayer, ZDOMan.s_sessionID);
        Player.m_localPlayer = ZNetScene.instance?.FindInstance(peer.m_characterID)?.GetComponent<Player>(); m_isServer = false; ZDOMan.s_sessionID = uid;
        try { call(); } finally { (Player.m_localPlayer, ZDOMan.s_sessionID) = s_home; m_isServer = true; }
    }
    public int GetNrOfPlayers() => GetPlayerList().Count;
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        var me = Player.m_localPlayer;
        if (me != null) list.Add(new PlayerInfo { m_name = me.GetPlayerName(), m_host = "local", m_characterID = me.GetZDOID(), m_publicPosition = true, m_position = me.transform.position });
        if (!m_isServer && s_home.player != null) list.Add(new PlayerInfo { m_name = s_home.player.GetPlayerName(), m_host = "server", m_characterID = s_home.player.GetZDOID(), m_publicPosition = true, m_position = s_home.player.transform.position });   // a joined client lists the host too
        foreach (var p in m_peers) { var go = ZNetScene.instance?.FindInstance(p.m_characterID); list.Add(new PlayerInfo { m_name = p.m_playerName, m_host = p.m_socket.GetHostName(), m_characterID = p.m_characterID, m_publicPosition = true, m_position = go != null ? go.transform.position : p.m_refPos }); }
        return list;
    }
    public List<ZDO> GetAllCharacterZDOS()
    {
        var list = new List<ZDO>();
        foreach (var info in GetPlayerList()) { var z = ZDOMan.instance.GetZDO(info.m_characterID); if (z != null) list.Add(z); }
        return list;
    }
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    public SimulationSettings GetSyncedSimulationDistance() => new SimulationSettings();
    public bool IsAdmin(string hostName) => hostName == "local" || m_adminList.Contains(hostName);
    public bool LocalPlayerIsAdminOrHost() => m_isServer || IsAdmin("local");
    internal void AddPeer(ZNetPeer peer) { m_peers.Add(peer); ZRoutedRpc.instance.AddPeer(peer); }
}
