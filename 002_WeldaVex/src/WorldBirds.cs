/*
 * Keeps a shared list of flying world birds, filled by a Harmony postfix on the bird's Awake (or
 * Start), so that Near can pick the closest live one to a player and return its network id.
 * WorldReact is polled with a player, at most once a second. It watches for the change from wet to
 * dry, which makes the shoulder birds shake, and for the change into cold, which may trigger a
 * spoken line. Each of these reactions then waits PauseMinutes before it can fire again.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class WorldBirds
    {
        /// <summary>
        /// Search radius in metres. Near compares it squared, so 40 becomes 1600.
        /// </summary>
        internal static float Range = 40f;

        // Усі птахи світу.
        internal static readonly List<RandomFlyingBird> All = new List<RandomFlyingBird>();

        // Найближчий птах у межах Range.
        internal static bool Near(Player p, out ZDOID id)
        {
            id = ZDOID.None;
            // Entries that compare equal to null, which for Unity objects includes destroyed ones,
            // are pruned before each search.
            All.RemoveAll(b => b == null);
            // Squared distances avoid a square root. With Range 40 the bound starts at 1600, and a
            // bird 30 m away (900) replaces it.
            float best = Range * Range;
            foreach (RandomFlyingBird b in All)
            {
                if (!b.gameObject.activeInHierarchy) continue;
                float d = (b.transform.position - p.transform.position).sqrMagnitude;
                // A bird exactly at Range is excluded. On equal distances the earlier bird in the
                // list wins.
                if (d >= best) continue;
                ZNetView nz = b.GetComponent<ZNetView>();
                // A bird without a valid network view cannot yield an id, so it is passed over
                // even if it is closest.
                if (nz == null || !nz.IsValid()) continue;
                best = d;
                id = nz.GetZDO().m_uid;
            }
            // True only when some bird set id; otherwise id stays ZDOID.None.
            return id != ZDOID.None;
        }
    }

    [HarmonyPatch]
    internal static class WorldBirdsPatch
    {
        // Awake, а де нема Awake — Start.
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(RandomFlyingBird), "Awake")
                   ?? AccessTools.Method(typeof(RandomFlyingBird), "Start");
        }

        /// <summary>
        /// The patch is skipped entirely when the bird type has neither Awake nor Start.
        /// </summary>
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static void Postfix(RandomFlyingBird __instance)
        {
            // The Contains check stops a second registration of the same bird.
            if (__instance != null && !WorldBirds.All.Contains(__instance)) WorldBirds.All.Add(__instance);
        }
    }

    internal static class WorldReact
    {
        /// <summary>
        /// Each shoulder bird rolls this chance on its own.
        /// </summary>
        internal static float ShakeChance = 0.6f;
        internal static float ShakeSay = 0.3f;
        internal static float ColdSay = 0.3f;
        /// <summary>
        /// Shared cooldown for shaking and for the cold remark. 10 minutes becomes 600 seconds.
        /// </summary>
        internal static float PauseMinutes = 10f;
        /// <summary>
        /// The previous tick's states. Reactions fire only on a change, not while a state lasts.
        /// </summary>
        private static bool _wasWet;
        private static bool _wasCold;
        private static float _shakeFree;
        private static float _coldFree;
        private static float _next;

        /// <summary>
        /// True inside a heat effect area, or when cold or freezing outside shelter.
        /// </summary>
        internal static bool Fluffed(Player pl)
        {
            if (pl == null) return false;
            if (EffectArea.IsPointInsideArea(pl.transform.position,
                    EffectArea.Type.Heat, 1f) != null) return true;
            return EnvMan.instance != null &&
                (EnvMan.IsCold() || EnvMan.IsFreezing()) && !pl.InShelter();
        }

        internal static void Tick(Player p)
        {
            if (p == null || EnvMan.instance == null || Time.time < _next) return;
            // Limits the work below to one pass per second.
            _next = Time.time + 1f;
            bool wet = EnvMan.IsWet() && !Senses.Indoors && !Senses.Underground;
            bool cold = (EnvMan.IsCold() || EnvMan.IsFreezing()) && !p.InShelter();
            if (_wasWet && !wet && Time.time >= _shakeFree) Shake(p);
            // The cooldown starts on the change into cold even when the ColdSay roll stays silent.
            if (cold && !_wasCold && Time.time >= _coldFree)
            {
                _coldFree = Time.time + PauseMinutes * 60f;
                if (UnityEngine.Random.value < ColdSay) Say(p, "world_cold");
            }
            // Updated after the checks, so the next tick compares against this one.
            _wasWet = wet;
            _wasCold = cold;
        }

        private static void Shake(Player p)
        {
            // The cooldown starts before the rolls, so it runs even when no bird shakes.
            _shakeFree = Time.time + PauseMinutes * 60f;
            bool any = false;
            // Index 0 asks for the model with false and index 1 with true, matching the hugin and
            // munin checks in Say.
            for (int i = 0; i < 2; i++)
            {
                GameObject bird = Shoulder.ModelOf(p, i == 1);
                ShoulderLife life = bird != null ? bird.GetComponent<ShoulderLife>() : null;
                if (life == null || UnityEngine.Random.value >= ShakeChance) continue;
                life.ShakeNow();
                any = true;
            }
            // A line is possible only when at least one bird actually shook.
            if (any && UnityEngine.Random.value < ShakeSay) Say(p, "world_shake");
        }

        private static void Say(Player p, string tag)
        {
            bool hugin = Shoulder.ModelOf(p, false) != null;
            bool munin = Shoulder.ModelOf(p, true) != null;
            // Needs a bird on either shoulder and the Director's permission for the Shoulder
            // voice.
            if (!hugin && !munin || !Director.May(Director.Voice.Shoulder)) return;
            // На обох — навмання.
            bool useMunin = hugin && munin
                ? UnityEngine.Random.value < 0.5f
                : munin;
            string said = Satiety.Say(p, useMunin, tag);
            if (string.IsNullOrEmpty(said)) return;
            RavenSkills.SayFromShoulder(p, useMunin, said);
            // Reports how long the line takes to read, so the Director can gate later speech.
            Director.Spoke(Director.Voice.Shoulder, RavenSpeech.ReadSeconds(said));
        }
    }
}
