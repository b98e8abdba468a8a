/*
 * Keeps one cached map per NPC home point: a 101 by 101 grid of one-metre cells laid around the
 * home. It answers which places belong to the base, where to stand, and why a spot is refused.
 * For() finds or creates the map and calls Fresh(), which uses touch, settle and age timers to
 * decide whether Begin() should start Make as a full or partial coroutine on Plugin.Instance.
 * Touched() and LandTouched() mark dirty areas in every base they reach, and until those are
 * rebuilt Refuse() answers that the bounds are still being computed. MakeThings() builds new
 * furniture lists that replace the old ones only at its end, and Show()/Hide() draw the edge as
 * dots and minimap pins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Splatform;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeldaVex
{
    internal sealed partial class NpcBase
    {
        /// <summary>
        /// Half-width of the grid in metres. With Cell 1 it gives _w = 2 * 50 / 1 + 1 = 101 cells
        /// per side, and Covering() uses it as the displayed radius.
        /// </summary>
        internal const float Reach = 50f;
        /// <summary>
        /// Radius in metres that stands in for the map while it is not Ready, in Holds(), Inside(),
        /// Spot() and In(bool[], Vector3).
        /// </summary>
        internal const float Open = 20f;
        internal const float Strip = 4f;
        internal const float Cell = 1f;
        private const int Yard = 200;
        private const float Bank = 1.2f;
        /// <summary>
        /// Seconds a rebuild may run before Fresh() treats it as broken off and starts a full one.
        /// </summary>
        private const float Stuck = 30f;
        /// <summary>
        /// Seconds used both as the prune interval and as the minimum gap and wait before a dirty
        /// map is rebuilt.
        /// </summary>
        private const float Least = 60f;
        /// <summary>
        /// Seconds since the last touch after which the area counts as settled.
        /// </summary>
        private const float Settle = 3f;
        /// <summary>
        /// Seconds after the first request after which the first map is built even while touches
        /// keep coming.
        /// </summary>
        private const float FirstWait = 15f;
        /// <summary>
        /// A base that is not making and has not been asked for in this many seconds is dropped by
        /// Prune().
        /// </summary>
        private const float Forgotten = 600f;
        private const float Budget = 1.5f;
        internal const float TouchPad = 6f;
        /// <summary>
        /// Reason codes stored per cell in _why and turned into text by Refuse(). WhyFar is also
        /// used for points off the grid.
        /// </summary>
        private const byte WhyWall = 1;
        private const byte WhyBank = 2;
        private const byte WhyWater = 3;
        private const byte WhyOpen = 4;
        private const byte WhyFence = 5;
        private const byte WhyFar = 6;
        /// <summary>
        /// Height above the given top from which Bridged() casts its ray.
        /// </summary>
        private const float Storey = 3.5f;
        /// <summary>
        /// Minimum normal.y for a ray hit to count as a walkable floor in Bridged() and Floor(),
        /// i.e. a slope of at most about 26 degrees.
        /// </summary>
        private const float FlatFloor = 0.9f;

        /// <summary>
        /// World position the grid is laid around. Cell (0,0) sits at Centre minus Reach on both x
        /// and z.
        /// </summary>
        internal readonly Vector3 Centre;
        internal bool Ready;
        internal bool Fenced;
        /// <summary>
        /// Set by Begin(). While it is set, Prune() never drops the base.
        /// </summary>
        internal bool Making;
        internal int Pieces;
        internal int Blockers;
        internal int Banks;
        private readonly int _w;
        private float _edgeFar;
        private float _edgeNear;
        /// <summary>
        /// Time Begin() started the current rebuild, checked against Stuck.
        /// </summary>
        private float _startedAt;
        /// <summary>
        /// Last time For() returned this base. Prune() ages bases by it.
        /// </summary>
        private float _askedAt;
        /// <summary>
        /// With _dx1 &lt; _dx0 the dirty area is the whole grid; otherwise it is the inclusive cell
        /// rectangle _dx0.._dx1 by _dy0.._dy1.
        /// </summary>
        private bool _dirty;
        private int _dx0;
        private int _dy0;
        /// <summary>
        /// When _dirty last became true, so a steady stream of touches still leads to a rebuild
        /// after Least seconds.
        /// </summary>
        private float _dirtySince;
        /// <summary>
        /// Inclusive cell rectangle the running rebuild covers. Refuse() answers "still computing"
        /// inside it.
        /// </summary>
        private int _mx0;
        private int _my0;
        /// <summary>
        /// Components of RoundKinds over every piece MakeThings() was given, inside or not. The
        /// field is null until the first MakeThings() finishes.
        /// </summary>
        private Dictionary<Type, List<Component>> _round;
        /// <summary>
        /// Components of Kinds that stand inside the base.
        /// </summary>
        private Dictionary<Type, List<Component>> _things;
        private List<Transform> _tables;
        private List<WearNTear> _wears;
        private List<Piece> _tubs;
        /// <summary>
        /// The ZNet.instance the cache belongs to. When it differs, For() empties All and the other
        /// static methods ignore the cache.
        /// </summary>
        private static object _world;
        private static float _nextPrune;
        /// <summary>
        /// Counts the rebuilds Begin() has started.
        /// </summary>
        private int _gen;
        private GameObject _shown;
        private static Material _spark;

        private NpcBase(Vector3 centre)
        {
            Centre = centre;
            // Example: Reach 50 and Cell 1 give RoundToInt(100) + 1 = 101, putting the home at
            // cell 50,50.
            _w = Mathf.RoundToInt(2f * Reach / Cell) + 1;
        }

        internal static NpcBase For(Vector3 home)
        {
            // The cache is bound to one ZNet.instance, so on a change every cached base is dropped
            // and the new instance is recorded.
            if (!ReferenceEquals(_world, ZNet.instance)) { All.Clear(); _world = ZNet.instance; }
            if (Time.time >= _nextPrune) Prune();
            // Packs the rounded x into the upper 32 bits and the rounded z, as unsigned, into the
            // lower bits. Homes that round to the same metre share one base, which keeps the first
            // home as Centre. Example: (10.4, y, -3.6) gives key (10 << 32) ^ 0xFFFFFFFC.
            long key = ((long)Mathf.RoundToInt(home.x) << 32) ^ (uint)Mathf.RoundToInt(home.z);
            NpcBase b;
            if (!All.TryGetValue(key, out b)) { b = new NpcBase(home); All[key] = b; }
            // Marks the base as in use before Fresh(), which may start a rebuild.
            b._askedAt = Time.time;
            b.Fresh();
            return b;
        }

        /// <summary>
        /// Returns components of a RoundKinds type across all pieces, or null before the first
        /// MakeThings() or for other types.
        /// </summary>
        internal List<Component> Round(Type t)
        {
            List<Component> l;
            return _round != null && _round.TryGetValue(t, out l) ? l : null;
        }

        /// The home of the base a point stands in (its displayed area, Reach out),
        /// or null
        internal static NpcBase Covering(Vector3 at)
        {
            // Bases from an earlier ZNet.instance are not consulted.
            if (!ReferenceEquals(_world, ZNet.instance)) return null;
            // Returns the first base in dictionary order whose lists exist and whose Centre is
            // within Reach on the ground plane; overlapping bases are not ranked.
            foreach (NpcBase b in All.Values)
                if (b._round != null && Utils.DistanceXZ(at, b.Centre) <= Reach) return b;
            return null;
        }

        /// <summary>
        /// Cached facts about one prefab. Mask has bit i set when the prefab holds a component of
        /// Kinds[i]; the flags record the other component checks.
        /// </summary>
        private sealed class PieceKind
        {
            internal int Mask;
            internal bool Table, Wet, Wears, Heart;
        }
        /// <summary>
        /// Describes a piece by its prefab. The facts are computed once per prefab id, and every
        /// later instance of that prefab gets the same cached object.
        /// </summary>
        private static PieceKind KindOf(Piece pc)
        {
            ZNetView nv = pc.GetComponent<ZNetView>();
            // The prefab id is the ZDO's prefab when the network view is valid, otherwise the
            // stable hash of the prefab name.
            int prefab = nv != null && nv.IsValid() ? nv.GetZDO().GetPrefab() : Utils.GetPrefabName(pc.gameObject).GetStableHashCode();
            PieceKind k;
            if (PieceKinds.TryGetValue(prefab, out k)) return k;
            k = new PieceKind();
            for (int i = 0; i < Kinds.Length; i++)
                if (pc.GetComponentInChildren(Kinds[i]) != null) k.Mask |= 1 << i;
            // A table is a prefab whose name contains "table" and that is neither a crafting
            // station nor a map table.
            k.Table = Utils.GetPrefabName(pc.gameObject).ToLowerInvariant().Contains("table")
                      && pc.GetComponentInChildren<CraftingStation>() == null && pc.GetComponentInChildren<MapTable>() == null;
            k.Wet = pc.GetComponentInChildren<WaterVolume>() != null;
            k.Wears = pc.GetComponent<WearNTear>() != null;
            k.Heart = pc.GetComponentInChildren<NpcHeart>() != null;
            PieceKinds[prefab] = k;
            return k;
        }

        /// <summary>
        /// Returns components of a Kinds type that stood inside the base, or null before the first
        /// MakeThings().
        /// </summary>
        internal List<Component> Things(Type t)
        {
            List<Component> l;
            return _things != null && _things.TryGetValue(t, out l) ? l : null;
        }

        internal List<Transform> Tables
        {
            get { return _tables; }
        }

        internal List<WearNTear> Wears
        {
            get { return _wears; }
        }

        internal List<Piece> Tubs
        {
            get { return _tubs; }
        }

        /// <summary>
        /// Per-cell arrays are indexed x + y * _w and stay empty until a map is made. _cells lists
        /// the inside cells and _edge the border cells found by MakeEdge().
        /// </summary>
        private float[] _h = new float[0];
        private bool[] _in = new bool[0];
        private readonly List<int> _cells = new List<int>();
        private readonly List<int> _edge = new List<int>();
        /// <summary>
        /// _madeAt starts at -1000 so the Least gap in Fresh() never holds back an early rebuild.
        /// _bornAt below zero means Fresh() has not run yet.
        /// </summary>
        private float _madeAt = -1000f, _bornAt = -1f;

        /// <summary>
        /// An empty wall array makes Begin() rebuild the whole grid.
        /// </summary>
        private bool[] _pieceWall = new bool[0];
        private bool[] _bank = new bool[0];
        /// <summary>
        /// Starts as the empty rectangle, which means the whole grid whenever _dirty is set.
        /// </summary>
        private int _dx1 = -1, _dy1 = -1;
        /// <summary>
        /// Last time a build or land touch reached this base; Fresh() compares it with Settle.
        /// </summary>
        private float _touchedAt = -1000f;

        private int _mx1 = -1, _my1 = -1;
        /// Who may be where, and why one may not
        private bool[] _holds = new bool[0];
        private byte[] _why = new byte[0];
        /// <summary>
        /// LocState.LookVersion read at the start of the last finished MakeThings(). A mismatch
        /// makes Fresh() mark the map dirty.
        /// </summary>
        private int _lookVersion = -1;

        /// Pins Show() put on the map, removed on hide
        private readonly List<Minimap.PinData> _shownPins = new List<Minimap.PinData>();

        /// <summary>
        /// Drops bases that are not making and have not been asked for in Forgotten seconds,
        /// removing their shown edge first. It runs at most once per Least seconds.
        /// </summary>
        private static void Prune()
        {
            _nextPrune = Time.time + Least;
            // Keys are collected first because a Dictionary cannot be changed while it is
            // enumerated.
            List<long> gone = null;
            foreach (KeyValuePair<long, NpcBase> kv in All)
            {
                if (!kv.Value.Making && Time.time - kv.Value._askedAt > Forgotten)
                {
                    if (gone == null) gone = new List<long>();
                    gone.Add(kv.Key);
                }
            }
            if (gone != null)
            {
                foreach (long key in gone)
                {
                    All[key].Hide();
                    All.Remove(key);
                }
            }
        }

        /// <summary>
        /// Decides whether to start a rebuild, in this order: a stuck rebuild restarts in full, a
        /// first map waits for settling or FirstWait, and a ready map is rebuilt once dirty.
        /// </summary>
        private void Fresh()
        {
            if (_bornAt < 0f) _bornAt = Time.time;
            // Without the plugin instance there is nothing to run the coroutine on.
            if (Plugin.Instance == null) return;
            if (Making)
            {
                // Example: a rebuild started at 100 s is left alone until 130 s, then restarted
                // whole.
                if (Time.time - _startedAt < Stuck) return;
                Npcs.Log("base at " + Mathf.RoundToInt(Centre.x) + "," + Mathf.RoundToInt(Centre.z) + ": its making broke off, made whole again");
                Begin(true);
                return;
            }
            bool settled = Time.time - _touchedAt >= Settle;
            if (!Ready)
            {
                // Example: born at 0 s with touches every second, the first build waits until 15
                // s. After 3 s with no touches it starts at once.
                if (!settled && Time.time - _bornAt < FirstWait) return;
                Begin(true);
                return;
            }
            // When nothing is dirty the rectangle is the empty sentinel, so a look change marks
            // the whole grid. An already dirty map keeps its area.
            if (_lookVersion != LocState.LookVersion && !_dirty)
            {
                _dirty = true;
                _dirtySince = Time.time;
            }
            // A rebuild needs three things: the map is dirty, Least seconds have passed since
            // _madeAt, and the area is settled or has been dirty for Least seconds. Example: dirty
            // at 200 s with touches every second, it waits until 260 s.
            if (!_dirty || Time.time - _madeAt < Least || !settled && Time.time - _dirtySince < Least) return;
            Begin(false);
        }

        private void Begin(bool full)
        {
            Making = true;
            _startedAt = Time.time;
            _gen++;
            // Copies the dirty rectangle before it is reset below.
            int x0 = _dx0, y0 = _dy0, x1 = _dx1, y1 = _dy1;
            // A marked rectangle exists only when the map is dirty and the rectangle is non-empty.
            bool marked = _dirty && _dx1 >= _dx0;
            bool whole = full || !Ready || _pieceWall.Length == 0;
            // _mx* is what Refuse() treats as being remade: the whole grid unless a partial
            // rebuild has a marked rectangle.
            if (whole || !marked)
            {
                _mx0 = _my0 = 0;
                _mx1 = _my1 = _w - 1;
            }
            else
            {
                _mx0 = x0;
                _my0 = y0;
                _mx1 = x1;
                _my1 = y1;
            }
            // Clearing the dirty state here lets touches during the rebuild mark a new area for
            // the next one.
            _dirty = false;
            _dx0 = _dy0 = 0;
            _dx1 = _dy1 = -1;
            // Width and height count inclusive cells, so cells 78..82 give width 5. An unmarked
            // rebuild gets a zero rectangle.
            Plugin.Instance.StartCoroutine(Make(whole, marked ? new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1) : new RectInt(0, 0, 0, 0)));
        }

        /// <summary>
        /// Marks the touched disc dirty in every base whose grid it can reach, comparing squared
        /// distances.
        /// </summary>
        internal static void Touched(Vector3 at, float r)
        {
            if (All.Count == 0 || !ReferenceEquals(_world, ZNet.instance)) return;
            foreach (NpcBase b in All.Values)
            {
                float dx = at.x - b.Centre.x;
                float dz = at.z - b.Centre.z;
                // Example: with r 2, a base whose Centre is up to 52 m away is reached.
                float far = Reach + r;
                if (dx * dx + dz * dz <= far * far) b.Mark(at, r);
            }
        }

        /// <summary>
        /// Land changes mark every reached base dirty over its whole grid, because the rectangle is
        /// reset to the empty sentinel.
        /// </summary>
        internal static void LandTouched(Vector3 at, float r)
        {
            if (All.Count == 0 || !ReferenceEquals(_world, ZNet.instance)) return;
            foreach (NpcBase b in All.Values)
            {
                float dx = at.x - b.Centre.x;
                float dz = at.z - b.Centre.z;
                float far = Reach + r;
                if (dx * dx + dz * dz > far * far) continue;
                if (!b._dirty)
                {
                    b._dirty = true;
                    b._dirtySince = Time.time;
                }
                b._dx0 = b._dy0 = 0;
                b._dx1 = b._dy1 = -1;
                b._touchedAt = Time.time;
            }
        }

        /// <summary>
        /// Grows the dirty rectangle by the cell box of a disc of radius r around at, clamped to
        /// the grid.
        /// </summary>
        private void Mark(Vector3 at, float r)
        {
            // Example: Centre.x 100, at.x 130 and r 2 give x0 = floor(78) = 78 and x1 = ceil(82) =
            // 82.
            int x0 = Mathf.Max(0, Mathf.FloorToInt((at.x - r - Centre.x + Reach) / Cell));
            int x1 = Mathf.Min(_w - 1, Mathf.CeilToInt((at.x + r - Centre.x + Reach) / Cell));
            int y0 = Mathf.Max(0, Mathf.FloorToInt((at.z - r - Centre.z + Reach) / Cell));
            int y1 = Mathf.Min(_w - 1, Mathf.CeilToInt((at.z + r - Centre.z + Reach) / Cell));
            // The touch time is updated even when the disc misses the grid, so Settle still waits.
            _touchedAt = Time.time;
            if (x0 > x1 || y0 > y1) return;
            if (!_dirty) _dirtySince = Time.time;
            // A whole-grid marking that is already dirty stays whole.
            if (_dirty && _dx1 < _dx0) return;
            // A fresh marking starts the rectangle; otherwise the rectangle is widened to cover
            // both.
            if (!_dirty || _dx1 < _dx0)
            {
                _dx0 = x0;
                _dy0 = y0;
                _dx1 = x1;
                _dy1 = y1;
            }
            else
            {
                _dx0 = Mathf.Min(_dx0, x0);
                _dy0 = Mathf.Min(_dy0, y0);
                _dx1 = Mathf.Max(_dx1, x1);
                _dy1 = Mathf.Max(_dy1, y1);
            }
            _dirty = true;
        }

        /// <summary>
        /// Before the first map this uses the Open circle. Afterwards it reads the _holds cell, and
        /// off-grid points are refused.
        /// </summary>
        internal bool Holds(Vector3 p)
        {
            if (!Ready) return Utils.DistanceXZ(p, Centre) <= Open;
            int i = Index(p);
            return i >= 0 && i < _holds.Length && _holds[i];
        }

        /// <summary>
        /// Like Holds(), but reads the inside flag of the cell.
        /// </summary>
        internal bool Inside(Vector3 p)
        {
            if (!Ready) return Utils.DistanceXZ(p, Centre) <= Open;
            int i = Index(p);
            return i >= 0 && _in[i];
        }

        /// <summary>
        /// Returns null when Holds() allows the point, otherwise a localised message. Points in an
        /// area being rebuilt or marked dirty get the "still computing" message first.
        /// </summary>
        internal string Refuse(Vector3 p)
        {
            if (!Ready) return Lang.T("Межі ще рахуються — спробуй за мить.");
            int i = Index(p);
            // Points inside the running rebuild's rectangle, with its one-cell margin, may have
            // stale answers.
            if (i >= 0 && Making && In(i % _w, i / _w, _mx0, _my0, _mx1, _my1))
                return Lang.T("Межі ще рахуються — спробуй за мить.");
            // A dirty point, or any point while the whole grid is dirty, starts a rebuild at once
            // through Hurry(), skipping Fresh()'s waits.
            if (_dirty && i >= 0 && (_dx1 < _dx0 || In(i % _w, i / _w, _dx0, _dy0, _dx1, _dy1)))
            {
                Hurry();
                return Lang.T("Межі ще рахуються — спробуй за мить.");
            }
            if (Holds(p)) return null;
            // Off-grid points, and a _why array not yet made, fall to WhyFar.
            byte why = i >= 0 && i < _why.Length ? _why[i] : WhyFar;
            // An unfenced base reports walls under the open-base rule instead.
            if (why == WhyWall && !Fenced) why = WhyOpen;
            string reason;
            switch (why)
            {
                case WhyFence:
                    reason = Lang.T("поза огорожею двору");
                    break;
                case WhyWater:
                    reason = Lang.T("там вода");
                    break;
                case WhyBank:
                    reason = Lang.T("крутий схил, а над ним нема підлоги");
                    break;
                case WhyWall:
                    reason = Lang.T("там стіна чи двері");
                    break;
                case WhyOpen:
                    reason = Lang.F("база без огорожі: її дім — коло {0} м і {1} м довкола будівель її селища", new object[] { Mathf.RoundToInt(Open), Mathf.RoundToInt(Strip) });
                    break;
                default:
                    reason = Lang.F("далі {0} м від її дому", new object[] { Mathf.RoundToInt(Reach) });
                    break;
            }
            return Lang.F("Поза базою: {0} ({1} м від Серця оселі; межі — на дошці Серця, «Показати межі»).", new object[] { reason, Mathf.RoundToInt(Utils.DistanceXZ(p, Centre)) });
        }

        /// <summary>
        /// Tests an inclusive rectangle widened by one cell on each side, so 10..12 accepts 9
        /// through 13.
        /// </summary>
        private static bool In(int x, int y, int x0, int y0, int x1, int y1)
        {
            return x >= x0 - 1 && x <= x1 + 1 && y >= y0 - 1 && y <= y1 + 1;
        }

        /// <summary>
        /// Starts a rebuild of the dirty area unless one is already running.
        /// </summary>
        private void Hurry()
        {
            if (Making || Plugin.Instance == null) return;
            Begin(false);
        }

        /// <summary>
        /// Picks a random inside cell on the ground. Before the first map it picks a random point
        /// within Open of Centre instead, and falls back to Centre when that point is under water.
        /// </summary>
        internal Vector3 Spot()
        {
            if (!Ready || _cells.Count == 0)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle * Open;
                Vector3 p = Ground(Centre + new Vector3(off.x, 0f, off.y));
                return !Wet(p) ? p : Centre;
            }
            return Ground(CellCentre(_cells[UnityEngine.Random.Range(0, _cells.Count)]));
        }

        internal Vector3 EdgeSpot()
        {
            // Falls back to Spot() when there is no map or no border.
            if (!Ready || _edge.Count == 0) return Spot();
            return Ground(CellCentre(_edge[UnityEngine.Random.Range(0, _edge.Count)]));
        }

        /// <summary>
        /// A flood from the grid rim marks every non-inside cell it can reach. An inside cell is
        /// edge when a 4-neighbour is such a cell or lies off the grid. Holes fully enclosed by
        /// inside cells are never reached, so cells around them do not count as edge.
        /// </summary>
        private void MakeEdge(bool[] inside)
        {
            bool[] outside = new bool[inside.Length];
            Queue<int> q = new Queue<int>();
            // Seeds the flood with the non-inside rim cells. Corners are tried twice, but Step()
            // fills each cell only once.
            for (int i = 0; i < _w; i++)
            {
                Step(i, 0, inside, outside, q);
                Step(i, _w - 1, inside, outside, q);
                Step(0, i, inside, outside, q);
                Step(_w - 1, i, inside, outside, q);
            }
            Flood(q, inside, outside);
            _edge.Clear();
            float sum = 0f;
            // _edgeNear stays at float.MaxValue when there are no edge cells.
            _edgeNear = float.MaxValue;
            foreach (int c in _cells)
            {
                int x = c % _w;
                int y = c / _w;
                if (Out(x + 1, y, outside) || Out(x - 1, y, outside) || Out(x, y + 1, outside) || Out(x, y - 1, outside))
                {
                    _edge.Add(c);
                    float d = Utils.DistanceXZ(CellCentre(c), Centre);
                    sum += d;
                    if (d < _edgeNear) _edgeNear = d;
                }
            }
            // _edgeFar is the mean edge distance from Centre, or 0 without edge cells.
            _edgeFar = _edge.Count > 0 ? sum / _edge.Count : 0f;
        }

        private bool Out(int x, int y, bool[] outside)
        {
            return x < 0 || y < 0 || x >= _w || y >= _w || outside[x + y * _w];
        }

        /// <summary>
        /// Looks for an inside cell with water 2 m away along x or z. It tries up to 60 random
        /// cells, each in four directions, and returns false when none is found.
        /// </summary>
        internal bool ShoreSpot(out Vector3 at, out Vector3 water)
        {
            at = water = Centre;
            if (!Ready || _cells.Count == 0) return false;
            Vector3[] dirs = { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
            for (int tries = 0; tries < 60; tries++)
            {
                Vector3 c = CellCentre(_cells[UnityEngine.Random.Range(0, _cells.Count)]);
                foreach (Vector3 d in dirs)
                {
                    int i = Index(c + d * 2f);
                    // Water here means ground more than 0.3 m below the water level; off-grid
                    // points are skipped.
                    if (i >= 0 && _h[i] < WaterLevel - 0.3f)
                    {
                        at = Ground(c);
                        // The water point keeps the cell centre's height, Centre.y, not the ground
                        // height.
                        water = c + d * 2f;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gives a summary in Ukrainian: fenced or open, cell and edge counts, edge distances, and
        /// the Pieces, Blockers and Banks counters.
        /// </summary>
        internal string Describe()
        {
            if (!Ready) return Making ? "база рахується…" : "база ще не порахована";
            return (Fenced ? "огороджена" : "відкрита (коло " + Mathf.RoundToInt(Open) + " м + своє селище)")
                   + ", " + _cells.Count + " м², межа " + _edge.Count
                   + " м (від центру в середньому " + Mathf.RoundToInt(_edgeFar)
                   + " м, найближче " + Mathf.RoundToInt(_edgeNear)
                   + " м), будівель " + Pieces
                   + ", клітинок стін і дверей " + Blockers
                   + ", схилів і води " + Banks;
        }

        /// <summary>
        /// Adds a cell to village once, and only when near allows it, queuing it for a
        /// breadth-first spread.
        /// </summary>
        private static void Join(int c, bool[] near, bool[] village, Queue<int> q)
        {
            if (near[c] && !village[c])
            {
                village[c] = true;
                q.Enqueue(c);
            }
        }

        /// <summary>
        /// Compares unrounded cell coordinates with the rectangle widened by TouchPad cells.
        /// Example: a rectangle 10..20 accepts x from 4 to 26.
        /// </summary>
        private bool Reaches(Vector3 p, int x0, int y0, int x1, int y1)
        {
            float x = (p.x - Centre.x + Reach) / Cell;
            float y = (p.z - Centre.z + Reach) / Cell;
            float pad = TouchPad;
            return x >= x0 - pad && x <= x1 + pad && y >= y0 - pad && y <= y1 + pad;
        }

        /// <summary>
        /// Collects the base's functional pieces across frames. RoundKinds components go into round
        /// whatever their position, inside ones go into things, and inside tables and WaterVolume
        /// pieces are kept as well. The new lists replace the fields only after the loop, so
        /// readers see either the old lists or the complete new ones.
        /// </summary>
        private IEnumerator MakeThings(List<Piece> pieces, bool[] inside, Pace pace)
        {
            pace.Phase(4, PerfThings);
            // The version is read before the work, so a change during it leaves _lookVersion
            // behind and Fresh() marks the map dirty again.
            int lookVersion = LocState.LookVersion;
            Dictionary<Type, List<Component>> things = new Dictionary<Type, List<Component>>();
            foreach (Type t in Kinds) things[t] = new List<Component>();
            Dictionary<Type, List<Component>> round = new Dictionary<Type, List<Component>>();
            foreach (Type t in RoundKinds) round[t] = new List<Component>();
            List<Transform> tables = new List<Transform>();
            List<WearNTear> wears = new List<WearNTear>();
            List<Piece> tubs = new List<Piece>();
            int done = 0;
            foreach (Piece pc in pieces)
            {
                done++;
                // The clock is checked every 16 pieces. Once the frame budget is spent the
                // coroutine waits a frame and then resumes timing.
                if ((done & 15) == 0 && pace.Due)
                {
                    pace.Yield();
                    yield return null;
                    pace.Resumed();
                }
                // Pieces destroyed since the list was made compare equal to null in Unity and are
                // skipped.
                if (pc == null) continue;
                ZNetView pnv = pc.GetComponent<ZNetView>();
                // A blueprint copy is tied to the Loc named in its ZDO. It counts only when that
                // Loc holds Centre and the copy is not absent.
                Loc place = Blueprint.Copy(pnv) ? Locs.Get(pnv.GetZDO().GetString("RavenWatch_bpOf", "")) : null;
                if (place != null && !(place.Holds(Centre) && !LocState.Absent(pnv))) continue;
                PieceKind kind = KindOf(pc);
                // Only pieces that are not blueprint copies are collected into wears.
                if (kind.Wears && place == null) wears.Add(pc.GetComponent<WearNTear>());
                for (int i = 0; kind.Mask != 0 && i < Kinds.Length; i++)
                {
                    if ((kind.Mask & 1 << i) == 0) continue;
                    Type t = Kinds[i];
                    // Types for which place.Keeps is true are skipped for this copy.
                    if (place != null && place.Keeps(t)) continue;
                    Component c = pc.GetComponentInChildren(t);
                    if (c == null) continue;
                    bool rounds = Array.IndexOf(RoundKinds, t) >= 0;
                    // Every chair of the piece is taken except ship chairs, and each joins the
                    // round list whatever its position.
                    if (t == typeof(Chair))
                    {
                        foreach (Chair chair in pc.GetComponentsInChildren<Chair>())
                        {
                            if (chair.m_inShip) continue;
                            round[t].Add(chair);
                            if (In(inside, chair.transform.position)) things[t].Add(chair);
                        }
                    }
                    else
                    {
                        // Other kinds use only the first such component of the piece.
                        if (rounds) round[t].Add(c);
                        if (In(inside, c.transform.position)) things[t].Add(c);
                    }
                }
                if ((kind.Table || kind.Wet) && In(inside, pc.transform.position))
                {
                    if (kind.Table) tables.Add(pc.transform);
                    if (kind.Wet) tubs.Add(pc);
                }
            }
            // Closes this phase's timing before the swap.
            pace.Stop();
            _things = things;
            _round = round;
            _tables = tables;
            _wears = wears;
            _tubs = tubs;
            _lookVersion = lookVersion;
        }

        /// <summary>
        /// Without an inside map this uses the Open circle.
        /// </summary>
        private bool In(bool[] inside, Vector3 p)
        {
            if (inside == null || inside.Length == 0) return Utils.DistanceXZ(p, Centre) <= Open;
            int i = Index(p);
            return i >= 0 && i < inside.Length && inside[i];
        }

        /// <summary>
        /// Breadth-first 4-neighbour fill from queued cells that must already be marked in filled.
        /// It returns the seeds plus every cell it added.
        /// </summary>
        private int Flood(Queue<int> q, bool[] blocked, bool[] filled)
        {
            int count = q.Count;
            while (q.Count > 0)
            {
                int c = q.Dequeue();
                int x = c % _w;
                int y = c / _w;
                count += Step(x + 1, y, blocked, filled, q) + Step(x - 1, y, blocked, filled, q)
                       + Step(x, y + 1, blocked, filled, q) + Step(x, y - 1, blocked, filled, q);
            }
            return count;
        }

        /// <summary>
        /// Fills and queues one in-grid cell that is neither filled nor blocked, returning 1 only
        /// then.
        /// </summary>
        private int Step(int x, int y, bool[] blocked, bool[] filled, Queue<int> q)
        {
            if (x < 0 || y < 0 || x >= _w || y >= _w) return 0;
            int c = x + y * _w;
            if (filled[c] || blocked[c]) return 0;
            filled[c] = true;
            q.Enqueue(c);
            return 1;
        }

        /// <summary>
        /// Off-grid cells give float.MinValue, so they never count as higher.
        /// </summary>
        private float Higher(int x, int y, float[] h)
        {
            if (x >= 0 && y >= 0 && x < _w && y < _w) return h[x + y * _w];
            return float.MinValue;
        }

        /// <summary>
        /// Returns the lowest height among a cell and its in-grid 4-neighbours.
        /// </summary>
        private float Lower(int x, int y, float[] h)
        {
            float low = h[x + y * _w];
            if (x + 1 < _w) low = Mathf.Min(low, h[x + 1 + y * _w]);
            if (x > 0) low = Mathf.Min(low, h[x - 1 + y * _w]);
            if (y + 1 < _w) low = Mathf.Min(low, h[x + (y + 1) * _w]);
            if (y > 0) low = Mathf.Min(low, h[x + (y - 1) * _w]);
            return low;
        }

        /// <summary>
        /// Casts a ray down through the "piece" layer from Storey above top to 0.2 m below ground.
        /// It returns true when a flat surface lies more than 0.4 m above ground. Only the first
        /// Rays.Length hits are looked at.
        /// </summary>
        private bool Bridged(int c, float ground, float top)
        {
            Vector3 p = CellCentre(c);
            float from = top + Storey;
            int n = Physics.RaycastNonAlloc(new Vector3(p.x, from, p.z), Vector3.down, Rays, from - ground + 0.2f, Decks, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (Rays[i].normal.y >= FlatFloor && Rays[i].point.y > ground + 0.4f) return true;
            return false;
        }

        /// <summary>
        /// Finds the highest flat piece surface under the collider's centre that lies between
        /// ground and 0.3 m above the collider's bottom. Colliders more than 4 m above ground just
        /// get ground. Example: a bottom at ground + 2.1 over a deck at ground + 2 gives ground +
        /// 2.
        /// </summary>
        private float Floor(Bounds b, float ground)
        {
            if (b.min.y - ground > 4f) return ground;
            float from = b.min.y + 0.3f;
            int n = Physics.RaycastNonAlloc(new Vector3(b.center.x, from, b.center.z), Vector3.down, Rays, from - ground + 0.2f, Decks, QueryTriggerInteraction.Ignore);
            float floor = ground;
            for (int i = 0; i < n; i++)
                if (Rays[i].normal.y >= FlatFloor && Rays[i].point.y > floor && Rays[i].point.y <= b.min.y + 0.3f)
                    floor = Rays[i].point.y;
            return floor;
        }

        /// <summary>
        /// Draws the edge for the given seconds, replacing any earlier display. It works only once
        /// a map exists.
        /// </summary>
        internal void Show(float seconds)
        {
            if (!Ready || Plugin.Instance == null) return;
            Hide();
            _shown = new GameObject("RavenWatch_BaseEdge");
            // One material is shared by all bases and made once. Without the shader, dots keep the
            // primitive's default material.
            if (_spark == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    _spark = new Material(shader);
                    _spark.color = new Color(1f, 0.8f, 0.3f, 0.9f);
                }
            }
            Material mat = _spark;
            int dots = 0;
            int pins = 0;
            foreach (int c in _edge)
            {
                // Caps the display at 900 dots. The checkerboard test below keeps every other edge
                // cell.
                if (dots >= 900) break;
                int x = c % _w;
                int y = c / _w;
                if ((x + y) % 2 != 0) continue;
                Vector3 p = CellCentre(c);
                // Dots sit 0.35 m above the cell's stored height.
                p.y = (c < _h.Length ? _h[c] : p.y) + 0.35f;
                GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed so the dots do not block movement or rays.
                UnityEngine.Object.Destroy(dot.GetComponent<Collider>());
                dot.transform.SetParent(_shown.transform, false);
                dot.transform.position = p;
                dot.transform.localScale = Vector3.one * 0.28f;
                Renderer r = dot.GetComponent<Renderer>();
                if (mat != null) r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                dots++;
                // Every fourth dot also gets a minimap pin, up to 160, kept in _shownPins for
                // Hide().
                if (dots % 4 == 0 && pins < 160 && Minimap.instance != null)
                {
                    _shownPins.Add(Minimap.instance.AddPin(p, Minimap.PinType.Icon3, "", false, false, 0L, default(PlatformUserID)));
                    pins++;
                }
            }
            Plugin.Instance.StartCoroutine(HideLater(seconds));
        }

        /// <summary>
        /// Hides only if the same display is still up, so a later Show() is not cut short by an
        /// older timer.
        /// </summary>
        private IEnumerator HideLater(float seconds)
        {
            GameObject was = _shown;
            yield return new WaitForSeconds(seconds);
            if (_shown == was) Hide();
        }

        /// <summary>
        /// Removes the dots and every pin Show() added. It also works when nothing is shown.
        /// </summary>
        private void Hide()
        {
            if (_shown != null) UnityEngine.Object.Destroy(_shown);
            _shown = null;
            if (Minimap.instance != null)
            {
                foreach (Minimap.PinData pin in _shownPins)
                    if (pin != null) Minimap.instance.RemovePin(pin);
            }
            _shownPins.Clear();
        }

        /// <summary>
        /// Element-wise OR of two cell maps; b must be at least as long as a.
        /// </summary>
        private static bool[] OrOf(bool[] a, bool[] b)
        {
            bool[] c = new bool[a.Length];
            for (int i = 0; i < a.Length; i++) c[i] = a[i] || b[i];
            return c;
        }

        /// <summary>
        /// Decides whether a piece counts as a wall. Only WearNTear pieces qualify. Doors always
        /// count; other listed kinds, hearts and pieces named with "stair" never do. Any other
        /// piece counts when a solid collider at least 1 m tall has its bottom within 1 m of the
        /// ground or of the floor under it. When it returns true, the shared Cols list holds this
        /// piece's colliders for Rasterise() to read.
        /// </summary>
        private bool Edge(Piece pc, float[] h)
        {
            PieceKind kind = KindOf(pc);
            if (!kind.Wears) return false;
            pc.GetComponentsInChildren<Collider>(Cols);
            if ((kind.Mask & DoorBit) != 0) return true;
            if (kind.Mask != 0 || kind.Heart) return false;
            if (pc.m_name != null && pc.m_name.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            foreach (Collider col in Cols)
            {
                if (col == null || col.isTrigger) continue;
                Bounds b = col.bounds;
                if (b.size.y < 1f) continue;
                int i = Index(b.center);
                // Off-grid colliders use their own bottom as ground, so they always pass the 1 m
                // test.
                float ground = i >= 0 ? h[i] : b.min.y;
                if (b.min.y <= ground + 1f || b.min.y <= Floor(b, ground) + 1f) return true;
            }
            return false;
        }

        /// <summary>
        /// For each solid collider in Cols at least 0.5 m tall, tests a box at each cell centre
        /// inside both its bounds and bx0..by1, which must lie in the grid. The box sits at the
        /// collider's centre height, and the cell is marked when the overlap includes that
        /// collider; cells already marked are skipped.
        /// </summary>
        private void Rasterise(bool[] wall, Piece pc, int bx0, int by0, int bx1, int by1)
        {
            foreach (Collider col in Cols)
            {
                if (col == null || col.isTrigger) continue;
                Bounds b = col.bounds;
                if (b.size.y < 0.5f) continue;
                // Only the collider's own layer is queried.
                int layer = 1 << col.gameObject.layer;
                // 0.45 m half-width keeps one cell's box off its neighbours; the height is at
                // least 0.25 m.
                Vector3 half = new Vector3(0.45f, Mathf.Max(0.25f, b.extents.y), 0.45f);
                int x0 = Mathf.FloorToInt((b.min.x - Centre.x + Reach) / Cell);
                int x1 = Mathf.CeilToInt((b.max.x - Centre.x + Reach) / Cell);
                int y0 = Mathf.FloorToInt((b.min.z - Centre.z + Reach) / Cell);
                int y1 = Mathf.CeilToInt((b.max.z - Centre.z + Reach) / Cell);
                for (int y = Mathf.Max(by0, y0); y <= Mathf.Min(by1, y1); y++)
                {
                    for (int x = Mathf.Max(bx0, x0); x <= Mathf.Min(bx1, x1); x++)
                    {
                        int c = x + y * _w;
                        if (wall[c]) continue;
                        Vector3 p = CellCentre(c);
                        p.y = b.center.y;
                        int n = Physics.OverlapBoxNonAlloc(p, half, Hits, Quaternion.identity, layer, QueryTriggerInteraction.Ignore);
                        for (int i = 0; i < n; i++)
                        {
                            if (Hits[i] == col)
                            {
                                wall[c] = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks a disc of cells around at, with the radius rounded up to whole cells. Example: r 4
        /// gives rc 4 and marks the 49 cells with dx² + dy² ≤ 16.
        /// </summary>
        private void Stamp(bool[] near, Vector3 at, float r)
        {
            int cx = Mathf.RoundToInt((at.x - Centre.x + Reach) / Cell);
            int cy = Mathf.RoundToInt((at.z - Centre.z + Reach) / Cell);
            int rc = Mathf.CeilToInt(r / Cell);
            for (int y = Mathf.Max(0, cy - rc); y <= Mathf.Min(_w - 1, cy + rc); y++)
                for (int x = Mathf.Max(0, cx - rc); x <= Mathf.Min(_w - 1, cx + rc); x++)
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= rc * rc) near[x + y * _w] = true;
        }

        /// <summary>
        /// Rounds to the nearest cell centre and returns -1 off the grid. Example: Centre.x 100 and
        /// p.x 110.4 give x = round(60.4) = 60.
        /// </summary>
        private int Index(Vector3 p)
        {
            int x = Mathf.RoundToInt((p.x - Centre.x + Reach) / Cell);
            int y = Mathf.RoundToInt((p.z - Centre.z + Reach) / Cell);
            if (x >= 0 && y >= 0 && x < _w && y < _w) return x + y * _w;
            return -1;
        }

        /// <summary>
        /// Inverse of Index(). The height is Centre.y, not the ground.
        /// </summary>
        private Vector3 CellCentre(int i)
        {
            return new Vector3(Centre.x - Reach + i % _w * Cell, Centre.y, Centre.z - Reach + i / _w * Cell);
        }

        /// <summary>
        /// Without a zone system the level is -1000, so ShoreSpot() finds almost no ground under
        /// water.
        /// </summary>
        private static float WaterLevel
        {
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -1000f; }
        }

        /// <summary>
        /// Ground counts as wet when it lies more than 0.3 m below the water level; this is false
        /// without a zone system.
        /// </summary>
        private static bool Wet(Vector3 p)
        {
            if (ZoneSystem.instance == null) return false;
            return ZoneSystem.instance.GetGroundHeight(p) < ZoneSystem.instance.m_waterLevel - 0.3f;
        }

        private static Vector3 Ground(Vector3 p)
        {
            if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
            return p;
        }

        /// <summary>
        /// Every cached base, keyed as in For().
        /// </summary>
        private static readonly Dictionary<long, NpcBase> All = new Dictionary<long, NpcBase>();
        /// <summary>
        /// Shared overlap buffer; at most 32 colliders are seen per cell test.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[32];
        /// <summary>
        /// Order matters: Mask bit i stands for Kinds[i], and DoorBit comes from Door's position.
        /// </summary>
        internal static readonly Type[] Kinds =
        {
            typeof(Fireplace), typeof(Smelter), typeof(CookingStation), typeof(Beehive), typeof(Fermenter), typeof(Container),
            typeof(Bed), typeof(Chair), typeof(CraftingStation), typeof(ItemStand), typeof(Door)
        };
        /// <summary>
        /// These types are also collected over all pieces, not only inside ones.
        /// </summary>
        internal static readonly Type[] RoundKinds = { typeof(Fireplace), typeof(Chair), typeof(Door), typeof(Container) };
        private static readonly int PerfThings = NpcPerf.Id("base things (знімок бази)");
        private static readonly int PerfHeights = NpcPerf.Id("base map: heights (висоти)");
        private static readonly int PerfWalls = NpcPerf.Id("base map: walls (стіни)");
        private static readonly int PerfBanks = NpcPerf.Id("base map: banks (схили)");
        private static readonly int PerfFill = NpcPerf.Id("base map: fill (заливка)");
        private static readonly Dictionary<int, PieceKind> PieceKinds = new Dictionary<int, PieceKind>();
        /// <summary>
        /// Door is at index 10, so DoorBit is 1 &lt;&lt; 10 = 1024.
        /// </summary>
        private static readonly int DoorBit = 1 << Array.IndexOf(Kinds, typeof(Door));
        /// <summary>
        /// Rays in Bridged() and Floor() hit only the "piece" layer.
        /// </summary>
        private static readonly int Decks = LayerMask.GetMask("piece");
        private static readonly RaycastHit[] Rays = new RaycastHit[8];
        private static readonly List<Collider> Cols = new List<Collider>();

        /// <summary>
        /// Due turns true once the current frame's slice of time is spent. Yield() and Resumed()
        /// pause and reopen the running phase's clock around a skipped frame. _took sums ticks for
        /// phase indices 0 to 4.
        /// </summary>
        private sealed class Pace
        {
            private readonly long _budget;
            private long _frame;
            private long _from;
            private int _phase;
            private int _keepPhase;
            private int _id = -1;
            private int _keepId = -1;
            private readonly long[] _took = new long[5];
            internal int Frames = 1;

            internal Pace(float ms)
            {
                // The budget is kept in Stopwatch ticks; 1.5 ms at a 10 MHz frequency is 15000
                // ticks.
                _budget = (long)(Stopwatch.Frequency * ms / 1000d);
                _frame = NpcPerf.Now();
            }

            /// <summary>
            /// Closes the previous phase, also reporting it to NpcPerf, before timing the new one.
            /// </summary>
            internal void Phase(int phase, int id)
            {
                Stop();
                _phase = phase;
                _id = id;
                _from = NpcPerf.Now();
            }

            internal void Stop()
            {
                // No phase is running, so nothing is added.
                if (_id < 0) return;
                _took[_phase] += NpcPerf.Now() - _from;
                NpcPerf.Add(_id, _from);
                _id = -1;
            }

            internal bool Due
            {
                get { return NpcPerf.Now() - _frame > _budget; }
            }

            /// <summary>
            /// Remembers the running phase so Resumed() can reopen it, and counts one more frame.
            /// </summary>
            internal void Yield()
            {
                _keepId = _id;
                _keepPhase = _phase;
                Stop();
                Frames++;
            }

            /// <summary>
            /// Starts a new frame slice and reopens the phase that was running at Yield().
            /// </summary>
            internal void Resumed()
            {
                _frame = NpcPerf.Now();
                if (_keepId >= 0) Phase(_keepPhase, _keepId);
                _keepId = -1;
            }

            /// <summary>
            /// Milliseconds spent in one phase, with one decimal in invariant culture.
            /// </summary>
            internal string Ms(int phase)
            {
                return (_took[phase] * 1000d / Stopwatch.Frequency).ToString("0.0", CultureInfo.InvariantCulture);
            }

            internal string Ms()
            {
                long sum = 0L;
                foreach (long t in _took) sum += t;
                return (sum * 1000d / Stopwatch.Frequency).ToString("0.0", CultureInfo.InvariantCulture);
            }
        }
    }
}
