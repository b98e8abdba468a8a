using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // One living-things grid for the whole mod, rebuilt at most once every
    // quarter second no matter how many people ask: threat reckoning,
    // remembering who hit a man, the miss report and loose livestock all ask
    // "what is here". A little stale is fine. There is no reachability or
    // immunity filter here; whoever needs one runs it on whatever comes back
    // rather than once per grid cell.
    internal static class NpcFoes
    {
        internal static float Every = 0.25f;

        internal static float Cell = 16f;

        private static readonly Dictionary<long, List<Character>> Grid =
            new Dictionary<long, List<Character>>();

        private static readonly Stack<List<Character>> Spare = new Stack<List<Character>>();

        private static float _at = -100f;
        private static int _frame = -1;
        private static readonly int PerfLay = NpcPerf.Id("foes grid (огляд істот)");

        /// <summary>
        /// X goes in the high 32 bits and z, as unsigned, in the low, so negative z does not spill
        /// into x's bits.
        /// </summary>
        private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        private static void Fresh()
        {
            // Rebuilt at most once a frame and once per Every seconds, whichever is the slower.
            if (Time.frameCount == _frame || Time.time - _at < Every) return;
            _frame = Time.frameCount;
            _at = Time.time;
            long t = NpcPerf.Now();

            // Emptied lists are kept for reuse rather than made anew on every rebuild.
            foreach (List<Character> r in Grid.Values) { r.Clear(); Spare.Push(r); }
            Grid.Clear();

            foreach (Character c in Character.GetAllCharacters())
            {
                // Players and the dead never enter the grid.
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                Vector3 at = c.transform.position;
                // Cells are Cell metres square on x and z; height is ignored.
                long k = Key(Mathf.FloorToInt(at.x / Cell), Mathf.FloorToInt(at.z / Cell));
                List<Character> list;
                if (!Grid.TryGetValue(k, out list))
                {
                    list = Spare.Count > 0 ? Spare.Pop() : new List<Character>();
                    Grid[k] = list;
                }
                list.Add(c);
            }
            NpcPerf.Add(PerfLay, t);
        }

        // Every living creature, players aside, in the cells that reach
        // within `r` of `at`.
        internal static void Near(Vector3 at, float r, List<Character> into)
        {
            Fresh();
            // Whole cells are returned, so results may lie up to a cell past r; callers filter by
            // distance themselves.
            int x0 = Mathf.FloorToInt((at.x - r) / Cell), x1 = Mathf.FloorToInt((at.x + r) / Cell);
            int z0 = Mathf.FloorToInt((at.z - r) / Cell), z1 = Mathf.FloorToInt((at.z + r) / Cell);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    List<Character> list;
                    // Appends without clearing `into`, so the caller empties it first.
                    if (Grid.TryGetValue(Key(x, z), out list)) into.AddRange(list);
                }
        }
    }
}
