/*
 * Three helpers for the sitting feature. SitClips maps an animator controller's clips onto the
 * SitClip slots by name and caches the array per controller. SitSense caches, for each player, a
 * boss and the nearest hostile creature nearby, and scans again only when the entry is Every
 * seconds old. SitBodyStyle holds one bird's body-motion tuning, and its Copy gives the duplicate
 * that SitSystem keeps as the built values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // The raven's sitting clips, found once per animator controller by their names.
    internal static class SitClips
    {
        /// <summary>
        /// Length of each clip array, which is indexed by (int)SitClip.
        /// </summary>
        internal const int Count = 7;

        /// <summary>
        /// One array per controller; nothing here removes entries, and every caller gets the same
        /// array object.
        /// </summary>
        private static readonly Dictionary<RuntimeAnimatorController, AnimationClip[]> Found = new Dictionary<RuntimeAnimatorController, AnimationClip[]>();

        // The seven clips, found by the end of each name; the first clip that matches a
        // slot keeps it.
        internal static AnimationClip[] Of(Animator a)
        {
            if (a == null || a.runtimeAnimatorController == null) return null;
            RuntimeAnimatorController ctrl = a.runtimeAnimatorController;
            AnimationClip[] clips;
            if (Found.TryGetValue(ctrl, out clips)) return clips;
            clips = new AnimationClip[Count];
            foreach (AnimationClip c in ctrl.animationClips)
            {
                if (c == null) continue;
                string n = c.name.ToLowerInvariant();
                // Endings are tested before the talk test, so a clip named "talk_idle" lands in
                // Idle; the turn clips must match the whole lower-case name.
                int k = n.EndsWith("idle2") ? (int)SitClip.Idle2
                      : n.EndsWith("idle3") ? (int)SitClip.Idle3
                      : n.EndsWith("idle4") ? (int)SitClip.Idle4
                      : n.EndsWith("idle") ? (int)SitClip.Idle
                      : n.Contains("talk") ? (int)SitClip.Talk
                      : n == "turnleft" ? (int)SitClip.TurnL
                      : n == "turnright" ? (int)SitClip.TurnR
                      : -1;
                // The first match wins, so a later clip with the same ending is ignored.
                if (k >= 0 && clips[k] == null) clips[k] = c;
            }
            // Cached even when slots stay null, so the log below appears once per controller.
            Found[ctrl] = clips;
            if (Plugin.Instance != null)
            {
                StringBuilder s = new StringBuilder("Sitting clips:");
                for (int i = 0; i < Count; i++)
                    s.Append(' ').Append((SitClip)i).Append('=')
                     .Append(clips[i] != null ? clips[i].name + " " + clips[i].length.ToString("0.00") + " s" : "none");
                Plugin.Instance.Log(s.ToString());
            }
            return clips;
        }

        /// <summary>
        /// Usable only if there is a controller and it yields an idle clip; the first call also
        /// fills the cache.
        /// </summary>
        internal static bool Ready(Animator a)
        {
            AnimationClip[] c = Of(a);
            return c != null && c[(int)SitClip.Idle] != null;
        }
    }

    // A boss within BossRange and the nearest hostile creature within LookRange of each
    // player, looked up again at most every Every seconds.
    internal static class SitSense
    {
        internal static float Every = 0.4f;

        private static float _prune;
        private static readonly Dictionary<Player, Seen> All = new Dictionary<Player, Seen>();

        private sealed class Seen
        {
            public Character Boss;
            public Character Enemy;
            public float At = -10f;
        }

        // the boss and the nearest live hostile creature around p; prunes the cache every 30 s.
        internal static void Around(Player p, out Character boss, out Character enemy)
        {
            boss = null;
            enemy = null;
            if (p == null) return;
            // Keys that compare equal to null are swept out at most every 30 s.
            if (Time.time >= _prune)
            {
                _prune = Time.time + 30f;
                Prune();
            }
            Seen s;
            if (!All.TryGetValue(p, out s)) { s = new Seen(); All[p] = s; }
            // At starts at -10, so with Every at 0.4 a new entry scans on its first call.
            if (Time.time - s.At >= Every)
            {
                s.At = Time.time;
                s.Boss = null;
                s.Enemy = null;
                Vector3 pos = p.transform.position;
                float near = ShoulderLife.LookRange;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == p || c.IsDead()) continue;
                    float d = Vector3.Distance(c.transform.position, pos);
                    // A boss only fills the boss slot, with the first one found within BossRange
                    // regardless of distance. Other creatures compete for the nearest within
                    // LookRange, skipping players and anything BaseAI does not count as hostile to
                    // p.
                    if (c.IsBoss())
                    {
                        if (d <= ShoulderLife.BossRange && s.Boss == null) s.Boss = c;
                    }
                    else if (d < near && !c.IsPlayer() && BaseAI.IsEnemy(p, c))
                    {
                        s.Enemy = c;
                        near = d;
                    }
                }
            }
            // Cached hits are checked for death on every call, since they may die between scans.
            boss = s.Boss != null && !s.Boss.IsDead() ? s.Boss : null;
            enemy = s.Enemy != null && !s.Enemy.IsDead() ? s.Enemy : null;
        }

        private static void Prune()
        {
            List<Player> gone = null;
            foreach (Player p in All.Keys) if (p == null) { if (gone == null) gone = new List<Player>(); gone.Add(p); }
            if (gone != null) foreach (Player p in gone) All.Remove(p);
        }
    }

    /// <summary>
    /// SitSystem reads and writes all public instance fields here by name, so a field added here
    /// becomes a sit.txt key.
    /// </summary>
    internal sealed class SitBodyStyle
    {
        public float Hz, Damp, Gain, MaxTilt;
        public float DipHz, DipDamp, DipGain, DipMax;
        public float YawHz, YawDamp;
        public float Grip, JoltShare, WindLean;
        /// <summary>
        /// A memberwise copy; with only float fields, changes to the original do not reach it.
        /// </summary>
        internal SitBodyStyle Copy() { return (SitBodyStyle)MemberwiseClone(); }
    }
}
