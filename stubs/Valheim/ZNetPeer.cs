// Stand-in for Valheim's ZNetPeer and ISocket (no engine here): a connected player as the server sees it.
using System.Collections.Generic;
using UnityEngine;
public interface ISocket { string GetHostName(); string GetEndPointString(); }
public class ZNetPeer
{
    sealed class LocalSocket : ISocket { readonly string m_host; public LocalSocket(string host) { m_host = host; } public string GetHostName() => m_host; public string GetEndPointString() => m_host; }
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_server;
    public ISocket m_socket;
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();
    public ZNetPeer(long uid, string playerName, string hostName) { m_uid = uid; m_playerName = playerName; m_socket = new LocalSocket(hostName); }
    /// <summary>
    /// Always true here; the game's peer is ready only after its connection handshake.
    /// </summary>
    public bool IsReady() => true;
    public Vector3 GetRefPos() => m_refPos;
}
