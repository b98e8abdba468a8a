using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Shared ravens: when a raven lands by a player and speaks, players nearby see a copy of it
    /// at the same spot with its words above it, and (with the map pin on) a mark on the map,
    /// until it flies off or its player stops telling that it is still there.
    /// </summary>
    internal static class Shared
    {
        const string RpcSay = Plugin.KeyPrefix + "SharedSay", RpcAlive = Plugin.KeyPrefix + "SharedAlive";
        internal static bool Enabled = true, MapPin = true;
        /// <summary>How near a player must be to see the copy, and how long a copy lasts without news.</summary>
        internal static float Range = 60f, AliveSeconds = 15f, TextSeconds = 20f;

        sealed class Copy
        {
            public GameObject Body;
            public Minimap.PinData Pin;
            public float Until;
            public bool Munin;
        }

        static readonly Dictionary<long, Copy> Copies = new Dictionary<long, Copy>();

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcSay, OnSay);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAlive, OnAlive);
        }

        static Raven Speaking(Raven.RavenText text)
        {
            foreach (Raven r in Object.FindObjectsByType<Raven>(FindObjectsSortMode.None))
                if (r != null && Plugin.CurrentText(r) == text && Plugin.IsSpawned(r)) return r;
            return null;
        }

        /// <summary>The local raven speaks: everyone is told where it sits and what it says.</summary>
        internal static void BroadcastSay(Raven.RavenText text)
        {
            Raven r = Speaking(text);
            if (!Enabled || r == null || text == null || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(r.m_isMunin);
            pkg.Write(r.transform.position);
            pkg.Write(r.transform.rotation);
            pkg.Write(text.m_topic ?? "");
            pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcSay, pkg);
        }

        /// <summary>The raven is still there: copies elsewhere stay.</summary>
        internal static void BroadcastAlive()
        {
            if (Enabled && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcAlive, new ZPackage());
        }

        static void OnAlive(long sender, ZPackage pkg)
        {
            if (Copies.TryGetValue(sender, out Copy c)) c.Until = Time.time + AliveSeconds;
        }

        static void OnSay(long sender, ZPackage pkg)
        {
            bool munin = pkg.ReadBool();
            Vector3 at = pkg.ReadVector3();
            Quaternion turn = pkg.ReadQuaternion();
            string words = pkg.ReadString(), who = pkg.ReadString();
            Player me = Player.m_localPlayer;
            if (!Enabled || me == null || sender == ZDOMan.GetSessionID() || Vector3.Distance(me.transform.position, at) > Range) return;
            Drop(sender);
            Raven tpl = Shoulder.Template(munin);
            if (tpl == null || tpl.m_visual == null) return;
            var c = new Copy { Until = Time.time + AliveSeconds, Munin = munin };
            c.Body = Object.Instantiate(tpl.m_visual, at, turn);
            c.Body.name = "RavenWatch shared raven";
            c.Body.SetActive(true);
            AppearMute.Quiet(c.Body);
            foreach (Collider col in c.Body.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
            RemoveExclamation(tpl, c.Body);
            Shoulder.Perch(c.Body.GetComponentInChildren<Animator>());
            string name = Plugin.RavenName(munin) + (who.Length > 0 ? " · " + who : "");
            if (Chat.instance != null && words.Length > 0)
                Chat.instance.SetNpcText(c.Body, Vector3.up * tpl.m_textOffset, Range, TextSeconds, name, words, true);
            if (MapPin && Minimap.instance != null) c.Pin = Minimap.instance.AddPin(at, Minimap.PinType.Icon3, name, false, false);
            Copies[sender] = c;
        }

        static void Drop(long from)
        {
            if (!Copies.TryGetValue(from, out Copy c)) return;
            if (c.Body != null) Object.Destroy(c.Body);
            if (c.Pin != null && Minimap.instance != null) Minimap.instance.RemovePin(c.Pin);
            Copies.Remove(from);
        }

        /// <summary>Every frame: copies whose raven has gone fly off (are removed), with their pins.</summary>
        internal static void Update()
        {
            if (Copies.Count == 0) return;
            foreach (long from in new List<long>(Copies.Keys))
            {
                Copy c = Copies[from];
                if (!MapPin && c.Pin != null && Minimap.instance != null) { Minimap.instance.RemovePin(c.Pin); c.Pin = null; }
                if (Time.time > c.Until || c.Body == null) Drop(from);
            }
        }

        /// <summary>Whether the talker is a copy shown here of another player's raven, and which raven.</summary>
        internal static bool IsCopy(GameObject talker, out bool munin)
        {
            foreach (Copy c in Copies.Values) if (c.Body != null && c.Body == talker) { munin = c.Munin; return true; }
            munin = false;
            return false;
        }

        internal static void Reset()
        {
            foreach (long from in new List<long>(Copies.Keys)) Drop(from);
        }

        /// <summary>A copy of a raven's body shows no "!" of its own.</summary>
        internal static void RemoveExclamation(Raven template, GameObject copy)
        {
            if (template == null || template.m_exclamation == null || copy == null) return;
            string mark = template.m_exclamation.name;
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                if (t != null && t.gameObject != copy && t.name == mark) Object.Destroy(t.gameObject);
        }
    }
}
