/*
 * Turns npc template text into NpcDef objects and can write each one back as text. ParseAll reads
 * a file line by line: "[npc id]" headers open a block, the look keys fill fields directly, and
 * every other line is kept in Keep as written so Write can emit it again. Values are clamped or
 * defaulted as they are read, and anything odd is passed to NpcDefs.Problem rather than stopping
 * the read. NpcDefs loads every file once on the first All or Find, indexes the templates by id,
 * and caches the result until Reload. SetTrait changes Persona and also rewrites the persona line
 * in Keep, so the change shows up in a later Write.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using BepInEx;

namespace WeldaVex
{
    /// One npc template: which body, which name, how strong, what to say on
    /// meeting.
    internal sealed class NpcDef
    {
        /// <summary>
        /// Taken from the block header; a block is kept only if Story.GoodName accepts this id, and
        /// NpcDefs indexes templates by it.
        /// </summary>
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// The parser sets "odin" for an odin body and "human" for any other value, and Write
        /// leaves out every look key for an odin body.
        /// </summary>
        public string Body = "human";

        // look: the human body
        public int Model;                                       // 0 male, 1 female
        /// <summary>
        /// Each channel is kept in 0..1 by Vec when parsed, and a skin line with fewer than three
        /// numbers leaves this default.
        /// </summary>
        public Vector3 Skin = new Vector3(0.85f, 0.72f, 0.6f);
        public Vector3 HairColor = new Vector3(0.45f, 0.34f, 0.22f);
        public string Hair = "";
        public string Beard = "";
        /// <summary>
        /// A gear line replaces the whole list rather than adding to it, so the last gear line in a
        /// block wins.
        /// </summary>
        public readonly List<string> Gear = new List<string>();

        // rank: tougher and steadier
        public float Health = 200f;
        /// <summary>
        /// Clamped to 0.2..3 when parsed.
        /// </summary>
        public float Speed = 1f;
        /// <summary>
        /// Clamped to 0.4..2 when parsed, and run to 0.3..2.
        /// </summary>
        public float Walk = 1f;                                   // their legs: walking
        public float Run = 1f;                                    // and running, apart
        /// <summary>
        /// Any value other than off, hunt, defend or wary becomes flee and is reported.
        /// </summary>
        public string Fight = "flee";                            // wary defend hunt off

        public string Talk = "";
        /// quiet, own or mixed followed by groups.
        public string Voice = "";
        /// The talk set to use: the file's own, or "common" for a generated
        /// npc that has none.
        public string TalkId => Talk.Length > 0 ? Talk : (Generated ? "common" : "");
        /// Uses the common talk set.
        public bool Settler => TalkId == "common";
        /// name=value traits, also kept as the persona: line in Keep.
        public string Persona = "";
        internal bool Odin { get { return Body == "odin"; } }
        public float Turn;                                          // °/s
        /// <summary>
        /// True only when the menu value is exactly "no", a case-sensitive test, unlike mortal and
        /// unseen.
        /// </summary>
        public bool NoMenu;
        /// <summary>
        /// Stays 0 without an echo line; with one, the value is clamped to 0..1 and 0.4 is the
        /// fallback handed to Errands.F.
        /// </summary>
        public float Echo;
        public bool Mortal;
        public bool Unseen;
        public string Gait = "";
        /// <summary>
        /// Example: with Persona "calm=0.5, bold=1", SetTrait("bold", 0.25f) gives "calm=0.5
        /// bold=0.25". Names match without regard to case, the first match is replaced and later
        /// duplicates are dropped, and the value is written with at most two decimals.
        /// </summary>
        internal void SetTrait(string name, float v)                // keeps the rest of
        {                                                            // her persona intact
            string pair = name + "=" + v.ToString("0.##", CultureInfo.InvariantCulture);
            List<string> parts = new List<string>();
            bool put = false;
            foreach (string w in Persona.Split(new char[] { ' ', ',', ';' },
                System.StringSplitOptions.RemoveEmptyEntries))
                if (!w.StartsWith(name + "=", System.StringComparison.OrdinalIgnoreCase))
                    parts.Add(w);
                else if (!put) { parts.Add(pair); put = true; }
            // With no existing pair for the name, the new pair goes at the end.
            if (!put) parts.Add(pair);
            Persona = string.Join(" ", parts.ToArray());
            // The first persona: line in Keep is rewritten, or one is appended if there is none,
            // because Write takes the persona only from Keep.
            int at = Keep.FindIndex(delegate (string l)
                { return l.TrimStart().StartsWith("persona:",
                    System.StringComparison.OrdinalIgnoreCase); });
            if (at >= 0) Keep[at] = "persona: " + Persona;
            else Keep.Add("persona: " + Persona);
        }
        public string Story = "";
        /// <summary>
        /// Keys are lower-cased; any pair with a number is stored, even one Pairs has reported as
        /// an unknown name.
        /// </summary>
        public readonly Dictionary<string, float> Knack = new Dictionary<string, float>();
        public readonly List<string> Greet = new List<string>();
        /// <summary>
        /// Built from the "on ..." lines of the block.
        /// </summary>
        public readonly List<NpcRule> Rules = new List<NpcRule>();
        /// Marked in its file as generated.
        public bool Generated;
        /// Every line of the file other than the look keys, written back as it
        /// stood.
        public readonly List<string> Keep = new List<string>();

        /// The template as file text: the look keys first (left out for an
        /// odin body), then the kept lines. Skin and hair colour are r g b;
        /// empty hair or beard is written as none.
        internal string Write()
        {
            // Invariant culture makes decimals use a dot on every system, which is the form the
            // parser reads back.
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder b = new StringBuilder();
            b.Append("[npc ").Append(Id).Append("]\nname: ").Append(Name)
             .Append("\nbody: ").Append(Body).Append('\n');
            // The look lines are written only for a human body; for an odin body the header is
            // followed directly by Keep.
            if (!Odin)
            {
                b.Append("model: ").Append(Model).Append('\n');
                // "0.###" drops trailing zeros, so 0.6 is written as "0.6" and 0.85 as "0.85".
                b.Append("skin: ").Append(Skin.x.ToString("0.###", inv)).Append(' ')
                 .Append(Skin.y.ToString("0.###", inv)).Append(' ')
                 .Append(Skin.z.ToString("0.###", inv)).Append('\n');
                b.Append("haircolor: ").Append(HairColor.x.ToString("0.###", inv)).Append(' ')
                 .Append(HairColor.y.ToString("0.###", inv)).Append(' ')
                 .Append(HairColor.z.ToString("0.###", inv)).Append('\n');
                // An empty hair is written as none, and the parser reads none back as empty.
                b.Append("hair: ").Append(Hair.Length > 0 ? Hair : "none").Append('\n');
                b.Append("beard: ").Append(Beard.Length > 0 ? Beard : "none").Append('\n');
                if (Gear.Count > 0) b.Append("gear: ").Append(string.Join(" ", Gear.ToArray())).Append('\n');
            }
            // Keep lines were trimmed and stripped of " #" comments when read, and whole-line
            // comments and blank lines were never kept, so none of those survive a write.
            foreach (string k in Keep) b.Append(k).Append('\n');
            return b.ToString();
        }
        /// Every npc block in a file's text, in the order they stand. A block
        /// whose id is not a good name is left out and logged.
        internal static List<NpcDef> ParseAll(string text, string from)
        {
            List<NpcDef> all = new List<NpcDef>();
            NpcDef cur = null;
            // The text is split on '\n' only, which is why NpcDefs.All removes '\r' first.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                // Only a # with a space before it starts a trailing comment, so "a#b" stays whole.
                int hash = line.IndexOf(" #", System.StringComparison.Ordinal);
                if (hash > 0) line = line.Substring(0, hash).TrimEnd();
                if (line.StartsWith("[npc ") && line.EndsWith("]"))
                {
                    // "[npc smith]" gives Substring(5, 11 - 6), which is "smith".
                    cur = new NpcDef { Id = line.Substring(5, line.Length - 6).Trim() };
                    // A rejected id sets cur to null, so its key lines are skipped until the next
                    // header.
                    if (WeldaVex.Story.GoodName(cur.Id)) all.Add(cur);
                    else { Npcs.Log("npc id «" + cur.Id + "» in " + from + " left out (no ; = , + | or spaces)"); cur = null; }
                    continue;
                }
                if (cur == null) continue;
                int colon = line.IndexOf(':');
                // Skips lines that have no colon or that start with one; the value may itself
                // contain colons, since only the first one splits.
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim().ToLowerInvariant();
                string val = line.Substring(colon + 1).Trim();
                // Unknown keys, rules and misspelled keys also go into Keep, so they are written
                // back even when they are reported.
                if (key != "name" && key != "body" && key != "model" && key != "skin" && key != "haircolor"
                    && key != "hair" && key != "beard" && key != "gear")
                    cur.Keep.Add(line);   // every other key stays where it is written,
                // for the code that needs it
                if (key.StartsWith("on "))
                {
                    // A line like "on x: y" is passed to NpcRule.Parse as "x" and "y"; a rule it
                    // cannot read is reported, but its line stays in Keep.
                    NpcRule r = NpcRule.Parse(key.Substring(3), val);
                    if (r != null) cur.Rules.Add(r); else NpcDefs.Problem(cur, from, "правило «" + line + "» не зрозуміле");
                    continue;
                }
                string[] w = val.Split(new char[] { ' ', ',', '\t' },
                    System.StringSplitOptions.RemoveEmptyEntries);
                switch (key)
                {
                    case "name": cur.Name = val; break;
                    case "body": cur.Body = val.ToLowerInvariant() == "odin" ? "odin" : "human"; break;
                    // Errands.I gets 0 as its fallback, and the result is clamped to 0 or 1.
                    case "model": cur.Model = Mathf.Clamp(Errands.I(val, 0), 0, 1); break;
                    case "skin": cur.Skin = Vec(w, cur.Skin); break;
                    case "haircolor": cur.HairColor = Vec(w, cur.HairColor); break;
                    case "hair": cur.Hair = val.ToLowerInvariant() == "none" ? "" : val; break;
                    case "beard": cur.Beard = val.ToLowerInvariant() == "none" ? "" : val; break;
                    case "gear": cur.Gear.Clear(); cur.Gear.AddRange(w); break;
                    // Health never drops below 1.
                    case "health": cur.Health = Mathf.Max(1f, Errands.F(val, 200f)); break;
                    case "speed": cur.Speed = Mathf.Clamp(Errands.F(val, 1f), 0.2f, 3f); break;
                    case "walk": cur.Walk = Mathf.Clamp(Errands.F(val, 1f), 0.4f, 2f); break;
                    case "run": cur.Run = Mathf.Clamp(Errands.F(val, 1f), 0.3f, 2f); break;
                    case "turn": cur.Turn = Mathf.Clamp(Errands.F(val, 0f), 0f, 400f); break;
                    case "menu": cur.NoMenu = val.Trim() == "no"; break;
                    case "echo": cur.Echo = Mathf.Clamp01(Errands.F(val, 0.4f)); break;
                    case "mortal": cur.Mortal = val.ToLowerInvariant() == "yes" || val.ToLowerInvariant() == "true"; break;
                    case "unseen": cur.Unseen = val.ToLowerInvariant() == "yes" || val.ToLowerInvariant() == "true"; break;
                    case "greet": cur.Greet.Add(val); break;
                    case "talk": cur.Talk = val; break;
                    case "voice":
                        cur.Voice = val.Trim().ToLowerInvariant();
                        // Only the first word must be quiet, own or mixed, and the rest name
                        // groups; an empty value fails this check too.
                        string v0 = cur.Voice.Split(' ')[0];
                        if (v0 != "quiet" && v0 != "own" && v0 != "mixed")
                            NpcDefs.Problem(cur, from, "voice «" + val + "»: quiet, own або mixed <групи>");
                        break;
                    case "persona":
                        cur.Persona = val;
                        // Persona keeps the raw value, while the check runs on whatever
                        // NpcLevers.NoNature returns.
                        Pairs(cur, from, key, NpcLevers.NoNature(cur, from, val), NpcLevers.TraitNames);
                        break;
                    case "gait":
                        cur.Gait = val.Trim().ToLowerInvariant();
                        // An empty gait is allowed; only a non-empty unknown one is reported.
                        if (cur.Gait.Length > 0 && !BodyGait.Known(cur.Gait))
                            NpcDefs.Problem(cur, from, "gait «" + val + "»: такої ходи нема");
                        break;
                    case "story": cur.Story = val; break;
                    case "generated": cur.Generated = val.ToLowerInvariant() == "yes" || val.ToLowerInvariant() == "true"; break;
                    case "knack":
                        // Problems are reported first, then every pair with '=' and a number is
                        // stored anyway.
                        Pairs(cur, from, key, w, NpcKnack.Keys);
                        foreach (string p in w)
                        {
                            int q = p.IndexOf('=');
                            if (q > 0 && float.TryParse(p.Substring(q + 1), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out float v))
                                cur.Knack[p.Substring(0, q).ToLowerInvariant()] = v;
                        }
                        break;
                    case "fight":
                        string fv = val.ToLowerInvariant();
                        cur.Fight = fv == "off" || fv == "hunt" || fv == "defend" || fv == "wary" ? fv : "flee";
                        if (cur.Fight != fv)
                            NpcDefs.Problem(cur, from, "fight «" + val + "»: такого нема (flee wary defend hunt off), стане flee");
                        break;
                    default:
                        // Every key in Words has its own case above, so any key that reaches here
                        // is reported, while its line stays in Keep.
                        if (!NpcDefs.Words.Contains(key))
                            NpcDefs.Problem(cur, from, "рядок «" + key + ":» ніхто не читає (одрук?)");
                        break;
                }
            }
            return all;
        }
        /// name=value pairs, each checked: an unknown name or a missing number
        /// is reported as a problem.
        static void Pairs(NpcDef d, string from, string key, string[] pairs, string[] known)
        {
            // Example with known {bold}: "bold=x" is reported as having no number, a bare "bold"
            // is reported the same way, and "loud=1" is reported as unknown along with the list of
            // known names.
            foreach (string p in pairs)
            {
                int q = p.IndexOf('=');
                string name = (q > 0 ? p.Substring(0, q) : p).ToLowerInvariant();
                if (System.Array.IndexOf(known, name) < 0)
                    NpcDefs.Problem(d, from, key + ": «" + name + "» нема (" + string.Join(" ", known) + ")");
                else if (q <= 0 || !float.TryParse(p.Substring(q + 1), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out _))
                    NpcDefs.Problem(d, from, key + ": «" + p + "» без числа");
            }
        }
        static Vector3 Vec(string[] w, Vector3 def)
        {
            // Example: "1.2 0.5" has only two parts and leaves the colour as it was; "1.2 0.5 0.3"
            // gives (1, 0.5, 0.3) after clamping.
            if (w.Length < 3) return def;
            return new Vector3(Mathf.Clamp01(Errands.F(w[0], def.x)),
                Mathf.Clamp01(Errands.F(w[1], def.y)), Mathf.Clamp01(Errands.F(w[2], def.z)));
        }
    }

    /// Every npc template under BepInEx/config/RavenWatch/npc; for an id
    /// found more than once, the last one read wins.
    internal static class NpcDefs
    {
        /// <summary>
        /// Null until the first All and again after Reload.
        /// </summary>
        static List<NpcDef> _all;

        /// the keys the parser reads
        internal static readonly System.Collections.Generic.HashSet<string> Words
            = new System.Collections.Generic.HashSet<string>(new string[]{
                "name", "body", "model", "skin", "haircolor", "hair", "beard",
                "gear", "health", "speed", "walk", "run", "turn", "menu", "echo",
                "mortal", "unseen", "greet", "talk", "voice", "persona", "gait", "story",
                "generated", "knack", "fight" });
        /// <summary>
        /// Cleared at the start of each rebuild in All, so it holds the problems of the latest
        /// load.
        /// </summary>
        internal static readonly List<string> Problems = new List<string>();

        internal static string Dir
        {
            get { return System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "npc"); }
        }

        internal static List<NpcDef> All()
        {
            if (_all != null) return _all;
            Dictionary<string, NpcDef> by = new Dictionary<string, NpcDef>();
            Problems.Clear();
            // The key of each entry is the name given in messages and the value is the text;
            // removing '\r' lets files with CRLF line ends parse.
            foreach (KeyValuePair<string, string> f in StoryFiles.All("npc", Dir, RavenLooks.FromFiles))
                foreach (NpcDef d in NpcDef.ParseAll(f.Value.Replace("\r", ""), f.Key))
                    by[d.Id] = d;
            _all = new List<NpcDef>(by.Values);
            return _all;
        }
        /// <summary>
        /// Only drops the cache; the files are read again on the next All or Find.
        /// </summary>
        internal static void Reload() { _all = null; }

        /// Keeps a problem in Problems and logs it.
        internal static void Problem(NpcDef d, string from, string what)
        {
            // A null template is shown as "?".
            string line = (d != null ? d.Id : "?") + " (" + from + "): " + what;
            Problems.Add(line);
            Npcs.Log("template " + line);
        }

        internal static NpcDef Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Matches ids exactly and case-sensitively, and loads the templates first if they are
            // not cached.
            foreach (NpcDef d in All()) if (d.Id == id) return d;
            return null;
        }
    }
}
