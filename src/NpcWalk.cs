using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// How people get about: whether a way leads from one spot to another (the game's pathfinding
    /// for a person), and, while the walk test watches (raven npc walk), a log of jumps, doors
    /// and halts in config/RavenWatch/npcwalk.
    /// </summary>
    internal static class NpcWalk
    {
        internal static bool Watch;
        static readonly List<Vector3> _way = new List<Vector3>();
        static readonly Dictionary<string, int> Totals = new Dictionary<string, int>();

        static string Dir => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Name), "npcwalk");

        /// <summary>The way between two spots, as points; false when there is none.</summary>
        internal static bool Way(Vector3 from, Vector3 to, List<Vector3> way)
        {
            way.Clear();
            return Pathfinding.instance != null && Pathfinding.instance.GetPath(from, to, way, NpcKit.Walker, false, true, false);
        }

        /// <summary>A whole way leads there (its end within 1.5 m of the goal).</summary>
        internal static bool Have(Vector3 from, Vector3 to) => Way(from, to, _way) && _way.Count > 0 && Vector3.Distance(_way[_way.Count - 1], to) <= 1.5f;

        /// <summary>A player is near enough to see that spot.</summary>
        internal static bool Watched(Vector3 at) => Player.GetClosestPlayer(at, 60f) != null;

        static void Count(string what) { Totals.TryGetValue(what, out int n); Totals[what] = n + 1; }

        internal static void Write(string file, string line)
        {
            if (!Watch) return;
            try { Directory.CreateDirectory(Dir); File.AppendAllText(Path.Combine(Dir, file), line + "\n"); }
            catch (System.Exception e) { Npcs.Log("walk log: " + e.Message); }
        }

        internal static void Jumped(NpcBody body, Vector3 from, Vector3 to, string why)
        {
            if (!Watch) return;
            Count("jumps");
            Write("walks.txt", System.DateTime.Now.ToString("HH:mm:ss") + "\t" + (body != null ? body.name : "?") + "\tjump " + Vector3.Distance(from, to).ToString("0.0") + " m\t" + why);
        }

        internal static void DoorUsed(Door d, string what, Vector3 by)
        {
            if (!Watch) return;
            Count("doors");
            Write("walks.txt", System.DateTime.Now.ToString("HH:mm:ss") + "\tdoor " + what + " at " + (d != null ? d.transform.position.ToString() : "?"));
        }

        internal static void Popped(string who, string what)
        {
            if (!Watch) return;
            Count("halts");
            Write("halts.txt", System.DateTime.Now.ToString("HH:mm:ss") + "\t" + who + "\t" + what);
        }

        internal static void ClearTotals() { Totals.Clear(); }

        /// <summary>raven npc walk [хвилини] | stop | log on|off</summary>
        internal static string Command(Player p, string[] a)
        {
            string w = a.Length > 2 ? a[2].ToLowerInvariant() : "";
            if (w == "stop") { string s = NpcWalkTest.Stop(); Watch = false; return s + TotalsText(); }
            if (w == "log") { Watch = a.Length > 3 ? a[3] == "on" : !Watch; return "Журнал ходи: " + (Watch ? "пише в " + Dir : "вимкнено"); }
            return NpcWalkTest.Start(p, w.Length > 0 ? w : "5");
        }

        static string TotalsText()
        {
            var parts = new List<string>();
            foreach (var kv in Totals) parts.Add(kv.Key + " " + kv.Value);
            return parts.Count > 0 ? " (" + string.Join(", ", parts.ToArray()) + ")" : "";
        }
    }
}
