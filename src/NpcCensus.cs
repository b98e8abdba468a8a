using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // A census of the World's objects by prefab, across every sector of the World.
    //
    // The first request for a prefab is answered at once with the game's own
    // iterative search. Afterwards the sector lists of ZDOMan are walked a slice
    // per call, so a full pass over the World is spread over many frames. Objects
    // created meanwhile are added through Added.
    //
    // One walk fills the lists of every prefab that has been asked for.
    internal static class NpcCensus
    {
        internal static float Every = 20f;    // seconds between the end of one walk and the start of the next
        internal static float Forget = 120f;  // a prefab nobody has asked for this long is dropped before the next walk
        internal static int PerFrame = 3000;  // objects walked per call

        private static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>();
        private static readonly List<int> Gone = new List<int>();
        private static readonly List<ZDO> Out = new List<ZDO>();
        private static readonly FieldInfo BySector =
            AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
        private static readonly int PerfSlice = NpcPerf.Id("census (перепис світу, шматок)");
        private static readonly int PerfWhole = NpcPerf.Id("census whole (перепис одразу)");
        private static object _world;
        private static bool _running;
        private static int _sector, _inSector;
        private static float _next;

        private sealed class Kind
        {
            public string Prefab;
            public float Asked;
            public List<ZDO> Ready;        // the last complete result
            public List<ZDO> Building = new List<ZDO>();
        }

        // The valid objects of the given prefab in the whole World, as a new list.
        internal static List<ZDO> Of(string prefab)
        {
            Fresh();
            var hash = prefab.GetStableHashCode();
            Kind kind;
            if (!Kinds.TryGetValue(hash, out kind))
                Kinds[hash] = kind = new Kind { Prefab = prefab };
            kind.Asked = Time.time;
            if (kind.Ready == null && ZDOMan.instance != null)
            {
                var t0 = NpcPerf.Now();
                var rs = new List<ZDO>();
                var i = 0;
                // The iterative search returns false until it has covered every sector, advancing
                // i each time, so this loop finishes the whole World in one call and may stall
                // that frame.
                do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, rs, ref i));
                kind.Ready = rs;
                NpcPerf.Add(PerfWhole, t0);
            }
            Out.Clear();
            if (kind.Ready != null && ZDOMan.instance != null)
                foreach (var z in kind.Ready)
                    if (z != null && z.IsValid()) Out.Add(z);
            // A copy is returned, so callers may keep or change it without touching Ready or the
            // shared Out buffer.
            return new List<ZDO>(Out);
        }

        // A newly seen object of a tracked prefab: into the kept list and, while a
        // walk is running, into the list being built.
        internal static void Added(ZDO z)
        {
            Kind kind;
            // Kinds is keyed by the stable hash of the prefab name, the same value GetPrefab
            // returns, so untracked prefabs are ignored here.
            if (z == null || !Kinds.TryGetValue(z.GetPrefab(), out kind)) return;
            // Contains is linear in the list, so each report costs the size of the kept list.
            if (kind.Ready != null && !kind.Ready.Contains(z)) kind.Ready.Add(z);
            if (_running && !kind.Building.Contains(z)) kind.Building.Add(z);
        }

        internal static void Tick()
        {
            if (ZDOMan.instance == null || Kinds.Count == 0 || BySector == null) return;
            Fresh();
            if (!_running)
            {
                if (Time.time < _next) return;
                // Forgotten prefabs are only dropped between walks, never during one, so Building
                // lists stay consistent with Kinds until the walk ends.
                Gone.Clear();
                foreach (var pair in Kinds)
                    if (Time.time - pair.Value.Asked > Forget) Gone.Add(pair.Key);
                foreach (var hash in Gone) Kinds.Remove(hash);
                // With nothing left to track no walk starts; the next request answers itself with
                // a whole search.
                if (Kinds.Count == 0) return;
                foreach (var kind in Kinds.Values)
                    kind.Building = new List<ZDO>();
                _running = true;
                _sector = 0;
                _inSector = 0;
            }
            // Read again on every call because the sector array belongs to ZDOMan and may be
            // replaced between frames.
            var sectors = BySector.GetValue(ZDOMan.instance) as List<ZDO>[];
            if (sectors == null) return;

            var t0 = NpcPerf.Now();
            var n = 0;
            // Both loops share n, so at most PerFrame objects are examined per call, and the
            // position is carried in _sector and _inSector across calls.
            while (_sector < sectors.Length && n < PerFrame)
            {
                var sector = sectors[_sector];
                // A sector may have been emptied while the World was being walked.
                if (sector == null || _inSector >= sector.Count)
                {
                    _sector++;
                    _inSector = 0;
                    continue;
                }
                while (_inSector < sector.Count && n < PerFrame)
                {
                    var z = sector[_inSector];
                    if (z != null)
                    {
                        Kind kind;
                        if (Kinds.TryGetValue(z.GetPrefab(), out kind))
                            kind.Building.Add(z);
                    }
                    _inSector++;
                    n++;
                }
            }
            if (_sector >= sectors.Length)
            {
                foreach (var kind in Kinds.Values)
                {
                    // The kept list is merged in as well: objects reported through
                    // Added may lie in sectors already walked.
                    var seen = new HashSet<ZDO>();
                    var rs = new List<ZDO>();
                    foreach (var z in kind.Building)
                        if (z != null && z.IsValid() && seen.Add(z)) rs.Add(z);
                    if (kind.Ready != null)
                        foreach (var z in kind.Ready)
                            if (z != null && z.IsValid() && seen.Add(z)) rs.Add(z);
                    kind.Ready = rs;
                }
                _running = false;
                // Every counts from the end of a walk, so a walk taking many frames does not
                // shorten the pause.
                _next = Time.time + Every;
            }
            NpcPerf.Add(PerfSlice, t0);
        }

        // A new World forgets all results: objects from the previous one must not be used.
        private static void Fresh()
        {
            // Compared by reference: a new ZNet instance means a new World, even if nothing else
            // changed.
            if (ReferenceEquals(_world, ZNet.instance)) return;
            _world = ZNet.instance;
            Kinds.Clear();
            _running = false;
            _next = 0f;
        }
    }
}
