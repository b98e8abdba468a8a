/*
 * Runs the wings effect across players. Register ties the burst RPC name to SpawnBurst, Burst
 * broadcasts it, and SpawnBurst plays a gust, a slowed cast sound and a short caw at the player.
 * Publish stores in a network flag whether the player has the Wings status effect. Every half
 * second Tick reads that flag for all players, creates a WingsStreams trail for each living player
 * who has it, and fades out trails whose player is gone or has lost it. Drawn maps each player to
 * their trail object, and Reset destroys all of them at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Wings effect: a gust and a sound on the burst, and a trail at each foot
    // of every player wearing the effect.
    internal static class WingsFx
    {
        /// <summary>
        /// The same name is used both to register the handler and to broadcast, so it must match on
        /// every client.
        /// </summary>
        internal const string RpcBurst = "RavenWatch_WingsFx";
        internal const string Sound = "sfx_weapons_nature_impact";

        // Playback of the cast sound: 1 is normal, 2 is twice as slow, the same cut
        // lower in pitch.
        internal static float SoundStretch = 2f;
        internal static float SoundLouder = 1.3f;

        private static readonly Dictionary<Player, GameObject> Drawn = new Dictionary<Player, GameObject>();
        private const string Key = "RavenWatch_Wings";
        /// <summary>
        /// Next Time.time at which Tick does work, which limits it to one pass every 0.5 s.
        /// </summary>
        private static float _next;

        internal static void Register()
        {
            RavenFx.Register(RpcBurst, SpawnBurst);
        }

        internal static void Burst(Player p)
        {
            RavenFx.Broadcast(RpcBurst, p, SpawnBurst);
        }

        private static void SpawnBurst(Player p)
        {
            // Any exception is logged by message and swallowed, so a failed effect doesn't escape
            // the RPC handler.
            try
            {
                Feathers.Gust(p);
                RavenFx.PlayStretched(Sound, p.transform.position + Vector3.up * 1.2f,
                    SoundStretch, SoundLouder);
                // The raven's call, kept brief.
                ScreamFx.Caw(p, true, 1.3f, 0.7f);
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Wings effect failed: " + ex.Message);
            }
        }

        internal static void Publish(Player p)
        {
            NetFlag.Set(p, Key, p.GetSEMan().HaveStatusEffect(Wings.Hash));
        }

        internal static void Reset()
        {
            // Destroys trails immediately, with no fade, unlike the removal path in Tick.
            foreach (GameObject g in Drawn.Values) if (g != null) UnityEngine.Object.Destroy(g);
            Drawn.Clear();
        }

        internal static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            // Removals are collected first and applied after the loop, because removing from a
            // Dictionary while enumerating it throws.
            List<Player> gone = null;
            foreach (KeyValuePair<Player, GameObject> kv in Drawn)
            {
                // A destroyed Player compares equal to null through Unity's overloaded ==, so
                // trails of players who left are faded too.
                if (kv.Key == null || !Wants(kv.Key))
                {
                    Fade(kv.Value);
                    if (gone == null) gone = new List<Player>();
                    gone.Add(kv.Key);
                }
            }
            if (gone != null)
                foreach (Player p in gone) Drawn.Remove(p);
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null || !Wants(pl)) continue;
                GameObject g;
                // Also replaces an entry whose object was destroyed. A null result from a failed
                // Make is stored and retried on the next tick.
                if (!Drawn.TryGetValue(pl, out g) || g == null)
                    Drawn[pl] = Make(pl);
            }
        }

        private static bool Wants(Player pl) => !pl.IsDead() && NetFlag.Get(pl, Key);

        // Whether this player is wearing the effect right now.
        internal static bool On(Player pl) => pl != null && Wants(pl);

        /// <summary>
        /// With a WingsStreams component, only the emission stops and the object removes itself
        /// later; any other object is destroyed immediately.
        /// </summary>
        private static void Fade(GameObject g)
        {
            if (g == null) return;
            WingsStreams s = g.GetComponent<WingsStreams>();
            if (s != null) s.Stop();
            else UnityEngine.Object.Destroy(g);
        }

        private static GameObject Make(Player pl)
        {
            try
            {
                GameObject go = new GameObject("RavenWatch_WingsTrail");
                go.AddComponent<WingsStreams>().Init(pl);
                return go;
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Wings trail failed: " + ex.Message);
                return null;
            }
        }
    }

    // Two children (left foot, right foot), each carrying a foot stream. Moving
    // the children with the feet lays a trail behind the step.
    internal class WingsStreams : MonoBehaviour
    {
        private Player _pl;
        private readonly Transform[] _at = new Transform[2];
        /// <summary>
        /// Stays null unless FootStep has at least two feet, in which case Place falls back to
        /// offsets from the player.
        /// </summary>
        private Transform[] _feet;
        private bool _stopped;

        internal void Init(Player pl)
        {
            _pl = pl;
            FootStep fs = pl != null ? pl.GetComponent<FootStep>() : null;
            if (fs != null && fs.m_feet != null && fs.m_feet.Length >= 2)
                _feet = fs.m_feet;
            for (int i = 0; i < 2; i++)
            {
                GameObject go = new GameObject(i == 0 ? "LeftFoot" : "RightFoot");
                go.transform.SetParent(transform, false);
                _at[i] = go.transform;
                // Placed before the stream is attached, so the trail starts at the foot and not at
                // the world origin.
                Place(i);
                // A continuous trail off each foot.
                Feathers.FootStream(go.transform);
            }
        }

        // Each foot anchor at the player's foot; without feet, 14 cm to each
        // side and 8 cm up.
        private void Place(int i)
        {
            if (_pl == null || _at[i] == null) return;
            if (_feet != null && _feet[i] != null) { _at[i].position = _feet[i].position; return; }
            _at[i].position = _pl.transform.position
                              + _pl.transform.right * (i == 0 ? -0.14f : 0.14f)
                              + Vector3.up * 0.08f;
        }

        private void LateUpdate()
        {
            if (_stopped) return;
            // The player was destroyed, so the trail fades out instead of hanging in place.
            if (_pl == null)
            {
                Stop();
                return;
            }
            Place(0);
            Place(1);
        }

        internal void Stop()
        {
            // Repeated calls do nothing, so Tick and LateUpdate can both call Stop.
            if (_stopped) return;
            _stopped = true;
            // Inactive children are included. Turning off emission leaves live particles to
            // finish, and the 3 s delayed Destroy gives them time to fade.
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                var em = ps.emission;
                em.enabled = false;
            }
            UnityEngine.Object.Destroy(gameObject, 3f);
        }
    }
}
