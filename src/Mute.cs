using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The ravens' mute: players on this list get no ravens.
    ///
    /// The list lives on the server and nowhere else; only an admin in adminlist.txt may read it,
    /// put a name on it or take one off.
    ///
    /// Saved to BepInEx/config/RavenWatch/muted_players.txt - one key per line: the player's platform
    /// id, or "host" for the host's own character, whose session id changes every session.
    /// </summary>
    internal static class Mute
    {
        internal const string RpcSet = "WeldaVex_MuteSet";
        internal const string RpcList = "WeldaVex_MuteList";
        internal const string RpcListReply = "WeldaVex_MuteListReply";
        internal const string RpcHello = "WeldaVex_Hello";
        internal const string RpcState = "WeldaVex_MuteState";

        // the host's own character has no peer, so it gets a fixed key
        private const string HostKey = "host";

        // what the server last told this client: muted or not, admin or not; and whether the hello went out
        internal static bool SelfMuted;
        internal static bool AdminByServer;
        internal static bool HelloSent;

        private static string FilePath
        {
            // The path is built on each access from the BepInEx config folder.
            get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "muted_players.txt"); }
        }

        internal static void ResetClient()
        {
            // Called on leaving a world, so flags from one server do not carry over to the next.
            SelfMuted = AdminByServer = HelloSent = false;
            MutedOnline.Clear();
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcSet, OnSet);
            ZRoutedRpc.instance.Register<ZPackage>(RpcList, OnList);
            ZRoutedRpc.instance.Register<ZPackage>(RpcListReply, OnListReply);
            ZRoutedRpc.instance.Register<ZPackage>(RpcHello, OnHello);
            ZRoutedRpc.instance.Register<ZPackage>(RpcState, OnState);
        }

        internal static void SendHello()
        {
            HelloSent = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcHello, new ZPackage());
        }

        internal static void RequestList()
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcList, new ZPackage());
        }

        internal static void Set(long target, bool muted)
        {
            // update the local list straight away; the server answers with the real one
            if (muted) MutedOnline.Add(target); else MutedOnline.Remove(target);
            ZPackage pkg = new ZPackage();
            pkg.Write(target);
            pkg.Write(muted);
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcSet, pkg);
        }

        // ---------------- the saved list (server) ----------------
        private static HashSet<string> _ids;   // mute key - the peer's platform id, or "host" for the host's own character
        private static Dictionary<string, string> _names;

        private static void Load()
        {
            // Loads lazily, once. Later edits to the file on disk are not seen until restart.
            if (_ids != null) return;
            _ids = new HashSet<string>();
            _names = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return;
            foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                // A line starting with # is a comment. A # later in the line splits off the name,
                // so "7656 # Bjorn" gives key "7656" and name "Bjorn".
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string name = "";
                int hash = line.IndexOf('#');
                if (hash > 0) { name = line.Substring(hash + 1).Trim(); line = line.Substring(0, hash).Trim(); }
                _ids.Add(line);
                _names[line] = name;
            }
        }

        private static void Save()
        {
            List<string> lines = new List<string>();
            lines.Add("# RavenWatch: players who never get a raven. One id per line; the name after # is only a reminder.");
            foreach (string id in _ids)
            {
                string nm;
                _names.TryGetValue(id, out nm);
                lines.Add(string.IsNullOrEmpty(nm) ? id : id + "  # " + nm);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Written without a byte-order mark; Load trims each line, but a BOM would stick to
            // the first key otherwise.
            File.WriteAllLines(FilePath, lines.ToArray(), new UTF8Encoding(false));
        }

        // key on the player's platform id, so renaming the character changes nothing
        private static string KeyOf(long uid, out string name)
        {
            name = "";
            // the host has no peer of his own, so he gets a fixed key
            if (uid == ZDOMan.GetSessionID())
            {
                if (Player.m_localPlayer != null) name = Player.m_localPlayer.GetPlayerName();
                return HostKey;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            // A peer that is gone or has no socket yields null; callers treat that as not muted or
            // not found.
            if (peer == null || peer.m_socket == null) return null;
            name = peer.m_playerName;
            return peer.m_socket.GetHostName();
        }

        internal static bool IsMutedUid(long uid)
        {
            Load();
            string nm;
            string key = KeyOf(uid, out nm);
            return key != null && _ids.Contains(key);
        }

        private static void OnSet(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long target = pkg.ReadLong();
            bool muted = pkg.ReadBool();
            // The package is read before the admin check, so the reads stay in order whatever the
            // outcome.
            if (!Plugin.IsAdminSender(sender)) { Plugin.ReplyTo(sender, Lang.T("Сервер відмовив: тебе немає в adminlist.txt.")); return; }
            Load();
            string nm;
            string key = KeyOf(target, out nm);
            if (key == null) { Plugin.ReplyTo(sender, Lang.T("Гравця не знайдено на сервері.")); return; }
            if (muted) { _ids.Add(key); _names[key] = nm; } else { _ids.Remove(key); _names.Remove(key); }
            Save();

            ZPackage st = new ZPackage();
            st.Write(muted);
            // The target hears his new state at once. This payload has no admin flag, so OnState
            // keeps his old admin value.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcState, st);
            Plugin.ReplyTo(sender, muted ? Lang.F("{0}: ворони вимкнені.", nm) : Lang.F("{0}: ворони знову прилітають.", nm));
            SendList(sender);   // so the tablet in front of him updates straight away
        }

        private static void OnList(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // only admins get the list
            if (!Plugin.IsAdminSender(sender)) return;
            SendList(sender);
        }

        private static void SendList(long to)
        {
            Load();
            List<long> ids = new List<long>();
            foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
            {
                long uid = pi.m_characterID.UserID;
                // Only players online now are reported, by user id. Muted players who are offline
                // do not appear.
                if (uid != 0 && IsMutedUid(uid)) ids.Add(uid);
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(ids.Count);
            foreach (long u in ids) pkg.Write(u);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcListReply, pkg);
        }

        private static void OnHello(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZPackage st = new ZPackage();
            st.Write(IsMutedUid(sender));
            st.Write(Plugin.IsAdminSender(sender));
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcState, st);
        }

        private static void OnListReply(long sender, ZPackage pkg)
        {
            // Accepts only the server, or itself when this instance is the host.
            if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
            MutedOnline.Clear();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) MutedOnline.Add(pkg.ReadLong());
        }

        private static void OnState(long sender, ZPackage pkg)
        {
            if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
            SelfMuted = pkg.ReadBool();
            // Older or short state messages carry only the mute flag.
            try { if (pkg.GetPos() < pkg.Size()) AdminByServer = pkg.ReadBool(); } catch { /* a state without the admin flag - keep the old value */ }
            // Becoming muted also clears texts already on screen.
            if (SelfMuted && Plugin.Instance != null) Plugin.Instance.RemoveOurTexts();
        }

        internal static readonly HashSet<long> MutedOnline = new HashSet<long>();
    }
}
