using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal sealed partial class NpcHouse
    {
        /// <summary>
        /// Reads the house around At over some frames: its floors (ground under a roof) from Up
        /// above to Down below, at most Levels of them a storey apart; for each, its walls and
        /// doors, the outside air, and the rooms under the roof that the air does not reach,
        /// spread from At. A house whose air gets in (a gap wider than 2 m) is spread by its roof
        /// alone and marked Open; one that spreads past Most cells is TooBig.
        /// </summary>
        private IEnumerator Make()
        {
            try
            {
                if (_floorMask == 0)
                {
                    _floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                    _roofMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
                    _wallMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                }
                var levels = new List<Level>();
                var floors = new List<float>();
                float from = At.y + Up, bottom = At.y - Down;
                while (from > bottom && floors.Count < Levels)
                {
                    if (!Physics.Raycast(new Vector3(At.x, from, At.z), Vector3.down, out RaycastHit hit, from - bottom, _floorMask)) break;
                    float y = hit.point.y;
                    from = y - 0.3f;
                    // a floor of the house has a roof over it and stands a storey off the last one
                    if (!Physics.Raycast(new Vector3(At.x, y + 0.6f, At.z), Vector3.up, Above, _roofMask)) continue;
                    if (floors.Count > 0 && floors[floors.Count - 1] - y < Storey) continue;
                    floors.Add(y);
                }
                bool open = false, big = false;
                foreach (float floor in floors)
                {
                    var l = new Level { Floor = floor };
                    int seed = Index(new Vector3(At.x, floor, At.z));
                    if (seed < 0) continue;
                    sbyte[] kinds = new sbyte[_w * _w];
                    bool[] sky = new bool[_w * _w], air = new bool[_w * _w];
                    for (IEnumerator e = Walls(floor, kinds, sky); e.MoveNext();) yield return e.Current;
                    for (IEnumerator e = Air(kinds, sky, air); e.MoveNext();) yield return e.Current;
                    seed = Free(seed, kinds);
                    if (!air[seed]) { for (IEnumerator e = Spread(l, new List<int> { seed }, kinds, air, null); e.MoveNext();) yield return e.Current; }
                    else
                    {
                        // the air walks in: the rooms are what the roof covers, walls still apart
                        open = true;
                        bool[] roofed = new bool[_w * _w];
                        for (int i = 0; i < roofed.Length; i++) roofed[i] = !sky[i];
                        for (IEnumerator e = Spread(l, new List<int> { seed }, null, null, Round(roofed, 1)); e.MoveNext();) yield return e.Current;
                    }
                    if (l.Count > Most) big = true;
                    if (l.Count > 0) levels.Add(l);
                }
                _levels.Clear();
                _levels.AddRange(levels);
                Count = 0;
                foreach (Level l in _levels) Count += l.In != null ? Mathf.Min(l.Count, Most) : 0;
                Level at = LevelOf(At + Vector3.up * 0.5f);
                Floor = at != null ? at.Floor : floors.Count > 0 ? floors[floors.Count - 1] : At.y;
                TooBig = big;
                Open = open;
                Ready = true;
                _madeAt = Time.time;
                Npcs.Log("house at " + Mathf.RoundToInt(At.x) + "," + Mathf.RoundToInt(At.z) + ": " + Describe());
            }
            finally { Making = false; }
            if (_showWhenReady) { _showWhenReady = false; Show(20); }
        }
    }
}
