// Stand-in for Valheim's ZNet (no engine here): the session, the server or a client joined to it, its peers and its wire.
using System.Collections.Generic;
using UnityEngine;
public class ZNet : MonoBehaviour
{
    public struct PlayerInfo { public string m_name; public string m_host; public ZDOID m_characterID; public bool m_publicPosition; public Vector3 m_position; }
    public class SimulationSettings { public int TotalSimulationDistance = 4; }
    public static ZNet instance;
    public static World World { get; set; }
    public static bool m_openServer = true;
    // Stand-in only: the wire between the machines of this game, laid by the host. x_wire sends a message to a peer's
    // session (0: to everyone); x_Receive takes one, handled on the next frame. x_server is the server's session on a client (0 on the server).
    public static System.Action<long, byte[]> x_wire;
    public static long x_server;
    static readonly Queue<(long from, byte[] msg)> s_inbox = new Queue<(long, byte[])>();
    public static void x_Receive(long from, byte[] msg) { s_inbox.Enqueue((from, msg)); }
    public static void x_Client(long session, long server) { ZDOMan.s_sessionID = session; x_server = server; }
    const byte Rpc = 1, Zdo = 2, ZdoGone = 3, Hello = 4, Players = 5, Bye = 6;
    bool m_isServer = true;
    bool m_admin;
    double m_netTime = 2040.0;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly List<PlayerInfo> m_players = new List<PlayerInfo>();   // a client's player list, as the server sends it
    public List<string> m_adminList = new List<string>();
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();
    void Awake()
    {
        instance = this; m_isServer = x_server == 0L;
        if (ZDOMan.instance == null) new ZDOMan();
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
        // The server's admins: one host name a line in adminlist.txt of its game folder.
        string list = System.IO.Path.Combine(BepInEx.Paths.GameRootPath, "adminlist.txt");
        if (m_isServer && System.IO.File.Exists(list)) foreach (var l in System.IO.File.ReadAllLines(list)) if (l.Trim().Length > 0 && !l.StartsWith("/")) m_adminList.Add(l.Trim());
    }
    void Update()
    {
        m_netTime += Time.deltaTime;
        for (int n = s_inbox.Count; n > 0; n--) { var (from, msg) = s_inbox.Dequeue(); Handle(from, new ZPackage(msg)); }
    }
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
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public int GetNrOfPlayers() => GetPlayerList().Count;
    public List<PlayerInfo> GetPlayerList()
    {
        if (!m_isServer) return m_players.ConvertAll(p => { var z = ZDOMan.instance.GetZDO(p.m_characterID); p.m_position = z != null ? z.GetPosition() : p.m_position; return p; });
        var list = new List<PlayerInfo>();
        var me = Player.m_localPlayer;
        if (me != null) list.Add(new PlayerInfo { m_name = me.GetPlayerName(), m_host = "local", m_characterID = me.GetZDOID(), m_publicPosition = true, m_position = me.transform.position });
        foreach (var p in m_peers) { var z = ZDOMan.instance.GetZDO(p.m_characterID); list.Add(new PlayerInfo { m_name = p.m_playerName, m_host = p.m_socket.GetHostName(), m_characterID = p.m_characterID, m_publicPosition = true, m_position = z != null ? z.GetPosition() : p.m_refPos }); }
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
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_admin;   // a client is admin when the server says so
    internal void AddPeer(ZNetPeer peer) { m_peers.Add(peer); ZRoutedRpc.instance.AddPeer(peer); }

    // Stand-in only: what goes on the wire, and what comes off it.
    internal static void Send(long to, System.Action<ZPackage> write) { if (x_wire == null) return; var pkg = new ZPackage(); write(pkg); x_wire(to, pkg.GetArray()); }
    internal static bool Linked => x_wire != null && (instance == null || !instance.m_isServer || instance.m_peers.Count > 0);
    // A client says who he is once his character stands in the world; the server sends him the world's objects.
    public static void x_Hello(string name, ZDOID character)
    {
        var server = new ZNetPeer(x_server, "", "server") { m_server = true };
        instance.AddPeer(server);
        Send(x_server, p => { p.Write(Hello); p.Write(name); p.Write(character); });
    }
    // The host's end of a frame: this machine's changed objects go out.
    public static void x_Flush() { if (Linked) ZDOMan.instance?.Flush(m => x_wire(0L, m)); }
    void Handle(long from, ZPackage pkg)
    {
        switch (pkg.ReadByte())
        {
            case Rpc: ZRoutedRpc.instance.Deliver(from, pkg.ReadZDOID(), pkg.ReadString(), pkg.ReadByteArray()); break;
            case Zdo: ZDOMan.instance.Received(pkg); break;
            case ZdoGone: ZDOMan.instance.Gone(pkg.ReadZDOID()); break;
            case Hello:
                {
                    string name = pkg.ReadString(); var character = pkg.ReadZDOID();
                    var peer = new ZNetPeer(from, name, "remote-" + name) { m_characterID = character };
                    ZDOMan.instance.SendAll(m => x_wire(from, m));
                    AddPeer(peer);
                    SendPlayers();
                    break;
                }
            case Players:
                {
                    m_admin = pkg.ReadBool(); m_players.Clear();
                    for (int n = pkg.ReadInt(); n > 0; n--) m_players.Add(new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_publicPosition = true });
                    var server = GetServerPeer(); if (server != null && m_players.Count > 0) { server.m_playerName = m_players[0].m_name; server.m_characterID = m_players[0].m_characterID; }
                    break;
                }
            case Bye:
                {
                    var peer = GetPeer(from); if (peer == null) break;
                    m_peers.Remove(peer);
                    foreach (var z in ZDOMan.instance.All()) if (z.GetOwner() == from && !z.Persistent || z.m_uid == peer.m_characterID) { var go = ZNetScene.instance?.FindInstance(z.m_uid); if (go != null) ZNetScene.instance.Destroy(go); else ZDOMan.instance.DestroyZDO(z); }
                    SendPlayers();
                    break;
                }
        }
    }
    // The server tells each client who plays (the host first) and whether he is an admin here.
    void SendPlayers()
    {
        var list = GetPlayerList();
        foreach (var peer in m_peers)
            Send(peer.m_uid, p => { p.Write(Players); p.Write(IsAdmin(peer.m_socket.GetHostName())); p.Write(list.Count); foreach (var i in list) { p.Write(i.m_name); p.Write(i.m_host); p.Write(i.m_characterID); } });
    }
}
