/*
 * Spawns local effect prefabs and relays them to nearby players. Broadcast plays the effect on the
 * sender, then sends the player's name and position to everybody by routed RPC; the handler set up
 * by Register resolves that to another player within 100 m and runs the same callback. Prefab
 * resolves names through ZNetScene, then through a one-time index of all loaded root GameObjects,
 * caching hits and misses until Forget. Play and PlayStretched spawn non-networked copies that
 * clean themselves up, and Stretch slows their audio and extends their lifetime. Own instantiates
 * EffectList entries following their flags. Template and OwnMaterials create objects that this
 * code holds on to.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class RavenFx
    {
        private const float HearRange = 100f;

        /// <summary>
        /// The handler expects the package layout written by Broadcast: name first, then position.
        /// </summary>
        internal static void Register(string rpc, Action<Player> play)
        {
            ZRoutedRpc.instance.Register<ZPackage>(rpc, (sender, pkg) =>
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
            // The effect plays locally first, so it still shows without a routed RPC instance.
            play(p);
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetPlayerName());
            pkg.Write(p.transform.position);
            // Everybody includes the sender; Sender drops the echo by session id, so the sender
            // does not play the effect twice.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, rpc, pkg);
        }

        private static Player Sender(long sender, ZPackage pkg)
        {
            // Reads happen in the same order as Broadcast's writes.
            string name = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            Player local = Player.m_localPlayer;
            if (local == null || sender == ZDOMan.GetSessionID())
            {
                return null;
            }

            // Events more than HearRange metres from the local player are ignored.
            if (Vector3.Distance(local.transform.position, at) > HearRange)
            {
                return null;
            }

            // Matches by display name; the first other player with that name wins, and no match
            // yields null.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p != local && p.GetPlayerName() == name)
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans from 31 down to 8 for a layer with no name and returns -1 if every one is named;
        /// layers 0–7 are Unity's built-in range.
        /// </summary>
        internal static int FreeLayer()
        {
            for (int layer = 31; layer >= 8; layer--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
                {
                    return layer;
                }
            }

            return -1;
        }

        /// <summary>
        /// Caches nulls too, so a missing name is searched and logged only once until Forget.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Found = new Dictionary<string, GameObject>();

        /// <summary>
        /// Built lazily on the first miss, because FindObjectsOfTypeAll walks every loaded object.
        /// </summary>
        private static Dictionary<string, GameObject> _loaded;

        internal static GameObject Prefab(string name)
        {
            if (Found.TryGetValue(name, out GameObject ground))
            {
                return ground;
            }

            ground = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

            if (ground == null)
            {
                if (_loaded == null)
                {
                    _loaded = new Dictionary<string, GameObject>();
                    foreach (GameObject g in Resources.FindObjectsOfTypeAll<GameObject>())
                    {
                        // Only root objects are indexed.
                        if (g == null || g.transform.parent != null)
                        {
                            continue;
                        }

                        // Among objects with the same name, the one with the higher Worth is kept.
                        if (!_loaded.TryGetValue(g.name, out GameObject had) || Better(g, had))
                        {
                            _loaded[g.name] = g;
                        }
                    }
                }

                _loaded.TryGetValue(name, out ground);

                if (ground == null && Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Effect not found in the game: " + name);
                }
            }

            Found[name] = ground;
            return ground;
        }

        /// <summary>
        /// Instantiates each enabled entry of the list, applying its placement, scale and
        /// attachment flags. The caller gets the new objects and is responsible for them, since no
        /// lifetime is set here; a null list yields an empty array.
        /// </summary>
        internal static GameObject[] Own(EffectList list, Vector3 pos, Quaternion rot, Transform parent = null,
            float scale = 1f, int variant = -1)
        {
            if (list == null || list.m_effectPrefabs == null)
            {
                return new GameObject[0];
            }

            List<GameObject> made = new List<GameObject>(list.m_effectPrefabs.Length);
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data == null || !data.m_enabled || data.m_prefab == null)
                {
                    continue;
                }

                // Entries with a negative m_variant always play. A non-negative variant keeps only
                // entries with that exact variant, and the default -1 plays all entries.
                if (variant >= 0 && data.m_variant >= 0 && data.m_variant != variant)
                {
                    continue;
                }

                Transform at = parent;
                Vector3 spot = pos;
                Quaternion turn = rot;

                // A matching child becomes both the spawn point and the attachment point;
                // otherwise parent and pos are used.
                if (!string.IsNullOrEmpty(data.m_childTransform) && parent != null)
                {
                    Transform spotRef = Utils.FindChild(parent, data.m_childTransform);
                    if (spotRef != null)
                    {
                        at = spotRef;
                        spot = spotRef.position;
                    }
                }

                if (at != null && data.m_inheritParentRotation)
                {
                    turn = at.rotation;
                }

                // A random rotation overrides any inherited rotation.
                if (data.m_randomRotation)
                {
                    turn = UnityEngine.Random.rotation;
                }

                GameObject g = UnityEngine.Object.Instantiate(data.m_prefab, spot, turn);
                // Scale precedence is: m_scale, then a "Visual" child's scale, then the parent's
                // scale. For example, scale 2 with a parent of (1,1.5,1) and m_inheritParentScale
                // gives (2,3,2).
                if (data.m_scale)
                {
                    g.transform.localScale = parent != null && data.m_inheritParentScale
                        ? parent.localScale * scale
                        : new Vector3(scale, scale, scale);
                }
                else if (parent != null && data.m_multiplyParentVisualScale)
                {
                    Transform visual = parent.Find("Visual");
                    if (visual != null)
                    {
                        g.transform.localScale = Vector3.Scale(g.transform.localScale, visual.localScale);
                    }
                }
                else if (parent != null && data.m_inheritParentScale)
                {
                    g.transform.localScale = parent.localScale;
                }

                if (data.m_attach && at != null)
                {
                    g.transform.SetParent(at);
                }

                // A ParentConstraint makes the object follow at without reparenting; the offsets
                // come from the prefab's own transform.
                if (data.m_follow && at != null)
                {
                    UnityEngine.Animations.ParentConstraint follow = g.AddComponent<UnityEngine.Animations.ParentConstraint>();
                    UnityEngine.Animations.ConstraintSource src = new UnityEngine.Animations.ConstraintSource();
                    src.sourceTransform = at;
                    src.weight = 1f;
                    follow.AddSource(src);
                    follow.locked = true;
                    follow.SetTranslationOffset(0, data.m_prefab.transform.position);
                    follow.SetRotationOffset(0, data.m_prefab.transform.rotation.eulerAngles);
                    follow.constraintActive = true;
                }
                made.Add(g);
            }

            return made.ToArray();
        }

        /// <summary>
        /// An object outside any valid scene, such as an asset, scores 2, and working shaders per
        /// Shoulder.ShadersWork add 1, so an asset with working shaders scores 3.
        /// </summary>
        private static int Worth(GameObject o)
        {
            return (o.scene.IsValid() ? 0 : 2) + (Shoulder.ShadersWork(o) ? 1 : 0);
        }

        private static bool Better(GameObject o, GameObject had)
        {
            // On a tie, the object found earlier is kept.
            return had == null || Worth(o) > Worth(had);
        }

        /// <summary>
        /// Existing TimedDestruction components are removed so the lifetime computed here governs.
        /// Pitch is 1/stretch, with stretch floored at 0.1. For example, stretch 2 gives pitch 0.5,
        /// and a 3 s clip gives a life of max(2, 3·2+0.5) = 6.5 s.
        /// </summary>
        internal static void Stretch(GameObject made, float stretch)
        {
            if (made == null)
            {
                return;
            }

            foreach (TimedDestruction old in made.GetComponentsInChildren<TimedDestruction>(true))
            {
                UnityEngine.Object.DestroyImmediate(old);
            }

            float pitch = 1f / Mathf.Max(0.1f, stretch);
            float life = 2f;

            foreach (AudioSource source in made.GetComponentsInChildren<AudioSource>(true))
            {
                // ZSFX takes a pitch modifier; plain sources have their pitch multiplied directly.
                ZSFX slot = source.GetComponent<ZSFX>();
                if (slot != null)
                {
                    slot.SetPitchModifier(pitch);
                }
                else
                {
                    source.pitch *= pitch;
                }

                if (source.clip != null)
                {
                    life = Mathf.Max(life, source.clip.length * stretch + 0.5f);
                }

                if (slot != null && slot.m_audioClips != null)
                {
                    foreach (AudioClip c in slot.m_audioClips)
                    {
                        if (c != null)
                        {
                            life = Mathf.Max(life, c.length * stretch + 0.5f);
                        }
                    }
                }
            }

            // Particle lifetime is not scaled by stretch: it is duration + maximum start lifetime
            // + 0.5.
            foreach (ParticleSystem system in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                life = Mathf.Max(life,
                    system.main.duration + system.main.startLifetime.constantMax + 0.5f);
            }

            UnityEngine.Object.Destroy(made, life);
        }

        internal static bool PlayStretched(string name, Vector3 at, float stretch)
        {
            return PlayStretched(Prefab(name), at, stretch) != null;
        }

        /// <summary>
        /// louder multiplies volume, and values up to 1.001 count as no change. A source's volume
        /// cannot exceed 1, so the excess goes to a second source on the same object. For example,
        /// volume 0.8 with louder 2 gives a goal of 1.6: the original plays at 1 and the copy at
        /// 0.6, so the total tops out near double.
        /// </summary>
        internal static GameObject PlayStretched(string name, Vector3 at, float stretch, float louder)
        {
            GameObject made = PlayStretched(Prefab(name), at, stretch);
            if (made == null || louder <= 1.001f)
            {
                return made;
            }

            float pitch = 1f / Mathf.Max(0.1f, stretch);

            foreach (AudioSource a in made.GetComponentsInChildren<AudioSource>(true))
            {
                if (a.clip == null)
                {
                    continue;
                }

                ZSFX rec = a.GetComponent<ZSFX>();
                float goal = a.volume * louder;
                if (goal <= 1f)
                {
                    if (rec != null)
                    {
                        rec.SetVolumeModifier(louder);
                    }
                    else
                    {
                        a.volume = goal;
                    }
                }
                else
                {
                    // Sources with a ZSFX keep their volume handling, because only the copy
                    // carries the excess.
                    if (rec == null)
                    {
                        a.volume = 1f;
                    }

                    AudioSource copy = a.gameObject.AddComponent<AudioSource>();
                    copy.clip = a.clip;
                    copy.outputAudioMixerGroup = a.outputAudioMixerGroup;
                    copy.spatialBlend = a.spatialBlend;
                    copy.rolloffMode = a.rolloffMode;
                    copy.minDistance = a.minDistance;
                    copy.maxDistance = a.maxDistance;
                    // For ZSFX sources, Stretch handed the pitch to the modifier rather than
                    // writing a.pitch, so it is applied to the copy here; plain sources already
                    // carry it.
                    copy.pitch = rec != null ? a.pitch * pitch : a.pitch;
                    copy.volume = Mathf.Clamp01(goal - 1f);
                    copy.loop = false;
                    // Copying the time starts the copy at the original's playback position.
                    copy.time = a.time;
                    copy.Play();
                }
            }

            return made;
        }

        /// <summary>
        /// Prefabs with a ZNetView are refused so nothing networked is spawned locally. Failures
        /// are logged and return null.
        /// </summary>
        internal static GameObject PlayStretched(GameObject prefab, Vector3 at, float stretch)
        {
            try
            {
                if (prefab == null || prefab.GetComponent<ZNetView>() != null)
                {
                    return null;
                }

                GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                // An instance copies the active state of its source, so it is forced on.
                made.SetActive(true);
                Stretch(made, stretch);
                return made;
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Effect " + prefab.name + " failed: " + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Not stretched. A TimedDestruction on the prefab is kept; otherwise the object is
        /// destroyed after the longer of 4 s and the longest clip + 0.5 s.
        /// </summary>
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
                if (made.GetComponent<TimedDestruction>() == null)
                {
                    float life = 4f;
                    foreach (AudioSource source in made.GetComponentsInChildren<AudioSource>(true))
                    {
                        if (source.clip != null)
                        {
                            life = Mathf.Max(life, source.clip.length + 0.5f);
                        }
                    }

                    UnityEngine.Object.Destroy(made, life);
                }

                return true;
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Effect " + name + " failed: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Later Prefab calls search again and rebuild the index.
        /// </summary>
        internal static void Forget()
        {
            Found.Clear();
            _loaded = null;
        }

        /// <summary>
        /// Resolves these names ahead of use, so lookups and missing-effect logs happen now rather
        /// than at first play.
        /// </summary>
        internal static void Warm()
        {
            string[] wanted = { "sfx_raven_flap", "sfx_raven_kaw", "vfx_offering", "sfx_offering", "sfx_levelup",
                "vfx_skilllevelup", "fx_bossstone_attach", "sfx_bossstone_attach_done", "sfx_metalgate_close",
                "sfx_weapons_nature_impact" };
            foreach (string name in wanted)
            {
                Prefab(name);
            }
        }


        /// <summary>
        /// Creates one instance per cache field. HideAndDontSave keeps it out of the hierarchy, out
        /// of saves, and from being unloaded as an unused asset.
        /// </summary>
        internal static T Template<T>(ref T cache, string name) where T : StatusEffect
        {
            if (cache == null)
            {
                cache = ScriptableObject.CreateInstance<T>();
                cache.name = name;
                cache.hideFlags = HideFlags.HideAndDontSave;
            }

            return cache;
        }

        /// <summary>
        /// Reading Renderer.materials gives per-renderer instances; registering them on
        /// OwnedMaterials destroys them along with the GameObject.
        /// </summary>
        internal static Material[] OwnMaterials(Renderer r)
        {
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
