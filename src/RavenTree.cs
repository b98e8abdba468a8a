/*
 * Places, tracks and uses one special tree per land (Meadows, Mountain, AshLands) in the game
 * world. On the server, ServerTick runs once per network session: it goes through every tree
 * object, removes strays and duplicates, then searches a ring round the world's middle for flat,
 * dry ground away from locations and creates a persistent object for each missing kind. On the
 * client, Found adds a tree's rounded position to a list in the player's custom data. MapTick
 * turns that list into minimap pins and drops trees no longer standing. Mix turns two or three
 * runes into a bind chosen by hash and sets a per-tree rest time. Cmd lists the trees or teleports
 * to the nearest one, asking the server when run on a client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace WeldaVex
{
    /// <summary>
    /// Everything here is static; the placement flag, the rejection counters and the pin list are
    /// shared by all callers in the process.
    /// </summary>
    internal static class RavenTree
    {
        /// <summary>
        /// Key in Player.m_customData for the known-tree list, for example "v2|120/-340|" after one
        /// tree is found.
        /// </summary>
        internal const string KnownKey = "RavenWatch_trees";
        /// <summary>
        /// Prefix of the per-tree rest key; IdOf of the tree's position is appended, for example
        /// RestKey + "120/-340".
        /// </summary>
        internal const string RestKey = "RavenWatch_treeRest_";
        private const string PrefabStart = "RavenWatch_tree_";

        /// <summary>
        /// One tree kind: its id, the land it belongs to, the ring of distances from the world's
        /// middle where it may be put, and the number that Kind returns for it.
        /// </summary>
        private sealed class Sort
        {
            public string Id;
            public Heightmap.Biome Land;
            public float Min;
            public float Max;
            /// <summary>
            /// Kind is 0 for the Mountain tree, 1 for Meadows and 2 for AshLands; Kind(Vector3) and
            /// KindNames use these as indices.
            /// </summary>
            public int Kind;
        }

        // One kind per land, with the ring round the middle where it is put.
        private static readonly Sort[] Sorts = new Sort[]
        {
            new Sort { Id = "voroniache_derevo_zelene", Land = Heightmap.Biome.Meadows, Min = 2000f, Max = 6000f, Kind = 1 },
            new Sort { Id = "voroniache_derevo", Land = Heightmap.Biome.Mountain, Min = 2000f, Max = 8500f, Kind = 0 },
            new Sort { Id = "voroniache_derevo_horile", Land = Heightmap.Biome.AshLands, Min = 4000f, Max = 10200f, Kind = 2 },
        };

        /// <summary>
        /// Full prefab names in Sorts order, each PrefabStart plus the id; AllZdos and the
        /// hosting-client prefab check both go through these.
        /// </summary>
        internal static IEnumerable<string> Prefabs
        {
            get
            {
                foreach (Sort s in Sorts) yield return PrefabStart + s.Id;
            }
        }

        /// <summary>
        /// Measured in game days; Mix multiplies it by the day length in seconds.
        /// </summary>
        internal static float RestDays = 3f;   // between two mixings at the same tree

        internal static float FindRange = 400f;
        internal static float UseRange = 8f;

        // ------------------------------------------------------------------ the place
        // Each land has its tree, kind for kind:
        //   voroniache_derevo        — Mountain
        //   voroniache_derevo_zelene — Meadows
        //   voroniache_derevo_horile — AshLands

        internal static string PrefabHere(Vector3 at)
        {
            // With no world generator the land is taken as Mountain. Otherwise the biome at the
            // point is looked up with the same arguments used everywhere else in this class.
            Heightmap.Biome b = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false) : Heightmap.Biome.Mountain;
            foreach (Sort s in Sorts) if (s.Land == b) return PrefabStart + s.Id;
            // A land with no tree of its own falls back to Sorts[1], the Mountain tree.
            return PrefabStart + Sorts[1].Id;
        }

        /// <summary>
        /// Collects the objects of all three tree prefabs into one list; when there is no ZDOMan
        /// the list is empty.
        /// </summary>
        internal static List<ZDO> AllZdos()
        {
            List<ZDO> all = new List<ZDO>();
            if (ZDOMan.instance == null) return all;
            foreach (string pre in Prefabs)
            {
                List<ZDO> here = new List<ZDO>();
                int pos = 0;
                // The call fills here a batch at a time and moves pos on; it returns true once the
                // prefab has been fully walked, so the loop body stays empty.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(pre, here, ref pos)) { }
                all.AddRange(here);
            }
            return all;
        }

        /// <summary>
        /// Maps a stored prefab hash back to its kind by hashing each known name; returns null for
        /// a prefab that is not one of the three trees.
        /// </summary>
        private static Sort SortOf(int prefabHash)
        {
            foreach (Sort s in Sorts)
                if (StringExtensionMethods.GetStableHashCode(PrefabStart + s.Id) == prefabHash) return s;
            return null;
        }

        // ------------------------------------------------------------------ the worldgen
        // Once per world, on the server: one tree of every kind, each in its own land.

        private static bool _placed;
        /// <summary>
        /// The ZNet the last placement ran for; a new instance (a new session or world) clears
        /// _placed.
        /// </summary>
        private static ZNet _world;
        /// <summary>
        /// Rejection tallies for the last Spot search, one per reason, printed when no place is
        /// found.
        /// </summary>
        private static int _land, _sea, _uneven, _fresh;

        /// <summary>
        /// Meant to be called repeatedly. It returns early until the server's managers exist, and
        /// on a hosting client until all three prefabs are registered. After that it does its work
        /// once per ZNet instance.
        /// </summary>
        internal static void ServerTick()
        {
            if (ZNet.instance != _world) { _world = ZNet.instance; _placed = false; }
            if (_placed || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
                WorldGenerator.instance == null || ZoneSystem.instance == null) return;
            if (ZNetScene.instance == null) return;

            // A hosting client waits until the tree prefabs are registered.
            if (!ZNet.instance.IsDedicated())
                foreach (string pre in Prefabs)
                    if (ZNetScene.instance.GetPrefab(pre) == null) return;

            // Set before any work, so a failed search is not retried every tick; Reset clears it.
            _placed = true;
            // A tree of no known kind, in the wrong land or a second of its kind is taken away.
            // One of the right kind on flat ground is kept; one on a slope is moved if a place is found.
            Dictionary<Sort, ZDO> take = new Dictionary<Sort, ZDO>();
            // Trees of the right land that failed the flatness test are kept here, one per kind,
            // to be moved if a better place is found.
            Dictionary<Sort, ZDO> rest = new Dictionary<Sort, ZDO>();
            // Counts every tree removed, both strays and moved trees.
            int water = 0;
            foreach (ZDO z in AllZdos())
            {
                Sort s = SortOf(z.GetPrefab());
                Vector3 at = z.GetPosition();
                // A second tree of an already seen kind is removed whichever dictionary holds the
                // first.
                if (s == null || WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false) != s.Land ||
                    take.ContainsKey(s) || rest.ContainsKey(s))
                {
                    Remove(z); water++;
                    Log("raven tree at " + IdOf(at) + " (" +
                        WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false) + ") taken away: not its land");
                    continue;
                }
                // Fits with the strict 0.7 m limit decides whether a tree stays where it is or
                // becomes a candidate to move.
                if (Fits(at, FlatMax)) take[s] = z; else rest[s] = z;
            }

            // Seeded from the world seed, so the same world gives the same sequence of tries and,
            // given the same state, the same places.
            System.Random rnd = new System.Random(WorldGenerator.instance.GetSeed() ^ 0x52617661);
            int made = 0;
            foreach (Sort t in Sorts)
            {
                if (take.ContainsKey(t)) continue;                // one of the right kind already stands
                ZDO leftover;
                rest.TryGetValue(t, out leftover);
                Vector3 at;
                // If an old tree exists the search is strict (0.7 m only), so a tree on a slope is
                // only replaced by a properly flat one.
                if (!Spot(rnd, t, leftover != null, out at))
                {
                    // When the search fails, a leftover tree is left standing and the loop moves
                    // on to the next kind.
                    Log("no place for the " + t.Id + " tree in " + t.Land + (leftover != null ? ": the old one stays" : "")); continue;
                }
                if (leftover != null)
                {
                    Log("raven tree at " + IdOf(leftover.GetPosition()) + " moved: on a slope or by a building");
                    Remove(leftover); water++;
                }
                string prefab = PrefabStart + t.Id;
                int hash = StringExtensionMethods.GetStableHashCode(prefab);
                // The tree is created as a persistent network object with a random yaw; only its
                // prefab hash, position and rotation are set here.
                ZDO z = ZDOMan.instance.CreateNewZDO(at, hash);
                z.Persistent = true;
                z.SetPrefab(hash);
                z.SetRotation(Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f));
                made++;
                Log("raven tree " + t.Id + " put in " + t.Land + " at " + Mathf.RoundToInt(at.x) + " " + Mathf.RoundToInt(at.z) +
                    " (" + Mathf.RoundToInt(new Vector2(at.x, at.z).magnitude) + " m from the middle)");
            }
            // The world count is the trees kept as they were plus those just made; leftovers that
            // stayed are not counted.
            Log(made + " raven tree(s) put in, " + water + " taken away, " + (take.Count + made) + " in the world");
        }

        /// <summary>
        /// The current session takes ownership of the object before it is destroyed.
        /// </summary>
        private static void Remove(ZDO z)
        {
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        // A place for a tree in its land, within its ring round the middle, on flat dry ground.
        // Where no flat place is found, flatness is eased: 0.7 m → 1.4 m → 2.8 m. A strict
        // search (an old tree still stands) tries only the first; failing that, the old one stays.
        private static readonly System.Reflection.FieldInfo GeneratedZones =
            AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
        /// <summary>
        /// Tries each flatness limit in turn, 0.7, 1.4 and 2.8 m in the loose case, and at each
        /// limit first asks for never generated land, then for any land.
        /// </summary>
        private static bool Spot(System.Random rnd, Sort t, bool strict, out Vector3 at)
        {
            // The counters are cleared per kind, so the log line after a failure shows only the
            // tries for this tree.
            _land = _sea = _uneven = _fresh = 0;
            foreach (float flat in strict ? new[] { FlatMax } : new[] { FlatMax, FlatMax * 2f, FlatMax * 4f })
            {
                if (Spot(rnd, t, flat, true, out at)) return true;     // best kept: land no zone has been generated for yet
                if (Spot(rnd, t, flat, false, out at)) return true;
            }
            // Reached only when every limit and both freshness passes failed; the counters then
            // hold totals over all those passes.
            Log("  (tries: not " + t.Land + " " + _land + ", by the sea " + _sea + ", uneven/water/lava/a place near " +
                _uneven + ", land seen before " + _fresh + ")");
            at = Vector3.zero;
            return false;
        }

        // None of the 3×3 zones round the point has been generated in this world yet.
        private static bool Fresh(Vector3 c)
        {
            // Reads ZoneSystem's private generated-zone set by reflection; if the field is missing
            // or of another type, every point counts as fresh.
            HashSet<Vector2s> gen = GeneratedZones != null ? GeneratedZones.GetValue(ZoneSystem.instance) as HashSet<Vector2s> : null;
            if (gen == null) return true;
            // The zone coordinates are shifted by -1..1 on each axis and cast to short, giving the
            // nine zones centred on the point's own.
            Vector2s z = ZoneSystem.GetZone(c);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (gen.Contains(new Vector2s((short)(z.x + dx), (short)(z.y + dy)))) return false;
            return true;
        }

        /// <summary>
        /// Up to 6000 random points at a uniform angle and a uniform distance between t.Min and
        /// t.Max. For the Meadows tree that is 2000 to 6000 m from the middle.
        /// </summary>
        private static bool Spot(System.Random rnd, Sort t, float flat, bool fresh, out Vector3 at)
        {
            at = Vector3.zero;
            float sea = ZoneSystem.instance.m_waterLevel;
            for (int i = 0; i < 6000; i++)
            {
                float ang = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float dist = t.Min + (float)rnd.NextDouble() * (t.Max - t.Min);
                float x = Mathf.Cos(ang) * dist, z = Mathf.Sin(ang) * dist;
                // Each rejection raises the counter for its reason: wrong land, then near the sea,
                // then Fits failing, then already generated land.
                if (WorldGenerator.instance.GetBiome(x, z, 0.02f, false) != t.Land) { _land++; continue; }
                float y = WorldGenerator.instance.GetHeight(x, z);
                // Ground below 2 m above the water level is refused even where Fits, which
                // requires only 1 m, would pass.
                if (y < sea + 2f) { _sea++; continue; }          // the shore too
                Vector3 c = new Vector3(x, y, z);
                if (!Fits(c, flat)) { _uneven++; continue; }
                if (fresh && !Fresh(c)) { _fresh++; continue; }
                // The tree is set at the lowest height within 1.8 m of the point so that no part
                // of its base floats above the ground.
                at = new Vector3(x, Lowest(c), z);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Radius in metres of the ring of points sampled by Fits; Lowest uses 0.6 of it.
        /// </summary>
        internal static float Footprint = 3f;     // the tree is this big, on the ground
        /// <summary>
        /// Strictest height spread allowed under the tree; Spot eases it to two and four times this
        /// value.
        /// </summary>
        internal static float FlatMax = 0.7f;
        /// <summary>
        /// Minimum flat distance in metres from any location instance in the nine surrounding
        /// zones.
        /// </summary>
        internal static float AwayFromPlaces = 60f;

        /// <summary>
        /// Allows placement to run again in the same session on the next ServerTick.
        /// </summary>
        internal static void Reset() { _placed = false; }

        // Flat: the middle and eight edge points differ little and stand above the water.
        // No lava near, and no location within AwayFromPlaces in the 3×3 zones round it.
        private static bool Fits(Vector3 c, float flatMax)
        {
            // Samples the middle and eight points at 45° steps on a 3 m circle. With heights from
            // 40.1 to 40.6 the spread is 0.5 m, which passes the 0.7 m limit.
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i <= 8; i++)
            {
                float r = i == 0 ? 0f : Footprint;
                float a = i * Mathf.PI / 4f;
                float h = WorldGenerator.instance.GetHeight(c.x + Mathf.Cos(a) * r, c.z + Mathf.Sin(a) * r);
                lo = Mathf.Min(lo, h); hi = Mathf.Max(hi, h);
            }
            // The lowest sample must also stand more than 1 m above the water level.
            if (hi - lo > flatMax || lo < ZoneSystem.instance.m_waterLevel + 1f) return false;
            // Seventeen lava probes: the middle, eight at Footprint and eight at Footprint + 5 m.
            // The angle i·π/4 wraps, so the outer ring lies in the same eight directions.
            for (int i = 0; i <= 16; i++)                                 // lava
            {
                float r = i == 0 ? 0f : (i <= 8 ? Footprint : Footprint + 5f);
                float a = i * Mathf.PI / 4f;
                if (ZoneSystem.IsLavaPreHeightmap(new Vector3(c.x + Mathf.Cos(a) * r, 0f, c.z + Mathf.Sin(a) * r), 0.2f)) return false;
            }
            Vector2s z0 = ZoneSystem.GetZone(c);                          // locations in the 3×3 zones round it
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (ZoneSystem.instance.m_locationInstances.TryGetValue(new Vector2s((short)(z0.x + dx), (short)(z0.y + dy)), out ZoneSystem.LocationInstance loc))
                    {
                        // Only the horizontal distance counts; a location within 60 m of the point
                        // rules it out.
                        Vector3 d = loc.m_position - c; d.y = 0f;
                        if (d.magnitude < AwayFromPlaces) return false;
                    }
            return true;
        }

        /// <summary>
        /// Returns the lowest terrain height among the middle and eight points at 1.8 m.
        /// </summary>
        private static float Lowest(Vector3 c)
        {
            float lo = float.MaxValue;
            for (int i = 0; i <= 8; i++)
            {
                float r = i == 0 ? 0f : Footprint * .6f, a = i * Mathf.PI / 4f;
                lo = Mathf.Min(lo, WorldGenerator.instance.GetHeight(c.x + Mathf.Cos(a) * r, c.z + Mathf.Sin(a) * r));
            }
            return lo;
        }

        // ============================ mixing and the Minimap
        // A tree is known by its rounded position, kept in the player's m_customData.
        internal static string IdOf(Vector3 at) { return Mathf.RoundToInt(at.x) + "/" + Mathf.RoundToInt(at.z); }

        // 0 — icy · 1 — green · 2 — charred: by the land the tree stands in now.
        internal static int Kind(Vector3 at)
        {
            // Like PrefabHere, but with no world generator the land is taken as Meadows, and an
            // unlisted land gives kind 1.
            Heightmap.Biome b = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false) : Heightmap.Biome.Meadows;
            foreach (Sort s in Sorts) if (s.Land == b) return s.Kind;
            return 1;
        }

        internal static float RestLeft(Player p, Vector3 at)
        {
            // Remaining rest time for this tree as stored under RestKey in the player's data; 0
            // when there is no player.
            return p != null ? WorldTime.Left(p.m_customData, RestKey + IdOf(at)) : 0f;
        }

        // ============================ the marks on the Minimap

        internal static readonly string[] KindNames = Lang.Keys(new[] { "крижане", "зелене", "горіле" });
        // What each kind of tree makes of the runes laid on it, in KindNames order.
        internal static readonly string[] HowWeaves = Lang.Keys(new[] { "сплітає холодну в'язь", "сплітає живу в'язь", "сплітає вогняну в'язь" });
        /// <summary>
        /// Colour values in RGBA from 0 to 1.
        /// </summary>
        internal static readonly Color PinColor = new Color(0.93f, 0.80f, 0.50f, 1.0f);
        /// <summary>
        /// The pins this class added, kept so they can be removed when the list or the map changes.
        /// </summary>
        private static readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();
        /// <summary>
        /// The minimap the pins in _pins were added to; a new Minimap instance makes MapTick
        /// rebuild rather than remove them.
        /// </summary>
        private static Minimap _pinMap;
        /// <summary>
        /// The list string the current pins were built from; an equal string with the same map
        /// skips the rebuild.
        /// </summary>
        private static string _pinFor;
        /// <summary>
        /// Private Minimap pin list read by reflection in OldMarks.
        /// </summary>
        private static readonly FieldInfo MapPins = AccessTools.Field(typeof(Minimap), "m_pins");

        // The list of known trees starts with the "v2|" header; each tree is written as "x/z|".

 internal static void Found(Player p, TreeView v)
        {
            // A tree already in the list is detected by "|id|"; since the header ends in "|", the
            // first entry matches too.
            if (p == null || v == null) return;
            string id = IdOf(v.transform.position), s;
            if (!p.m_customData.TryGetValue(KnownKey, out s)) s = "v2|";
            if (s.Contains("|" + id + "|")) return;
            // The id is appended with its trailing separator, so the list keeps the form
            // "v2|x/z|x/z|".
            p.m_customData[KnownKey] = s + id + "|";
            RavenMsg.Center(p, Lang.T("Ти знайш{ов|ла} Вороняче дерево. Біля нього руни можна змішувати."), 1);
            Log("found the raven tree at " + id);
        }

        // A known tree near the player, whose area is loaded but where no tree stands
        // any more, loses its mark.
        private static float _nextGone;

        /// <summary>
        /// Called from MapTick at most every 5 s. It returns the same string when nothing was
        /// dropped, so the pins are not rebuilt.
        /// </summary>
        private static string DropGone(Player p, string raw)
        {
            string kept = "v2|";
            bool any = false;
            foreach (string part in raw.Split('|'))
            {
                // Parts that do not split into two values, such as the "v2" header or the empty
                // tail after the last "|", are skipped and not copied into kept.
                string[] xz = part.Split('/');
                if (xz.Length != 2) continue;
                // The player's own height is used, so the 150 m test below measures horizontal
                // distance only.
                Vector3 at = new Vector3(Errands.F(xz[0], 0f), p.transform.position.y, Errands.F(xz[1], 0f));
                bool left = false;
                // A tree is judged gone only when it is within 150 m and its area is loaded;
                // farther or unloaded entries are always kept.
                if (Vector3.Distance(at, p.transform.position) < 150f && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(at))
                {
                    left = true;
                    foreach (TreeView v in TreeView.All)
                    {
                        if (v == null) continue;
                        Vector3 d = v.transform.position - at; d.y = 0f;
                        // Any tree view within 15 m horizontally counts as the same tree still
                        // standing.
                        if (d.magnitude < 15f) { left = false; break; }
                    }
                }
                if (left) { any = true; Log("the mark of a tree no longer at " + part + " taken off"); }
                else kept += part + "|";
            }
            if (!any) return raw;
            p.m_customData[KnownKey] = kept;
            return kept;
        }

        /// <summary>
        /// Run on the client each tick. It upgrades an old list, prunes gone trees and rebuilds the
        /// pins only when the list or the map has changed.
        /// </summary>
        internal static void MapTick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || Minimap.instance == null) return;
            string s;
            if (!p.m_customData.TryGetValue(KnownKey, out s)) s = string.Empty;
            // A list that does not start with the "v2|" header is rewritten with the header and
            // only its entries whose land is Mountain.
            if (s.Length > 0 && !s.StartsWith("v2|") && WorldGenerator.instance != null)
            {
                string kept = "v2|";                                     // a list without the header keeps only its Mountain trees
                foreach (string part in s.Split('|'))
                {
                    string[] xz = part.Split('/');
                    if (xz.Length == 2 && WorldGenerator.instance.GetBiome(Errands.F(xz[0], 0f), Errands.F(xz[1], 0f), 0.02f, false) == Heightmap.Biome.Mountain)
                        kept += part + "|";
                }
                p.m_customData[KnownKey] = s = kept;
            }
            // More than 3 characters means at least one entry after the "v2|" header.
            if (s.Length > 3 && Time.time >= _nextGone) { _nextGone = Time.time + 5f; s = DropGone(p, s); }
            if (_pinMap == Minimap.instance && _pinFor == s) return;     // the pins change only with a new list or map

            // Old pins are removed only from the same map they were added to; after a map change
            // the list is just cleared.
            if (_pinMap == Minimap.instance) foreach (Minimap.PinData pin in _pins) if (pin != null) Minimap.instance.RemovePin(pin);
            _pins.Clear(); _pinMap = Minimap.instance; _pinFor = s;

            Sprite icon = AbilityIcons.Get("map_tree");
            string name = Lang.T("Вороняче дерево");
            foreach (string part in s.Split('|'))
            {
                string[] xz = part.Split('/');
                if (xz.Length != 2) continue;
                Vector3 at = new Vector3(Errands.F(xz[0], 0f), 0f, Errands.F(xz[1], 0f));
                // Removes any earlier saved pin for this tree before its own pin is added.
                OldMarks(at);
                // Pins are added with the position's y set to 0 and are not saved with the map, so
                // they are rebuilt from the list in every session.
                Minimap.PinData pin = Minimap.instance.AddPin(at, Minimap.PinType.None, name, false, false);
                if (icon != null) pin.m_icon = icon;
                _pins.Add(pin);
            }
            // Gives the current pins to ErrandMap.Trees as well.
            ErrandMap.Trees.Clear();
            ErrandMap.Trees.AddRange(_pins);
        }

        // ------------------------------------------------- the old map pin
        // A saved Icon3 pin with the tree's name within 5 m of a known tree is taken off:
        // the tree now has its own pin.
        private static readonly List<Minimap.PinData> _mapTemp = new List<Minimap.PinData>();
        /// <summary>
        /// Runs backwards because RemovePin takes the pin out of the very list being walked.
        /// </summary>
        private static void OldMarks(Vector3 at)
        {
            List<Minimap.PinData> pins = MapPins != null ? MapPins.GetValue(Minimap.instance) as List<Minimap.PinData> : null;
            if (pins == null) return;
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                Minimap.PinData pin = pins[i];
                if (pin == null || pin.m_type != Minimap.PinType.Icon3 || !pin.m_save) continue;
                if (pin.m_name != "Вороняче дерево" && pin.m_name != "Raven Tree") continue;
                Vector3 d = pin.m_pos - at; d.y = 0f;
                // A squared distance of 25 is a radius of 5 m on the ground.
                if (d.sqrMagnitude > 25f) continue;
                Minimap.instance.RemovePin(pin);
                Log("the old map mark of the tree at " + IdOf(at) + " taken off (now its own picture)");
            }
        }

        // ------------------------------------------------- the result of the mixing
        // The bind is picked from WearCatalog.Binds() by a stable hash of the sorted runes
        // and the tree's kind: the same runes at the same kind of tree give the same bind.

 internal static WearDef Result(List<string> runes, int kind)
        {
            // Picks by index into the current bind list, so adding or reordering binds changes
            // which bind a given set of runes yields.
            List<WearDef> score = WearCatalog.Binds();
            if (score.Count == 0) return null;
            List<string> sorted = new List<string>(runes);
            // Sorting makes the order the runes were chosen in irrelevant, so A+B and B+A at the
            // same kind give the same key.
            sorted.Sort(StringComparer.Ordinal);
            string bowl = string.Join("+", sorted.ToArray()) + "##" + kind;
            // Masking off the sign bit keeps the index non-negative. With hash 1234 and five
            // binds, score[1234 % 5] = score[4].
            int id = bowl.GetStableHashCode() & int.MaxValue;
            return score[id % score.Count];
        }

        // Mixing needs the player near the tree with ravens seated on it, two or three lit
        // runes, and a tree that is not resting. A new bind sets the tree to rest.

        internal static string Mix(Player p, TreeView v, List<string> runes, out string said)
        {
            said = null;
            // Checks run in a fixed order and the first one that fails returns its message:
            // nearness, seated ravens, rune count, every rune lit, then the tree's rest.
            if (p == null || v == null || !v.Near(p)) return Lang.T("Підійди до Воронячого дерева.");
            if (SeatZone.Mine(p, v.Perch).Count == 0) return Lang.T("Спершу посади воронів на дерево.");
            if (runes.Count < 2 || runes.Count > 3) return Lang.T("Вибери дві або три руни.");
            RuneBook.Data d = RuneBook.Of(p);
            foreach (string k in runes) if (!d.Has(k)) return Lang.T("Змішувати можна лише руни, що горять.");
            float rest = RestLeft(p, v.transform.position);
            if (rest > 0f)
                return Lang.F("Дерево ще спить після минулого разу. Ще {0}.",
                    RavenAbilities.Span(rest));
            // The kind comes from the land the tree stands in now, not from its prefab.
            WearDef w = Result(runes, Kind(v.transform.position));
            if (w == null) return Lang.T("Дерево мовчить.");
            if (RuneBook.KnowsBind(p, w.Id))
            {
                said = Lang.F("Руни лягли у в'язь «{0}» — вона тобі вже відома. Дерево не спить.", w.Name);
                // A null return means success; the message for the player is in said.
                return null;                                               // a repetition gets no rest either
            }
            RuneBook.AddBind(p, w.Id);
            // Rest is RestDays times the day length (1800 s without EnvMan), capped at 14340 s.
            // With 1200 s days that is 3 × 1200 = 3600 s.
            WorldTime.Set(p.m_customData, RestKey + IdOf(v.transform.position), Mathf.Min(RestDays * (EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f), 14340f));
            v.Burst();
            said = Lang.F("Руни сплелись у в'язь «{0}»: {1}", w.Name,
                w.Desc.Length > 0 ? w.Desc : Lang.T(WearCatalog.KindNames[(int)w.Kind]));
            Log("mixed " + string.Join("+", runes.ToArray()) + " at " + IdOf(v.transform.position) + " → " + w.Id);
            return null;
        }

        /// <summary>
        /// Does nothing until Plugin.Instance exists; every message is given the same prefix.
        /// </summary>
        internal static void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Raven tree: " + s);
        }

        // ============================================================
        //  `raven tree` — for playtest: where does the tree stand, at once.
        // ============================================================

        internal static string Cmd(Player p, string[] a)
        {
            // a[1] is the action and a[2] an optional land word. An unknown land word stops the
            // command before anything else happens.
            if (p == null) return "Нема гравця.";
            string act = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            Heightmap.Biome land = a.Length > 2 ? LandOf(a[2]) : Heightmap.Biome.None;
            if (a.Length > 2 && land == Heightmap.Biome.None) return "Не знаю такого дерева: " + a[2] + " (green, icy, charred).";
            // Null on a client, which then either asks the server or reports that only the server
            // knows the trees.
            List<Vector3> all = Here();
            if (act == "go")
            {
                if (all != null)
                {
                    // The nearest tree, filtered by land when one is given; bd stays at MaxValue
                    // if none match.
                    Vector3 best = Vector3.zero; float bd = float.MaxValue;
                    foreach (Vector3 q in all)
                    {
                        if (land != Heightmap.Biome.None && (WorldGenerator.instance == null
                            || WorldGenerator.instance.GetBiome(q.x, q.z, 0.02f, false) != land)) continue;
                        float d = Vector3.Distance(p.transform.position, q);
                        if (d < bd) { bd = d; best = q; }
                    }
                    if (bd == float.MaxValue) return land == Heightmap.Biome.None ? "У цьому світі ще нема воронячих дерев." : "Дерева в цій землі нема.";
                    // The player lands 4 m off the tree on both x and z, not on the trunk.
                    ErrandMap.Teleport(p, best + new Vector3(4f, 0f, 4f));
                    return "До дерева: " + Mathf.RoundToInt(best.x) + " " + Mathf.RoundToInt(best.z) + ". raven back — назад.";
                }
                // On a client the question goes to the server through ErrandNet: one slot "t", the
                // lands allowed, and a 0 to 6000 m range round the player.
                const string Names = "RavenTree";
                string only = land != Heightmap.Biome.None ? "|" + land + "|" : null;
                string lands = only ?? "|Meadows|Mountain|AshLands|";
                List<ErrandNet.Ask> ask = new List<ErrandNet.Ask>();
                ask.Add(new ErrandNet.Ask { Slot = "t", Names = Names, Lands = lands,
                    X = p.transform.position.x, Z = p.transform.position.z, Min = 0f, Max = 6000f });
                ErrandNet.Find(ask, (Dictionary<string, string> found) =>
                {
                    // The answer arrives later, so the local player is read again and may have
                    // gone.
                    Player pl = Player.m_localPlayer; if (pl == null) return;
                    string key; Vector3 at;
                    if (found == null || !found.TryGetValue("t", out key) || !ErrandSteps.Point(key, out at))
                    {
                        RavenMsg.Center(pl, "Сервер не знає дерева в межах 6 км (або не відповів).", 1);
                        return;
                    }
                    ErrandMap.Teleport(pl, at + new Vector3(4f, 0f, 4f));
                    RavenMsg.Center(pl, "До дерева: " + key + ". raven back — назад.", 1);
                });
                // Returned at once, before the server answers; the teleport happens in the
                // callback.
                return "Питаю в сервера, де дерево…";
            }
            if (all == null) return "Дерева знає лише сервер; raven tree go — до найближчого (сервер підкаже).";
            if (all.Count == 0) return "У цьому світі ще нема воронячих дерев.";
            StringBuilder sb = new StringBuilder("Воронячі дерева (" + all.Count + "):");
            foreach (Vector3 q in all)
                sb.Append("\n  ").Append(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(q.x, q.z, 0.02f, false).ToString() : "?")
                    .Append(' ').Append(Mathf.RoundToInt(q.x)).Append(' ').Append(Mathf.RoundToInt(q.z))
                    .Append(" — ").Append(Mathf.RoundToInt(Vector3.Distance(p.transform.position, q))).Append(" м");
            return sb.Append("\nraven tree go [green|icy|charred] · raven back — назад").ToString();
        }

        // The trees of this world as the server sees them; null on a client.
        private static List<Vector3> Here()
        {
            // Only a server with a ZDOMan can read the tree objects; anywhere else the result is
            // null.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return null;
            List<Vector3> all = new List<Vector3>();
            foreach (ZDO z in AllZdos()) all.Add(z.GetPosition());
            return all;
        }

        private static Heightmap.Biome LandOf(string s)
        {
            // Matches by prefix in Ukrainian or English. The ash-land prefix on the next line is
            // tested before the shorter Mountain prefix that it begins with, so it is not taken as
            // Mountain.
            s = s.ToLowerInvariant();
            if (s.StartsWith("лук") || s.StartsWith("mead") || s.StartsWith("зел") || s.StartsWith("green")) return Heightmap.Biome.Meadows;
            if (s.StartsWith("горі") || s.StartsWith("поп") || s.StartsWith("ash") || s.StartsWith("char")) return Heightmap.Biome.AshLands;
            if (s.StartsWith("гор") || s.StartsWith("mount") || s.StartsWith("кри") || s.StartsWith("ic")) return Heightmap.Biome.Mountain;
            return Heightmap.Biome.None;
        }
    }
}
