/*
 * Stuns creatures for a short time. Put sends a duration and creature ids over a routed RPC, and
 * OnDaze, once Register has hooked it up, stores an end time and next-stagger time per id in a
 * shared map. Before each MonsterAI.UpdateAI, FearPatch asks Holds whether the creature is dazed;
 * if so it is held still and the original update is skipped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// A brief stun: the creature loses its target, stops moving and is
    /// staggered at a fixed interval until the daze runs out.
    internal static class Daze
    {
        internal static float Seconds = 5f;
        /// <summary>
        /// With defaults, a daze starting at 0 staggers at 1.6, 3.2 and 4.8, then ends at 5.
        /// </summary>
        internal static float ReelEvery = 1.6f;

        private const string Rpc = "RavenWatch_Daze";

        private sealed class Daz { public float Until; public float NextReel; }
        private static readonly Dictionary<ZDOID, Daz> Dazed =
            new Dictionary<ZDOID, Daz>();

        /// <summary>
        /// If the method isn't found, StopM is null and Holds skips the call.
        /// </summary>
        private static readonly MethodInfo StopM =
            AccessTools.Method(typeof(BaseAI), "StopMoving");

        internal static bool Any { get { return Dazed.Count > 0; } }

        internal static bool Is(ZDOID id)
        {
            Daz t;
            // An expired entry still in the map counts as not dazed.
            return Dazed.TryGetValue(id, out t) && Time.time < t.Until;
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, new Action<long, ZPackage>(OnDaze));
        }

        internal static void Put(List<Character> who) { Put(who, Seconds); }

        internal static void Put(List<Character> who, float seconds)
        {
            if (who.Count == 0 || seconds <= 0f || ZRoutedRpc.instance == null) return;

            var pkg = new ZPackage();
            pkg.Write(seconds);
            // With 40 creatures only the first 32 ids are written, matching the receiver's cap.
            pkg.Write(Mathf.Min(who.Count, 32));
            for (int i = 0; i < who.Count && i < 32; i++)
                pkg.Write(who[i].GetZDOID());

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        private static void OnDaze(long sender, ZPackage pkg)
        {
            // The receiver clamps on its own, so a 30 second request lasts 10 seconds.
            float seconds = Mathf.Clamp(pkg.ReadSingle(), 0f, 10f);
            int count = Mathf.Min(pkg.ReadInt(), 32);

            // Prune expired entries once the map grows.
            if (Dazed.Count > 64)
            {
                // Keys are collected first because the dictionary can't change while it is
                // enumerated.
                var expired = new List<ZDOID>();
                foreach (var kvp in Dazed)
                    if (Time.time >= kvp.Value.Until) expired.Add(kvp.Key);
                foreach (var id in expired) Dazed.Remove(id);
            }

            for (int i = 0; i < count; i++)
            {
                // The id is read before any skip so later ids stay aligned in the package.
                var id = pkg.ReadZDOID();
                var alive = Decoy.Find(id);
                if (alive == null || alive.IsDead() || alive.IsBoss()) continue;
                // A repeat daze replaces the entry, restarting both timers instead of adding to
                // them.
                Dazed[id] = new Daz { Until = Time.time + seconds, NextReel = Time.time + ReelEvery };

                DecoyMark.On(alive, id);
            }
        }

        /// Hold this creature still for the frame. False means leave it alone.
        internal static bool Holds(MonsterAI ai)
        {
            var c = ai.GetComponent<Character>();
            if (c == null) return false;
            var id = c.GetZDOID();
            Daz t;
            if (!Dazed.TryGetValue(id, out t)) return false;
            // Dead or expired creatures are dropped here and get their normal AI back.
            if (Time.time >= t.Until || c.IsDead())
            {
                Dazed.Remove(id);
                return false;
            }

            try
            {
                AiTarget.Set(ai, null);
                if (StopM != null) StopM.Invoke(ai, null);

                // Periodically stagger it backwards.
                if (Time.time >= t.NextReel)
                {
                    t.NextReel = Time.time + ReelEvery;
                    c.Stagger(-c.transform.forward);
                }
            }
            catch (Exception)
            {
                // Any failure ends the daze for this creature instead of holding it in a broken
                // state.
                Dazed.Remove(id);
                return false;
            }
            return true;
        }

        internal static void Reset() { Dazed.Clear(); }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    [HarmonyPriority(600)]
    internal static class FearPatch
    {
        static bool Prefix(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal)
        {
            try
            {
                // If an earlier prefix already cancelled the original, keep it cancelled.
                if (!__runOriginal) return false;

                // Daze is checked first and takes precedence over fear.
                if (Daze.Any && Daze.Holds(__instance))
                {
                    __result = true;
                    return false;
                }

                // Fear is consulted only for creatures that aren't dazed.
                if (!Fear.Any) return true;
                if (!Fear.Runs(__instance, dt)) return true;

                __result = true;
                return false;
            }
            catch (Exception ex) { PatchGuard.Fail("FearPatch", ex); return true; }
        }
    }
}
