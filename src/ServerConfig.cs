/*
 * Makes two config sections follow the server's values while the player is connected. Add
 * registers each eligible entry with an apply callback in Items. On the server a change marks the
 * state dirty, and Update broadcasts a packed snapshot. New peers, through the AddPeer patch, and
 * clients calling Hello get a snapshot through SendTo. A client stores the snapshot in _server and
 * runs every callback. Get then prefers the server's text, converted to the entry's type, and
 * ResetClient goes back to the local file.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The server's values for the shared config sections. Entries listed in Local always
    /// come from the player's own file; the rest follow the server while connected.
    /// </summary>
    internal static class ServerConfig
    {
        /// <summary>
        /// Both RPC names have to be registered on both ends for messages to arrive.
        /// </summary>
        const string RpcHello = "RavenWatch_ConfigHello";
        const string RpcValues = "RavenWatch_ConfigValues";
        /// <summary>
        /// Written first in every packet; a client drops packets whose number differs.
        /// </summary>
        const int Format = 1;

        static readonly HashSet<string> SyncedSections = new HashSet<string>
        {
            "5. Raven items",
            "7. Trust",
        };

        /// <summary>
        /// Matched by key alone, so a key listed here stays local in any synced section.
        /// </summary>
        static readonly HashSet<string> Local = new HashSet<string>
        {
            "Enabled",
            "Ability gestures",
            "Munin ward shows damage",
            "Radial menu group",
            "Show gains in corner",
            "Thought assembled percent",
            "Munin fury effect color",
            "Quiet seconds between own lines",
            "Moment word chance",
            "Emote words chance",
            "Emote words pause minutes",
            "Moment talk chance",
            "Talks with other players ravens",
            "Ravens touch the world",
            "Other players ravens may sit on me",
            "Words in passing chance",
            "Words in passing pause minutes",
            "Talks with other players ravens pause minutes",
            "Own lines per 10 minutes",
            "TalmeVik UI shoulder cells",
            "TalmeVik UI shoulder cell size",
            "TalmeVik UI shoulder cell out",
            "TalmeVik UI shoulder cell down",
            "Hugin light talk chance",
            "Hugin light game sounds",
            "Hugin light sound volume",
            "Hugin light follow lag seconds",
            "Hugin light runes per second",
            "Hugin light wisp color",
            "Hugin light wisp opacity",
            "Hugin shadow self opacity percent",
            "Flight wing beat speed",
            "Flight clip",
            "Hover uses game flight",
            "Flight level percent",
            "Flight loop auto",
            "Flight clip from percent",
            "Flight clip to percent",
            "Hugin bone",
            "Munin bone",
            "Shoulder scale",
            "Shoulder offset X",
            "Shoulder offset Y",
            "Shoulder offset Z",
            "Shoulder rotation X",
            "Shoulder rotation Y",
            "Shoulder rotation Z",
            "Hugin tilt",
            "Munin tilt",
            "Landing tuning v2",
            "Flight black box key",
            "Raven outings",
            "Raven outings check from minutes",
            "Raven outings check to minutes",
            "Raven outings chance percent",
            "Shoulder arrival delay seconds",
            "Hover during emotes",
            "Eye glow by trust level",
            "Outfits only from the game",
            "Book of ravens size percent",
            "Outfits all for tuning",
            "Raven size at level 1 percent",
            "Guide raven",
            "Guide repeat minutes",
        };

        /// <summary>
        /// Keyed by section, newline, key, the same form the packet carries.
        /// </summary>
        static readonly Dictionary<string, Item> Items = new Dictionary<string, Item>();
        /// <summary>
        /// Ensures one SettingChanged subscription per config file.
        /// </summary>
        static readonly HashSet<ConfigFile> Watched = new HashSet<ConfigFile>();
        /// <summary>
        /// Null means no server values are in use, so Get returns the local value.
        /// </summary>
        static Dictionary<string, string> _server;
        static bool _helloSent;
        static bool _dirty;
        static float _sendAt;
        /// <summary>
        /// Peer id mapped to the real time of the last snapshot sent to it.
        /// </summary>
        static readonly Dictionary<long, float> Answered = new Dictionary<long, float>();

        sealed class Item
        {
            public ConfigEntryBase Entry;
            public Action Apply;
        }

        static string Key(ConfigDefinition d)
        {
            return d.Section + "\n" + d.Key;
        }

        internal static bool Synced(ConfigEntryBase e)
        {
            return e != null && SyncedSections.Contains(e.Definition.Section) && !Local.Contains(e.Definition.Key);
        }

        /// <summary>
        /// Adding the same key again replaces the entry and its callback.
        /// </summary>
        internal static void Add(ConfigEntryBase e, Action apply)
        {
            if (!Synced(e)) return;
            Items[Key(e.Definition)] = new Item { Entry = e, Apply = apply };
            if (Watched.Add(e.ConfigFile))
                e.ConfigFile.SettingChanged += OnChanged;
        }

        internal static T Get<T>(ConfigEntry<T> e)
        {
            if (_server != null && e != null)
            {
                string key = Key(e.Definition);
                string value;
                // The server text is used only for registered keys it actually sent. A conversion
                // failure falls through to the local value.
                if (Items.ContainsKey(key) && _server.TryGetValue(key, out value))
                {
                    try
                    {
                        return (T)TomlTypeConverter.ConvertToValue(value, typeof(T));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return e.Value;
        }

        static void OnChanged(object sender, SettingChangedEventArgs ev)
        {
            if (ev == null || !Synced(ev.ChangedSetting)) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _dirty = true;
            // Each change moves the send 2 s later, so a burst of edits goes out as one packet.
            _sendAt = Time.time + 2f;
        }

        internal static void Register()
        {
            // Has no effect if the RPC system does not exist yet, so it must run after it is
            // created.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcHello, OnHello);
            ZRoutedRpc.instance.Register<ZPackage>(RpcValues, OnValues);
        }

        internal static void Update()
        {
            if (!_dirty || Time.time < _sendAt) return;
            // The flag is cleared before the server check, so a non-server never retries.
            _dirty = false;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcValues, Pack());
            Log("Server settings: a change sent to everyone (" + Items.Count + " values)");
        }

        internal static void SendTo(long peer)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || peer == 0L) return;
            float now = Time.realtimeSinceStartup;
            float last;
            // At most one snapshot per peer every 2 s. A join at 10.0 and a hello at 11.5 send
            // only once.
            if (Answered.TryGetValue(peer, out last) && now - last < 2f) return;
            Answered[peer] = now;
            // Caps the table. After the clear, a peer may get one extra snapshot.
            if (Answered.Count > 200) Answered.Clear();
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcValues, Pack());
        }

        internal static void Hello()
        {
            // Client only, and once per connection until ResetClient clears the flag.
            if (_helloSent || ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer()) return;
            _helloSent = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcHello, new ZPackage());
        }

        internal static void ResetClient()
        {
            _helloSent = false;
            // Callbacks rerun only if server values had been applied.
            if (_server == null) return;
            _server = null;
            ApplyAll();
            Log("Server settings: back to your own file");
        }

        static void OnHello(long sender, ZPackage p)
        {
            SendTo(sender);
        }

        static void OnValues(long sender, ZPackage p)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            // Snapshots from anyone but the server are ignored.
            if (sender != Plugin.ServerPeerId()) return;
            try
            {
                if (p.ReadInt() != Format)
                {
                    Log("Server settings: unknown format, kept your own file");
                    return;
                }
                int count = p.ReadInt();
                var values = new Dictionary<string, string>();
                for (int i = 0; i < count; i++)
                {
                    string key = p.ReadString();
                    // A repeated key keeps its last value.
                    values[key] = p.ReadString();
                }
                // Set before ApplyAll so the callbacks read the new values through Get. A read
                // error throws before this line, which leaves _server as it was.
                _server = values;
                // Counted only for the log line.
                int differ = 0;
                foreach (KeyValuePair<string, Item> kv in Items)
                {
                    string value;
                    if (values.TryGetValue(kv.Key, out value) && value != kv.Value.Entry.GetSerializedValue())
                        differ++;
                }
                ApplyAll();
                Log("Server settings: " + values.Count + " values from the server, " + differ + " differ from your file");
            }
            catch (Exception ex)
            {
                Log("Server settings: could not read them (" + ex.Message + "), kept your own file");
            }
        }

        static ZPackage Pack()
        {
            var pkg = new ZPackage();
            pkg.Write(Format);
            // The order is format, count, then key and value pairs, matching what OnValues reads.
            pkg.Write(Items.Count);
            foreach (KeyValuePair<string, Item> kv in Items)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value.Entry.GetSerializedValue());
            }
            return pkg;
        }

        static void ApplyAll()
        {
            // Each callback is wrapped so one failure does not stop the rest.
            foreach (Item it in Items.Values)
            {
                try
                {
                    it.Apply();
                }
                catch (Exception ex)
                {
                    Log("Server settings: " + it.Entry.Definition.Key + " failed: " + ex.Message);
                }
            }
        }

        static void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log(s);
        }
    }

    [HarmonyPatch(typeof(ZRoutedRpc), "AddPeer")]
    internal static class ServerConfigJoinPatch
    {
        static void Postfix(ZNetPeer peer)
        {
            // Runs on every peer join; SendTo returns at once when not on the server.
            if (peer != null) ServerConfig.SendTo((long)peer.m_uid);
        }
    }
}
