using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Picks a place in the world for the nightmare to stand.
    ///
    /// The checks only read the world: ground height, biome, nearby bases, locations and map pins.
    /// None of them spawns or moves anything. Callers sample random spots until one passes.
    /// </summary>
    internal static class WorldSpot
    {
        internal const float TreeWeighs = 6f; // the weight of each tree in a pitch's score
        // radius kept clear of the player's pins, bases and pieces
        internal static float Clear = 70f;
        internal static int Tries = 40;
        internal static int Samples = 160;
        internal static int Finalists = 16; // how many dry pitches are checked in full
        internal static float UnknownTrees = 0.5f; // tree count assumed for a pitch whose area is not loaded
        internal static float CloseTrees = 10f; // radius of the inner tree count
        internal static float OpenFrom = 1.2f; // forest factor at which the ground counts as fully open
        internal static float ForestWeighs = 8f; // how much forest weighs against open ground

        internal static string Why = "";

        private static readonly List<Piece> _pieces = new List<Piece>();
        private static readonly Collider[] _hits = new Collider[256];
        private static int _wet, _steep, _based, _placed, _ground, _groundMask, _treeMask;

        /// <summary>
        /// 0..1 by how much of it is forest, times its weight. Any land other than Meadows
        /// costs a fixed amount on top.
        /// </summary>
        internal static float Forest(Vector3 q)
        {
            // Open ground costs nothing and full forest costs ForestWeighs. With OpenFrom 1.2, a
            // forest factor of 0.6 gives (1.2 - 0.6) / 1.2 = 0.5, so 4; a factor of 1.2 or more
            // gives 0. Plains, say, at factor 0.6 would cost 4 + 3 = 7.
            float a = Mathf.Clamp01((OpenFrom - WorldGenerator.GetForestFactor(q)) / OpenFrom) * ForestWeighs;
            return WorldGenerator.instance.GetBiome(q) == Heightmap.Biome.Meadows ? a : a + OtherLand;
        }
        internal static float OtherLand = 3f; // the cost of any land that is not Meadows

        /// <summary>
        /// Is there water within this radius? Two rings of eight samples around the spot.
        /// </summary>
        private static bool WaterNear(Vector3 q, float r, float water)
        {
            for (int ring = 1; ring <= 2; ring++)
                for (int i = 0; i < 8; i++)
            {
                float ang = i * 45f * Mathf.Deg2Rad;
                // Ring 1 samples at half the radius and ring 2 at the full radius. With r = 20,
                // that is 8 points at 10 and 8 at 20.
                float d = r * ring / 2f;
                if (WorldGenerator.instance.GetHeight(q.x + Mathf.Cos(ang) * d, q.z + Mathf.Sin(ang) * d) < water + 0.5f)
                    return true;
            }
            return false;
        }

        private static void Start()
        {
            // The counters and Why are reset each search. After a success Why stays empty; it is
            // filled only when a search ends.
            _wet = _steep = _based = _placed = _ground = 0;
            Why = "";
        }

        private static string Told() => $"вода {_wet}, круто {_steep}, база {_based}, місця світу {_placed}, земля {_ground}";

        /// <summary>
        /// The whole of the choice: dry, level land that is not near anything of the player's
        /// and not near a world location. Each refusal is counted by its reason.
        /// </summary>
        private static bool Fits(Player p, ref Vector3 q, string lands, float water, float shore, string ignore, bool anyLand)
        {
            if (!Dry(ref q, lands, water, shore)) return false;
            // anyLand still needs dry, level ground but skips the base and location checks.
            if (anyLand) return true;
            if (NearBase(p, q, ignore)) { _based++; return false; }
            if (NearPlace(q)) { _placed++; return false; }
            return true;
        }

        /// <summary>Whether the ground at this spot is dry, level land in a biome the player may be sent to.</summary>
        private static bool Dry(ref Vector3 q, string lands, float water, float shore)
        {
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(q);
            if (biome == Heightmap.Biome.Ocean || biome == Heightmap.Biome.None) { _wet++; return false; }
            if (biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.DeepNorth)
                if (lands == null || !lands.Contains("|" + biome + "|")) return false;
            float fy = WorldGenerator.instance.GetHeight(q.x, q.z);
            // The spot itself must be 1.5 above water. With a shore radius, every ring sample must
            // also be at least 0.5 above water.
            if (fy < water + 1.5f || (shore > 0f && WaterNear(q, shore, water))) { _wet++; return false; }
            float steep = 0f;
            // The four neighbours are 2 apart. A height change of more than 1.2 to any of them
            // refuses the spot as steep.
            foreach (Vector2 step in new[] { new Vector2(2f, 0f), new Vector2(-2f, 0f), new Vector2(0f, 2f), new Vector2(0f, -2f) })
                steep = Mathf.Max(steep, Mathf.Abs(WorldGenerator.instance.GetHeight(q.x + step.x, q.z + step.y) - fy));
            if (steep > 1.2f) { _steep++; return false; }
            // The spot comes back at the generated ground height. Pick and Best use this y.
            q.y = fy;
            return true;
        }

        private static Vector3 Round(Vector3 from, float min, float max)
        {
            Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
            return from + new Vector3(dir.x, 0f, dir.y) * UnityEngine.Random.Range(min, max);
        }

        /// <summary>
        /// The first spot in a ring around `from` that fits. For the fight's pitch, which also
        /// needs open ground around it, see `Best`.
        /// </summary>
        internal static bool Pick(Player p, Vector3 from, float min, float max, bool loaded, string ignore, out Vector3 at, float shore = 0f, bool anyLand = false)
        {
            at = Vector3.zero;
            Start();
            if (p == null || WorldGenerator.instance == null) return false;
            // Without a zone system, 30 is taken as the water level. Best refuses instead.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            p.m_customData.TryGetValue("RavenWatch_lands", out string lands);
            for (int i = 0; i < Tries; i++)
            {
                Vector3 q = Round(from, min, max);
                if (!Fits(p, ref q, lands, water, shore, ignore, anyLand)) continue;
                // what stands on the ground can only be checked where the area is loaded
                if (loaded && !GroundClear(q, out q)) { _ground++; continue; }
                at = q;
                return true;
            }
            Why = Told();
            return false;
        }

        /// <summary>
        /// The best of many spots for the fight. Dry spots are sampled and scored by how uneven
        /// the ground is and how much forest there is; the best of them are then checked against
        /// bases and locations and scored again by the trees standing around them, and the lowest
        /// score wins.
        /// </summary>
        internal static bool Best(Player p, Vector3 from, float min, float max, float r, float shore, out Vector3 at, out int trees, out float uneven)
        {
            at = Vector3.zero; trees = 0; uneven = 0f;
            Start();
            if (p == null || WorldGenerator.instance == null || ZoneSystem.instance == null) return false;
            float water = ZoneSystem.instance.m_waterLevel;
            float score = float.MaxValue;
            p.m_customData.TryGetValue("RavenWatch_lands", out string lands);

            var pitches = new List<KeyValuePair<float, Vector3>>();
            for (int i = 0; i < Samples; i++)
            {
                Vector3 q = Round(from, min, max);
                // Only dryness and steepness are checked here. The base and location checks are
                // costlier, so they run only on the best-keyed pitches below.
                if (Dry(ref q, lands, water, shore)) pitches.Add(new KeyValuePair<float, Vector3>(Uneven(q, r) + Forest(q), q));
            }
            pitches.Sort((x, y) => x.Key.CompareTo(y.Key));

            int fits = 0;
            foreach (var pitch in pitches)
            {
                // The tree term added to a key is never negative, so a pitch's final score is at
                // least its key. Once a key reaches the best score so far, no later pitch in the
                // sorted list can win.
                if (fits >= Finalists || pitch.Key >= score) break;     // sorted, so none of the rest can do better
                Vector3 q = pitch.Value;
                if (NearBase(p, q, null)) { _based++; continue; }
                if (NearPlace(q)) { _placed++; continue; }
                // A finalist is counted before the ground check. A pitch refused for its ground
                // still uses up one of the Finalists slots.
                fits++;
                bool here = Here(q);
                if (here && !GroundClear(q, out q)) { _ground++; continue; }
                int close = here ? TreesNear(q, r) : 0;
                // the trees right at the pitch count twice
                int wood = here ? TreesNear(q, Mathf.Min(r, CloseTrees)) : 0;
                // Trees within CloseTrees of the pitch are counted in both close and wood. For
                // example, 3 trees within r, 1 of them within 10, give (3 + 1) * 6 = 24 plus the
                // key. An unloaded pitch pays a flat 0.5 * 6 = 3 instead, so it can beat a loaded
                // pitch with a tree.
                float s = (here ? close + wood : UnknownTrees) * TreeWeighs + pitch.Key;
                if (s >= score) continue;
                // trees reports only the trees within r, without the doubled inner ones. uneven is
                // measured again at the ground-height spot.
                score = s; at = q; trees = close; uneven = Uneven(q, r);
            }
            Why = Told();
            // This is false only when no finalist got a score: every dry pitch was near a base or
            // location, or failed its ground check, or none was dry.
            return score < float.MaxValue;
        }

        /// <summary>How far the ground height swings across a circle of radius r around the spot.</summary>
        internal static float Uneven(Vector3 q, float r)
        {
            float low = float.MaxValue, high = float.MinValue;
            // There are 25 samples: the centre, then 8 points each at r/3, 2r/3 and r.
            for (int ring = 0; ring <= 3; ring++)
                for (int i = 0; i < (ring == 0 ? 1 : 8); i++)
                {
                    float ang = i * 45f * Mathf.Deg2Rad, d = r * ring / 3f;
                    float fy = WorldGenerator.instance.GetHeight(q.x + Mathf.Cos(ang) * d, q.z + Mathf.Sin(ang) * d);
                    if (fy < low) low = fy;
                    if (fy > high) high = fy;
                }
            return high - low;
        }

        /// <summary>
        /// Whether the spot is near something the player has made their own: the custom spawn
        /// point, a saved map pin, a base area, or a piece placed by a player.
        ///
        /// A piece whose prefab name is `ignore` does not count.
        /// </summary>
        internal static bool NearBase(Player p, Vector3 q, string ignore)
        {
            try
            {
                PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                // The custom spawn point is kept 1.5 times as clear as the rest: 105 with Clear at
                // 70.
                if (prof != null && prof.HaveCustomSpawnPoint() && Flat(prof.GetCustomSpawnPoint(), q) < Clear * 1.5f) return true;
                if (Minimap.instance != null)
                    foreach (Minimap.PinData pin in Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>())
                        if (pin != null && pin.m_save && Flat(pin.m_pos, q) < Clear) return true;
            }
            catch (Exception e) { Log($"map pins unreadable: {e.Message}"); }
            if (EffectArea.GetBaseValue(q, Clear) > 0) return true;
            _pieces.Clear();
            Piece.GetAllPiecesInRadius(q, Clear, _pieces);                 // anyone's, not just a friend's
            foreach (Piece piece in _pieces)
                if (piece != null && piece.IsPlacedByPlayer() && Utils.GetPrefabName(piece.gameObject) != ignore) return true;
            return false;
        }

        /// <summary>
        /// Whether a spot is inside or near one of the world's locations.
        /// </summary>
        internal static bool NearPlace(Vector3 q)
        {
            // A world location counts within 60 of its centre in flat distance, whatever its own
            // size.
            if (Location.IsInsideLocation(q, 40f) || Location.IsInsideNoBuildLocation(q)) return true;
            try
            {
                if (ZoneSystem.instance != null)
                    foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.GetLocationList())
                        if (Flat(loc.m_position, q) < 60f) return true;
            }
            catch (Exception e) { Log($"location list unreadable: {e.Message}"); }
            return false;
        }

        /// <summary>
        /// Whether the ground at a loaded spot is free: nothing solid stands above it, no ward
        /// denies access, and it is not inside a location. `spot` gets the ground height.
        /// </summary>
        internal static bool GroundClear(Vector3 q, out Vector3 spot)
        {
            spot = q;
            if (ZoneSystem.instance == null) return false;
            float y0 = ZoneSystem.instance.GetGroundHeight(q);
            spot.y = y0;
            // The ray starts 40 above the ground and runs 45, so it ends 5 below the ground.
            // Anything solid or built that it meets more than 0.4 above the ground means the spot
            // is covered.
            if (Physics.Raycast(new Vector3(q.x, y0 + 40f, q.z), Vector3.down, out RaycastHit hit, 45f, GroundMask)
                && hit.point.y > y0 + 0.4f) return false;
            if (!PrivateArea.CheckAccess(spot, 0f, false, false)) return false;
            if (Location.IsInsideLocation(spot, 30f)) return false;
            return true;
        }

        /// <summary>
        /// How many separate trees stand within r of the spot.
        /// </summary>
        private static int TreesNear(Vector3 q, float r)
        {
            // At most 256 colliders are seen, so a dense wood can be under-counted.
            int hits = Physics.OverlapSphereNonAlloc(q, r, _hits, TreeMask);
            // Each tree counts once, whatever the number of its colliders.
            var trees = new HashSet<TreeBase>();            // one tree may have several colliders
            for (int i = 0; i < hits; i++)
            {
                TreeBase t = _hits[i] != null ? _hits[i].GetComponentInParent<TreeBase>() : null;
                if (t != null) trees.Add(t);
            }
            return trees.Count;
        }

        /// <summary>static_solid | piece | terrain.</summary>
        private static int GroundMask
        {
            // The mask is built on first use and cached. A value of 0 means it has not been built
            // yet.
            get { if (_groundMask == 0) _groundMask = LayerMask.GetMask("static_solid", "piece", "terrain"); return _groundMask; }
        }

        /// <summary>Default | static_solid | Default_small.</summary>
        private static int TreeMask
        {
            get { if (_treeMask == 0) _treeMask = LayerMask.GetMask("Default", "static_solid", "Default_small"); return _treeMask; }
        }

        /// <summary>Whether the area is loaded: its zone is loaded and the scene around it is ready.</summary>
        internal static bool Here(Vector3 q)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(q)
                && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(q);
        }

        /// <summary>Distance with the height left out.</summary>
        internal static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log($"WorldSpot: {s}"); }
    }
}
