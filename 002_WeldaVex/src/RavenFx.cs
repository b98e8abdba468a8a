using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// How the mod sounds and looks while it runs.
    ///
    /// Effects are cloned from the game's prefabs and played locally only:
    /// a prefab with a `ZNetView` is something the server replicates, so
    /// it is never cloned here.  Every clone is destroyed once its sounds
    /// and particles are done.
    /// </summary>
    internal static class RavenFx
    {
        private const float HearRange = 100f;

        /// <summary>
        /// Plays an effect for another player.  The packet carries the
        /// sender's name and position: the effect plays only on a player of
        /// that name, and only when the local player is close enough to hear it.
        /// </summary>
        internal static void Register(string rpc, Action<Player> play)
        {
            // The handler reads the packet through Sender and plays only when a matching player
            // comes back, so a packet from this machine or from beyond HearRange does nothing.
            ZRoutedRpc.instance.Register<ZPackage>(rpc, delegate(long sender, ZPackage pkg)
            {
                Player p = Sender(sender, pkg);
                if (p != null)
                {
                    play(p);
                }
            });
        }

        internal static void Broadcast(string rpc, Player p, Action<Player> play)
        {
            // The local player hears the effect at once; the RPC carries only name and position,
            // and Sender drops the copy that comes back to this session.
            play(p);
            // Without a routed RPC instance, as when no network is up, the effect stays local.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            // The write order, name then position, must match the reads in Sender.
            pkg.Write(p.GetPlayerName());
            pkg.Write(p.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, rpc, pkg);
        }

        private static Player Sender(long sender, ZPackage pkg)
        {
            string declared = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            Player mine = Player.m_localPlayer;
            // Sender is compared with this session's ID so the broadcaster never plays its own
            // effect twice.
            if (mine == null || sender == ZDOMan.GetSessionID() || Vector3.Distance(mine.transform.position, at) > HearRange)
            {
                return null;
            }
            // The player is matched by name, so when two players share a name the first one listed
            // gets the effect.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p != mine && p.GetPlayerName() == declared)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// The highest unnamed layer from 31 down to 8, or -1 when every one
        /// of them is named.
        /// </summary>
        internal static int FreeLayer()
        {
            // The search stops at 8, so layers 0 to 7 are never handed out.
            for (int i = 31; i >= 8; i--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                {
                    return i;
                }
            }
            return -1;
        }

        private static readonly Dictionary<string, GameObject> Found = new Dictionary<string, GameObject>();

        internal static GameObject Prefab(string name)
        {
            GameObject prefab;
            if (Found.TryGetValue(name, out prefab))
            {
                return prefab;
            }
            // A name that is not found is still cached as null, so later calls skip both searches
            // until Forget runs.
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null)
            {
                if (_loaded == null)
                {
                    _loaded = new Dictionary<string, GameObject>();
                    // This scans every loaded object once and keeps only root objects; among roots
                    // sharing a name, the first one found wins.
                    GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
                    for (int i = 0; i < all.Length; i++)
                    {
                        GameObject go = all[i];
                        if (go != null && go.transform.parent == null && !_loaded.ContainsKey(go.name))
                        {
                            _loaded[go.name] = go;
                        }
                    }
                }
                _loaded.TryGetValue(name, out prefab);
                if (prefab == null && Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Effect not found in the game: " + name);
                }
            }
            Found[name] = prefab;
            return prefab;
        }

        private static Dictionary<string, GameObject> _loaded;

        /// <summary>
        /// Plays every sound of a clone `stretch` times slower, and destroys the clone once its longest
        /// sound or particle burst is over.  The clone's own timed destruction is removed so it does not cut
        /// the slowed sound short.
        /// </summary>
        internal static void Stretch(GameObject made, float stretch)
        {
            if (made == null)
            {
                return;
            }
            // DestroyImmediate is used so the clone's own timer is gone before it could run,
            // rather than at the end of the frame.
            foreach (TimedDestruction own in made.GetComponentsInChildren<TimedDestruction>(true))
            {
                UnityEngine.Object.DestroyImmediate(own);
            }
            // Stretch is floored at 0.1, so pitch is at most 10; a stretch of 2 gives pitch 0.5
            // and a 3 s clip lasting 6.5 s.
            float pitch = 1f / Mathf.Max(0.1f, stretch);
            // Every clone lives at least 2 s, even with no clips or particles.
            float until = 2f;
            foreach (AudioSource source in made.GetComponentsInChildren<AudioSource>(true))
            {
                ZSFX zsfx = source.GetComponent<ZSFX>();
                if (zsfx != null)
                {
                    // A ZSFX gets the change as a pitch modifier rather than on the source
                    // directly.
                    zsfx.SetPitchModifier(pitch);
                }
                else
                {
                    source.pitch *= pitch;
                }
                if (source.clip != null)
                {
                    until = Mathf.Max(until, source.clip.length * stretch + 0.5f);
                }
                // The clip ZSFX ends up playing may be any of its list, so the longest of them
                // sets the lifetime.
                if (zsfx != null && zsfx.m_audioClips != null)
                {
                    foreach (AudioClip clip in zsfx.m_audioClips)
                    {
                        if (clip != null)
                        {
                            until = Mathf.Max(until, clip.length * stretch + 0.5f);
                        }
                    }
                }
            }
            foreach (ParticleSystem emitter in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                // A particle burst lasts its emit duration plus the longest start lifetime; for
                // example 1 s + 2 s + 0.5 s gives 3.5 s.
                until = Mathf.Max(until, emitter.main.duration + emitter.main.startLifetime.constantMax + 0.5f);
            }
            UnityEngine.Object.Destroy(made, until);
        }

        internal static bool PlayStretched(string name, Vector3 at, float stretch)
        {
            return PlayStretched(Prefab(name), at, stretch) != null;
        }

        internal static GameObject PlayStretched(string name, Vector3 at, float stretch, float louder)
        {
            GameObject made = PlayStretched(Prefab(name), at, stretch);
            // A louder of 1.001 or less is treated as no change.
            if (made == null || louder <= 1.001f)
            {
                return made;
            }
            float pitch = 1f / Mathf.Max(0.1f, stretch);
            foreach (AudioSource source in made.GetComponentsInChildren<AudioSource>(true))
            {
                if (source.clip == null)
                {
                    continue;
                }
                ZSFX zsfx = source.GetComponent<ZSFX>();
                // For example, volume 0.8 with louder 1.5 gives 1.2: the source plays at 1 and the
                // extra source plays 0.2.
                float volume = source.volume * louder;
                if (volume <= 1f)
                {
                    if (zsfx != null)
                    {
                        zsfx.SetVolumeModifier(louder);
                    }
                    else
                    {
                        source.volume = volume;
                    }
                    continue;
                }
                // Louder than one source can play: a second AudioSource on the same object plays the
                // rest of the volume, at the same pitch.
                if (zsfx == null)
                {
                    source.volume = 1f;
                }
                AudioSource extra = source.gameObject.AddComponent<AudioSource>();
                extra.clip = source.clip;
                extra.outputAudioMixerGroup = source.outputAudioMixerGroup;
                extra.spatialBlend = source.spatialBlend;
                extra.rolloffMode = source.rolloffMode;
                extra.minDistance = source.minDistance;
                extra.maxDistance = source.maxDistance;
                // The stretched pitch is set again for ZSFX sources, since Stretch only passed it
                // to ZSFX as a modifier.
                extra.pitch = zsfx != null ? source.pitch * pitch : source.pitch;
                extra.volume = Mathf.Clamp01(volume - 1f);
                extra.loop = false;
                // The extra source starts at the original's play position so the two stay in step.
                extra.time = source.time;
                extra.Play();
            }
            return made;
        }

        internal static GameObject PlayStretched(GameObject prefab, Vector3 at, float stretch)
        {
            try
            {
                // A prefab with a ZNetView is networked and is never cloned for a local effect.
                if (prefab == null || prefab.GetComponent<ZNetView>() != null)
                {
                    return null;
                }
                GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                made.SetActive(true);
                Stretch(made, stretch);
                return made;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                {
                    // Reaching here with a null prefab is impossible, because a null prefab
                    // returns before anything can throw.
                    Plugin.Instance.Log("Effect " + prefab.name + " failed: " + e.Message);
                }
                return null;
            }
        }

        internal static bool Play(string name, Vector3 at, Quaternion rot)
        {
            try
            {
                GameObject prefab = Prefab(name);
                if (prefab == null || prefab.GetComponent<ZNetView>() != null)
                {
                    return false;
                }
                GameObject made = UnityEngine.Object.Instantiate(prefab, at, rot);
                made.SetActive(true);
                // A clone that has its own TimedDestruction keeps it; otherwise it lives at least
                // 4 s, or as long as its longest clip plus 0.5 s.
                if (made.GetComponent<TimedDestruction>() == null)
                {
                    float until = 4f;
                    foreach (AudioSource source in made.GetComponentsInChildren<AudioSource>(true))
                    {
                        if (source.clip != null)
                        {
                            until = Mathf.Max(until, source.clip.length + 0.5f);
                        }
                    }
                    UnityEngine.Object.Destroy(made, until);
                }
                return true;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Effect " + name + " failed: " + e.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Drops every prefab looked up so far, so the next lookup searches
        /// the game again.
        /// </summary>
        internal static void Forget()
        {
            Found.Clear();
            // Dropping _loaded makes the next miss scan all loaded objects again, which picks up
            // prefabs loaded since the last scan.
            _loaded = null;
        }

        /// <summary>
        /// Looks up the effects the mod plays once, ahead of their first use.
        /// </summary>
        internal static void Warm()
        {
            string[] clips = { "sfx_raven_flap", "sfx_raven_kaw", "vfx_offering", "sfx_offering", "sfx_levelup", "vfx_skilllevelup", "fx_bossstone_attach", "sfx_bossstone_attach_done", "sfx_metalgate_close", "sfx_weapons_nature_impact" };
            for (int i = 0; i < clips.Length; i++)
            {
                string name = clips[i];
                RavenFx.Prefab(name);
            }
        }

        /// <summary>
        /// Creates the status effect in code the first time and hands the
        /// same one back afterwards.
        /// </summary>
        internal static T Template<T>(ref T cache, string name) where T : StatusEffect
        {
            if (cache == null)
            {
                cache = ScriptableObject.CreateInstance<T>();
                cache.name = name;
                // HideAndDontSave keeps the shared instance alive across scene loads and out of
                // saves.
                cache.hideFlags = HideFlags.HideAndDontSave;
            }
            return cache;
        }

        /// <summary>
        /// A renderer's `materials` are copies; they are remembered on its
        /// object so they are destroyed along with it.
        /// </summary>
        internal static Material[] OwnMaterials(Renderer r)
        {
            // Each read of materials hands back a fresh set of copies, so every call adds more to
            // be destroyed.
            Material[] mats = r.materials;
            OwnedMaterials owner = r.gameObject.GetComponent<OwnedMaterials>();
            if (owner == null)
            {
                owner = r.gameObject.AddComponent<OwnedMaterials>();
            }
            owner.Add(mats);
            return mats;
        }
    }
}
