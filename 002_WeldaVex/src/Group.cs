using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // A client asks the server whether its ravens may react at a place; the
    // server limits the grants other players already hold nearby.
    internal static class Group
    {
        internal const string RpcAsk = "RavenWatch_ReactAsk";
        internal const string RpcAnswer = "RavenWatch_ReactAnswer";
        /// <summary>
        /// If the server stays silent this long, the client treats the reaction as allowed.
        /// </summary>
        const float TimeoutSeconds = 5f;

        // the client side: waiting for the server's answer, decided every frame
        internal static bool Waiting;
        internal static float AskedAt;
        internal static bool HasAnswer;
        internal static bool Answer;

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAnswer, OnAnswer);
        }

        internal static void ResetClient()
        {
            Waiting = false;
            HasAnswer = false;
        }

        internal static void Ask(Vector3 pos)
        {
            Waiting = true;
            HasAnswer = false;
            AskedAt = Time.time;
            var p = new ZPackage();
            p.Write(pos);
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcAsk, p);
        }

        // per frame until the decision is ready; true = one answer (or none in
        // time)
        internal static bool Decided(out bool allowed)
        {
            allowed = true;
            if (!Waiting) return false;
            // A single answer clears Waiting, so later ones are ignored.
            if (HasAnswer) { allowed = Answer; Waiting = false; return true; }
            if (Time.time - AskedAt > TimeoutSeconds) { allowed = true; Waiting = false; return true; }
            return false;
        }

        static void OnAnswer(long sender, ZPackage p)
        {
            bool ok = p.ReadBool();
            // Answers from anyone other than the server or this session are dropped.
            if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
            if (!Waiting) return;
            Answer = ok;
            HasAnswer = true;
        }

        // server: a place allows at most MaxPerGroup grants from other players
        // within Radius during WindowSeconds.
        internal static float Radius = 50f;
        internal static float WindowSeconds = 600f;
        internal static int MaxPerGroup = 2;
        struct Grant { public long Uid; public Vector3 Pos; public float Time; }
        static readonly List<Grant> Grants = new List<Grant>();

        static void OnAsk(long sender, ZPackage p)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Vector3 pos = p.ReadVector3();
            float now = Time.time;
            // Expired grants are pruned on each ask.
            Grants.RemoveAll(g => now - g.Time > WindowSeconds);
            int alike = 0;
            var seen = new HashSet<long>();
            foreach (var g in Grants)
                if (g.Uid != sender && Vector3.Distance(g.Pos, pos) <= Radius && seen.Add(g.Uid)) alike++;
            // At least one other player's grant is always allowed, even if MaxPerGroup is zero or
            // less.
            bool allow = alike < Math.Max(1, MaxPerGroup);
            if (allow)
            {
                Grants.Add(new Grant { Uid = sender, Pos = pos, Time = now });
                // The list holds at most 200 grants, dropping the oldest first.
                if (Grants.Count > 200) Grants.RemoveAt(0);
            }
            var a = new ZPackage();
            a.Write(allow);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, a);
        }
    }
}
