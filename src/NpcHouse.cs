/*
 * Works out the roofed floor area around a point on a 45 by 45 grid of one-metre cells centred on
 * it, and answers whether other points lie inside that area. For returns one cached instance per
 * point for the current world and starts a Make coroutine on the plugin when no survey is running
 * and the last one is old enough. The query methods answer only once Ready is true. Walls fills
 * the kinds and sky arrays that Air and the classified form of Spread read, and each long loop
 * yields every few hundred cells so the work is spread over frames. Show draws small spheres on
 * each level's boundary cells for a set time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal sealed partial class NpcHouse
    {
        /// <summary>
        /// Cell size in metres, so a count of cells reads directly as square metres.
        /// </summary>
        private const float Cell = 1f;
        /// <summary>
        /// Half-width of the grid, which therefore covers At plus or minus 22 m.
        /// </summary>
        private const float Reach = 22f;
        /// <summary>
        /// Seconds that must pass before For starts a fresh survey of an existing house.
        /// </summary>
        private const float Again = 300f;
        /// <summary>
        /// Largest vertical gap allowed between a level's height and the floor hit under a cell.
        /// </summary>
        private const float Low = 1.2f;
        /// <summary>
        /// Length of the upward rays that look for a roof.
        /// </summary>
        private const float Above = 14f;
        private const float Storey = 1.8f;
        private const float Up = 13f;
        private const float Down = 8f;
        /// <summary>
        /// Cell limit for one level's flood fill; Spread stops once Count goes past it.
        /// </summary>
        private const int Most = 700;
        private const int Levels = 5;

        /// <summary>
        /// Cache of houses for the current world, oldest first.
        /// </summary>
        private static readonly List<NpcHouse> All = new List<NpcHouse>();
        /// <summary>
        /// Overlap buffer shared by every Walls call, so its results must be read before the next
        /// query.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[16];
        /// <summary>
        /// World instance the cache belongs to.
        /// </summary>
        private static object _world;
        private static int _floorMask, _roofMask, _wallMask;

        internal readonly Vector3 At;
        internal float Floor;
        /// <summary>
        /// Nothing answers until Ready is true, and Making blocks a second concurrent survey.
        /// </summary>
        internal bool Ready, Making, TooBig, Open;
        internal int Count;

        private readonly int _w;
        private readonly List<Level> _levels = new List<Level>();
        /// <summary>
        /// Starts far in the past so the first For call always surveys: at Time.time 0, 0 - (-1000)
        /// = 1000, which is more than 300.
        /// </summary>
        private float _madeAt = -1000f;
        /// <summary>
        /// Set by ShowSoon when the house can't be shown yet.
        /// </summary>
        private bool _showWhenReady;
        private static int _terrainMask;
        private GameObject _shown;
        /// <summary>
        /// Marker material shared by all houses and created once, in Show.
        /// </summary>
        private static Material _spark;

        private NpcHouse(Vector3 at)
        {
            At = at;
            // Grid width in cells is round(22 * 2) + 1 = 45; the extra cell holds the centre.
            _w = Mathf.RoundToInt(Reach * 2) + 1;
        }

        internal static NpcHouse For(Vector3 at)
        {
            return For(at, Again);
        }

        internal static NpcHouse For(Vector3 at, float again)
        {
            // A new world empties the cache, so houses from an earlier world are never reused.
            if (!ReferenceEquals(_world, ZNet.instance)) { All.Clear(); _world = ZNet.instance; }
            NpcHouse e = null;
            foreach (NpcHouse h in All)
            {
                // An entry is reused if its centre is within 0.5 m (squared distance 0.25), or if
                // it has been surveyed and its area contains the point.
                if ((h.At - at).sqrMagnitude < 0.25f || (h.Ready && h.Inside(at))) { e = h; break; }
            }
            if (e == null)
            {
                // Drops the oldest entry before adding, so the list holds at most 41.
                if (All.Count > 40) All.RemoveAt(0);
                e = new NpcHouse(at);
                All.Add(e);
            }
            // A survey is started only when none is running and the last one began more than again
            // seconds ago.
            if (!e.Making && Time.time - e._madeAt > again && Plugin.Instance != null)
            {
                e.Making = true;
                Plugin.Instance.StartCoroutine(e.Make());
            }
            return e;
        }

        private int Index(Vector3 p)
        {
            // Rounds to the nearest cell, counting from the grid's low corner At - Reach; for
            // example, At.x = 100 and p.x = 79.6 give round(1.6) = 2.
            int x = Mathf.RoundToInt((p.x - (At.x - Reach)) / Cell);
            int y = Mathf.RoundToInt((p.z - (At.z - Reach)) / Cell);
            // Off-grid points map to -1, and every caller treats -1 as not inside.
            if (x < 0 || y < 0 || x >= _w || y >= _w) return -1;
            return x + y * _w;
        }

        private Vector3 CellAt(int i, float y)
        {
            // Inverse of Index: the column is i % _w and the row is i / _w; the height comes from
            // the caller, usually a level's floor.
            return new Vector3(At.x - Reach + (i % _w) * Cell, y, At.z - Reach + (i / _w) * Cell);
        }

        private Level LevelOf(Vector3 p)
        {
            Level best = null;
            foreach (Level l in _levels)
            {
                // A level matches when p.y lies strictly between Floor - 1 and Floor + 4.3; for
                // example, Floor 10 accepts 9 < y < 14.3.
                if (p.y <= l.Floor - Cell || p.y >= l.Floor + Storey + 2.5f) continue;
                // Where level bands overlap, the highest floor wins.
                if (best == null || l.Floor > best.Floor) best = l;
            }
            return best;
        }

        internal bool Inside(Vector3 p)
        {
            if (!Ready) return false;
            Level l = LevelOf(p);
            int i = Index(p);
            return l != null && i >= 0 && l.In[i];
        }

        internal bool Near(Vector3 p)
        {
            if (Inside(p)) return true;
            // Also accepts a point within one cell, diagonals included, of an inside cell on the
            // same level.
            Level l = Ready ? LevelOf(p) : null;
            if (l == null) return false;
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    int i = Index(p + new Vector3(dx * Cell, 0, dz * Cell));
                    if (i >= 0 && l.In[i]) return true;
                }
            return false;
        }

        internal bool Covers(Vector3 p)
        {
            if (!Ready || _levels.Count == 0) return false;
            float low = float.MaxValue, high = float.MinValue;
            foreach (Level l in _levels) { low = Mathf.Min(low, l.Floor); high = Mathf.Max(high, l.Floor); }
            // Level is ignored here; the vertical band runs from 1.5 m below the lowest floor to
            // 9.8 m above the highest, so floors at 10 and 12 accept heights from 8.5 to 21.8.
            if (p.y < low - Cell * 1.5f || p.y > high + Storey + 8) return false;
            // Any level's inside cell within the 5 by 5 block around p counts.
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                {
                    int i = Index(p + new Vector3(dx * Cell, 0, dz * Cell));
                    if (i < 0) continue;
                    foreach (Level l in _levels) if (l.In[i]) return true;
                }
            return false;
        }

        internal Vector3 Spot()
        {
            // Falls back to the centre when the house is unsurveyed or has no cells.
            if (!Ready || Count == 0) return At;
            List<Vector3> all = new List<Vector3>();
            foreach (Level l in _levels)
                for (int i = 0; i < l.In.Length; i++)
                    if (l.In[i]) all.Add(CellAt(i, l.Floor));
            // Chosen uniformly over the inside cells of all levels, each placed at its own level's
            // floor height.
            return all[Random.Range(0, all.Count)];
        }

        internal string Trouble()
        {
            if (!Ready) return "";
            // Hints carry a leading space, and an empty string means there is no problem.
            if (TooBig || Count < 4) return " " + Lang.T("Тут дому нема: потрібна підлога під дахом — обери інший.");
            if (Open) return " " + Lang.T("Дім не замкнений — він доглядає лише те, що під дахом.");
            return "";
        }

        internal string Describe()
        {
            if (!Ready) return Making ? Lang.K("дім роздивляється…") : Lang.K("дім ще не роздивлений");
            if (TooBig) return Lang.K("це не дім — завеликий дах (подвір'я?)");
            if (Count < 4) return Lang.K("тут нема даху — це не дім");
            // The number of floors is added only when there is more than one.
            return "дім: " + Count + " м²"
                + (_levels.Count > 1 ? ", поверхів " + _levels.Count : "")
                + (Open ? " — не замкнений (прохід ширший за 2 м): межі за дахом, можуть бути неточні" : "");
        }

        internal bool Good
        {
            // Uses the same four-cell minimum as Trouble and Describe.
            get { return Ready && !TooBig && Count >= 4; }
        }

        private IEnumerator Spread(Level l, List<int> seeds)
        {
            // Raycast-only form, with no wall classification and no limiting mask.
            return Spread(l, seeds, null, null, null);
        }

        private IEnumerator Spread(Level l, List<int> seeds, sbyte[] kinds, bool[] air, bool[] within)
        {
            // Each fill replaces the level's mask, but l.Count is incremented from its current
            // value and is not reset here.
            l.In = new bool[_w * _w];
            bool[] seen = new bool[_w * _w];
            Queue<int> q = new Queue<int>();
            // Duplicate seeds are queued only once.
            foreach (int s in seeds)
                if (!seen[s]) { seen[s] = true; q.Enqueue(s); }
            int tick = 0;
            while (q.Count > 0)
            {
                int c = q.Dequeue();
                Vector3 p = CellAt(c, l.Floor);

                // The floor ray starts 1.5 m above the level and travels 2.7 m down, reaching 1.2
                // m below it, and the hit must lie within 1.2 m of the level height.
                bool onFloor = Physics.Raycast(new Vector3(p.x, l.Floor + 1.5f, p.z),
                    Vector3.down, out RaycastHit floor, 2.7f, _floorMask)
                    && Mathf.Abs(floor.point.y - l.Floor) < Low;
                // The roof ray starts 0.6 m above the floor and is cast only when a floor was
                // found.
                bool inRoof = onFloor && Physics.Raycast(new Vector3(p.x, l.Floor + 0.6f, p.z),
                    Vector3.up, Above, _roofMask);

                // Rejected cells stay marked as seen, so they are never tested again and spread
                // nothing.
                if (onFloor && inRoof && (within == null || within[c]))
                {
                    l.In[c] = true;
                    // Stops at 701 cells and leaves a partial mask behind.
                    if (++l.Count > Most) yield break;
                    int x = c % _w, y = c / _w;
                    Try(l, c, x + 1, y, seen, q, kinds, air);
                    Try(l, c, x - 1, y, seen, q, kinds, air);
                    Try(l, c, x, y + 1, seen, q, kinds, air);
                    Try(l, c, x, y - 1, seen, q, kinds, air);
                }

                if ((++tick) % 120 == 0) yield return null;
            }
        }

        private void Try(Level l, int from, int x, int y, bool[] seen, Queue<int> q, sbyte[] kinds, bool[] air)
        {
            // Neighbours outside the grid are dropped.
            if (x < 0 || y < 0 || x >= _w || y >= _w) return;
            int i = x + y * _w;
            if (seen[i]) return;
            // With a classification, walls (kind 1) and air cells block, while doors (kind 2) and
            // open cells pass without any physics query.
            if (kinds != null)
            {
                if (kinds[i] == 1 || air[i]) return;
                // Cells are marked as seen when queued, so each one enters the queue only once.
                seen[i] = true;
                q.Enqueue(i);
                return;
            }
            Vector3 a = CellAt(from, l.Floor) + Vector3.up * 1.6f;
            Vector3 b = CellAt(i, l.Floor) + Vector3.up * 1.6f;
            if (Physics.Linecast(a, b, out RaycastHit h, _wallMask)
                && h.collider.GetComponentInParent<Door>() == null) return;
            seen[i] = true;
            q.Enqueue(i);
        }

        private IEnumerator Walls(float floor, sbyte[] kinds, bool[] sky)
        {
            if (_terrainMask == 0) _terrainMask = LayerMask.GetMask("terrain");
            // The box is 0.9 m square and 0.7 m tall, centred 1.6 m above the floor.
            Vector3 half = new Vector3(Cell * 0.45f, 0.35f, Cell * 0.45f);
            for (int i = 0; i < kinds.Length; i++)
            {
                Vector3 m = CellAt(i, floor) + Vector3.up * 1.6f;
                int touches = Physics.OverlapBoxNonAlloc(m, half, NpcHouse.Hits, Quaternion.identity, _wallMask, QueryTriggerInteraction.Ignore);
                sbyte k = 0;
                for (int j = 0; j < touches; j++)
                {
                    if (NpcHouse.Hits[j] == null) continue;
                    // A door anywhere in the box marks the cell as 2 and overrides any other hits.
                    if (NpcHouse.Hits[j].GetComponentInParent<Door>() != null) { k = 2; break; }
                    k = 1;
                }
                // An otherwise open cell counts as wall when terrain rises more than 1.4 m above
                // the floor; the ray starts 4 m up and reaches down to floor level.
                if (k == 0 && Physics.Raycast(new Vector3(m.x, floor + Cell * 4, m.z),
                        Vector3.down, out RaycastHit ground, Cell * 4, _terrainMask)
                    && ground.point.y > floor + Cell * 1.4f) k = 1;
                kinds[i] = k;
                // Sky is true only for open cells with nothing on the roof layer within 14 m
                // above.
                sky[i] = k == 0 && !Physics.Raycast(new Vector3(m.x, floor + Cell * 0.6f, m.z),
                    Vector3.up, Above, _roofMask);
                if ((i + 1) % 150 == 0) yield return null;
            }
        }

        private IEnumerator Air(sbyte[] kinds, bool[] sky, bool[] air)
        {
            int n = kinds.Length;

            // Walls and doors are grown by one cell in all eight directions to form a seal, so
            // narrow gaps count as closed: walls at columns 0 and 3 seal columns 1 and 2, but
            // walls at 0 and 4 leave column 2 open.
            bool[] seal = new bool[n];
            for (int i = 0; i < n; i++)
            {
                if (kinds[i] == 0) continue;
                int x = i % _w, y = i / _w;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int nx = x + dx, ny = y + dy;
                        if (nx >= 0 && ny >= 0 && nx < _w && ny < _w) seal[nx + ny * _w] = true;
                    }
            }

            Queue<int> q = new Queue<int>();
            for (int x = 0; x < _w; x++)
            {
                // Seeds from all four border rows and columns; corners appear twice but are queued
                // only once.
                int[] edge = { x, x + (_w - 1) * _w, x * _w, x * _w + _w - 1 };
                foreach (int e in edge)
                    if (!seal[e] && !air[e]) { air[e] = true; q.Enqueue(e); }
            }
            // Roofless cells whose surroundings are mostly sky also seed, so open yards inside the
            // grid count as outside.
            for (int i = 0; i < sky.Length; i++)
                if (sky[i] && !seal[i] && !air[i] && OpenAround(sky, i)) { air[i] = true; q.Enqueue(i); }

            int tick = 0;
            while (q.Count > 0)
            {
                int c = q.Dequeue();
                int x = c % _w, y = c / _w;
                int[] nb = { x + 1 < _w ? c + 1 : -1, x > 0 ? c - 1 : -1,
                    y + 1 < _w ? c + _w : -1, y > 0 ? c - _w : -1 };
                // Floods in four directions through unsealed cells; cells already true in air on
                // entry are never queued, so nothing spreads from them.
                foreach (int nx in nb)
                    if (nx >= 0 && !seal[nx] && !air[nx]) { air[nx] = true; q.Enqueue(nx); }
                if ((++tick) % 400 == 0) yield return null;
            }
        }

        private bool OpenAround(bool[] sky, int c)
        {
            int x = c % _w, y = c / _w;
            int open = 0;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    int nx = x + dx, ny = y + dy;
                    if ((dx != 0 || dy != 0) && nx >= 0 && ny >= 0 && nx < _w && ny < _w
                        && sky[nx + ny * _w]) open++;
                }
            // Needs 5 of the 8 neighbours to be sky, with off-grid neighbours counting as not sky;
            // a corner cell has only 3 in-grid neighbours and can never pass.
            return open >= 5;
        }

        /// <summary>
        /// Scans the 3 by 3 block, then the 5 by 5 block, each starting at its low corner, and
        /// returns the first in-grid cell that is not a wall; doors count as free, and c itself is
        /// returned when every cell is a wall or off the grid.
        /// </summary>
        private int Free(int c, sbyte[] kinds)
        {
            int x = c % _w, y = c / _w;
            for (int r = 1; r <= 2; r++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dy = -r; dy <= r; dy++)
                    {
                        int nx = x + dx, ny = y + dy;
                        if (nx < 0 || ny < 0 || nx >= _w || ny >= _w || kinds[nx + ny * _w] == 1) continue;
                        return nx + ny * _w;
                    }
            return c;
        }

        /// <summary>
        /// Grows the marked cells by r in every direction, diagonals included, into a new array;
        /// with r = 1 one cell becomes a 3 by 3 block.
        /// </summary>
        private bool[] Round(bool[] cells, int r)
        {
            bool[] k = new bool[cells.Length];
            for (int i = 0; i < cells.Length; i++)
                if (cells[i])
                {
                    int x = i % _w, y = i / _w;
                    for (int dx = -r; dx <= r; dx++)
                        for (int dy = -r; dy <= r; dy++)
                        {
                            int nx = x + dx, ny = y + dy;
                            if (nx >= 0 && ny >= 0 && nx < _w && ny < _w) k[nx + ny * _w] = true;
                        }
                }
            return k;
        }

        internal void ShowSoon()
        {
            if (Ready && !Making) Show(20);
            else _showWhenReady = true;
        }

        internal void Show(float seconds)
        {
            if (!Ready || Plugin.Instance == null) return;
            // Replaces any marker set already on display.
            if (_shown != null) UnityEngine.Object.Destroy(_shown);
            _shown = new GameObject("RavenWatch_HouseEdge");

            if (_spark == null)
            {
                // If the shader is missing, the markers keep the primitive's default material.
                Shader sh = Shader.Find("Sprites/Default");
                if (sh != null) { _spark = new Material(sh); _spark.color = new Color(0.55f, 0.95f, 0.85f, 0.9f); }
            }
            int made = 0;
            foreach (Level l in _levels)
                for (int i = 0; i < l.In.Length && made < 400; i++)
                {
                    if (!l.In[i]) continue;
                    int x = i % _w, y = i / _w;
                    // Only boundary cells get a marker; because Own is false off the grid, cells
                    // on the grid border always count as boundary.
                    if (Own(l, x + 1, y) && Own(l, x - 1, y) && Own(l, x, y + 1) && Own(l, x, y - 1)) continue;
                    GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // Colliders are removed so the markers don't block movement or raycasts.
                    UnityEngine.Object.Destroy(g.GetComponent<Collider>());
                    g.transform.SetParent(_shown.transform, false);
                    g.transform.position = CellAt(i, l.Floor) + Vector3.up * 0.3f;
                    g.transform.localScale = Vector3.one * 0.22f;
                    Renderer rr = g.GetComponent<Renderer>();
                    if (_spark != null) rr.sharedMaterial = _spark;
                    rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    made++;
                }
            // Each marker set schedules its own removal.
            Plugin.Instance.StartCoroutine(HideLater(_shown, seconds));
        }

        private bool Own(Level l, int x, int y)
        {
            return x >= 0 && y >= 0 && x < _w && y < _w && l.In[x + y * _w];
        }

        private IEnumerator HideLater(GameObject g, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // The null check covers sets already destroyed when Show replaced them.
            if (g != null) UnityEngine.Object.Destroy(g);
        }

        /// <summary>
        /// One surveyed floor: its height, a _w * _w mask of inside cells indexed like Index, and a
        /// count of the cells set.
        /// </summary>
        private sealed class Level
        {
            public float Floor;
            public bool[] In;
            public int Count;
        }
    }
}
