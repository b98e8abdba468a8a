/*
 * Measures, checks and flattens the terrain under a blueprint's rotated footprint, and removes
 * wild objects from the same area. Footprint builds a padded rectangle in the blueprint's local XZ
 * frame from part positions. Walk visits heightmap vertices within Reach of the placement point
 * and hands each one's distance outside that rectangle, measured after rotating into the local
 * frame, to a callback supplied by Measure, Check or Level. Level snapshots every TerrainComp it
 * touches into the static undo list before editing its height and paint arrays through reflection,
 * then saves them, refreshes heightmaps and grass, and calls Clear. Undo copies back only the
 * snapshots from the latest Level call, because Level empties the list first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class BlueprintGround
    {
        /// <summary>
        /// Returned by Measure when no vertex falls inside the footprint; like Measure's other
        /// results it is an offset from the given centre height.
        /// </summary>
        internal const float NoGround = -0.15f;

        /// <summary>
        /// Check rejects ground whose spread exceeds this; Level also uses it as the width of the
        /// blend band, leaving vertices this far or further outside the footprint untouched.
        /// </summary>
        internal const float MaxDev = 6f;
        /// <summary>
        /// Grows the footprint on every side and is also the minimum height above water level that
        /// Check accepts.
        /// </summary>
        private const float Pad = 1f;
        /// <summary>
        /// Margin and WildPad widen both the vertex search radius and the box that Clear empties.
        /// </summary>
        private const float Margin = 6f;
        /// <summary>
        /// Horizontal radius around each floor position within which Under counts a vertex as
        /// covered.
        /// </summary>
        private const float UnderFloor = 1.6f;
        private const float WildPad = 2f;

        /// <summary>
        /// Bounds live in the blueprint's local frame, so a world point must be rotated by the
        /// inverse placement rotation before testing.
        /// </summary>
        internal struct Rect
        {
            internal float X0;
            internal float X1;
            internal float Z0;
            internal float Z1;
        }

        /// <summary>
        /// Example: parts at x 0 and 4, z 0 and 2 give X 0..4, Z 0..2, padded to X -1..5, Z -1..3.
        /// With an empty list X0 stays far above X1, so Outside reports a huge distance for every
        /// point and nothing counts as inside.
        /// </summary>
        internal static Rect Footprint(List<Blueprint.Part> parts)
        {
            Rect r = new Rect { X0 = float.MaxValue, X1 = float.MinValue, Z0 = float.MaxValue, Z1 = float.MinValue };
            foreach (Blueprint.Part p in parts)
            {
                r.X0 = Mathf.Min(r.X0, p.Pos.x);
                r.X1 = Mathf.Max(r.X1, p.Pos.x);
                r.Z0 = Mathf.Min(r.Z0, p.Pos.z);
                r.Z1 = Mathf.Max(r.Z1, p.Pos.z);
            }
            r.X0 -= Pad;
            r.X1 += Pad;
            r.Z0 -= Pad;
            r.Z1 += Pad;
            return r;
        }

        /// <summary>
        /// Zero for points inside or on the edge, otherwise distance to the nearest edge. Example
        /// with X -1..5, Z -1..3: point (8, 0) gives dx 3, dz 0, result 3; point (8, 7) gives dx 3,
        /// dz 4, result 5.
        /// </summary>
        internal static float Outside(Rect r, Vector3 lp)
        {
            float dx = Mathf.Max(0f, Mathf.Max(r.X0 - lp.x, lp.x - r.X1));
            float dz = Mathf.Max(0f, Mathf.Max(r.Z0 - lp.z, lp.z - r.Z1));
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Private TerrainComp members resolved once; any can be null if the member is not found,
        /// so Level checks the required ones first and treats FInit as optional.
        /// </summary>
        private static readonly FieldInfo FLevel = typeof(TerrainComp).GetField("m_levelDelta", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FSmooth = typeof(TerrainComp).GetField("m_smoothDelta", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FModH = typeof(TerrainComp).GetField("m_modifiedHeight", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FPaint = typeof(TerrainComp).GetField("m_paintMask", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FModP = typeof(TerrainComp).GetField("m_modifiedPaint", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FInit = typeof(TerrainComp).GetField("m_initialized", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo MSave = typeof(TerrainComp).GetMethod("Save", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo FindObjects = AccessTools.Method(typeof(ZDOMan), "FindObjects");
        private static readonly MethodInfo MakeObject = AccessTools.Method(typeof(ZNetScene), "CreateObject");
        /// <summary>
        /// Prefab hash that Made matches against ZDOs to find a terrain compiler that is not yet
        /// instantiated.
        /// </summary>
        private static readonly int CompilerHash = "_TerrainCompiler".GetStableHashCode();
        /// <summary>
        /// Shared by Level, Undo and Forget; holds one snapshot per compiler touched during the
        /// latest Level call.
        /// </summary>
        private static readonly List<Snap> _undo = new List<Snap>();

        /// <summary>
        /// Clones taken before editing, so Undo can copy them back into the compiler's live arrays.
        /// </summary>
        private sealed class Snap
        {
            internal TerrainComp Tc;
            internal float[] Level;
            internal float[] Smooth;
            internal bool[] ModH;
            internal bool[] ModP;
            internal Color[] Paint;
        }

        /// <summary>
        /// Radius from the placement point to the farthest rectangle corner, plus margins; corners
        /// are measured from the local origin, so rotation does not change it. Example: X -1..5, Z
        /// -1..3 gives hx 5, hz 3, sqrt(34) ≈ 5.83, plus 8 ≈ 13.83.
        /// </summary>
        private static float Reach(Rect r)
        {
            float hx = Mathf.Max(Mathf.Abs(r.X0), Mathf.Abs(r.X1));
            float hz = Mathf.Max(Mathf.Abs(r.Z0), Mathf.Abs(r.Z1));
            return Mathf.Sqrt(hx * hx + hz * hz) + Margin + WildPad;
        }

        private delegate void Visit(Heightmap h, int x, int y, Vector3 world, float outside);

        /// <summary>
        /// Vertex grids are (m_width+1) squared, centred on the heightmap's transform with m_scale
        /// spacing; distant LOD heightmaps are skipped. Returns the number of vertices visited.
        /// </summary>
        private static int Walk(Rect r, Vector3 at, Quaternion rot, float reach, Visit v)
        {
            List<Heightmap> hms = new List<Heightmap>();
            Heightmap.FindHeightmap(at, reach, hms);
            Quaternion inv = Quaternion.Inverse(rot);
            int n = 0;
            foreach (Heightmap h in hms)
            {
                if (h == null || h.IsDistantLod)
                {
                    continue;
                }
                // Vertex x maps to a world offset of (x - half) * m_scale; with width 64 and scale
                // 1, x 0 is -32 and x 64 is +32.
                int half = h.m_width / 2;
                Vector3 o = h.transform.position;
                for (int y = 0; y <= h.m_width; y++)
                {
                    for (int x = 0; x <= h.m_width; x++)
                    {
                        Vector3 wp = new Vector3(o.x + (x - half) * h.m_scale, o.y + h.GetHeight(x, y), o.z + (y - half) * h.m_scale);
                        Vector3 d = wp - at;
                        // Flattening makes both the reach test and the rectangle test horizontal.
                        d.y = 0f;
                        if (d.magnitude > reach)
                        {
                            continue;
                        }
                        // The inverse rotation turns the world offset into the blueprint's local
                        // frame before the rectangle test.
                        v(h, x, y, wp, Outside(r, inv * d));
                        n++;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Median height of vertices inside the footprint, relative to c.y. Example: offsets -0.4,
        /// 0.1, 0.3 give 0.1; with an even count the upper middle value is taken.
        /// </summary>
        internal static float Measure(List<Blueprint.Part> parts, Vector3 c, Quaternion rot)
        {
            List<float> under = new List<float>();
            Rect rz = Footprint(parts);
            Walk(rz, c, rot, Reach(rz), delegate(Heightmap h, int x, int y, Vector3 wp, float outside)
            {
                if (outside <= 0f)
                {
                    under.Add(wp.y - c.y);
                }
            });
            if (under.Count == 0)
            {
                return NoGround;
            }
            under.Sort();
            return under[under.Count / 2];
        }

        internal struct Fit
        {
            internal bool Ok;
            internal bool Seen;
            internal float Ground;
            internal float Dev;
            internal string Why;
        }

        internal static Fit Check(List<Blueprint.Part> parts, Vector3 at, Quaternion rot)
        {
            return Check(Footprint(parts), at, rot);
        }

        /// <summary>
        /// Calls BringIn first so nearby heightmaps get their compilers. Fewer than four inside
        /// vertices leaves Seen and Ok false. Ground is the median absolute height and Dev the
        /// larger gap to the lowest or highest vertex. Example: 40, 41, 42, 45 give Ground 42, Dev
        /// max(2, 3) = 3, which passes if Ground is at least Pad above water.
        /// </summary>
        internal static Fit Check(Rect r, Vector3 at, Quaternion rot)
        {
            Fit f = default(Fit);
            BringIn(at, Reach(r));
            List<float> under = new List<float>();
            Walk(r, at, rot, Reach(r), delegate(Heightmap h, int x, int y, Vector3 wp, float outside)
            {
                if (outside <= 0f)
                {
                    under.Add(wp.y);
                }
            });
            if (under.Count < 4)
            {
                f.Why = "Землю тут ще не видно (підійди ближче до місця).";
                return f;
            }
            under.Sort();
            f.Seen = true;
            f.Ground = under[under.Count / 2];
            f.Dev = Mathf.Max(f.Ground - under[0], under[under.Count - 1] - f.Ground);
            // Falls back to a water level of 30 when the zone system is missing.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Water is checked before slope, so a low and uneven site reports the water reason.
            if (f.Ground < sea + Pad)
            {
                f.Why = "Тут надто низько — вода поруч (земля " + (f.Ground - sea).ToString("0.0") + " м над водою).";
                return f;
            }
            if (f.Dev > MaxDev)
            {
                f.Why = "Тут надто криво: земля під залою відходить на " + f.Dev.ToString("0.0")
                        + " м (можна до " + MaxDev.ToString("0") + "). Пошукай рівніше.";
                return f;
            }
            f.Ok = true;
            return f;
        }

        internal static string Level(List<Blueprint.Part> parts, Vector3 at, Quaternion rot, float ground, bool bare = true,
            List<Vector3> bareUnder = null, float bareRound = 0f)
        {
            return Level(Footprint(parts), at, rot, ground, bare, bareUnder, bareRound);
        }

        /// <summary>
        /// Levels a square around the player, half-size clamped to 1..30, rotated by yaw only, to
        /// the height of the player's position. With bare false and no radius, every vertex near
        /// the square gets the empty paint mask and its paint-modified flag cleared.
        /// </summary>
        internal static string LevelHere(Player p, float half)
        {
            if (p == null)
            {
                return "Нема гравця.";
            }
            half = Mathf.Clamp(half, 1f, 30f);
            Rect r = new Rect { X0 = -half, X1 = half, Z0 = -half, Z1 = half };
            Vector3 at = p.transform.position;
            string s = Level(r, at, Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f), at.y, false, null, 0f);
            return s + ". Назад: raven blueprint ground undo";
        }

        /// <summary>
        /// Returns a status message. Clearing the undo list before the first edit means only this
        /// call can be undone afterwards.
        /// </summary>
        internal static string Level(Rect r, Vector3 at, Quaternion rot, float ground, bool bare,
            List<Vector3> bareUnder, float bareRound)
        {
            if (FLevel == null || FSmooth == null || FModH == null || FPaint == null || FModP == null || MSave == null)
            {
                return "земля: гра змінилась, вирівняти не вдалось";
            }
            _undo.Clear();
            float reach = Reach(r);
            Dictionary<Heightmap, TerrainComp> comps = new Dictionary<Heightmap, TerrainComp>();
            int moved = 0;
            int capped = 0;
            Quaternion inv = Quaternion.Inverse(rot);
            Walk(r, at, rot, reach, delegate(Heightmap h, int x, int y, Vector3 wp, float outside)
            {
                // Vertices at or beyond the blend band are left alone.
                if (outside >= MaxDev)
                {
                    return;
                }
                TerrainComp tc;
                // The first vertex of each heightmap finds its compiler, claims network ownership
                // when not the owner, and snapshots the arrays before any edit.
                if (!comps.TryGetValue(h, out tc))
                {
                    tc = Compiler(h);
                    if (tc == null || (FInit != null && !(bool)FInit.GetValue(tc)))
                    {
                        // Storing null makes the remaining vertices of that heightmap skip without
                        // looking up the compiler again.
                        comps[h] = null;
                        return;
                    }
                    ZNetView zn = tc.GetComponent<ZNetView>();
                    if (zn != null && zn.IsValid() && !zn.IsOwner())
                    {
                        zn.ClaimOwnership();
                    }
                    _undo.Add(new Snap
                    {
                        Tc = tc,
                        Level = (float[])((float[])FLevel.GetValue(tc)).Clone(),
                        Smooth = (float[])((float[])FSmooth.GetValue(tc)).Clone(),
                        ModH = (bool[])((bool[])FModH.GetValue(tc)).Clone(),
                        Paint = (Color[])((Color[])FPaint.GetValue(tc)).Clone(),
                        ModP = (bool[])((bool[])FModP.GetValue(tc)).Clone()
                    });
                    comps[h] = tc;
                }
                if (tc == null)
                {
                    return;
                }
                float[] levels = (float[])FLevel.GetValue(tc);
                float[] smooth = (float[])FSmooth.GetValue(tc);
                bool[] modH = (bool[])FModH.GetValue(tc);
                // Arrays are row-major with m_width+1 entries per row, matching Walk's grid.
                int i = y * (h.m_width + 1) + x;
                if (i < 0 || i >= levels.Length)
                {
                    return;
                }
                // m is 0 inside the footprint, so goal equals ground, and rises smoothly to 1 at
                // MaxDev, leaving the height as it is. Example: outside 3 gives 3/6 = 0.5,
                // smoothstep 0.5, goal halfway between ground and the current height.
                float m = Mathf.SmoothStep(0f, 1f, outside / MaxDev);
                float goal = Mathf.Lerp(ground, wp.y, m);
                // Adding the smooth delta and then zeroing it keeps the change in level plus
                // smooth equal to goal - wp.y.
                float delta = goal - wp.y + smooth[i];
                smooth[i] = 0f;
                float l = levels[i] + delta;
                // Level deltas are held to ±8; clamped vertices are counted for the message.
                if (l > 8f || l < -8f)
                {
                    capped++;
                }
                levels[i] = Mathf.Clamp(l, -8f, 8f);
                modH[i] = true;
                // Paint changes only within 0.5 of the footprint. A positive bareRound paints dirt
                // inside that horizontal radius of the placement point; otherwise dirt needs bare
                // and either no floor list or a nearby floor. Everything else gets the empty mask
                // with its flag cleared.
                if (outside <= 0.5f)
                {
                    Color[] paint = (Color[])FPaint.GetValue(tc);
                    bool[] modP = (bool[])FModP.GetValue(tc);
                    Vector3 dd = wp - at;
                    dd.y = 0f;
                    bool b = bareRound > 0f ? dd.sqrMagnitude <= bareRound * bareRound
                        : (bare && (bareUnder == null || Under(bareUnder, inv * (wp - at))));
                    if (i < paint.Length)
                    {
                        paint[i] = b ? Heightmap.m_paintMaskDirt : Heightmap.m_paintMaskNothing;
                        modP[i] = b;
                    }
                }
                moved++;
            });
            // After all edits, each edited compiler is saved and its heightmap refreshed;
            // heightmaps stored as null are skipped.
            foreach (KeyValuePair<Heightmap, TerrainComp> kv in comps)
            {
                if (kv.Value == null)
                {
                    continue;
                }
                MSave.Invoke(kv.Value, new object[] { false });
                kv.Key.Poke(0, false);
            }
            if (ClutterSystem.instance != null)
            {
                ClutterSystem.instance.ResetGrass(at, reach);
            }
            // Removed objects are not in the snapshots, so Undo restores terrain only.
            int cleared = Clear(r, at, rot);
            return "земля вирівняна (" + moved + " точок"
                + (capped > 0 ? ", " + capped + " вперлись у межу гри 8 м" : "") + ")"
                + (cleared > 0 ? ", прибрано дерев і каміння: " + cleared : "");
        }

        /// <summary>
        /// Tries to instantiate a compiler for each nearby non-LOD heightmap that has none.
        /// </summary>
        private static void BringIn(Vector3 at, float reach)
        {
            List<Heightmap> hms = new List<Heightmap>();
            Heightmap.FindHeightmap(at, reach, hms);
            foreach (Heightmap h in hms)
            {
                if (h == null || h.IsDistantLod)
                {
                    continue;
                }
                if (TerrainComp.FindTerrainCompiler(h.transform.position) == null)
                {
                    Made(h);
                }
            }
        }

        /// <summary>
        /// Fallback order: existing compiler, one instantiated from a stored ZDO, then one created
        /// by the heightmap.
        /// </summary>
        private static TerrainComp Compiler(Heightmap h)
        {
            TerrainComp tc = TerrainComp.FindTerrainCompiler(h.transform.position);
            return tc ?? Made(h) ?? h.GetAndCreateTerrainCompiler();
        }

        /// <summary>
        /// Looks in the heightmap's zone for a compiler ZDO with no live instance, instantiates it
        /// and returns the compiler then found at the heightmap's position; if none is found it
        /// tries the next match. Null when reflection members or managers are missing.
        /// </summary>
        private static TerrainComp Made(Heightmap h)
        {
            if (FindObjects == null || MakeObject == null || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return null;
            }
            List<ZDO> outside = new List<ZDO>();
            FindObjects.Invoke(ZDOMan.instance, new object[] { ZoneSystem.GetZone(h.transform.position), outside, new HashSet<ZoneSystem.SectorIndex>() });
            foreach (ZDO z in outside)
            {
                if (z != null && z.GetPrefab() == CompilerHash && !ZNetScene.instance.HaveInstance(z))
                {
                    MakeObject.Invoke(ZNetScene.instance, new object[] { z });
                    TerrainComp made = TerrainComp.FindTerrainCompiler(h.transform.position);
                    if (made != null)
                    {
                        return made;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Copies each snapshot back using the snapshot's length, saves and refreshes the
        /// heightmap, skipping destroyed compilers and invalid network views. The list is emptied
        /// whatever happens, so a second call returns an empty string.
        /// </summary>
        internal static string Undo()
        {
            if (_undo.Count == 0)
            {
                return "";
            }
            int done = 0;
            foreach (Snap s in _undo)
            {
                if (s.Tc == null)
                {
                    continue;
                }
                ZNetView zn = s.Tc.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid())
                {
                    continue;
                }
                if (!zn.IsOwner())
                {
                    zn.ClaimOwnership();
                }
                Array.Copy(s.Level, (float[])FLevel.GetValue(s.Tc), s.Level.Length);
                Array.Copy(s.Smooth, (float[])FSmooth.GetValue(s.Tc), s.Smooth.Length);
                Array.Copy(s.ModH, (bool[])FModH.GetValue(s.Tc), s.ModH.Length);
                Array.Copy(s.Paint, (Color[])FPaint.GetValue(s.Tc), s.Paint.Length);
                Array.Copy(s.ModP, (bool[])FModP.GetValue(s.Tc), s.ModP.Length);
                MSave.Invoke(s.Tc, new object[] { false });
                // The heightmap is taken from the same object, or otherwise looked up at the
                // compiler's position.
                Heightmap h = s.Tc.GetComponent<Heightmap>() ?? Heightmap.FindHeightmap(s.Tc.transform.position);
                if (h != null)
                {
                    h.Poke(0, false);
                }
                done++;
            }
            _undo.Clear();
            return done > 0 ? " Землю повернуто як була (дерева й каміння — ні)." : "";
        }

        /// <summary>
        /// Drops the snapshots without restoring them.
        /// </summary>
        internal static void Forget()
        {
            _undo.Clear();
        }

        /// <summary>
        /// Both the floor positions and the point are in the blueprint's local frame; height is
        /// ignored, and an empty list gives false.
        /// </summary>
        private static bool Under(List<Vector3> floors, Vector3 local)
        {
            foreach (Vector3 f in floors)
            {
                float dx = f.x - local.x;
                float dz = f.z - local.z;
                if (dx * dx + dz * dz <= UnderFloor * UnderFloor)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Empties the rectangle grown by Margin + WildPad on each side and rotated to the
        /// placement. Example: X -1..5, Z -1..3 gives local centre (2, 0, 1), hx 11, hz 10, and a
        /// zone search radius of about 14.87.
        /// </summary>
        internal static int Clear(Rect r, Vector3 at, Quaternion rot)
        {
            if (FindObjects == null || ZDOMan.instance == null)
            {
                return 0;
            }
            Vector3 local = new Vector3((r.X0 + r.X1) * 0.5f, 0f, (r.Z0 + r.Z1) * 0.5f);
            Vector3 c = at + rot * local;
            float hx = (r.X1 - r.X0) * 0.5f + Margin + WildPad;
            float hz = (r.Z1 - r.Z0) * 0.5f + Margin + WildPad;
            float reach = Mathf.Sqrt(hx * hx + hz * hz);
            Quaternion inv = Quaternion.Inverse(rot);
            // A square of half-size reach, the box diagonal, covers the rotated box whatever the
            // angle.
            Vector2s z0 = ZoneSystem.GetZone(c - new Vector3(reach, 0f, reach));
            Vector2s z1 = ZoneSystem.GetZone(c + new Vector3(reach, 0f, reach));
            List<ZDO> sink = new List<ZDO>();
            int n = 0;
            for (int x = z0.x; x <= z1.x; x++)
            {
                for (int y = z0.y; y <= z1.y; y++)
                {
                    sink.Clear();
                    FindObjects.Invoke(ZDOMan.instance, new object[] { new Vector2s((short)x, (short)y), sink, new HashSet<ZoneSystem.SectorIndex>() });
                    foreach (ZDO z in sink)
                    {
                        // Only objects that Wild.Is accepts and that do not carry the flag set to
                        // 1 are removed.
                        if (!Wild.Is(z))
                        {
                            continue;
                        }
                        if (z.GetInt("RavenWatch_bp", 0) == 1)
                        {
                            continue;
                        }
                        Vector3 d = inv * (z.GetPosition() - c);
                        if (Mathf.Abs(d.x) > hx || Mathf.Abs(d.z) > hz)
                        {
                            continue;
                        }
                        // Ownership passes to this session before the object is destroyed.
                        z.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(z);
                        n++;
                    }
                }
            }
            return n;
        }
    }
}
