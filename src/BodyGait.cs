using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

/// How a body carries itself. The kinds of gait are set out in gaits.txt, beside the character texts, one kind to a
/// line; where that file is missing or bad, the mod's own copy is read instead, and a file that was read once stays
/// until a good one replaces it. What a kind holds is a set of leanings, and Made turns them into the style of one
/// body with its own dice.
internal sealed partial class BodyGait
{
    internal const string Plain = "plain";
    internal const string MoodPrefix = "mood_"; // a kind under this heading is a mood, not a kind a body is

    internal static int Ver; // raised each time the styles are read anew

    private static Dictionary<string, Style> _table;
    private static DateTime _stamp;
    private static float _nextLook;

    /// The kinds the file names, in the order of the file, plain first where the file has none. The moods are left
    /// out: what is worn is not the kind a body is.
    private static List<string> _names = new List<string>();
    internal static string Kinds { get { Look(); return string.Join("|", _names.ToArray()); } }
    internal static string[] Names { get { Look(); return _names.ToArray(); } }

    private static string AuthorFile
    {
        get
        {
            if (StoryFiles.Source != null)
            {
                var dir = Directory.GetParent(StoryFiles.Source);
                if (dir != null) return Path.Combine(dir.FullName, "gaits.txt");
            }
            return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "gaits.txt");
        }
    }

    internal static float OnRate = 4f;            // how fast the pose is laid on and taken off, per second
    internal static float IdleNear = 40f;          // the range from the camera within which a body rests and breathes
    internal static float ShiftMin = 6f;           // the shortest time between two shifts of weight, in seconds
    internal static float ShiftMax = 14f;          // the longest time between two shifts of weight, in seconds
    internal static float ShiftFor = 1.6f;         // how long a shift of weight takes
    internal static float Drift = 3f;              // how far the head wanders while the body rests, in degrees

    /// One kind of body, or one body's style made of it.
    internal sealed class Style
    {
        public float Speed = 1f;       // legs the faster or the slower
        public float Stoop;            // a lean down from the waist
        public float Head;             // how far the head hangs
        public float Swing = 1f;       // how far the arms swing, against the walk as it is
        public float Sway;             // swaying from one leg to the other
        public float Bob;              // a dip of the body with each step
        public float Limp;             // one step taken shorter and lower
        public bool ArmsBack;          // both arms stay behind the back as it walks
        public float Shoulders;        // the shoulders drawn forward or back
        public float Shrug;            // the shoulders raised
        public float Out;              // the arms held out from the body
        public float Toes;             // the legs turned out while walking
        public float Narrow;           // the legs kept in while walking
        public float Twist;            // shoulders twisting against the hips as it walks
        public float Nod;              // a nod of the head down through each stride
        internal float Spread;         // how much the dice may take from or add to each leaning
        public float Rest;             // the weight laid on one side while at rest
        public float Tilt;             // the head tilted to a side
        public float Breath;           // how deep the breath is while at rest
        public string Kind = Plain;    // the kind this style was made of
        public uint Seed;              // the body's own dice; none means no rest, breath or shift of weight
        internal float BackChance;     // the chance of a body of this kind holding its arms behind the back
    }

    /// What the moods of a body add up to on top of its style, each weighed by how strongly it holds.
    internal sealed class Mix
    {
        internal static readonly Mix None = new Mix();

        public float Speed = 1f;
        public float Swing = 1f;
        public float Stoop;
        public float Head;
        public float Bob;
        public float Shrug;
        public float Out;
        public float Shoulders;
        public float Rest;
        public float Breath;

        internal void Clear()
        {
            Speed = 1f;
            Swing = 1f;
            Stoop = Head = Bob = Shrug = Out = Shoulders = Rest = Breath = 0f;
        }

        internal void Add(Style m, float k)
        {
            if (m == null || k <= 0f) return;
            k = Mathf.Clamp01(k);
            // Speed and swing multiply and the rest add, so two moods at full weight with speed
            // 0.8 each give 0.64 before Clamp.
            Speed *= Mathf.Lerp(1f, m.Speed, k);
            Swing *= Mathf.Lerp(1f, m.Swing, k);
            Stoop += m.Stoop * k;
            Head += m.Head * k;
            Bob += m.Bob * k;
            Shrug += m.Shrug * k;
            Out += m.Out * k;
            Shoulders += m.Shoulders * k;
            Rest += m.Rest * k;
            Breath += m.Breath * k;
        }

        internal void Clamp()
        {
            // Clamp is a separate step, so a caller can add any number of moods first and bound
            // the sum once.
            Speed = Mathf.Clamp(Speed, .6f, 1.3f);
            Swing = Mathf.Clamp(Swing, .2f, 1.6f);
            Stoop = Mathf.Clamp(Stoop, -.6f, 1.2f);
            Head = Mathf.Clamp(Head, -25f, 28f);
            Bob = Mathf.Clamp(Bob, 0f, .03f);
            Shrug = Mathf.Clamp(Shrug, -5f, 28f);
            Out = Mathf.Clamp(Out, -16f, 20f);
            Shoulders = Mathf.Clamp(Shoulders, -12f, 18f);
            Rest = Mathf.Clamp(Rest, -8f, 4f);
            Breath = Mathf.Clamp(Breath, -1f, 2f);
        }
    }

    /// Reads the styles anew when the file has changed, looking at most once a second. A bad file is logged; what was
    /// read before stays, or else the mod's own copy is taken.
    internal static void Look()
    {
        // The table is never null after the first call, so every reader may index it; the file is
        // stat'ed at most once a second.
        if (_table != null && Time.time < _nextLook) return;
        _nextLook = Time.time + 1f;
        string f = AuthorFile;
        var stamp = File.Exists(f) ? File.GetLastWriteTimeUtc(f) : DateTime.MinValue;
        // Only the write time is compared: a file rewritten with the same stamp is not read again.
        if (_table != null && stamp == _stamp) return;
        _stamp = stamp;
        List<string> names = null; string why = null; string         text = null;
        if (stamp != DateTime.MinValue) try { text = File.ReadAllText(f, Encoding.UTF8); }
            catch (Exception ex) { Npcs.Log("gaits.txt: " + ex.Message); }
        var t = text != null ? Parse(text, out names, out why) : null;
        if (t == null)
        {
            // A bad file never replaces a good table; the built-in copy is read only when nothing
            // was read before or the file is gone.
            if (text != null) Npcs.Log("gaits.txt: " + why + (_table != null ? " — what was read stays" : " — the mod's own"));
            if (_table != null && text != null) return;
            t = Parse(Own(), out names, out why);
            // Even a bad built-in copy leaves a table with plain alone, so Made can always fall
            // back on it.
            if (t == null) { Npcs.Log("gaits (the mod's own): " + why); t = new(); names = new(); }
        }
        if (_table != null) Npcs.Log("gaits: read anew (" + names.Count + ")");
        // Plain is put first where the file lacks it, because Made takes it for any unknown kind.
        if (!t.ContainsKey(Plain)) { t[Plain] = new Style(); names.Insert(0, Plain); }
        _table = t;
        _names = names;
        ++Ver;
    }

    /// The mod's own gaits — compiled-in text, the fallback.
    private static string Own()
    {
        try
        {
            using var s = typeof(BodyGait).Assembly.GetManifestResourceStream("RavenWatch.gaits.txt");
            if (s != null) using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
        } catch (Exception ex) { Npcs.Log("gaits (the mod's own): " + ex.Message); }
        return "";
    }

    /// gaits.txt — one kind to a line: its name first, then words "key=value" (speed, stoop, head, swing, sway, bob,
    /// limp, back, shoulders, shrug, out, toes, narrow, twist, nod, spread, rest, tilt, breath); a line starting with
    /// '#' is a comment. A kind named twice, a bad number or an unknown key makes the whole file bad.
    private static Dictionary<string, Style> Parse(string text, out List<string> names, out string why)
    {
        why = null;
        names = new List<string>();
        var t = new Dictionary<string, Style>();
        // Splitting on '\n' alone is enough: Trim takes off the '\r' of a Windows line end.
        foreach (string line in text.Split('\n'))
        {
            string s = line.Trim();
            if (s.Length == 0 || s[0] == '#') continue;
            var w = s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Kind names are kept lower case; Made and Known lower the name before looking it up.
            var key = w[0].ToLowerInvariant();
            if (t.ContainsKey(key)) { why = "«" + key + "» twice"; return null; }
            var m = new Style { Kind = key };
            for (int i = 1; i < w.Length; ++i)
            {
                // c <= 0 rejects both a word with no '=' and one with an empty key, such as "=3".
                int c = w[i].IndexOf('=');
                if (c <= 0 || !float.TryParse(w[i].Substring(c + 1), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float v)) { why = key + ": «" + w[i] + "»"; return null; }
                switch (w[i].Substring(0, c))
                {
                    case "speed":    m.Speed = v;       break;
                    case "stoop":    m.Stoop = v;       break;
                    case "head":     m.Head = v;        break;
                    case "swing":    m.Swing = v;       break;
                    case "sway":     m.Sway = v;        break;
                    case "bob":      m.Bob = v;         break;
                    case "limp":     m.Limp = v;        break;
                    case "back":     m.BackChance = v;  break;
                    case "shoulders": m.Shoulders = v;  break;
                    case "shrug":    m.Shrug = v;       break;
                    case "out":      m.Out = v;         break;
                    case "toes":     m.Toes = v;        break;
                    case "narrow":   m.Narrow = v;      break;
                    case "twist":    m.Twist = v;       break;
                    case "nod":      m.Nod = v;         break;
                    case "spread":   m.Spread = v;      break;
                    case "rest":     m.Rest = v;        break;
                    case "tilt":     m.Tilt = v;        break;
                    case "breath":   m.Breath = v;      break;
                    default: why = key + ": unknown «" + w[i] + "»"; return null;
                }
            }
            t[key] = m;
            // A mood is kept in the table but left out of the names, so Kinds and Names never
            // offer it.
            if (!key.StartsWith(MoodPrefix, StringComparison.Ordinal)) names.Add(key);
        }
        return t;
    }

    /// The style of a mood by its name, and none where the file has no such mood.
    internal static Style Mood(string name)
    {
        Look();
        // The name is not lowered here, unlike in Known and Made.
        return _table.TryGetValue(MoodPrefix + name, out Style s) ? s : null;
    }

    /// Whether a kind is among those the file names; a mood is not a kind.
    internal static bool Known(string name)
    {
        Look();
        if (string.IsNullOrEmpty(name)) return false;
        string s = name.Trim().ToLowerInvariant();
        return !s.StartsWith(MoodPrefix, StringComparison.Ordinal) && _table.ContainsKey(s);
    }

    /// One body's style, made of a kind's leanings and the body's dice; an unknown kind is taken as plain.
    internal static Style Made(string kind, float j, float j2, float plainStoop, float j3 = .5f, uint seed = 0)
    {
        Look();
        if (string.IsNullOrEmpty(kind) || !_table.TryGetValue(kind.ToLowerInvariant(), out Style m)) m = _table[Plain];
        bool plain = m.Kind == Plain;
        // j and j2 run from 0 to 1, so sp and dr run over 1 ± Spread. With spread=0.2 and j=0.9,
        // sp = 1 + 0.4·2·0.2 = 1.16.
        float sp = 1 + (j - .5f) * 2 * m.Spread, dr = 1 + (j2 - .5f) * 2 * m.Spread;
        return new Style
        {
            Kind = m.Kind,
            Speed = 1 + (m.Speed - 1) * sp,
            Stoop = m.Stoop * dr + (plain ? plainStoop : 0f),
            Head = m.Head * sp + (plain ? (j - .5f) * 6f : 0f),
            Swing = 1 + (m.Swing - 1) * dr,
            Sway = m.Sway * sp,
            Bob = m.Bob * dr,
            Limp = Mathf.Clamp01(m.Limp * sp),
            ArmsBack = j2 < m.BackChance, // so often of the style as it is meant to be
            Shoulders = m.Shoulders * sp, Shrug = m.Shrug * dr, Out = m.Out * sp, Toes = m.Toes * dr,
            Narrow = m.Narrow * sp, Twist = m.Twist * sp, Nod = m.Nod * dr, Rest = m.Rest * sp,
            Breath = m.Breath * dr, Tilt = m.Tilt * (j3 < .5f ? -1 : 1) * (.5f + Mathf.Abs(j3 * 2 - 1) * .5f),
            Seed = seed,
        };
    }
}
