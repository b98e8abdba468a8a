/*
 * Ties pieces to an authored place and looks up the names and layers the author gave them. A piece
 * belongs to a place through the KOf and KAt stamp in its ZDO. Failing that, it belongs through
 * standing within AuthorReach of a place's frame, with its offset then computed in that frame.
 * Tables of "name prefab x y z" lines are read per place and kind, cached, and matched to a piece
 * by prefab and an offset within Near. Loaded keeps a per-place Look of nearby pieces. Name,
 * Layer, Nudge and Reread change the files or caches and bump Version so every cache rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // The parts of an authored place: which pieces belong to it, and the names and layers
    // the owner gave them.  Names and layers live in text files keyed by prefab and
    // rounded offset inside the place's frame.
    internal static class LocParts
    {
        /// <summary>
        /// ZDO key holding the place id that Stamp writes into a copy's piece; an empty value means
        /// the piece is not stamped.
        /// </summary>
        internal const string KOf = "RavenWatch_bpOf";
        /// <summary>
        /// ZDO key holding the piece's offset inside the place's frame, read back by Place.
        /// </summary>
        internal const string KAt = "RavenWatch_bpAt";

        /// <summary>
        /// Offsets match when less than 5 cm apart; the squared comparison uses 0.0025.
        /// </summary>
        private const float Near = 0.05f;
        /// <summary>
        /// Also serves as the aim ray's length and as the search radius for a place with no shape.
        /// </summary>
        internal const float AuthorReach = 60f;
        private const string Names = "names";
        private const string Layers = "layers";

        /// <summary>
        /// The game's piece list, kept after its first successful read by PiecesLoaded.
        /// </summary>
        private static System.Collections.ICollection _allPieces;

        internal static void Stamp(ZDO z, string of, Vector3 local)
        {
            z.Set(KOf, of);
            z.Set(KAt, local);
        }

        // Every stamped piece of the place, cached.
        internal static List<ZNetView> All(string of)
        {
            // Loaded sets All to null whenever it reads the pieces again, so this list is rebuilt
            // after every refresh and only pruned between refreshes.
            Look look = Loaded(of);
            if (look.All == null)
                look.All = Find(of, null, true);
            else
                look.All.RemoveAll(nv => nv == null || !nv.IsValid());
            return look.All;
        }

        // Every piece the owner gave this name, cached.
        internal static List<ZNetView> Named(string of, string name)
        {
            Look look = Loaded(of);
            List<ZNetView> hit;
            // Loaded clears Named on each refresh, so cached hits last only until the next read of
            // the pieces.
            if (!look.Named.TryGetValue(name, out hit))
            {
                List<Entry> same = new List<Entry>();
                foreach (Entry e in Table(of, Names))
                {
                    if (e.Name == name)
                        same.Add(e);
                }

                // A name missing from the table is cached as an empty list, so the table is not
                // scanned again for it until the next refresh.
                hit = same.Count == 0 ? new List<ZNetView>() : Find(of, same, false);
                look.Named[name] = hit;
            }

            // Pieces destroyed since the cache was filled are dropped on every call.
            hit.RemoveAll(nv => nv == null || !nv.IsValid());
            return hit;
        }

        // The spot a name marks in the names table.
        internal static bool NameSpot(string of, string name, out string prefab, out Vector3 local)
        {
            // When several lines carry the same name, the first line wins.
            foreach (Entry e in Table(of, Names))
            {
                if (e.Name != name)
                    continue;
                prefab = e.Prefab;
                local = e.At;
                return true;
            }

            prefab = "";
            local = Vector3.zero;
            return false;
        }

        // The name a recorded piece of the place carries, or "".
        internal static string NameOf(string of, ZNetView nv)
        {
            // The piece must resolve to the same place asked about; Place supplies its offset,
            // from the stamp or from the author frame.
            if (nv == null || !nv.IsValid() || !Place(nv, out string o, out Vector3 l) || o != of)
                return "";
            string prefab = Utils.GetPrefabName(nv.gameObject);
            return At(of, Names, prefab, l);
        }

        // Same lookup as names, in the layers table.
        internal static string LayerOf(string of, ZNetView nv)
        {
            if (nv == null || !nv.IsValid() || !Place(nv, out string o, out Vector3 l) || o != of)
                return "";
            return LayerAt(of, Utils.GetPrefabName(nv.gameObject), l);
        }

        // A listed layer, by the same prefab and offset lookup the names use.
        internal static string LayerAt(string of, string prefab, Vector3 at)
        {
            return At(of, Layers, prefab, at);
        }

        /// <summary>
        /// Matches against the first entry of the given prefab whose offset lies within Near; ""
        /// when there is none.
        /// </summary>
        private static string At(string of, string kind, string prefab, Vector3 at)
        {
            List<Entry> table = Table(of, kind);
            // The index is keyed by the table list itself, so a table read again into a new list
            // gets a new index.
            if (!_byPrefab.TryGetValue(table, out Dictionary<string, List<Entry>> by))
            {
                // Write and Moved drop tables from _tables without dropping their index, so stale
                // indexes pile up; clearing everything past 64 keeps that bounded.
                if (_byPrefab.Count > 64)
                    _byPrefab.Clear();

                _byPrefab[table] = by = new Dictionary<string, List<Entry>>();
                foreach (Entry e in table)
                {
                    if (!by.TryGetValue(e.Prefab, out List<Entry> one))
                        by[e.Prefab] = one = new List<Entry>();

                    one.Add(e);
                }
            }
            if (by.TryGetValue(prefab, out List<Entry> same))
            {
                foreach (Entry e in same)
                {
                    if ((e.At - at).sqrMagnitude < Near * Near)
                        return e.Name;
                }
            }

            return "";
        }


        // Each table is indexed by prefab once, not with every spot asked about.
        private static readonly Dictionary<List<Entry>, Dictionary<string, List<Entry>>> _byPrefab
            = new Dictionary<List<Entry>, Dictionary<string, List<Entry>>>();
        private static readonly Dictionary<string, List<Entry>> _tables = new Dictionary<string, List<Entry>>();

        /// <summary>
        /// Bumped by Reread and by every file write; Loaded compares it with each Look's Ver to
        /// decide on a fresh read.
        /// </summary>
        internal static int Version { get; private set; }

        /// <summary>
        /// Drops every cached table and index, so the next lookup reads the files and resources
        /// again.
        /// </summary>
        internal static void Reread()
        {
            _tables.Clear();
            _byPrefab.Clear();
            Version++;
        }

        /// <summary>
        /// Counts lines in the layers table whose layer text passes the test, not loaded pieces.
        /// </summary>
        internal static int CountIf(string of, System.Func<string, bool> which)
        {
            int n = 0;
            foreach (Entry e in Table(of, Layers))
            {
                if (which(e.Name))
                    n++;
            }

            return n;
        }

        // The place and offset a piece is recorded under: its stamp, else the authored
        // frame it stands in.
        internal static bool Place(ZNetView nv, out string of, out Vector3 at)
        {
            // nv must be valid, since its ZDO is read straight away.
            ZDO z = nv.GetZDO();
            of = z.GetString(KOf, "");
            at = z.GetVec3(KAt, Vector3.zero);
            // A stamp takes precedence, so a copy piece keeps its recorded offset even if it
            // stands inside an author frame.
            if (of.Length > 0)
                return true;

            if (!AuthorFrame(nv.transform.position, out of, out Vector3 c, out Quaternion rot))
                return false;

            // An unstamped piece's offset is derived from its world position in the nearest frame.
            at = BlueprintFrame.Local(c, rot, nv.transform.position);
            return true;
        }

        // The nearest authored frame within AuthorReach of a point.
        internal static bool AuthorFrame(Vector3 p, out string of, out Vector3 c, out Quaternion rot)
        {
            of = "";
            c = Vector3.zero;
            rot = Quaternion.identity;
            // bound shrinks to each accepted distance, so the nearest frame wins. Frames at 40 m
            // and 25 m give the one at 25 m. At an equal distance the later place replaces the
            // earlier one.
            float bound = AuthorReach;
            foreach (Loc loc in Locs.All)
            {
                // Places without a frame are skipped.
                if (!BlueprintFrame.Get(loc.Id, out Vector3 fc, out Quaternion frot))
                    continue;
                float d = (p - fc).magnitude;
                if (d > bound)
                    continue;
                bound = d;
                of = loc.Id;
                c = fc;
                rot = frot;
            }
            return of.Length > 0;
        }

        private static string AuthorFile(string of, string kind)
        {
            return Path.Combine(Blueprint.Data, of + "." + kind + ".txt");
        }

        // The author's own file while authoring, else the bundled one.
        private static List<Entry> Table(string of, string kind)
        {
            // Cache key is "of.kind"; a missing file and resource are cached as an empty table and
            // not retried until Reread or a write.
            if (_tables.TryGetValue(of + "." + kind, out List<Entry> hit))
                return hit;

            hit = new List<Entry>();
            // The author's file is read only while Blueprint.On; otherwise the embedded resource
            // is used even when the file exists.
            if (Blueprint.On && File.Exists(AuthorFile(of, kind)))
                Read(File.ReadAllLines(AuthorFile(of, kind), Encoding.UTF8), hit);
            else
            {
                using (Stream s = typeof(LocParts).Assembly.GetManifestResourceStream(
                    "RavenWatch.blueprints." + of + "." + kind + ".txt"))
                {
                    if (s != null)
                    {
                        using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                            Read(r.ReadToEnd().Replace("\r", "").Split('\n'), hit);
                    }
                }
            }

            _tables[of + "." + kind] = hit;
            return hit;
        }

        private static readonly int AimMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece",
            "piece_nonsolid", "terrain", "vehicle");

        /// <summary>
        /// Refresh timings in seconds for Loaded. LookAgain bounds the reuse of an unanchored look.
        /// MinAgain is the least gap between reads caused by changes. SafeAgain bounds the reuse of
        /// an anchored look outside authoring.
        /// </summary>
        internal static float LookAgain = 2f;
        internal static float MinAgain = 0.25f;
        internal static float SafeAgain = 30f;
        // The game's list of all pieces, counted to notice pieces loading and unloading.
        private static readonly System.Reflection.FieldInfo AllPieces =
            AccessTools.Field(typeof(Piece), "s_allPieces");

        private static readonly Dictionary<string, Look> _looks = new Dictionary<string, Look>();
        private static readonly List<Piece> _near = new List<Piece>();

        private static readonly int PerfLook = NpcPerf.Id("place pieces (деталі місця, огляд)");

        // The piece the player is aiming at.
        internal static ZNetView Aimed(Player p)
        {
            if (p == null || GameCamera.instance == null)
                return null;
            Transform cam = GameCamera.instance.transform;
            // The ray runs from the camera along its forward axis for up to AuthorReach metres,
            // hitting only the layers in AimMask.
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, AuthorReach, AimMask))
                return null;

            // A hit on a child collider resolves to the Piece on its parent.
            Piece pc = hit.collider != null ? hit.collider.GetComponentInParent<Piece>() : null;
            ZNetView nv = pc != null ? pc.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv : null;
        }


        /// <summary>
        /// Blank lines and lines starting with # are ignored.
        /// </summary>
        private static void Read(string[] lines, List<Entry> into)
        {
            foreach (string raw in lines)
            {
                string s = raw.Trim();
                if (s.Length == 0 || s.StartsWith("#"))
                    continue;
                // Fields are split on single spaces, so names cannot contain spaces. Lines with
                // fewer than five fields or unparsable numbers are dropped silently, and extra
                // fields are ignored. "gate piece_x 1.5 0 -2" gives name gate, prefab piece_x,
                // offset (1.5, 0, -2).
                string[] p = s.Split(' ');
                if (p.Length >= 5 && TryF(p[2], out float x) && TryF(p[3], out float y) && TryF(p[4], out float z))
                    into.Add(new Entry { Name = p[0], Prefab = p[1], At = new Vector3(x, y, z) });
            }
        }

        /// <summary>
        /// "-" removes the piece's name; the return value is the text shown to the player, for
        /// success or failure.
        /// </summary>
        internal static string Name(ZNetView nv, string name)
        {
            if (name != "-" && !Blueprint.GoodName(name))
                return "Ім'я елемента: латиниця, цифри, _ чи - (наприклад vkhid_left).";
            string prefab = Write(nv, name, Names);
            if (prefab == null)
                return Bad(nv);
            return name == "-"
                ? "Ім'я з «" + prefab + "» знято."
                : "«" + prefab + "» тепер зветься «" + name + "».";
        }

        internal static string Layer(ZNetView nv, string layer)
        {
            // An empty layer means the same as "-": the line is removed and the piece has no
            // layer.
            if (string.IsNullOrEmpty(layer))
                layer = "-";
            if (layer != "-" && !LocState.GoodLayer(layer))
                return "Шар: " + string.Join(", ", LocState.Layers) +
                       ", only<N>, from<N>, позначки субстанів +1.1 / -1.1 через кому, чи - (без шару).";
            string prefab = Write(nv, layer, Layers);
            if (prefab == null)
                return Bad(nv);

            // LocState.Again runs only after a successful write; the log line records the offset
            // in the same format as the file.
            LocState.Again();
            Loc loc = Place(nv, out string of, out Vector3 at) ? Locs.Get(of) : null;
            if (loc != null)
                loc.Log("layer of " + prefab + " at " + F(at.x) + " " + F(at.y) + " " + F(at.z) +
                        " → " + (layer == "-" ? "none" : layer));
            return layer == "-"
                ? "«" + prefab + "» тепер без шару: є в усіх станах."
                : "«" + prefab + "» тепер: " + LocState.LayerWhen(layer, loc) + ".";
        }

        /// <summary>
        /// The first message covers a missing or invalid piece, the second a piece that Place could
        /// not tie to any place.
        /// </summary>
        private static string Bad(ZNetView nv)
        {
            return nv == null || !nv.IsValid()
                ? "Подивись на будівельний елемент (щоб його було підсвічено) і повтори."
                : "Це не частина Зали: ні поставленої кресленням, ні твоєї (у її рамці, до "
                    + Mathf.RoundToInt(AuthorReach) + " м від середини; рамка — raven blueprint frame zala).";
        }

        // Writes the piece's line into the author's file (seeded from the bundled one on a
        // first write), replacing any line at the same spot; "-" only removes it.
        // Returns the piece's prefab, or null when it is not part of a place.
        private static string Write(ZNetView nv, string name, string kind)
        {
            // Place also accepts stamped copy pieces, so their lines go into the author's file for
            // the copy's place id.
            if (nv == null || !nv.IsValid() || !Place(nv, out string o, out Vector3 l))
                return null;
            string prefab = Utils.GetPrefabName(nv.gameObject);
            string path = AuthorFile(o, kind);
            List<string> keep = new List<string>();
            // Seeding from the bundled resource on the first write keeps its lines, so one edit
            // does not wipe the shipped table.
            if (!File.Exists(path))
            {
                using (Stream s = typeof(LocParts).Assembly.GetManifestResourceStream(
                    "RavenWatch.blueprints." + o + "." + kind + ".txt"))
                {
                    if (s != null)
                    {
                        Directory.CreateDirectory(Blueprint.Data);
                        using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                            File.WriteAllText(path, r.ReadToEnd(), new UTF8Encoding(false));
                    }
                }
            }
            if (File.Exists(path))
            {
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    List<Entry> one = new List<Entry>();
                    // Each line is parsed on its own. Only a line for the same prefab within Near
                    // of this offset is dropped. Comments, malformed lines and other entries are
                    // kept word for word.
                    Read(new[] { raw }, one);
                    if (one.Count == 1 && one[0].Prefab == prefab && (one[0].At - l).sqrMagnitude < Near * Near)
                        continue;
                    keep.Add(raw);
                }
            }
            if (name != "-")
                keep.Add(name + " " + prefab + " " + F(l.x) + " " + F(l.y) + " " + F(l.z));
            // Written without a byte-order mark; dropping the cached table and bumping Version
            // make the next lookup reread the file.
            File.WriteAllLines(path, keep.ToArray(), new UTF8Encoding(false));
            _tables.Remove(o + "." + kind);
            Version++;
            return prefab;
        }

        /// <summary>
        /// Returns null on success, else text for the player; refuses stamped copy pieces so only
        /// the author's own pieces move.
        /// </summary>
        internal static string Nudge(ZNetView nv, Quaternion turn, Vector3 shift, bool level)
        {
            if (nv == null || !nv.IsValid())
                return "Приціл не на деталі.";
            if (nv.GetZDO().GetString(KOf, "").Length > 0)
                return "Це деталь поставленої кресленням копії — крути деталі своєї Зали (еталону).";
            // Ownership is claimed before the ZDO position and rotation are written.
            if (!nv.IsOwner())
                nv.ClaimOwnership();
            Transform t = nv.transform;
            Vector3 from = t.position;
            Vector3 to = from + shift;
            // level ignores turn and keeps only yaw: a rotation of (10, 90, 5) degrees becomes (0,
            // 90, 0).
            Quaternion rot = level
                ? Quaternion.Euler(0f, t.rotation.eulerAngles.y, 0f)
                : turn * t.rotation;
            t.SetPositionAndRotation(to, rot);
            ZDO z = nv.GetZDO();
            z.SetPosition(to);
            z.SetRotation(rot);
            // The flag is written, and BlueprintWearPatch.Forget called, only the first time a
            // piece is nudged.
            if (z.GetInt("RavenWatch_bp", 0) != 1)
            {
                z.Set("RavenWatch_bp", 1);
                BlueprintWearPatch.Forget(nv.gameObject);
            }
            // A pure turn leaves the offset unchanged, so the table lines follow only a shift.
            if (shift != Vector3.zero)
                Moved(nv, from, to);
            return null;
        }

        // Keeps the author's name and layer lines in step with a moved piece.
        private static void Moved(ZNetView nv, Vector3 fromWorld, Vector3 toWorld)
        {
            // The frame is found from the old position and both offsets are taken in it, so a
            // piece pushed past the frame's reach still keeps its lines.
            if (!AuthorFrame(fromWorld, out string o, out Vector3 c, out Quaternion rot))
                return;
            Vector3 from = BlueprintFrame.Local(c, rot, fromWorld);
            Vector3 to = BlueprintFrame.Local(c, rot, toWorld);
            string prefab = Utils.GetPrefabName(nv.gameObject);
            foreach (string kind in new[] { Names, Layers })
            {
                string path = AuthorFile(o, kind);
                // Only author files that already exist are edited; bundled tables are not seeded
                // here.
                if (!File.Exists(path))
                    continue;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    List<Entry> one = new List<Entry>();
                    Read(new[] { lines[i] }, one);
                    // Every line for this prefab within Near of the old offset is moved, keeping
                    // its name or layer text.
                    if (one.Count != 1 || one[0].Prefab != prefab || (one[0].At - from).sqrMagnitude >= Near * Near)
                        continue;
                    lines[i] = one[0].Name + " " + prefab + " " + F(to.x) + " " + F(to.y) + " " + F(to.z);
                    changed = true;
                }
                if (changed)
                {
                    File.WriteAllLines(path, lines, new UTF8Encoding(false));
                    _tables.Remove(o + "." + kind);
                    Version++;
                }
            }
        }

        // The number of pieces loaded: the game's list when it can be read, else the scene's instances.
        private static int PiecesLoaded()
        {
            // The reflected field is read once; if it is missing or not a collection, the scene's
            // instance count is used, and 0 when there is no scene.
            if (_allPieces == null && AllPieces != null)
                _allPieces = AllPieces.GetValue(null) as System.Collections.ICollection;
            if (_allPieces != null)
                return _allPieces.Count;
            return ZNetScene.instance != null ? ZNetScene.instance.NrOfInstances() : 0;
        }

        /// <summary>
        /// One per place. At, Ver, World and Loaded record when and in which world the pieces were
        /// last read. Fixed and Dirty control anchored refreshes, with Centre and Reach used by
        /// PieceChanged. Pieces, Spots and Stamped are parallel lists sharing one index.
        /// </summary>
        private sealed class Look
        {
            /// <summary>
            /// -100 makes a new Look look stale on its first use.
            /// </summary>
            public float At = -100f;
            public int Ver = -1;
            public object World;
            public int Loaded = -1;
            public bool Fixed;
            public bool Dirty;
            public Vector3 Centre;
            public float Reach;
            public readonly List<ZNetView> Pieces = new List<ZNetView>();
            public readonly List<Vector3> Spots = new List<Vector3>();
            public readonly List<bool> Stamped = new List<bool>();
            public readonly Dictionary<string, List<ZNetView>> Named
                = new Dictionary<string, List<ZNetView>>();
            public List<ZNetView> All;
        }

        private static Look Loaded(string of)
        {
            if (!_looks.TryGetValue(of, out Look look))
                _looks[of] = look = new Look();
            int loaded = PiecesLoaded();
            float now = Time.time;
            // An anchored place outside authoring is read again only when a piece near it
            // changed or the long wait ran out; otherwise when the piece count changed.
            bool safe = look.Fixed && !Blueprint.On;
            // World is compared by reference, so a new ZNet instance forces a fresh read even with
            // the same Version.
            if (look.Ver == Version && ReferenceEquals(look.World, ZNet.instance))
            {
                // Unanchored: at 1 s with the same count the look is reused; a changed count at
                // 0.1 s is still inside MinAgain and reused; at 0.5 s it is read again; past 2 s
                // it is always read. Anchored outside authoring: reused up to 30 s unless Dirty
                // and at least 0.25 s old.
                if (safe
                    ? now - look.At < SafeAgain && (!look.Dirty || now - look.At < MinAgain)
                    : now - look.At < LookAgain && (loaded == look.Loaded || now - look.At < MinAgain))
                {
                    return look;
                }
            }

            long start = NpcPerf.Now();
            // State is reset and stamped fresh before searching, so an early return below leaves
            // an empty look that stays cached until the next refresh is due.
            look.At = now;
            look.Ver = Version;
            look.World = ZNet.instance;
            look.Loaded = loaded;
            look.Dirty = false;
            look.Fixed = false;
            look.Pieces.Clear();
            look.Spots.Clear();
            look.Stamped.Clear();
            look.Named.Clear();
            look.All = null;
            // An anchored place is searched around its anchor; otherwise around the player.
            Vector3 centre;
            Quaternion rot;
            Loc loc = Locs.Get(of);
            // A shaped place is searched to its own reach plus a 10 m margin; other places use
            // AuthorReach.
            float reach = loc != null && loc.Shape() ? loc.Reach() + 10f : AuthorReach;
            if (loc != null && loc.Anchor(out centre, out rot))
            {
                look.Fixed = true;
                look.Centre = centre;
                look.Reach = reach;
                // An anchor outside the simulated area is not searched; the look stays empty.
                if (BeyondLoaded(centre, reach))
                {
                    NpcPerf.Add(PerfLook, start);
                    return look;
                }
            }
            else
            {
                if (Player.m_localPlayer == null)
                    return look;
                centre = Player.m_localPlayer.transform.position;
            }

            _near.Clear();
            Piece.GetAllPiecesInRadius(centre, reach, _near);
            foreach (Piece p in _near)
            {
                ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
                // Only pieces that Place ties to this place are kept, stamped or standing in its
                // author frame.
                if (nv == null || !nv.IsValid() || !Place(nv, out string o, out Vector3 l) || o != of)
                    continue;
                look.Pieces.Add(nv);
                look.Spots.Add(l);
                look.Stamped.Add(nv.GetZDO().GetString(KOf, "").Length > 0);
            }
            NpcPerf.Add(PerfLook, start);
            return look;
        }

        // A piece changed at a point: anchored places around it are read again.
        internal static void PieceChanged(Vector3 at)
        {
            if (_looks.Count == 0)
                return;
            foreach (Look look in _looks.Values)
            {
                if (!look.Fixed || look.Dirty)
                    continue;
                // Only horizontal distance counts, with a 2 m margin. With Reach 48, a change at
                // dx 30, dz 40 gives 900 + 1600 = 2500, within 50² = 2500, so the look is marked
                // Dirty.
                float dx = at.x - look.Centre.x, dz = at.z - look.Centre.z, reach = look.Reach + 2f;
                if (dx * dx + dz * dz <= reach * reach)
                    look.Dirty = true;
            }
        }

        // Whether a spot lies outside the simulated area around the reference position.
        private static bool BeyondLoaded(Vector3 at, float reach)
        {
            // Without ZNet or ZoneSystem, or on a dedicated server, the spot counts as loaded and
            // is searched.
            if (ZNet.instance == null || ZoneSystem.instance == null || ZNet.instance.IsDedicated())
                return false;
            Vector3 whereFrom = ZNet.instance.GetReferencePosition();
            // Per-axis square test. A simulation distance of 4 zones, a zone size of 64 and a
            // reach of 40 give (4 + 1) * 64 + 40 = 360 m.
            float span = (ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance + 1)
                * ZoneSystem.instance.m_zoneSize + reach;
            return Mathf.Abs(at.x - whereFrom.x) > span || Mathf.Abs(at.z - whereFrom.z) > span;
        }

        private static List<ZNetView> Find(string of, List<Entry> want, bool stampedOnly)
        {
            // Calling Loaded may refresh the look, so the result reflects the pieces found by that
            // read.
            Look look = Loaded(of);
            List<ZNetView> hit = new List<ZNetView>();
            for (int i = 0; i < look.Pieces.Count; i++)
            {
                ZNetView nv = look.Pieces[i];
                if (nv == null || !nv.IsValid())
                    continue;
                if (stampedOnly && !look.Stamped[i])
                    continue;
                if (want != null && !Wanted(nv, look.Spots[i], want))
                    continue;
                hit.Add(nv);
            }

            return hit;
        }

        private static bool Wanted(ZNetView nv, Vector3 at, List<Entry> want)
        {
            string prefab = Utils.GetPrefabName(nv.gameObject);
            foreach (Entry e in want)
            {
                if (e.Prefab == prefab && (e.At - at).sqrMagnitude < Near * Near)
                    return true;
            }

            return false;
        }

        private static string F(float v)
        {
            // Up to three decimals with a dot separator: 1.23456 becomes "1.235" and 2 becomes
            // "2", matching what TryF parses back.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool TryF(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private struct Entry
        {
            internal string Name;
            internal string Prefab;
            internal Vector3 At;
        }
    }
}
