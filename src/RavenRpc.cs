/*
 * Plays sounds and visual effects by prefab name, shares them between nearby players, and ties
 * copied materials and a neck point to the objects that use them. Broadcast plays an effect
 * locally and sends the player's name and position as a routed RPC. On other peers the handler set
 * up by Register plays it for that player, but only within HearRange of the local player. Prefab
 * resolves a name through its own cache, then ZNetScene, then a scan of every loaded root object;
 * the scan is repeated only a limited number of times, and Forget resets it. Own, Stretch,
 * PlayStretched and Play instantiate effects and decide when they are destroyed.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;

namespace WeldaVex
{
    /// <summary>Routed RPCs, sound effects and painted signs</summary>
    internal static class RavenFx
    {
        /// <summary>
        /// World units, compared with the distance from the local player to the position the sender
        /// wrote.
        /// </summary>
        internal const float HearRange = 100f;

        /// <summary>
        /// ZRoutedRpc.instance is used without a null check, so this is called only once the routed
        /// RPC system exists.
        /// </summary>
        internal static void Register(string rpc, System.Action<Player> play)
        {
            ZRoutedRpc.instance.Register<ZPackage>(rpc, (sender, pkg) =>
            {
                Player heard = Sender(sender, pkg);
                if (heard != null) play(heard);
            });
        }

        /// <summary>
        /// Target 0 addresses every peer. If the message comes back to this peer, Sender drops it
        /// by session id, so the local play here is not repeated.
        /// </summary>
        internal static void Broadcast(string rpc, Player p, System.Action<Player> play)
        {
            play(p);
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetPlayerName()); pkg.Write(p.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, rpc, pkg);
        }

        /// <summary>
        /// Both fields are read before any early return, in the order Broadcast wrote them. It
        /// returns null when there is no local player, the message is this peer's own, the position
        /// is out of range, or no other loaded player has that name. With duplicate names, the
        /// first match in the list wins.
        /// </summary>
        private static Player Sender(long sender, ZPackage pkg)
        {
            string name = pkg.ReadString(); Vector3 where = pkg.ReadVector3();
            Player me = Player.m_localPlayer;
            if (me == null || sender == ZDOMan.GetSessionID()) return null;
            if (Vector3.Distance(me.transform.position, where) > HearRange) return null;
            foreach (Player p in Player.GetAllPlayers()) if (p != null && p != me && p.GetPlayerName() == name) return p;
            return null;
        }

        /// <summary>A spare unity layer: the highest one without a name, or -1</summary>
        internal static int FreeLayer()
        {
            // Layers 0–7 are never offered; the search runs downward, so the highest unnamed layer
            // is returned.
            for (int i = 31; i >= 8; i--) if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
            return -1;
        }

        /// <summary>
        /// Entries whose object has been destroyed fail the Unity null check in Prefab and are
        /// looked up again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Found = new Dictionary<string, GameObject>();
        /// <summary>
        /// Makes the missing-effect message appear once per name until Forget clears it.
        /// </summary>
        private static readonly HashSet<string> NotFoundTold = new HashSet<string>();
        private static Dictionary<string, GameObject> _loaded;
        private static float _lookedAt;
        /// <summary>
        /// Each LookOver raises _looks, including the first. Rescans are allowed while _looks is at
        /// most LooksMore, which gives at most six scans in all until Forget.
        /// </summary>
        internal static float LookAgain = 60f;
        private static int _looks;
        internal const int LooksMore = 5;

        internal static GameObject Prefab(string name)
        {
            GameObject go;
            if (Found.TryGetValue(name, out go) && go != null) return go;
            go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (go == null)
            {
                if (_loaded == null) LookOver();
                _loaded.TryGetValue(name, out go);
                // Uses unscaled time, so pausing does not hold back a rescan.
                if (go == null && _looks <= LooksMore && Time.unscaledTime - _lookedAt >= LookAgain)
                {   // an effect made available later — found once a minute at most, never every frame
                    LookOver();
                    _loaded.TryGetValue(name, out go);
                }
                if (go == null)
                {
                    if (NotFoundTold.Add(name) && Plugin.Instance != null) Plugin.Instance.Log("Effect not found in the game: " + name);
                    return null;
                }
            }
            // Results from ZNetScene and from the scan are cached alike.
            Found[name] = go;
            return go;
        }

        /// <summary>
        /// Builds a fresh dictionary each time. FindObjectsOfTypeAll also returns inactive objects
        /// and assets that are not in any scene. Only root objects are kept.
        /// </summary>
        private static void LookOver()
        {
            _lookedAt = Time.unscaledTime;
            _looks++;
            _loaded = new Dictionary<string, GameObject>();
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (go == null || go.transform.parent != null) continue;
                GameObject had;
                if (!_loaded.TryGetValue(go.name, out had) || Better(go, had)) _loaded[go.name] = go;
            }
        }

        /// <summary>
        /// Example: an asset with working shaders scores 3, an asset without scores 2 and a scene
        /// object with working shaders scores 1. An asset therefore always beats a scene object,
        /// and on equal scores the first one found stays.
        /// </summary>
        private static int Worth(GameObject o) => (o.scene.IsValid() ? 0 : 2) + (Shoulder.ShadersWork(o) ? 1 : 0);
        /// <summary>Among objects sharing a name: an asset outside any scene beats a scene object,
        /// and working shaders break the tie</summary>
        private static bool Better(GameObject o, GameObject had) => had == null || Worth(o) > Worth(had);

        /// <summary>Every loaded root object, the best one per name</summary>
        internal static IEnumerable<GameObject> AllLoaded()
        {
            if (_loaded == null) LookOver();
            return _loaded.Values;
        }

        /// <summary>
        /// Instantiates each enabled entry of an EffectList and applies that entry's placement,
        /// scale and parenting flags. Nothing is scheduled for destruction here: the caller owns
        /// the returned objects. A null list gives an empty array.
        /// </summary>
        internal static GameObject[] Own(EffectList list, Vector3 pos, Quaternion rot, Transform parent = null, float scale = 1f, int variant = -1)
        {
            if (list == null || list.m_effectPrefabs == null) return new GameObject[0];
            List<GameObject> made = new List<GameObject>(list.m_effectPrefabs.Length);
            foreach (EffectList.EffectData e in list.m_effectPrefabs)
            {
                if (e == null || !e.m_enabled || e.m_prefab == null) continue;
                // An entry whose variant is -1 matches any request, and a requested variant of -1
                // takes every entry.
                if (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
                Transform parentTransform = parent;
                Vector3 position = pos;
                Quaternion rotation = rot;
                // The named child is used only when a parent is given. It takes over both the
                // parent role and the spawn position.
                if (!string.IsNullOrEmpty(e.m_childTransform) && parent != null)
                {   // on a body with equipment the skeleton's bone is looked up first
                    Transform child = parent.GetComponent<VisEquipment>() != null
                        ? BodyClips.SkeletonBone(parent, null, e.m_childTransform) : null;
                    if (child == null) child = Utils.FindChild(parent, e.m_childTransform);
                    if (child != null) { parentTransform = child; position = child.position; }
                }
                if (parentTransform != null && e.m_inheritParentRotation) rotation = parentTransform.rotation;
                // A random rotation overrides any inherited one.
                if (e.m_randomRotation) rotation = UnityEngine.Random.rotation;

                GameObject go = Object.Instantiate(e.m_prefab, position, rotation);
                // The three scale rules are exclusive, and m_scale takes priority over the other
                // two.
                if (e.m_scale) go.transform.localScale = parent != null && e.m_inheritParentScale ? parent.localScale * scale : new Vector3(scale, scale, scale);
                else if (parent != null && e.m_multiplyParentVisualScale)
                {
                    Transform vis = parent.Find("Visual");
                    if (vis != null) go.transform.localScale = Vector3.Scale(go.transform.localScale, vis.localScale);
                }
                else if (parent != null && e.m_inheritParentScale) go.transform.localScale = parent.localScale;

                // SetParent keeps the world position by default, so the object stays where it was
                // spawned.
                if (e.m_attach && parentTransform != null) go.transform.SetParent(parentTransform);
                if (e.m_follow && parentTransform != null)
                {
                    // The follow constraint is offset by the prefab's own position and rotation
                    // and is locked at once.
                    ParentConstraint pc = go.AddComponent<ParentConstraint>();
                    ConstraintSource source = new ConstraintSource(); source.sourceTransform = parentTransform; source.weight = 1f;
                    pc.AddSource(source);
                    pc.locked = true;
                    pc.SetTranslationOffset(0, e.m_prefab.transform.position);
                    pc.SetRotationOffset(0, e.m_prefab.transform.rotation.eulerAngles);
                    pc.constraintActive = true;
                }
                made.Add(go);
            }
            return made.ToArray();
        }

        /// <summary>Same effect played slower or faster: the pitch is divided by the stretch, the effect's
        /// own timed destruction is dropped and the object is destroyed once its longest sound or
        /// particles have had time to play</summary>
        internal static void Stretch(GameObject made, float stretch)
        {
            // Example: stretch 2 gives pitch ×0.5 and a 3 s clip a life of 6.5 s. The pitch
            // divisor is floored at 0.1, so pitch is raised at most tenfold. The life never drops
            // below 2 s.
            if (made == null) return;
            // Removed at once, so none of them can end the object before the stretched life has
            // run.
            foreach (TimedDestruction d in made.GetComponentsInChildren<TimedDestruction>(true))
                Object.DestroyImmediate(d);
            float inverse = 1f / Mathf.Max(0.1f, stretch);
            float life = 2f;
            foreach (AudioSource a in made.GetComponentsInChildren<AudioSource>(true))
            {
                ZSFX zsfx = a.GetComponent<ZSFX>();
                if (zsfx != null) zsfx.SetPitchModifier(inverse); else a.pitch *= inverse;
                if (a.clip != null) life = Mathf.Max(life, a.clip.length * stretch + 0.5f);
                if (zsfx != null && zsfx.m_audioClips != null)
                    // any of the clips may be played: wait for the longest
                    foreach (AudioClip c in zsfx.m_audioClips)
                        if (c != null) life = Mathf.Max(life, c.length * stretch + 0.5f);
            }
            foreach (ParticleSystem ps in made.GetComponentsInChildren<ParticleSystem>(true))
                life = Mathf.Max(life, ps.main.duration + ps.main.startLifetime.constantMax + 0.5f);
            Object.Destroy(made, life);
        }

        /// <summary>A sound or a burst, played once and stretched; prefabs with a ZNetView are skipped</summary>
        internal static bool PlayStretched(string name, Vector3 at, float stretch)
            => PlayStretched(Prefab(name), at, stretch) != null;

        /// <summary>Also louder: where a source would go past full volume, an extra source
        /// plays the surplus from the same moment of the clip</summary>
        internal static GameObject PlayStretched(string name, Vector3 at, float stretch, float louder)
        {
            // Example: volume 0.6 with louder 2 gives 1.2. A plain source is set to 1 and an added
            // source plays 0.2. Values of louder up to 1.001 leave the effect unchanged, so it is
            // never made quieter.
            GameObject go = PlayStretched(Prefab(name), at, stretch);
            if (go == null || louder <= 1.001f) return go;
            float inverse = 1f / Mathf.Max(0.1f, stretch);
            foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true))
            {
                if (a.clip == null) continue;
                ZSFX zsfx = a.GetComponent<ZSFX>();
                float extra = a.volume * louder;
                if (extra <= 1f) { if (zsfx != null) zsfx.SetVolumeModifier(louder); else a.volume = extra; continue; }
                if (zsfx == null) a.volume = 1f;
                AudioSource add = a.gameObject.AddComponent<AudioSource>();
                add.clip = a.clip;
                add.outputAudioMixerGroup = a.outputAudioMixerGroup;
                add.spatialBlend = a.spatialBlend;
                add.rolloffMode = a.rolloffMode;
                add.minDistance = a.minDistance;
                add.maxDistance = a.maxDistance;
                // A plain source already had its pitch divided in Stretch, so its pitch is copied.
                // A ZSFX source got only a pitch modifier, so the copy divides the pitch here.
                add.pitch = zsfx != null ? a.pitch * inverse : a.pitch;
                add.volume = Mathf.Clamp01(extra - 1f);
                // Starts at the same moment of the clip as the original and does not loop.
                add.loop = false; add.time = a.time; add.Play();
            }
            return go;
        }

        /// <summary>
        /// Any exception is logged and turned into a null result. SetActive makes sure the copy
        /// runs even when the prefab itself is inactive.
        /// </summary>
        internal static GameObject PlayStretched(GameObject prefab, Vector3 at, float stretch)
        {
            try
            {
                if (prefab == null || prefab.GetComponent<ZNetView>() != null) return null;
                GameObject go = Object.Instantiate(prefab, at, Quaternion.identity); go.SetActive(true);
                Stretch(go, stretch);
                return go;
            }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Effect " + prefab.name + " failed: " + e.Message); return null; }
        }

        /// <summary>
        /// Plays an effect without stretching. A TimedDestruction on the spawned root is left to
        /// end it. Otherwise it is destroyed after its longest clip plus half a second, and never
        /// before 4 s.
        /// </summary>
        internal static bool Play(string name, Vector3 at, Quaternion rot)
        {
            try
            {
                GameObject prefab = Prefab(name);
                // prefabs with a ZNetView are networked objects, not local effects: skipped
                if (prefab == null || prefab.GetComponent<ZNetView>() != null) return false;
                GameObject go = Object.Instantiate(prefab, at, rot);
                go.SetActive(true);
                if (go.GetComponent<TimedDestruction>() == null)
                {   // destroyed once its longest sound has played
                    float life = 4f;
                    foreach (AudioSource audio in go.GetComponentsInChildren<AudioSource>(true))
                        if (audio.clip != null) life = Mathf.Max(life, audio.clip.length + 0.5f);
                    Object.Destroy(go, life);
                }
                return true;
            }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Effect " + name + " failed: " + e.Message); return false; }
        }

        /// <summary>Drops every effect found so far, so the next lookup searches again</summary>
        internal static void Forget()
        {
            // Also unloads AudioBank, so sounds are loaded afresh as well.
            Found.Clear(); NotFoundTold.Clear(); _loaded = null; _looks = 0; AudioBank.Unload();
        }

        /// <summary>Looks up the effects used most, ahead of their first use</summary>
        internal static void Warm()
        {
            string[] want = new[]{ "sfx_raven_flap", "sfx_raven_kaw",
                "vfx_offering", "sfx_offering", "sfx_levelup", "vfx_skilllevelup",
                "fx_bossstone_attach", "sfx_bossstone_attach_done",
                "sfx_metalgate_close", "sfx_weapons_nature_impact" };
            // Each lookup either fills the cache or logs the name once; a name not in ZNetScene
            // may start the first scan here.
            foreach (string n in want) Prefab(n);
            SoundPanel.ListIfNone();
        }

        /// <summary>One template per kind, hidden and never saved</summary>
        internal static T Template<T>(ref T cache, string name) where T : StatusEffect
        {
            // Created on first use and kept in the caller's field, so later calls return the same
            // object.
            if (cache == null)
            {
                cache = ScriptableObject.CreateInstance<T>();
                cache.name = name;
                cache.hideFlags = HideFlags.HideAndDontSave;
            }
            return cache;
        }

        /// <summary>The renderer's materials are copies; they are destroyed together with the renderer's object</summary>
        internal static Material[] OwnMaterials(Renderer r)
        {
            // Reading materials gives per-renderer copies; they are recorded on the object so
            // OwnedMaterials destroys them with it.
            Material[] own = r.materials;
            OwnedMaterials keep = r.gameObject.GetComponent<OwnedMaterials>();
            if (keep == null) keep = r.gameObject.AddComponent<OwnedMaterials>();
            keep.Add(own);
            return own;
        }
    }

    internal class OwnedMaterials : MonoBehaviour
    {
        private readonly List<Material> _mats = new List<Material>();

        internal void Add(Material[] mats)
        {
            // Duplicates are skipped, so each copy is destroyed only once.
            foreach (var m in mats) if (m != null && !_mats.Contains(m)) _mats.Add(m);
        }

        private void OnDestroy()
        {
            foreach (var m in _mats) if (m != null) Destroy(m);
            _mats.Clear();
        }
    }

    /// <summary>Follows a point between the root and the head, after the animations have run</summary>
    [DefaultExecutionOrder(30000)]
    internal sealed class NeckFollow : MonoBehaviour
    {
        /// <summary>
        /// Root and Head are the transforms followed. PosRoot and PosHead are points in their local
        /// space, and RotRoot and RotHead are rotations applied after theirs. Share is shared by
        /// every instance: 0 sits at the root point, 1 at the head point, and 0.6 is 60% of the way
        /// toward the head.
        /// </summary>
        internal Transform Root, Head;
        internal Vector3 PosRoot, PosHead;
        internal Quaternion RotRoot, RotHead;
        internal static float Share = 0.6f;

        private void LateUpdate()
        {
            // Does nothing until both transforms are set, and again once either is destroyed.
            if (Root == null || Head == null) return;
            Vector3 atRoot = Root.TransformPoint(PosRoot);
            Vector3 atHead = Head.TransformPoint(PosHead);
            Quaternion rotRoot = Root.rotation * RotRoot;
            Quaternion rotHead = Head.rotation * RotHead;
            transform.position = Vector3.Lerp(atRoot, atHead, Share);   // Share 0..1
            transform.rotation = Quaternion.Slerp(rotRoot, rotHead, Share);
        }
    }
}
