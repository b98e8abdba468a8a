using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// A fright: the creatures reached drop their target and run from where it came, until it
    /// wears off (bosses are never frightened). Every peer is told, so whoever owns a creature
    /// runs it (FearPatch).
    internal static class Fear
    {
        internal static float Seconds = 4f, SecondsTop = 8f;

        private const string Rpc = "RavenWatch_Fear";

        private sealed class Fright { public float Until; public Vector3 From; }
        private static readonly Dictionary<ZDOID, Fright> Scared = new Dictionary<ZDOID, Fright>();

        private static readonly MethodInfo MoveToM = AccessTools.Method(typeof(BaseAI), "MoveTo",
            new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

        internal static bool Any { get { return Scared.Count > 0; } }

        /// <summary>How long the scream frightens, by the worn Munin's trust.</summary>
        internal static float ScreamSeconds() { return Trust.LerpGift("scream", Seconds, SecondsTop); }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, new Action<long, ZPackage>(OnFear));
        }

        internal static void Frighten(Vector3 from, List<Character> who) { Frighten(from, who, Seconds); }

        internal static void Frighten(Vector3 from, List<Character> who, float seconds)
        {
            if (who.Count == 0 || seconds <= 0f || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(from);
            pkg.Write(seconds);
            pkg.Write(Mathf.Min(who.Count, 32));
            for (int i = 0; i < who.Count && i < 32; i++) pkg.Write(who[i].GetZDOID());
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        private static void OnFear(long sender, ZPackage pkg)
        {
            Vector3 from = pkg.ReadVector3();
            float seconds = Mathf.Clamp(pkg.ReadSingle(), 0f, 15f);
            int count = Mathf.Min(pkg.ReadInt(), 32);
            for (int i = 0; i < count; i++)
            {
                var id = pkg.ReadZDOID();
                var c = Decoy.Find(id);
                if (c == null || c.IsDead() || c.IsBoss()) continue;
                Scared[id] = new Fright { Until = Time.time + seconds, From = from };
            }
        }

        /// Runs a frightened creature away for this frame; false leaves its AI alone.
        internal static bool Runs(MonsterAI ai, float dt)
        {
            var c = ai.GetComponent<Character>();
            if (c == null || !Scared.TryGetValue(c.GetZDOID(), out Fright f)) return false;
            if (Time.time >= f.Until || c.IsDead()) { Scared.Remove(c.GetZDOID()); return false; }
            AiTarget.Set(ai, null);
            Vector3 away = c.transform.position - f.From;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = c.transform.forward;
            if (MoveToM != null) MoveToM.Invoke(ai, new object[] { dt, c.transform.position + away.normalized * 10f, 0f, true });
            return true;
        }

        internal static void Reset() { Scared.Clear(); }
    }
}
