/*
 * Builds extra items from model descriptions stored as embedded resources and, when
 * Perches.FromFiles is set, from files listed by WsFiles. Load runs once and fills the shared Defs
 * list. The ObjectDB.Awake postfix and RegisterNet then clone a stock item into each new prefab
 * through Make, which caches the clone in Def.Built so both registries get the same object.
 * DressAll swaps each target's visuals for the model's parts and adds a glint effect, Icons sets
 * inventory pictures, Recipes adds crafting recipes, and SoldNote and ForSale give trader text and
 * stock. Spawned reruns the dressing, icon and recipe steps, each of which skips work already
 * done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class WsItems
    {
        internal const string Use = "item";
        /// <summary>
        /// Prefab name for a plain item that replaces nothing: an id of "lamp" gives
        /// "RavenWatch_item_lamp".
        /// </summary>
        internal const string PrefabPrefix = "RavenWatch_item_";
        /// <summary>
        /// Child object that holds the model's parts; Dress finds and destroys an earlier one
        /// first, so dressing twice does not stack two looks.
        /// </summary>
        const string LookName = "RavenWatch_Look";
        internal const string SoldInk = "#FFD54F";
        /// <summary>
        /// IsGlint and Glint recognise the particle object by this name alone.
        /// </summary>
        const string GlintName = "RavenWatch_Glint";

        static bool _loaded;
        static GameObject _holder;
        static string _soldLang;
        /// <summary>
        /// Cache keys for the sale text; -1 can never equal a real count of built items, so the
        /// first SoldNote call always rebuilds.
        /// </summary>
        static int _soldBuilt = -1;

        static void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Workshop items: " + s);
        }

        /// <summary>
        /// Matched by index with ReplaceableNames; the names are recomputed through Lang.Arr on
        /// each read, so they follow the current language.
        /// </summary>
        internal static readonly string[] Replaceable = new[] { "RavenWatch_FateStone", "RavenWatch_Letter" };
        static readonly string[] ReplaceableNamesSrc = Lang.Keys(new[] { "Камінь долі ворона", "Пергамент" });
        internal static string[] ReplaceableNames => Lang.Arr(ReplaceableNamesSrc);

        /// <summary>
        /// Read by index in step with Stage.BossKeys in SoldText; an index past the end of this
        /// array falls back to the plain sale line.
        /// </summary>
        static readonly string[] BossNames = new[] { "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon", "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader" };
        /// <summary>
        /// Both maps are keyed by an item's display name and rebuilt together in SoldNote.
        /// </summary>
        static readonly Dictionary<string, string> Sold = new Dictionary<string, string>();
        static readonly Dictionary<string, string> SoldWords = new Dictionary<string, string>();

        /// <summary>
        /// Built is the cached clone, Dressed the object last given the model's look, and IconDone
        /// says whether Icons has handled that object.
        /// </summary>
        sealed class Def
        {
            internal WsModel Model;
            internal string Prefab;
            internal bool Replace;
            internal GameObject Built;
            internal GameObject Dressed;
            internal bool Gear;
            internal bool IconDone;
        }

        static readonly List<Def> Defs = new List<Def>();

        /// <summary>
        /// _loaded is set before any work, so a failed load is never retried. A failure while
        /// reading one embedded resource ends the reading of all remaining embedded resources,
        /// because the catch wraps the whole loop.
        /// </summary>
        static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            Defs.Clear();
            var models = new List<WsModel>();
            try
            {
                var a = typeof(WsItems).Assembly;
                foreach (var n in a.GetManifestResourceNames())
                {
                    if (!n.StartsWith("RavenWatch.items.", StringComparison.Ordinal)
                        && !n.StartsWith("RavenWatch.gear.", StringComparison.Ordinal)) continue;
                    using (var s = a.GetManifestResourceStream(n))
                    using (var r = new StreamReader(s, Encoding.UTF8))
                    {
                        var m = WsFiles.FromText(r.ReadToEnd());
                        m.File = n;
                        models.Add(m);
                    }
                }
            }
            catch (Exception e) { Log("built-in: " + e.Message); }

            // Files are added after the embedded models, so for a shared prefab name a file model
            // replaces the embedded one.
            if (Perches.FromFiles)
                foreach (var p in WsFiles.List())
                {
                    var m = WsFiles.Load(p);
                    if (m != null) models.Add(m);
                }

            var byPrefab = new Dictionary<string, Def>();
            foreach (var m in models)
            {
                bool gear = m.Use == "gear";
                // Only "item" and "gear" models with at least one part pass; head gear is left out
                // here.
                if (m.Use != WsItems.Use && !gear) continue;
                if (m.Parts.Count == 0) continue;
                if (gear && RavenGear.SlotOf(m) == "head") continue;

                var d = new Def
                {
                    Model = m,
                    Gear = gear,
                    Replace = !gear && !string.IsNullOrEmpty(m.Replaces)
                };
                // An empty id, or one equal to the id made from an empty name, is replaced by an
                // id derived from the model's name.
                var id = string.IsNullOrEmpty(m.Id) || m.Id == Perches.IdFor("") ? Perches.IdFor(m.Name) : m.Id;
                // A replacing model reuses the name of the item it dresses, gear gets its name
                // from RavenGear, and anything else gets the prefix.
                d.Prefab = d.Replace ? m.Replaces
                    : gear ? RavenGear.PrefabOf("gear_" + id)
                    : PrefabPrefix + id;

                Def prev;                                  // two with one name keep one
                // The later model wins and moves to the end of Defs.
                if (byPrefab.TryGetValue(d.Prefab, out prev)) Defs.Remove(prev);
                byPrefab[d.Prefab] = d;
                Defs.Add(d);
            }
            if (Defs.Count > 0)
                Log(Defs.Count + " item model(s)" + (Perches.FromFiles ? " (with the Workshop's files)" : ""));
        }

        /// <summary>
        /// Returns the model of the first Def whose prefab name matches, or null; it triggers Load
        /// if needed.
        /// </summary>
        internal static WsModel ModelOf(string prefab)
        {
            Load();
            foreach (var d in Defs) if (d.Prefab == prefab) return d.Model;
            return null;
        }

        /// <summary>
        /// Returns the cached clone when there is one, so the find delegate is used only on the
        /// first call. The clone is parented under an inactive holder kept across scene loads, so
        /// it never shows in the world.
        /// </summary>
        static GameObject Make(Def d, Func<string, GameObject> find)
        {
            if (d.Built != null) return d.Built;
            // The first of these stock items that exists is cloned; with none of them found,
            // nothing is built and a later call tries again.
            var src = find("Thunderstone") ?? find("Resin") ?? find("Feathers");
            if (src == null) return null;

            if (_holder == null)
            {
                _holder = new GameObject("RavenWatch_ItemPrefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            var go = UnityEngine.Object.Instantiate(src, _holder.transform, false);
            go.name = d.Prefab;

            var drop = go.GetComponent<ItemDrop>();
            if (drop == null) { UnityEngine.Object.Destroy(go); return null; }
            // Points the drop prefab at the clone, so dropped stacks spawn this item rather than
            // the source.
            drop.m_itemData.m_dropPrefab = go;

            // The shared data is copied before editing, so the source item keeps its own name and
            // stats.
            var sd = drop.m_itemData.m_shared = Copy(drop.m_itemData.m_shared);
            var model = d.Model;
            sd.m_name = Lang.W(model.Name);
            // The description is produced through the delegate, so sale text and note follow the
            // language of the moment.
            sd.m_description = Lang.WordF("rw_ws_" + d.Prefab + "_desc", delegate
            {
                return d.Gear ? RavenGear.Description(model)
                    : (SoldTop(model) + Lang.T(model.Note ?? ""));
            });
            sd.m_itemType = d.Gear ? ItemDrop.ItemData.ItemType.Misc : ItemDrop.ItemData.ItemType.Material;
            // Gear never stacks; other items use the model's stack, or 20 when it is zero or less.
            // Weight falls back to 0.5 the same way.
            sd.m_maxStackSize = d.Gear ? 1 : (model.Stack > 0 ? model.Stack : 20);
            sd.m_weight = model.Weight > 0f ? model.Weight : 0.5f;
            sd.m_value = 0;
            sd.m_teleportable = true;
            sd.m_questItem = false;
            sd.m_consumeStatusEffect = null;

            // Strips the source's particles and lights; a component on the root is removed alone,
            // while a child carrying one is removed whole.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != null) UnityEngine.Object.DestroyImmediate(ps.gameObject == go ? (UnityEngine.Object)ps : ps.gameObject);
            foreach (var lit in go.GetComponentsInChildren<Light>(true))
                UnityEngine.Object.DestroyImmediate(lit.gameObject == go ? (UnityEngine.Object)lit : lit.gameObject);

            d.Built = go;
            return go;
        }

        /// <summary>
        /// Appends the display names of built items that are for sale; duplicates in the target
        /// list are not filtered.
        /// </summary>
        internal static void SoldNames(List<string> into)
        {
            foreach (var d in Defs)
                if (!d.Replace && d.Model.Sell > 0 && d.Built != null)
                    into.Add(d.Built.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Returns "" when the item is not sold. A SellAfter missing from Stage.BossKeys gives
        /// index -1 and the plain line. A match at index 2 names BossNames[2] through Lang.Game.
        /// Trim drops the leading blank lines.
        /// </summary>
        static string SoldText(WsModel m)
        {
            if (m.Sell <= 0) return "";
            var i = Array.IndexOf(Stage.BossKeys, m.SellAfter);
            var after = i >= 0 && i < BossNames.Length
                ? Lang.F("\n\nПродає Хальдор, щойно переможено: {0}.",
                         Lang.Game(BossNames[i]))
                : Lang.T("\n\nПродає Хальдор.");
            return after.Trim();
        }

        /// <summary>
        /// Wraps the sale line in a colour tag and adds a blank line, so the note in the
        /// description starts below it.
        /// </summary>
        static string SoldTop(WsModel m)
        {
            var min = SoldText(m);
            if (min.Length == 0) return "";
            return "<color=" + SoldInk + ">" + min + "</color>\n\n";
        }

        internal static string SoldNote(string name)
        {
            string left;
            return SoldNote(name, out left);
        }

        /// <summary>
        /// The caches are rebuilt whenever the language pair or the number of built sale items
        /// changes. Two items with one display name keep the later entry. An unknown name returns
        /// null and leaves words null.
        /// </summary>
        internal static string SoldNote(string name, out string words)
        {
            words = null;
            if (string.IsNullOrEmpty(name)) return null;
            var lang = Lang.Current + "/" + (Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "");
            var built = 0;
            foreach (var d in Defs)
                if (!d.Replace && d.Model.Sell > 0 && d.Built != null) built++;
            if (lang != _soldLang || built != _soldBuilt)
            {
                _soldLang = lang;
                _soldBuilt = built;
                Sold.Clear();
                SoldWords.Clear();
                foreach (var d in Defs)
                {
                    if (d.Replace || d.Model.Sell <= 0 || d.Built == null) continue;
                    var title = d.Built.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                    Sold[title] = SoldText(d.Model);
                    SoldWords[title] = Lang.T(d.Model.Note ?? "");
                }
            }
            string min;
            if (!Sold.TryGetValue(name, out min)) return null;
            SoldWords.TryGetValue(name, out words);
            return min;
        }

        /// <summary>
        /// Shallow copy through MemberwiseClone: arrays such as m_icons stay shared with the source
        /// until a field is given a new array.
        /// </summary>
        static ItemDrop.ItemData.SharedData Copy(ItemDrop.ItemData.SharedData s)
        {
            var m = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            return (ItemDrop.ItemData.SharedData)m.Invoke(s, null);
        }

        /// <summary>
        /// An empty item list means the database is not filled yet, so nothing is done.
        /// </summary>
        internal static void RegisterItems(ObjectDB db)
        {
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            Load();
            var added = false;
            foreach (var d in Defs)
            {
                if (d.Replace) continue;
                var go = Make(d, delegate (string n) { return db.GetItemPrefab(n); });
                if (go != null && !db.m_items.Contains(go)) { db.m_items.Add(go); added = true; }
            }

            var reg = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
            // Registers are refreshed only when a prefab was actually added.
            if (added && reg != null) reg.Invoke(db, null);

            DressAll();
            Recipes(db);
        }

        /// <summary>
        /// Uses the same Make cache as RegisterItems; whichever runs first builds the prefab, and
        /// this list only gains it if it is missing.
        /// </summary>
        internal static void RegisterNet(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null) return;
            Load();
            foreach (var d in Defs)
            {
                if (d.Replace) continue;
                var go = Make(d, delegate (string n) { return scene.m_prefabs.Find(delegate (GameObject x) { return x != null && x.name == n; }); });
                if (go != null && !scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
            }
        }

        /// <summary>
        /// For a replacing model the known fate stone and letter prefabs are used first; otherwise
        /// the prefab is looked up in ObjectDB by name, which may give null.
        /// </summary>
        static GameObject Target(Def d)
        {
            if (!d.Replace) return d.Built;
            if (d.Model.Replaces == "RavenWatch_FateStone" && RavenItem.Reroll != null) return RavenItem.Reroll;
            if (d.Model.Replaces == "RavenWatch_Letter" && RavenItem.Letter != null) return RavenItem.Letter;
            var db = ObjectDB.instance;
            return db != null ? db.GetItemPrefab(d.Model.Replaces) : null;
        }

        /// <summary>
        /// Skips targets already dressed. A successful dress clears IconDone so Icons takes another
        /// picture. A stored icon is applied only when this dress succeeded.
        /// </summary>
        internal static void DressAll()
        {
            if (ZNetScene.instance == null) return;
            foreach (var d in Defs)
            {
                var go = Target(d);
                if (go == null || go == d.Dressed) continue;
                try { Dress(go, d.Model); d.Dressed = go; d.IconDone = false; }
                catch (Exception e) { Log(d.Model.Name + ": " + e.Message); }

                try
                {
                    var s = d.Dressed == go ? IconPhotos.Get(IconPhotos.KeyOf(d.Model)) : null;
                    if (s != null && go.GetComponent<ItemDrop>() != null) RavenItem.UseIcon(go, s);
                }
                catch (Exception e) { Log("icon " + d.Model.Name + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Only items whose drop prefab name has the RavenWatch_ prefix and whose shared data
        /// differs from the prefab's are touched; they take the prefab's icons when it has some.
        /// </summary>
        internal static void FixIcon(ItemDrop.ItemData item)
        {
            var src = item.m_dropPrefab;
            if (src == null || !src.name.StartsWith("RavenWatch_", StringComparison.Ordinal)) return;
            var cast = src.GetComponent<ItemDrop>();
            if (cast == null || cast.m_itemData.m_shared == item.m_shared) return;
            var icons = cast.m_itemData.m_shared.m_icons;
            if (icons != null && icons.Length > 0 && item.m_shared.m_icons != icons)
                item.m_shared.m_icons = icons;
        }

        /// <summary>
        /// Renderers are hidden except particle renderers, so an existing glint keeps showing. The
        /// bounds of the new parts are gathered in g's local space from the eight corners of each
        /// mesh box.
        /// </summary>
        static void Dress(GameObject g, WsModel m)
        {
            var old = g.transform.Find(LookName);
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);

            foreach (var r in g.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer)) r.enabled = false;
            foreach (var lod in g.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;

            var look = new GameObject(LookName);
            look.transform.SetParent(g.transform, false);

            Glint(g);

            // Parts whose source WsFiles.Special accepts are not built here.
            foreach (var p in m.Parts)
                if (!WsFiles.Special(p.Src)) Perches.Part(look.transform, p, false);

            // Puts every part on the item's layer.
            foreach (var t in look.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = g.layer;

            Bounds box = new Bounds();
            bool has = false;
            Matrix4x4 toLocal = g.transform.worldToLocalMatrix;
            foreach (var f in look.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                var bb = f.sharedMesh.bounds;
                var m2 = toLocal * f.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // The low three bits of i pick the sign on each axis: i = 5 has bits 1 and 4
                    // set and gives the corner (+x, -y, +z).
                    var c = bb.center + Vector3.Scale(bb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var w = m2.MultiplyPoint3x4(c);
                    if (has) box.Encapsulate(w); else { box = new Bounds(w, Vector3.zero); has = true; }
                }
            }
            // With no meshes nothing is centred and the old colliders stay.
            if (!has) return;
            // Moves the look so the centre of its bounds sits on the item's pivot.
            look.transform.localPosition -= box.center;

            // Solid colliders are replaced by one box that fits the look, at least 0.05 on each
            // side; trigger colliders stay.
            foreach (var col in g.GetComponents<Collider>())
                if (!col.isTrigger) UnityEngine.Object.DestroyImmediate(col);
            var bx = g.AddComponent<BoxCollider>();
            bx.center = Vector3.zero;
            bx.size = new Vector3(
                Mathf.Max(0.05f, box.size.x),
                Mathf.Max(0.05f, box.size.y),
                Mathf.Max(0.05f, box.size.z));
        }

        internal static bool IsGlint(Component c)
        {
            return c != null && c.gameObject.name == GlintName;
        }

        static void Glint(GameObject g)
        {
            if (g.transform.Find(GlintName) != null) return;
            // The loop returns on the first particle system found, so a glint is added only when g
            // has none at all; clones from Make have had theirs removed.
            foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true)) return;
            Glint(g, 1f, 1f, 1f, 1f);
        }

        /// <summary>
        /// Story glint scales, free to change at run time. With these values StoryGlint gives
        /// round(16*3*1.6) = 77 particles at most, 24 per second and a light range of 3.9.
        /// </summary>
        internal static float StorySize = 3f;
        internal static float StoryMore = 1.6f;
        internal static float StoryRise = 2.2f;
        internal static float StoryBig = 2f;

        internal static GameObject StoryGlint(GameObject g)
        {
            return Glint(g, StorySize, StoryMore, StoryRise, StoryBig);
        }

        /// <summary>
        /// Tuning for CallLine's rising column of sparks.
        /// </summary>
        internal static float CallRate = 11f, CallHigh = 0.8f;
        internal static float CallWide = 0.04f, CallSize = 1.7f;

        /// <summary>
        /// Makes a glint-named object with no parent, so the caller has to place it. With the
        /// defaults, vertical speed is 0.57 to 0.8 and lifetime 1 to 1.4, so a spark rises about
        /// 0.57 to 1.12 units. At 11 per second about 15 are alive, under the cap of 24.
        /// </summary>
        internal static GameObject CallLine()
        {
            var go = new GameObject(GlintName);
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before setup and started again at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f * CallSize, 0.05f * CallSize);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.82f, 0.4f, 1f), new Color(1f, 0.97f, 0.75f, 1f));
            main.gravityModifier = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 24;

            var emission = ps.emission;
            emission.rateOverTime = CallRate;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = CallWide;

            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vol.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vol.y = new ParticleSystem.MinMaxCurve(CallHigh / 1.4f, CallHigh / 1f);

            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var fg = new Gradient();
            fg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                       new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(fg);

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.material = FxLib.Glow(true);
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;

            ps.Play();
            return go;
        }

        /// <summary>
        /// With s and the other factors at 1 this emits 5 sparks per second, each living 0.8 to 1.6
        /// seconds, capped at 16. The negative gravity lifts them slowly. Radius and light strength
        /// grow with the square root of s, while range grows with s.
        /// </summary>
        internal static GameObject Glint(GameObject g, float s, float more = 1f, float rise = 1f, float big = 1f)
        {
            var go = new GameObject(GlintName);
            go.layer = g.layer;
            go.transform.SetParent(g.transform, false);

            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.03f * rise, 0.12f * rise);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f * big, 0.07f * big);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.82f, 0.4f, 1f), new Color(1f, 0.97f, 0.75f, 1f));
            main.gravityModifier = -0.04f * rise;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = Mathf.RoundToInt(16f * s * more);

            var emission = ps.emission;
            emission.rateOverTime = 5f * s * more;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.12f * Mathf.Sqrt(s);

            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(grad);

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.material = FxLib.Glow(true);
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;

            ps.Play();

            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.8f, 0.45f);
            light.range = 1.3f * s;
            light.intensity = 0.6f * Mathf.Sqrt(s);
            light.shadows = LightShadows.None;

            // The point light is handed to LightLod with a distance of 20 and no shadow level.
            var lod = go.AddComponent<LightLod>();
            lod.m_lightDistance = 20f;
            lod.m_shadowLod = false;

            return go;
        }

        /// <summary>
        /// Lists built sale items with their price, skipping any whose SellAfter stage the player
        /// lacks; an empty SellAfter means no stage is needed.
        /// </summary>
        internal static List<KeyValuePair<GameObject, int>> ForSale(Player p)
        {
            var list = new List<KeyValuePair<GameObject, int>>();
            Load();
            foreach (var d in Defs)
            {
                if (d.Replace || d.Built == null || d.Model.Sell <= 0) continue;
                if (d.Model.SellAfter.Length > 0 && !Stage.Has(p, d.Model.SellAfter)) continue;
                list.Add(new KeyValuePair<GameObject, int>(d.Built, d.Model.Sell));
            }
            return list;
        }

        /// <summary>
        /// The order matters: dressing clears IconDone, so Icons must come after it to take the new
        /// pictures.
        /// </summary>
        internal static void Spawned()
        {
            DressAll();
            Icons();
            Recipes(ObjectDB.instance);
        }

        static void Icons()
        {
            foreach (var d in Defs)
            {
                // IconDone is set before the try, so a failing icon is not retried until DressAll
                // or IconAgain clears the flag.
                if (d.IconDone || d.Dressed == null) continue;
                d.IconDone = true;
                try
                {
                    var s = IconPhotos.Get(IconPhotos.KeyOf(d.Model));
                    // With no stored picture, a photo of the look child is taken instead.
                    var look = s == null ? d.Dressed.transform.Find(LookName) : null;
                    if (look != null) s = Perches.Photo(look);
                    if (s != null && d.Dressed.GetComponent<ItemDrop>() != null) RavenItem.UseIcon(d.Dressed, s);
                }
                catch (Exception e) { Log("icon " + d.Model.Name + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Clears the flag of every model with this icon key and reruns Icons once if any matched.
        /// </summary>
        internal static void IconAgain(string id)
        {
            var hit = false;
            foreach (var d in Defs)
                if (IconPhotos.KeyOf(d.Model) == id) { d.IconDone = false; hit = true; }
            if (hit) Icons();
        }

        static void Recipes(ObjectDB db)
        {
            if (db == null || db.m_recipes == null || ZNetScene.instance == null) return;
            foreach (var d in Defs)
            {
                if (d.Replace || d.Built == null) continue;
                // Sold items and items whose cost is "none" get no recipe. The name check keeps
                // repeated calls from adding duplicates.
                if (d.Model.Sell > 0 || string.Equals(d.Model.Cost, "none", StringComparison.OrdinalIgnoreCase)) continue;
                var name = "Recipe_" + d.Prefab;
                if (db.m_recipes.Exists(delegate (Recipe x) { return x != null && x.name == name; })) continue;

                // Gear uses the table RavenGear gives; other items use their station, or the
                // workbench by default.
                var key = d.Gear ? RavenGear.TableOf(d.Model)
                    : string.IsNullOrEmpty(d.Model.Station) ? "piece_workbench" : d.Model.Station;
                // A missing table or station is logged and skipped, so a later call can add the
                // recipe once it exists.
                if (key == null) { Log(d.Model.Name + ": no raven table to make it at (yet)"); continue; }
                var st = ZNetScene.instance.GetPrefab(key);
                var station = st != null ? st.GetComponent<CraftingStation>() : null;
                if (station == null) { Log(d.Model.Name + ": no crafting station " + key + " (yet)"); continue; }

                var r = ScriptableObject.CreateInstance<Recipe>();
                r.name = name;
                r.m_item = d.Built.GetComponent<ItemDrop>();
                r.m_amount = 1;
                r.m_enabled = true;
                r.m_craftingStation = station;
                r.m_minStationLevel = 1;
                r.m_resources = Perches.Costs(db, d.Model.Cost);
                db.m_recipes.Add(r);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class WsItemsDbPatch
    {
        /// <summary>
        /// Low priority lets other postfixes on Awake run first. Exceptions are logged so they do
        /// not leave Awake.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(ObjectDB __instance)
        {
            try { WsItems.RegisterItems(__instance); }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Workshop items: " + e); }
        }
    }
}
