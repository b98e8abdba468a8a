/*
 * picks one map position per named slot for errands, and the server does the picking from its
 * world data. a client packs its asks into a ZPackage under a fresh id and parks the callback in
 * Waiting; the server's reply comes back through OnFound, matched by that id, and Tick fails any
 * reply that is still missing after Wait seconds. on the server Find answers at once through
 * Answer, which walks the asks in order and calls One for each. callbacks get null on failure,
 * otherwise a map from slot to "x/z".
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class ErrandNet
    {
        /// <summary>
        /// both names must match on client and server, since Register binds them on each side.
        /// </summary>
        private const string RpcFind = "RavenWatch_ErrandFind";

        private const string RpcFound = "RavenWatch_ErrandFound";

        /// <summary>
        /// the server reads at most this many asks from one packet.
        /// </summary>
        private const int MaxAsks = 4;

        /// <summary>
        /// outer ring radius in metres is cut to this, whatever Max an ask carries.
        /// </summary>
        private const float MaxRing = 6000f;

        /// <summary>
        /// seconds a server makes one sender wait between finds; an earlier find is dropped with no
        /// reply, so that client only gets null from Tick.
        /// </summary>
        private const float AskGap = 2f;

        /// <summary>
        /// seconds a client waits for the reply before Tick hands null to the callback.
        /// </summary>
        internal static float Wait = 8f;

        private static readonly Dictionary<int, Pending> Waiting = new Dictionary<int, Pending>();

        private static int _next = 1;

        /// <summary>
        /// server side: last Time.time each sender asked, for the AskGap check.
        /// </summary>
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();

        /// <summary>
        /// must run on client and server once ZRoutedRpc.instance exists, and before any Find.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcFind, OnFind);
            ZRoutedRpc.instance.Register<ZPackage>(RpcFound, OnFound);
        }

        /// <summary>
        /// done may run before Find returns (no asks, on the server, no route or no server peer) or
        /// later from OnFound or Tick; each later path removes the id first, so done runs at most
        /// once.
        /// </summary>
        internal static void Find(List<Ask> asks, Action<Dictionary<string, string>> done)
        {
            if (asks.Count == 0)
            {
                done(new Dictionary<string, string>());
                return;
            }
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                done(Answer(asks));
                return;
            }
            if (ZRoutedRpc.instance == null)
            {
                done(null);
                return;
            }
            int id = _next++;
            Waiting[id] = new Pending { Done = done, Until = Time.time + Wait };
            ZPackage z = new ZPackage();
            // write order here must match the read order in OnFind field for field.
            z.Write(id);
            z.Write(asks.Count);
            foreach (Ask a in asks)
            {
                z.Write(a.Slot); z.Write(a.Names); z.Write(a.Lands);
                z.Write(a.X); z.Write(a.Z); z.Write(a.Min); z.Write(a.Max); z.Write(a.Within);
                z.Write(a.Fresh); z.Write(a.Near); z.Write(a.Nearest);
            }
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // with no server peer nothing will answer, so the pending entry is dropped and the
            // caller told at once.
            if (server == null)
            {
                Waiting.Remove(id);
                done(null);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcFind, z);
        }

        /// <summary>
        /// anyone who is asking and hears nothing answer for too long must not be left hanging.
        /// </summary>
        internal static void Tick()
        {
            if (Waiting.Count == 0) return;
            // expired ids are collected first because removing from a Dictionary while enumerating
            // it throws.
            List<int> die = null;
            foreach (KeyValuePair<int, Pending> p in Waiting)
                if (Time.time > p.Value.Until)
                {
                    if (die == null) die = new List<int>();
                    die.Add(p.Key);
                }
            if (die == null) return;
            foreach (int id in die)
            {
                Pending w = Waiting[id];
                Waiting.Remove(id);
                Errands.Log("the server did not answer where to send (no RavenWatch on it?)");
                // the catch keeps one failing callback from stopping the other expired ones.
                try { w.Done(null); } catch (Exception e) { Errands.Log("find (late): " + e); }
            }
        }

        private static void OnFind(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            float last;
            if (LastAsk.TryGetValue(sender, out last) && Time.time - last < AskGap) return;
            LastAsk[sender] = Time.time;
            // past 64 senders the map is wiped, which also lifts every throttle still running.
            if (LastAsk.Count > 64) LastAsk.Clear();
            int id = pkg.ReadInt();
            // asks beyond MaxAsks stay unread in the packet.
            int n = Mathf.Min(pkg.ReadInt(), MaxAsks);
            List<Ask> asks = new List<Ask>();
            for (int i = 0; i < n; i++)
                asks.Add(new Ask
                {
                    Slot = pkg.ReadString(), Names = pkg.ReadString(), Lands = pkg.ReadString(),
                    X = pkg.ReadSingle(), Z = pkg.ReadSingle(), Min = pkg.ReadSingle(), Max = pkg.ReadSingle(), Within = pkg.ReadSingle(),
                    Fresh = pkg.ReadBool(), Near = pkg.ReadString(), Nearest = pkg.ReadBool()
                });
            Dictionary<string, string> ans = Answer(asks);
            ZPackage o = new ZPackage();
            o.Write(id);
            o.Write(ans.Count);
            foreach (KeyValuePair<string, string> kv in ans)
            {
                o.Write(kv.Key);
                o.Write(kv.Value);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcFound, o);
        }

        private static void OnFound(long sender, ZPackage pkg)
        {
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // replies from anyone but the server peer are ignored.
            if (server == null || sender != server.m_uid) return;
            int id = pkg.ReadInt();
            int n = pkg.ReadInt();
            Dictionary<string, string> ans = new Dictionary<string, string>();
            for (int i = 0; i < n; i++) ans[pkg.ReadString()] = pkg.ReadString();
            Pending w;
            // an id that Tick already expired, or never issued, is dropped here after the read.
            if (!Waiting.TryGetValue(id, out w)) return;
            Waiting.Remove(id);
            try { w.Done(ans); }
            catch (Exception e) { Errands.Log("find: " + e); }
        }

        /// <summary>
        /// one place per slot; a slot that names another slot as Near is measured from that slot's place, and gets "" when that one has none.
        /// </summary>
        private static Dictionary<string, string> Answer(List<Ask> asks)
        {
            Dictionary<string, string> done = new Dictionary<string, string>();
            List<Vector3> used = new List<Vector3>();
            foreach (Ask a in asks)
            {
                // Near can only point at a slot earlier in the list, since done holds only the
                // slots handled so far.
                if (a.Near.Length > 0)
                {
                    string got;
                    if (!done.TryGetValue(a.Near, out got) || got.Length == 0)
                    {
                        done[a.Slot] = "";
                        continue;
                    }
                    // the found "x/z" becomes this ask's centre, e.g. "120/-40" sets X=120, Z=-40;
                    // the Ask object itself is changed.
                    string[] f = got.Split('/');
                    a.X = Errands.F(f[0], a.X);
                    a.Z = f.Length > 1 ? Errands.F(f[1], a.Z) : a.Z;
                }
                string s = One(a, used);
                done[a.Slot] = s;
                // each chosen place goes into used so later slots in the same answer skip it
                // through Taken.
                if (s.Length > 0)
                {
                    string[] f = s.Split('/');
                    used.Add(new Vector3(Errands.F(f[0], 0f), 0f, Errands.F(f[1], 0f)));
                }
            }
            return done;
        }

        /// <summary>two places that are almost the same place are not two.</summary>
        private static bool Taken(List<Vector3> used, Vector3 p)
        {
            foreach (Vector3 u in used)
            {
                // squared ground distance under 4 means closer than 2 metres, height ignored;
                // (100,50) and (101,51) give 1+1=2, so taken.
                if ((u.x - p.x) * (u.x - p.x) + (u.z - p.z) * (u.z - p.z) < 4f) return true;
            }
            return false;
        }

        /// <summary>
        /// gathers candidates from RavenTree objects when named and from location instances whose
        /// prefab name starts with any comma-separated entry of Names, filters them, and returns
        /// "x/z" or "" when none is left.
        /// </summary>
        private static string One(Ask a, List<Vector3> used)
        {
            if (ZoneSystem.instance == null) return "";
            string[] names = a.Names.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
            List<Vector3> list = new List<Vector3>();
            if (Array.IndexOf(names, "RavenTree") >= 0 && ZDOMan.instance != null)
            {
                List<ZDO> trees = new List<ZDO>();
                trees.AddRange(RavenTree.AllZdos());
                foreach (ZDO t in trees)
                {
                    Vector3 tp = t.GetPosition();
                    float td = Mathf.Sqrt((tp.x - a.X) * (tp.x - a.X) + (tp.z - a.Z) * (tp.z - a.Z));
                    // distance from (X,Z) must lie in [Min, min(Max, MaxRing)]; Max 9000 acts as
                    // 6000.
                    if (td < a.Min || td > Mathf.Min(a.Max, MaxRing)) continue;
                    // a positive Within also caps distance from the world origin.
                    if (a.Within > 0f && tp.x * tp.x + tp.z * tp.z > a.Within * a.Within) continue;
                    if (WorldGenerator.instance != null)
                    {
                        Heightmap.Biome tb = WorldGenerator.instance.GetBiome(tp.x, tp.z, 0.02f, false);
                        // Meadows always passes; other biomes must appear in Lands between bars,
                        // like "|BlackForest|", so the default "|" allows Meadows only.
                        if (tb != Heightmap.Biome.Meadows && !a.Lands.Contains("|" + tb + "|")) continue;
                    }
                    list.Add(tp);
                }
            }
            foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (li.m_location == null) continue;
                string name = li.m_location.m_prefabName ?? "";
                bool hit = false;
                // prefix match ignoring case, so "Crypt" matches any prefab name starting with
                // "crypt".
                foreach (string one in names) if (name.StartsWith(one, StringComparison.OrdinalIgnoreCase)) { hit = true; break; }
                if (!hit) continue;
                float d = li.m_position.x - a.X, e = li.m_position.z - a.Z;
                float dist = Mathf.Sqrt(d * d + e * e);
                if (dist < a.Min || dist > Mathf.Min(a.Max, MaxRing)) continue;
                if (a.Within > 0f && li.m_position.x * li.m_position.x + li.m_position.z * li.m_position.z > a.Within * a.Within)
                    continue;
                if (WorldGenerator.instance != null)
                {
                    Heightmap.Biome b = WorldGenerator.instance.GetBiome(li.m_position.x, li.m_position.z, 0.02f, false);
                    if (b != Heightmap.Biome.Meadows && !a.Lands.Contains("|" + b + "|")) continue;
                }
                if (Taken(used, li.m_position)) continue;
                list.Add(li.m_position);
            }
            // ordered by squared distance from the centre, so list[0] is the closest.
            if (a.Nearest && list.Count > 1)
                list.Sort((p1, p2) =>
                    ((p1.x - a.X) * (p1.x - a.X) + (p1.z - a.Z) * (p1.z - a.Z))
                    .CompareTo((p2.x - a.X) * (p2.x - a.X) + (p2.z - a.Z) * (p2.z - a.Z)));
            if (a.Fresh && list.Count > 0)
            {
                List<Vector3> fresh = new List<Vector3>();
                // without Nearest, a Fisher–Yates shuffle makes the first unfought place a random
                // one.
                if (!a.Nearest)
                    for (int i = list.Count - 1; i > 0; i--)
                    {
                        int j = UnityEngine.Random.Range(0, i + 1);
                        Vector3 t = list[i]; list[i] = list[j]; list[j] = t;
                    }
                // keeps the first place Fought reports false for, so list ends with one entry or
                // none.
                foreach (Vector3 p in list)
                {
                    if (PlaceClear.Fought(p)) continue;
                    fresh.Add(p);
                    break;
                }
                if (fresh.Count == 0) Errands.Log("every place of «" + a.Names + "» in that ring has been fought in already");
                list = fresh;
            }
            if (list.Count == 0) return "";
            // rounds to whole metres, e.g. (123.6, -40.2) becomes "124/-40".
            Vector3 v = a.Nearest ? list[0] : list[UnityEngine.Random.Range(0, list.Count)];
            return Mathf.RoundToInt(v.x) + "/" + Mathf.RoundToInt(v.z);
        }

        /// <summary>
        /// one slot's request: X and Z are the centre the ring is measured from, Min and Max its
        /// inner and outer radius, Within a cap on distance from the world origin, 0 for none.
        /// </summary>
        internal sealed class Ask
        {
            public float X;
            public float Z;
            public float Min;
            public float Max;
            public float Within;
            public bool Fresh;
            public bool Nearest;
            public string Slot = "";
            public string Names = "";
            public string Lands = "|";
            public string Near = "";
        }

        private sealed class Pending
        {
            public Action<Dictionary<string, string>> Done;
            public float Until;
        }
    }
}
