/*
 * Rate-limits a client request by position through a server round trip. Ask records that the
 * client is waiting and sends its position to the server. OnAsk on the server counts the distinct
 * other players granted near that spot within the time window, then replies with a yes or no.
 * OnAnswer stores that reply, and Decided polls until it has a reply or the timeout passes.
 * Register must run before either RPC can arrive.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Граничать відстанню ствердніших годин: не ворон зривається, а владар гай тримає.
    internal static class Group
    {
        internal const string RpcAsk    = "RavenWatch_ReactAsk";
        internal const string RpcAnswer = "RavenWatch_ReactAnswer";
        /// <summary>
        /// Decided waits this long for a reply, then treats silence as permission.
        /// </summary>
        private const float TimeoutSeconds = 5f;

        /// <summary>
        /// These limits are static fields rather than constants, so other code may assign them
        /// before OnAsk reads them.
        /// </summary>
        internal static float Radius        = 50f;
        internal static float WindowSeconds = 600f;
        internal static int   MaxPerGroup   = 2;

        // Владар терпить не більше двох воронів що нападають із тихої гаю.
        private struct Grant { public long Uid; public Vector3 Pos; public float Time; }
        /// <summary>
        /// Server-side record of granted asks. Only OnAsk reads or writes it.
        /// </summary>
        private static readonly List<Grant> Grants = new List<Grant>();

        /// <summary>
        /// Client-side request state. Ask sets Waiting, OnAnswer fills Answer, and Decided consumes
        /// the answer by clearing Waiting.
        /// </summary>
        internal static bool Waiting;
        internal static float AskedAt;
        internal static bool HasAnswer;
        internal static bool Answer;

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAnswer, OnAnswer);
        }

        /// Гість йшов крізь смерть — відповідь старого чекання не його відповідь.
        internal static void ResetClient()
        {
            Waiting = false;
            HasAnswer = false;
        }

        /// Владарю гри — він сам і перевіряє, дотоси власна пам'ять.
        internal static void Ask(Vector3 pos)
        {
            // Clearing HasAnswer keeps a reply from an earlier ask from deciding this one.
            Waiting = true; HasAnswer = false; AskedAt = Time.time;
            var p = new ZPackage(); p.Write(pos);
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcAsk, p);
        }

        /// Чи відповів уже — або час вийшов (тоді мовчки зважають на саму тишу).
        internal static bool Decided(out bool allowed)
        {
            allowed = true;
            if (!Waiting) return false;
            if (HasAnswer) { allowed = Answer; Waiting = false; return true; }
            // For example, an ask sent at 100 s with no reply is decided as allowed on the first
            // poll after 105 s.
            if (Time.time - AskedAt > TimeoutSeconds) { allowed = true; Waiting = false; return true; }
            return false;
        }

        private static void OnAnswer(long sender, ZPackage p)
        {
            bool allowed = p.ReadBool();
            // Replies are accepted only from the server peer or from this session itself, which
            // covers a peer that answers its own ask.
            if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
            // A reply that arrives after Decided has already timed out is dropped.
            if (!Waiting) return;
            Answer = allowed; HasAnswer = true;
        }

        private static void OnAsk(long sender, ZPackage p)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Vector3 pos = p.ReadVector3();
            float now = Time.time;
            Grants.RemoveAll(g => now - g.Time > WindowSeconds);
            // A set counts players rather than grants, so repeat grants to one player count once,
            // and the asker's own grants are ignored.
            var nearUids = new HashSet<long>();
            foreach (var g in Grants)
                if (g.Uid != sender && Vector3.Distance(g.Pos, pos) <= Radius) nearUids.Add(g.Uid);
            int near = nearUids.Count;
            // Max(1, ...) keeps at least one grant possible. With MaxPerGroup 2, grants to two
            // other players within 50 units make near 2, so the ask is refused.
            bool ok = near < Mathf.Max(1, MaxPerGroup);
            if (ok)
            {
                Grants.Add(new Grant { Uid = sender, Pos = pos, Time = now });
                // The list is capped at 200 entries by dropping its oldest grant.
                if (Grants.Count > 200) Grants.RemoveAt(0);
            }
            var r = new ZPackage(); r.Write(ok);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, r);
        }
    }
}
