using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Short notes a player sends to the players near him, one kind at a time. A receiver takes a
    /// note only from the peer that owns the player it names, so nobody can speak for another.
    /// </summary>
    internal static class NearCast
    {
        /// <summary>
        /// Note kinds double as indexes into Heard and Told, which hold exactly two entries each.
        /// </summary>
        internal const int Gossip = 0;
        internal const int Bonds = 1;

        private const string Rpc = "RavenWatch_NearCast";

        // close enough that what is said next to a hall is overheard from the doorstep
        internal static float Reach = 60f;
        // how often the same words reach one ear again
        internal static float Again = 30f;
        // how long a heard note stays good
        internal static float Keep = 90f;

        /// <summary>
        /// At is Time.time when heard or sent. float.MaxValue marks a note that never expires.
        /// </summary>
        private sealed class Note { internal string Raw; internal float At; }

        /// <summary>
        /// Heard is keyed by the speaker's player id; Told is keyed by the listener's player id.
        /// </summary>
        private static readonly Dictionary<long, Note>[] Heard = { new Dictionary<long, Note>(), new Dictionary<long, Note>() };
        private static readonly Dictionary<long, Note>[] Told = { new Dictionary<long, Note>(), new Dictionary<long, Note>() };

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnNote);
        }

        internal static void Tell(Player me, int kind, string raw)
        {
            if (me == null || raw == null || ZRoutedRpc.instance == null) return;
            // the owner of each near player gets the note, unless he had the same words lately
            foreach (Player q in Player.GetAllPlayers())
            {
                if (q == null || q == me || Vector3.Distance(q.transform.position, me.transform.position) > Reach) continue;
                ZNetView nv = q.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                long id = q.GetPlayerID();
                Note last;
                // The same text to the same listener is held back for Again seconds; different
                // text goes out at once.
                if (Told[kind].TryGetValue(id, out last) && last.Raw == raw && Time.time - last.At < Again) continue;
                ZPackage pkg = new ZPackage();
                pkg.Write(kind);
                pkg.Write(me.GetPlayerID());
                pkg.Write(raw);
                // Sent to the peer that owns the listener's ZDO, which is the listener's own
                // client for a player.
                ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), Rpc, pkg);
                Told[kind][id] = new Note { Raw = raw, At = Time.time };
            }
        }

        internal static string Of(Player o, int kind)
        {
            Note n;
            // An unknown player or a note older than Keep gives an empty string, never null.
            if (o == null || !Heard[kind].TryGetValue(o.GetPlayerID(), out n) || Time.time - n.At > Keep) return "";
            return n.Raw;
        }

        // a note put here directly never goes stale
        internal static void Put(long playerId, int kind, string raw)
        {
            // A MaxValue timestamp makes Time.time minus At negative, so it never passes Keep.
            Heard[kind][playerId] = new Note { Raw = raw ?? "", At = float.MaxValue };
        }

        private static void OnNote(long sender, ZPackage pkg)
        {
            int kind = pkg.ReadInt();
            long playerId = pkg.ReadLong();
            string raw = pkg.ReadString();
            // Any kind other than 0 or 1 is dropped after reading.
            if (kind < 0 || kind >= Heard.Length) return;
            // only the peer that owns the player may speak for him
            foreach (Player q in Player.GetAllPlayers())
            {
                if (q == null || q.GetPlayerID() != playerId) continue;
                ZNetView nv = q.GetComponent<ZNetView>();
                // The note is dropped unless the sender owns the named player's ZDO. Only the
                // first player with that id is checked.
                if (nv != null && nv.IsValid() && nv.GetZDO().GetOwner() == sender)
                    Heard[kind][playerId] = new Note { Raw = raw, At = Time.time };
                break;
            }
        }
    }
}
