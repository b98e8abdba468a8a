/*
 * Turns model files into buildable raven pieces (perches, guard perches, nests, trees, feeders,
 * raven tables, settlement hearts and story buildings), registers them with the scene and the
 * hammer, and then runs the local player's side of ravens sitting on them. Sit sends an occupant
 * record to a perch and keeps a Pending entry; Confirm, run from Tick, writes the seat into the
 * raven item's custom data once the perch's record shows the same token. Every five seconds Tick
 * charges the seated birds and calls them back when their seat is lost. CallFar and CallBack
 * release seats, and Leave strips the item's keys. Routed RPCs free seats and carry speech between
 * peers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Perches, nests, feeders, raven tables, settlement hearts and story buildings, built as
    // pieces from the game's own parts (built-in models and, on the host, the Workshop's files).
    // Which ravens sit on a piece is kept in its ZDO, one key per seat; the spot a bird sits at
    // is kept in the raven item's custom data.
    internal static class Perches
    {
        /// <summary>
        /// Values of a model's Use that choose which kind of piece is built from it. Perch and
        /// guard both count as perches for IsPerchUse and share the perch prefab prefix.
        /// </summary>
        internal const string Use = "perch";
        internal const string GuardUse = "guard";
        internal const string FeederUse = "feeder";
        internal const string DefaultCost = "Wood:10";
        /// <summary>
        /// MulKey, PerchKey, AtKey, DayKey and GotKey are keys in the raven item's custom data:
        /// comfort multiplier, seat record, clock of the last charge, today's gain as "day|amount",
        /// and gain on this sitting. EnvKey is read from the perch's ZDO as "roof|comfort".
        /// </summary>
        internal const string MulKey = "RavenWatch_perchMul";
        internal const string EnvKey = "RavenWatch_env";
        internal const string PerchKey = "RavenWatch_perch";
        internal const string AtKey = "RavenWatch_perchAt";
        internal const string DayKey = "RavenWatch_perchDay";
        internal const string GotKey = "RavenWatch_perchGot";
        /// <summary>
        /// Routed RPC names. RegisterRpcs binds Gone, Say and TalkHere; the argument types it
        /// registers must match those passed to InvokeRoutedRPC.
        /// </summary>
        internal const string RpcSeat = "RavenWatch_PerchSeat";
        internal const string RpcGone = "RavenWatch_PerchGone";
        internal const string RpcSay = "RavenWatch_PerchSay";
        internal const string RpcTalkHere = "RavenWatch_PerchTalk";
        internal const string TableUse = "station";
        internal const string NestUse = "nest";
        internal const string TreeUse = "tree";
        internal const string HeartUse = "heart";
        internal const string StoryUse = "story";
        /// <summary>
        /// Where a bird was called from, as FromKind decides: a perch, a free spot (PerDay 0) or a
        /// nest. It picks the wording of the return message and of the gain line.
        /// </summary>
        private const int FromPerch = 0, FromSpot = 1, FromNest = 2;
        internal const string LeadMode = "lead";
        /// <summary>
        /// MoveWait is how long a move order waits for its bird to leave the old seat. SameSpot is
        /// the distance under which a building target counts as the place the bird already sits.
        /// </summary>
        private const float MoveWait = 6f;
        private const float SameSpot = 1.2f;

        internal static float PerchHealth = 2000f;
        internal static float GuardHealth = 4000f;
        internal static bool FilesWanted;
        /// <summary>
        /// Read through reflection when ZNet.instance is not there yet, so OwnWorld can still tell
        /// a server process; any failure counts as not the server.
        /// </summary>
        private static readonly System.Reflection.FieldInfo IsServerField
            = AccessTools.Field(typeof(ZNet), "m_isServer");
        /// <summary>
        /// Charging tunables: DailyCap is the default gain a seat gives per game day; Mul uses
        /// ComfortStep, MaxMul, ColdMul and ColdComfort; Reach caps how far a seat may be for a
        /// returning bird to start from it.
        /// </summary>
        internal static float DailyCap = 30f;
        internal static float ComfortStep = 0.1f;
        internal static float MaxMul = 3f;
        internal static float ColdMul = 0.2f;
        internal static int ColdComfort = 3;
        internal static float Reach = 80f;
        /// <summary>
        /// Seat key strings for seats 0 to 3 are made once; SeatKey builds others when asked.
        /// </summary>
        private static readonly string[] SeatKeys = { "RavenWatch_seat0", "RavenWatch_seat1", "RavenWatch_seat2", "RavenWatch_seat3" };
        /// <summary>
        /// Behaviours a story model can ask for by its script name; "hearth" adds LocHearth to the
        /// built root.
        /// </summary>
        internal static readonly Dictionary<string, Action<GameObject>> Scripts
            = new Dictionary<string, Action<GameObject>> { { "hearth", g => g.AddComponent<LocHearth>() } };
        /// <summary>
        /// Defs holds plain and guard perches, and each other list holds one kind. All holds every
        /// def, and ByPrefab maps a prefab name to its Def, the spot included.
        /// </summary>
        internal static readonly List<Def> Defs = new List<Def>();
        internal static readonly List<Def> Tables = new List<Def>();
        internal static readonly List<Def> Nests = new List<Def>();
        internal static readonly List<Def> Trees = new List<Def>();
        internal static readonly List<Def> Feeders = new List<Def>();
        internal static readonly List<Def> Hearts = new List<Def>();
        internal static readonly List<Def> Stories = new List<Def>();
        private static readonly List<Def> All = new List<Def>();
        private static readonly Dictionary<string, Def> ByPrefab = new Dictionary<string, Def>();
        /// <summary>
        /// _holder is an inactive parent kept across scene loads, so the built prefabs stay
        /// inactive templates. _loaded guards LoadDefs, and _spot/_spotDef are the shared free-spot
        /// prefab.
        /// </summary>
        private static GameObject _holder;
        private static bool _loaded;
        private static GameObject _spot;
        private static Def _spotDef;
        /// <summary>
        /// Baked caches tinted or glowing materials by source and look. _mine is the one list that
        /// Mine clears and refills on every call.
        /// </summary>
        private static readonly Dictionary<string, Material> Baked = new Dictionary<string, Material>();
        private static System.Collections.Generic.List<ItemDrop.ItemData> _mine
            = new System.Collections.Generic.List<ItemDrop.ItemData>(4);
        /// <summary>
        /// While _together is on, Leave stores bird, gain and origin here instead of showing a
        /// message, and SayTogether later shows one message for all of them.
        /// </summary>
        private static bool _together;
        private static readonly List<bool> _togetherMunin = new List<bool>(2);
        private static readonly List<int> _togetherGot = new List<int>(2);
        private static readonly List<int> _togetherFrom = new List<int>(2);
        /// <summary>
        /// Seat requests sent to perches and not yet confirmed by their records; also used to
        /// reserve seats and to answer HasToken.
        /// </summary>
        private static readonly List<Pending> _pending = new List<Pending>(2);
        internal static bool ForScene;
        /// <summary>
        /// FindRadius bounds the search for a perch to sit on. StartFar is the farthest a called
        /// bird starts from the player when its perch is not loaded.
        /// </summary>
        internal static float FindRadius = 20f;
        internal static float StartFar = 90f;
        /// <summary>
        /// Reused raycast buffers; only the first 16 hits of a sight line are examined.
        /// </summary>
        private static readonly RaycastHit[] _seenHits = new RaycastHit[16];
        /// <summary>
        /// Time of the last order for each bird (0 Hugin, 1 Munin). The start value lies far enough
        /// back that the first order passes OrderGap.
        /// </summary>
        private static readonly float[] _orderAt = { -9f, -9f };
        internal static float OrderGap = 1.5f;
        /// <summary>
        /// A deferred move for each bird. Moving is set while MoveOn replays one, so WhyNot skips
        /// the arrived and free checks.
        /// </summary>
        private static readonly Move[] Moves = new Move[2];
        private static bool Moving;
        internal static float WallReach = 0.6f;
        private static readonly RaycastHit[] _wallHits = new RaycastHit[8];
        private static int _wallMask;
        /// <summary>
        /// _nextCharge spaces Tick's five-second work, _spawnedAt gates Ready, and Misses counts,
        /// per seat token, successive checks that found no perch ZDO near a loaded spot.
        /// </summary>
        private static float _nextCharge;
        private static float _spawnedAt = -1f;
        private static readonly Dictionary<string, int> Misses = new Dictionary<string, int>();
        /// <summary>
        /// _backFor is the world instance BackOnLoad has handled. _online caches peer user ids for
        /// a second. LeftFrom holds, per player and bird, where a called bird starts; HandOver is
        /// how long such a note stays usable.
        /// </summary>
        private static ZNet _backFor;
        private static readonly HashSet<long> _online = new HashSet<long>();
        private static float _onlineAt = -1f;
        private static readonly Dictionary<long, Left> LeftFrom = new Dictionary<long, Left>();
        internal static float HandOver = 8f;
        private static float _sweepAt;

        /// <summary>
        /// One buildable piece kind. It holds the model's text and cost, PerDay as the seat's daily
        /// gain cap, Station as the crafting station needed, Wall for wall mounting, Pose and Stand
        /// for sitters, Built as the prefab made from it, and a flag for its kind.
        /// </summary>
        internal sealed class Def
        {
            internal string Id, Name, Note, Cost, Prefab;
            internal float PerDay;
            internal string Station;
            internal bool Wall;
            internal WsModel Model;
            internal float[] Pose, Stand;
            internal GameObject Built;
            internal bool IconDone;
            internal bool Table, Nest, Tree, Guard, Feeder, Heart, Story;
            internal string Script = "";
            internal float Feed = 1f;
        }
        /// <summary>
        /// Spot is a parsed PerchKey record, Pending a seat request waiting for its echo, Move a
        /// deferred re-seat, and Left a called bird's start place and body.
        /// </summary>
        private sealed class Spot { internal ZDOID Zdo; internal int Seat; internal Vector3 Pos; internal string Token; internal float PerDay; internal string World = ""; }
        private sealed class Pending { internal PerchView View; internal ZDOID Zdo; internal int Seat; internal string Token; internal ItemDrop.ItemData Item; internal bool Munin; internal float Until; internal string Mode = ""; }
        private sealed class Move { internal SitHere.Target T; internal float Until; internal bool Free; internal Vector3 At; internal Quaternion Rot; }
        private sealed class Left { internal Vector3 Pos; internal Quaternion Rot; internal float At; internal GameObject Bird; }
        /// <summary>
        /// A seat's record as Parse reads it. Home is true when the bird was left there with a
        /// mode; Raw keeps the whole first line for RequestTurn.
        /// </summary>
        internal sealed class Occupant { internal long Pid; internal bool Munin; internal int Level; internal string Token = "", Name = "", Raw = "", Mode = "", Rid = "", Char = ""; internal long Uid; internal bool Flip, Female; internal int Voice = -1, Timbre = -1; internal bool Home { get { return Mode.Length > 0; } } }

        internal static bool IsPerchUse(string use)
        {
            return use == Use || use == GuardUse;
        }

        // The Workshop's files are read only where this process runs the world.
        internal static bool FromFiles { get { return FilesWanted && OwnWorld(); } }
        /// <summary>
        /// Uses ZNet.IsServer once the net object exists, and before that the reflected field.
        /// </summary>
        private static bool OwnWorld()
        {
            if (ZNet.instance != null)
                return ZNet.instance.IsServer();
            try { return IsServerField != null && (bool)IsServerField.GetValue(null); }
            catch (Exception) { return false; }
        }

        internal static string SeatKey(int i)
        {
            // Seats above 3 get the same key pattern, built at call time.
            return i >= 0 && i < SeatKeys.Length ? SeatKeys[i] : "RavenWatch_seat" + i;
        }

        internal static Def DefOf(string prefab)
        {
            Def d;
            return prefab != null && ByPrefab.TryGetValue(prefab, out d) ? d : null;
        }

        internal static void Log(string s)
        {
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Perches: " + s);
        }

        // A prefab id from a model's name: Ukrainian letters transliterated, the rest joined by '_'.
        internal static string IdFor(string name)
        {
            // Example: "Жердина 2" lowers to "жердина 2", the letters map to "zherdyna", the space
            // becomes '_' and '2' stays, giving "zherdyna_2". A run of other characters gives one
            // '_', never a leading one, and a trailing one is trimmed. A name with nothing usable
            // gives "perch".
            string[] from = { "а", "б", "в", "г", "ґ", "д", "е", "є", "ж", "з", "и", "і", "ї", "й", "к", "л", "м", "н", "о", "п", "р", "с", "т", "у", "ф", "х", "ц", "ч", "ш", "щ", "ь", "ю", "я", "'", "’" };
            string[] to = { "a", "b", "v", "h", "g", "d", "e", "ie", "zh", "z", "y", "i", "i", "i", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "iu", "ia", "", "" };
            StringBuilder sb = new StringBuilder();
            string lower = (name ?? "").ToLowerInvariant();
            foreach (char ch in lower)
            {
                int at = Array.IndexOf(from, ch.ToString());
                if (at >= 0)
                    sb.Append(to[at]);
                else if (ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9')
                    sb.Append(ch);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '_')
                    sb.Append('_');
            }
            string id = sb.ToString().Trim('_');
            return id.Length > 0 ? id : Use;
        }

        private static void LoadDefs()
        {
            // Loads only once; Register clears _loaded when it needs a reload.
            if (_loaded)
                return;
            _loaded = true;
            Defs.Clear();
            Tables.Clear();
            Nests.Clear();
            Trees.Clear();
            Feeders.Clear();
            Hearts.Clear();
            Stories.Clear();
            All.Clear();
            ByPrefab.Clear();
            // Built-in models are embedded resources whose names start with "RavenWatch.perches.".
            // An exception stops reading further resources but keeps the models already read, and
            // file models are still added.
            List<WsModel> models = new List<WsModel>();
            try
            {
                System.Reflection.Assembly asm = typeof(Perches).Assembly;
                foreach (string res in asm.GetManifestResourceNames())
                {
                    if (!res.StartsWith("RavenWatch.perches.", StringComparison.Ordinal))
                        continue;
                    using (Stream stream = asm.GetManifestResourceStream(res))
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        WsModel model = WsFiles.FromText(reader.ReadToEnd());
                        model.File = res;
                        models.Add(model);
                    }
                }
            }
            catch (Exception e)
            {
                Log("built-in models: " + e.Message);
            }
            // File models come after built-ins, so a file model with the same prefab replaces the
            // built-in one in ByPrefab and in every list.
            if (FromFiles)
                foreach (string file in WsFiles.List())
                {
                    WsModel model = WsFiles.Load(file);
                    if (model != null)
                        models.Add(model);
                }
            foreach (WsModel m in models)
            {
                bool table = m.Use == TableUse;
                bool nest = m.Use == NestUse;
                bool tree = m.Use == TreeUse;
                bool guard = m.Use == GuardUse;
                bool feeder = m.Use == FeederUse;
                bool heart = m.Use == HeartUse;
                bool story = m.Use == StoryUse;
                // Models with other uses are skipped. Perches, guards, nests and trees also need
                // at least one seat part.
                if (!IsPerchUse(m.Use) && !table && !nest && !tree && !feeder && !heart && !story)
                    continue;
                if (!table && !feeder && !heart && !story && m.Seats == 0)
                {
                    Log(m.Name + ": no raven seat, left out");
                    continue;
                }
                Def d = new Def
                {
                    Table = table,
                    Nest = nest,
                    Tree = tree,
                    Guard = guard,
                    Feeder = feeder,
                    Heart = heart,
                    Story = story,
                    Feed = m.Feed > 0f ? m.Feed : 1f,
                    Script = m.Script ?? "",
                    Id = string.IsNullOrEmpty(m.Id) ? IdFor(m.Name) : m.Id
                };
                // Prefab is the kind's prefix plus Id: a nest with Id "oak" becomes
                // "RavenWatch_nest_oak". Guards fall through to the perch prefix.
                d.Prefab = (table ? "RavenWatch_table_" : nest ? "RavenWatch_nest_" : tree ? "RavenWatch_tree_" : feeder ? "RavenWatch_feeder_" : heart ? "RavenWatch_heart_" : story ? "RavenWatch_story_" : "RavenWatch_perch_") + d.Id;
                d.Name = m.Name;
                d.Note = m.Note;
                d.Cost = string.IsNullOrEmpty(m.Cost) ? DefaultCost : m.Cost;
                d.Model = m;
                d.Pose = m.Pose;
                d.Stand = m.Stand;
                // Defaults: PerDay becomes DailyCap, Cost ten wood, and Station the workbench.
                d.PerDay = m.PerDay > 0f ? m.PerDay : DailyCap;
                d.Wall = m.Wall;
                d.Station = string.IsNullOrEmpty(m.Station) ? "piece_workbench" : m.Station;
                Def old;
                // A duplicate prefab first drops the older Def from every list, so no list ever
                // holds two defs for one prefab.
                if (ByPrefab.TryGetValue(d.Prefab, out old))
                {
                    Defs.Remove(old);
                    Tables.Remove(old);
                    Nests.Remove(old);
                    Trees.Remove(old);
                    Feeders.Remove(old);
                    Hearts.Remove(old);
                    Stories.Remove(old);
                    All.Remove(old);
                }
                ByPrefab[d.Prefab] = d;
                (table ? Tables : nest ? Nests : tree ? Trees : feeder ? Feeders : heart ? Hearts : story ? Stories : Defs).Add(d);
                All.Add(d);
            }
            Log(Defs.Count + " perch model(s), " + Tables.Count + " raven table(s), " + Nests.Count + " nest(s), " + Feeders.Count + " feeder(s)" + (FromFiles ? " (with the Workshop's files)" : ""));
        }

        private static int PieceLayer
        {
            // Falls back to layer 0 when the game has no "piece" layer.
            get { int l = LayerMask.NameToLayer("piece"); return l < 0 ? 0 : l; }
        }

        internal static void Register(ZNetScene scene)
        {
            // When files are in use, a second Register destroys every built prefab and reloads the
            // defs, so edited models are rebuilt. With built-ins only, the prefabs from the first
            // build are kept.
            if (FromFiles && _loaded)   // the book was edited: rebuild from the new files
            {
                foreach (Def d in All)
                    if (d.Built != null)
                        UnityEngine.Object.Destroy(d.Built);
                _loaded = false;
            }
            LoadDefs();
            if (scene == null || All.Count == 0)
                return;
            if (_holder == null)
            {
                _holder = new GameObject("RavenWatch_Perches");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            foreach (Def d in All)
                try
                {
                    // Each Def is built once and reused on later Register calls; a def whose build
                    // failed is tried again.
                    if (d.Built == null)
                        d.Built = Build(d, scene);
                    if (d.Built == null)
                        continue;
                    // The prefab is also put into the scene's private map keyed by the stable hash
                    // of its name, read through Traverse, so the scene can look it up by hash as
                    // well as by list.
                    int hash = d.Prefab.GetStableHashCode();
                    if (!scene.m_prefabs.Contains(d.Built))
                        scene.m_prefabs.Add(d.Built);
                    var named = Traverse.Create(scene).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
                    if (named != null)
                        named[hash] = d.Built;
                }
                catch (Exception e)
                {
                    Log(d.Name + ": " + e);
                }
            // The spot and the hammer setup still run when a def failed; each failure is only
            // logged.
            try { BuildSpot(scene); }
            catch (Exception e) { Log("spot: " + e); }
            Hammer();
        }

        private static void BuildSpot(ZNetScene scene)
        {
            if (_spot == null)
            {
                // The spot is a bare, non-persistent networked seat with one seat child, no model
                // and PerDay 0. Ravens sent to a free place sit on one of these.
                Def def = new Def { Id = "spot", Name = Lang.T("Місце"), Prefab = "RavenWatch_Spot", PerDay = 0f };
                GameObject b = new GameObject(def.Prefab);
                b.transform.SetParent(_holder.transform, false);
                ZNetView view = b.AddComponent<ZNetView>();
                view.m_persistent = false;
                GameObject s = new GameObject("seat_0");
                s.transform.SetParent(b.transform, false);
                ByPrefab[def.Prefab] = def;
                b.AddComponent<PerchView>();
                b.AddComponent<SpotFollow>();
                def.Built = b;
                _spot = b;
                _spotDef = def;
            }
            // Put back each time because LoadDefs clears ByPrefab.
            ByPrefab[_spotDef.Prefab] = _spotDef;
            if (!scene.m_prefabs.Contains(_spot))
                scene.m_prefabs.Add(_spot);
            var named = Traverse.Create(scene).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            if (named != null)
                named["RavenWatch_Spot".GetStableHashCode()] = _spot;
        }

        internal static bool OnSpot(ItemDrop.ItemData item)
        {
            var s = Where(item);
            // A seat record with PerDay 0 or below belongs to a free spot, not a perch.
            return s != null && s.PerDay <= 0;
        }

        // Puts the pieces into the hammer's build table (stale ones out) and gives them their cost.
        internal static void Hammer()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
                return;
            // The hammer's piece list loses null entries, pieces of a known prefab whose object is
            // not the current Built, and unknown pieces with one of the perch, table, nest,
            // feeder, heart or story prefixes.
            GameObject hammer = db.GetItemPrefab("Hammer");
            ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
            if (table != null)
                table.m_pieces.RemoveAll(g =>
                {
                    if (g == null)
                        return true;
                    Def def = DefOf(g.name);
                    if (def != null)
                        return def.Built != g;
                    return g.name.StartsWith("RavenWatch_perch_", StringComparison.Ordinal)
                        || g.name.StartsWith("RavenWatch_table_", StringComparison.Ordinal)
                        || g.name.StartsWith("RavenWatch_nest_", StringComparison.Ordinal)
                        || g.name.StartsWith("RavenWatch_feeder_", StringComparison.Ordinal)
                        || g.name.StartsWith("RavenWatch_heart_", StringComparison.Ordinal)
                        || g.name.StartsWith("RavenWatch_story_", StringComparison.Ordinal);
                });
            foreach (Def d in All)
            {
                // Trees are never put into the hammer's table.
                if (d.Built == null || d.Tree)
                    continue;
                Piece piece = d.Built.GetComponent<Piece>();
                if (d.Story)
                {
                    piece.m_resources = new Piece.Requirement[0];
                    // Story pieces cost nothing and are listed only where Blueprint.Root exists as
                    // a folder; elsewhere they are taken out.
                    bool author = StoryAuthor;
                    if (table != null && author && !table.m_pieces.Contains(d.Built))
                        table.m_pieces.Add(d.Built);
                    if (table != null && !author)
                        table.m_pieces.Remove(d.Built);
                    continue;
                }
                // Requirements are rebuilt only when they are missing or shorter than the cost
                // string's entry count, so a list that already has as many entries is kept.
                if (piece.m_resources == null || piece.m_resources.Length < CostCount(d.Cost))
                    piece.m_resources = Costs(db, d.Cost);
                if (table != null && !table.m_pieces.Contains(d.Built))
                    table.m_pieces.Add(d.Built);
            }
        }

        internal static bool StoryAuthor
        {
            get { return Directory.Exists(Blueprint.Root); }
        }

        private static int CostCount(string cost)
        {
            // Uses the same separators as Costs but counts entries whether or not the items exist.
            return (cost ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        // "Item:amount" entries; ten wood when none of them is an item of the game.
        internal static Piece.Requirement[] Costs(ObjectDB db, string cost)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            // Example: "Wood:10, Stone:5" gives ten wood and five stone. A missing or unreadable
            // amount becomes 1, an unknown item is logged and skipped, and if nothing is left, ten
            // wood is used when the game has wood.
            foreach (string entry in (cost ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = entry.Split(':');
                int amount = 1;
                if (kv.Length > 1)
                    int.TryParse(kv[1], out amount);
                GameObject prefab = db.GetItemPrefab(kv[0]);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Log("cost: no item " + kv[0]);
                    continue;
                }
                list.Add(new Piece.Requirement { m_resItem = drop, m_amount = Mathf.Max(1, amount), m_recover = true });
            }
            if (list.Count == 0 && db.GetItemPrefab("Wood") != null)
                list.Add(new Piece.Requirement { m_resItem = db.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10, m_recover = true });
            return list.ToArray();
        }

        private static GameObject Build(Def d, ZNetScene scene)
        {
            // The root is a persistent networked piece on the piece layer under the inactive
            // holder, so it stays a template until the scene spawns copies.
            GameObject root = new GameObject(d.Prefab);
            root.transform.SetParent(_holder.transform, false);
            root.layer = PieceLayer;
            ZNetView view = root.AddComponent<ZNetView>();
            view.m_persistent = true;
            Piece piece = root.AddComponent<Piece>();
            piece.m_name = Lang.W(d.Name);
            // Descriptions by kind; the first match wins, in the order story, heart, nest, feeder,
            // guard, table, plain perch. Each is formatted through Lang with live values such as
            // ranges, costs and the feeder's multiplier.
            if (d.Story)
                piece.m_description = Lang.T(string.IsNullOrEmpty(d.Note) ? "Сюжетна будівля." : d.Note.TrimEnd('.') + ".")
                    + "\n<color=#e0b860>" + Lang.T("Сюжетна будівля Зали Варти: лише для автора, гравці її не будують.") + "</color>";
            else if (d.Heart)
                piece.m_description = Lang.WordF("rw_piece_" + d.Id + "_desc", () => Lang.F(
                    "{0}\nСерце поселення: дай йому назву (Shift+E) — і найманих людей можна буде послати сюди, вони прийдуть самі й оселяться тут (до {1} людей). На дошці (E) — хто тут живе і чого бракує. Ударом не зламати, лише молотом розібрати.",
                    string.IsNullOrEmpty(d.Note) ? Lang.T("Серце оселі.") : Lang.T(d.Note).TrimEnd('.') + ".",
                    10));
            else if (d.Nest)
                piece.m_description = Lang.WordF("rw_piece_" + d.Id + "_desc", () => Lang.F(
                    "{0}\nПосади в гніздо воронів і чекай: коли над ним засяє золото, Одін змилувався — зазирни в чашу внизу. Раз на день він дає доручення, а за виконані — руни.{1}",
                    string.IsNullOrEmpty(d.Note) ? Lang.T("Гніздо для воронів.") : Lang.T(d.Note).TrimEnd('.') + ".",
                    Lang.T("\nСтавиться лише просто неба, не під дахом.")));
            else if (d.Feeder)
                piece.m_description = Lang.WordF("rw_piece_" + d.Id + "_desc", () => Lang.F(
                    "{0}\nСюди кладуть їжу для воронів, що лишились удома на жердинах поруч (до {1} м): Муніну — будь-яке м'ясо, Хугіну — рибу, ягоди, гриби, овочі й страви з них. Що поживніша їжа, то довше ворон ситий. Лише ситий ворон вилітає на ворогів, швидше набирається сили й приносить сюди знахідки; без їжі він полює сам, але лишається голодним, а за кілька днів без годівниці сумує й тратить довіру.{2}",
                    string.IsNullOrEmpty(d.Note) ? Lang.T("Годівниця для воронів.") : Lang.T(d.Note).TrimEnd('.') + ".",
                    Mathf.RoundToInt(Home.FeederReach),
                    d.Feed > 1.001f ? Lang.F("\nЦя годівниця ощадливіша: та сама їжа з неї насичує в {0} раза більше.", Lang.Num(d.Feed, "0.##")) : ""));
            else if (d.Guard)
                piece.m_description = Lang.WordF("rw_piece_" + d.Id + "_desc", () => Lang.F(
                    "{0}\nВорон лишається на ній на варті. Обживається {1} хв, а тоді б'є розлючених ворогів, яких бачить, до {2} м. Б'є із запасу варти, що набирається тут першим (до половини його сили): удар — {3}. Ставлять її надворі: відкрите небо заряду не шкодить. Покликати ворона звідси не можна — лише прийти й забрати.{4}\nВзаємодія — лишити на варті Хугіна, із Shift — Муніна.",
                    string.IsNullOrEmpty(d.Note) ? Lang.T("Вартова жердина.") : Lang.T(d.Note).TrimEnd('.') + ".",
                    Mathf.RoundToInt(Home.SettleSeconds / 60f),
                    Mathf.RoundToInt(Home.GuardRadius),
                    Mathf.RoundToInt(Home.GuardCost),
                    d.Wall ? Lang.T("\nСтавиться на стіну чи стовп.") : ""));
            else if (d.Table)
                piece.m_description = Lang.WordF("rw_piece_" + d.Id + "_desc", () => Lang.F(
                    "{0}\nБіля нього майструють, як за верстаком.",
                    (string.IsNullOrEmpty(d.Note) ? Lang.T("Стіл, за яким роблять речі для воронів.") : Lang.T(d.Note).TrimEnd('.') + ".")
                        + (d.Wall ? Lang.T("\nСтавиться на стіну чи стовп.") : "")));
            else
                piece.m_description = Lang.WordF("rw_piece_" + d.Id + "_desc", () => Lang.F(
                    "{0}\nНа ній ворон відпочиває й набирається сили: до {1} на день, під дахом і в затишку швидше.{2}\nВзаємодія — посадити Хугіна, із Shift — Муніна. {3} — лишити його вдома: там він і стереже, що бачить (до {4} м), але удар коштує дорожче, ніж на вартовій жердині ({5} запасу варти).",
                    string.IsNullOrEmpty(d.Note) ? Lang.T("Жердина для ворона.") : Lang.T(d.Note).TrimEnd('.') + ".",
                    Mathf.RoundToInt(d.PerDay),
                    d.Wall ? Lang.T("\nСтавиться на стіну чи стовп.") : "",
                    RavenKeys.LabelOf("home"),
                    Mathf.RoundToInt(Home.HomeRadius),
                    Mathf.RoundToInt(Home.HomeCost)));
            // Icon is a stored photo for the Id, or else a stock raven icon; Icons may later swap
            // in a rendered one.
            piece.m_icon = IconPhotos.Get(d.Id) ?? AbilityIcons.For("hugin", false);
            // Tables sort under crafting and the rest under furniture; feeders always under
            // furniture, even if marked as a table.
            piece.m_category = d.Table ? Piece.PieceCategory.Crafting : Piece.PieceCategory.Furniture;
            if (d.Feeder)
                piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_usage = (Piece.UsageTagFlags)1073741824;
            if (d.Table && !d.Feeder)
                piece.m_usage |= (Piece.UsageTagFlags)2;
            // Wall models can't be placed on the floor.
            piece.m_notOnFloor = d.Wall;
            // The model's station must be a prefab with a CraftingStation; otherwise the workbench
            // is used, and no station at all when the workbench is missing too.
            GameObject station = scene.GetPrefab(d.Station) ?? scene.GetPrefab("piece_workbench");
            if (station != null && station.GetComponent<CraftingStation>() == null)
            {
                Log(d.Name + ": " + d.Station + " is no crafting station, the workbench instead");
                station = scene.GetPrefab("piece_workbench");
            }
            if (station != null)
                piece.m_craftingStation = station.GetComponent<CraftingStation>();

            GameObject look = new GameObject("new");
            look.transform.SetParent(root.transform, false);
            look.layer = PieceLayer;
            int parts = 0;
            int seats = 0;
            int eats = 0;
            // When a model has its own box parts, its mesh parts get no automatic colliders.
            bool hasBoxes = d.Model.Parts.Exists(x => WsFiles.IsBox(x.Src));
            foreach (WsPart part in d.Model.Parts)
            {
                // Part kinds by Src: "@light" makes a point light; a box name makes a collider
                // named after Src without its first character; "@seat" makes an empty seat marker
                // on the root; anything else copies a game piece's meshes.
                if (part.Src == "@light")
                    MakeLight(look.transform, part);
                else if (WsFiles.IsBox(part.Src))
                {
                    GameObject box = new GameObject(part.Src.Substring(1));
                    box.layer = PieceLayer;
                    box.transform.SetParent(look.transform, false);
                    box.transform.localPosition = part.Pos;
                    box.transform.localRotation = Quaternion.Euler(part.Rot);
                    box.AddComponent<BoxCollider>().size = new Vector3(
                        Mathf.Max(0.02f, Mathf.Abs(part.Scale.x)),
                        Mathf.Max(0.02f, Mathf.Abs(part.Scale.y)),
                        Mathf.Max(0.02f, Mathf.Abs(part.Scale.z)));
                }
                else if (part.Src == "@seat")
                {
                    if (!d.Table)
                    {
                        // Seat markers are named eat_N on feeders and seat_N elsewhere, numbered
                        // in model order; tables get none.
                        GameObject seat = new GameObject(d.Feeder ? "eat_" + eats++ : "seat_" + seats++);
                        seat.transform.SetParent(root.transform, false);
                        seat.transform.localPosition = part.Pos;
                        seat.transform.localRotation = Quaternion.Euler(part.Rot);
                    }
                }
                else if (Part(look.transform, part, !hasBoxes))
                    parts++;
            }
            // A model none of whose mesh parts exist in the game is dropped, even if it has
            // lights, boxes or seats.
            if (parts == 0)
            {
                Log(d.Name + ": none of its parts are in the game");
                UnityEngine.Object.Destroy(root);
                return null;
            }
            // Trees can't be removed with the hammer and are marked distant; they get a PerchView
            // and a TreeView and no WearNTear.
            if (d.Tree)
            {
                piece.m_canBeRemoved = false;
                view.m_distant = true;
                root.AddComponent<PerchView>();
                root.AddComponent<TreeView>();
                Log(d.Name + " built as " + d.Prefab + ": " + parts + " parts (a raven tree)");
                return root;
            }
            // Story pieces take the chair's placement effect, get a PerchView only when they have
            // seats, and run an optional behaviour from Scripts by name.
            if (d.Story)
            {
                piece.m_category = Piece.PieceCategory.Misc;
                GameObject chair = scene.GetPrefab("piece_chair") ?? scene.GetPrefab("woodiron_pole");
                Piece chairPiece = chair != null ? chair.GetComponent<Piece>() : null;
                if (chairPiece != null)
                    piece.m_placeEffect = chairPiece.m_placeEffect;
                if (seats > 0)
                    root.AddComponent<PerchView>();
                if (d.Script.Length > 0)
                {
                    Action<GameObject> script;
                    if (Scripts.TryGetValue(d.Script, out script))
                        script(root);
                    else
                        Log(d.Name + ": no behaviour «" + d.Script + "» in this build (script:)");
                }
                Log(d.Name + " built as " + d.Prefab + ": " + parts + " parts" + (seats > 0 ? ", " + seats + " seat(s)" : "") + " (a building of the story)");
                return root;
            }
            // Hearts get NpcHeart in place of WearNTear; NpcHeart.Prepare finishes them from the
            // look and the scene.
            if (d.Heart)
            {
                GameObject chair = scene.GetPrefab("piece_chair") ?? scene.GetPrefab("woodiron_pole");
                Piece chairPiece = chair != null ? chair.GetComponent<Piece>() : null;
                if (chairPiece != null)
                    piece.m_placeEffect = chairPiece.m_placeEffect;
                root.AddComponent<NpcHeart>();
                NpcHeart.Prepare(root, look.transform, scene);
                Log(d.Name + " built as " + d.Prefab + ": " + parts + " parts, cost " + d.Cost + " (a settlement's heart)");
                return root;
            }
            // The remaining kinds use one look for the new, worn and broken states. Health is
            // GuardHealth for guards, 400 for tables and feeders, and PerchHealth for perches and
            // nests.
            WearNTear wear = root.AddComponent<WearNTear>();
            wear.m_new = look;
            wear.m_worn = look;
            wear.m_broken = look;
            wear.m_health = d.Guard ? GuardHealth : d.Table || d.Feeder ? 400f : PerchHealth;
            wear.m_materialType = WearNTear.MaterialType.Wood;
            // Placement, destruction, hit and switch effects come from the chair, or from the pole
            // when there is no chair.
            GameObject like = scene.GetPrefab("piece_chair") ?? scene.GetPrefab("woodiron_pole");
            if (like != null)
            {
                Piece likePiece = like.GetComponent<Piece>();
                WearNTear likeWear = like.GetComponent<WearNTear>();
                if (likePiece != null)
                    piece.m_placeEffect = likePiece.m_placeEffect;
                if (likeWear != null)
                {
                    wear.m_destroyedEffect = likeWear.m_destroyedEffect;
                    wear.m_hitEffect = likeWear.m_hitEffect;
                    wear.m_switchEffect = likeWear.m_switchEffect;
                }
            }
            // Behaviour by kind: a crafting station for tables, Feeder.Make for feeders, PerchView
            // plus NestView for nests, and PerchView alone for perches and guards.
            if (d.Table)
                Station(d, root);
            else if (d.Feeder)
                Feeder.Make(d, root, scene);
            else if (d.Nest)
            {
                root.AddComponent<PerchView>();
                root.AddComponent<NestView>();
            }
            else
                root.AddComponent<PerchView>();
            Log(d.Name + " built as " + d.Prefab + ": " + parts + " parts, " + seats + " seat(s), cost " + d.Cost);
            return root;
        }

        // A raven table crafts like the workbench, with its effects and without a roof or fire.
        private static void Station(Def d, GameObject root)
        {
            // Ranges: discovery within 4 m, building within 10 m, use within 2.5 m. It shows no
            // basic recipes and can't repair, and it takes the workbench's craft effects and
            // animation when the workbench is loaded.
            CraftingStation station = root.AddComponent<CraftingStation>();
            station.m_name = Lang.W(d.Name);
            station.m_icon = root.GetComponent<Piece>().m_icon;
            station.m_craftRequireRoof = false;
            station.m_roofCheckPoint = root.transform;
            station.m_craftRequireFire = false;
            station.m_showBasicRecipies = false;
            station.m_canRepair = false;
            station.m_discoverRange = 4f;
            station.m_rangeBuild = 10f;
            station.m_useDistance = 2.5f;
            GameObject bench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            CraftingStation like = bench != null ? bench.GetComponent<CraftingStation>() : null;
            if (like != null)
            {
                station.m_craftItemEffects = like.m_craftItemEffects;
                station.m_craftItemDoneEffects = like.m_craftItemDoneEffects;
                station.m_craftItemDoneFailEffects = like.m_craftItemDoneFailEffects;
                station.m_useAnimation = like.m_useAnimation;
            }
        }

        // A "@light" part: scale x is the range, y the intensity, z the flicker.
        internal static void MakeLight(Transform parent, WsPart p)
        {
            // Clamps: range 0.5–30, intensity 0.05–8, flicker 0–1, added only above 0.01. The
            // colour is the part's tint or a warm default, there are no shadows, and LightLod gets
            // a 40 m distance.
            GameObject go = new GameObject("light");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = p.Pos;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = p.Tinted ? p.Tint : new Color(1f, 0.72f, 0.38f);
            light.range = Mathf.Clamp(Mathf.Abs(p.Scale.x), 0.5f, 30f);
            light.intensity = Mathf.Clamp(Mathf.Abs(p.Scale.y), 0.05f, 8f);
            light.shadows = LightShadows.None;
            LightLod lod = go.AddComponent<LightLod>();
            lod.m_lightDistance = 40f;
            lod.m_shadowLod = false;
            if (Mathf.Abs(p.Scale.z) > 0.01f)
            {
                LightFlicker flicker = go.AddComponent<LightFlicker>();
                flicker.m_flickerIntensity = Mathf.Clamp(Mathf.Abs(p.Scale.z), 0f, 1f);
                flicker.m_flickerSpeed = 10f;
                flicker.m_movement = 0.02f;
            }
        }

        // Copies the meshes of a game piece; box colliders from their bounds unless the model has its own.
        internal static bool Part(Transform parent, WsPart p, bool boxes = true)
        {
            // A Src unknown to WsCatalog is skipped and does not count towards Build's part total.
            GameObject template = WsCatalog.Template(p.Src);
            if (template == null)
            {
                Log("no game piece " + p.Src);
                return false;
            }
            GameObject part = new GameObject(p.Src);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = p.Pos;
            part.transform.localRotation = Quaternion.Euler(p.Rot);
            part.transform.localScale = p.Scale;
            part.layer = PieceLayer;
            Material mat = WsCatalog.MaterialOf(p.Mat);
            // Every mesh child of the template is copied at its own local transform, inactive ones
            // included; renderers with no mesh are skipped.
            foreach (MeshRenderer src in template.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter filter = src.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                    continue;
                GameObject mesh = new GameObject(src.name);
                mesh.layer = PieceLayer;
                mesh.transform.SetParent(part.transform, false);
                mesh.transform.localPosition = src.transform.localPosition;
                mesh.transform.localRotation = src.transform.localRotation;
                mesh.transform.localScale = src.transform.localScale;
                mesh.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer rend = mesh.AddComponent<MeshRenderer>();
                Material[] mats = (Material[])src.sharedMaterials.Clone();
                // A material set on the part replaces every slot, and each slot then goes through
                // Bake for tint or glow.
                for (int i = 0; i < mats.Length; i++)
                    mats[i] = Bake(mat != null ? mat : mats[i], p);
                rend.sharedMaterials = mats;
                if (boxes)
                {
                    BoxCollider box = mesh.AddComponent<BoxCollider>();
                    Bounds bounds = filter.sharedMesh.bounds;
                    // The box comes from the mesh's local bounds, each side at least 0.02, so flat
                    // meshes still collide.
                    box.center = bounds.center;
                    box.size = new Vector3(Mathf.Max(0.02f, bounds.size.x), Mathf.Max(0.02f, bounds.size.y), Mathf.Max(0.02f, bounds.size.z));
                }
            }
            // Effects are added when the part asks for them or when its source is effects only.
            if (p.Fx || WsCatalog.FxOnly(p.Src))
                WsCatalog.AddFx(part.transform, p.Src, p);
            return true;
        }

        // Tinted or glowing copies of a material, one per look.
        private static Material Bake(Material from, WsPart p)
        {
            // Parts that are neither tinted nor glowing keep the shared original material.
            if (from == null || !p.Tinted && !p.Glow)
                return from;
            // Key is the source instance id plus the part's look key, so equal looks on one
            // material share one copy.
            string key = from.GetInstanceID() + "|" + p.LookKey();
            Material baked;
            if (Baked.TryGetValue(key, out baked) && baked != null)
                return baked;
            baked = new Material(from);
            baked.name = from.name + " (perch)";
            if (p.Tinted && baked.HasProperty("_Color"))
                baked.SetColor("_Color", p.Tint);
            if (p.Glow)
            {
                // Emission is turned on, both common emission colour names get colour × power, and
                // an empty emission map gets a white texture so that the colour shows.
                baked.EnableKeyword("_EMISSION");
                baked.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                foreach (string prop in new[] { "_EmissionColor", "_EmissiveColor" })
                    if (baked.HasProperty(prop))
                        baked.SetColor(prop, p.GlowColor * p.GlowPower);
                if (baked.HasProperty("_EmissionMap") && baked.GetTexture("_EmissionMap") == null)
                    baked.SetTexture("_EmissionMap", Texture2D.whiteTexture);
            }
            Baked[key] = baked;
            return baked;
        }

        internal static void Icons()
        {
            // Each def is tried once until IconAgain resets it. A stored photo wins over a render
            // of the "new" look; a station also updates its own icon and those of placed stations
            // of that prefab.
            foreach (Def d in All)
            {
                if (d.IconDone || d.Built == null)
                    continue;
                d.IconDone = true;
                try
                {
                    Sprite icon = IconPhotos.Get(d.Id);
                    if (icon == null)
                        icon = Photo(d.Built.transform.Find("new"));
                    if (icon == null)
                        continue;
                    d.Built.GetComponent<Piece>().m_icon = icon;
                    CraftingStation station = d.Built.GetComponent<CraftingStation>();
                    if (station != null)
                    {
                        station.m_icon = icon;
                        SameIcon(d.Prefab, icon);
                    }
                }
                catch (Exception e)
                {
                    Log("icon " + d.Name + ": " + e.Message);
                }
            }
        }

        private static void SameIcon(string prefab, Sprite s)
        {
            // Placed stations are matched by prefab name, and their piece icon is set along with
            // the station's.
            foreach (CraftingStation station in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            {
                if (station == null || Utils.GetPrefabName(station.gameObject.name) != prefab)
                    continue;
                station.m_icon = s;
                Piece piece = station.GetComponent<Piece>();
                if (piece != null)
                    piece.m_icon = s;
            }
        }

        internal static void IconAgain(string id)
        {
            bool any = false;
            foreach (Def d in All)
                if (d.Id == id)
                {
                    d.IconDone = false;
                    any = true;
                }
            if (any)
                Icons();
        }

        internal static Sprite Photo(Transform look)
        {
            return IconPhotos.Auto(look);
        }

        internal static GameObject Sitter(Transform parent, bool munin, float size, int layer = -1, float[] pose = null, float[] stand = null)
        {
            // Sitter body is a copy of the shoulder template's visual, muted and without its
            // exclamation mark; null when there is no template or visual.
            Raven tpl = Shoulder.Template(munin);
            if (tpl == null || tpl.m_visual == null)
                return null;
            GameObject r = UnityEngine.Object.Instantiate(tpl.m_visual, parent, false);
            r.SetActive(true);
            AppearMute.Quiet(r);
            Shared.RemoveExclamation(tpl, r);
            return Seat(r, parent, munin, size, layer, pose, stand);
        }

        // Turns a raven body into a still sitter on a seat, of the template's size in the world.
        internal static GameObject Seat(GameObject r, Transform parent, bool munin, float size, int layer = -1, float[] pose = null, float[] stand = null)
        {
            Raven tpl = Shoulder.Template(munin);
            if (r == null || tpl == null || tpl.m_visual == null)
                return null;
            // Shoulder behaviours are destroyed at once so that they don't run on the copy.
            foreach (ShoulderPin pin in r.GetComponents<ShoulderPin>())
                UnityEngine.Object.DestroyImmediate(pin);
            foreach (ShoulderLife life in r.GetComponents<ShoulderLife>())
                UnityEngine.Object.DestroyImmediate(life);
            ToTemplate(r, tpl.m_visual);
            r.name = munin ? "Munin" : "Hugin";
            r.transform.SetParent(parent, false);
            r.transform.localPosition = Vector3.zero;
            r.transform.localRotation = Quaternion.Euler(Shoulder.Rotation);
            // Scale keeps the template's world size times size. Example: template world scale 0.5,
            // size 1.2 and parent scale 2 give a local scale of 0.3 and a world scale of 0.6.
            Vector3 want = tpl.m_visual.transform.lossyScale * size;
            Vector3 parentScale = parent.lossyScale;
            r.transform.localScale = new Vector3(
                want.x / Mathf.Max(0.0001f, Mathf.Abs(parentScale.x)),
                want.y / Mathf.Max(0.0001f, Mathf.Abs(parentScale.y)),
                want.z / Mathf.Max(0.0001f, Mathf.Abs(parentScale.z)));
            // Colliders go and animators stop, so the sitter neither blocks nor plays motion;
            // PerchPose sets its pose from pose and stand.
            foreach (Collider col in r.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(col);
            foreach (Animator anim in r.GetComponentsInChildren<Animator>(true))
                anim.enabled = false;
            if (layer >= 0)
                foreach (Transform t in r.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = layer;
            // Reveal shows every part first; the template's own smoke particles are then switched
            // off.
            Reveal(r, false);
            foreach (ParticleSystemRenderer psr in r.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (AppearMute.OwnSmoke(psr.GetComponent<ParticleSystem>()))
                    psr.enabled = false;
            PerchPose perchPose = r.AddComponent<PerchPose>();
            perchPose.Init(pose);
            perchPose.Stand = stand;
            return r;
        }

        internal static void ToTemplate(GameObject r, GameObject tpl)
        {
            if (r != null && tpl != null)
                CopyPose(tpl.transform, r.transform);
        }

        private static void CopyPose(Transform from, Transform to)
        {
            // Children are matched by name and their local transforms copied recursively; a child
            // with no same-named match is skipped with its whole subtree.
            for (int i = 0; i < from.childCount; i++)
            {
                Transform child = from.GetChild(i);
                Transform mine = to.Find(child.name);
                if (mine == null)
                    continue;
                mine.localPosition = child.localPosition;
                mine.localRotation = child.localRotation;
                mine.localScale = child.localScale;
                CopyPose(child, mine);
            }
        }

        // Shows every bone and renderer of a body, bar the exclamation marks.
        internal static void Reveal(GameObject r, bool offscreen)
        {
            // Bones scaled to nearly zero (squared length under 1e-6) are set back to unit scale;
            // the root is left as it is.
            foreach (Transform bone in RavenBones.Of(r.transform, false))
                if (bone != r.transform && bone.localScale.sqrMagnitude < 1e-06f)
                    bone.localScale = Vector3.one;
            foreach (Renderer rend in r.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers and renderers under a node whose name contains "exclam" or
                // "exclem" are left as they are.
                if (rend is ParticleSystemRenderer || Doomed(rend.transform, r.transform))
                    continue;
                rend.enabled = true;
                // Inactive parents between the renderer and the root are activated, since an
                // enabled renderer under an inactive parent is still not drawn.
                for (Transform t = rend.transform; t != null && t != r.transform; t = t.parent)
                    if (!t.gameObject.activeSelf)
                        t.gameObject.SetActive(true);
                SkinnedMeshRenderer skinned = rend as SkinnedMeshRenderer;
                // With offscreen set, skinned meshes keep updating while out of view.
                if (skinned != null && offscreen)
                    skinned.updateWhenOffscreen = true;
            }
        }

        private static bool Doomed(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent)
            {
                string name = t.name;
                if (name.IndexOf("exclam", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("exclem", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        internal static bool SpotPos(ItemDrop.ItemData item, out Vector3 pos)
        {
            // The position is given even for another world's record, but the result is true only
            // when the record has no world or the current world id.
            Spot s = Where(item);
            pos = s != null ? s.Pos : Vector3.zero;
            return s != null && (s.World.Length == 0 || s.World == World);
        }

        internal static bool On(ItemDrop.ItemData item)
        {
            // A bird counts as seated exactly while PerchKey is in its custom data.
            return item != null && item.m_customData != null && item.m_customData.ContainsKey(PerchKey);
        }

        private static string World
        {
            // Current world id as text; empty without ZNet, in which case the world comparisons
            // pass.
            get { return ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : ""; }
        }

        // "user:id|seat|x|y|z|token|world|perDay|n"
        private static Spot Where(ItemDrop.ItemData item)
        {
            // Needs at least six fields, a valid "user:id" and a seat; unreadable coordinates
            // become 0. A missing or negative PerDay becomes DailyCap, while 0 stays 0 and marks a
            // spot. Example: "12:34|1|1.5|30|-2|a1b2c3|99|30" is seat 1 of ZDO 12:34 at (1.5, 30,
            // −2) in world 99 with cap 30.
            string raw;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(PerchKey, out raw))
                return null;
            string[] p = raw.Split('|');
            if (p.Length < 6)
                return null;
            string[] id = p[0].Split(':');
            long user;
            uint num;
            int seat;
            if (id.Length < 2 || !long.TryParse(id[0], out user) || !uint.TryParse(id[1], out num) || !int.TryParse(p[1], out seat))
                return null;
            float x, y, z;
            float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x);
            float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
            float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
            Spot s = new Spot
            {
                Zdo = new ZDOID(user, num),
                Seat = seat,
                Pos = new Vector3(x, y, z),
                Token = p[5],
                World = p.Length > 6 ? p[6] : ""
            };
            if (p.Length > 7)
                float.TryParse(p[7], NumberStyles.Float, CultureInfo.InvariantCulture, out s.PerDay);
            if (p.Length <= 7 || s.PerDay < 0f)
                s.PerDay = DailyCap;
            return s;
        }

        internal static string Text(bool munin)
        {
            return Lang.F("{0} сидить на жердині", Plugin.RavenName(munin));
        }

        /// <summary>
        /// Priority: a spot while WorldVisit runs, then a spot, then a nest, then the plain perch
        /// line.
        /// </summary>
        internal static string Text(bool munin, ItemDrop.ItemData item)
        {
            if (OnSpot(item) && WorldVisit.Active(munin))
                return Lang.F("{0} полетів роздивитися щось поруч", Plugin.RavenName(munin));
            if (OnSpot(item))
                return Grammar.Fix(Lang.F("{0} сидить там, куди ти його посла{{в|ла}}", Plugin.RavenName(munin)), Player.m_localPlayer);
            if (InNest(item))
                return Lang.F("{0} сидить у гнізді", Plugin.RavenName(munin));
            return Text(munin);
        }

        internal static string CallHint(ItemDrop.ItemData item)
        {
            if (OnSpot(item))
                return Lang.T("Поклич його назад: J → «Повернути».");
            if (InNest(item))
                return Lang.T("Поклич його звідти (E на гнізді).");
            return Lang.T("Поклич його звідти (E біля жердини).");
        }

        internal static bool InNest(ItemDrop.ItemData item)
        {
            string raw;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(PerchKey, out raw))
                return false;
            string[] p = raw.Split('|');
            // A ninth field "n" marks a nest directly; records without it fall back to looking up
            // the perch's prefab through FromKind.
            if (p.Length > 8)
                return p[8] == "n";
            return FromKind(Where(item)) == FromNest;
        }

        internal static string SeatKind(ItemDrop.ItemData item)
        {
            // Order: no record reads as a perch, PerDay 0 or below as a spot, then a nest, then a
            // loaded ZDO whose def is a tree; a ZDO not loaded here reads as a perch.
            Spot s = Where(item);
            if (s == null)
                return Use;
            if (s.PerDay <= 0)
                return "spot";
            if (InNest(item))
                return NestUse;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(s.Zdo) : null;
            GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            Def d = prefab != null ? DefOf(prefab.name) : null;
            return d != null && d.Tree ? TreeUse : Use;
        }

        internal static string SpotWord(Player p, bool munin)
        {
            // Wording depends on the player's grammatical gender, unless the bird was sent to a
            // gathering.
            if (!Gathering.Sent(munin))
                return Grammar.Female(p) ? Lang.T("сидить, де ти показала") : Lang.T("сидить, де ти показав");
            return Lang.T("на вічі воронів біля вогню");
        }

        internal static string OnWord(ItemDrop.ItemData item)
        {
            switch (SeatKind(item))
            {
                case NestUse:
                    return Lang.T("у гнізді");
                case TreeUse:
                    return Lang.T("на Воронячому дереві");
                default:
                    return Lang.T("на жердині");
            }
        }

        // The player's ravens: in the inventory and on the shelf.
        private static List<ItemDrop.ItemData> Mine(Player p)
        {
            // Inventory ravens come first, then shelved ones not already listed. The list is
            // shared, so loops that act on birds iterate a copy.
            _mine.Clear();
            if (p == null)
                return _mine;
            bool munin;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                if (RavenItem.IsRaven(item, out munin))
                    _mine.Add(item);
            foreach (ItemDrop.ItemData item in RavenSeat.Shelved(p))
                if (!_mine.Contains(item))
                    _mine.Add(item);
            return _mine;
        }

        internal static ItemDrop.ItemData MineOn(Player p, PerchView v, bool munin)
        {
            if (p == null || v == null || !v.Valid)
                return null;
            ZDOID id = v.Id;
            foreach (ItemDrop.ItemData item in Mine(p))
            {
                bool im;
                Spot s;
                // The bird kind and the seat record's ZDO id must both match this perch.
                if (RavenItem.IsRaven(item, out im) && im == munin && (s = Where(item)) != null && s.Zdo == id)
                    return item;
            }
            return null;
        }

        internal static bool HasToken(Player p, string token)
        {
            // Pending requests count too, so a seat still being confirmed already belongs to the
            // player.
            foreach (Pending pgp in _pending)
                if (pgp.Token == token)
                    return true;
            foreach (ItemDrop.ItemData item in Mine(p))
            {
                Spot s = Where(item);
                if (s != null && s.Token == token)
                    return true;
            }
            return false;
        }

        private static float DayGained(ItemDrop.ItemData item, int day)
        {
            string raw;
            if (!item.m_customData.TryGetValue(DayKey, out raw))
                return 0f;
            string[] p = raw.Split('|');
            int d;
            float got;
            // A record counts only when its day is today; one from an earlier day reads as 0,
            // which starts a fresh daily cap.
            return p.Length >= 2 && int.TryParse(p[0], out d) && d == day
                && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out got)
                ? got : 0f;
        }

        private static float ReadF(ItemDrop.ItemData item, string key)
        {
            string raw;
            float value;
            // A missing or unreadable value reads as 0.
            return item.m_customData.TryGetValue(key, out raw)
                && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? value : 0f;
        }

        private static int Today { get { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; } }

        // Power gained since the last charge, up to the perch's daily cap and the bird's strength.
        internal static void Charge(ItemDrop.ItemData item)
        {
            // Elapsed time comes from WorldTime.Now. AtKey is stamped before any check, so time
            // spent in another world, asleep or at the cap is not paid out later; a missing,
            // unreadable or future stamp counts from now.
            double now = WorldTime.Now;
            double at;
            string raw;
            if (!item.m_customData.TryGetValue(AtKey, out raw)
                || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out at) || at > now)
                at = now;                       // first charge starts here, not at the last save
            item.m_customData[AtKey] = now.ToString("R", CultureInfo.InvariantCulture);
            Spot sp = Where(item);
            if (sp != null && sp.World.Length > 0 && World.Length > 0 && sp.World != World)
                return;
            if (!Trust.Active(item))
                return;
            // Elapsed minutes, counting at most 86400 seconds.
            float perMin = (float)Math.Min(now - at, 86400d) / 60f;
            int today = Today;
            float gained = DayGained(item, today);
            Spot sp2 = Where(item);
            float cap = sp2 != null ? sp2.PerDay : DailyCap;
            float mul = item.m_customData.ContainsKey(MulKey) ? ReadF(item, MulKey) : 1f;
            int zone = Satiety.Zone(item);
            // Hunger: zone 0 or 1 stops the gain, zone 3 uses FedGainMul, and other zones use 1.
            float feed = zone <= 1 ? 0f : zone == 3 ? Satiety.FedGainMul : 1f;
            // Gain per minute spreads the cap over one game day. Cap 30 and an 1800 s day give 30
            // / 30 = 1 per minute, then times the comfort multiplier, the feed factor and the gear
            // strength factor.
            float per = cap / Math.Max(1f, Power.GameDaySeconds() / 60f) * mul * feed * GearFx.StrengthMul(item);
            // Capped by what is left of today's cap and by the room below the bird's strength; 28
            // gained today with cap 30 leaves at most 2.
            float give = Math.Min(perMin * per, cap - gained);
            float has = Power.Get(item);
            float enough = Trust.Strength(item);
            give = Math.Min(give, enough - has);
            if (give <= 0f)
                return;
            Power.SetValue(item, has + give);
            // Today's total and this sitting's total grow by the same amount; Leave reports the
            // latter.
            item.m_customData[DayKey] = today + "|" + (gained + give).ToString("0.###", CultureInfo.InvariantCulture);
            item.m_customData[GotKey] = (ReadF(item, GotKey) + give).ToString("0.###", CultureInfo.InvariantCulture);
        }

        internal static void Measure(Vector3 pos, out bool roof, out int comfort)
        {
            float cover;
            bool covered;
            // Counts as roofed only when covered with cover of at least 0.8; comfort comes from
            // RawComfort for that roof state.
            Cover.GetCoverForPoint(pos, out cover, out covered, 0.5f);
            roof = covered && cover >= 0.8f;
            comfort = RawComfort.At(roof, pos);
        }

        internal static float Mul(bool roof, int comfort)
        {
            // Examples: no roof and comfort 2 give ColdMul 0.2; no roof and comfort 5 give 1.4; a
            // roof and comfort 6 give 1.5; comfort 25 gives 3.4, held to MaxMul 3.
            return !roof && comfort < ColdComfort
                ? ColdMul
                : Mathf.Min(MaxMul, 1f + ComfortStep * Mathf.Max(0, comfort - 1));
        }

        /// <summary>
        /// Format is "roof|comfort" with roof "1". When the input is missing or malformed, it
        /// returns false, and roof/comfort are left at false and 1.
        /// </summary>
        internal static bool ParseEnv(string raw, out bool roof, out int comfort)
        {
            roof = false;
            comfort = 1;
            if (string.IsNullOrEmpty(raw))
                return false;
            string[] p = raw.Split('|');
            if (p.Length < 2 || !int.TryParse(p[1], out comfort))
                return false;
            roof = p[0] == "1";
            return true;
        }

        internal static string EnvText(bool roof, int comfort)
        {
            float mul = Mul(roof, comfort);
            // A multiplier below 1 only arises in the cold case, where ColdMul 0.2 shows as −80%.
            return mul < 1f
                ? Lang.F("відкрите небо, затишок {0} · сила −{1}%", comfort, Mathf.RoundToInt((1f - mul) * 100f))
                : Lang.F("затишок {0}{1} · сила ×{2}", comfort, roof ? "" : Lang.T(", без даху"), Lang.Num(mul, "0.#"));
        }

        internal static string DayText(ItemDrop.ItemData item)
        {
            Spot s = Where(item);
            // Today's gain rounded down, over the seat's cap rounded.
            return Lang.F("{0}/{1} сили сьогодні", Mathf.FloorToInt(DayGained(item, Today)), Mathf.RoundToInt(s != null ? s.PerDay : DailyCap));
        }

        private static void Leave(Player p, ItemDrop.ItemData item, bool munin, string why)
        {
            Leave(p, item, munin, why, true);
        }

        // The bird is off its seat: its perch keys go, and the player hears what it gained.
        private static void Leave(Player p, ItemDrop.ItemData item, bool munin, string why, bool charge)
        {
            // Charges first so that the last minutes count, then reads GotKey before the keys are
            // removed.
            if (charge)
                Charge(item);
            Spot spot = Where(item);
            int from = FromKind(spot);
            why = FromWords(why, from);
            // The seat's miss count goes with the record.
            if (spot != null)
                Misses.Remove(spot.Token);
            int got = Mathf.FloorToInt(ReadF(item, GotKey));
            item.m_customData.Remove(PerchKey);
            item.m_customData.Remove(AtKey);
            item.m_customData.Remove(GotKey);
            item.m_customData.Remove(MulKey);
            RavenItem.ForgetWorn();
            RavenSkills.SyncSoon();
            if (p == null)
                return;
            // In a grouped call, the message waits for SayTogether. An empty reason shows nothing;
            // a null reason shows only the gain line.
            if (_together)
            {
                _togetherMunin.Add(munin);
                _togetherGot.Add(got);
                _togetherFrom.Add(from);
                return;
            }
            if (why != null && why.Length == 0)
                return;
            RavenMsg.Center(p, why + GotText(got, from), 1);
        }

        private static int FromKind(Spot s)
        {
            // No record counts as a perch, PerDay 0 or below as a spot, and a loaded ZDO whose def
            // is a nest as a nest; a nest not loaded here reads as a perch, which is why InNest
            // checks the 'n' field first.
            if (s == null)
                return FromPerch;
            if (s.PerDay <= 0f)
                return FromSpot;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(s.Zdo) : null;
            GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            Def d = prefab != null ? DefOf(prefab.name) : null;
            return d != null && d.Nest ? FromNest : FromPerch;
        }

        private static string FromWords(string why, int from)
        {
            // Rewrites perch wording into spot or nest wording by replacing translated phrases, so
            // it only changes text built from those same Lang strings.
            if (why == null || from == FromPerch)
                return why;
            if (from == FromSpot)
                return why.Replace(Lang.T(" летить до тебе з жердини."), Lang.T(" летить до тебе."))
                    .Replace(Lang.T("зігнали з жердини"), Lang.T("зігнали з місця"))
                    .Replace(Lang.T("Жердини, де сидів"), Lang.T("Місця, де сидів"));
            return why.Replace(Lang.T(" летить до тебе з жердини."), Lang.T(" летить до тебе з гнізда."))
                .Replace(Lang.T("зігнали з жердини"), Lang.T("зігнали з гнізда"));
        }

        private static string GotText(int got, int from)
        {
            // No gain line when not even one whole point was gained.
            if (got <= 0)
                return "";
            return from != FromNest
                ? Lang.F("\nНабрався на жердині: +{0} сили.", got)
                : Lang.F("\nНабрався в гнізді: +{0} сили.", got);
        }

        private static void Together(bool on)
        {
            // Turning it on clears the collected entries; turning it off keeps them for
            // SayTogether.
            _together = on;
            if (on)
            {
                _togetherMunin.Clear();
                _togetherGot.Clear();
                _togetherFrom.Clear();
            }
        }

        private static void SayTogether(Player p)
        {
            // One bird gets its own line with its origin wording; two get a combined line that
            // lists only gains above zero.
            Together(false);
            if (p == null || _togetherMunin.Count == 0)
                return;
            if (_togetherMunin.Count == 1)
            {
                bool munin = _togetherMunin[0];
                RavenMsg.Center(p, FromWords(Lang.F("{0} летить до тебе з жердини.", Plugin.RavenName(munin)), _togetherFrom[0]) + GotText(_togetherGot[0], _togetherFrom[0]), 1);
                return;
            }
            string gains = "";
            for (int i = 0; i < _togetherMunin.Count; i++)
                if (_togetherGot[i] > 0)
                    gains += (gains.Length > 0 ? ", " : "") + Plugin.RavenName(_togetherMunin[i]) + " +" + _togetherGot[i];
            RavenMsg.Center(p, Lang.F("Хугін і Мунін летять до тебе.{0}", gains.Length > 0 ? Lang.F("\nНабралися на жердинах: {0} сили.", gains) : ""), 1);
        }

        private static void DropPending()
        {
            // Every unconfirmed seat is released on its perch, directly or by RPC.
            foreach (Pending pd in _pending)
                FreeRemote(pd.Zdo, pd.Seat, pd.Token);
            _pending.Clear();
        }

        private static bool Waiting(bool munin)
        {
            foreach (Pending pd in _pending)
                if (pd.Munin == munin)
                    return true;
            return false;
        }

        /// <summary>
        /// A seat this player requested and that is not yet confirmed counts as taken for
        /// FreeSeatOf and FindNear.
        /// </summary>
        private static bool Reserved(PerchView v, int seat)
        {
            foreach (Pending pd in _pending)
                if (pd.View == v && pd.Seat == seat)
                    return true;
            return false;
        }

        internal static string WhyNot(Player p, bool munin, out ItemDrop.ItemData item)
        {
            // Checks, first failure returned: the bird is on the shoulder, it is owned, it is not
            // seated, not away, awake, arrived, not sulking, free, and no seat request is pending.
            // ForScene skips the awake and sulk checks; Moving skips arrived and free.
            item = RavenSeat.On(p, munin);
            string name = Plugin.RavenName(munin);
            if (item == null)
                return Lang.F("{0} нема на плечі.", Plugin.RavenNameGen(munin));
            if (Trust.Stranger(item, p))
                return Lang.F("{0} не твій — він не сяде, куди ти скажеш.", name);
            if (On(item))
                return Text(munin, item) + ".";
            if (Trust.Away(item))
                return Lang.F("{0} {1}.", name, Trust.AwayWord(munin, item));
            if (!ForScene && !Trust.Active(item))
                return Lang.F("{0} ще спить.", name);
            if (!Moving && !Shoulder.Arrived(p, munin))
                return Lang.F("{0} ще летить до тебе.", name);
            string sulk = ForScene ? null : Quirks.Sulk(p, munin);
            if (sulk != null)
                return sulk + ".";
            if (!Moving && !Shoulder.Free(p, munin))
                return Lang.F("{0} зараз зайнятий у польоті.", name);
            if (Waiting(munin))
                return Lang.F("Зачекай: {0} уже летить до жердини.", name);
            return null;
        }

        internal static void Sit(Player p, PerchView v, bool munin)
        {
            Sit(p, v, munin, -1);
        }

        internal static void Sit(Player p, PerchView v, bool munin, int seat)
        {
            Sit(p, v, munin, seat, "");
        }

        // Asks the perch for a seat; the bird leaves once the perch's record shows its token (Confirm).
        internal static void Sit(Player p, PerchView v, bool munin, int seat, string mode)
        {
            ItemDrop.ItemData item;
            string why = WhyNot(p, munin, out item);
            if (why != null)
            {
                RavenMsg.Center(p, why, 1);
                return;
            }
            // Seat −1 takes the perch's free, unreserved seat.
            if (seat < 0)
                seat = FreeSeatOf(v);
            if (seat < 0)
            {
                RavenMsg.Center(p, Lang.T("На жердині нема вільного місця."), 1);
                return;
            }
            // Random token of six to eight hex digits that names this sitting; the perch echoes it
            // in its record, and every later release must give it.
            string token = UnityEngine.Random.Range(1048576, int.MaxValue).ToString("x");
            Transform seatT = v.SeatT(seat);
            Vector3 toSeat = seatT.position - p.transform.position;
            Vector3 fwd = seatT.forward;
            toSeat.y = 0f;
            fwd.y = 0f;
            // Flips when the player stands behind the seat's facing. A spot that follows a target
            // never flips, and a wall right ahead turns the bird round when the other way is
            // clear.
            bool flip = !ForScene && Vector3.Dot(toSeat, fwd) < 0f;
            if (v.IsSpot && SitOn.Follows(v))
                flip = false;
            else if (WallAhead(v, seat, flip) && !WallAhead(v, seat, !flip))
                flip = !flip;
            string outfit = Outfits.Code(item);
            string wear = RavenWear.Code(item);
            // Occupant record in Parse's field order. The name has '|' replaced so it can't split
            // fields, the mode field is left empty, and outfit and wear follow on their own lines.
            string record = p.GetPlayerID() + "|" + (munin ? 1 : 0) + "|" + Trust.ShownLevel(munin, item) + "|" + token
                + "|" + p.GetPlayerName().Replace("|", "/") + "|" + p.GetZDOID().UserID + "|" + (flip ? "1" : "0")
                + "|" + (Grammar.Female(p) ? "1" : "0") + "|" + Voice.Code(item) + "||" + (Backup.Id(item) ?? "")
                + "|" + RavenVoice.KeptTimbre(item) + "|" + Norov.CharIdOf(item) + "\n" + outfit + "\n" + wear;
            v.Send(seat, record);
            // Waits 4 s; Confirm gives up after that if the perch never shows the token.
            _pending.Add(new Pending { View = v, Zdo = v.Id, Seat = seat, Token = token, Item = item, Munin = munin, Until = Time.time + 4f, Mode = mode ?? "" });
        }

        private static void Confirm(Player p)
        {
            // Runs backwards so that finished entries can be removed during the loop.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                Pending pd = _pending[i];
                if (Confirm(p, pd))
                    _pending.Remove(pd);
            }
        }

        private static bool Confirm(Player p, Pending pd)
        {
            Occupant first = pd.View != null && pd.View.Valid ? pd.View.At(pd.Seat) : null;
            // Gives up only when the token is not shown and the perch is gone or the 4 s are over;
            // otherwise it keeps waiting.
            if ((first == null || first.Token != pd.Token) && (pd.View == null || !pd.View.Valid || Time.time > pd.Until))
            {
                FreeRemote(pd.Zdo, pd.Seat, pd.Token);
                RavenMsg.Center(p, Lang.F("Жердина не відповіла — {0} лишився на плечі.\nСпробуй ще раз.", Plugin.RavenName(pd.Munin)), 1);
                return true;
            }
            Occupant occ = pd.View.At(pd.Seat);
            // Another token on the seat means someone else got it first.
            if (occ != null && occ.Token != pd.Token)
            {
                RavenMsg.Center(p, Lang.F("Це місце на жердині щойно зайняли.\n{0} лишився на плечі.", Plugin.RavenName(pd.Munin)), 1);
                return true;
            }
            // Still empty: check again next frame.
            if (occ == null)
                return false;
            // If the shoulder bird changed or went away meanwhile, the seat is withdrawn with
            // "-token" and nothing is written to the item.
            if (RavenSeat.On(p, pd.Munin) != pd.Item || Trust.Away(pd.Item))
            {
                pd.View.Send(pd.Seat, "-" + pd.Token);
                return true;
            }
            Vector3 pos = pd.View.SeatT(pd.Seat).position;
            ZDOID id = pd.View.Id;
            // PerchKey in Where's format, with coordinates to two decimals and "|n" for a nest.
            // The comfort multiplier and the charge clock start now, and the sitting's gain count
            // restarts.
            pd.Item.m_customData[PerchKey] = id.UserID + ":" + id.ID + "|" + pd.Seat
                + "|" + pos.x.ToString("0.##", CultureInfo.InvariantCulture)
                + "|" + pos.y.ToString("0.##", CultureInfo.InvariantCulture)
                + "|" + pos.z.ToString("0.##", CultureInfo.InvariantCulture)
                + "|" + pd.Token + "|" + World + "|" + pd.View.PerDay.ToString("0.##", CultureInfo.InvariantCulture)
                + (pd.View.GetComponent<NestView>() != null ? "|n" : "");
            pd.Item.m_customData[MulKey] = pd.View.Mul().ToString("0.###", CultureInfo.InvariantCulture);
            pd.Item.m_customData[AtKey] = WorldTime.Now.ToString("R", CultureInfo.InvariantCulture);
            pd.Item.m_customData.Remove(GotKey);
            RavenItem.ForgetWorn();
            RavenSkills.SyncSoon();
            string onText = pd.View.IsSpot ? SitOn.Text(pd.View) : null;
            string visitNote = pd.View.IsSpot ? WorldVisit.Note(pd.Munin) : null;
            // A lead move ends quietly. Mode "v" hands over to Guests, any other mode to Home, and
            // otherwise one top-left message is shown by seat kind.
            if (pd.Mode == LeadMode)
                return true;
            if (pd.Mode == "v")
                Guests.Landed(pd.Munin, pd.View, pd.Seat, pd.Token);
            else if (pd.Mode.Length > 0)
                Home.Flying(p, pd.Item, pd.Munin, pd.View, pd.Seat, pd.Token, pd.Mode);
            else if (visitNote != null)
                p.Message(MessageHud.MessageType.TopLeft, visitNote, 0, RavenItem.Icon(pd.Munin), false);
            else if (onText != null)
                p.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} «Повернути» — і він прилетить назад.", Plugin.RavenName(pd.Munin) + onText), 0, null, false);
            else if (pd.View.IsSpot)
                p.Message(MessageHud.MessageType.TopLeft, Plugin.RavenName(pd.Munin) + Grammar.Fix(Lang.T(" полетів сісти туди, куди ти показа{в|ла}. «Повернути» — і він прилетить назад."), p), 0, null, false);
            else if (pd.View.GetComponent<NestView>() != null)
                p.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} полетів у гніздо. Там він відпочине й набереться сили (до {1} на день; {2}).", Plugin.RavenName(pd.Munin), Mathf.RoundToInt(pd.View.PerDay), pd.View.EnvText()), 0, null, false);
            else
                p.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} полетів на жердину. Там він відпочине й набереться сили (до {1} на день; {2}).", Plugin.RavenName(pd.Munin), Mathf.RoundToInt(pd.View.PerDay), pd.View.EnvText()), 0, null, false);
            return true;
        }

        private static int FreeSeatOf(PerchView v)
        {
            // The perch's own choice comes first when not reserved, then the lowest empty
            // unreserved seat; −1 when there is none.
            int seat = v.FreeSeat();
            if (seat >= 0 && !Reserved(v, seat))
                return seat;
            for (int i = 0; i < v.Count; i++)
                if (v.At(i) == null && !Reserved(v, i))
                    return i;
            return -1;
        }

        // The nearest perch within FindRadius with a free seat the player can see.
        internal static bool FindNear(Player p, out PerchView best, out int seat, out bool full)
        {
            best = null;
            seat = -1;
            full = false;
            if (p == null)
                return false;
            Vector3 eye = p.GetEyePoint();
            // bestDist starts at FindRadius and shrinks to each chosen perch, so the result is the
            // nearest perch with a visible free seat.
            float bestDist = FindRadius;
            foreach (PerchView v in PerchView.All)
            {
                if (!v.Valid || v.IsSpot)
                    continue;
                float dist = Vector3.Distance(v.transform.position, p.transform.position);
                if (dist > bestDist)
                    continue;
                int free = -1;
                bool anyFree = false;
                // The first empty, unreserved seat that the eye can see wins; an empty seat hidden
                // from view still marks the perch as not full.
                for (int i = 0; i < v.Count && free < 0; i++)
                    if (v.At(i) == null && !Reserved(v, i))
                    {
                        anyFree = true;
                        if (Seen(eye, v, i))
                            free = i;
                    }
                // full is set when a perch in reach has no empty seat at all and its first seat is
                // in sight; it does not stop a later perch from being chosen.
                if (free >= 0)
                {
                    best = v;
                    seat = free;
                    bestDist = dist;
                }
                else if (!anyFree && Seen(eye, v, 0))
                    full = true;
            }
            return best != null;
        }

        private static bool Seen(Vector3 eye, PerchView v, int seat)
        {
            // Mask of solid layers, built on first use and shared with WallAhead.
            if (_wallMask == 0)
                _wallMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            Vector3 at = v.SeatT(seat).position + Vector3.up * 0.1f;
            Vector3 dir = at - eye;
            float dist = dir.magnitude;
            if (dist < 0.01f)
                return true;
            // A hit on any collider outside the perch blocks the view; the perch's own parts
            // don't.
            int hits = Physics.RaycastNonAlloc(eye, dir / dist, _seenHits, dist, _wallMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider col = _seenHits[i].collider;
                if (col != null && !col.transform.IsChildOf(v.transform))
                    return false;
            }
            return true;
        }

        internal static void Order(Player p, bool munin)
        {
            string why = Go(p, munin);
            if (why != null)
                RavenMsg.Center(p, why, 1);
        }

        internal static void OrderHere(Player p, bool munin)
        {
            string why = GoHere(p, munin);
            if (why != null)
                RavenMsg.Center(p, why, 1);
        }

        // Sends the bird to what the player looks at; a sitting bird is called off and moved there.
        private static string GoHere(Player p, bool munin)
        {
            int i = munin ? 1 : 0;
            // An order for the same bird within OrderGap of the last is dropped without a message.
            if (Time.time - _orderAt[i] < OrderGap)
                return null;
            _orderAt[i] = Time.time;
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            if (item == null)
                return Lang.F("{0} нема на плечі.", Plugin.RavenNameGen(munin));
            if (On(item))
            {
                SitHere.Target t = SitHere.Look(p, munin);
                // Looking at where the bird already sits, or at an item, calls it back instead of
                // moving it.
                if (!Elsewhere(p, munin, item, t))
                {
                    CallFar(p, item, munin);
                    return null;
                }
                string block = MoveBlock(p, munin, item, t);
                if (block != null)
                    return block;
                CallFar(p, item, munin, Lang.F("{0} перелітає.", Plugin.RavenName(munin)));
                // MoveOn replays the move once the bird is off its seat and back on the shoulder
                // model, within MoveWait.
                Moves[i] = new Move { T = t, Until = Time.time + MoveWait };
                return null;
            }
            ItemDrop.ItemData unused;
            string why = WhyNot(p, munin, out unused);
            if (why != null)
                return why;
            return ToTarget(p, munin, SitHere.Look(p, munin));
        }

        private static string ToTarget(Player p, bool munin, SitHere.Target t)
        {
            // Target order: player, animal, item, perch, building. A Why from SitHere.Look is
            // returned instead of acting.
            if (t.Player != null)
                return t.Why ?? SitOn.Go(p, munin, (Character)t.Player);
            if (t.Animal != null)
                return t.Why ?? SitOn.Go(p, munin, t.Animal);
            if (t.Item != null)
                return t.Why ?? RavenFetch.Go(p, munin, t.Item, t.Dist);
            if (t.Perch != null)
            {
                int seat = FreeSeatOf(t.Perch);
                if (seat < 0)
                    return Lang.T("На цій жердині нема вільного місця.");
                Sit(p, t.Perch, munin, seat);
                return null;
            }
            if (t.Building)
                return t.Why ?? SitHere.Go(p, munin, t);
            return SitHere.Nothing;
        }

        // Whether the target is another place than where the bird already sits.
        private static bool Elsewhere(Player p, bool munin, ItemDrop.ItemData item, SitHere.Target t)
        {
            // Item targets and empty targets never count as another place.
            if (t == null || t.Item != null)
                return false;
            if (t.Player == null && t.Animal == null && t.Perch == null && !t.Building)
                return false;
            Spot spot = Where(item);
            if (spot == null)
                return true;
            if (t.Perch != null)
                return t.Perch.Id != spot.Zdo;
            // A building target within SameSpot of the kept position is the same place.
            if (t.Building)
                return Vector3.Distance(t.At, spot.Pos) > SameSpot;
            Character who = t.Player != null ? t.Player : t.Animal;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(spot.Zdo) : null;
            PerchView v = go != null ? go.GetComponent<PerchView>() : null;
            if (v == null || !v.Valid || who == null)
                return true;
            ZDOID id = who.GetZDOID();
            // For a creature, the spot's follow record must begin with that creature's "user:id|"
            // for it to count as the same target.
            return !v.Zdo.GetString("RavenWatch_follow", "").StartsWith(id.UserID + ":" + id.ID + "|", StringComparison.Ordinal);
        }

        private static string MoveBlock(Player p, bool munin, ItemDrop.ItemData item, SitHere.Target t)
        {
            string name = Plugin.RavenName(munin);
            // Checks for a seated bird: owned, not away, no other move or seat request pending,
            // not sulking, then the target's own reason, a free perch seat, or SitHere's current
            // reason.
            if (Trust.Stranger(item, p))
                return Lang.F("{0} не твій — він не сяде, куди ти скажеш.", name);
            if (Trust.AwayLeft(item) > 0f)
                return Lang.F("{0} {1}.", name, Trust.AwayWord(munin, item));
            if (Waiting(munin) || Moves[munin ? 1 : 0] != null)
                return Lang.F("Зачекай: {0} уже перелітає.", name);
            string sulk = Quirks.Sulk(p, munin);
            if (sulk != null)
                return sulk + ".";
            if (t.Why != null)
                return t.Why;
            if (t.Perch != null)
                return FreeSeatOf(t.Perch) >= 0 ? null : Lang.T("На цій жердині нема вільного місця.");
            return SitHere.WhyNotNow(p, munin);
        }

        internal static bool MovesTo(Player p, bool munin, ItemDrop.ItemData item, SitHere.Target t, out string block)
        {
            block = null;
            // Lets callers learn whether an order would become a move and, if so, what blocks it.
            if (p == null || item == null || !On(item) || !Elsewhere(p, munin, item, t))
                return false;
            block = MoveBlock(p, munin, item, t);
            return true;
        }

        // A called-off bird goes on to its new place once it is back in the air.
        private static void MoveOn(Player p)
        {
            for (int i = 0; i < 2; i++)
            {
                Move move = Moves[i];
                if (move == null)
                    continue;
                bool munin = i == 1;
                ItemDrop.ItemData item = RavenSeat.On(p, munin);
                // A move is dropped when the bird is gone, past its wait or away. A bird that is
                // off its seat and has a shoulder model is sent on.
                if (item == null || Time.time > move.Until || Trust.AwayLeft(item) > 0f)
                {
                    Moves[i] = null;
                    if (item != null && Time.time > move.Until)
                        Log(Plugin.RavenName(munin) + " move dropped: its bird was not in the air in time");
                }
                else if (!On(item) && Shoulder.ModelOf(p, munin) != null)
                {
                    Moves[i] = null;
                    // Moving makes WhyNot skip the arrived and free checks for this one order; the
                    // finally clears it even on an exception.
                    Moving = true;
                    string why;
                    try
                    {
                        // Free moves place the bird at the stored point in lead mode; others run
                        // the stored target again.
                        why = move.Free ? SitHere.Place(p, munin, move.At, move.Rot, null, false, LeadMode) : ToTarget(p, munin, move.T);
                    }
                    finally
                    {
                        Moving = false;
                    }
                    if (why != null)
                        RavenMsg.Center(p, Lang.F("{0}\n{1} летить до тебе.", why, Plugin.RavenName(munin)), 1);
                }
            }
        }

        private static string Go(Player p, bool munin)
        {
            int i = munin ? 1 : 0;
            // Same per-bird OrderGap throttle as GoHere, sharing the same timestamps.
            if (Time.time - _orderAt[i] < OrderGap)
                return null;
            _orderAt[i] = Time.time;
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            if (item == null)
                return Lang.F("{0} нема на плечі.", Plugin.RavenNameGen(munin));
            if (On(item))
            {
                CallFar(p, item, munin);
                return null;
            }
            ItemDrop.ItemData unused;
            string why = WhyNot(p, munin, out unused);
            if (why != null)
                return why;
            PerchView v;
            int seat;
            bool full;
            // When nothing is found, the reply says all nearby perches are full or none is seen
            // within FindRadius.
            if (!FindNear(p, out v, out seat, out full))
                return full
                    ? Lang.T("Усі жердини поруч зайняті.")
                    : Lang.F("{0} не бачить жердини поруч (до {1} м, не за стіною).", Plugin.RavenName(munin), Mathf.RoundToInt(FindRadius));
            Sit(p, v, munin, seat);
            return null;
        }

        internal static string Lead(Player p, bool munin, Vector3 at, Quaternion rot)
        {
            // Returns null silently while a seat request or move is pending. An unseated bird goes
            // straight to the place; a seated one is called off silently and the move waits for
            // MoveOn.
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            if (p == null || item == null)
                return Lang.F("{0} нема на плечі.", Plugin.RavenNameGen(munin));
            int i = munin ? 1 : 0;
            if (Waiting(munin) || Moves[i] != null)
                return null;
            if (!On(item))
            {
                ItemDrop.ItemData unused;
                string why = WhyNot(p, munin, out unused);
                return why ?? SitHere.Place(p, munin, at, rot, null, false, LeadMode);
            }
            if (Trust.Stranger(item, p))
                return Lang.F("{0} не твій — він не сяде, куди ти скажеш.", Plugin.RavenName(munin));
            if (Trust.AwayLeft(item) > 0f)
                return Lang.F("{0} {1}.", Plugin.RavenName(munin), Trust.AwayWord(munin, item));
            string sulk = Quirks.Sulk(p, munin);
            if (sulk != null)
                return sulk + ".";
            CallFar(p, item, munin, "");
            Moves[i] = new Move { Free = true, At = at, Rot = rot, Until = Time.time + MoveWait };
            return null;
        }

        internal static bool Busy(bool munin)
        {
            return Waiting(munin) || Moves[munin ? 1 : 0] != null;
        }

        internal static Transform SpotOf(ItemDrop.ItemData item)
        {
            Spot spot = Where(item);
            GameObject go = spot != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(spot.Zdo) : null;
            return go != null ? go.transform : null;
        }

        /// <summary>
        /// An empty reason makes Leave show no message.
        /// </summary>
        internal static void CallSilent(Player p, ItemDrop.ItemData item, bool munin)
        {
            if (p != null && item != null && On(item))
                CallFar(p, item, munin, "");
        }

        internal static void CallQuiet(Player p, ItemDrop.ItemData item, bool munin)
        {
            if (p == null || item == null || !On(item))
                return;
            // The call runs with grouping on and ends with Together(false) rather than
            // SayTogether, so no return message is shown.
            Together(true);
            try
            {
                CallFar(p, item, munin);
            }
            finally
            {
                Together(false);
            }
        }

        internal static void AllHome(Player p)
        {
            if (p == null)
                return;
            // Orders.ReturnBoth runs first, then the seated birds are called back under one
            // grouped message.
            Orders.ReturnBoth(p);
            Together(true);
            try
            {
                foreach (bool munin in new[] { false, true })
                {
                    ItemDrop.ItemData item = RavenSeat.On(p, munin);
                    if (item != null && On(item))
                        CallFar(p, item, munin);
                }
            }
            finally
            {
                SayTogether(p);
            }
        }

        internal static void OrderBoth(Player p)
        {
            ItemDrop.ItemData hugin = RavenSeat.On(p, false);
            ItemDrop.ItemData munin = RavenSeat.On(p, true);
            // If either bird sits, both seated birds are called back with one message. Otherwise
            // both try to go to perches; two different reasons are shown together and equal ones
            // once.
            bool anySitting = hugin != null && On(hugin) || munin != null && On(munin);
            if (anySitting)
            {
                Together(true);
                try
                {
                    if (hugin != null && On(hugin))
                        CallFar(p, hugin, false);
                    if (munin != null && On(munin))
                        CallFar(p, munin, true);
                }
                finally
                {
                    SayTogether(p);
                }
                return;
            }
            string huginWhy = hugin != null ? Go(p, false) : null;
            string muninWhy = munin != null ? Go(p, true) : null;
            if (huginWhy != null && muninWhy != null && huginWhy != muninWhy)
            {
                RavenMsg.Center(p, huginWhy + "\n" + muninWhy, 1);
                return;
            }
            if (huginWhy != null || muninWhy != null)
                RavenMsg.Center(p, huginWhy ?? muninWhy, 1);
        }

        internal static void ToOdin(Player p, ItemDrop.ItemData item, bool munin, string why)
        {
            // Frees the seat, directly on a loaded perch or else by RPC, then runs Leave with the
            // given reason.
            Spot spot = Where(item);
            if (spot != null)
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(spot.Zdo) : null;
                PerchView v = go != null ? go.GetComponent<PerchView>() : null;
                if (v != null && v.Valid)
                    v.Depart(spot.Seat, spot.Token);
                else if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcGone, spot.Zdo, spot.Seat, spot.Token);
            }
            Leave(p, item, munin, why);
        }

        // A sitter takes off from its perch and flies away on its own.
        internal static ShoulderFlyOff FlyAway(GameObject bird, bool munin, int level, Player owner, Transform face)
        {
            if (bird == null)
                return null;
            // Perch behaviours are removed before ShoulderLife is checked. A bird without one gets
            // the template pose back and a new ShoulderLife with level at least 1.
            foreach (PerchFlight flight in bird.GetComponents<PerchFlight>())
                UnityEngine.Object.DestroyImmediate(flight);
            foreach (PerchLife perchLife in bird.GetComponents<PerchLife>())
                UnityEngine.Object.DestroyImmediate(perchLife);
            foreach (PerchPose pose in bird.GetComponents<PerchPose>())
                UnityEngine.Object.DestroyImmediate(pose);
            foreach (ShoulderPin pin in bird.GetComponents<ShoulderPin>())
                UnityEngine.Object.DestroyImmediate(pin);
            ShoulderLife life = bird.GetComponent<ShoulderLife>();
            if (life == null)
            {
                Raven tpl = Shoulder.Template(munin);
                if (tpl != null && tpl.m_visual != null)
                {
                    ToTemplate(bird, tpl.m_visual);
                    Reveal(bird, false);
                }
                life = bird.AddComponent<ShoulderLife>();
                life.Init(owner != null ? owner : Player.m_localPlayer, munin, Mathf.Max(1, level));
            }
            // Detached while keeping its world position.
            bird.transform.SetParent(null, true);
            ShoulderFlyOff fly = bird.AddComponent<ShoulderFlyOff>();
            fly.Life = life;
            fly.Munin = munin;
            fly.Owner = null;
            Vector3 fwd = face != null ? face.forward : bird.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            fly.Fwd = fwd;
            // Side is the horizontal right of the facing for Hugin and the left for Munin.
            fly.Side = Vector3.Cross(Vector3.up, fwd) * (munin ? -1f : 1f);
            fly.Motor = RavenMotor.Of(bird, munin, owner);
            // An airborne bird starts at once; otherwise after 0.25 s.
            fly.Wait = fly.Motor != null && fly.Motor.Airborne ? 0f : 0.25f;
            AnimDirector.Take(bird, RavenAct.FlyOff, fly, "flies off a perch to Odin");
            return fly;
        }

        internal static void CallFar(Player p, ItemDrop.ItemData item, bool munin)
        {
            CallFar(p, item, munin, null);
        }

        // Calls a bird back from wherever it sits; from a perch not loaded here it flies in from that way.
        private static void CallFar(Player p, ItemDrop.ItemData item, bool munin, string why)
        {
            // Order: the perch of the kept ZDO if loaded; else any loaded perch holding this
            // player's bird of that kind; else the seat is freed remotely and a start point is
            // noted.
            Spot spot = Where(item);
            GameObject go = spot != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(spot.Zdo) : null;
            PerchView v = go != null ? go.GetComponent<PerchView>() : null;
            if (v != null && v.Valid)
            {
                CallBack(p, v, munin, item, why);
                return;
            }
            if (FindLoadedSeat(p, munin, out v))
            {
                Log(Plugin.RavenName(munin) + " called back: its perch by the spot not found here, another seat of it used");
                CallBack(p, v, munin, item, why);
                return;
            }
            Log(Plugin.RavenName(munin) + " called back: its perch is not here"
                + (spot != null ? " (" + Mathf.RoundToInt(Vector3.Distance(p.transform.position, spot.Pos)) + " m off)" : " (no spot kept)")
                + ": it flies in from that way");
            if (spot != null)
            {
                FreeRemote(spot.Zdo, spot.Seat, spot.Token);
                Vector3 away = p.transform.position - spot.Pos;
                away.y = 0f;
                float dist = Vector3.Distance(p.transform.position, spot.Pos);
                if (away.sqrMagnitude > 0.01f)
                {
                    // Example: a seat 200 m away starts the bird 90 m from the player along that
                    // line and 12 m up; a seat within 90 m starts it just above the seat. No note
                    // is made when the player stands on the spot.
                    Vector3 from = dist > StartFar
                        ? p.transform.position - away.normalized * StartFar + Vector3.up * 12f
                        : spot.Pos + Vector3.up * 0.3f;
                    // The start faces the player, turned by the shoulder rotation.
                    NoteLeft(p.GetPlayerID(), munin, from, Quaternion.LookRotation(away.normalized, Vector3.up) * Quaternion.Euler(Shoulder.Rotation), null);
                }
            }
            // The default reason is the perch line, which Leave passes through FromWords for spots
            // and nests.
            Leave(p, item, munin, why ?? Lang.F("{0} летить до тебе з жердини.", Plugin.RavenName(munin)));
        }

        internal static string OrderSub(Player p, bool munin)
        {
            // Short menu status: seated with today's gain, a reason it can't go, or the distance
            // to the nearest visible free perch.
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            if (item == null)
                return Lang.T("нема на плечі");
            if (On(item))
                return Lang.F("сидить · {0} · покликати", DayText(item));
            ItemDrop.ItemData unused;
            string why = WhyNot(p, munin, out unused);
            if (why != null)
                return why.TrimEnd('.').Replace("\n", " ");
            PerchView v;
            int seat;
            bool full;
            if (!FindNear(p, out v, out seat, out full))
                return full ? Lang.T("усі жердини поруч зайняті") : Lang.T("жердини поруч не видно");
            return Lang.F("до жердини {0} м · безкоштовно", Mathf.RoundToInt(Vector3.Distance(v.transform.position, p.transform.position)));
        }

        internal static void CallBack(Player p, PerchView v, bool munin, ItemDrop.ItemData item)
        {
            CallBack(p, v, munin, item, null);
        }

        private static void CallBack(Player p, PerchView v, bool munin, ItemDrop.ItemData item, string why)
        {
            Spot spot = Where(item);
            int seat = spot != null ? spot.Seat : -1;
            // The kept seat is used when its occupant is this player's bird with the kept token;
            // otherwise SeatOf finds it. The seat is released only if it really holds this bird,
            // while Leave runs either way.
            Occupant occ = seat >= 0 ? v.At(seat) : null;
            if (occ == null || occ.Pid != p.GetPlayerID() || occ.Munin != munin || spot != null && occ.Token != spot.Token)
                seat = v.SeatOf(p.GetPlayerID(), munin);
            occ = seat >= 0 ? v.At(seat) : null;
            if (occ != null && occ.Pid == p.GetPlayerID() && occ.Munin == munin)
                v.Release(seat, occ.Token);
            Leave(p, item, munin, why ?? Lang.F("{0} летить до тебе з жердини.", Plugin.RavenName(munin)));
        }

        private static bool FindLoadedSeat(Player p, bool munin, out PerchView view)
        {
            view = null;
            if (p == null)
                return false;
            long pid = p.GetPlayerID();
            foreach (PerchView v in PerchView.All)
            {
                if (v == null || !v.Valid)
                    continue;
                int seat = v.SeatOf(pid, munin);
                if (seat < 0)
                    continue;
                Occupant occ = v.At(seat);
                if (occ != null && occ.Pid == pid && occ.Munin == munin)
                {
                    view = v;
                    return true;
                }
            }
            return false;
        }

        private static PerchView Nearest(Player p)
        {
            PerchView best = null;
            // Nearest non-spot perch within 30 m, for the test commands.
            float bestDist = 30f;
            foreach (PerchView v in PerchView.All)
            {
                if (v.IsSpot)
                    continue;
                float dist = Vector3.Distance(v.transform.position, p.transform.position);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = v;
                }
            }
            return best;
        }

        internal static string TestSit(Player p, bool munin)
        {
            PerchView v = p != null ? Nearest(p) : null;
            if (v == null)
                return Lang.T("Нема жердини ближче 30 м.");
            Sit(p, v, munin);
            return Lang.F("{0} — на жердину ({1} м).", Plugin.RavenName(munin), Mathf.RoundToInt(Vector3.Distance(v.transform.position, p.transform.position)));
        }

        internal static string TestBack(Player p, bool munin)
        {
            PerchView v = p != null ? Nearest(p) : null;
            ItemDrop.ItemData item = v != null ? MineOn(p, v, munin) : null;
            if (item == null)
                return Lang.F("{0} не сидить на найближчій жердині.", Plugin.RavenName(munin));
            CallBack(p, v, munin, item);
            return Lang.F("{0} — з жердини до тебе.", Plugin.RavenName(munin));
        }

        // Whether something not of the perch stands right in front of a seat facing that way.
        internal static bool WallAhead(PerchView v, int seat, bool flip)
        {
            if (v == null)
                return false;
            if (_wallMask == 0)
                _wallMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            Transform facing = v.Facing(seat, flip);
            Vector3 dir = facing.forward;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f)
                return false;
            dir.Normalize();
            Vector3 from = facing.position + Vector3.up * 0.12f;
            int hits = Physics.RaycastNonAlloc(from, dir, _wallHits, WallReach, _wallMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
                if (_wallHits[i].collider != null && !_wallHits[i].collider.transform.IsChildOf(v.transform))
                    return true;
            return false;
        }

        internal static void RequestTurn(PerchView v, int seat)
        {
            Occupant occ = v != null ? v.At(seat) : null;
            if (occ == null)
                return;
            // Short records are padded with "0" to eight fields so the flip field exists. The flip
            // is inverted and the whole record is resent with the seat's outfit and wear lines.
            string[] parts = occ.Raw.Split('|');
            if (parts.Length < 8)
            {
                string[] padded = new string[8];
                for (int i = 0; i < 8; i++)
                    padded[i] = i < parts.Length ? parts[i] : "0";
                parts = padded;
            }
            parts[6] = occ.Flip ? "0" : "1";
            v.Send(seat, string.Join("|", parts) + "\n" + v.Outfit(seat) + "\n" + v.Zdo.GetString(SeatKey(seat) + "w", ""));
        }

        internal static string CallAll(Player p)
        {
            int called = 0;
            // Every seated bird has its seat freed and its keys dropped, each with its own
            // message.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(Mine(p)))
            {
                bool munin;
                if (!On(item) || !RavenItem.IsRaven(item, out munin))
                    continue;
                Spot spot = Where(item);
                if (spot != null)
                    FreeRemote(spot.Zdo, spot.Seat, spot.Token);
                Leave(p, item, munin, Lang.F("{0} покинув жердину й летить до тебе.", Plugin.RavenName(munin)));
                called++;
            }
            return called > 0
                ? Lang.F("Покликано з жердин: {0}.", called)
                : Lang.T("Жоден твій ворон не сидить на жердині.");
        }

        private static void FreeRemote(ZDOID zdo, int seat, string token)
        {
            // Releases directly when the perch is loaded and there is a local player; otherwise
            // RpcGone is routed to target 0 so that a peer holding the ZDO clears it.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            PerchView v = go != null ? go.GetComponent<PerchView>() : null;
            Player local = Player.m_localPlayer;
            if (v != null && v.Valid && local != null)
            {
                v.Release(seat, token);
                return;
            }
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcGone, zdo, seat, token);
        }

        internal static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null)
                return;
            // Argument types must match the calls: Gone takes ZDOID, seat and token; Say and
            // TalkHere take one package.
            ZRoutedRpc.instance.Register<ZDOID, int, string>(RpcGone, OnGone);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSay, OnSay);
            ZRoutedRpc.instance.Register<ZPackage>(RpcTalkHere, OnTalkHere);
            PerchCrowd.Register();
        }

        // A seat freed (seat < 0: the whole perch was broken).
        private static void OnGone(long sender, ZDOID zdo, int seat, string token)
        {
            // A broken perch is acted on only once its ZDO no longer exists here; then every bird
            // of the local player recorded on it comes back.
            if (seat < 0)
            {
                Player p = Player.m_localPlayer;
                if (p == null)
                    return;
                if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(zdo) != null)
                    return;
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(Mine(p)))
                {
                    Spot spot = Where(item);
                    bool munin;
                    if (spot != null && spot.Zdo == zdo && RavenItem.IsRaven(item, out munin))
                        Leave(p, item, munin, Lang.F("Жердину зламали — {0} летить до тебе.", Plugin.RavenName(munin)));
                }
                return;
            }
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            PerchView v = go != null ? go.GetComponent<PerchView>() : null;
            if (v != null && v.Valid)
            {
                // With the perch loaded, only its owner clears the seat, and only for a sender
                // MayChange allows or the target a SitOn follows; ClearIf also checks the token.
                if (v.Owner && (MayChange(sender, v.At(seat)) || SitOn.TargetIs(v, sender)))
                    v.ClearIf(seat, token);
                return;
            }
            // With the perch not loaded, the server edits the stored ZDO and clears the seat
            // record and its "o" and "w" keys when the token and sender match.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;
            ZDO z = ZDOMan.instance.GetZDO(zdo);
            if (z == null)
                return;
            Occupant occ = Parse(z.GetString(SeatKey(seat), ""));
            if (occ != null && occ.Token == token && MayChange(sender, occ))
            {
                z.Set(SeatKey(seat), "");
                z.Set(SeatKey(seat) + "o", "");
                z.Set(SeatKey(seat) + "w", "");
            }
        }

        internal static bool MayChange(long sender, Occupant cur)
        {
            // Allowed: an empty seat or one with no user id; the user who seated the bird; this
            // peer itself; or, for a bird left with a mode, a sender whose player id from
            // Home.PidOf is the bird's owner.
            if (cur == null || cur.Uid == 0L)
                return true;
            if (sender == cur.Uid || sender == ZDOMan.GetSessionID())
                return true;
            return cur.Mode.Length > 0 && Home.PidOf(sender) == cur.Pid;
        }

        internal static void SendSay(ZDOID perch, int seat, string text)
        {
            if (ZRoutedRpc.instance == null)
                return;
            // Package order is ZDOID, seat, text, the order OnSay reads.
            ZPackage pkg = new ZPackage();
            pkg.Write(perch);
            pkg.Write(seat);
            pkg.Write(text);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSay, pkg);
        }

        internal static void SendTalk(ZDOID perch, List<TalkBubble.Line> lines)
        {
            if (ZRoutedRpc.instance == null)
                return;
            ZPackage pkg = new ZPackage();
            pkg.Write(perch);
            // Flags and texts come first, then names and addressees in the same line order;
            // OnTalkHere reads the second block only while bytes remain.
            pkg.Write(lines.Count);
            foreach (TalkBubble.Line line in lines)
            {
                pkg.Write(line.Munin);
                pkg.Write(line.Text);
            }
            foreach (TalkBubble.Line line in lines)
            {
                pkg.Write(line.Name ?? "");
                pkg.Write(line.To ?? "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcTalkHere, pkg);
        }

        private static PerchView Near(ZDOID id)
        {
            Player local = Player.m_localPlayer;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            PerchView v = go != null ? go.GetComponent<PerchView>() : null;
            // Only perches loaded within 60 m of the local player show speech.
            if (v == null || local == null || Vector3.Distance(local.transform.position, v.transform.position) > 60f)
                return null;
            return v;
        }

        private static void OnSay(long sender, ZPackage pkg)
        {
            // Own messages are ignored, text from a sender not holding the perch is dropped, and
            // text over 400 characters is cut.
            if (sender == ZDOMan.GetSessionID())
                return;
            ZDOID id = pkg.ReadZDOID();
            int seat = pkg.ReadInt();
            string text = pkg.ReadString();
            PerchView v = Near(id);
            if (v != null && !v.HeldBy(sender))
                return;
            if (v != null && !string.IsNullOrEmpty(text))
                v.ShowSay(seat, text.Length > 400 ? text.Substring(0, 400) : text);
        }

        private static void OnTalkHere(long sender, ZPackage pkg)
        {
            if (sender == ZDOMan.GetSessionID())
                return;
            ZDOID id = pkg.ReadZDOID();
            // Reads at most four lines.
            int count = Mathf.Min(pkg.ReadInt(), 4);
            List<TalkBubble.Line> lines = new List<TalkBubble.Line>();
            for (int i = 0; i < count; i++)
                lines.Add(new TalkBubble.Line { Munin = pkg.ReadBool(), Text = pkg.ReadString() });
            for (int i = 0; i < lines.Count && pkg.GetPos() < pkg.Size(); i++)
            {
                TalkBubble.Line line = lines[i];
                string name = pkg.ReadString();
                string to = pkg.ReadString();
                line.Name = name.Length > 0 ? name : null;
                line.To = to.Length > 0 ? to : null;
                lines[i] = line;
            }
            PerchView v = Near(id);
            if (v == null || !v.HeldBy(sender) || lines.Count == 0)
                return;
            Player local = Player.m_localPlayer;
            // The last argument tells TalkBubble whether the local player has Hugin on this perch.
            TalkBubble.PlayAt(v, lines, local != null && v.SeatOf(local.GetPlayerID(), false) >= 0);
        }

        internal static void Broke(ZDOID zdo)
        {
            // Seat −1 and no token make every peer check its birds on that ZDO.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcGone, zdo, -1, "");
        }

        // Every frame: pending seats, moves; every 5 seconds the sitting birds charge and are checked.
        internal static void Tick(Player p)
        {
            if (p == null)
                return;
            // Frame order: the world-load clean-up, pending confirmations, moves, then the
            // SitHere, WorldVisit and Home ticks; the rest runs every 5 s.
            BackOnLoad(p);
            if (_pending.Count > 0)
                Confirm(p);
            if (Moves[0] != null || Moves[1] != null)
                MoveOn(p);
            SitHere.Tick();
            WorldVisit.Schedule(p);
            WorldVisit.Tick(p);
            Home.Tick(p);
            if (Time.time < _nextCharge)
                return;
            _nextCharge = Time.time + 5f;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(Mine(p)))
            {
                if (!On(item))
                    continue;
                // Each seated bird is charged before the checks, so a bird that leaves is paid up
                // to now.
                Charge(item);
                Spot spot = Where(item);
                bool munin;
                if (spot == null || !RavenItem.IsRaven(item, out munin))
                    continue;
                // Spot views only: looked up to ask SitOn whether the creature the spot followed
                // is gone.
                GameObject go = spot.PerDay <= 0f && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(spot.Zdo) : null;
                PerchView v = go != null ? go.GetComponent<PerchView>() : null;
                string gone = v != null ? SitOn.Gone(v) : null;
                // A spot bird returns when its followed creature is gone or the player is farther
                // than SitHere.Far; the message is left out while WorldVisit runs.
                if (spot.PerDay <= 0f
                    && (gone != null || Vector3.Distance(p.transform.position, v != null ? v.transform.position : spot.Pos) > SitHere.Far))
                {
                    if (!WorldVisit.Active(munin))
                        RavenMsg.Center(p, gone != null
                            ? Lang.F("{0} — {1} летить до тебе.", gone, Plugin.RavenName(munin))
                            : Grammar.Fix(Lang.F("Ти відійш{{ов|ла}} далеко — {0} летить за тобою.", Plugin.RavenName(munin)), p), 1);
                    Together(true);
                    try
                    {
                        CallFar(p, item, munin);
                    }
                    finally
                    {
                        Together(false);
                    }
                    continue;
                }
                // The perch checks below wait until Ready, 15 s after Spawned.
                if (!Ready)
                    continue;
                // A record from another world lets the bird go here.
                if (spot.World.Length > 0 && World.Length > 0 && spot.World != World)
                {
                    Leave(p, item, munin, Lang.F("{0} лишився на жердині в іншому світі — тут він знову з тобою.", Plugin.RavenName(munin)));
                    continue;
                }
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(spot.Zdo) : null;
                // With the ZDO known, the comfort multiplier is refreshed from the stored
                // environment and the bird is called off if the seat's token isn't its own. An
                // unknown ZDO far away (over 40 m) or in an unloaded area gives no verdict and
                // restarts the count.
                if (zdo != null)
                {
                    Occupant occ = Parse(zdo.GetString(SeatKey(spot.Seat), ""));
                    Misses.Remove(spot.Token);
                    bool roof;
                    int comfort;
                    if (ParseEnv(zdo.GetString(EnvKey, ""), out roof, out comfort))
                        item.m_customData[MulKey] = Mul(roof, comfort).ToString("0.###", CultureInfo.InvariantCulture);
                    if (occ == null || occ.Token != spot.Token)
                        Leave(p, item, munin, Lang.F("{0} зігнали з жердини.\nВін летить до тебе.", Plugin.RavenNameGen(munin)));
                }
                else if (Vector3.Distance(p.transform.position, spot.Pos) > 40f || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(spot.Pos))
                    Misses.Remove(spot.Token);
                else
                {
                    // Loaded area and no ZDO: after four such checks in a row, about 20 s, the
                    // perch counts as gone.
                    int misses;
                    Misses.TryGetValue(spot.Token, out misses);
                    Misses[spot.Token] = ++misses;
                    if (misses >= 4)
                    {
                        Misses.Remove(spot.Token);
                        Leave(p, item, munin, Lang.F("Жердини, де сидів {0}, більше нема.\nВін летить до тебе.", Plugin.RavenName(munin)));
                    }
                }
            }
        }

        internal static void Died(Player p)
        {
            // Only the local player's death counts. Pending seats and moves are always dropped;
            // when Loyal.WorldKeeps, seated birds stay.
            if (p == null || p != Player.m_localPlayer)
                return;
            DropPending();
            Moves[0] = Moves[1] = null;
            if (Loyal.WorldKeeps())
                return;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(Mine(p)))
            {
                if (!On(item))
                    continue;
                Spot spot = Where(item);
                if (spot != null)
                    FreeRemote(spot.Zdo, spot.Seat, spot.Token);
                bool munin;
                if (RavenItem.IsRaven(item, out munin))
                {
                    // Any left-from body is puffed, and Leave runs with no player so nothing is
                    // shown.
                    PuffLeft(p.GetPlayerID(), munin, "its owner died");
                    Leave(null, item, munin, "");
                }
            }
        }

        internal static bool Ready
        {
            get { return _spawnedAt >= 0f && Time.time - _spawnedAt > 15f; }
        }

        internal static void Spawned()
        {
            // Resets state tied to the previous body: pending seats, guests, left-from bodies and
            // miss counts; Ready counts from here.
            _spawnedAt = Time.time;
            DropPending();
            Guests.Reset();
            foreach (Left left in LeftFrom.Values)
                if (left.Bird != null)
                    UnityEngine.Object.Destroy(left.Bird);
            LeftFrom.Clear();
            Misses.Clear();
        }

        private static void PuffLeft(long pid, bool munin, string why)
        {
            Left left;
            if (!LeftFrom.TryGetValue(Who(pid, munin), out left))
                return;
            LeftFrom.Remove(Who(pid, munin));
            Puff(left.Bird, munin, why);
        }

        internal static bool FreshDone
        {
            // True once BackOnLoad has run for the current ZNet instance.
            get { return ZNet.instance != null && _backFor == ZNet.instance; }
        }

        // Once per loaded world: birds that sat somewhere when the game was left are back with the player.
        private static void BackOnLoad(Player p)
        {
            // Once per ZNet instance, every seated bird is taken off its seat silently and without
            // charge.
            if (ZNet.instance == null || _backFor == ZNet.instance)
                return;
            _backFor = ZNet.instance;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(Mine(p)))
            {
                bool munin;
                if (On(item) && RavenItem.IsRaven(item, out munin))
                    Leave(null, item, munin, "", false);
            }
        }

        internal static bool Online(long uid)
        {
            // The player list is cached for one second. The local user, uid 0 and an empty list
            // all count as online.
            if (Time.time - _onlineAt > 1f)
            {
                _onlineAt = Time.time;
                _online.Clear();
                if (ZNet.instance != null)
                    foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                        _online.Add(info.m_characterID.UserID);
            }
            Player local = Player.m_localPlayer;
            if (local != null && uid == local.GetZDOID().UserID)
                return true;
            if (_online.Count == 0 || uid == 0L)
                return true;
            return _online.Contains(uid);
        }

        internal static void Puff(GameObject bird, bool munin, string why)
        {
            if (bird == null)
                return;
            if (!string.IsNullOrEmpty(why))
                Log(Plugin.RavenName(munin) + " gone in a puff: " + why);
            Raven tpl = Shoulder.Template(munin);
            // Plays the template's despawn effect when there is one, then destroys the body.
            if (tpl != null && tpl.m_despawnEffect != null)
                RavenFx.Own(tpl.m_despawnEffect, bird.transform.position, bird.transform.rotation, null, 0.6f, -1);
            UnityEngine.Object.Destroy(bird);
        }

        // "pid|munin|level|token|name|uid|flip|female|voice|mode|rid|timbre|char"
        internal static Occupant Parse(string raw)
        {
            // Needs four fields; the rest are optional and default to empty, false or −1. Example:
            // "7|1|3|a1b2c3" is Munin of player 7 at level 3 with token a1b2c3, no name and uid 0.
            if (string.IsNullOrEmpty(raw))
                return null;
            string[] p = raw.Split('|');
            if (p.Length < 4)
                return null;
            Occupant occ = new Occupant();
            long.TryParse(p[0], out occ.Pid);
            occ.Munin = p[1] == "1";
            int.TryParse(p[2], out occ.Level);
            occ.Token = p[3];
            occ.Name = p.Length > 4 ? p[4] : "";
            if (p.Length > 5)
                long.TryParse(p[5], out occ.Uid);
            occ.Flip = p.Length > 6 && p[6] == "1";
            occ.Female = p.Length > 7 && p[7] == "1";
            if (p.Length > 8 && !int.TryParse(p[8], out occ.Voice))
                occ.Voice = -1;
            if (p.Length > 9)
                occ.Mode = p[9];
            if (p.Length > 10)
                occ.Rid = p[10];
            if (p.Length > 11 && !int.TryParse(p[11], out occ.Timbre))
                occ.Timbre = -1;
            if (p.Length > 12)
                occ.Char = p[12];
            occ.Raw = raw;
            return occ;
        }

        private static long Who(long pid, bool munin)
        {
            // Key for player and bird: pid 7 gives 14 for Hugin and 15 for Munin; Sweep reads the
            // bird from the low bit.
            return pid * 2L + (munin ? 1 : 0);
        }

        // Where a called bird left from, for the shoulder to take it over.
        internal static void NoteLeft(long pid, bool munin, Vector3 pos, Quaternion rot, GameObject bird)
        {
            Left left;
            // A new note for the same bird destroys an older, different body; the note's time
            // starts the HandOver window.
            if (LeftFrom.TryGetValue(Who(pid, munin), out left) && left.Bird != null && left.Bird != bird)
                UnityEngine.Object.Destroy(left.Bird);
            LeftFrom[Who(pid, munin)] = new Left { Pos = pos, Rot = rot, At = Time.time, Bird = bird };
        }

        internal static void Sweep()
        {
            // Runs at most once a second; notes older than HandOver lose their bodies in a puff.
            if (Time.time < _sweepAt || LeftFrom.Count == 0)
                return;
            _sweepAt = Time.time + 1f;
            List<long> old = null;
            foreach (KeyValuePair<long, Left> kv in LeftFrom)
                if (Time.time - kv.Value.At > HandOver)
                {
                    if (old == null)
                        old = new List<long>();
                    old.Add(kv.Key);
                }
            if (old == null)
                return;
            foreach (long key in old)
            {
                Left left = LeftFrom[key];
                Puff(left.Bird, (key & 1L) == 1L, "nobody took it over in " + HandOver + " s");
                LeftFrom.Remove(key);
            }
        }

        internal static string NoPerchWhy(Player pl, bool munin)
        {
            if (pl == null)
                return "no player";
            int count = 0;
            float nearest = float.MaxValue;
            foreach (PerchView v in PerchView.All)
                if (v != null && v.SeatOf(pl.GetPlayerID(), munin) >= 0)
                {
                    count++;
                    nearest = Mathf.Min(nearest, Vector3.Distance(v.transform.position, pl.transform.position));
                }
            if (count == 0)
                return "no left-from note, no seat of it on a loaded perch";
            return "no left-from note; its seat " + Mathf.RoundToInt(nearest) + " m off (reach " + Reach + ")";
        }

        // Where a bird coming back to the shoulder starts from: a fresh left-from note or its seat in reach.
        internal static bool TakeFrom(Player pl, bool munin, out Vector3 pos, out Quaternion rot, out Vector3 vel, out GameObject bird)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            vel = Vector3.zero;
            bird = null;
            if (pl == null)
                return false;
            long pid = pl.GetPlayerID();
            Left left;
            // A note is used once and removed. A fresh note with a body hands the body over; a
            // stale body is destroyed, keeping its place but not its speed; a fresh note without a
            // body gives its stored place; a stale note falls through to the seat search.
            if (LeftFrom.TryGetValue(Who(pid, munin), out left))
            {
                LeftFrom.Remove(Who(pid, munin));
                bool fresh = Time.time - left.At < HandOver;
                if (left.Bird != null)
                {
                    pos = left.Bird.transform.position;
                    rot = left.Bird.transform.rotation;
                    PerchFlight flight = left.Bird.GetComponent<PerchFlight>();
                    if (flight != null)
                        vel = flight.AirVel;
                    if (fresh)
                    {
                        bird = left.Bird;
                        return true;
                    }
                    UnityEngine.Object.Destroy(left.Bird);
                    vel = Vector3.zero;
                }
                else
                {
                    pos = left.Pos;
                    rot = left.Rot;
                }
                if (fresh)
                    return true;
            }
            // Seat search takes the first loaded perch within Reach that holds this bird; for the
            // local player its token must be one the player holds. Give returns the place and
            // facing and hands out the body.
            foreach (PerchView v in PerchView.All)
            {
                int seat = v.SeatOf(pid, munin);
                if (seat < 0 || Vector3.Distance(v.transform.position, pl.transform.position) > Reach)
                    continue;
                if (pl == Player.m_localPlayer && !HasToken(pl, v.At(seat).Token))
                    continue;
                pos = v.Give(seat, out rot, out bird);
                PerchFlight flight = bird != null ? bird.GetComponent<PerchFlight>() : null;
                if (flight != null)
                    vel = flight.AirVel;
                return true;
            }
            return false;
        }

        internal static GameObject SittingBird(Player pl, bool munin, float reach)
        {
            if (pl == null)
                return null;
            long pid = pl.GetPlayerID();
            GameObject best = null;
            float bestSqr = reach * reach;
            foreach (PerchView v in PerchView.All)
            {
                if (v == null)
                    continue;
                int seat = v.SeatOf(pid, munin);
                GameObject bird = seat >= 0 && !v.IsHidden(seat) ? v.BirdAt(seat) : null;
                if (bird == null)
                    continue;
                float sqr = (bird.transform.position - pl.transform.position).sqrMagnitude;
                if (sqr <= bestSqr)
                {
                    bestSqr = sqr;
                    best = bird;
                }
            }
            return best;
        }

        internal static bool Target(Player pl, bool munin, out PerchView view, out int seat)
        {
            view = null;
            seat = -1;
            if (pl == null)
                return false;
            long pid = pl.GetPlayerID();
            // Like TakeFrom's seat search, but takes the nearest seat within Reach and skips
            // hidden seats.
            float bestDist = Reach;
            foreach (PerchView v in PerchView.All)
            {
                int s = v.SeatOf(pid, munin);
                if (s < 0 || v.IsHidden(s))
                    continue;
                if (pl == Player.m_localPlayer && !HasToken(pl, v.At(s).Token))
                    continue;
                float dist = Vector3.Distance(v.transform.position, pl.transform.position);
                if (dist <= bestDist)
                {
                    bestDist = dist;
                    view = v;
                    seat = s;
                }
            }
            return view != null;
        }

        internal static bool FlyTo(GameObject g, ShoulderPin pin, ShoulderLife life, bool munin)
        {
            Player owner = pin != null ? pin.Player : null;
            PerchView v;
            int seat;
            // No seat in reach: returns false and the caller keeps the bird.
            if (!Target(owner, munin, out v, out seat))
                return false;
            PerchFlight flight = g.AddComponent<PerchFlight>();
            flight.View = v;
            flight.Seat = seat;
            flight.Munin = munin;
            flight.Owner = owner;
            flight.Pin = pin;
            flight.Life = life;
            flight.Motor = RavenMotor.Of(g, munin, owner);
            bool airborne = flight.Motor != null && flight.Motor.Airborne;
            // An airborne bird leaves at once and its shoulder pin is turned off; otherwise the
            // fly-off delay applies.
            flight.Wait = airborne ? 0f : ShoulderFlyOff.Delay;
            AnimDirector.Take(g, RavenAct.FlyOff, flight, "flies to a perch");
            if (airborne && pin != null)
                pin.enabled = false;
            // The perch is told that this flight is coming to that seat.
            v.Incoming(seat, flight);
            return true;
        }

        internal static bool Redirect(ShoulderFlyOff fly, Player owner, bool munin, ShoulderLife life, RavenMotor motor)
        {
            PerchView v;
            int seat;
            if (!Target(owner, munin, out v, out seat))
                return false;
            // The fly-off gives up its animation claim before the perch flight takes over, with no
            // wait since the bird is already flying.
            AnimDirector.Release(fly.gameObject, fly);
            PerchFlight flight = fly.gameObject.AddComponent<PerchFlight>();
            flight.View = v;
            flight.Seat = seat;
            flight.Munin = munin;
            flight.Owner = owner;
            flight.Life = life;
            flight.Motor = motor;
            flight.Wait = 0f;
            flight.Launched();
            AnimDirector.Take(fly.gameObject, RavenAct.FlyOff, flight, "turns to a perch");
            v.Incoming(seat, flight);
            return true;
        }
    }
}
