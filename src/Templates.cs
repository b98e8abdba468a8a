/*
 * Keeps two lists of templates, flight and sit, filled from text resources shipped in the assembly
 * and from the player's config folders, and picks one of them by weight for a situation. Both list
 * classes hand the text work to TemplateText, which turns any template object into «Field=value»
 * lines and back by reflection over its public fields and needs a string Name and a bool Builtin
 * field on it. Load must run before Find or Pick see anything. Save, Delete and Rename keep the
 * folder and the list in step, and a shipped copy comes back from the resources whenever the
 * player's edit of it goes away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The flight templates: built-in ones from the resources «RavenWatch.flight_templates.*.txt», the
    /// player's own from config/RavenWatch/flight_templates/*.txt (a file of a built-in's name edits it).
    /// The director's settings (On, SwitchMin…) are kept by RavenMotor in flight.txt.
    /// </summary>
    internal static class FlightTemplates
    {
        /// <summary>
        /// After Load a name appears at most once, since Add replaces an entry of the same name.
        /// </summary>
        internal static readonly List<FlightTemplate> All = new List<FlightTemplate>();
        internal static readonly string[] SitNames =
            { "Атака", "Додому", "Слідом", "Коло", "Розвідка", "Купол", "Зависання", "Зліт", "Приліт", "Пікірування", "Посадка" };
        internal static bool On = true, DiveTestPoseOnly;
        /// <summary>
        /// NoneWeight is the share Pick gives to flying with no template at all; 0 means a template
        /// is always chosen when one qualifies.
        /// </summary>
        internal static float SwitchMin = 3f, SwitchMax = 8f, KeepChance = 0.35f, NoneWeight = 1f, BlendSeconds = 0.8f;
        internal static string ForceName = "", DiveTestName = "";
        internal static FlightTemplate PreviewForce;
        /// <summary>
        /// The situation SitOf reports for a motor on the preview plan.
        /// </summary>
        internal static FlightSit PreviewSit = FlightSit.Follow;
        const string Res = "RavenWatch.flight_templates.";
        /// <summary>
        /// Rebuilt on each use from the BepInEx config path:
        /// &lt;config&gt;/RavenWatch/flight_templates.
        /// </summary>
        static string Dir { get { return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "flight_templates"); } }

        /// <summary>
        /// Clears All and fills it again, so an edit held only in the list is lost.
        /// </summary>
        internal static void Load() { TemplateText.Load(All, Res, Dir, FromText); }
        /// <summary>
        /// False when writing failed; the failure is logged by TemplateText.Save.
        /// </summary>
        internal static bool Save(FlightTemplate t) { return TemplateText.Save(Dir, t.Name, ToText(t)); }
        /// <summary>
        /// Exact, case-sensitive match on Name; the first hit wins, null when none.
        /// </summary>
        internal static FlightTemplate Find(string name) { return All.Find(t => t.Name == name); }
        internal static string ToText(FlightTemplate t) { return TemplateText.Write(t); }
        internal static FlightTemplate FromText(string text) { return TemplateText.Read(new FlightTemplate(), text); }

        // A built-in one comes back as it was shipped; the player's own is gone.
        internal static void Delete(FlightTemplate t)
        {
            // The player's file goes first, so the next Load also sees only the shipped text.
            TemplateText.Remove(Dir, t.Name);
            int i = All.IndexOf(t);
            FlightTemplate back = t.Builtin ? TemplateText.Builtin(Res, t.Name, FromText) : null;
            // The fresh shipped copy takes the same index, so the list order holds; a template
            // with no shipped text, or one never built-in, just leaves the list.
            if (i >= 0 && back != null) All[i] = back; else All.Remove(t);
        }

        // Renamed, a built-in one becomes the player's own and the built-in stays beside it.
        internal static void Rename(FlightTemplate t, string name)
        {
            // The file under the old name is removed, and the new name has no file until Save is
            // called with it.
            TemplateText.Remove(Dir, t.Name);
            FlightTemplate back = t.Builtin ? TemplateText.Builtin(Res, t.Name, FromText) : null;
            t.Name = name;
            t.Builtin = false;
            // The shipped copy is appended at the end of All, next to the renamed one.
            if (back != null) All.Add(back);
        }

        /// <summary>The situation a motor flies in, as an index of SitNames; -1 where no template belongs.</summary>
        internal static int SitOf(RavenMotor m)
        {
            if (m == null) return -1;
            // The preview plan is checked first, so it wins over Holding and over every other
            // plan.
            if (m.Plan == "перегляд") return (int)PreviewSit;
            // Holding outranks every named plan below.
            if (m.Holding) return (int)FlightSit.TakeOff;
            switch (m.Plan)
            {
                case "удар": return (int)FlightSit.Attack;
                case "додому": return (int)FlightSit.Home;
                // Three plan names all fly as Follow.
                case "слідом": case "за тобою": case "за кормою": return (int)FlightSit.Follow;
                case "коло": return (int)FlightSit.Circle;
                case "розвідка": return (int)FlightSit.Scout;
                case "купол": return (int)FlightSit.Dome;
                case "танець": return (int)FlightSit.Hover;
                case "приліт": return (int)FlightSit.Arrive;
                case "пікірування": return (int)FlightSit.Dive;
                default: return -1;
            }
        }

        /// <summary>
        /// A template for the situation by weight, «none» (null) weighing NoneWeight; avoid is passed
        /// over while anything else may be had. Null while the director is off.
        /// </summary>
        internal static FlightTemplate Pick(int sit, bool munin, FlightTemplate avoid)
        {
            // An out-of-range sit, -1 included, gives null just like a director that is off.
            if (!On || sit < 0 || sit >= SitNames.Length) return null;
            List<FlightTemplate> can = All.FindAll(t => t.Allowed[sit] && t.For(munin) && t.WeightFor(munin) > 0f);
            // avoid is dropped only if something else could still come out, another template or
            // «none»; e.g. with avoid as the only candidate and NoneWeight 0 it stays and is
            // returned.
            if (can.Count > 1 || (can.Count == 1 && NoneWeight > 0f)) can.Remove(avoid);
            float sum = NoneWeight;
            foreach (FlightTemplate t in can) sum += t.WeightFor(munin);
            // Example: weights A=2, B=1, NoneWeight=1 give sum 4; a roll of 0.6 gives 2.4, which A
            // leaves at 0.4 and B takes below zero, so B.
            float roll = UnityEngine.Random.value * sum;
            foreach (FlightTemplate t in can)
                if ((roll -= t.WeightFor(munin)) < 0f) return t;
            // The roll fell in NoneWeight's share at the top of the range, e.g. 0.9×4=3.6 above
            // A+B=3.
            return null;
        }
    }

    /// <summary>
    /// The sit templates: built-in ones from «RavenWatch.sit_templates.*.txt», the player's own from
    /// config/RavenWatch/sit_templates/*.txt.
    /// </summary>
    internal static class SitTemplates
    {
        /// <summary>
        /// Ordered as loaded: shipped templates first, then player-only ones; Rename appends.
        /// </summary>
        internal static readonly List<SitTemplate> All = new List<SitTemplate>();
        // 0 is its own doing, 1..8 the events (SitEvents.SitOf), 9 the pair.
        internal static readonly string[] SitNames =
            { "Сам собою", "Болить", "Падіння", "Бос", "Вбивство", "Робота", "Їжа", "Підібрав", "Гладять", "Удвох" };
        /// <summary>
        /// Four moods, matching Pick's clamp of mood to 0..3.
        /// </summary>
        internal static readonly string[] MoodNames = { "Спокійний", "Насторожі", "Цікавий", "Сонний" };
        internal static readonly string[] LookNames = { "Сам", "На тебе", "Куди ти", "На сусіда", "Від сусіда" };
        // Clip -1..7: none, the SitClip ones, and 7 any of 1..3.
        internal static readonly string[] ClipNames =
            { "Без кліпу", "Спокій", "Спокій 2", "Спокій 3", "Спокій 4", "Каркає", "Поворот ліворуч", "Поворот праворуч", "Будь-який 1–3" };
        const string Res = "RavenWatch.sit_templates.";
        /// <summary>
        /// &lt;config&gt;/RavenWatch/sit_templates, built on each use.
        /// </summary>
        static string Dir { get { return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "sit_templates"); } }

        internal static void Load() { TemplateText.Load(All, Res, Dir, FromText); }
        internal static bool Save(SitTemplate t) { return TemplateText.Save(Dir, t.Name, ToText(t)); }
        /// <summary>
        /// A null name gives null without searching.
        /// </summary>
        internal static SitTemplate Find(string name) { return name == null ? null : All.Find(t => t.Name == name); }
        /// <summary>
        /// A negative id gives null without searching.
        /// </summary>
        internal static SitTemplate FindId(int id) { return id < 0 ? null : All.Find(t => t.Id == id); }
        internal static string ToText(SitTemplate t) { return TemplateText.Write(t); }
        internal static SitTemplate FromText(string text) { return TemplateText.Read(new SitTemplate(), text); }

        internal static void Delete(SitTemplate t)
        {
            TemplateText.Remove(Dir, t.Name);
            int i = All.IndexOf(t);
            SitTemplate back = t.Builtin ? TemplateText.Builtin(Res, t.Name, FromText) : null;
            if (i >= 0 && back != null) All[i] = back; else All.Remove(t);
        }

        internal static void Rename(SitTemplate t, string name)
        {
            TemplateText.Remove(Dir, t.Name);
            SitTemplate back = t.Builtin ? TemplateText.Builtin(Res, t.Name, FromText) : null;
            t.Name = name;
            t.Builtin = false;
            if (back != null) All.Add(back);
        }

        /// <summary>
        /// A template for the situation and mood by weight (weight, else WeightFor), of those ok lets
        /// through; roll 0..1 picks, so a roll shared over the net picks the same one everywhere.
        /// </summary>
        internal static SitTemplate Pick(int sit, int mood, bool munin, Func<SitTemplate, bool> ok, float roll, Func<SitTemplate, float> weight = null)
        {
            // An out-of-range situation gives null.
            if (sit < 0 || sit >= SitNames.Length) return null;
            // A mood outside 0..3 is pulled to the nearest end, e.g. 7 becomes 3.
            mood = Mathf.Clamp(mood, 0, 3);
            List<SitTemplate> can = new List<SitTemplate>();
            List<float> w = new List<float>();
            float sum = 0f;
            foreach (SitTemplate t in All)
            {
                // A template must allow the situation and the mood, suit the bird and pass ok when
                // ok is given.
                if (!t.Sits[sit] || !t.Moods[mood] || !t.For(munin) || (ok != null && !ok(t))) continue;
                // A weight function, when given, replaces WeightFor entirely; zero or negative
                // results drop the template.
                float x = weight != null ? weight(t) : t.WeightFor(munin);
                if (x <= 0f) continue;
                can.Add(t); w.Add(x); sum += x;
            }
            // Unlike the flight pick there is no «none» share: with weights 1 and 3 a roll of 0.2
            // gives r=0.8 and picks the first.
            float r = Mathf.Clamp01(roll) * sum;
            for (int i = 0; i < can.Count; i++)
                if ((r -= w[i]) < 0f) return can[i];
            // A roll of 1 makes r equal the sum, which ends at 0 and never below, so the last
            // candidate is returned.
            return can.Count > 0 ? can[can.Count - 1] : null;
        }
    }

    /// <summary>
    /// A template's text form, a «Field=value» line a public field (floats invariant, flags 0/1, lists
    /// spaced, string lists split by «|», a key of a pose «Pose.k.b=x y z»); Builtin is not written.
    /// </summary>
    internal static class TemplateText
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// One line per public instance field, in the order reflection returns them.
        /// </summary>
        internal static string Write(object t)
        {
            StringBuilder sb = new StringBuilder();
            foreach (FieldInfo f in t.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object v = f.GetValue(t);
                // Null fields are left out, so Read keeps that field's default.
                if (f.Name == "Builtin" || v == null) continue;
                // Only non-zero entries are written, as «Pose.2.5=0.1 0 -0.25»; an omitted entry
                // reads back as zero.
                if (v is Vector3[,] pose)
                {
                    for (int k = 0; k < pose.GetLength(0); k++)
                        for (int b = 0; b < pose.GetLength(1); b++)
                            if (pose[k, b] != Vector3.zero)
                                sb.Append(f.Name).Append('.').Append(k).Append('.').Append(b).Append('=').Append(F(pose[k, b].x)).Append(' ')
                                  .Append(F(pose[k, b].y)).Append(' ').Append(F(pose[k, b].z)).Append('\n');
                    continue;
                }
                // Floats go through F, bools as 1/0, string arrays joined by «|», bool arrays as
                // spaced 1/0, anything else by invariant Convert.ToString.
                string s = v is float x ? F(x) : v is bool y ? (y ? "1" : "0") : v is string[] a ? string.Join("|", a)
                    : v is bool[] bs ? string.Join(" ", Array.ConvertAll(bs, q => q ? "1" : "0")) : Convert.ToString(v, Inv);
                // Newlines are escaped as «\n» so every field stays on one line.
                sb.Append(f.Name).Append('=').Append(s.Replace("\n", "\\n")).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fills t in place and returns it; array fields are written into the arrays t already
        /// holds, so t must be a fresh object.
        /// </summary>
        internal static T Read<T>(T t, string text)
        {
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // Lines without «=», with «=» first, or starting with «#» are skipped.
                if (eq <= 0 || line.StartsWith("#")) continue;
                // The key is split on dots: «Pose.2.5» names field Pose, entry 2, 5.
                string[] key = line.Substring(0, eq).Trim().Split('.');
                // Reverses Write's newline escape.
                string val = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
                FieldInfo f = typeof(T).GetField(key[0], BindingFlags.Public | BindingFlags.Instance);
                // Unknown names and Builtin are skipped, so a file can never set the built-in
                // flag.
                if (f == null || f.Name == "Builtin") continue;
                object cur = f.GetValue(t);
                // Space-separated words, with runs of spaces collapsed.
                string[] w = val.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (cur is Vector3[,] pose)
                {
                    // A pose line is applied only with two integer indices in range and three
                    // values; otherwise it is ignored.
                    if (key.Length == 3 && w.Length == 3 && int.TryParse(key[1], out int k) && int.TryParse(key[2], out int b)
                        && k >= 0 && b >= 0 && k < pose.GetLength(0) && b < pose.GetLength(1))
                        pose[k, b] = new Vector3(P(w[0]), P(w[1]), P(w[2]));
                }
                else if (cur is bool[] bs) { for (int i = 0; i < bs.Length && i < w.Length; i++) bs[i] = w[i] == "1"; }
                else if (f.FieldType == typeof(float)) f.SetValue(t, P(val));
                else if (f.FieldType == typeof(int)) f.SetValue(t, int.TryParse(val, NumberStyles.Integer, Inv, out int n) ? n : 0);
                else if (f.FieldType == typeof(bool)) f.SetValue(t, val == "1");
                else if (f.FieldType == typeof(string)) f.SetValue(t, val);
                else if (f.FieldType == typeof(string[])) f.SetValue(t, val.Length == 0 ? new string[0] : val.Split('|'));
            }
            // Field types not matched above keep whatever value t had.
            return t;
        }

        /// <summary>
        /// At most four decimals, invariant: 0.123456 gives «0.1235», 2 gives «2».
        /// </summary>
        static string F(float v) { return v.ToString("0.####", Inv); }
        /// <summary>
        /// Unparseable text reads as 0.
        /// </summary>
        static float P(string s) { return float.TryParse(s, NumberStyles.Float, Inv, out float v) ? v : 0f; }
        static string FileOf(string dir, string name)
        {
            // Every character not allowed in a file name becomes «_», e.g. «a/b» is saved as
            // «a_b.txt».
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return Path.Combine(dir, name + ".txt");
        }

        // Built-in ones first, then the player's files: one of a built-in's name takes its place and stays built-in.
        internal static void Load<T>(List<T> all, string res, string dir, Func<string, T> read) where T : class
        {
            // Cleared first, so templates whose files vanished are gone too.
            all.Clear();
            Assembly a = typeof(TemplateText).Assembly;
            // Only resources whose name starts with the prefix, compared ordinally.
            foreach (string r in a.GetManifestResourceNames())
                if (r.StartsWith(res, StringComparison.Ordinal))
                    Add(all, read(Resource(r)), true);
            // Only the folder read is guarded: a failure is logged and the list keeps what was
            // read so far.
            try
            {
                // Without the folder only the shipped templates load.
                if (!Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir, "*.txt"))
                    Add(all, read(File.ReadAllText(f, Encoding.UTF8)), false);
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Templates: reading " + dir + " failed: " + e.Message); }
        }

        /// <summary>
        /// Example: a player file named like built-in «X» finds «X» at index i, inherits
        /// Builtin=true and replaces it at i.
        /// </summary>
        static void Add<T>(List<T> all, T t, bool builtin) where T : class
        {
            // Reflection on the public Name field; a T without it throws here.
            string name = (string)typeof(T).GetField("Name").GetValue(t);
            int i = all.FindIndex(x => (string)typeof(T).GetField("Name").GetValue(x) == name);
            FieldInfo b = typeof(T).GetField("Builtin");
            // A template is built-in if it was shipped or replaces a built-in one.
            b.SetValue(t, builtin || (i >= 0 && (bool)b.GetValue(all[i])));
            // Replacing in place keeps the shipped order.
            if (i >= 0) all[i] = t; else all.Add(t);
        }

        /// <summary>
        /// Resource text is read as UTF-8.
        /// </summary>
        static string Resource(string r)
        {
            using (Stream s = typeof(TemplateText).Assembly.GetManifestResourceStream(r))
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Each matching resource is parsed until one has the wanted name; null if none does.
        /// </summary>
        internal static T Builtin<T>(string res, string name, Func<string, T> read) where T : class
        {
            foreach (string r in typeof(TemplateText).Assembly.GetManifestResourceNames())
                if (r.StartsWith(res, StringComparison.Ordinal))
                {
                    T t = read(Resource(r));
                    if ((string)typeof(T).GetField("Name").GetValue(t) != name) continue;
                    // Read never sets Builtin, so it is set here.
                    typeof(T).GetField("Builtin").SetValue(t, true);
                    return t;
                }
            return null;
        }

        /// <summary>
        /// True on success; any IO failure is logged and gives false.
        /// </summary>
        internal static bool Save(string dir, string name, string text)
        {
            try
            {
                Directory.CreateDirectory(dir);
                // Overwrites any file of that name, written as UTF-8 without a byte-order mark.
                File.WriteAllText(FileOf(dir, name), text, new UTF8Encoding(false));
                return true;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Templates: saving «" + name + "» failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A missing file is not an error; other failures are only logged.
        /// </summary>
        internal static void Remove(string dir, string name)
        {
            try { if (File.Exists(FileOf(dir, name))) File.Delete(FileOf(dir, name)); }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Templates: deleting «" + name + "» failed: " + e.Message); }
        }
    }
}
