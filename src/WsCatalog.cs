using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class WsCatalog
    {
        internal const int CatAll = 0;
        internal const int CatBuild = 1;
        internal const int CatItem = 2;
        internal const int CatWorld = 3;
        internal const int CatCreature = 4;
        internal const int CatAsset = 5;
        internal const int CatFx = 6;
        /// <summary>
        /// Indexed by the category constants above, so the order of these labels must match them.
        /// </summary>
        internal static readonly string[] Cats = { "Усе", "Будівлі", "Речі", "Світ", "Істоти", "Ассети", "Ефекти" };
        internal const string FxPrefix = "fx/";

        internal class Entry
        {
            internal string Name, Label, Mod, Search;
            internal int Cat;
            internal Sprite Icon;
            internal GameObject Prefab;
        }

        internal static readonly List<Entry> All = new List<Entry>();
        internal static readonly List<string> Mods = new List<string>();
        static readonly Dictionary<string, Entry> ByName = new Dictionary<string, Entry>();
        static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();
        static ZNetScene _builtFor;
        internal static readonly HashSet<string> Vanilla = new HashSet<string>();

        internal const string Game = "Гра";
        internal const string OtherMod = "Інший мод";

        // An effects row is named with the prefix in front of the prefab's name.
        internal static bool FxOnly(string src) { return src != null && src.StartsWith(FxPrefix, StringComparison.Ordinal); }

        // Called once the scene is up with the game as it came: whatever is in it
        // now and missing from this is a mod's own thing.
        internal static void SnapshotVanilla(ZNetScene s)
        {
            // The snapshot is taken only once. Calling it again, even after mods have added
            // prefabs, changes nothing.
            if (s == null || Vanilla.Count > 0) return;
            foreach (GameObject g in s.m_prefabs) if (g != null) Vanilla.Add(g.name);
            foreach (GameObject g in s.m_nonNetViewPrefabs) if (g != null) Vanilla.Add(g.name);
        }
        static readonly Dictionary<string, Material> MatCache = new Dictionary<string, Material>();
        static readonly Dictionary<string, GameObject> Fx = new Dictionary<string, GameObject>();

        /// <summary>
        /// The catalogue belongs to one scene instance. A new ZNetScene, as after loading a world,
        /// makes it stale, and the next Build runs it again.
        /// </summary>
        internal static bool Ready { get { return _builtFor != null && _builtFor == ZNetScene.instance; } }

        internal static void Build()
        {
            ZNetScene zs = ZNetScene.instance;
            // Build does nothing while the catalogue is current, so calling it every frame is
            // cheap.
            if (zs == null || Ready) return;
            long t0 = Slow.Start();
            All.Clear(); ByName.Clear(); Mods.Clear();

            // Who is who. Mod-built prefabs carry no mod name of their own;
            // Jotunn keeps the books, and reflection avoids the reference
            // when it is not there.
            Dictionary<string, string> owners = JotunnMods();
            var seen = new HashSet<string>();

            int fxExtra = 0;
            // Both of the scene's prefab lists are walked.
            var isAll = new List<GameObject>(zs.m_prefabs);
            isAll.AddRange(zs.m_nonNetViewPrefabs);
            foreach (GameObject g in isAll)
            {
                // The first prefab with a given name wins. The two scene lists can share names,
                // and a name already taken by a look row or an effects row is never added twice.
                if (g == null || ByName.ContainsKey(g.name) || ByName.ContainsKey(FxPrefix + g.name)) continue;
                bool look = HasLook(g);
                // Player prefabs never get an effects row, even when they carry lights.
                bool fx = g.GetComponent<Player>() == null && LivingFx(g);
                if (!look && !fx) continue;

                var e = new Entry { Name = g.name, Prefab = g };
                Piece piece = g.GetComponent<Piece>();
                ItemDrop item = g.GetComponent<ItemDrop>();
                string loc = null;
                if (piece != null) { e.Cat = CatBuild; loc = piece.m_name; e.Icon = piece.m_icon; }
                else if (item != null)
                {
                    e.Cat = CatItem;
                    if (item.m_itemData != null && item.m_itemData.m_shared != null)
                    {
                        loc = item.m_itemData.m_shared.m_name;
                        Sprite[] ic = item.m_itemData.m_shared.m_icons;
                        if (ic != null && ic.Length > 0) e.Icon = ic[0];
                    }
                }
                else if (g.GetComponent<Character>() != null)
                {
                    e.Cat = CatCreature;
                    Character c = g.GetComponent<Character>();
                    loc = c.m_name;
                }
                else
                {
                    e.Cat = CatWorld;
                    HoverText ht = g.GetComponent<HoverText>();
                    if (ht != null) loc = ht.m_text;
                }

                string label = "";
                if (!string.IsNullOrEmpty(loc) && Localization.instance != null) label = Localization.instance.Localize(loc);
                // A key that has no translation comes back either unchanged or wrapped in
                // brackets. Either way the label is blanked, so the raw name is shown instead.
                if (label == loc || (label != null && label.StartsWith("["))) label = "";
                e.Label = label ?? "";

                string mod;
                if (owners.TryGetValue(g.name, out mod)) e.Mod = mod;
                // Jotunn has not handed anything over: either Jotunn is not
                // in the game at all, or this one lands prefabs by hand.
                else e.Mod = (Vanilla.Count == 0 || Vanilla.Contains(g.name)) ? Game : OtherMod;
                // Rows from other mods are not listed. Only their mod name is kept, so the log can
                // say which mods were left out. Everything below this line is for the game's own
                // prefabs.
                if (e.Mod != Game) { seen.Add(e.Mod); continue; }
                e.Search = (e.Name + " " + e.Label + " " + e.Mod).ToLowerInvariant();
                if (look) { All.Add(e); ByName[e.Name] = e; }
                // A campfire is light and flame, its body part of the hearth,
                // so it gets an effects row of its own: a flame with no hearth.
                if (fx)
                {
                    var f = new Entry { Name = FxPrefix + g.name, Prefab = g, Cat = CatFx, Icon = e.Icon,
                        Mod = e.Mod, Label = e.Label.Length > 0 ? e.Label + " — ефект" : "" };
                    f.Search = (f.Name + " " + f.Label + " ефект").ToLowerInvariant();
                    All.Add(f); ByName[f.Name] = f;
                    fxExtra++;
                }
            }
            // Rows sort by what the user sees, the label or the bare name when there is none,
            // ignoring case in the current culture. Effects rows, whose names start with the
            // prefix, therefore sort by their label too.
            All.Sort(delegate(Entry a, Entry b) { return string.Compare(a.Label.Length > 0 ? a.Label : a.Name, b.Label.Length > 0 ? b.Label : b.Name, StringComparison.CurrentCultureIgnoreCase); });
            Mods.Add(Game);
            var rest = new List<string>(seen);
            rest.Sort(StringComparer.OrdinalIgnoreCase);
            Mods.AddRange(rest);
            _builtFor = zs;
            Slow.End(t0, "workshop catalog");
            int meshes = 0, readable = 0;
            foreach (Entry e in All)
                foreach (Renderer r in Looks(e.Prefab))
                {
                    // Safe to read for the same reason: Looks only returns renderers that have a
                    // mesh.
                    Mesh m = r is SkinnedMeshRenderer ? ((SkinnedMeshRenderer)r).sharedMesh : r.GetComponent<MeshFilter>().sharedMesh;
                    meshes++; if (m != null && m.isReadable) readable++;
                }
            WsFiles.Log("catalog: " + fxExtra + " living effects");
            WsFiles.Log("catalog: " + All.Count + " game pieces with a look (mods left out: " + string.Join(", ", rest.ToArray()) + "); meshes readable " + readable + " of " + meshes);
            Assets();
        }

        // Library rows are rebuilt on each call: the old ones go, and what
        // the library holds now comes in.
        internal static void Assets()
        {
            // Library rows are removed from both the list and the index before the new scan. An
            // entry the library has dropped must not stay findable by name.
            All.RemoveAll(delegate(Entry e) { return e.Cat == CatAsset; });
            var drop = new List<string>();
            foreach (KeyValuePair<string, Entry> kv in ByName) if (kv.Value.Cat == CatAsset) drop.Add(kv.Key);
            foreach (string k in drop) ByName.Remove(k);
            // Library rows are appended after the sort, so they follow the game rows unsorted.
            foreach (Entry e in WsAssets.Scan()) { All.Add(e); ByName[e.Name] = e; }
        }

        internal static Entry Find(string name)
        {
            Entry e;
            return name != null && ByName.TryGetValue(name, out e) ? e : null;
        }

        internal static string Label(string src)
        {
            if (src == "@seat") return "місце ворона";
            Entry e = Find(src);
            if (e == null) return "";
            return (e.Label.Length > 0 ? e.Label : e.Name) + (e.Mod != Game ? " (" + e.Mod + ")" : "");
        }

        // Jotunn's own books: for any prefab a mod registered through it,
        // the name of the mod that did. Reflection, because the reference
        // would be the extra assembly this plugin keeps clear of.
        static Dictionary<string, string> JotunnMods()
        {
            var d = new Dictionary<string, string>();
            Take(d, "Jotunn.Managers.PrefabManager", "Prefabs", "Prefab");
            Take(d, "Jotunn.Managers.PieceManager", "Pieces", "PiecePrefab");
            Take(d, "Jotunn.Managers.ItemManager", "Items", "ItemPrefab");
            return d;
        }

        static void Take(Dictionary<string, string> d, string type, string member, string prefabProp)
        {
            try
            {
                Type t = AccessTools.TypeByName(type);
                if (t == null) return;
                PropertyInfo pi = AccessTools.Property(t, "Instance");
                object inst = pi != null ? pi.GetValue(null, null) : null;
                if (inst == null) return;
                // A field is tried first and a property second, since the member may be declared
                // either way.
                FieldInfo fi = AccessTools.Field(t, member); object v = fi != null ? fi.GetValue(inst) : null;
                if (fi == null) { PropertyInfo pr = AccessTools.Property(t, member); if (pr != null) v = pr.GetValue(inst, null); }
                var d2 = v as System.Collections.IDictionary;
                // For a dictionary only the values are walked; the records sit there and the keys
                // are only names.
                System.Collections.IEnumerable src = d2 != null ? d2.Values : v as System.Collections.IEnumerable;
                if (src == null) return;
                foreach (object rec in src)
                {
                    if (rec == null) continue;
                    PropertyInfo pp = AccessTools.Property(rec.GetType(), prefabProp);
                    PropertyInfo sm = AccessTools.Property(rec.GetType(), "SourceMod");
                    GameObject pref = pp != null ? pp.GetValue(rec, null) as GameObject : null;
                    object m = sm != null ? sm.GetValue(rec, null) : null;
                    if (pref == null || m == null) continue;
                    PropertyInfo mn = AccessTools.Property(m.GetType(), "Name");
                    string n = mn != null ? mn.GetValue(m, null) as string : null;
                    // Prefabs that Jotunn registers for itself keep counting as the game's own.
                    // Where two records name the same prefab, the last one wins.
                    if (!string.IsNullOrEmpty(n) && n != "Jotunn") d[pref.name] = n;
                }
            }
            catch (Exception e) { WsFiles.Log("mods from " + type + ": " + e.Message); }
        }

        // Only LOD 0 is the look: lower LODs and the worn and broken states
        // of a building piece are left out, as are renderers with no mesh.
        static List<Renderer> Looks(GameObject g)
        {
            var list = new List<Renderer>();
            var skip = new HashSet<Renderer>();
            foreach (LODGroup lg in g.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lg.GetLODs();
                // Index 0 is the look that is kept; every renderer from LOD 1 and below is
                // skipped.
                for (int i = 1; i < lods.Length; i++)
                    if (lods[i].renderers != null)
                        foreach (Renderer r in lods[i].renderers) if (r != null) skip.Add(r);
            }
            WearNTear wnt = g.GetComponent<WearNTear>();
            if (wnt != null)
            {
                UnityEngine.GameObject[] st = { wnt.m_worn, wnt.m_broken };
                foreach (UnityEngine.GameObject s in st)
                    if (s != null && s != wnt.m_new)
                        foreach (Renderer r in s.GetComponentsInChildren<Renderer>(true)) skip.Add(r);
            }
            // Only active objects are walked; inactive children are never part of the look.
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || skip.Contains(r) || !r.enabled) continue;
                if (r.sharedMaterials == null || r.sharedMaterials.Length == 0) continue;
                if (r is MeshRenderer) { MeshFilter f = r.GetComponent<MeshFilter>(); if (f == null || f.sharedMesh == null) continue; }
                else if (!(r is SkinnedMeshRenderer) || ((SkinnedMeshRenderer)r).sharedMesh == null) continue;
                list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Any exception while reading a prefab's renderers counts as having no look, so one bad
        /// prefab cannot stop the build.
        /// </summary>
        static bool HasLook(GameObject g) { try { return Looks(g).Count > 0; } catch { return false; } }

        internal static Material MaterialOf(string src)
        {
            Material m = null;
            if (string.IsNullOrEmpty(src)) return null;
            if (MatCache.TryGetValue(src, out m)) return m;
            if (WsAssets.Is(src))
            {
                m = WsAssets.MainMaterial(src);
                if (m != null) MatCache[src] = m;
                return m;
            }
            Entry e = Find(src);
            GameObject g = e != null ? e.Prefab : (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(src) : null);
            // With no scene there is nothing to look the prefab up in. Returning here keeps the
            // miss out of the cache, so the call can succeed once a scene exists.
            if (g == null && ZNetScene.instance == null) return null;
            if (g != null)
            {
                // Prefab meshes are usually left unreadable; pick by bounds,
                // which are there either way.
                float best = -1f;
                foreach (Renderer r in Looks(g))
                {
                    Mesh m2 = r is SkinnedMeshRenderer ? ((SkinnedMeshRenderer)r).sharedMesh : r.GetComponent<MeshFilter>().sharedMesh;
                    float size = m2 != null ? m2.bounds.size.sqrMagnitude : 0f;
                    // The largest mesh by squared bounds diagonal supplies the main material, and
                    // only the first material slot of each renderer is considered. For example,
                    // bounds of 2×1×1 give 6, which beats 1×1×1 at 3.
                    if (size > best && r.sharedMaterials[0] != null) { best = size; m = r.sharedMaterials[0]; }
                }
            }
            // A prefab with no look caches null, so it is not scanned again.
            MatCache[src] = m;      // a miss is cached too: a null prefab stays null
            return m;
        }

        // The starting shape of a whisper: a copy of the source.
        internal static GameObject Template(string src)
        {
            GameObject t;
            // A destroyed template compares equal to null under Unity's rules, so it is rebuilt
            // instead of handed out.
            if (Templates.TryGetValue(src, out t) && t != null) return t;
            if (WsAssets.Is(src)) return WsAssets.Template(src);
            t = src == "@seat" ? SeatLook()
                : FxOnly(src) ? EmptyLook(src) : CopyLook(src);
            if (t != null) Templates[src] = t;
            return t;
        }

        // An effects whisper has no body of its own to inherit: an inactive
        // empty stand-in is cloned, and the flame comes in as its child.
        static GameObject EmptyLook(string src)
        {
            // A flame with no effects gets no template at all, so an empty body is never handed
            // out.
            if (FxTemplate(src) == null) return null;
            GameObject g = new GameObject("WS_" + src);
            g.SetActive(false);
            // Templates are hidden, unsaved and survive scene loads. They are kept inactive so
            // nothing on them runs until a copy is made.
            g.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(g);
            return g;
        }

        // A stripped twin of the source: every look of the prefab, placed as
        // in the prefab, as plain mesh renderers under one inactive object.
        static GameObject CopyLook(string src)
        {
            Entry e = Find(src);
            GameObject g = e != null ? e.Prefab : (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(src) : null);
            if (g == null) return null;
            GameObject t = new GameObject("WS_" + src);
            t.SetActive(false);
            t.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(t);
            foreach (Renderer r in Looks(g))
            {
                // Looks only returns renderers that have a mesh filter with a mesh, or skinned
                // renderers with a mesh, so this lookup always finds one. Skinned meshes are drawn
                // here as static meshes in their bind pose.
                Mesh m = r is SkinnedMeshRenderer ? ((SkinnedMeshRenderer)r).sharedMesh : r.GetComponent<MeshFilter>().sharedMesh;
                GameObject o = new GameObject(r.name);
                o.transform.SetParent(t.transform, false);
                o.transform.localPosition = g.transform.InverseTransformPoint(r.transform.position);
                // The pose is taken relative to the prefab root, so the copy matches the prefab
                // whatever transform the root happens to carry.
                o.transform.localRotation = Quaternion.Inverse(g.transform.rotation) * r.transform.rotation;
                Vector3 s = r.transform.lossyScale, gs = g.transform.lossyScale;
                // Each axis is divided by the root's scale, clamped to at least 0.0001 so a zero
                // scale cannot divide by zero. For example, a part at world scale 1 under a root
                // at scale 2 ends up at local scale 0.5.
                o.transform.localScale = new Vector3(s.x / Mathf.Max(0.0001f, gs.x), s.y / Mathf.Max(0.0001f, gs.y), s.z / Mathf.Max(0.0001f, gs.z));
                o.AddComponent<MeshFilter>().sharedMesh = m;
                MeshRenderer mr = o.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            return t;
        }

        internal static bool HasFx(string src) { return FxTemplate(src) != null; }

        // What a prefab lights and smokes with. The body it carries around
        // is left out: a cooking pit whispered as fire alone is a fire, not
        // a pit.
        internal static GameObject FxTemplate(string src)
        {
            // An effects row name resolves to the prefab behind it, so both names share one cache
            // entry.
            if (FxOnly(src)) src = src.Substring(FxPrefix.Length);
            if (string.IsNullOrEmpty(src) || src == "@seat" || WsAssets.Is(src)) return null;
            GameObject t;
            if (Fx.TryGetValue(src, out t)) return t;
            t = null;
            try { t = CopyFx(src); }
            // A miss is cached: some prefabs simply have none, and every
            // catch-up pass and every new object asks again otherwise.
            catch (Exception ex) { WsFiles.Log("effects of " + src + ": " + ex.Message); }
            // A miss is cached only while a scene exists. Asked before the scene is up, the prefab
            // may simply not be loaded yet, so a later call tries again.
            if (t != null || ZNetScene.instance != null) Fx[src] = t;
            return t;
        }

        static GameObject CopyFx(string src)
        {
            Entry e = Find(src);
            GameObject g = e != null ? e.Prefab : (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(src) : null);
            if (g == null) return null;
            var look = new HashSet<Renderer>(Looks(g));
            var tops = new List<Transform>();       // branch roots to gather from
            Fireplace fp = g.GetComponent<Fireplace>();
            if (fp != null)
            {
                // A hearth carries its lit and unlit fires side by side
                // under one object, so only its lit branches are gathered:
                // the flame of an unlit one does not come along.
                UnityEngine.GameObject[] hearths = { fp.m_enabledObject, fp.m_enabledObjectHigh };
                foreach (UnityEngine.GameObject h in hearths)
                    if (h != null && !tops.Contains(h.transform)) tops.Add(h.transform);
            }
            // With no hearth branches, the whole prefab is searched.
            if (tops.Count == 0) tops.Add(g.transform);
            GameObject t = null;
            foreach (Transform txt in tops)
            foreach (Transform tx in txt.GetComponentsInChildren<Transform>(true))
            {
                // The prefab root is never copied whole: it would bring the entire body along.
                if (tx == g.transform || !IsFx(tx) || !Shown(tx, txt)) continue;
                bool nested = false;
                // A node whose shown effect ancestor sits inside the same branch is skipped. That
                // ancestor's copy already carries this node along, so copying it again would show
                // the flame twice. The walk stops above the branch root, and the prefab root
                // itself is ignored.
                for (Transform up = tx.parent; up != null && up != txt.parent; up = up.parent)
                    if (up != g.transform && IsFx(up) && Shown(up, txt)) nested = true;
                if (nested) continue;

                if (t == null)
                {
                    t = new GameObject("WSFX_" + src);
                    t.SetActive(false);
                    t.hideFlags = HideFlags.HideAndDontSave;
                    UnityEngine.Object.DontDestroyOnLoad(t);
                }
                GameObject copy = UnityEngine.Object.Instantiate(tx.gameObject, t.transform, false);
                copy.SetActive(true);
                copy.transform.localPosition = g.transform.InverseTransformPoint(tx.position);
                copy.transform.localRotation = Quaternion.Inverse(g.transform.rotation) * tx.rotation;
                Vector3 s = tx.lossyScale, gs = g.transform.lossyScale;
                // Same scale rule as the look copy: the part's world scale divided by the root's,
                // with the root clamped to at least 0.0001.
                copy.transform.localScale = new Vector3(s.x / Mathf.Max(0.0001f, gs.x), s.y / Mathf.Max(0.0001f, gs.y), s.z / Mathf.Max(0.0001f, gs.z));
                Strip(tx, copy.transform, look);
            }
            if (t != null)
                WsFiles.Log("effects of " + src + ": " + t.GetComponentsInChildren<ParticleSystem>(true).Length + " particle system(s), " + t.GetComponentsInChildren<Light>(true).Length + " light(s)");
            return t;
        }

        static bool IsFx(Transform t) { return t.GetComponent<ParticleSystem>() != null || t.GetComponent<Light>() != null; }

        // Something has to be running: an enabled light or a looping particle
        // system, shown under the branch that is lit.
        static bool LivingFx(GameObject g)
        {
            try
            {
                var tops = new List<Transform>();
                Fireplace fp = g.GetComponent<Fireplace>();
                if (fp != null)
                {
                    // Unlike CopyFx, this list is not deduplicated. A hearth whose two branches
                    // are the same object is just checked twice.
                    UnityEngine.GameObject[] hearths = { fp.m_enabledObject, fp.m_enabledObjectHigh };
                    foreach (UnityEngine.GameObject h in hearths) if (h != null) tops.Add(h.transform);
                }
                if (tops.Count == 0) tops.Add(g.transform);
                foreach (Transform txt in tops)
                {
                    foreach (Light l in txt.GetComponentsInChildren<Light>(true))
                        if (l.enabled && l.transform != g.transform && Shown(l.transform, txt)) return true;
                    foreach (ParticleSystem ps in txt.GetComponentsInChildren<ParticleSystem>(true))
                        if (ps.main.loop && ps.transform != g.transform && Shown(ps.transform, txt)) return true;
                }
            }
            catch { }
            return false;
        }

        // Activity is read from the bottom up: a node can be live and still
        // not be shown, because something above it is off.
        static bool Shown(Transform t, Transform top)
        {
            // The walk stops at the branch root, so the branch's own active flag is ignored; the
            // hearth switches it on when lit. The walk starts at the node itself, so a node that
            // is switched off does not count.
            for (Transform w = t; w != null && w != top; w = w.parent)
                if (!w.gameObject.activeSelf) return false;
            return true;
        }

        // Everything but the effect itself is taken off the copy; a mesh
        // renderer that is not part of the body's look stays with its mesh.
        static void Strip(Transform from, Transform copy, HashSet<Renderer> look)
        {
            Transform[] f = from.GetComponentsInChildren<Transform>(true);
            Transform[] c = copy.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < c.Length; i++)
            {
                // Copy and source are paired by index. This rests on the clone's transforms being
                // listed in the same order as the source's. A copy node with no partner gets no
                // renderer to check, and nothing on it is kept as an effect mesh.
                Renderer r = i < f.Length ? f[i].GetComponent<Renderer>() : null;
                bool keepFx = r is MeshRenderer && !look.Contains(r);      // a mesh of the effect's own, not the body's
                // Three passes: a component another one depends on can only
                // go once that one is gone.
                for (int pass = 0; pass < 3; pass++)
                    foreach (Component x in c[i].GetComponents<Component>())
                    {
                        if (x == null || x is Transform) continue;
                        // Particle systems, their renderers, lights and the game's light helpers
                        // are the effect itself and always stay.
                        if (x is ParticleSystem || x is ParticleSystemRenderer || x is Light || x is LightFlicker || x is LightLod) continue;
                        if (keepFx && (x is MeshRenderer || x is MeshFilter)) continue;
                        try { UnityEngine.Object.DestroyImmediate(x); } catch { }
                    }
                ParticleSystem pc = c[i].GetComponent<ParticleSystem>();
                // A fire is proportioned to its body, the prefab's in metres:
                // scaled with the hierarchy, the flame follows the whisper's size.
                if (pc != null) { var main = pc.main; main.scalingMode = ParticleSystemScalingMode.Hierarchy; }
            }
        }

        internal static GameObject AddFx(Transform holder, string src) { return AddFx(holder, src, null); }

        // A live copy of the effects under the holder; a tinted effects part
        // gets its colour on the copy.
        internal static GameObject AddFx(Transform holder, string src, WsPart p)
        {
            GameObject t = FxTemplate(src);
            if (t == null) return null;
            // The template is inactive, so the copy starts inactive too. The tint is applied
            // before it first comes alive.
            GameObject go = UnityEngine.Object.Instantiate(t, holder, false);
            go.name = "fx";
            // The template's hide flags are cleared on the copy, so the copy shows in the scene
            // and is saved with it.
            go.hideFlags = HideFlags.None;
            WsFx wf = go.AddComponent<WsFx>();
            // A tint applies only to a part that is an effects row.
            if (p != null && FxOnly(p.Src) && p.Tinted) wf.Recolor(true, p.Tint);
            go.SetActive(true);
            return go;
        }

        static Material _mark;
        internal static Material Mark
        {
            get
            {
                if (_mark == null)
                {
                    // The colour is not set on this shared material: each seat renderer gets it
                    // through a property block.
                    _mark = new Material(Shader.Find("Sprites/Default")); // unlit; colour rides in the block
                    _mark.hideFlags = HideFlags.HideAndDontSave;
                }
                return _mark;
            }
        }

        static GameObject SeatLook()
        {
            var g = new GameObject("WS_seat"); g.SetActive(false);
            g.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(g);
            // a small ball marks the seat
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The marker's colliders are removed right away, so the seat marker never blocks
            // raycasts or physics.
            UnityEngine.Object.DestroyImmediate(box.GetComponent<Collider>());
            box.transform.SetParent(g.transform, false);
            box.transform.localScale = Vector3.one * 0.05f;
            box.GetComponent<MeshRenderer>().sharedMaterial = Mark;
            box.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // little arrow so the gaze is visible
            GameObject arrow = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.DestroyImmediate(arrow.GetComponent<Collider>());
            arrow.transform.SetParent(g.transform, false);
            arrow.transform.localPosition = new Vector3(0f, 0f, 0.06f);
            arrow.transform.localScale = new Vector3(0.012f, 0.012f, 0.07f);
            arrow.GetComponent<MeshRenderer>().sharedMaterial = Mark;
            arrow.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            foreach (MeshRenderer r in g.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mpb = new MaterialPropertyBlock();
                mpb.SetColor("_Color", new Color(1f, 0.8f, 0.2f, 1f));
                r.SetPropertyBlock(mpb);
            }
            return g;
        }
    }
}
