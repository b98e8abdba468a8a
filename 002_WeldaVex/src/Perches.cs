using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// RavenWatch perches, raven tables, nests and raven trees: game pieces built from model files.
    /// A raven sent to sit on one gathers power over time, up to a daily cap, faster with a roof and comfort,
    /// and flies back to its owner when called, when its seat is taken or when the perch is gone.
    /// </summary>
    internal static class Perches
    {
        internal const string Use = "perch";
        internal const string DefaultCost = "Wood:10";
        internal const string MulKey = "RavenWatch_perchMul";
        internal const string EnvKey = "RavenWatch_env";
        internal const string PerchKey = "RavenWatch_perch";
        internal const string AtKey = "RavenWatch_perchAt";
        internal const string DayKey = "RavenWatch_perchDay";
        internal const string GotKey = "RavenWatch_perchGot";
        internal const string RpcSeat = "RavenWatch_PerchSeat";
        internal const string RpcGone = "RavenWatch_PerchGone";
        internal const string RpcSay = "RavenWatch_PerchSay";
        internal const string RpcTalkHere = "RavenWatch_PerchTalk";
        internal const string TableUse = "station";
        internal const string NestUse = "nest";
        internal const string TreeUse = "tree";
        private const float MoveWait = 6f;
        private const float SameSpot = 1.2f;

        internal static string SeatKey(int i) { return "RavenWatch_seat" + i; }
        internal sealed class Def
        {
            internal string Id;         // file-safe name
            internal string Name;
            internal string Note;
            internal string Cost;
            internal string Prefab;     // RavenWatch_perch_<id>, RavenWatch_table_<id>, ...
            internal float PerDay;      // power a day on this perch: the file's own, else the settings' cap
            internal string Station;    // the crafting station a raven table counts as, else workbench
            internal bool Wall;         // placed on walls only
            internal WsModel Model;
            internal float[] Pose;
            internal float[] Stand;
            internal GameObject Built;
            internal bool IconDone;
            internal bool Table;        // a raven table: a crafting station
            internal bool Nest;         // a raven nest
            internal bool Tree;         // a raven tree
        }

        /// <summary>What a perch does, read straight off its prefab name.</summary>
        internal static Def DefOf(string prefab)
        {
            Def d;
            return prefab != null && ByPrefab.TryGetValue(prefab, out d) ? d : null;
        }

        internal static readonly List<Def> Defs = new List<Def>();
        internal static readonly List<Def> Tables = new List<Def>();    // same defs, the tables
        internal static readonly List<Def> Nests = new List<Def>();     // same defs, the nests
        internal static readonly List<Def> Trees = new List<Def>();     // same defs, the raven trees
        private static readonly List<Def> All = new List<Def>();
        private static readonly Dictionary<string, Def> ByPrefab = new Dictionary<string, Def>();
        private static readonly Dictionary<string, Material> Baked = new Dictionary<string, Material>();
        private static readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>(4);

        // Two ravens heading home together: one message, not two.
        private static readonly List<bool> _togetherMunin = new List<bool>(2);
        private static readonly List<int> _togetherGot = new List<int>(2);
        private static readonly List<int> _togetherFrom = new List<int>(2); // 0 perch, 1 spot, 2 nest
        private const int FromPerch = 0, FromSpot = 1, FromNest = 2;
        private static bool _together;

        // Whether the Workshop folder's model files are read too.
        internal static bool FromFiles;

        private static GameObject _holder;
        private static GameObject _spot;
        private static Def _spotDef;
        private static bool Moving;
        private static int _wallMask;
        private static float _nextCharge;
        private static ZNet _backFor;
        private static float _sweepAt;

        internal static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log("Perches: " + s); }

        /// <summary>
        /// A stable name from whatever a file happens to call itself: Cyrillic letters are transliterated,
        /// anything else the game wouldn't take as part of a name becomes an underscore.
        /// The display name stays the file's own.
        /// </summary>
        internal static string IdFor(string name)
        {
            string[] from = { "а", "б", "в", "г", "ґ", "д", "е", "є", "ж", "з", "и", "і", "ї", "й", "к", "л", "м",
                "н", "о", "п", "р", "с", "т", "у", "ф", "х", "ц", "ч", "ш", "щ", "ь", "ю", "я", "'", "’" };
            string[] to = { "a", "b", "v", "h", "g", "d", "e", "ie", "zh", "z", "y", "i", "i", "i", "k", "l", "m",
                "n", "o", "p", "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "iu", "ia", "", "" };
            StringBuilder sb = new StringBuilder();
            // Lower-cased first, so letters map the same either way. Runs of anything else become
            // one underscore, and no name starts with one. Underscores at the end are trimmed. For
            // example "Old Oak #2" gives "old_oak_2".
            string s = (name ?? "").ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                string one = c.ToString();
                int m = Array.IndexOf(from, one);
                if (m >= 0) sb.Append(to[m]);
                else if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '_') sb.Append('_');
            }
            string r = sb.ToString().Trim('_');
            // A name with nothing usable left falls back to "perch".
            return r.Length > 0 ? r : Use;
        }

        // Definitions are read once, until Register asks for them again.
        private static bool _loaded;

        private static void LoadDefs()
        {
            // Cleared once per load, so definitions removed from the folder disappear on the next
            // load.
            if (_loaded) return;
            _loaded = true;
            Defs.Clear(); Tables.Clear(); Nests.Clear(); Trees.Clear(); All.Clear(); ByPrefab.Clear();

            List<WsModel> models = new List<WsModel>();

            // What ships with the mod: the built-in perches, tables and nests.
            try
            {
                System.Reflection.Assembly asm = typeof(Perches).Assembly;
                foreach (string res in asm.GetManifestResourceNames())
                {
                    if (!res.StartsWith("RavenWatch.perches.", StringComparison.Ordinal)) continue;
                    using (System.IO.Stream s = asm.GetManifestResourceStream(res))
                    using (System.IO.StreamReader r = new System.IO.StreamReader(s, Encoding.UTF8))
                    {
                        WsModel m = WsFiles.FromText(r.ReadToEnd());
                        m.File = res;
                        models.Add(m);
                    }
                }
            }
            catch (Exception e) { Log("built-in models: " + e.Message); }

            // The Workshop folder's files.
            if (FromFiles) foreach (string file in WsFiles.List())
            {
                WsModel m = WsFiles.Load(file);
                if (m != null) models.Add(m);
            }

            foreach (WsModel m in models)
            {
                bool table = m.Use == TableUse;
                bool nest = m.Use == NestUse;
                bool tree = m.Use == TreeUse;
                if (m.Use != Use && !table && !nest && !tree) continue;
                // Anything but a table needs at least one raven seat, or it is left out.
                if (!table && m.Seats == 0)
                {
                    Log(m.Name + ": no raven seat, left out");
                    continue;
                }
                Def d = new Def
                {
                    Table = table, Nest = nest, Tree = tree,
                    Id = string.IsNullOrEmpty(m.Id) ? IdFor(m.Name) : m.Id,
                    Prefab = (table ? "RavenWatch_table_" : nest ? "RavenWatch_nest_" : tree ? "RavenWatch_tree_" : "RavenWatch_perch_") + (string.IsNullOrEmpty(m.Id) ? IdFor(m.Name) : m.Id),
                    Name = m.Name,
                    Note = m.Note,
                    Cost = string.IsNullOrEmpty(m.Cost) ? DefaultCost : m.Cost,
                    Model = m,
                    Pose = m.Pose,
                    Stand = m.Stand,
                    PerDay = m.PerDay > 0 ? m.PerDay : DailyCap
                };
                d.Wall = m.Wall;
                d.Station = string.IsNullOrEmpty(m.Station) ? "piece_workbench" : m.Station;
                // The same Id arriving twice (two files, or a built-in copied into the folder)
                // would add the same prefab to ZNetScene twice: the last one wins the slot.
                Def old;
                if (ByPrefab.TryGetValue(d.Prefab, out old))
                {
                    Defs.Remove(old); Tables.Remove(old); Nests.Remove(old); Trees.Remove(old);
                    All.Remove(old);
                }
                ByPrefab[d.Prefab] = d;
                (table ? Tables : nest ? Nests : tree ? Trees : Defs).Add(d);
                All.Add(d);
            }
            Log(Defs.Count + " perch model(s), " + Tables.Count + " raven table(s), " + Nests.Count + " nest(s)" + (FromFiles ? " (with the Workshop's files)" : ""));
        }

        private static int PieceLayer { get { int l = LayerMask.NameToLayer("piece"); return l < 0 ? 0 : l; } }

        /// <summary>
        /// With the Workshop folder in use, a second Register destroys every built perch and reads
        /// the files again. Without it, definitions load once and built perches are reused.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            // With the Workshop folder in use, everything built before is thrown away first:
            // a perch may no longer be there, and one that still is gets built again from what the files say now.
            if (FromFiles && _loaded)
            {
                foreach (Def d in All) if (d.Built != null) UnityEngine.Object.Destroy(d.Built);
                _loaded = false;
            }
            LoadDefs();
            // The spot prefab and the hammer list are left alone when there is no scene or no
            // definition.
            if (scene == null || All.Count == 0) return;
            if (_holder == null)
            {
                _holder = new GameObject("RavenWatch_Perches");
                // Prefabs live under an inactive, persistent holder, so the templates themselves
                // never run or show, and they survive scene loads.
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            foreach (Def d in All)
            {
                try
                {
                    if (d.Built == null) d.Built = Build(d, scene);
                    if (d.Built == null) continue;
                    int hash = d.Prefab.GetStableHashCode();
                    // Adding to m_prefabs alone isn't enough once the scene has initialised. The
                    // private name-hash table is written too, so GetPrefab and spawning by hash
                    // find the piece. The entry is overwritten, so a rebuilt perch replaces its
                    // old prefab.
                    if (!scene.m_prefabs.Contains(d.Built)) scene.m_prefabs.Add(d.Built);
                    var named = Traverse.Create(scene).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
                    if (named != null) named[hash] = d.Built;
                }
                catch (Exception e) { Log(d.Name + ": " + e); }
            }
            try { BuildSpot(scene); } catch (Exception e) { Log("spot: " + e); }
            // The hammer's build menu is assembled when ObjectDB initialises. Perches added later on
            // need their piece on the hammer too, so push the list in again any time a scene registers.
            Hammer();
        }

        // Where a raven is sent to sit on something that is no perch: a prefab of its own,
        // not persistent, with a single seat.
        private static void BuildSpot(ZNetScene scene)
        {
            if (_spot == null)
            {
                // The spot's Def has perDay 0. Every record of a raven sitting on a spot carries
                // that 0, which is how OnSpot, Tick and FromKind tell a spot from a perch. It
                // isn't in All, so Icons and Hammer skip it.
                Def d = new Def { Id = "spot", Name = Lang.T("Місце"), Prefab = "RavenWatch_Spot", PerDay = 0f };
                GameObject o = new GameObject(d.Prefab);
                o.transform.SetParent(_holder.transform, false);
                // Not persistent: a spot isn't saved with the world.
                ZNetView zn = o.AddComponent<ZNetView>(); zn.m_persistent = false;
                GameObject seat = new GameObject("seat_0"); seat.transform.SetParent(o.transform, false);
                ByPrefab[d.Prefab] = d;
                o.AddComponent<PerchView>();
                o.AddComponent<SpotFollow>();
                d.Built = o; _spot = o; _spotDef = d;
            }
            ByPrefab[_spotDef.Prefab] = _spotDef;
            if (!scene.m_prefabs.Contains(_spot)) scene.m_prefabs.Add(_spot);
            var named = Traverse.Create(scene).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            if (named != null) named["RavenWatch_Spot".GetStableHashCode()] = _spot;
        }

        /// <summary>Whether the raven sits on a spot rather than on a perch.</summary>
        internal static bool OnSpot(ItemDrop.ItemData item) { Spot s = Where(item); return s != null && s.PerDay <= 0f; }

        internal static Piece.Requirement[] Costs(ObjectDB db, string cost)
        {
            List<Piece.Requirement> req = new List<Piece.Requirement>();
            // Cost text such as "Wood:10, Stone:4". Entries split on spaces, commas or semicolons,
            // then on ':'. A missing amount is 1, and an unreadable, zero or negative one becomes
            // 1. Unknown items are logged and skipped.
            foreach (string entry in (cost ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = entry.Split(new[] { ':' });
                int amount = 1;
                if (p.Length > 1) int.TryParse(p[1], out amount);
                GameObject ig = db.GetItemPrefab(p[0]);
                ItemDrop id = ig != null ? ig.GetComponent<ItemDrop>() : null;
                if (id == null) { Log("cost: no item " + p[0]); continue; }
                req.Add(new Piece.Requirement { m_resItem = id, m_amount = Mathf.Max(1, amount), m_recover = true });
            }
            // Nothing usable at all falls back to 10 Wood, if the game has Wood.
            if (req.Count == 0 && db.GetItemPrefab("Wood") != null)
                req.Add(new Piece.Requirement { m_resItem = db.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10, m_recover = true });
            return req.ToArray();
        }

        internal static void Hammer()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            GameObject hg = db.GetItemPrefab("Hammer");
            ItemDrop hammer = hg != null ? hg.GetComponent<ItemDrop>() : null;
            PieceTable table = hammer != null ? hammer.m_itemData.m_shared.m_buildPieces : null;
            if (table != null)
                // Empty slots go, and so do our pieces that are gone or were built anew.
                table.m_pieces.RemoveAll(delegate (GameObject g)
                {
                    if (g == null) return true;
                    bool ours = g.name.StartsWith("RavenWatch_perch_", StringComparison.Ordinal) || g.name.StartsWith("RavenWatch_table_", StringComparison.Ordinal) || g.name.StartsWith("RavenWatch_nest_", StringComparison.Ordinal);
                    Def known = DefOf(g.name);
                    if (ours && known == null) return true;
                    return known != null && known.Built != g;
                });
            foreach (Def d in All) if (d.Built != null && !d.Tree)
            {
                Piece p = d.Built.GetComponent<Piece>();
                // A cost set earlier is kept, so Costs runs only for a piece built without one.
                if (p.m_resources == null || p.m_resources.Length == 0) p.m_resources = Costs(db, d.Cost);
                // Contains keeps repeated Register calls from adding the same piece twice.
                if (table != null && !table.m_pieces.Contains(d.Built)) table.m_pieces.Add(d.Built);
            }
        }

        // A perch's parts, each copied from a game piece's meshes and materials, put together under one model
        // so it weathers and burns as one piece. Parts not found in the game are skipped.
        private static GameObject Build(Def d, ZNetScene scene)
        {
            GameObject root = new GameObject(d.Prefab);
            root.transform.SetParent(_holder.transform, false);
            root.layer = PieceLayer;
            ZNetView zn = root.AddComponent<ZNetView>(); zn.m_persistent = true;
            Piece piece = root.AddComponent<Piece>();
            piece.m_name = Lang.W(d.Name);
            if (d.Nest) piece.m_description = Lang.WordF("rw_piece_" + d.Id + "_desc", delegate ()
            {
                return Lang.F("{0}\nПосади в гніздо воронів і чекай: коли над ним засяє золото, Одін змилувався — зазирни в чашу внизу. Раз на день він дає доручення, а за виконані — руни.{1}",
                    string.IsNullOrEmpty(d.Note) ? Lang.T("Гніздо для воронів.") : Lang.T(d.Note).TrimEnd('.') + ".",
                    Lang.T("\nСтавиться лише просто неба, не під дахом."));
            });
            else if (d.Table) piece.m_description = Lang.WordF("rw_piece_" + d.Id + "_desc", delegate ()
            {
                return Lang.F("{0}\nБіля нього майструють, як за верстаком.",
                    (string.IsNullOrEmpty(d.Note) ? Lang.T("Стіл, за яким роблять речі для воронів.") : Lang.T(d.Note).TrimEnd('.') + ".") + (d.Wall ? Lang.T("\nСтавиться лише на стіну.") : ""));
            });
            else piece.m_description = Lang.WordF("rw_piece_" + d.Id + "_desc", delegate ()
            {
                return Lang.F("{0}\nНа ній ворон відпочиває й набирається сили: до {1} на день, під дахом і в затишку швидше.{2}\nВзаємодія — посадити Хугіна, із Shift — Муніна.",
                    string.IsNullOrEmpty(d.Note) ? Lang.T("Жердина для ворона.") : Lang.T(d.Note).TrimEnd('.') + ".",
                    Mathf.RoundToInt(d.PerDay), d.Wall ? Lang.T("\nСтавиться лише на стіну.") : "");
            });
            piece.m_icon = IconPhotos.Get(d.Id) ?? AbilityIcons.For("hugin", false);
            piece.m_category = d.Table ? Piece.PieceCategory.Crafting : Piece.PieceCategory.Furniture;
            // Bit 30 is set as the piece's usage tag.
            piece.m_usage = (Piece.UsageTagFlags)(1 << 30);
            piece.m_notOnFloor = d.Wall;                    // wall pieces stay off the floor
            // An unknown or wrong station falls back to the workbench. If even that is missing, no
            // station is set.
            GameObject stationPrefab = scene.GetPrefab(d.Station) ?? scene.GetPrefab("piece_workbench");
            if (stationPrefab != null && stationPrefab.GetComponent<CraftingStation>() == null)
            { Log(d.Name + ": " + d.Station + " is no crafting station, the workbench instead"); stationPrefab = scene.GetPrefab("piece_workbench"); }
            if (stationPrefab != null) piece.m_craftingStation = stationPrefab.GetComponent<CraftingStation>();

            // The model holder is named “new”, like the game's own pieces.
            GameObject model = new GameObject("new");
            model.transform.SetParent(root.transform, false);
            model.layer = PieceLayer;
            int parts = 0; int seats = 0;

            // Hand-placed collider boxes stand in for the parts' own colliders.
            bool hasBoxes = d.Model.Parts.Exists(delegate (WsPart x) { return WsFiles.IsBox(x.Src); });

            foreach (WsPart p in d.Model.Parts)
            {
                if (p.Src == "@light") { MakeLight(model.transform, p); continue; }
                if (WsFiles.IsBox(p.Src))
                {
                    // A collider box: shape and position only, no renderer.
                    GameObject box = new GameObject(p.Src.Substring(1));
                    box.layer = PieceLayer;
                    box.transform.SetParent(model.transform, false);
                    box.transform.localPosition = p.Pos;
                    box.transform.localRotation = Quaternion.Euler(p.Rot);
                    BoxCollider bc = box.AddComponent<BoxCollider>();
                    bc.size = new Vector3(Mathf.Max(0.02f, Mathf.Abs(p.Scale.x)), Mathf.Max(0.02f, Mathf.Abs(p.Scale.y)), Mathf.Max(0.02f, Mathf.Abs(p.Scale.z)));
                    continue;
                }
                if (p.Src == "@seat")
                {
                    // A table has no raven seats.
                    if (d.Table) continue;
                    // Seats are numbered in file order and sit on the root, not the model. Wear
                    // states swap the model but keep the seat positions.
                    GameObject seat = new GameObject("seat_" + (seats++));
                    seat.transform.SetParent(root.transform, false);
                    seat.transform.localPosition = p.Pos;
                    seat.transform.localRotation = Quaternion.Euler(p.Rot);
                    continue;
                }
                // Parts get box colliders of their own only when the model has no collider boxes.
                if (Part(model.transform, p, !hasBoxes)) parts++;
            }
            // A piece with no real part at all isn't built, and the Def stays without Built, so
            // Register and Hammer skip it.
            if (parts == 0)
            { Log(d.Name + ": none of its parts are in the game"); UnityEngine.Object.Destroy(root); return null; }

            // A raven tree: no wear, can't be removed, kept at a distance.
            if (d.Tree)
            {
                // A tree gets no WearNTear, can't be removed, and stays loaded at distance.
                piece.m_canBeRemoved = false;
                zn.m_distant = true;
                root.AddComponent<PerchView>();
                root.AddComponent<TreeView>();
                Log(d.Name + " built as " + d.Prefab + ": " + parts + " parts (a raven tree)");
                return root;
            }

            WearNTear wear = root.AddComponent<WearNTear>();
            // Wear has a single look: new, worn and broken all show the same model.
            wear.m_new = wear.m_worn = wear.m_broken = model;
            wear.m_health = 400f;
            wear.m_materialType = WearNTear.MaterialType.Wood;
            // Sounds and effects come from the chair, else the pole. If neither exists, the piece
            // has none.
            GameObject source = scene.GetPrefab("piece_chair") ?? scene.GetPrefab("woodiron_pole");
            Piece otherPiece = source != null ? source.GetComponent<Piece>() : null;
            WearNTear otherWear = source != null ? source.GetComponent<WearNTear>() : null;
            if (otherPiece != null) piece.m_placeEffect = otherPiece.m_placeEffect;
            if (otherWear != null) { wear.m_destroyedEffect = otherWear.m_destroyedEffect; wear.m_hitEffect = otherWear.m_hitEffect; wear.m_switchEffect = otherWear.m_switchEffect; }

            if (d.Table) Station(d, root);
            else if (d.Nest) { root.AddComponent<PerchView>(); root.AddComponent<NestView>(); }
            else root.AddComponent<PerchView>();

            Log(d.Name + " built as " + d.Prefab + ": " + parts + " parts, " + seats + " seat(s), cost " + d.Cost);
            return root;
        }

        /// <summary>A raven table: a crafting station that needs no roof and no fire,
        /// with the workbench's crafting effects and animation.</summary>
        private static void Station(Def d, GameObject root)
        {
            CraftingStation cs = root.AddComponent<CraftingStation>();
            cs.m_name = Lang.W(d.Name);
            cs.m_icon = root.GetComponent<Piece>().m_icon;
            cs.m_craftRequireRoof = false;
            cs.m_roofCheckPoint = root.transform;
            cs.m_craftRequireFire = false;
            cs.m_showBasicRecipies = false;
            cs.m_canRepair = false;
            cs.m_discoverRange = 4f;
            cs.m_rangeBuild = 10f;
            cs.m_useDistance = 2.5f;
            GameObject bench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            CraftingStation benchCs = bench != null ? bench.GetComponent<CraftingStation>() : null;
            if (benchCs != null)
            {
                cs.m_craftItemEffects = benchCs.m_craftItemEffects;
                cs.m_craftItemDoneEffects = benchCs.m_craftItemDoneEffects;
                cs.m_craftItemDoneFailEffects = benchCs.m_craftItemDoneFailEffects;
                cs.m_useAnimation = benchCs.m_useAnimation;
            }
        }

        /// <summary>The crafting station of the first built raven table, or null.</summary>
        internal static CraftingStation TableStation
        {
            get
            {
                foreach (Def d in Tables)
                    if (d.Built != null) return d.Built.GetComponent<CraftingStation>();
                return null;
            }
        }

        // Lights go on the model under the root, same as the parts, so a light is just another part.
        internal static void MakeLight(Transform parent, WsPart p)
        {
            GameObject o = new GameObject("light");
            o.transform.SetParent(parent, false);
            o.transform.localPosition = p.Pos;
            Light l = o.AddComponent<Light>();
            l.type = LightType.Point;
            // Default colour is a warm orange. Scale x is the range (0.5–30 m) and y the intensity
            // (0.05–8). A z above 0.01 adds flicker of that strength, up to 1.
            l.color = p.Tinted ? p.Tint : new Color(1f, 0.72f, 0.38f);
            l.range = Mathf.Clamp(Mathf.Abs(p.Scale.x), 0.5f, 30f);
            l.intensity = Mathf.Clamp(Mathf.Abs(p.Scale.y), 0.05f, 8f);
            l.shadows = LightShadows.None;
            LightLod lod = o.AddComponent<LightLod>();
            lod.m_lightDistance = 40f;
            lod.m_shadowLod = false;
            if (Mathf.Abs(p.Scale.z) > 0.01f)
            {
                LightFlicker f = o.AddComponent<LightFlicker>();
                f.m_flickerIntensity = Mathf.Clamp(Mathf.Abs(p.Scale.z), 0f, 1f);
                f.m_flickerSpeed = 10f;
                f.m_movement = 0.02f;
            }
        }

        /// <summary>A game part’s every mesh onto a holder of our own: the mesh and material it was made with,
        /// tinted/glowing if the model says so, and a plain box collider over the part’s own bounds if asked for.</summary>
        internal static bool Part(Transform parent, WsPart p, bool boxes = true)
        {
            GameObject src = WsCatalog.Template(p.Src);
            if (src == null) { Log("no game piece " + p.Src); return false; }

            GameObject holder = new GameObject(p.Src);
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = p.Pos;
            holder.transform.localRotation = Quaternion.Euler(p.Rot);
            holder.transform.localScale = p.Scale;
            holder.layer = PieceLayer;

            Material mat = WsCatalog.MaterialOf(p.Mat);
            MeshRenderer[] renderers = src.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer r in renderers)
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                GameObject m = new GameObject(r.name);
                m.layer = PieceLayer;
                m.transform.SetParent(holder.transform, false);
                m.transform.localPosition = r.transform.localPosition;
                m.transform.localRotation = r.transform.localRotation;
                m.transform.localScale = r.transform.localScale;
                MeshFilter omf = m.AddComponent<MeshFilter>(); omf.sharedMesh = mf.sharedMesh;
                MeshRenderer or = m.AddComponent<MeshRenderer>();
                Material[] mats = (Material[])r.sharedMaterials.Clone();
                // A material named by the part replaces every slot. Otherwise each slot keeps the
                // game's own, tinted or glowing if asked.
                for (int i = 0; i < mats.Length; i++) mats[i] = Bake(mat != null ? mat : mats[i], p);
                or.sharedMaterials = mats;
                if (boxes)
                {
                    BoxCollider bc = m.AddComponent<BoxCollider>();
                    Bounds b = mf.sharedMesh.bounds;
                    bc.center = b.center;
                    bc.size = new Vector3(Mathf.Max(0.02f, b.size.x), Mathf.Max(0.02f, b.size.y), Mathf.Max(0.02f, b.size.z));
                }
            }
            // Effects for parts that ask for them or only make sense with them.
            if (p.Fx || WsCatalog.FxOnly(p.Src)) WsCatalog.AddFx(holder.transform, p.Src, p);
            return true;
        }

        private static Material Bake(Material from, WsPart p)
        {
            // Untinted, unlit materials are shared as they are. Copies are cached by source and
            // look, so equal parts share one copy.
            if (from == null || (!p.Tinted && !p.Glow)) return from;
            string key = from.GetInstanceID() + "|" + p.LookKey();
            Material m;
            if (Baked.TryGetValue(key, out m) && m != null) return m;
            m = new Material(from); m.name = from.name + " (perch)";
            // The tint goes on the albedo colour, the glow on the emission.
            if (p.Tinted && m.HasProperty("_Color")) m.SetColor("_Color", p.Tint);
            if (p.Glow)
            {
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                foreach (string prop in new[] { "_EmissionColor", "_EmissiveColor" })
                    if (m.HasProperty(prop)) m.SetColor(prop, p.GlowColor * p.GlowPower);
                // A white emission map is set where the slot exists but is empty, so the glow
                // colour shows instead of being masked to black.
                if (m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") == null) m.SetTexture("_EmissionMap", Texture2D.whiteTexture);
            }
            Baked[key] = m;
            return m;
        }

        /// <summary>
        /// Give each built perch its icon once: a stored photo if there is one, else a photo taken of its model.
        /// A raven table's crafting station gets the same icon.
        /// </summary>
        internal static void Icons()
        {
            foreach (Def d in All)
            {
                if (d.IconDone || d.Built == null) continue;
                // Marked done before trying, so a failing icon is not tried again every call.
                // IconAgain resets the mark.
                d.IconDone = true;
                try
                {
                    Sprite baked = IconPhotos.Get(d.Id);
                    if (baked == null) baked = Photo(d.Built.transform.Find("new")); // the model only
                    if (baked != null)
                    {
                        d.Built.GetComponent<Piece>().m_icon = baked;
                        CraftingStation cs = d.Built.GetComponent<CraftingStation>();
                        if (cs != null) { cs.m_icon = baked; SameIcon(d.Prefab, baked); }
                    }
                }
                catch (Exception e) { Log("icon " + d.Name + ": " + e.Message); }
            }
        }

        /// <summary>A built table is a CraftingStation piece; the menu takes the station's icon, so give it the same one.</summary>
        private static void SameIcon(string prefab, Sprite s)
        {
            // Tables already placed keep the icon they were built with. Every instance is updated
            // too.
            foreach (CraftingStation cs in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            {
                if (cs != null && Utils.GetPrefabName(cs.gameObject.name) == prefab)
                {
                    cs.m_icon = s;
                    Piece p = cs.GetComponent<Piece>();
                    if (p != null) p.m_icon = s;
                }
            }
        }

        /// <summary>Take a perch's icon again, e.g. after its model changed.</summary>
        internal static void IconAgain(string id)
        {
            bool any = false;
            foreach (Def d in All)
                if (d.Id == id) { d.IconDone = false; any = true; }
            if (any) Icons();
        }

        /// <summary>An icon photographed from a perch's model.</summary>
        internal static Sprite Photo(Transform look)
        {
            return IconPhotos.Auto(look);
        }

        /// <summary>
        /// A raven sitting on a perch: a copy of the shoulder raven's model, posed to sit.
        /// </summary>
        internal static GameObject Sitter(Transform parent, bool munin, float size, int layer, float[] pose, float[] stand)
        {
            Raven tpl = Shoulder.Template(munin);
            if (tpl == null || tpl.m_visual == null) return null;
            GameObject m = UnityEngine.Object.Instantiate(tpl.m_visual, parent, false);
            m.SetActive(true);
            AppearMute.Quiet(m);
            Shared.RemoveExclamation(tpl, m);
            return Seat(m, parent, munin, size, layer, pose, stand);
        }

        /// <summary>Turn an already built shoulder model into a perch sitter in place: no shoulder components,
        /// no colliders, no animator, the template's pose and the seat's scale.</summary>
        internal static GameObject Seat(GameObject r, Transform parent, bool munin, float size, int layer, float[] pose, float[] stand)
        {
            Raven tpl = Shoulder.Template(munin);
            if (r == null || tpl == null || tpl.m_visual == null) return null;
            foreach (ShoulderPin pin in r.GetComponents<ShoulderPin>()) UnityEngine.Object.DestroyImmediate(pin); // made for a shoulder, not a perch
            foreach (ShoulderLife life in r.GetComponents<ShoulderLife>()) UnityEngine.Object.DestroyImmediate(life);
            ToTemplate(r, tpl.m_visual);
            r.name = munin ? "Munin" : "Hugin";
            r.transform.SetParent(parent, false);
            r.transform.localPosition = Vector3.zero;
            r.transform.localRotation = Quaternion.Euler(Shoulder.Rotation);
            Vector3 s = tpl.m_visual.transform.lossyScale * size, p = parent.lossyScale;
            // The scale is divided by the seat's world scale, so the bird keeps the shoulder
            // raven's world size × size whatever the perch is scaled to. Each divisor is at least
            // 0.0001 against a zero scale.
            r.transform.localScale = new Vector3(s.x / Mathf.Max(0.0001f, Mathf.Abs(p.x)), s.y / Mathf.Max(0.0001f, Mathf.Abs(p.y)), s.z / Mathf.Max(0.0001f, Mathf.Abs(p.z)));
            foreach (Collider c in r.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            // Animator off: the pose copied from the template and PerchPose hold the bird still.
            foreach (Animator a in r.GetComponentsInChildren<Animator>(true)) a.enabled = false;
            if (layer >= 0) foreach (Transform t in r.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            Reveal(r, false);
            // The raven's own smoke particles stay hidden on a perch.
            foreach (ParticleSystemRenderer pr in r.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (AppearMute.OwnSmoke(pr.GetComponent<ParticleSystem>())) pr.enabled = false;
            PerchPose pose2 = r.AddComponent<PerchPose>(); pose2.Init(pose); pose2.Stand = stand;
            return r;
        }

        /// <summary>Copy the template's pose onto the copy, bone by bone.</summary>
        internal static void ToTemplate(GameObject r, GameObject tpl)
        {
            if (r == null || tpl == null) return;
            CopyPose(tpl.transform, r.transform);
        }

        private static void CopyPose(Transform from, Transform to)
        {
            for (int i = 0; i < from.childCount; i++)
            {
                Transform sThis = from.GetChild(i);
                Transform dThis = to.Find(sThis.name);
                if (dThis == null) continue;
                dThis.localPosition = sThis.localPosition;
                dThis.localRotation = sThis.localRotation;
                dThis.localScale = sThis.localScale;
                CopyPose(sThis, dThis);
            }
        }

        /// <summary>Make a copied raven visible: bones scaled to nothing get their scale back, renderers and their
        /// parents are switched on. Particle renderers and the exclamation mark's parts stay as they are.</summary>
        internal static void Reveal(GameObject r, bool offscreen)
        {
            foreach (Transform t in r.GetComponentsInChildren<Transform>(true))
            {
                if (t == r.transform) continue;
                // Bones scaled to near zero (under 0.001 in length) are restored to 1. Renderers
                // are enabled and their inactive parents switched on, up to the root but not
                // including it.
                if (t.localScale.sqrMagnitude < 1e-6f) t.localScale = Vector3.one;
            }
            foreach (Renderer rend in r.GetComponentsInChildren<Renderer>(true))
            {
                if (rend is ParticleSystemRenderer) continue;
                if (Doomed(rend.transform, r.transform)) continue;
                rend.enabled = true;
                for (Transform p = rend.transform; p != null && p != r.transform; p = p.parent)
                    if (!p.gameObject.activeSelf) p.gameObject.SetActive(true);
                SkinnedMeshRenderer sk = rend as SkinnedMeshRenderer;
                if (sk != null && offscreen) sk.updateWhenOffscreen = true;
            }
        }

        /// <summary>True for a part of the exclamation mark.</summary>
        private static bool Doomed(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent)
            {
                string n = t.name;
                if (n.IndexOf("exclam", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("exclem", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // --- the perch a raven is on, recorded on the raven's own item ---------------------------

        internal static bool On(ItemDrop.ItemData item) { return item != null && item.m_customData != null && item.m_customData.ContainsKey(PerchKey); }

        private static string World { get { return ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : ""; } }

        /// <summary>
        /// The perch record written in Confirm: "uid:id|seat|x|y|z|token|world|perDay" with an
        /// optional "|n" for a nest. Fewer than six fields, or an unreadable id or seat, gives
        /// null. The coordinates default to 0 when unreadable.
        /// </summary>
        private static Spot Where(ItemDrop.ItemData item)
        {
            string s;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(PerchKey, out s)) return null;
            string[] p = s.Split(new[] { '|' });
            if (p.Length < 6) return null;
            string[] id = p[0].Split(new[] { ':' });
            long uid; uint oid; int seat;
            if (id.Length < 2 || !long.TryParse(id[0], out uid) || !uint.TryParse(id[1], out oid) || !int.TryParse(p[1], out seat)) return null;
            float x, y, z;
            float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x);
            float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
            float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
            Spot n = new Spot { Zdo = new ZDOID(uid, oid), Seat = seat, Pos = new Vector3(x, y, z), Token = p[5],
                World = p.Length > 6 ? p[6] : "" };
            if (p.Length > 7) float.TryParse(p[7], NumberStyles.Float, CultureInfo.InvariantCulture, out n.PerDay);
            // Without a perDay field, or with a negative one, the settings' current DailyCap is
            // used. A value of 0 is kept: that marks a spot, not a perch (see OnSpot and
            // FromKind).
            if (p.Length <= 7 || n.PerDay < 0) n.PerDay = DailyCap;     // older records: the settings' cap
            return n;
        }

        internal static string Text(bool munin) { return Lang.F("{0} сидить на жердині", Plugin.RavenName(munin)); }

        internal static string Text(bool munin, ItemDrop.ItemData item)
        {
            if (OnSpot(item) && WorldVisit.Active(munin)) return Lang.F("{0} полетів роздивитися щось поруч", Plugin.RavenName(munin));
            if (OnSpot(item)) return Grammar.Fix(Lang.F("{0} сидить там, куди ти його посла{{в|ла}}", Plugin.RavenName(munin)), Player.m_localPlayer);
            return InNest(item) ? Lang.F("{0} сидить у гнізді", Plugin.RavenName(munin)) : Text(munin);
        }

        internal static string CallHint(ItemDrop.ItemData item)
        {
            if (OnSpot(item)) return Lang.T("Поклич його назад: J → «Повернути».");
            return InNest(item) ? Lang.T("Поклич його звідти (E на гнізді).") : Lang.T("Поклич його звідти (E біля жердини).");
        }

        internal static bool InNest(ItemDrop.ItemData item)
        {
            string s;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(PerchKey, out s)) return false;
            string[] p = s.Split(new[] { '|' });
            // A ninth field is present only for nests; "n" there answers directly. Older records
            // without it fall back to looking the prefab up, which needs the perch's ZDO to be
            // known here.
            if (p.Length > 8) return p[8] == "n";
            return FromKind(Where(item)) == FromNest;
        }

        internal static string OnWord(ItemDrop.ItemData item)
        {
            return InNest(item) ? Lang.T("у гнізді") : Lang.T("на жердині");
        }

        // The player's ravens: in the inventory and on the shelf.
        private static List<ItemDrop.ItemData> Mine(Player p)
        {
            _mine.Clear();
            if (p == null) return _mine;
            bool m;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (RavenItem.IsRaven(it, out m)) _mine.Add(it);
            foreach (ItemDrop.ItemData it in RavenSeat.Shelved(p))
                if (!_mine.Contains(it)) _mine.Add(it);
            return _mine;
        }

        internal static ItemDrop.ItemData MineOn(Player p, PerchView v, bool munin)
        {
            if (p == null || v == null || !v.Valid) return null;
            ZDOID id = v.Id;
            foreach (ItemDrop.ItemData it in Mine(p))
            {
                bool m;
                if (!RavenItem.IsRaven(it, out m) || m != munin) continue;
                Spot s = Where(it);
                if (s != null && s.Zdo == id) return it;
            }
            return null;
        }

        /// <summary>Whether a seat token is this player's: asked for and pending, or recorded on one of the ravens.</summary>
        internal static bool HasToken(Player p, string token)
        {
            foreach (Pending pd in _pending) if (pd.Token == token) return true;
            foreach (ItemDrop.ItemData it in Mine(p))
            {
                Spot s = Where(it);
                if (s != null && s.Token == token) return true;
            }
            return false;
        }

        private static float DayGained(ItemDrop.ItemData item, int day)
        {
            string raw;
            if (!item.m_customData.TryGetValue(DayKey, out raw)) return 0f;
            string[] p = raw.Split(new[] { '|' });
            int d; float got;
            if (p.Length < 2 || !int.TryParse(p[0], out d) || d != day || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out got)) return 0f;
            return got;
        }

        private static float ReadF(ItemDrop.ItemData item, string key)
        {
            string raw; float v;
            if (!item.m_customData.TryGetValue(key, out raw) || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0f;
            return v;
        }

        private static int Today { get { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; } }

        /// <summary>Pay a sitting raven the power gathered since the last time, within the day's cap and its strength.</summary>
        private static void Charge(ItemDrop.ItemData item)
        {
            // Pays power for the time since AtKey, then moves AtKey to now. A missing, unreadable
            // or future stamp counts as now and pays nothing. The stamp moves even when nothing is
            // paid below, so time in another world or while asleep is never paid later.
            double now = WorldTime.Now;
            double at; string raw;
            if (!item.m_customData.TryGetValue(AtKey, out raw) || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out at) || at > now) at = now;
            item.m_customData[AtKey] = now.ToString("R", CultureInfo.InvariantCulture);
            Spot s = Where(item);
            // A record from another world pays nothing here. If either world id is empty the check
            // is skipped.
            if (s != null && s.World.Length > 0 && World.Length > 0 && s.World != World) return;    // left in another world
            if (!Trust.Active(item)) return;
            // Elapsed time is capped at one day (86400 s), so a stale stamp pays at most a day's
            // worth before the daily cap applies.
            float minutes = (float)Math.Min(now - at, 86400d) / 60f;
            int day = Today;
            float today = DayGained(item, day);
            float cap = s != null ? s.PerDay : DailyCap;
            float mul = item.m_customData.ContainsKey(MulKey) ? ReadF(item, MulKey) : 1f;
            int zone = Satiety.Zone(item);
            // Feeding zone 0 or 1 pays nothing, zone 3 pays at Satiety.FedGainMul, and any other
            // zone pays at the plain rate.
            float fed = zone <= 1 ? 0f : zone == 3 ? Satiety.FedGainMul : 1f;
            // Rate per minute = cap / (game day in minutes) × comfort multiplier × feeding. For
            // example, cap 30 and a 1800 s game day give 30 minutes, so 1 power a minute. With
            // ×1.4 comfort that is 1.4, and 5 minutes pays 7. The Max(1, …) keeps a very short or
            // zero day from dividing by zero.
            float perMinute = cap / Mathf.Max(1f, Power.GameDaySeconds() / 60f) * mul * fed;
            // What the day has already paid limits the gain. At cap 30 with 25 paid today, at most
            // 5 more. DayGained returns 0 once the day number changes, so a new day starts the
            // count again.
            float gain = Mathf.Min(minutes * perMinute, cap - today);
            float power = Power.Get(item);
            // The raven's strength also limits the gain: power never goes past Trust.Strength. A
            // raven already at or above it gets nothing, and the early return below leaves the day
            // and total records untouched.
            gain = Mathf.Min(gain, Trust.Strength(item) - power);
            if (gain <= 0f) return;
            Power.SetValue(item, power + gain);
            // DayKey is stored as "day|gained", e.g. "12|17.5". DayGained reads it back only when
            // the day matches.
            item.m_customData[DayKey] = day + "|" + (today + gain).ToString("0.###", CultureInfo.InvariantCulture);
            // GotKey adds up the whole sitting. Confirm clears it when he sits down, and Leave
            // reads it for the closing message.
            item.m_customData[GotKey] = (ReadF(item, GotKey) + gain).ToString("0.###", CultureInfo.InvariantCulture);
        }

        internal static void Measure(Vector3 pos, out bool roof, out int comfort)
        {
            float cover; bool under;
            Cover.GetCoverForPoint(pos, out cover, out under, 0.5f);
            roof = under && cover >= 0.8f;
            comfort = RawComfort.At(roof, pos);
        }

        internal static float Mul(bool roof, int comfort)
        {
            // Open sky with comfort below ColdComfort (3) always gives ColdMul (0.2), whatever the
            // comfort. Otherwise each comfort point above 1 adds ComfortStep. Roof with comfort 5
            // gives 1 + 0.1×4 = 1.4. Comfort 25 would give 3.4, capped at MaxMul (3). Open sky
            // with comfort 3 or more uses the same steps, with no roof bonus.
            if (!roof && comfort < ColdComfort) return ColdMul;
            return Mathf.Min(MaxMul, 1f + ComfortStep * Mathf.Max(0, comfort - 1));
        }

        /// <summary>
        /// The env record is "roof|comfort", e.g. "1|5". Empty or unreadable input returns false
        /// with roof off and comfort 1. On false the caller keeps the multiplier already on the
        /// item.
        /// </summary>
        internal static bool ParseEnv(string raw, out bool roof, out int comfort)
        {
            roof = false; comfort = 1;
            if (string.IsNullOrEmpty(raw)) return false;
            string[] p = raw.Split(new[] { '|' });
            if (p.Length < 2 || !int.TryParse(p[1], out comfort)) return false;
            roof = p[0] == "1";
            return true;
        }

        internal static string EnvText(bool roof, int comfort)
        {
            float mul = Mul(roof, comfort);
            // Below ×1 only the cold case can occur; it is shown as a loss. With 0.2 that is −80%.
            if (mul < 1f) return Lang.F("відкрите небо, затишок {0} · сила −{1}%", comfort, Mathf.RoundToInt((1f - mul) * 100f));
            return Lang.F("затишок {0}{1} · сила ×{2}", comfort, roof ? "" : Lang.T(", без даху"), Lang.Num(mul, "0.#"));
        }

        internal static string DayText(ItemDrop.ItemData item)
        {
            Spot s = Where(item);
            return Lang.F("{0}/{1} сили сьогодні", Mathf.FloorToInt(DayGained(item, Today)), Mathf.RoundToInt(s != null ? s.PerDay : DailyCap));
        }

        private static int FreeSeatOf(PerchView v)
        {
            int s = v.FreeSeat();
            if (s >= 0 && !Reserved(v, s)) return s;
            for (int i = 0; i < v.Count; i++) if (v.At(i) == null && !Reserved(v, i)) return i;
            return -1;
        }

        // --- sitting down ----------------------------------------------------------------------

        // Seats asked for but not answered yet, on this game only: they hold the seat until the answer
        // lands or they run out. Not saved, not sent.
        private static readonly List<Pending> _pending = new List<Pending>(2);

        private sealed class Pending
        {
            internal PerchView View;
            internal ZDOID Zdo;
            internal int Seat;
            internal string Token;
            internal ItemDrop.ItemData Item;
            internal bool Munin;
            internal float Until;
        }

        private static void DropPending()
        {
            foreach (Pending p in _pending) FreeRemote(p.Zdo, p.Seat, p.Token);
            _pending.Clear();
        }

        private static bool Waiting(bool munin)
        {
            foreach (Pending p in _pending) if (p.Munin == munin) return true;
            return false;
        }

        private static bool Reserved(PerchView v, int seat)
        {
            foreach (Pending p in _pending) if (p.View == v && p.Seat == seat) return true;
            return false;
        }

        /// <summary>The first thing in the way of asking a raven to a perch, in our words — or null when there is nothing.</summary>
        internal static string WhyNot(Player p, bool munin, out ItemDrop.ItemData item)
        {
            item = RavenSeat.On(p, munin);
            string name = Plugin.RavenName(munin);
            if (item == null) return Lang.F("{0} нема на плечі.", Plugin.RavenNameGen(munin));
            if (Trust.Stranger(item, p)) return Lang.F("{0} не твій — він не сяде, куди ти скажеш.", name);
            if (On(item)) return Text(munin, item) + ".";
            if (Trust.Away(item)) return Lang.F("{0} {1}.", name, Trust.AwayWord(munin, item));
            if (!Trust.Active(item)) return Lang.F("{0} ще спить.", name);
            if (!Moving && !Shoulder.Arrived(p, munin)) return Lang.F("{0} ще летить до тебе.", name);
            string sulk = Quirks.Sulk(p, munin);
            if (sulk != null) return sulk + ".";
            if (!Moving && !Shoulder.Free(p, munin)) return Lang.F("{0} зараз зайнятий у польоті.", name);
            if (Waiting(munin)) return Lang.F("Зачекай: {0} уже летить до жердини.", name);
            return null;
        }

        internal static void Sit(Player p, PerchView v, bool munin)
        {
            Sit(p, v, munin, -1);
        }

        /// <summary>The raven stays on the shoulder until the perch's owner confirms the exact seat;
        /// PerchView and the item then flip together, so no raven can vanish during a late refusal.</summary>
        internal static void Sit(Player p, PerchView v, bool munin, int seat)
        {
            ItemDrop.ItemData item;
            string why = WhyNot(p, munin, out item);
            if (why != null) { RavenMsg.Center(p, why, 1); return; }
            if (seat < 0) seat = FreeSeatOf(v);
            if (seat < 0) { RavenMsg.Center(p, Lang.T("На жердині нема вільного місця."), 1); return; }
            // A random hex token at least 0x100000 (six hex digits). It ties this request to the
            // seat, so a late answer or another player's claim can be told apart.
            string token = UnityEngine.Random.Range(1 << 20, int.MaxValue).ToString("x");
            Transform spot = v.SeatT(seat);
            Vector3 d = spot.position - p.transform.position;
            Vector3 f = spot.forward; d.y = 0f; f.y = 0f;
            bool flip = Vector3.Dot(d, f) < 0f;
            // The raven faces away from the player unless a wall is right in front of it;
            // a spot that follows something keeps its own angle.
            if (v.IsSpot && SitOn.Follows(v)) flip = false;
            else if (WallAhead(v, seat, flip) && !WallAhead(v, seat, !flip)) flip = !flip;
            ZDO base_ = NetFlag.Zdo(p, false);
            string outfit = base_ != null ? base_.GetString(munin ? "RavenWatch_OutfitM" : "RavenWatch_OutfitH", "") : "";
            // The seat record sent to the perch: player id, raven (1 = Munin), shown level, token,
            // name, account id, facing flip, grammatical gender, voice. Then the outfit and the
            // wear, each on a line of its own. A '|' in the player's name becomes '/', so the
            // fields after it keep their positions for Parse.
            string code = p.GetPlayerID() + "|" + (munin ? 1 : 0) + "|" + Trust.ShownLevel(munin, item) + "|" + token + "|" + p.GetPlayerName().Replace("|", "/") + "|" + p.GetZDOID().UserID + "|" + (flip ? 1 : 0) + "|" + (Grammar.Female(p) ? 1 : 0) + "|" + Voice.Code(item)
                + "\n" + outfit + "\n" + RavenWear.Code(item);
            v.Send(seat, code);
            // The raven stays on the shoulder. The request holds the seat locally for 4 s, or
            // until Confirm sees the perch's answer.
            _pending.Add(new Pending { View = v, Zdo = v.Id, Seat = seat, Token = token, Item = item, Munin = munin, Until = Time.time + 4f });
        }

        /// <summary>
        /// Walks backwards because entries are removed while looping. Confirm returning true means
        /// the request is finished, whether he sat or not.
        /// </summary>
        private static void Confirm(Player p)
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                Pending pd = _pending[i];
                if (Confirm(p, pd)) _pending.Remove(pd);
            }
        }

        /// <summary>
        /// True ends the request. The cases, in order. No matching answer and the perch gone or the
        /// 4 s over: the seat is freed and the player told. A different occupant: the seat was
        /// taken. No occupant yet: keep waiting (false). Ours, but the raven is no longer this item
        /// on the shoulder or he is away: the claim is withdrawn with "-token". Otherwise the item
        /// is marked as sitting.
        /// </summary>
        private static bool Confirm(Player p, Pending pd)
        {
            Occupant o = pd.View != null && pd.View.Valid ? pd.View.At(pd.Seat) : null;
            if (o == null || o.Token != pd.Token)
            {
                if (pd.View == null || !pd.View.Valid || Time.time > pd.Until)
                {
                    FreeRemote(pd.Zdo, pd.Seat, pd.Token);
                    RavenMsg.Center(p, Lang.F("Жердина не відповіла — {0} лишився на плечі.\nСпробуй ще раз.", Plugin.RavenName(pd.Munin)), 1);
                    return true;
                }
            }
            Occupant cur = pd.View.At(pd.Seat);
            if (cur != null && cur.Token != pd.Token)
            {
                RavenMsg.Center(p, Lang.F("Це місце на жердині щойно зайняли.\n{0} лишився на плечі.", Plugin.RavenName(pd.Munin)), 1);
                return true;
            }
            if (cur == null) return false;
            // The item may have left the shoulder during the wait. Sending "-"+token releases only
            // our own claim, never a newer one.
            if (RavenSeat.On(p, pd.Munin) != pd.Item || Trust.Away(pd.Item))
            { pd.View.Send(pd.Seat, "-" + pd.Token); return true; }
            Vector3 seatPos = pd.View.SeatT(pd.Seat).position;
            ZDOID zdoid = pd.View.Id;
            // The field order here must match Where, InNest and the index reads above. Position is
            // rounded to 0.01 m. It is used only for distance checks and the fly-in direction, not
            // for finding the seat again; the ZDOID and token do that.
            pd.Item.m_customData[PerchKey] = zdoid.UserID + ":" + zdoid.ID + "|" + pd.Seat + "|" + seatPos.x.ToString("0.##", CultureInfo.InvariantCulture) + "|" + seatPos.y.ToString("0.##", CultureInfo.InvariantCulture) + "|" + seatPos.z.ToString("0.##", CultureInfo.InvariantCulture) + "|" + pd.Token + "|" + World
                + "|" + pd.View.PerDay.ToString("0.##", CultureInfo.InvariantCulture) + (pd.View.GetComponent<NestView>() != null ? "|n" : "");
            // The perch's comfort multiplier is saved on the item, so Charge can pay at it even
            // when the perch isn't loaded. Tick refreshes it from the perch's env record.
            pd.Item.m_customData[MulKey] = pd.View.Mul().ToString("0.###", CultureInfo.InvariantCulture);
            // The charge clock starts now, and GotKey is cleared so the closing message counts
            // only this sitting.
            pd.Item.m_customData[AtKey] = WorldTime.Now.ToString("R", CultureInfo.InvariantCulture);
            pd.Item.m_customData.Remove(GotKey);
            RavenItem.ForgetWorn();
            RavenSkills.SyncSoon();
            string seat_ = pd.View.IsSpot ? SitOn.Text(pd.View) : null;
            string visit = pd.View.IsSpot ? WorldVisit.Note(pd.Munin) : null;
            if (visit != null)
                p.Message(MessageHud.MessageType.TopLeft, visit, 0, RavenItem.Icon(pd.Munin));
            else if (seat_ != null)
                p.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} «Повернути» — і він прилетить назад.", Plugin.RavenName(pd.Munin) + seat_), 0, null);
            else if (pd.View.IsSpot)
                p.Message(MessageHud.MessageType.TopLeft, Plugin.RavenName(pd.Munin) + Grammar.Fix(Lang.T(" полетів сісти туди, куди ти показа{в|ла}. «Повернути» — і він прилетить назад."), p), 0, null);
            else if (pd.View.GetComponent<NestView>() != null)
                p.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} полетів у гніздо. Там він відпочине й набереться сили (до {1} на день; {2}).", Plugin.RavenName(pd.Munin), Mathf.RoundToInt(pd.View.PerDay), pd.View.EnvText()), 0, null);
            else
                p.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} полетів на жердину. Там він відпочине й набереться сили (до {1} на день; {2}).", Plugin.RavenName(pd.Munin), Mathf.RoundToInt(pd.View.PerDay), pd.View.EnvText()), 0, null);
            return true;
        }

        /// <summary>The nearest perch in reach with a free seat in sight of the player.</summary>
        internal static bool FindNear(Player p, out PerchView best, out int seat, out bool full)
        {
            best = null; seat = -1; full = false;
            if (p == null) return false;
            Vector3 eye = p.GetEyePoint();
            float best_d = FindRadius;
            // Spots and invalid views are never perch choices.
            foreach (PerchView v in PerchView.All)
            {
                if (!v.Valid || v.IsSpot) continue;
                float d = Vector3.Distance(v.transform.position, p.transform.position);
                if (d > best_d) continue;
                // A perch counts as full only when it has no free seat at all and is in sight.
                int free = -1; bool captured = false;
                for (int s = 0; s < v.Count && free < 0; s++)
                    if (v.At(s) == null && !Reserved(v, s)) { captured = true; if (Seen(eye, v, s)) free = s; }
                // Unseen free seats don't count as full.
                if (free < 0) { if (!captured && Seen(eye, v, 0)) full = true; continue; }
                // best_d shrinks as closer perches are found, so the nearest one with a seen free
                // seat wins, within FindRadius.
                best = v; seat = free; best_d = d;
            }
            return best != null;
        }

        // A seat is in sight when nothing solid but the perch itself lies between the eye and the seat.
        private static readonly RaycastHit[] _seenHits = new RaycastHit[16];

        /// <summary>
        /// Ray from the eye to 0.1 m above the seat. Hits on the perch's own colliders are ignored,
        /// and so are triggers. A seat at the eye itself (under 1 cm away) counts as seen.
        /// </summary>
        private static bool Seen(Vector3 eye, PerchView v, int seat)
        {
            // The layer mask is built on first use, because layer names are looked up at run time.
            // Seen and WallAhead share it.
            if (_wallMask == 0) _wallMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            Vector3 to = v.SeatT(seat).position + Vector3.up * 0.1f;
            Vector3 d = to - eye; float len = d.magnitude;
            if (len < 0.01f) return true;
            // Up to 16 hits are checked. Beyond that, further hits are not seen.
            int n = Physics.RaycastNonAlloc(eye, d / len, _seenHits, len, _wallMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = _seenHits[i].collider;
                if (c != null && !c.transform.IsChildOf(v.transform)) return false;
            }
            return true;
        }

        // One order per raven within OrderGap: a double press is one order, not two.
        private static readonly float[] _orderAt = { -9f, -9f };
        internal static float OrderGap = 1.5f;

        internal static void Order(Player p, bool munin)
        {
            string why = Go(p, munin);
            if (why != null) RavenMsg.Center(p, why, 1);
        }

        internal static void OrderHere(Player p, bool munin)
        {
            string why = GoHere(p, munin);
            if (why != null) RavenMsg.Center(p, why, 1);
        }

        private static string GoHere(Player p, bool munin)
        {
            int it = munin ? 1 : 0;
            // A second press within OrderGap (1.5 s) for the same raven does nothing and says
            // nothing. Go and GoHere share this stamp, so the two orders debounce each other.
            if (Time.time - _orderAt[it] < OrderGap) return null;
            _orderAt[it] = Time.time;
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            if (item == null) return Lang.F("{0} нема на плечі.", Plugin.RavenNameGen(munin));
            // A raven already out: pointing at where he already is calls him back. Pointing
            // elsewhere calls him off and stores a Move. MoveOn sends him on once he is off the
            // perch and back as a shoulder model.
            if (On(item))
            {
                // Already sitting: an order to another place is a move, one to the same place calls him back.
                SitHere.Target t = SitHere.Look(p, munin);
                if (!Elsewhere(p, munin, item, t)) { CallFar(p, item, munin); return null; }
                string block = MoveBlock(p, munin, item, t);
                if (block != null) return block;
                CallFar(p, item, munin, Lang.F("{0} перелітає.", Plugin.RavenName(munin)));
                // The move is dropped after MoveWait (6 s) if the bird hasn't left the perch by
                // then.
                Moves[it] = new Move { T = t, Until = Time.time + MoveWait };
                return null;
            }
            ItemDrop.ItemData _;
            string why = WhyNot(p, munin, out _);
            if (why != null) return why;
            return ToTarget(p, munin, SitHere.Look(p, munin));
        }

        /// <summary>Send the raven to what the sit-sight found: a player, an animal, an item, a perch or a building.
        /// The reason it can't go, or null on success.</summary>
        private static string ToTarget(Player p, bool munin, SitHere.Target t)
        {
            if (t.Player != null) return t.Why ?? SitOn.Go(p, munin, t.Player);
            if (t.Animal != null) return t.Why ?? SitOn.Go(p, munin, t.Animal);
            if (t.Item != null) return t.Why ?? RavenFetch.Go(p, munin, t.Item, t.Dist);
            if (t.Perch != null)
            {
                int seat = FreeSeatOf(t.Perch);
                if (seat < 0) return Lang.T("На цій жердині нема вільного місця.");
                Sit(p, t.Perch, munin, seat);
                return null;
            }
            if (t.Building) return t.Why ?? SitHere.Go(p, munin, t);
            return SitHere.Nothing;
        }

        /// <summary>
        /// Whether an order points somewhere other than where the raven already sits.
        /// </summary>
        private static bool Elsewhere(Player p, bool munin, ItemDrop.ItemData item, SitHere.Target t)
        {
            // Items are never a move target. Nor is pointing at nothing. Both read as "same
            // place", so the order calls him home.
            if (t == null || t.Item != null) return false;
            if (t.Player == null && t.Animal == null && t.Perch == null && !t.Building) return false;
            Spot s = Where(item);
            // With no readable record the move is tried anyway.
            if (s == null) return true;                  // no spot kept: try the flight
            if (t.Perch != null) return t.Perch.Id != s.Zdo;
            // For a building spot, anything within SameSpot (1.2 m) of where he sits counts as the
            // same place.
            if (t.Building) return Vector3.Distance(t.At, s.Pos) > SameSpot;
            Character ch = t.Player != null ? (Character)t.Player : t.Animal;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(s.Zdo) : null;
            PerchView v = go != null ? go.GetComponent<PerchView>() : null;
            if (v == null || !v.Valid || ch == null) return true;
            ZDOID pid = ch.GetZDOID();
            // For a player or animal, the spot he sits on carries a follow record that starts with
            // "userId:id|" of the one it follows. The same target means the same place.
            return v.Zdo.GetString("RavenWatch_follow", "").StartsWith(pid.UserID + ":" + pid.ID + "|", StringComparison.Ordinal) == false;
        }

        /// <summary>What would stop a move to the target, in the same words the order says back; null when nothing would.</summary>
        private static string MoveBlock(Player p, bool munin, ItemDrop.ItemData item, SitHere.Target t)
        {
            string name = Plugin.RavenName(munin);
            if (Trust.Stranger(item, p)) return Lang.F("{0} не твій — він не сяде, куди ти скажеш.", name);
            if (Trust.AwayLeft(item) > 0f) return Lang.F("{0} {1}.", name, Trust.AwayWord(munin, item));
            if (Waiting(munin) || Moves[munin ? 1 : 0] != null) return Lang.F("Зачекай: {0} уже перелітає.", name);
            string sulk = Quirks.Sulk(p, munin);
            if (sulk != null) return sulk + ".";
            if (t.Why != null) return t.Why;         // the target's own reason
            if (t.Perch != null) return FreeSeatOf(t.Perch) < 0 ? Lang.T("На цій жердині нема вільного місця.") : null;
            return SitHere.WhyNotNow(p, munin);
        }

        /// <summary>Whether a new order would move an already sitting raven somewhere else, and what would block the move.</summary>
        internal static bool MovesTo(Player p, bool munin, ItemDrop.ItemData item, SitHere.Target t, out string block)
        {
            block = null;
            if (p == null || item == null || !On(item) || !Elsewhere(p, munin, item, t)) return false;
            block = MoveBlock(p, munin, item, t);
            return true;
        }

        // A move while the raven sits: he is called off first, then sent on once he is in the air.
        // One pending move per raven.
        private static readonly Move[] Moves = new Move[2];

        private sealed class Move
        {
            internal SitHere.Target T;
            internal float Until;
        }

        /// <summary>
        /// For each pending move: cancelled when the raven left the shoulder, the time ran out or
        /// he is away. Held while he is still on the perch or not yet a shoulder model. Otherwise
        /// sent on.
        /// </summary>
        private static void MoveOn(Player p)
        {
            for (int i = 0; i < 2; i++)
            {
                Move m = Moves[i];
                if (m == null) continue;
                bool munin = i == 1;
                ItemDrop.ItemData item = RavenSeat.On(p, munin);
                if (item == null || Time.time > m.Until || Trust.AwayLeft(item) > 0f)
                {
                    Moves[i] = null;
                    if (item != null && Time.time > m.Until) Log(Plugin.RavenName(munin) + " move dropped: its bird was not in the air in time");
                    continue;
                }
                if (On(item) || Shoulder.ModelOf(p, munin) == null) continue;   // not off the perch yet
                Moves[i] = null;
                // Moving lets WhyNot skip the "still flying to you" and "busy in flight" checks,
                // which would otherwise block the very flight this move started. The finally turns
                // it off again even if ToTarget throws.
                Moving = true;                 // the move continues an order already given
                string why;
                try { why = ToTarget(p, munin, m.T); }
                finally { Moving = false; }
                if (why != null) RavenMsg.Center(p, Lang.F("{0}\n{1} летить до тебе.", why, Plugin.RavenName(munin)), 1);
            }
        }

        private static string Go(Player p, bool munin)
        {
            int it = munin ? 1 : 0;
            if (Time.time - _orderAt[it] < OrderGap) return null;
            _orderAt[it] = Time.time;
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            if (item == null) return Lang.F("{0} нема на плечі.", Plugin.RavenNameGen(munin));
            if (On(item)) { CallFar(p, item, munin); return null; }   // already out there: call him back
            ItemDrop.ItemData _;
            string why = WhyNot(p, munin, out _);
            if (why != null) return why;
            PerchView v; int seat; bool full;
            if (!FindNear(p, out v, out seat, out full))
            {
                if (full) return Lang.T("Усі жердини поруч зайняті.");
                return Lang.F("{0} не бачить жердини поруч (до {1} м, не за стіною).", Plugin.RavenName(munin), Mathf.RoundToInt(FindRadius));
            }
            Sit(p, v, munin, seat);
            return null;
        }

        // --- coming home ----------------------------------------------------------------------

        /// <summary>
        /// A raven called home from his perch without a message of his own.
        /// </summary>
        internal static void CallQuiet(Player p, ItemDrop.ItemData item, bool munin)
        {
            if (p == null || item == null || !On(item)) return;
            Together(true);
            try { CallFar(p, item, munin); }
            finally { Together(false); }
        }

        /// <summary>“Call both home”: the ravens on perches come back with one message; the other orders
        /// are ended through Orders.ReturnBoth.</summary>
        internal static void AllHome(Player p)
        {
            if (p == null) return;
            Orders.ReturnBoth(p);
            Together(true);
            try
            {
                foreach (bool munin in new[] { false, true })
                {
                    ItemDrop.ItemData item = RavenSeat.On(p, munin);
                    if (item != null && On(item)) CallFar(p, item, munin);
                }
            }
            finally { SayTogether(p); }
        }

        /// <summary>An order for both ravens: if either is out on a perch, both out come back with one message;
        /// otherwise each is sent to a perch, and the reasons they can't go are said once.</summary>
        internal static void OrderBoth(Player p)
        {
            ItemDrop.ItemData h = RavenSeat.On(p, false);
            ItemDrop.ItemData m = RavenSeat.On(p, true);
            // If either raven is out, both out are called back together and nothing new is sent.
            // Only with both at home is each sent to a perch.
            bool out_ = h != null && On(h) || m != null && On(m);
            if (out_)
            {
                Together(true);
                try
                {
                    if (h != null && On(h)) CallFar(p, h, false);
                    if (m != null && On(m)) CallFar(p, m, true);
                }
                finally { SayTogether(p); }
                return;
            }
            string rh = h != null ? Go(p, false) : null;
            string rm = m != null ? Go(p, true) : null;
            // Two different reasons are shown on two lines. The same reason from both is shown
            // once.
            if (rh != null && rm != null && rh != rm) RavenMsg.Center(p, rh + "\n" + rm, 1);
            else if (rh != null || rm != null) RavenMsg.Center(p, rh ?? rm, 1);   // the same reason: said once
        }

        // How many checks in a row a raven's perch was missing where it should be, by seat token.
        private static readonly Dictionary<string, int> Misses = new Dictionary<string, int>();

        internal static void ToOdin(Player p, ItemDrop.ItemData item, bool munin, string why)
        {
            Spot s = Where(item);
            if (s != null)
            {
                // A loaded perch is asked directly to let him depart; otherwise every client gets
                // RpcGone. Leave always runs, with a charge.
                GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(s.Zdo) : null;
                PerchView v = obj != null ? obj.GetComponent<PerchView>() : null;
                if (v != null && v.Valid) v.Depart(s.Seat, s.Token);
                else if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcGone, s.Zdo, s.Seat, s.Token);
            }
            Leave(p, item, munin, why);
        }

        internal static void FlyAway(GameObject b, bool munin, int level, Player owner, Transform face)
        {
            if (b == null) return;
            // Perch-side components go first. A shoulder life is made only when none remains, so
            // an existing one keeps its state.
            foreach (PerchFlight f in b.GetComponents<PerchFlight>()) UnityEngine.Object.DestroyImmediate(f);
            foreach (PerchLife l in b.GetComponents<PerchLife>()) UnityEngine.Object.DestroyImmediate(l);
            foreach (PerchPose p in b.GetComponents<PerchPose>()) UnityEngine.Object.DestroyImmediate(p);
            foreach (ShoulderPin p in b.GetComponents<ShoulderPin>()) UnityEngine.Object.DestroyImmediate(p);
            ShoulderLife life = b.GetComponent<ShoulderLife>();
            if (life == null)
            {
                Raven tpl = Shoulder.Template(munin);
                if (tpl != null && tpl.m_visual != null) { ToTemplate(b, tpl.m_visual); Reveal(b, false); }
                life = b.AddComponent<ShoulderLife>();
                life.Init(owner != null ? owner : Player.m_localPlayer, munin, Mathf.Max(1, level));
            }
            // Detached in world space, so the bird stays where it stood.
            b.transform.SetParent(null, true);          // keep it where it stands
            ShoulderFlyOff fly = b.AddComponent<ShoulderFlyOff>(); fly.Life = life; fly.Munin = munin; fly.Owner = null;
            Vector3 ff = face != null ? face.forward : b.transform.forward; ff.y = 0f;
            ff = ff.sqrMagnitude > 0.0001f ? ff.normalized : Vector3.forward;
            // Hugin and Munin veer to opposite sides.
            fly.Fwd = ff; fly.Side = Vector3.Cross(Vector3.up, ff) * (munin ? -1f : 1f);
            fly.Motor = RavenMotor.Of(b, munin, owner);
            fly.Wait = fly.Motor != null && fly.Motor.Airborne ? 0f : 0.25f;
            AnimDirector.Take(b, RavenAct.FlyOff, fly, "flies off a perch to Odin");
        }

        internal static void CallFar(Player p, ItemDrop.ItemData item, bool munin) { CallFar(p, item, munin, null); }

        /// <summary>
        /// Calling back in three steps. First, the perch from the record, when loaded. Then any
        /// loaded perch holding a seat of his. Otherwise the seat is freed remotely and he flies in
        /// from the perch's direction: from its spot when within StartFar (90 m), else from 90 m
        /// off and 12 m up, along the line to it.
        /// </summary>
        private static void CallFar(Player p, ItemDrop.ItemData item, bool munin, string why)
        {
            Spot s = Where(item);
            GameObject obj = s != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(s.Zdo) : null;
            PerchView v = obj != null ? obj.GetComponent<PerchView>() : null;
            if (v != null && v.Valid) { CallBack(p, v, munin, item, why); return; }
            PerchView found;
            if (FindLoadedSeat(p, munin, out found))
            {
                Log(Plugin.RavenName(munin) + " called back: its perch by the spot not found here, another seat of it used");
                CallBack(p, found, munin, item, why);
                return;
            }
            Log(Plugin.RavenName(munin) + " called back: its perch is not here" + (s != null ? " (" + Mathf.RoundToInt(Vector3.Distance(p.transform.position, s.Pos)) + " m off)" : " (no spot kept)") + ": it flies in from that way");
            if (s != null)
            {
                FreeRemote(s.Zdo, s.Seat, s.Token);
                Vector3 away = p.transform.position - s.Pos; away.y = 0;
                float gone = Vector3.Distance(p.transform.position, s.Pos);
                // If the perch was straight above or below the player (under 0.1 m across), no
                // start is noted. TakeFrom then falls back to the player's own seats.
                if (away.sqrMagnitude > 0.01f)
                {
                    Vector3 at = gone > StartFar ? p.transform.position - away.normalized * StartFar + Vector3.up * 12f : s.Pos + Vector3.up * 0.3f;
                    NoteLeft(p.GetPlayerID(), munin, at, Quaternion.LookRotation(away.normalized, Vector3.up) * Quaternion.Euler(Shoulder.Rotation), null);
                }
            }
            Leave(p, item, munin, why ?? Lang.F("{0} летить до тебе з жердини.", Plugin.RavenName(munin)));
        }

        /// <summary>The call menu's line for a raven: where he sits and what he gathered today, what stops
        /// an order, or the nearest free perch.</summary>
        internal static string OrderSub(Player p, bool munin)
        {
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            if (item == null) return Lang.T("нема на плечі");
            if (On(item)) return Lang.F("сидить · {0} · покликати", DayText(item));
            ItemDrop.ItemData _;
            string why = WhyNot(p, munin, out _);
            if (why != null) return why.TrimEnd('.').Replace("\n", " ");
            PerchView v; int seat; bool full;
            if (!FindNear(p, out v, out seat, out full)) return full ? Lang.T("усі жердини поруч зайняті") : Lang.T("жердини поруч не видно");
            return Lang.F("до жердини {0} м · безкоштовно", Mathf.RoundToInt(Vector3.Distance(v.transform.position, p.transform.position)));
        }

        internal static void CallBack(Player p, PerchView v, bool munin, ItemDrop.ItemData item)
        {
            CallBack(p, v, munin, item, null);
        }

        /// <summary>
        /// The seat from the record is used only while it still holds this player's raven with the
        /// same token. Otherwise the player's seat is looked up by id. A seat held by someone else
        /// is never released. Leave runs either way.
        /// </summary>
        private static void CallBack(Player p, PerchView v, bool munin, ItemDrop.ItemData item, string why)
        {
            // The seat named at sitting; if it holds someone else by now, look the owner's own one up.
            Spot s = Where(item);
            int seat = s != null ? s.Seat : -1;
            Occupant o = seat >= 0 ? v.At(seat) : null;
            // A record without a token check (s null) accepts any seat of this player's raven.
            if (o == null || o.Pid != p.GetPlayerID() || o.Munin != munin || (s != null && o.Token != s.Token)) seat = v.SeatOf(p.GetPlayerID(), munin);
            o = seat >= 0 ? v.At(seat) : null;
            if (o != null && o.Pid == p.GetPlayerID() && o.Munin == munin) v.Release(seat, o.Token);
            Leave(p, item, munin, why ?? Lang.F("{0} летить до тебе з жердини.", Plugin.RavenName(munin)));
        }

        /// <summary>Any loaded perch holding a seat of this player's raven.</summary>
        private static bool FindLoadedSeat(Player p, bool munin, out PerchView view)
        {
            view = null;
            if (p == null) return false;
            long pid = p.GetPlayerID();
            foreach (PerchView v in PerchView.All)
            {
                if (v == null || !v.Valid) continue;
                int s = v.SeatOf(pid, munin);
                if (s < 0) continue;
                Occupant o = v.At(s);
                if (o != null && o.Pid == pid && o.Munin == munin) { view = v; return true; }
            }
            return false;
        }

        private static PerchView Nearest(Player p)
        {
            PerchView best = null; float bd = 30f;
            foreach (PerchView v in PerchView.All)
            {
                if (v.IsSpot) continue;          // spots are no perches
                float d = Vector3.Distance(v.transform.position, p.transform.position);
                if (d < bd) { bd = d; best = v; }
            }
            return best;
        }

        internal static string TestSit(Player p, bool munin)
        {
            PerchView v = p != null ? Nearest(p) : null;
            if (v == null) return Lang.T("Нема жердини ближче 30 м.");
            Sit(p, v, munin);
            return Lang.F("{0} — на жердину ({1} м).", Plugin.RavenName(munin), Mathf.RoundToInt(Vector3.Distance(v.transform.position, p.transform.position)));
        }

        internal static string TestBack(Player p, bool munin)
        {
            PerchView v = p != null ? Nearest(p) : null;
            ItemDrop.ItemData item = v != null ? MineOn(p, v, munin) : null;
            if (item == null) return Lang.F("{0} не сидить на найближчій жердині.", Plugin.RavenName(munin));
            CallBack(p, v, munin, item);
            // Debug helpers. They act on the nearest non-spot perch within 30 m, wherever it is.
            return Lang.F("{0} — з жердини до тебе.", Plugin.RavenName(munin));
        }

        /// <summary>Whether something solid other than the perch stands right in front of a seat, facing as given.</summary>
        internal static bool WallAhead(PerchView v, int seat, bool flip)
        {
            if (v == null) return false;
            if (_wallMask == 0) _wallMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            Transform t = v.Facing(seat, flip);
            Vector3 dir = t.forward; dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) return false;
            dir.Normalize();
            Vector3 from = t.position + Vector3.up * 0.12f;
            // Up to 8 hits within WallReach (0.6 m), cast 0.12 m above the seat, level, along the
            // facing. The perch's own colliders don't count.
            int n = Physics.RaycastNonAlloc(from, dir, _wallHits, WallReach, _wallMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = _wallHits[i].collider;
                if (c != null && !c.transform.IsChildOf(v.transform)) return true;
            }
            return false;
        }

        /// <summary>Ask the perch to turn a sitting raven around.</summary>
        internal static void RequestTurn(PerchView v, int seat)
        {
            Occupant o = v != null ? v.At(seat) : null;
            if (o == null) return;
            // Older records may have fewer than 8 fields. Missing ones are filled with "0", so
            // index 6 (the flip) always exists before it is toggled.
            string[] f = o.Raw.Split(new[] { '|' });
            if (f.Length < 8)
            {
                string[] padded = new string[8];
                for (int i = 0; i < 8; i++) padded[i] = i < f.Length ? f[i] : "0";
                f = padded;
            }
            f[6] = o.Flip ? "0" : "1";
            v.Send(seat, string.Join("|", f) + "\n" + v.Outfit(seat));
        }

        /// <summary>Call every raven of this player home from its perch, wherever it is.</summary>
        internal static string CallAll(Player p)
        {
            int n = 0;
            // Loops over a copy, because Leave changes what Mine returns.
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(Mine(p)))
            {
                bool munin;
                if (On(it) && RavenItem.IsRaven(it, out munin))
                {
                    Spot s = Where(it);
                    // Each seat is freed before Leave, and each raven gets his own message.
                    if (s != null) FreeRemote(s.Zdo, s.Seat, s.Token);
                    Leave(p, it, munin, Lang.F("{0} покинув жердину й летить до тебе.", Plugin.RavenName(munin)));
                    n++;
                }
            }
            return n > 0 ? Lang.F("Покликано з жердин: {0}.", n) : Lang.T("Жоден твій ворон не сидить на жердині.");
        }

        // Free a seat: on the perch itself when it is here, else through whoever owns it.
        private static void FreeRemote(ZDOID zdo, int seat, string token)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            PerchView v = go != null ? go.GetComponent<PerchView>() : null;
            Player lp = Player.m_localPlayer;
            if (v != null && v.Valid && lp != null) { v.Release(seat, token); return; }
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcGone, zdo, seat, token);
        }

        internal static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZDOID, int, string>(RpcGone, OnGone);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSay, OnSay);
            ZRoutedRpc.instance.Register<ZPackage>(RpcTalkHere, OnTalkHere);
        }

        /// <summary>A seat freed (seat ≥ 0) or a perch broken (seat -1).</summary>
        private static void OnGone(long sender, ZDOID zdo, int seat, string token)
        {
            if (seat < 0)
            {
                // A broken perch: our ravens on it come home, unless the perch is still there.
                Player lp = Player.m_localPlayer;
                if (lp == null) return;
                if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(zdo) != null) return;
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(Mine(lp)))
                {
                    Spot s = Where(it);
                    bool munin;
                    if (s != null && s.Zdo == zdo && RavenItem.IsRaven(it, out munin))
                        Leave(lp, it, munin, Lang.F("Жердину зламали — {0} летить до тебе.", Plugin.RavenName(munin)));
                }
                return;
            }
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            PerchView v = go != null ? go.GetComponent<PerchView>() : null;
            if (v != null && v.Valid)
            {
                // A loaded perch clears only on its owner. The sender must be the occupant's own
                // account or the server, or, for a spot, the one it follows. ClearIf also checks
                // the token, so an older release can't clear a newer sitter.
                if (v.Owner && (MayChange(sender, v.At(seat)) || SitOn.TargetIs(v, sender))) v.ClearIf(seat, token);
                return;
            }
            // The perch isn't loaded anywhere near: the server clears the seat on its record.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            ZDO z = ZDOMan.instance.GetZDO(zdo);
            if (z == null) return;
            Occupant o = Parse(z.GetString(SeatKey(seat), ""));
            if (o != null && o.Token == token && MayChange(sender, o))
            {
                z.Set(SeatKey(seat), "");
                z.Set(SeatKey(seat) + "o", "");
                z.Set(SeatKey(seat) + "w", "");
            }
        }

        /// <summary>Only the raven's own player (or the server) may change a claimed seat.</summary>
        internal static bool MayChange(long sender, Occupant cur)
        {
            // An empty seat, or one with no account id saved, can be changed by anyone. Otherwise
            // only the occupant's account or this session can change it, which includes the server
            // clearing its own record.
            if (cur == null || cur.Uid == 0L) return true;
            return sender == cur.Uid || sender == ZDOMan.GetSessionID();
        }

        internal static void SendSay(ZDOID perch, int seat, string text)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(perch);
            pkg.Write(seat);
            pkg.Write(text);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcSay, pkg);
        }

        internal static void SendTalk(ZDOID perch, List<TalkBubble.Line> lines)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(perch);
            pkg.Write(lines.Count);
            foreach (TalkBubble.Line l in lines)
            {
                pkg.Write(l.Munin);
                pkg.Write(l.Text);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcTalkHere, pkg);
        }

        // A loaded perch within 60 m of the local player, or null.
        private static PerchView Near(ZDOID id)
        {
            Player lp = Player.m_localPlayer;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            PerchView v = go != null ? go.GetComponent<PerchView>() : null;
            if (v == null || lp == null || Vector3.Distance(lp.transform.position, v.transform.position) > 60f) return null;
            return v;
        }

        private static void OnSay(long sender, ZPackage pkg)
        {
            // Our own broadcast is skipped, since it was shown when sent. Others are shown only on
            // a perch within 60 m that the sender holds. Text is cut to 400 characters.
            if (sender == ZDOMan.GetSessionID()) return;
            ZDOID id = pkg.ReadZDOID();
            int seat = pkg.ReadInt();
            string text = pkg.ReadString();
            PerchView v = Near(id);
            if (v == null || !v.HeldBy(sender) || string.IsNullOrEmpty(text)) return;
            v.ShowSay(seat, text.Length > 400 ? text.Substring(0, 400) : text);
        }

        private static void OnTalkHere(long sender, ZPackage pkg)
        {
            if (sender == ZDOMan.GetSessionID()) return;
            ZDOID id = pkg.ReadZDOID();
            // At most 4 lines are read. Any further lines in the package are left unread.
            int count = Mathf.Min(pkg.ReadInt(), 4);
            List<TalkBubble.Line> lines = new List<TalkBubble.Line>();
            for (int i = 0; i < count; i++)
                lines.Add(new TalkBubble.Line { Munin = pkg.ReadBool(), Text = pkg.ReadString() });
            PerchView v = Near(id);
            if (v == null || !v.HeldBy(sender) || lines.Count == 0) return;
            Player lp = Player.m_localPlayer;
            // The last flag is true when the local player's Hugin sits on this perch.
            TalkBubble.PlayAt(v, lines, lp != null && v.SeatOf(lp.GetPlayerID(), false) >= 0);
        }

        internal static void Broke(ZDOID zdo)
        {
            // Broadcast to all; each client brings home only its own ravens, once the ZDO is gone.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcGone, zdo, -1, "");
        }

        /// <summary>Every frame for the local player: pending seats, moves, and every few seconds the power
        /// gathered and whether each sitting raven's perch and seat are still there.</summary>
        internal static void Tick(Player p)
        {
            if (p == null) return;
            BackOnLoad(p);
            if (_pending.Count > 0) Confirm(p);
            if (Moves[0] != null || Moves[1] != null) MoveOn(p);
            SitHere.Tick();
            WorldVisit.Tick(p);
            // The rest runs every 5 s, not every frame.
            if (Time.time < _nextCharge) return;
            _nextCharge = Time.time + 5f;
            // Loops over a copy, because Leave and CallFar change what Mine returns.
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(Mine(p)))
            {
                if (!On(it)) continue;
                Charge(it);
                Spot s = Where(it);
                bool munin;
                if (s == null || !RavenItem.IsRaven(it, out munin)) continue;
                // perDay 0 marks a spot. He is called back when what he sits on is gone, or the
                // player is farther than SitHere.Far from it (or from its recorded spot when it
                // isn't loaded). This runs before Ready, so spots are watched right after spawning
                // too.
                if (s.PerDay <= 0f)
                {
                    // On a spot: he comes back when what he sits on is gone or the player went too far.
                    GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(s.Zdo) : null;
                    PerchView v = go != null ? go.GetComponent<PerchView>() : null;
                    string gone = v != null ? SitOn.Gone(v) : null;
                    if (gone != null || Vector3.Distance(p.transform.position, v != null ? v.transform.position : s.Pos) > SitHere.Far)
                    {
                        if (!WorldVisit.Active(munin))
                            RavenMsg.Center(p, gone != null ? Lang.F("{0} — {1} летить до тебе.", gone, Plugin.RavenName(munin)) : Grammar.Fix(Lang.F("Ти відійш{{ов|ла}} далеко — {0} летить за тобою.", Plugin.RavenName(munin)), p), 1);
                        // Together suppresses Leave's own message, since the one above was already
                        // shown. Nothing is said while a world visit is active.
                        Together(true);
                        try { CallFar(p, it, munin); }
                        finally { Together(false); }
                        continue;
                    }
                }
                // Perch checks wait until 15 s after spawning. Ready stays false until Spawned has
                // run once.
                if (!Ready) continue;
                if (s.World.Length > 0 && World.Length > 0 && s.World != World)
                {
                    Leave(p, it, munin, Lang.F("{0} лишився на жердині в іншому світі — тут він знову з тобою.", Plugin.RavenName(munin)));
                    continue;
                }
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(s.Zdo) : null;
                if (z != null)
                {
                    // The seat no longer holds our token: someone else sat there or the seat was
                    // cleared. He comes home. Finding the ZDO resets the miss count.
                    Occupant o = Parse(z.GetString(SeatKey(s.Seat), ""));
                    Misses.Remove(s.Token);
                    bool roof; int comfort;
                    if (ParseEnv(z.GetString(EnvKey, ""), out roof, out comfort))
                        it.m_customData[MulKey] = Mul(roof, comfort).ToString("0.###", CultureInfo.InvariantCulture);
                    if (o == null || o.Token != s.Token)
                        Leave(p, it, munin, Lang.F("{0} зігнали з жердини.\nВін летить до тебе.", Plugin.RavenNameGen(munin)));
                }
                else if (Vector3.Distance(p.transform.position, s.Pos) > 40f || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(s.Pos))
                    Misses.Remove(s.Token);     // too far to tell
                else
                {
                    // Missing where it should be loaded: after a few checks in a row the perch is gone.
                    int miss;
                    Misses.TryGetValue(s.Token, out miss);
                    Misses[s.Token] = ++miss;
                    // Four misses in a row at 5 s apart, about 15–20 s of the perch's area being
                    // loaded without it, count as the perch being gone.
                    if (miss >= 4)
                    {
                        Misses.Remove(s.Token);
                        Leave(p, it, munin, Lang.F("Жердини, де сидів {0}, більше нема.\nВін летить до тебе.", Plugin.RavenName(munin)));
                    }
                }
            }
        }

        internal static void Died(Player p)
        {
            // Only the local player's own death is handled. Pending seats and moves always end.
            // Sitting ravens stay put when Loyal.WorldKeeps says so. Otherwise their seats are
            // freed, a bird waiting to be handed over vanishes, and they return with no message
            // and no caller.
            if (p == null || p != Player.m_localPlayer) return;
            DropPending();
            Moves[0] = Moves[1] = null;
            if (Loyal.WorldKeeps()) return;
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(Mine(p)))
            {
                if (!On(it)) continue;
                Spot s = Where(it);
                if (s != null) FreeRemote(s.Zdo, s.Seat, s.Token);
                bool munin;
                if (RavenItem.IsRaven(it, out munin))
                {
                    PuffLeft(p.GetPlayerID(), munin, "its owner died");
                    // p is null, so Leave says nothing. Charge still runs.
                    Leave(null, it, munin, "");
                }
            }
        }

        // Perch checks wait a while after spawning, until the world around has loaded.
        internal static bool Ready { get { return _spawnedAt >= 0f && Time.time - _spawnedAt > 15f; } }

        private static void Leave(Player p, ItemDrop.ItemData item, bool munin, string why)
        { Leave(p, item, munin, why, true); }

        // A perch gone, a seat taken, a call home — all of it ends here.

        private static void Together(bool on) { _together = on; if (on) { _togetherMunin.Clear(); _togetherGot.Clear(); _togetherFrom.Clear(); } }

        /// <summary>
        /// Every way a raven comes off a perch ends here. The order matters. Charge first, so the
        /// last stretch is paid. Then read where he came from, then take the perch record off the
        /// item, because FromKind and Where need it. The words are picked before the keys go, so
        /// the message still matches the seat he left. When p is null the item is cleaned up and
        /// nothing is said.
        /// </summary>
        private static void Leave(Player p, ItemDrop.ItemData item, bool munin, string why, bool charge)
        {
            // Passing charge=false skips payment. BackOnLoad does this so a new session pays
            // nothing for the time spent away.
            if (charge) Charge(item);                    // settle what was gathered so far
            int from = FromKind(Where(item));       // off a perch, a spot, or a nest: it picks the message's words
            why = FromWords(why, from);
            Spot s_ = Where(item);
            if (s_ != null) Misses.Remove(s_.Token);
            // Read GotKey before its removal below. Otherwise the closing message would always
            // report zero gathered.
            int got = Mathf.FloorToInt(ReadF(item, GotKey));
            item.m_customData.Remove(PerchKey);
            item.m_customData.Remove(AtKey);
            item.m_customData.Remove(GotKey);
            item.m_customData.Remove(MulKey);
            RavenItem.ForgetWorn();
            RavenSkills.SyncSoon();
            if (p == null) return;
            // Ravens called home together share one message.
            if (_together)
            {
                _togetherMunin.Add(munin); _togetherGot.Add(got); _togetherFrom.Add(from);
                return;
            }
            RavenMsg.Center(p, why + GotText(got, from), 1);
        }

        /// <summary>
        /// A spot is known from perDay alone. For a nest the perch's ZDO must be known here, to
        /// read its prefab. Without it the source reads as a perch.
        /// </summary>
        private static int FromKind(Spot s)
        {
            if (s == null) return FromPerch;
            if (s.PerDay <= 0f) return FromSpot;     // a spot, not a perch
            ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(s.Zdo) : null;
            GameObject pf = z != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            Def d = pf != null ? DefOf(pf.name) : null;
            return d != null && d.Nest ? FromNest : FromPerch;   // anything else, or a piece gone: read as a perch
        }

        /// <summary>The messages speak of a perch; for a spot or a nest the words are swapped.</summary>
        private static string FromWords(string why, int from)
        {
            if (why == null || from == FromPerch) return why;
            if (from == FromSpot)
                return why.Replace(Lang.T(" летить до тебе з жердини."), Lang.T(" летить до тебе."))
                          .Replace(Lang.T("зігнали з жердини"), Lang.T("зігнали з місця"))
                          .Replace(Lang.T("Жердини, де сидів"), Lang.T("Місця, де сидів"));
            return why.Replace(Lang.T(" летить до тебе з жердини."), Lang.T(" летить до тебе з гнізда."))
                      .Replace(Lang.T("зігнали з жердини"), Lang.T("зігнали з гнізда"));
        }

        private static string GotText(int got, int from)
        {
            if (got <= 0) return "";
            return from == FromNest ? Lang.F("\nНабрався в гнізді: +{0} сили.", got) : Lang.F("\nНабрався на жердині: +{0} сили.", got);
        }

        /// <summary>
        /// One raven gets the usual single message. Two get one shared line listing only those who
        /// gathered something, e.g. "Hugin +4, Munin +7".
        /// </summary>
        private static void SayTogether(Player p)
        {
            Together(false);
            if (p == null || _togetherMunin.Count == 0) return;
            if (_togetherMunin.Count == 1)
            {
                bool m = _togetherMunin[0];
                RavenMsg.Center(p, FromWords(Lang.F("{0} летить до тебе з жердини.", Plugin.RavenName(m)), _togetherFrom[0]) + GotText(_togetherGot[0], _togetherFrom[0]), 1);
                return;
            }
            string gots = "";
            for (int i = 0; i < _togetherMunin.Count; i++)
                if (_togetherGot[i] > 0) gots += (gots.Length > 0 ? ", " : "") + Plugin.RavenName(_togetherMunin[i]) + " +" + _togetherGot[i];
            RavenMsg.Center(p, Lang.F("Хугін і Мунін летять до тебе.{0}", gots.Length > 0 ? Lang.F("\nНабралися на жердинах: {0} сили.", gots) : ""), 1);
        }

        internal static void Spawned()
        {
            _spawnedAt = Time.time;
            // Seats asked for before dying or reloading are released. Birds left behind vanish
            // with no puff, and miss counts restart.
            DropPending();      // a pending seat belongs to the previous life
            foreach (Left l in LeftFrom.Values) if (l.Bird != null) UnityEngine.Object.Destroy(l.Bird);
            LeftFrom.Clear();
            Misses.Clear();
        }

        private static void PuffLeft(long pid, bool munin, string why)
        {
            Left l;
            if (!LeftFrom.TryGetValue(Who(pid, munin), out l)) return;
            LeftFrom.Remove(Who(pid, munin));
            Puff(l.Bird, munin, why);
        }

        internal static bool FreshDone { get { return ZNet.instance != null && _backFor == ZNet.instance; } }

        /// <summary>
        /// Runs once per ZNet instance, i.e. once per joined session. Ravens still marked as
        /// sitting from before go back on the shoulder with no payment and no message, and their
        /// seats are not freed here.
        /// </summary>
        private static void BackOnLoad(Player p)
        {
            if (ZNet.instance == null || _backFor == ZNet.instance) return;
            _backFor = ZNet.instance;
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(Mine(p)))
            {
                bool m;
                if (On(it) && RavenItem.IsRaven(it, out m)) Leave(null, it, m, "", false);     // a new session: back on the shoulder, nothing charged
            }
        }

        /// <summary>Whether a player is online right now, the local one included.</summary>
        internal static bool Online(long uid)
        {
            // The player list is refreshed at most once a second.
            if (Time.time - _onlineAt > 1f)
            {
                _onlineAt = Time.time; _online.Clear();
                if (ZNet.instance != null) foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList()) _online.Add(pi.m_characterID.UserID);
            }
            Player lp = Player.m_localPlayer;
            if (lp != null && uid == lp.GetZDOID().UserID) return true;
            // An empty list, or an occupant with no saved account (0), counts as online.
            return _online.Count == 0 || uid == 0L || _online.Contains(uid);   // no list / no saved id: count everyone
        }

        private static readonly HashSet<long> _online = new HashSet<long>();
        private static float _onlineAt = -1f;
        private static readonly Dictionary<long, Left> LeftFrom = new Dictionary<long, Left>();

        /// <summary>Seconds a bird left behind waits to be taken over before it vanishes in a puff.</summary>
        internal static float HandOver = 8f;

        private sealed class Left
        {
            internal Vector3 Pos;
            internal Quaternion Rot;
            internal float At;
            internal GameObject Bird;
        }

        /// <summary>A bird vanishes at once in a puff.</summary>
        internal static void Puff(GameObject bird, bool munin, string why)
        {
            if (bird == null) return;
            if (!string.IsNullOrEmpty(why)) Log(Plugin.RavenName(munin) + " gone in a puff: " + why);
            Raven t = Shoulder.Template(munin);
            if (t != null && t.m_despawnEffect != null) t.m_despawnEffect.Create(bird.transform.position, bird.transform.rotation, null, 0.6f, -1, default(ZDOID));
            UnityEngine.Object.Destroy(bird);
        }

        /// <summary>A seat's record: player, raven, level and token, then, if present, name, account,
        /// facing, grammatical gender and voice.</summary>
        internal static Occupant Parse(string raw)
        {
            // Fewer than four fields is no occupant. Unreadable numbers stay 0, and a voice field
            // that can't be read is -1.
            if (string.IsNullOrEmpty(raw)) return null;
            string[] f = raw.Split(new[] { '|' });
            if (f.Length < 4) return null;
            Occupant o = new Occupant();
            long.TryParse(f[0], out o.Pid);
            o.Munin = f[1] == "1";
            int.TryParse(f[2], out o.Level);
            o.Token = f[3];
            o.Name = f.Length > 4 ? f[4] : "";
            if (f.Length > 5) long.TryParse(f[5], out o.Uid);
            o.Flip = f.Length > 6 && f[6] == "1";
            o.Female = f.Length > 7 && f[7] == "1";
            if (f.Length > 8 && !int.TryParse(f[8], out o.Voice)) o.Voice = -1;
            o.Raw = raw;
            return o;
        }

        internal sealed class Occupant
        {
            internal long Pid, Uid;
            internal bool Munin;
            internal int Level;
            internal string Token = "", Name = "";
            internal string Raw = "";          // the record as the perch keeps it
            internal bool Flip;                // sits turned around
            internal bool Female;              // the owner's grammatical gender
            internal int Voice = -1;             // the voice picked (-1: none)
        }

        // One key per player and raven.
        private static long Who(long pid, bool munin) { return pid * 2L + (munin ? 1 : 0); }

        internal static void NoteLeft(long pid, bool munin, Vector3 pos, Quaternion rot, GameObject bird)
        {
            Left old;
            // A new note replaces the old one, and the old bird is destroyed unless it is the same
            // object.
            if (LeftFrom.TryGetValue(Who(pid, munin), out old) && old.Bird != null && old.Bird != bird) UnityEngine.Object.Destroy(old.Bird);
            LeftFrom[Who(pid, munin)] = new Left { Pos = pos, Rot = rot, At = Time.time, Bird = bird };
        }

        internal static void Sweep()
        {
            // Checks once a second. Birds left longer than HandOver (8 s) vanish in a puff, and
            // their notes go.
            if (Time.time < _sweepAt || LeftFrom.Count == 0) return;
            _sweepAt = Time.time + 1f;
            List<long> gone = null;
            foreach (KeyValuePair<long, Left> kv in LeftFrom)
                if (Time.time - kv.Value.At > HandOver) { if (gone == null) gone = new List<long>(); gone.Add(kv.Key); }
            if (gone == null) return;
            foreach (long k in gone)
            {
                Left l = LeftFrom[k];
                Puff(l.Bird, (k & 1) == 1, "nobody took it over in " + HandOver + " s");
                LeftFrom.Remove(k);
            }
        }

        // For the log: why no perch was found for a raven.
        internal static string NoPerchWhy(Player pl, bool munin)
        {
            if (pl == null) return "no player";
            int n = 0; float near = float.MaxValue;
            foreach (PerchView v in PerchView.All)
            {
                if (v == null || v.SeatOf(pl.GetPlayerID(), munin) < 0) continue;
                n++; near = Mathf.Min(near, Vector3.Distance(v.transform.position, pl.transform.position));
            }
            return n > 0 ? "no left-from note; its seat " + Mathf.RoundToInt(near) + " m off (reach " + Reach + ")" : "no left-from note, no seat of it on a loaded perch";
        }

        /// <summary>Where a called raven starts from: a bird left behind a moment ago (handed to the caller, who
        /// keeps or destroys it), the place it was left at, or the player's own seat on a perch in reach.
        /// False when there is none of these.</summary>
        internal static bool TakeFrom(Player pl, bool munin,
                                              out Vector3 pos, out Quaternion rot, out Vector3 vel, out GameObject bird)
        {
            pos = Vector3.zero; rot = Quaternion.identity; vel = Vector3.zero; bird = null;
            if (pl == null) return false;
            long pid = pl.GetPlayerID();
            Left l;
            if (LeftFrom.TryGetValue(Who(pid, munin), out l))
            {
                LeftFrom.Remove(Who(pid, munin));
                bool fresh = Time.time - l.At < HandOver;
                if (l.Bird != null)
                {
                    pos = l.Bird.transform.position; rot = l.Bird.transform.rotation;
                    PerchFlight pf = l.Bird.GetComponent<PerchFlight>(); if (pf != null) vel = pf.AirVel;
                    // The caller now owns the bird.
                    if (fresh) { bird = l.Bird; return true; }                // the caller takes it up
                    UnityEngine.Object.Destroy(l.Bird); vel = Vector3.zero;
                }
                else { pos = l.Pos; rot = l.Rot; }
                // A note without a bird answers only while fresh. A stale one falls through to the
                // seats.
                if (fresh) return true;
            }
            foreach (PerchView v in PerchView.All)
            {
                int s = v.SeatOf(pid, munin);
                if (s >= 0 && Vector3.Distance(v.transform.position, pl.transform.position) <= Reach
                    && (pl != Player.m_localPlayer || HasToken(pl, v.At(s).Token)))
                { pos = v.Give(s, out rot, out bird);
                    PerchFlight pf = bird != null ? bird.GetComponent<PerchFlight>() : null;
                    if (pf != null) vel = pf.AirVel;
                    return true; }
            }
            return false;
        }

        // --- flight ------------------------------------------------------------------------------

        /// <summary>The bird sitting on a seat of this player's raven, nearest within reach; null if none.</summary>
        internal static GameObject SittingBird(Player pl, bool munin, float reach)
        {
            if (pl == null) return null;
            long pid = pl.GetPlayerID();
            GameObject best = null; float bd = reach * reach;
            foreach (PerchView v in PerchView.All)
            {
                if (v == null) continue;
                int s = v.SeatOf(pid, munin);
                // Hidden seats have no bird to fly from.
                GameObject b = s >= 0 && !v.IsHidden(s) ? v.BirdAt(s) : null;
                if (b == null) continue;
                float d = (b.transform.position - pl.transform.position).sqrMagnitude;
                if (d <= bd) { bd = d; best = b; }
            }
            return best;
        }

        /// <summary>The nearest perch and seat in reach held by this player's raven; hidden seats don't count,
        /// and for the local player only seats whose token is his.</summary>
        internal static bool Target(Player pl, bool munin, out PerchView view, out int seat)
        {
            view = null; seat = -1;
            if (pl == null) return false;
            long pid = pl.GetPlayerID();
            float best = Reach;
            foreach (PerchView v in PerchView.All)
            {
                int s = v.SeatOf(pid, munin);
                if (s < 0 || v.IsHidden(s)) continue;
                // Same token rule as TakeFrom, so a shoulder bird never flies to a seat the perch
                // keeps from an earlier sitting.
                if (pl == Player.m_localPlayer && !HasToken(pl, v.At(s).Token)) continue;
                float d = Vector3.Distance(v.transform.position, pl.transform.position);
                if (d <= best) { best = d; view = v; seat = s; }
            }
            return view != null;
        }

        /// <summary>Send a shoulder bird flying to its seat on a perch. False when it has no seat in reach.</summary>
        internal static bool FlyTo(GameObject g, ShoulderPin pin, ShoulderLife life, bool munin)
        {
            Player pl = pin != null ? pin.Player : null;
            PerchView view; int seat;
            if (!Target(pl, munin, out view, out seat)) return false;
            PerchFlight fl = g.AddComponent<PerchFlight>();
            fl.View = view; fl.Seat = seat; fl.Munin = munin; fl.Owner = pl; fl.Pin = pin; fl.Life = life;
            fl.Motor = RavenMotor.Of(g, munin, pl);
            bool air = fl.Motor != null && fl.Motor.Airborne;       // already in the air: no wait before take-off
            // A bird already airborne leaves at once and is unpinned from the shoulder. One on the
            // shoulder waits ShoulderFlyOff.Delay first.
            fl.Wait = air ? 0f : ShoulderFlyOff.Delay;
            AnimDirector.Take(g, RavenAct.FlyOff, fl, "flies to a perch");
            if (air && pin != null) pin.enabled = false;
            view.Incoming(seat, fl);
            return true;
        }

        /// <summary>Turn a bird already flying off towards its seat on a perch instead. False when it has no seat in reach.</summary>
        internal static bool Redirect(ShoulderFlyOff fly, Player owner, bool munin, ShoulderLife life, RavenMotor motor)
        {
            PerchView view; int seat;
            if (!Target(owner, munin, out view, out seat)) return false;
            // The fly-off's hold on the animation is released before the perch flight takes it, so
            // the two never hold the bird at once.
            AnimDirector.Release(fly.gameObject, fly);
            PerchFlight fl = fly.gameObject.AddComponent<PerchFlight>();
            fl.View = view; fl.Seat = seat; fl.Munin = munin; fl.Owner = owner; fl.Life = life; fl.Motor = motor;
            // Wait 0 plus Launched: the flight continues from where the bird is, with no take-off.
            fl.Wait = 0;                                                        // from where he is, now
            fl.Launched();
            AnimDirector.Take(fly.gameObject, RavenAct.FlyOff, fl, "turns to a perch");
            view.Incoming(seat, fl);
            return true;
        }

        internal static float DailyCap = 30f;
        internal static float ComfortStep = 0.1f;       // multiplier per comfort point above 1
        internal static float MaxMul = 3f;
        internal static float ColdMul = 0.2f;
        internal static int ColdComfort = 3;            // below this and not under a roof: cold
        internal static float Reach = 80f;
        internal static float FindRadius = 20f;
        internal static float StartFar = 90f;           // called from farther off: the bird starts this far from the player
        internal static float WallReach = 0.6f;

        private static readonly RaycastHit[] _wallHits = new RaycastHit[8];
        private static float _spawnedAt = -1f;
        private sealed class Spot
        {
            internal ZDOID Zdo;
            internal int Seat;
            internal Vector3 Pos;
            internal string Token;
            internal float PerDay;
            /// <summary>
            /// Compared with the current world id. If either is empty, the check is skipped.
            /// </summary>
            internal string World = "";       // the world it was left in: a perch built there is not one here
        }
    }
}
