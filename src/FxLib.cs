/*
 * Lists the visual effects a raven can wear and builds the objects that show them. All() merges
 * the built-in texts, the saved files in Dir and the Live effect by id, and caches the merged list
 * until Version changes. An effect's Base names a template: either a stripped copy of a game
 * prefab's particles and lights, or particles made here. Each template is built once and kept as
 * an inactive hidden object. Hang and Put look effects up by id and attach a copy of the template
 * to a raven bone through an FxOn component; Unhang removes the ones that are not Worn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Effect bases: the particle and light parts of game prefabs, copied out
    /// and stripped of game logic, plus feather/rune/smoke/streak particles built here.
    /// A template is a hidden object; a raven takes its own copy.
    /// </summary>
    internal static class FxLib
    {
        /// <summary>
        /// A base source string is one of these prefixes plus a name: a game prefab name after
        /// GamePrefix, or an entry of Ours after OursPrefix; LabelOf and Template both split on
        /// them.
        /// </summary>
        internal const string GamePrefix = "game:";
        internal const string OursPrefix = "ours:";

        /// <summary>
        /// One selectable base: Src is the prefixed source string, and Systems and Lights count the
        /// particle systems and lights found under the prefab, inactive children included.
        /// </summary>
        internal class Base
        {
            /// <summary>
            /// Looping means at least one particle system loops, or the prefab has a light; our own
            /// bases are always marked looping.
            /// </summary>
            public string Src;
            public string Label;
            public bool Loop;
            /// <summary>
            /// Flash is set when the prefab name starts with "vfx_" or "fx_", ignoring case.
            /// </summary>
            public bool Flash;
            public int Systems;
            public int Lights;
        }

        /// <summary>Built-in effects; a saved file with the same id takes their place.</summary>
        private static readonly string[] Builtin = new[]
        {
            "id: b_zharyny\nname: Жарини\nbase: game:bow_projectile_fire\nkind: aura\nbone: back\nrune: yes\ndesc: довкола ворона кружляють жарини\nat 0 0 0\ntint FF7A20\nsize 0.6\namount 0.8\nspeed 1\nlife 1\n",
            "id: b_iskry\nname: Іскри Тора\nbase: game:staff_lightning_projectile\nkind: aura\nbone: back\nrune: yes\ndesc: по пір'ю бігають криваво-червоні іскри\nat 0 0 0\ntint 720007\nsize 1.281\namount 0.564\nspeed 0.37\nlife 1.762\n",
            "id: b_inii\nname: Подих інею\nbase: game:dragon_ice_projectile\nkind: aura\nbone: back\nrune: yes\ndesc: від ворона тягне морозом\nat 0 0 0\ntint C8E8FF\nsize 0.5\namount 0.7\nspeed 1\nlife 1\n",
            "id: b_svitliachky\nname: Світлячки\nbase: game:FireFlies\nkind: aura\nbone: back\nrune: yes\ndesc: довкола літають світлячки\nat 0 0 0\ntint D8FF80\nsize 0.387\namount 0.455\nspeed 0.391\nlife 0.2\n",
            "id: b_dym\nname: Дим\nbase: ours:smoke\nkind: aura\nbone: back\nrune: yes\ndesc: темний дим тягнеться від крил\nat 0 0 0\ntint 3B474A\nsize 1.071\namount 1.87\nspeed 0.664\nlife 1\n",
            "id: b_runy\nname: Руни Бальдра\nbase: ours:runes\nkind: aura\nbone: back\nrune: yes\ndesc: довкола ворона повільно пливуть блакитні руни\nat 0 0 0\ntint 85C9F2\nsize 0.8\namount 0.6\nspeed 1\nlife 1\n",
            "id: b_tuman\nname: Кривавий туман\nbase: ours:smoke\nkind: aura\nbone: back\nrune: yes\ndesc: ворона огортає червоний туман\nat 0 0 0\ntint A40D13\nsize 1.497\namount 3.119\nspeed 0.159\nlife 0.919\n",
            "id: b_spory\nname: Спори\nbase: game:MushroomSmokePuff\nkind: aura\nbone: back\nrune: yes\ndesc: з пір'я сиплються світлі спори\nat 0 0 0\ntint 80E0C0\nsize 0.749\namount 0.935\nspeed 0.958\nlife 1\n",
            "id: h_pirya\nname: Пір'я\nbase: ours:feathers\nkind: trail\nbone: back\nrune: yes\ndesc: за вороном у польоті сиплеться пір'я\nat 0 0 0\nsize 1.355\namount 1.652\nspeed 1.273\nlife 1.467\n",
            "id: h_bile_pirya\nname: Біле пір'я\nbase: ours:feathers\nkind: trail\nbone: back\nrune: yes\ndesc: за вороном летить біле пір'я\nat 0 0 0\ntint F0F0F0\nsize 1\namount 2.087\nspeed 1\nlife 1\n",
            "id: h_runy\nname: Руни в небі\nbase: ours:runes\nkind: trail\nbone: back\nrune: yes\ndesc: за вороном лишаються сині руни\nat 0 0 0\ntint 80B8FF\nsize 0.978\namount 1.017\nspeed 0.874\nlife 1\n",
            "id: h_vohon\nname: Вогняний слід\nbase: game:bow_projectile_fire\nkind: trail\nbone: back\nrune: yes\ndesc: за вороном тягнеться вогонь\nat 0 0 0\ntint FF8030\nsize 0.7\namount 1\nspeed 1\nlife 1\n",
            "id: h_blyskavka\nname: Блискавка\nbase: game:staff_lightning_projectile\nkind: trail\nbone: back\nrune: yes\ndesc: ворон летить, як блискавка\nat 0 0 0\ntint B0E0FF\nsize 0.955\namount 1.145\nspeed 0.517\nlife 1\n",
            "id: h_snih\nname: Сніговий слід\nbase: game:dragon_ice_projectile\nkind: trail\nbone: back\nrune: yes\ndesc: за вороном кружляє сніг\nat 0 0 0\ntint F0F8FF\nsize 0.138\namount 0.203\nspeed 0.243\nlife 1\n",
            "id: h_dym\nname: Димний слід\nbase: ours:smoke\nkind: trail\nbone: back\nrune: yes\ndesc: за крилами стелиться дим\nat 0 0 0\ntint 5A5A5A\nsize 1.284\namount 1\nspeed 1\nlife 1\n",
            "id: h_svitliachky\nname: Слід світлячків\nbase: ours:streak\nkind: trail\nbone: tail\nrune: yes\ndesc: за вороном тягнеться світна стрічка світлячків\nat 0 0 0\ntint E0FF90\nsize 1\namount 1\nspeed 1\nlife 1.5\n"
        };

        /// <summary>
        /// Bumped by the Live setter, Save and Delete; All() rebuilds its list only when this
        /// differs from the value it last built for.
        /// </summary>
        internal static int Version;

        private static List<RavenFxDef> _all;
        /// <summary>
        /// Starts at -1 so the first call to All() always builds, even while Version is still 0.
        /// </summary>
        private static int _allAt = -1;

        internal static string Dir
        {
            // The folder is "RavenWatch/fx" under BepInEx's config folder; Save creates it, while
            // the readers only check whether it exists.
            get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "fx"); }
        }

        /// <summary>
        /// Ours and OursNames are parallel arrays: index i of one matches index i of the other, and
        /// LabelOf and Bases rely on that.
        /// </summary>
        internal static readonly string[] Ours = new[] { "feathers", "runes", "smoke", "streak" };
        internal static readonly string[] OursNames = new[] { "Наші пір'я", "Наші руни", "Наш дим", "Наша світна стрічка" };

        /// <summary>
        /// Builds one effect per id in three layers, each later layer replacing an earlier one with
        /// the same id: first the built-ins, then the saved files, then Live. The result is sorted
        /// by display name using the current culture, and the same list object is returned until
        /// Version changes.
        /// </summary>
        internal static List<RavenFxDef> All()
        {
            if (_all != null && _allAt == Version) { return _all; }
            _allAt = Version;
            Dictionary<string, RavenFxDef> by = new Dictionary<string, RavenFxDef>();
            foreach (string built in Builtin)
            {
                // Defaults to the empty string if the text has no "id:" line; as written, every
                // built-in begins with one.
                string bid = "";
                foreach (string raw in built.Split('\n'))
                {
                    // If a text had more than one "id:" line, the last one would win.
                    if (raw.StartsWith("id:")) { bid = raw.Substring(3).Trim(); }
                }
                by[bid] = RavenFxDef.Parse(built, bid);
            }
            if (RavenLooks.FromFiles && Directory.Exists(Dir))
            {
                foreach (string file in Directory.GetFiles(Dir, "*.txt"))
                {
                    try
                    {
                        // The file name without ".txt" is passed to Parse together with the text;
                        // the dictionary key is whatever Id the parsed effect ends up with. A file
                        // that fails to read or parse is logged and skipped, so one bad file does
                        // not hide the rest.
                        RavenFxDef d = RavenFxDef.Parse(File.ReadAllText(file, Encoding.UTF8), Path.GetFileNameWithoutExtension(file));
                        d.SavedAt = File.GetLastWriteTimeUtc(file);
                        by[d.Id] = d;
                    }
                    catch (Exception e) { Perches.Log("effect " + file + ": " + e.Message); }
                }
            }
            // Live is added last, so an effect being edited replaces both the saved file and any
            // built-in that has the same id.
            if (_live != null) { by[_live.Id] = _live; }
            _all = new List<RavenFxDef>(by.Values);
            // Sorting by Name means two effects with the same name keep no fixed order relative to
            // each other.
            _all.Sort(delegate (RavenFxDef a, RavenFxDef b) { return string.Compare(a.Name, b.Name, StringComparison.CurrentCulture); });
            return _all;
        }

        private static RavenFxDef _live;

        internal static RavenFxDef Live
        {
            get { return _live; }
            // Setting Live, including to null, bumps Version so the next All() includes or drops
            // it.
            set { _live = value; Version++; }
        }

        internal static bool HasFile(string id)
        {
            // Only the file is checked, so this returns false for a built-in that was never saved.
            return !string.IsNullOrEmpty(id) && File.Exists(Path.Combine(Dir, id + ".txt"));
        }

        internal static bool IsBuiltin(string id)
        {
            foreach (string built in Builtin)
            {
                // Relies on each built-in text starting exactly with "id: ", the id, and a
                // newline. A prefix of a longer id does not match, because the newline must follow
                // the id directly.
                if (built.StartsWith("id: " + id + "\n", StringComparison.Ordinal)) { return true; }
            }
            return false;
        }

        internal static RavenFxDef Find(string id)
        {
            // Linear search over the cached list, which may trigger a rebuild when Version has
            // moved on.
            foreach (RavenFxDef d in All()) { if (d.Id == id) { return d; } }
            return null;
        }

        internal static void Save(RavenFxDef d)
        {
            Directory.CreateDirectory(Dir);
            // A new effect has no id yet. The base slug comes from its name, and a number is added
            // until no file uses it. For example, if "x.txt" and "x_2.txt" both exist, the effect
            // gets "x_3".
            if (string.IsNullOrEmpty(d.Id))
            {
                string slug = Perches.IdFor(d.Name);
                string id = slug;
                for (int n = 2; File.Exists(Path.Combine(Dir, id + ".txt")); n++) { id = slug + "_" + n; }
                d.Id = id;
            }
            // Writing with the effect's own id overwrites any earlier save of it. A saved copy of
            // a built-in id then replaces the built-in in All().
            File.WriteAllText(Path.Combine(Dir, d.Id + ".txt"), d.Code(), Encoding.UTF8);
            Version++;
            // RavenLooks.Version is bumped too, so that anything cached there is rebuilt as well.
            RavenLooks.Version++;
        }

        /// <summary>
        /// Deleting the file of a built-in id does not remove the effect: on the next rebuild,
        /// All() shows the built-in text again.
        /// </summary>
        internal static void Delete(RavenFxDef d)
        {
            string p = Path.Combine(Dir, d.Id + ".txt");
            if (File.Exists(p)) { File.Delete(p); }
            Version++;
            RavenLooks.Version++;
        }

        private static List<Base> _bases;
        private static ZNetScene _basesFor;

        /// <summary>Our own bases plus every game prefab with particles or lights.</summary>
        internal static List<Base> Bases()
        {
            // The cache is tied to the current ZNetScene instance, so it is rebuilt when that
            // instance changes. Two calls while there is no scene both compare null to null and
            // share the list holding only our bases.
            if (_bases != null && _basesFor == ZNetScene.instance) { return _bases; }
            _bases = new List<Base>();
            _basesFor = ZNetScene.instance;
            for (int i = 0; i < Ours.Length; i++)
            {
                // Our own bases always come first, whether or not a scene exists.
                _bases.Add(new Base { Src = OursPrefix + Ours[i], Label = OursNames[i], Loop = true });
            }
            if (ZNetScene.instance == null) { return _bases; }
            List<GameObject> all = new List<GameObject>(ZNetScene.instance.m_prefabs);
            // Networked prefabs are listed before the other prefabs, so when both hold the same
            // name, the networked one is the one kept.
            all.AddRange(ZNetScene.instance.m_nonNetViewPrefabs);
            HashSet<string> seen = new HashSet<string>();
            foreach (GameObject g in all)
            {
                // Names are used for deduplication because CopyGame later looks a prefab up by
                // name through GetPrefab.
                if (g == null || !seen.Add(g.name)) { continue; }
                if (g.GetComponent<Player>() != null) { continue; }
                ParticleSystem[] sys = g.GetComponentsInChildren<ParticleSystem>(true);
                Light[] lights = g.GetComponentsInChildren<Light>(true);
                if (sys.Length == 0 && lights.Length == 0) { continue; }
                bool loop = false;
                // One looping particle system is enough to mark the whole prefab as looping.
                foreach (ParticleSystem ps in sys) { if (ps.main.loop) { loop = true; break; } }
                string lower = g.name.ToLowerInvariant();
                _bases.Add(new Base
                {
                    Src = GamePrefix + g.name, Label = g.name,
                    Loop = loop || lights.Length > 0,
                    Flash = lower.StartsWith("vfx_") || lower.StartsWith("fx_"),
                    Systems = sys.Length, Lights = lights.Length
                });
            }
            // The count leaves out our own bases, which were added before the loop.
            Perches.Log("effects library: " + (_bases.Count - Ours.Length) + " game prefabs with particles or lights");
            return _bases;
        }

        internal static bool HasLight(string src)
        {
            // May build and cache the template as a side effect, including copying a game prefab.
            GameObject t = Template(src);
            return t != null && t.GetComponentInChildren<Light>(true) != null;
        }

        internal static string LabelOf(string src)
        {
            if (src.StartsWith(OursPrefix, StringComparison.Ordinal))
            {
                // For example, "ours:smoke" gives OursNames[2]. An unknown name after the prefix
                // returns the whole string unchanged.
                int i = Array.IndexOf(Ours, src.Substring(OursPrefix.Length));
                return i < 0 ? src : OursNames[i];
            }
            if (src.StartsWith(GamePrefix, StringComparison.Ordinal)) { return src.Substring(GamePrefix.Length); }
            return src;
        }

        /// <summary>
        /// Maps a source string to its built template, or to null when building failed while a
        /// scene was loaded, so a failure is not retried on every call.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();

        internal static GameObject Template(string src)
        {
            if (string.IsNullOrEmpty(src)) { return null; }
            GameObject t;
            // A cached null entry is returned as it is. An entry whose Unity object has been
            // destroyed compares equal to null without being a null reference, so it falls through
            // and is rebuilt.
            if (Templates.TryGetValue(src, out t) && (object.ReferenceEquals(t, null) || t != null)) { return t; }
            t = null;
            try
            {
                t = src.StartsWith(OursPrefix, StringComparison.Ordinal)
                    ? MakeOurs(src.Substring(OursPrefix.Length))
                    : CopyGame(src.StartsWith(GamePrefix, StringComparison.Ordinal) ? src.Substring(GamePrefix.Length) : src);
            }
            catch (Exception e) { Perches.Log("effect base " + src + ": " + e.Message); }
            // A failure with no scene loaded is not cached, because game prefabs cannot be found
            // yet and a later call should try again.
            if (t != null || ZNetScene.instance != null) { Templates[src] = t; }
            return t;
        }

        private static GameObject NewRoot(string name)
        {
            GameObject root = new GameObject("RWFX_" + name);
            // The template stays inactive so its particles never play and its lights never shine.
            // Copies made from it stay inactive until Put activates them.
            root.SetActive(false);
            // Hidden, not saved, and kept through scene loads, so one template can serve every
            // later scene.
            root.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(root);
            return root;
        }

        /// <summary>
        /// Copies the outermost particle and light parts of a game prefab and strips
        /// everything else; a part that still keeps other components is left out.
        /// </summary>
        private static GameObject CopyGame(string name)
        {
            // Returns null when there is no scene or no prefab with that name, and Template caches
            // that null while a scene exists.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null) { return null; }
            GameObject root = null;
            // Takes only outermost effect transforms: a particle or light object nested under
            // another one is copied along with its ancestor instead of on its own.
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (!IsFx(t)) { continue; }
                bool nested = false;
                for (Transform up = t.parent; up != null; up = up.parent)
                {
                    if (IsFx(up)) { nested = true; break; }
                }
                if (nested) { continue; }
                if (root == null) { root = NewRoot(name); }
                GameObject copy = UnityEngine.Object.Instantiate(t.gameObject, root.transform, false);
                // The copy's own active flag is set, but it is a child of the inactive root, so it
                // stays hidden until the root's copy is activated.
                copy.SetActive(true);
                // Position and rotation are made relative to the prefab root, so the parts keep
                // their layout once the prefab's other objects are dropped.
                copy.transform.localPosition = prefab.transform.InverseTransformPoint(t.position);
                copy.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * t.rotation;
                Vector3 s = t.lossyScale, ps = prefab.transform.lossyScale;
                // The scale is the part's world scale divided by the prefab's, with each divisor
                // kept at no less than 0.0001. For example, a part at 2 under a prefab at 0.5 gets
                // a local scale of 4.
                copy.transform.localScale = new Vector3(s.x / Mathf.Max(0.0001f, ps.x), s.y / Mathf.Max(0.0001f, ps.y), s.z / Mathf.Max(0.0001f, ps.z));
                Strip(copy.transform);
                // Strip may fail to remove some components; copies that keep any component outside
                // the allowed set are dropped whole, not worn partly stripped.
                if (!OnlyLooks(copy.transform))
                {
                    Perches.Log("effect base " + name + ": " + copy.name + " keeps game logic, left out");
                    UnityEngine.Object.DestroyImmediate(copy);
                }
            }
            // If every copy was dropped, the empty root is destroyed and null is returned, the
            // same as when the prefab has no effects.
            if (root != null && root.transform.childCount == 0) { UnityEngine.Object.DestroyImmediate(root); root = null; }
            return root;
        }

        /// <summary>
        /// True when the copy holds only particles, their renderers, lights,
        /// the game's light flicker and light LOD, and meshes.
        /// </summary>
        private static bool OnlyLooks(Transform copy)
        {
            // Checks every component in the copy and its children, including inactive ones; the
            // first one outside the allowed set decides the result.
            foreach (Component c in copy.GetComponentsInChildren<Component>(true))
            {
                if (c is Transform || c is ParticleSystem || c is ParticleSystemRenderer || c is Light ||
                    c is LightFlicker || c is LightLod || c is MeshRenderer || c is MeshFilter) { continue; }
                return false;
            }
            return true;
        }

        private static bool IsFx(Transform t)
        {
            // Only components on this object itself count, not those on its children.
            return t.GetComponent<ParticleSystem>() != null || t.GetComponent<Light>() != null;
        }

        /// <summary>
        /// Removes all but particles, lights and the meshes of particle objects;
        /// particles scale with the hierarchy and play on awake, lights cast no shadows.
        /// </summary>
        private static void Strip(Transform copy)
        {
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
            {
                // Up to three passes are made over each object, because a component that another
                // component still depends on may refuse removal until the dependent one is gone.
                // Anything still left after that is caught by OnlyLooks.
                for (int pass = 0; pass < 3; pass++)
                {
                    foreach (Component c in t.GetComponents<Component>())
                    {
                        if (c == null || c is Transform || c is ParticleSystem || c is ParticleSystemRenderer ||
                            c is Light || c is LightFlicker || c is LightLod) { continue; }
                        // Mesh renderer and filter components survive only on objects that also
                        // have a particle system; on any other object they are removed.
                        if ((c is MeshRenderer || c is MeshFilter) && t.GetComponent<ParticleSystem>() != null) { continue; }
                        try { UnityEngine.Object.DestroyImmediate(c); }
                        catch { }
                    }
                }
                ParticleSystem ps = t.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    ParticleSystem.MainModule m = ps.main;
                    // Hierarchy scaling lets the scale Put and FxOn set on parent objects also
                    // size the particles. Play on awake makes them start when Put activates the
                    // copy.
                    m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    m.playOnAwake = true;
                }
                Light light = t.GetComponent<Light>();
                // Lights never cast shadows, whatever the game prefab had set.
                if (light != null) { light.shadows = LightShadows.None; }
            }
        }

        /// <summary>Our own particles: feathers, runes, smoke and a glowing trail.</summary>
        private static GameObject MakeOurs(string which)
        {
            GameObject root = NewRoot(which);
            // The streak uses its own system, made in MakeStreak; the other three come from
            // Feathers, and a null result discards the root.
            if (which == "streak") { return MakeStreak(root); }
            ParticleSystem ps = which == "runes" ? Feathers.MakeRunes(root.transform, "runes", Vector3.zero) : Feathers.Make(root.transform, which, Vector3.zero);
            if (ps == null) { UnityEngine.Object.DestroyImmediate(root); return null; }
            if (which == "smoke")
            {
                Material sm = Feathers.Smoke();
                // When no smoke material is found, the smoke keeps the material Feathers.Make gave
                // it. When one is found, its texture is read as a 2 by 2 grid of frames.
                if (sm != null)
                {
                    ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = sm;
                    ParticleSystem.TextureSheetAnimationModule sh = ps.textureSheetAnimation;
                    sh.enabled = true;
                    sh.numTilesX = 2;
                    sh.numTilesY = 2;
                }
            }
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.playOnAwake = true;
            m.duration = 4f;
            // Particles are simulated in world space, so particles already emitted stay where they
            // are while the raven flies on, leaving a scatter behind it.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            // The defaults set here suit feathers; runes and smoke override the size or the colour
            // on the next lines.
            m.startSize = which == "smoke" ? new ParticleSystem.MinMaxCurve(0.15f, 0.3f) : new ParticleSystem.MinMaxCurve(0.06f, 0.11f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.12f, 0.11f, 0.13f), new Color(0.35f, 0.34f, 0.37f));
            if (which == "runes") { m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f); m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.8f, 1f), Color.white); }
            if (which == "smoke") { m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.3f, 0.3f, 0.32f, 0.6f), new Color(0.5f, 0.5f, 0.52f, 0.5f)); }
            // A positive gravity pulls feathers down slowly. The negative values make runes rise a
            // little and smoke barely rise.
            m.gravityModifier = (which == "feathers" ? 0.05f : (which == "runes" ? -0.03f : -0.01f));
            m.maxParticles = 60;
            ParticleSystem.EmissionModule em = ps.emission;
            // At 4 to 6 particles a second, with lifetimes of up to 2 seconds, only about 12 are
            // alive at once, well under the cap of 60.
            em.rateOverTime = which == "smoke" ? 6f : 4f;
            ParticleSystem.ShapeModule sp = ps.shape;
            sp.enabled = true;
            sp.shapeType = ParticleSystemShapeType.Sphere;
            sp.radius = 0.08f;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            return root;
        }

        private static GameObject MakeStreak(GameObject root)
        {
            GameObject sys = new GameObject("streak");
            sys.transform.SetParent(root.transform, false);
            ParticleSystem ps = sys.AddComponent<ParticleSystem>();
            // A new particle system may already be playing. Stopping and clearing it first lets
            // the main module, including its duration, be changed before it plays on awake.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.playOnAwake = true;
            m.duration = 4f;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.9f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.08f);
            m.startColor = (ParticleSystem.MinMaxGradient)Color.white;
            m.gravityModifier = (ParticleSystem.MinMaxCurve)0f;
            // With 14 particles per unit of distance and a 0.9 s lifetime, the cap of 300 is
            // reached at about 300 / (14 × 0.9), which is roughly 23.8 units per second; above
            // that speed the ribbon falls short behind the raven.
            m.maxParticles = 300;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = (ParticleSystem.MinMaxCurve)0f;
            // No particles are emitted over time, only over distance, and their speed is zero.
            // Each particle therefore stays where it was emitted, and the streak grows only while
            // the raven moves.
            em.rateOverDistance = (ParticleSystem.MinMaxCurve)14f;
            ParticleSystem.ShapeModule sp = ps.shape;
            sp.enabled = false;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            ParticleSystem.SizeOverLifetimeModule siz = ps.sizeOverLifetime;
            siz.enabled = true;
            // Particles shrink to 30% of their size over their life; because size affects width,
            // the ribbon tapers toward its older end.
            siz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.3f)));
            ParticleSystem.TrailModule tr = ps.trails;
            tr.enabled = true;
            tr.mode = ParticleSystemTrailMode.Ribbon;
            // A ribbon count of 1 joins all living particles into a single ribbon, so the dots
            // read as one continuous line.
            tr.ribbonCount = 1;
            tr.lifetime = new ParticleSystem.MinMaxCurve(1f);
            tr.dieWithParticles = true;
            tr.inheritParticleColor = true;
            tr.sizeAffectsWidth = true;
            tr.sizeAffectsLifetime = false;
            tr.textureMode = ParticleSystemTrailTextureMode.Stretch;
            tr.widthOverTrail = new ParticleSystem.MinMaxCurve(0.6f);
            ParticleSystemRenderer rend = sys.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            // The dots and the ribbon use the two cached glow materials that Glow also hands out,
            // so every streak shares them.
            rend.sharedMaterial = GlowMat(ref _dotMat, true);
            rend.trailMaterial = GlowMat(ref _ribbonMat, false);
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            return root;
        }

        private static Material _dotMat;
        private static Material _ribbonMat;

        /// <summary>The shared glow: a soft dot for particles, or a ribbon for trails and lines.</summary>
        internal static Material Glow(bool dot) { return dot ? GlowMat(ref _dotMat, true) : GlowMat(ref _ribbonMat, false); }

        private static Material GlowMat(ref Material m, bool dot)
        {
            // Each ref field holds its material once it is built, so each of the two is created
            // only once per session.
            if (m != null) { return m; }
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float a;
                    if (dot)
                    {
                        float nx = (x + 0.5f) / 32f * 2f - 1f, ny = (y + 0.5f) / 32f * 2f - 1f;
                        // The dot's alpha falls off with distance from the centre and is then
                        // squared. Near the centre, at pixel (15, 15), the distance is about 0.044
                        // and the alpha about 0.91; from a distance of 1 outward it is 0.
                        a = Mathf.Clamp01(1f - Mathf.Sqrt(nx * nx + ny * ny));
                        a *= a;
                    }
                    else
                    {
                        float v = (y + 0.5f) / 32f;
                        // The ribbon texture varies only along y: the squared sine is 0 at the
                        // edges and close to 1 in the middle rows. Row 15 gives about 0.998.
                        a = Mathf.Sin(v * 3.1415927f);
                        a *= a;
                    }
                    px[y * 32 + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            // A material built on this shader draws the texture's alpha; the colour stays white so
            // the particle colour tints it.
            Shader sh = Shader.Find("Sprites/Default");
            m = new Material(sh);
            m.hideFlags = HideFlags.HideAndDontSave;
            m.mainTexture = tex;
            return m;
        }

        internal static void Hang(GameObject raven, IList<string> ids, bool munin, int layer)
        {
            // Clears this raven's unworn effects first, so calling this again replaces the set
            // instead of adding to it. Null input only clears.
            Unhang(raven);
            if (raven == null || ids == null) { return; }
            foreach (string id in ids)
            {
                RavenFxDef d = Find(id);
                // Unknown ids, and effects whose bone, template or frame cannot be resolved, are
                // skipped without notice.
                if (d != null) { Put(raven, d, munin, layer); }
            }
        }

        internal static void Unhang(GameObject raven)
        {
            // Walks the list backward so that entries removed during the loop do not shift the
            // ones still to be visited.
            for (int i = FxOn.All.Count - 1; i >= 0; i--)
            {
                FxOn f = FxOn.All[i];
                if (f == null) { FxOn.All.RemoveAt(i); continue; }
                // Effects marked Worn are left on; only the others that belong to this raven are
                // switched off.
                if (f.Raven == raven && !f.Worn) { f.Off(); }
            }
        }

        internal static FxOn Put(GameObject raven, RavenFxDef d, bool munin, int layer)
        {
            string key = LookThings.BoneOf(d.Bone);
            Transform to = key == null ? null : RavenGear.Bone(raven, key);
            GameObject tpl = Template(d.Base);
            Quaternion r; float s;
            // Returns null, without creating anything, when the bone key, the bone itself, the
            // template, or the bone frame for this raven is missing.
            if (to == null || tpl == null || !RavenGear.FrameOf(munin, key, out r, out s)) { return null; }
            GameObject root = new GameObject("RavenWatch_Fx " + d.Name);
            GameObject body = UnityEngine.Object.Instantiate(tpl, root.transform, false);
            body.name = "body";
            // The flags are set to None so the worn copy is an ordinary scene object, not hidden
            // like the template root.
            body.hideFlags = HideFlags.None;
            // With NoLight set, the lights are destroyed before the copy is activated, so they
            // never switch on.
            if (d.NoLight) { foreach (Light l in body.GetComponentsInChildren<Light>(true)) { UnityEngine.Object.DestroyImmediate(l); } }
            FxOn f = root.AddComponent<FxOn>();
            f.Raven = raven;
            f.Live = true;
            f.Bone = to;
            f.Rot = r;
            f.Scale = s;
            f.Body = body;
            // A negative layer means the raven's own layer is used.
            f.Layer = layer >= 0 ? layer : raven.layer;
            f.Init(body.transform);
            f.Tune(d, true);
            // Activation comes after Init and Tune, so particles that play on awake start with the
            // tuned settings. LateUpdate is then run once right away, without waiting for the
            // engine to call it.
            body.SetActive(true);
            f.LateUpdate();
            return f;
        }
    }
}
