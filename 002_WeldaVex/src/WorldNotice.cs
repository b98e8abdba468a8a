/*
 * Once a second it scans Odin and Raven instances, which Awake postfixes register in shared lists.
 * The first one within range that has not been announced before prompts one shoulder-bird line,
 * and the tick ends there. Odin is always checked before ravens. Seen holds instance ids and is
 * never cleared, so an object is announced once for as long as it keeps its id.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class WorldNotice
    {
        internal static float RivalNear = 20f;
        internal static float OdinNear = 30f;
        internal static readonly List<Raven> Ravens = new List<Raven>();
        internal static readonly List<Odin> Odins = new List<Odin>();
        private static readonly HashSet<int> Seen = new HashSet<int>();
        private static float _next;

        internal static void Tick(Player p)
        {
            if (p == null || Time.time < _next) return;
            _next = Time.time + 1f;
            Ravens.RemoveAll(r => r == null);
            Odins.RemoveAll(o => o == null);
            Vector3 at = p.transform.position;
            // Одін перед воронами.
            foreach (Odin o in Odins)
            {
                if (!o.gameObject.activeInHierarchy) continue;
                // Uses a strict greater-than, so an Odin exactly 30 m away still counts.
                if ((o.transform.position - at).sqrMagnitude > OdinNear * OdinNear) continue;
                // Add returns false for an id already present. Only objects within range are
                // marked.
                if (!Seen.Add(o.GetInstanceID())) continue;
                Say(p, "world_odin", true);
                return;
            }
            foreach (Raven r in Ravens)
            {
                if (!r.gameObject.activeInHierarchy) continue;
                if ((r.transform.position - at).sqrMagnitude > RivalNear * RivalNear) continue;
                // Ravens showing a WeldaVex_ text are left out.
                Raven.RavenText cur = Plugin.CurrentText(r);
                // Skips ravens with no current text, and those whose key starts with
                // WeldaVex_. A raven with a null key still passes.
                if (cur == null || cur.m_key != null && cur.m_key.StartsWith("WeldaVex_")) continue;
                if (!Seen.Add(r.GetInstanceID())) continue;
                Say(p, "world_rival", false);
                return;
            }
        }

        private static void Say(Player p, string tag, bool either)
        {
            bool h = Shoulder.ModelOf(p, false) != null;
            bool m = Shoulder.ModelOf(p, true) != null;
            if (!h && !m) return;
            // With both birds present, an Odin line picks one at random, while a rival line always
            // uses the false (hugin) bird. With only one bird, that bird speaks.
            bool useMunin = h && m ? either && UnityEngine.Random.value < 0.5f : m;
            // Gated by the Event voice, unlike WorldReact, which uses Shoulder.
            if (!Director.May(Director.Voice.Event)) return;
            string said = Satiety.Say(p, useMunin, tag);
            if (string.IsNullOrEmpty(said)) return;
            RavenSkills.SayFromShoulder(p, useMunin, said);
            Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(said));
        }
    }

    [HarmonyPatch(typeof(Raven), "Awake")]
    internal static class WorldNoticeRavenPatch
    {
        private static void Postfix(Raven __instance)
        {
            if (__instance != null && !WorldNotice.Ravens.Contains(__instance)) WorldNotice.Ravens.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Odin), "Awake")]
    internal static class WorldNoticeOdinPatch
    {
        private static void Postfix(Odin __instance)
        {
            if (__instance != null && !WorldNotice.Odins.Contains(__instance)) WorldNotice.Odins.Add(__instance);
        }
    }
}
