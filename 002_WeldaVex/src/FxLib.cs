/*
 * Keeps two cached catalogues: effect presets, which come from the built-in texts plus .txt files
 * in the config folder and are rebuilt when Version changes, and bases, which are the mod's own
 * particle systems plus game prefabs carrying particles or lights, rebuilt when the ZNetScene
 * instance changes. Template turns a base src into a hidden, inactive root, either built by
 * MakeOurs or copied by CopyGame and stripped to visual components. Put clones that root under a
 * holder driven by FxOn, and Hang calls Unhang and then Put for each preset id. Save and Delete
 * bump both version counters so All and RavenLooks rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// The effects library: preset .txt files and copies of the game's own
    /// particle prefabs. The prefix decides where the article lives:
    /// game:Имя is a prefab in the running game, ours:feathers etc is the
    /// mod's own make-ups. A template stays inactive forever, hideFlags keep
    /// it out of scene saves, Put clones it under a holder and FxOn applies
    /// the preset to the clone.
    internal static class FxLib
    {
        /// <summary>
        /// Prefixes are matched with ordinal StartsWith, so a src with neither prefix is treated as
        /// a bare game prefab name.
        /// </summary>
        internal const string GamePrefix = "game:";
        internal const string OursPrefix = "ours:";
        /// <summary>
        /// Save and Delete bump this counter, and All rebuilds whenever it differs from _allAt.
        /// </summary>
        internal static int Version;

        /// <summary>
        /// Parallel to OursNames: Bases and LabelOf take the label for Ours[i] from OursNames[i],
        /// so both arrays must keep the same length and order.
        /// </summary>
        internal static readonly string[] Ours = { "feathers", "runes", "smoke" };
        internal static readonly string[] OursNames = { "Наші пір'я", "Наші руни", "Наш дим" };

        /// <summary>
        /// One entry of Bases(). Src carries its prefix, Loop is set when any particle system loops
        /// or the prefab has a light, Flash comes from a vfx_ or fx_ name, and Systems and Lights
        /// are component counts taken from the prefab.
        /// </summary>
        internal class Base
        {
            public string Src;
            public string Label;
            public bool Loop;
            public bool Flash;
            public int Systems;
            public int Lights;
        }

        /// <summary>
        /// Save creates this folder; All reads from it only when it already exists.
        /// </summary>
        internal static string Dir => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "fx");

        private static List<RavenFxDef> _all;
        private static int _allAt = -1;

        /// <summary>
        /// Built-ins go into the map first and files second, so a file whose id matches a built-in
        /// replaces it. The returned list is the cached instance itself and stays in use until the
        /// next rebuild.
        /// </summary>
        internal static List<RavenFxDef> All()
        {
            if (_all != null && _allAt == Version) return _all;
            _allAt = Version;
            var map = new Dictionary<string, RavenFxDef>();
            foreach (var b in Builtin)
            {
                // The last "id:" line of a built-in text becomes its key and is handed to Parse.
                var id = "";
                foreach (var ln in b.Split('\n'))
                    if (ln.StartsWith("id:")) id = ln.Substring(3).Trim();
                map[id] = RavenFxDef.Parse(b, id);
            }
            // Files are read only when RavenLooks.FromFiles is set; otherwise only the built-ins
            // appear.
            if (RavenLooks.FromFiles && Directory.Exists(Dir))
                foreach (var f in Directory.GetFiles(Dir, "*.txt"))
                    try
                    {
                        // The file name without extension is passed to Parse as the id, and the
                        // map is keyed by the parsed Id.
                        var d = RavenFxDef.Parse(File.ReadAllText(f, Encoding.UTF8), Path.GetFileNameWithoutExtension(f));
                        d.SavedAt = File.GetLastWriteTimeUtc(f);
                        map[d.Id] = d;
                    }
                    catch (Exception e) { Perches.Log("effect " + f + ": " + e.Message); }
            _all = new List<RavenFxDef>(map.Values);
            // Sorted by display name with the current culture, so the order follows the user's
            // locale.
            _all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return _all;
        }

        /// <summary>
        /// Linear scan of All(), which may trigger a rebuild first; returns null for an unknown id.
        /// </summary>
        internal static RavenFxDef Find(string id)
        {
            foreach (var d in All()) if (d.Id == id) return d;
            return null;
        }

        /// <summary>
        /// A preset without an Id gets one from its name, with a numeric suffix to avoid existing
        /// files. Example: if feathers.txt and feathers_2.txt both exist, the new id becomes
        /// feathers_3.
        /// </summary>
        internal static void Save(RavenFxDef d)
        {
            Directory.CreateDirectory(Dir);
            if (string.IsNullOrEmpty(d.Id))
            {
                var id = Perches.IdFor(d.Name);
                var n = id;
                int k = 2;
                while (File.Exists(Path.Combine(Dir, n + ".txt")))
                { n = id + "_" + k; k++; }
                d.Id = n;
            }
            // The file is overwritten in place whenever the Id is already set.
            File.WriteAllText(Path.Combine(Dir, d.Id + ".txt"), d.Code(), Encoding.UTF8);
            // Both counters are bumped, so the preset list and RavenLooks see the change on their
            // next read.
            Version++;
            RavenLooks.Version++;
        }

        /// <summary>
        /// Only the file is removed. A built-in with the same id shows up again on the next
        /// rebuild, because built-ins are loaded first.
        /// </summary>
        internal static void Delete(RavenFxDef d)
        {
            var p = Path.Combine(Dir, d.Id + ".txt");
            if (File.Exists(p)) File.Delete(p);
            Version++;
            RavenLooks.Version++;
        }

        // ---- the bases -------------------------------------------------

        private static List<Base> _bases;
        /// <summary>
        /// The base list is cached per scene instance, so loading a new scene, or leaving for the
        /// menu where it is null, triggers a rebuild.
        /// </summary>
        private static ZNetScene _basesFor;

        /// <summary>
        /// The three mod-made bases always come first. Game prefabs are added only while a scene
        /// exists, in prefab-list order.
        /// </summary>
        internal static List<Base> Bases()
        {
            if (_bases != null && _basesFor == ZNetScene.instance) return _bases;
            _bases = new List<Base>();
            _basesFor = ZNetScene.instance;
            for (int i = 0; i < Ours.Length; i++)
                _bases.Add(new Base { Src = OursPrefix + Ours[i], Label = OursNames[i], Loop = true });
            // With no scene, for example in the menu, the list holds only the mod-made bases, and
            // that result is cached for the null scene.
            if (ZNetScene.instance == null) return _bases;
            // Networked and non-networked prefab lists are merged. The seen set drops later
            // prefabs whose name was already taken, so the first one wins.
            var all = new List<GameObject>(ZNetScene.instance.m_prefabs);
            all.AddRange(ZNetScene.instance.m_nonNetViewPrefabs);
            var seen = new HashSet<string>();
            foreach (var p in all)
            {
                if (p == null || !seen.Add(p.name)) continue;
                if (p.GetComponent<Player>() != null) continue;
                var ss = p.GetComponentsInChildren<ParticleSystem>(true);
                var lt = p.GetComponentsInChildren<Light>(true);
                // A prefab qualifies only with at least one particle system or light, counting
                // inactive children.
                if (ss.Length == 0 && lt.Length == 0) continue;
                bool loop = false;
                foreach (var s in ss) if (s.main.loop) { loop = true; break; }
                var low = p.name.ToLowerInvariant();
                _bases.Add(new Base { Src = GamePrefix + p.name, Label = p.name,
                    Loop = loop || lt.Length > 0,
                    Flash = low.StartsWith("vfx_") || low.StartsWith("fx_"),
                    Systems = ss.Length, Lights = lt.Length });
            }
            // The logged count leaves out the mod-made entries by subtracting Ours.Length.
            Perches.Log("effects library: " + (_bases.Count - Ours.Length) + " game prefabs with particles or lights");
            return _bases;
        }

        /// <summary>
        /// Example: "ours:runes" gives its OursNames label, "game:FireFlies" gives "FireFlies", and
        /// an ours name missing from Ours returns the whole src unchanged.
        /// </summary>
        internal static string LabelOf(string src)
        {
            if (src.StartsWith(OursPrefix, StringComparison.Ordinal))
            {
                int i = Array.IndexOf(Ours, src.Substring(OursPrefix.Length));
                return i < 0 ? src : OursNames[i];
            }
            return src.StartsWith(GamePrefix, StringComparison.Ordinal) ? src.Substring(GamePrefix.Length) : src;
        }

        /// <summary>
        /// Keyed by src. A stored null records a build that failed while in game.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();

        /// The template for a src, cached; a failed build is remembered in a
        /// loaded game and tried again while in the menu.
        internal static GameObject Template(string src)
        {
            if (string.IsNullOrEmpty(src)) return null;
            GameObject g;
            // ReferenceEquals matches a stored null and returns the remembered failure. The Unity
            // != null check fails for a template Unity has destroyed, so that case falls through
            // and is rebuilt.
            if (Templates.TryGetValue(src, out g) && (ReferenceEquals(g, null) || g != null)) return g;
            g = null;
            try
            {
                if (src.StartsWith(OursPrefix, StringComparison.Ordinal))
                    g = MakeOurs(src.Substring(OursPrefix.Length));
                else
                    g = CopyGame(src.StartsWith(GamePrefix, StringComparison.Ordinal) ? src.Substring(GamePrefix.Length) : src);
            }
            catch (Exception e) { Perches.Log("effect base " + src + ": " + e.Message); }
            // Successes are always cached. A failure is cached only when a scene exists, so in the
            // menu the next call tries again.
            if (g != null || ZNetScene.instance != null) Templates[src] = g;
            return g;
        }

        /// <summary>
        /// The root is made inactive before anything is parented under it, so copied systems stay
        /// dormant. DontDestroyOnLoad keeps it alive across scene loads.
        /// </summary>
        private static GameObject NewRoot(string name)
        {
            var root = new GameObject("RWFX_" + name);
            root.SetActive(false);
            root.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(root);
            return root;
        }

        /// The game prefab's effect bits: particle systems (with their
        /// renderers) and lights, each in a scratch root with the offset
        /// from the prefab kept. Whatever else comes along (wolf howl, a
        /// sound at the moment of lightning) is not part of the look.
        private static GameObject CopyGame(string name)
        {
            // Returns null when there is no scene or no prefab of that name, and Template caches
            // that null while in game.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null) return null;
            GameObject root = null;
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
            {
                // Only top-most effect transforms are copied. An effect nested under another one
                // already comes along inside its ancestor's copy, so copying it again would
                // duplicate it.
                if (!IsFx(t)) continue;
                bool nested = false;
                for (var p = t.parent; p != null; p = p.parent)
                    if (IsFx(p)) { nested = true; break; }
                if (nested) continue;
                if (root == null) root = NewRoot(name);
                // The child is activated, but it stays dormant under the inactive root until a
                // clone of the root is switched on.
                var c = UnityEngine.Object.Instantiate(t.gameObject, root.transform, false);
                c.SetActive(true);
                // Position and rotation are taken relative to the prefab root in world terms, so
                // the offset survives the flattening into one level.
                c.transform.localPosition = prefab.transform.InverseTransformPoint(t.position);
                c.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * t.rotation;
                var s = t.lossyScale;
                var sp = prefab.transform.lossyScale;
                // Scale is the child's world scale divided by the prefab's, clamped to avoid
                // dividing by zero. Example: a child lossy x of 2 under a prefab lossy x of 0.5
                // gives a local x of 4.
                c.transform.localScale = new Vector3(s.x / Mathf.Max(0.0001f, sp.x),
                    s.y / Mathf.Max(0.0001f, sp.y), s.z / Mathf.Max(0.0001f, sp.z));
                Strip(c.transform);
                // Anything Strip could not remove fails the whitelist, and that copy is dropped.
                if (!OnlyLooks(c.transform))
                {
                    Perches.Log("effect base " + name + ": " + c.name + " keeps game logic, left out");
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
            // If every copy was dropped, the empty root is destroyed and null is returned.
            if (root != null && root.transform.childCount == 0)
            {
                UnityEngine.Object.DestroyImmediate(root);
                root = null;
            }
            return root;
        }

        /// <summary>
        /// Whitelist check over the copy and all its descendants: any component type outside this
        /// set makes it false.
        /// </summary>
        private static bool OnlyLooks(Transform copy)
        {
            foreach (var c in copy.GetComponentsInChildren<Component>(true))
                if (!(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer)
                    && !(c is Light) && !(c is LightFlicker) && !(c is LightLod)
                    && !(c is MeshRenderer) && !(c is MeshFilter))
                    return false;
            return true;
        }

        private static bool IsFx(Transform t)
        {
            return t.GetComponent<ParticleSystem>() != null || t.GetComponent<Light>() != null;
        }

        /// What a copy has to carry: its own components. A component that
        /// another one requires cannot go first, so the list is read and
        /// destroyed three times over.
        private static void Strip(Transform copy)
        {
            // Runs for the copy itself and every descendant. GetComponents is read again on each
            // pass, so a component left behind because another one required it can go once that
            // other one is gone.
            foreach (var t in copy.GetComponentsInChildren<Transform>(true))
            {
                for (int pass = 0; pass < 3; pass++)
                    foreach (var c in t.GetComponents<Component>())
                    {
                        // The null check skips components already destroyed earlier in the same
                        // pass.
                        if (c == null || c is Transform || c is ParticleSystem || c is ParticleSystemRenderer ||
                            c is Light || c is LightFlicker || c is LightLod) continue;
                        // Mesh renderers and filters survive only on a transform that also has a
                        // particle system.
                        if ((c is MeshRenderer || c is MeshFilter) && t.GetComponent<ParticleSystem>() != null) continue;
                        // A destroy that Unity refuses, for example because another component
                        // still requires the target, is swallowed, and the next pass tries again.
                        try { UnityEngine.Object.DestroyImmediate(c); }
                        catch { }
                    }
                var ps = t.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    var main = ps.main;
                    // Hierarchy scaling lets the holder's and preset's scale reach the particles.
                    // playOnAwake starts them when the clone is activated.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    main.playOnAwake = true;
                }
                var li = t.GetComponent<Light>();
                // Shadows are switched off on every copied light.
                if (li != null) li.shadows = LightShadows.None;
            }
        }

        /// Feathers, runes or smoke: one looping particle system in world
        /// space, so the trail stays where it came from.
        private static GameObject MakeOurs(string which)
        {
            // Any name other than runes goes to Feathers.Make with that name. A failed build
            // destroys the root and returns null.
            var root = NewRoot(which);
            ParticleSystem ps;
            if (which == "runes") ps = Feathers.MakeRunes(root.transform, "runes", Vector3.zero);
            else ps = Feathers.Make(root.transform, which, Vector3.zero);
            if (ps == null)
            {
                UnityEngine.Object.DestroyImmediate(root);
                return null;
            }
            if (which == "smoke")
            {
                // Smoke uses a 2x2 texture-sheet material only when Feathers.Smoke returns one;
                // otherwise it keeps the material Make gave it.
                var sm = Feathers.Smoke();
                if (sm != null)
                {
                    ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = sm;
                    var tsa = ps.textureSheetAnimation;
                    tsa.enabled = true;
                    tsa.numTilesX = 2;
                    tsa.numTilesY = 2;
                }
            }
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 4f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // Lifetime runs from 1.2 to 2 s, and speed is kept low so the particles linger near
            // where they were emitted.
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.0f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            main.startSize = which == "smoke" ? new ParticleSystem.MinMaxCurve(0.15f, 0.30f)
                : which == "runes" ? new ParticleSystem.MinMaxCurve(0.05f, 0.09f)
                : new ParticleSystem.MinMaxCurve(0.06f, 0.11f);
            main.startColor = which == "runes" ? new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.8f, 1f), Color.white)
                : which == "smoke" ? new ParticleSystem.MinMaxGradient(new Color(0.3f, 0.3f, 0.32f, 0.6f), new Color(0.5f, 0.5f, 0.52f, 0.5f))
                : new ParticleSystem.MinMaxGradient(new Color(0.12f, 0.11f, 0.13f), new Color(0.35f, 0.34f, 0.37f));
            // Feathers sink slightly, while runes and smoke drift upward.
            main.gravityModifier = which == "feathers" ? 0.05f : which == "runes" ? -0.03f : -0.01f;
            // With 4 per second and at most 2 s of life, about 8 particles are alive at once, well
            // under the cap of 60.
            main.maxParticles = 60;
            var em = ps.emission;
            em.rateOverTime = which == "smoke" ? 6f : 4f;
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.08f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha fades in over the first 15% of a particle's life, holds to 60%, and fades out
            // by the end, while the colour keys stay white so the start colour shows through.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            return root;
        }

        /// Replaces the raven's hung effects with the given ones, each at
        /// its bone, on one layer.
        internal static void Hang(GameObject raven, IList<string> ids, bool munin, int layer)
        {
            // Unhang runs before the null checks. An id that is not found, or a Put that returns
            // null, is skipped without logging.
            Unhang(raven);
            if (raven == null || ids == null) return;
            foreach (var id in ids)
            {
                var d = Find(id);
                if (d != null) Put(raven, d, munin, layer);
            }
        }

        /// One base hanging off a bone with its prefs, or null: the
        /// template, the bone on the raven, a frame there.
        internal static FxOn Put(GameObject raven, RavenFxDef d, bool munin, int layer)
        {
            // Put returns null when the bone name does not map, the raven lacks that bone, the
            // template failed, or RavenGear has no frame for it.
            var bone = LookThings.BoneOf(d.Bone);
            var b = bone != null ? RavenGear.Bone(raven, bone) : null;
            var prefab = Template(d.Base);
            Quaternion rot;
            float sc;
            if (b == null || prefab == null || !RavenGear.FrameOf(munin, bone, out rot, out sc))
                return null;
            // The holder is a separate root object, not parented to the raven; FxOn.LateUpdate
            // moves it to the bone.
            var holder = new GameObject("RavenWatch_Fx " + d.Name);
            var body = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            body.name = "body";
            // The clone gets no hide flags, unlike its template, which stays HideAndDontSave.
            body.hideFlags = HideFlags.None;
            var f = holder.AddComponent<FxOn>();
            f.Raven = raven;
            f.Live = true;
            f.Bone = b;
            f.Rot = rot;
            f.Scale = sc;
            f.Body = body;
            // A negative layer means the raven's own layer is used.
            f.Layer = layer >= 0 ? layer : raven.layer;
            // Init and Tune run while the body is still inactive, so the preset values are in
            // place before playOnAwake starts the particles on activation.
            f.Init(body.transform);
            f.Tune(d, true);
            body.SetActive(true);
            f.LateUpdate(); // out where the raven is, before the next frame
            return f;
        }

        /// <summary>
        /// The loop walks backwards because entries are removed by index. Null entries are pruned,
        /// and effects flagged Worn are left on.
        /// </summary>
        internal static void Unhang(GameObject raven)
        {
            for (int i = FxOn.All.Count - 1; i >= 0; i--)
            {
                var f = FxOn.All[i];
                if (f == null) FxOn.All.RemoveAt(i);
                else if (f.Raven == raven && !f.Worn) f.Off();
            }
        }

        /// <summary>
        /// Each entry is a preset text in the format Parse reads: header lines with a colon, then
        /// setting lines. h_pirya has no tint line, while every other entry sets one.
        /// </summary>
        private static readonly string[] Builtin =
        {
            "id: v_bifrest\nname: Сяйво Біфресту\nbase: game:staff_lightning_projectile\nkind: aura\nbone: back\nrune: bind\n"
            + "desc: ворона огортає сяйво мосту між світами\nat 0 0 0\ntint C080FF\nsize 0.7\namount 0.8\nspeed 1\nlife 1\n",
            "id: v_zori\nname: Зоряний пил\nbase: game:FireFlies\nkind: aura\nbone: back\nrune: bind\n"
            + "desc: довкола ворона мерехтять зорі\nat 0 0 0\ntint FFFFFF\nsize 0.8\namount 1\nspeed 1\nlife 1\n",
            "id: v_popeliste\nname: Попелище\nbase: game:bow_projectile_fire\nkind: aura\nbone: back\nrune: bind\n"
            + "desc: ворон тліє, як вугілля в попелі\nat 0 0 0\ntint 602010\nsize 0.6\namount 0.6\nspeed 1\nlife 1\n",
            "id: v_veselka\nname: Веселка\nbase: ours:runes\nkind: trail\nbone: back\nrune: bind\n"
            + "desc: за вороном лишається рожево-золотий слід рун\nat 0 0 0\ntint FF80C0\nsize 1\namount 1\nspeed 1\nlife 1\n",
            "id: v_kometa\nname: Комета\nbase: game:bow_projectile_fire\nkind: trail\nbone: back\nrune: bind\n"
            + "desc: ворон летить, як комета з холодним вогнем\nat 0 0 0\ntint 80C0FF\nsize 0.8\namount 1\nspeed 1\nlife 1\n",
            "id: v_tin\nname: Тінь Одіна\nbase: ours:smoke\nkind: trail\nbone: back\nrune: bind\n"
            + "desc: за вороном стелиться чорна тінь\nat 0 0 0\ntint 0A0A0A\nsize 1.2\namount 1\nspeed 1\nlife 1\n",
            "id: b_zharyny\nname: Жарини\nbase: game:bow_projectile_fire\nkind: aura\nbone: back\nrune: yes\n"
            + "desc: довкола ворона кружляють жарини\nat 0 0 0\ntint FF7A20\nsize 0.6\namount 0.8\nspeed 1\nlife 1\n",
            "id: b_iskry\nname: Іскри Тора\nbase: game:staff_lightning_projectile\nkind: aura\nbone: back\nrune: yes\n"
            + "desc: по пір'ю бігають блакитні іскри\nat 0 0 0\ntint A0D8FF\nsize 0.5\namount 0.6\nspeed 1\nlife 1\n",
            "id: b_inii\nname: Подих інею\nbase: game:dragon_ice_projectile\nkind: aura\nbone: back\nrune: yes\n"
            + "desc: від ворона тягне морозом\nat 0 0 0\ntint C8E8FF\nsize 0.5\namount 0.7\nspeed 1\nlife 1\n",
            "id: b_svitliachky\nname: Світлячки\nbase: game:FireFlies\nkind: aura\nbone: back\nrune: yes\n"
            + "desc: довкола літають світлячки\nat 0 0 0\ntint D8FF80\nsize 0.6\namount 0.6\nspeed 1\nlife 1\n",
            "id: b_dym\nname: Дим\nbase: ours:smoke\nkind: aura\nbone: back\nrune: yes\n"
            + "desc: темний дим тягнеться від крил\nat 0 0 0\ntint 4A4A4A\nsize 1\namount 1\nspeed 1\nlife 1\n",
            "id: b_runy\nname: Руни Бальдра\nbase: ours:runes\nkind: aura\nbone: back\nrune: yes\n"
            + "desc: довкола ворона повільно пливуть золоті руни\nat 0 0 0\ntint FFD060\nsize 0.8\namount 0.6\nspeed 1\nlife 1\n",
            "id: b_tuman\nname: Кривавий туман\nbase: ours:smoke\nkind: aura\nbone: back\nrune: yes\n"
            + "desc: ворона огортає червоний туман\nat 0 0 0\ntint 7A0A0E\nsize 1\namount 0.8\nspeed 1\nlife 1\n",
            "id: b_spory\nname: Спори\nbase: game:MushroomSmokePuff\nkind: aura\nbone: back\nrune: yes\n"
            + "desc: з пір'я сиплються світлі спори\nat 0 0 0\ntint 80E0C0\nsize 0.5\namount 0.5\nspeed 1\nlife 1\n",
            "id: h_pirya\nname: Пір'я\nbase: ours:feathers\nkind: trail\nbone: back\nrune: yes\n"
            + "desc: за вороном у польоті сиплеться пір'я\nat 0 0 0\nsize 1\namount 1\nspeed 1\nlife 1\n",
            "id: h_bile_pirya\nname: Біле пір'я\nbase: ours:feathers\nkind: trail\nbone: back\nrune: yes\n"
            + "desc: за вороном летить біле пір'я\nat 0 0 0\ntint F0F0F0\nsize 1\namount 1\nspeed 1\nlife 1\n",
            "id: h_runy\nname: Руни в небі\nbase: ours:runes\nkind: trail\nbone: back\nrune: yes\n"
            + "desc: за вороном лишаються сині руни\nat 0 0 0\ntint 80B8FF\nsize 0.8\namount 0.8\nspeed 1\nlife 1\n",
            "id: h_vohon\nname: Вогняний слід\nbase: game:bow_projectile_fire\nkind: trail\nbone: back\nrune: yes\n"
            + "desc: за вороном тягнеться вогонь\nat 0 0 0\ntint FF8030\nsize 0.7\namount 1\nspeed 1\nlife 1\n",
            "id: h_blyskavka\nname: Блискавка\nbase: game:staff_lightning_projectile\nkind: trail\nbone: back\nrune: yes\n"
            + "desc: ворон летить, як блискавка\nat 0 0 0\ntint B0E0FF\nsize 0.6\namount 1\nspeed 1\nlife 1\n",
            "id: h_snih\nname: Сніговий слід\nbase: game:dragon_ice_projectile\nkind: trail\nbone: back\nrune: yes\n"
            + "desc: за вороном кружляє сніг\nat 0 0 0\ntint F0F8FF\nsize 0.6\namount 1\nspeed 1\nlife 1\n",
            "id: h_dym\nname: Димний слід\nbase: ours:smoke\nkind: trail\nbone: back\nrune: yes\n"
            + "desc: за крилами стелиться дим\nat 0 0 0\ntint 5A5A5A\nsize 1\namount 1\nspeed 1\nlife 1\n",
            "id: h_svitliachky\nname: Слід світлячків\nbase: game:FireFlies\nkind: trail\nbone: back\nrune: yes\n"
            + "desc: за вороном летять світлячки\nat 0 0 0\ntint E0FF90\nsize 0.6\namount 1\nspeed 1\nlife 1\n",
        };
    }
}
