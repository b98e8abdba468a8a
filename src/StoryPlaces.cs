using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex {
    // Places, kept to a file, by name, for quests to use.
    //
    // Read again when the world changes.
    //
    // The file - one place per line:
    //   name x y z yaw
    internal static class StoryPlaces {
        internal sealed class Place { internal string Name; internal Vector3 Pos; internal float Yaw; }
        /// <summary>
        /// Holds the current world's places only; Sync empties it when the world changes.
        /// </summary>
        static readonly List<Place> _all = new List<Place>();
        /// <summary>
        /// -1 matches no world uid, so the first read always loads the file.
        /// </summary>
        static long _world = -1;
        // whether _world's file was read (false while the feature is off)
        static bool _read;
        /// <summary>
        /// Every read checks the world first, so a list kept from another world is never returned.
        /// </summary>
        internal static List<Place> All { get { Sync(); return _all; } }
        // One file per world: a place is where it is in THIS world, a name kept
        // from another would carry a position that means nothing here.
        static string FileOf(long world) {
            // the world's own name goes with its id, so a file says what it is
            string w = ZNet.World != null ? ZNet.World.m_name : "world";
            // Characters not allowed in file names become '_'.
            foreach (char bad in Path.GetInvalidFileNameChars()) w = w.Replace(bad, '_');
            return Path.Combine(Path.Combine(Blueprint.Root, "places"), w + "_" + world.ToString(CultureInfo.InvariantCulture) + ".txt");
        }
        static void Sync() {
            // 0 stands for "no world": the list stays empty and Write does nothing.
            long w = ZNet.instance != null && ZNet.World != null ? ZNet.instance.GetWorldUID() : 0;
            // A world seen while the feature was off is read once it comes on.
            if (w == _world && (_read || !Blueprint.On)) return;
            _world = w;
            _all.Clear();
            _read = Blueprint.On;
            if (w == 0 || !_read) return;
            string f = FileOf(w);
            if (!File.Exists(f)) return;
            foreach (var raw in File.ReadAllLines(f, Encoding.UTF8)) {
                // The split is on single spaces, so a doubled space leaves an empty token and the
                // line fails to parse.
                var l = raw.Trim().Split(' ');
                // Lines that are too short or hold an unreadable number are skipped without a
                // word.
                if (l.Length < 5) continue;                          // a bare name or one with no yaw: no
                if (!TryF(l[1], out float x) || !TryF(l[2], out float y) || !TryF(l[3], out float z) || !TryF(l[4], out float yaw)) continue;
                _all.Add(new Place { Name = l[0], Pos = new Vector3(x, y, z), Yaw = yaw });
            }
        }
        static void Write() {
            if (_world == 0 || !Blueprint.On) return;
            string f = FileOf(_world);
            // Creates the places folder on first write.
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            var sb = new StringBuilder();
            // The whole file is rewritten from the list on every change.
            foreach (var p in _all) sb.Append(p.Name).Append(' ').Append(F(p.Pos.x)).Append(' ').Append(F(p.Pos.y)).Append(' ').Append(F(p.Pos.z)).Append(' ').Append(F(p.Yaw)).Append('\n');
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(f, sb.ToString(), new UTF8Encoding(false));
        }
        internal static Place Find(string name) { foreach (var p in All) if (p.Name == name) return p; return null; }
        // Where the feet are, and which way the body faces
        internal static string Set(string name, Vector3 pos, float yaw) {
            if (!GoodName(name)) return "Назва місця: латиниця, цифри, _ - . (наприклад vognyshche).";
            var p = Find(name);
            bool was = p != null;
            // A new name is appended; an existing one is changed in place and keeps its spot in
            // the list.
            if (p == null) { p = new Place { Name = name }; _all.Add(p); }
            p.Pos = pos; p.Yaw = yaw;
            Write();
            return was ? "Місце «" + name + "» перенесено сюди." : "Місце «" + name + "» поставлено.";
        }
        internal static string Remove(string name) {
            var p = Find(name);
            if (p == null) return "Нема місця " + name;
            _all.Remove(p); Write(); return "Місце «" + name + "» видалено.";
        }
        internal static bool GoodName(string n) {
            // Names are limited to 48 characters, and to letters, digits and "_-." with no spaces,
            // so each one stays a single token on its line.
            if (string.IsNullOrEmpty(n) || n.Length > 48) return false;
            foreach (char c in n) if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '.')) return false;
            return true;
        }
        /// <summary>
        /// At most three decimals and invariant culture: 12.34567 is written as "12.346", never
        /// "12,346".
        /// </summary>
        static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); } // precise enough, still readable
        static bool TryF(string s, out float v) { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v); }
    }
}
