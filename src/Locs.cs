/*
 * Keeps the world's list of story locations, parsed from a line-based text format, and answers
 * point, id and build-permission queries over it. Load reads the author copy on disk when
 * Blueprint.On and that file exists, and the embedded resource otherwise; the first access to All
 * triggers it. Parse starts a block at each "loc" line and routes every "key: value" line through
 * the Lines table into that block. A reload keeps existing Loc objects with the same id and
 * refreshes them through Take. AddSub and Add edit the author copy, creating it through FirstCopy
 * if needed, then call Load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Локації за описом: locations.list (текст).
    /// </summary>
    internal static class Locs
    {
        /// <summary>
        /// Base name of the list; the embedded resource name is this with a fixed prefix and a
        /// ".txt" suffix.
        /// </summary>
        internal const string File = "locations.list";
        /// <summary>
        /// Null until the first Load; after that it is never set back to null, so All loads at most
        /// once on its own.
        /// </summary>
        private static List<Loc> _all;
        /// <summary>
        /// Handler for one key line: d is the current block, v the trimmed text after the colon, w
        /// that text split on spaces with empty entries dropped.
        /// </summary>
        private delegate void LineFn(LocDef d, string v, string[] w);

        /// <summary>
        /// Locations that are not yet built are skipped, so a point inside an unbuilt location is
        /// not held.
        /// </summary>
        internal static bool Holding(Vector3 point)
        {
            foreach (Loc l in All) { if (l.Built && l.Holds(point)) return true; }
            return false;
        }

        internal static bool InAuthorCopy(Vector3 point)
        {
            // With author mode off, no point counts as inside an author copy and the locations are
            // not consulted.
            if (!Blueprint.On) return false;
            foreach (Loc l in All) { if (l.InAuthorCopy(point)) return true; }
            return false;
        }

        internal static List<Loc> All { get { if (_all == null) Load(); return _all; } }

        /// <summary>Локація-укриття.</summary>
        internal static Loc Refuge
        {
            get
            {
                // The first refuge in list order wins, and null means no location is marked as a
                // refuge.
                foreach (Loc l in All) { if (l.Refuge) return l; }
                return null;
            }
        }

        internal static Loc Get(string id)
        {
            // Two passes, so an exact Id anywhere in the list takes priority over an earlier
            // location whose Is also accepts the string.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (Loc l in All) { if (l.Id == id) return l; }
            foreach (Loc l in All) { if (l.Is(id)) return l; }
            return null;
        }

        internal static string Tell(Player p)
        {
            List<string> lines = new List<string>();
            foreach (Loc l in All) { lines.Add(l.Tell(p)); }
            // One Tell line per location in list order, followed by a fixed closing line.
            return string.Join("\n", lines.ToArray()) + "\nЗолоті знаки — на мапі.";
        }

        /// <summary>Заборона будівництва в локації (творцям сюжету — дозволено).</summary>
        internal static bool InNoBuild(Vector3 point)
        {
            // Returns at the first location whose no-build area contains the point, and story
            // authors are exempt; a point outside every such area is allowed.
            foreach (Loc l in All)
            {
                if (!l.InNoBuild(point)) continue;
                return !Perches.StoryAuthor;
            }
            return false;
        }

        internal static void RegisterRpcs()
        {
            // Covers the locations loaded so far; locations that first appear on a later Load
            // register their RPCs there.
            foreach (Loc l in All) { l.RegisterRpcs(); }
        }

        internal static void ServerTick()
        {
            foreach (Loc l in All) { l.ServerTick(); }
        }

        internal static void Tick()
        {
            foreach (Loc l in All) { l.Tick(); }
        }

        internal static Loc Of(ZNetView nv)
        {
            // An invalid view has no location, and neither does a view for which LocParts.Place
            // fails or whose id Get does not find.
            if (nv == null || !nv.IsValid()) return null;
            string id;
            Vector3 p;
            if (!LocParts.Place(nv, out id, out p)) return null;
            return Get(id);
        }

        /// <summary>
        /// Disk path of the author copy inside Blueprint.Data, named apart from the embedded
        /// resource.
        /// </summary>
        internal static string AuthorFile { get { return Path.Combine(Blueprint.Data, "locations.list.txt"); } }

        internal static void Load()
        {
            List<Loc> list = new List<Loc>();
            string text = null;
            try
            {
                // Any read error is logged and leaves text null, which the steps below treat the
                // same as a missing source.
                if (Blueprint.On && System.IO.File.Exists(AuthorFile)) text = System.IO.File.ReadAllText(AuthorFile, Encoding.UTF8);
                else
                {
                    using (Stream st = typeof(Locs).Assembly.GetManifestResourceStream("RavenWatch.blueprints." + Locs.File + ".txt"))
                    {
                        if (st != null) { using (StreamReader r = new StreamReader(st, Encoding.UTF8)) { text = r.ReadToEnd(); } }
                    }
                }
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Locs: " + e.Message); }
            // When nothing could be read and locations already exist, the current list is kept
            // rather than emptied.
            if (text == null && _all != null) return;
            if (text != null) { Parse(text, list); }
            // On a first load with no text, _all becomes an empty list, so All does not try to
            // load again on later accesses.
            if (_all == null) _all = list;
            else
            {
                // The result follows the order of the new text, and locations no longer in it drop
                // out. Each surviving id keeps its old object, refreshed by Take, so references
                // held elsewhere stay valid. New ids register their RPCs here because RegisterRpcs
                // ran before they existed.
                List<Loc> keep = new List<Loc>();
                foreach (Loc l in list)
                {
                    Loc old = _all.Find(delegate(Loc x) { return x.Id == l.Id; });
                    if (old != null) { old.Take(l); keep.Add(old); }
                    else { keep.Add(l); l.RegisterRpcs(); }
                }
                _all = keep;
            }
        }

        /// <summary>
        /// Only these three exact, case-sensitive spellings count as true, and anything else is
        /// false.
        /// </summary>
        private static bool Yes(string v) { return v == "yes" || v == "так" || v == "1"; }

        private static string After(string v, string[] w)
        {
            // Text after the first word. Because v is trimmed and w[0] is its first token, the
            // match is at index 0. Example: v "door open now" gives "open now".
            return v.Substring(v.IndexOf(w[0], StringComparison.Ordinal) + w[0].Length).Trim();
        }

        private static void Parse(string text, List<Loc> into)
        {
            Loc cur = null;
            // Dropping carriage returns lets CRLF and LF files split into the same lines.
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = StoryFiles.Bare(raw);
                // Blank lines and lines starting with '#' are skipped.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // The "loc " check is case-sensitive, unlike keys. A name that fails GoodName sets
                // cur to null, so its key lines are ignored until the next valid loc line. Title
                // defaults to the id, and KeyBase to a fixed prefix plus the lowercased id; name:
                // and keys: override these.
                if (line.StartsWith("loc "))
                {
                    string id = line.Substring(4).Trim();
                    if (!Blueprint.GoodName(id)) { cur = null; continue; }
                    cur = new Loc { Id = id, Title = id, KeyBase = "ravenwatch_loc_" + id.ToLowerInvariant() };
                    into.Add(cur);
                    continue;
                }
                // Only the first colon splits, so values may contain colons, such as the "::" used
                // by read and hearthwait. Keys are trimmed and lowercased before lookup.
                int colon = line.IndexOf(':');
                if (cur == null || colon < 0) continue;
                string key = line.Substring(0, colon).Trim().ToLowerInvariant();
                string val = line.Substring(colon + 1).Trim();
                LineFn fn;
                // An unknown key is logged and skipped, and parsing goes on.
                if (Lines.TryGetValue(key, out fn)) fn(cur, val, val.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                else if (Plugin.Instance != null) Plugin.Instance.Log("Locs: " + cur.Id + ": невідомий рядок «" + key + "»");
            }
        }

        /// <summary>Перше слово — стан (із субстаном), решта — умова.</summary>
        private static LocDef.Rule RuleOf(string[] w, string v)
        {
            // Needs a state word plus at least one condition word and a state number of at least
            // 1, and returns null otherwise. When is the rest after the first word, e.g. w[0]
            // "abc" in "abc night rain" gives "night rain".
            int st, sb;
            if (w.Length < 2 || !LocState.SubNumber(w[0], out st, out sb) || st < 1) return null;
            return new LocDef.Rule { State = st, Sub = sb, When = v.Substring(w[0].Length).Trim() };
        }

        // слова станів через кому, субстани стану — у (…) через «/»: «закинута, відбудована (перша / друга)»
        private static void States(string v, LocDef into)
        {
            // Words and Subs stay index-aligned, one sub array per state word. Example: "a, b (x /
            // y)" gives Words [a, b] and Subs [[], [x, y]].
            List<string> ws = new List<string>();
            List<string[]> ss = new List<string[]>();
            int depth = 0, start = 0;
            for (int i = 0; i <= v.Length; i++)
            {
                // A virtual comma at the end flushes the last part without a separate step after
                // the loop.
                char c = i < v.Length ? v[i] : ',';
                if (c == '(') { depth++; }
                else if (c == ')') { depth = Math.Max(0, depth - 1); }
                // Commas inside parentheses do not split, and a stray ')' cannot push depth below
                // zero.
                if (c != ',' || depth > 0) continue;
                string part = v.Substring(start, i - start).Trim();
                start = i + 1;
                List<string> words = new List<string>();
                int open = part.IndexOf('(');
                if (open >= 0) // «слово (перша/друга)» — субстани цього стану
                {
                    int close = part.LastIndexOf(')');
                    // Without a closing parenthesis, everything after '(' is read as subs.
                    string inner = close > open ? part.Substring(open + 1, close - open - 1) : part.Substring(open + 1);
                    foreach (string s in inner.Split('/'))
                    {
                        if (s.Trim().Length > 0) { words.Add(s.Trim()); }
                    }
                    part = part.Substring(0, open).Trim();
                }
                // Empty parts, such as from ", ,", add no state.
                if (part.Length == 0) continue;
                ws.Add(part);
                ss.Add(words.ToArray());
            }
            // A states line with no usable words leaves any earlier Words and Subs unchanged.
            if (ws.Count == 0) return;
            into.Words = ws.ToArray();
            into.Subs = ss.ToArray();
        }

        /// <summary>Рядок states: зі субстанами — для авторської копії.</summary>
        internal static string StatesText(Loc l)
        {
            // Writes the same shape that States parses, so the output reads back into the same
            // words and subs. States are numbered from 1 in SubsOf and from 0 in the arrays.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < l.Words.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(l.Words[i]);
                if (l.SubsOf(i + 1) > 0) sb.Append(" (").Append(string.Join(" / ", l.Subs[i])).Append(')');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Новий субстан стану: перша копія в data, рядок states: локації переписується
        /// (решта рядків — як були), далі локації перезавантажуються.
        /// </summary>
        internal static string AddSub(Loc l, int state, string name)
        {
            if (!Blueprint.On) return "Немає теки " + Blueprint.Root + ".";
            // Commas, slashes and parentheses are separators for States, so they become spaces.
            // Otherwise the saved line would read back as extra states or subs; "a/b" becomes "a
            // b".
            name = name.Replace(",", " ").Replace("/", " ").Replace("(", " ").Replace(")", " ").Trim();
            // The state number is 1-based and must fall within both Last and the Subs array.
            if (l == null || state < 1 || state > l.Last || state > l.Subs.Length) return "Нема такого стану.";
            if (name.Length == 0) return "Дай субстану назву.";
            // The duplicate check is exact and case-sensitive.
            if (Array.IndexOf(l.Subs[state - 1], name) >= 0) return "Субстан «" + name + "» уже є.";
            FirstCopy();
            List<string> subs = new List<string>(l.Subs[state - 1]);
            subs.Add(name);
            // The outer array is cloned so l.Subs itself is not changed; nl exists only to render
            // the new states line.
            string[][] all = (string[][])l.Subs.Clone();
            all[state - 1] = subs.ToArray();
            Loc nl = new Loc { Words = l.Words, Subs = all };

            List<string> lines = new List<string>(System.IO.File.ReadAllLines(AuthorFile, Encoding.UTF8));
            int loc = -1, states = -1;
            // Finds the "loc <id>" header, then the first "states:" line before the next header;
            // the id must match exactly after trimming.
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("loc "))
                {
                    // Once our block is found, a later header means the block had no states line.
                    if (loc >= 0) break; // не наша локація
                    if (line.Substring(4).Trim() == l.Id) loc = i;
                }
                else if (loc >= 0 && line.StartsWith("states:")) { states = i; break; }
            }
            // Returns without writing when the author copy has no block for this id.
            if (loc < 0) return "У " + AuthorFile + " нема «loc " + l.Id + "».";
            string text = "states: " + StatesText(nl);
            // An existing states line is replaced in place; otherwise one is inserted just after
            // the header, since Parse accepts keys in any order within a block.
            if (states >= 0) lines[states] = text; else lines.Insert(loc + 1, text);
            // Written without a byte-order mark.
            System.IO.File.WriteAllLines(AuthorFile, lines.ToArray(), new UTF8Encoding(false));
            // Reloading keeps l in the list under its id and hands it the new subs through Take.
            Load();
            // subs.Count is the new sub's 1-based number; a state 2 that had two subs reports 2.3.
            return "«" + l.Title + "»: новий субстан " + state + "." + subs.Count + " «" + name + "» (у стані «" + l.WordOf(state) + "»; записано в " + AuthorFile + ").";
        }

        /// <summary>Нова локація: блок у кінець авторської копії locations.list (перша копія — в data),
        /// далі локації перезавантажуються.</summary>
        internal static string Add(string id, string title)
        {
            if (!Blueprint.On) return "Немає теки " + Blueprint.Root + ".";
            if (!Blueprint.GoodName(id)) return "Назва креслення: латиниця, цифри, _ чи - (наприклад torvald).";
            // Get also matches through Is, so an id that Is accepts for an existing location is
            // refused as well.
            if (Get(id) != null) return "Локація «" + id + "» уже є.";
            FirstCopy();
            // The new block sits relative to the first listed location, or to "start" when there
            // is none, which the from handler turns into an empty Near.
            string near = All.Count > 0 ? All[0].Id : "start";
            // The leading newline separates the block even when the file lacks a trailing newline.
            // A blank title falls back to the id.
            string block = "\nloc " + id + "\nname: " + (title.Trim().Length > 0 ? title.Trim() : id)
                + "\nbiome: Meadows\nfrom: " + near + " 60 250\nclear: 20\nnobuild: 15\nstates: закинута\nruin: 1\nfog: no\n";
            System.IO.File.AppendAllText(AuthorFile, block, new UTF8Encoding(false));
            Load();
            return "Локацію «" + id + "» додано (поруч Зали, 60–250 м; правила — у " + AuthorFile
                + "). Тепер: рамка тут, будуй, зберігай.";
        }

        /// <summary>Перша копія вбудованого locations.list у data.</summary>
        private static void FirstCopy()
        {
            // An existing author copy is never overwritten.
            if (System.IO.File.Exists(AuthorFile)) return;
            System.IO.Directory.CreateDirectory(Blueprint.Data);
            using (Stream st = typeof(Locs).Assembly.GetManifestResourceStream("RavenWatch.blueprints." + Locs.File + ".txt"))
            {
                if (st != null) { using (StreamReader r = new StreamReader(st, Encoding.UTF8)) { System.IO.File.WriteAllText(AuthorFile, r.ReadToEnd(), new UTF8Encoding(false)); } }
            }
        }

        /// <summary>
        /// Invariant culture makes "2.5" parse the same on every system locale.
        /// </summary>
        private static bool TryF(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Keys are matched in lowercase. Scalar keys overwrite on repeat. becomes, statewhile,
        /// litfrom, litwhile, hidewhile, touch and read append, while apart, tint, pool and elsedo
        /// store per first word. Example: "from: start 60 250" gives empty Near, Min 60, Max 250
        /// and Far 500, twice Max when no fourth number parses; "edge" counts only after the first
        /// word. fog "no", "ні" or "0" turns fog off; any other non-yes value turns it on and is
        /// kept as FogWhile.
        /// </summary>
        private static readonly Dictionary<string, LineFn> Lines = new Dictionary<string, LineFn>
        {
            { "name", delegate(LocDef d, string v, string[] w) { d.Title = v; } },
            { "alias", delegate(LocDef d, string v, string[] w) { d.Aliases = w; } },
            { "refuge", delegate(LocDef d, string v, string[] w) { d.Refuge = Yes(v); } },
            { "biome", delegate(LocDef d, string v, string[] w) { try { d.Biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), v, true); } catch (Exception e) { Plugin.Instance.Log("Locs: " + d.Id + ": biome: " + e.Message); } } },
            { "from", delegate(LocDef d, string v, string[] w) { if (w.Length == 0) return; d.Near = w[0] == "start" ? "" : w[0]; float x; if (w.Length > 1 && TryF(w[1], out x)) d.Min = x; if (w.Length > 2 && TryF(w[2], out x)) d.Max = x; d.Far = w.Length > 3 && TryF(w[3], out x) ? x : d.Max * 2f; d.Edge = Array.IndexOf(w, "edge") > 0; } },
            { "clear", delegate(LocDef d, string v, string[] w) { float x; if (TryF(v, out x)) d.Clear = x; } },
            { "nobuild", delegate(LocDef d, string v, string[] w) { float x; if (TryF(v, out x)) d.NoBuild = x; } },
            { "room", delegate(LocDef d, string v, string[] w) { float x; if (w.Length > 0 && TryF(w[0], out x)) { d.RoomAlong = Mathf.Max(0f, x); d.RoomAcross = w.Length > 1 && TryF(w[1], out x) ? Mathf.Max(0f, x) : d.RoomAlong; } } },
            { "sink", delegate(LocDef d, string v, string[] w) { float x; if (TryF(v, out x)) d.Sink = x; } },
            { "apart", delegate(LocDef d, string v, string[] w) { float x; if (w.Length >= 2 && TryF(w[1], out x)) d.Apart[w[0]] = x; } },
            { "keys", delegate(LocDef d, string v, string[] w) { if (v.Length > 0) d.KeyBase = v.ToLowerInvariant(); } },
            { "grass", delegate(LocDef d, string v, string[] w) { d.Grass = Yes(v); float x; if (!d.Grass && TryF(v, out x) && x > 1f) d.BareRound = x; } },
            { "tint", delegate(LocDef d, string v, string[] w) { if (w.Length >= 2) { Color c; if (ColorUtility.TryParseHtmlString("#" + w[1].TrimStart('#'), out c)) d.Tints[w[0]] = c; } } },
            { "states", delegate(LocDef d, string v, string[] w) { States(v, d); } },
            { "ruin", delegate(LocDef d, string v, string[] w) { int n; if (int.TryParse(v, out n)) d.RuinTo = n; } },
            { "becomes", delegate(LocDef d, string v, string[] w) { LocDef.Rule r = RuleOf(w, v); if (r != null) d.Becomes.Add(r); } },
            { "follows", delegate(LocDef d, string v, string[] w) { d.Follow = RuleOf(w, v); } },
            { "statewhile", delegate(LocDef d, string v, string[] w) { if (w.Length >= 2) d.StateWhile.Add(new KeyValuePair<string, string>(w[0], After(v, w))); } },
            { "fog", delegate(LocDef d, string v, string[] w) { d.Fog = v != "no" && v != "ні" && v != "0"; d.FogWhile = d.Fog && !Yes(v) ? v : ""; } },
            { "cold", delegate(LocDef d, string v, string[] w) { d.ColdWhile = v; } },
            { "mapmark", delegate(LocDef d, string v, string[] w) { d.MapMark = v; } },
            { "ruinlit", delegate(LocDef d, string v, string[] w) { d.RuinLit = w; } },
            { "litfrom", delegate(LocDef d, string v, string[] w) {
                // The first word gives state and sub through LocState.SubNumber, and at least one
                // prefab name must follow it.
                int st, sb; if (w.Length < 2 || !LocState.SubNumber(w[0], out st, out sb)) return;
                // Every word after the first is taken as a prefab name.
                string[] prefs = new string[w.Length - 1]; Array.Copy(w, 1, prefs, 0, prefs.Length);
                d.LitFrom.Add(new LocDef.LitStep { State = st, Sub = sb, Prefabs = prefs });
            } },
            { "litwhile", delegate(LocDef d, string v, string[] w) { if (w.Length >= 2) d.LitWhile.Add(new KeyValuePair<string, string>(w[0], After(v, w))); } },
            { "hidewhile", delegate(LocDef d, string v, string[] w) { if (w.Length >= 2) d.HideWhile.Add(new KeyValuePair<string, string>(w[0], After(v, w))); } },
            { "gate", delegate(LocDef d, string v, string[] w) { d.Gate = v; } },
            { "hearthshut", delegate(LocDef d, string v, string[] w) { d.HearthShut = v; } },
            { "hearthwait", delegate(LocDef d, string v, string[] w) { int at = v.IndexOf("::", StringComparison.Ordinal); d.HearthWait = (at < 0 ? v : v.Substring(0, at)).Trim(); d.HearthWaitWords = at < 0 ? "" : v.Substring(at + 2).Trim(); } },
            { "lockdoors", delegate(LocDef d, string v, string[] w) { d.LockDoors = v; } },
            { "shutdoors", delegate(LocDef d, string v, string[] w) { d.ShutDoors = v; } },
            { "opendoors", delegate(LocDef d, string v, string[] w) { d.OpenDoors = w; } },
            { "lockchests", delegate(LocDef d, string v, string[] w) { d.LockChests = Yes(v); } },
            { "lockstations", delegate(LocDef d, string v, string[] w) { d.LockStations = Yes(v); } },
            { "lockbeds", delegate(LocDef d, string v, string[] w) { d.LockBeds = Yes(v); } },
            { "touch", delegate(LocDef d, string v, string[] w) { if (w.Length < 1) return;
                // Leading "anim" and "quiet" flags may come in any order, and each records w[0] in
                // its list. Example: "bell quiet anim ring" adds bell to both lists and the touch
                // (bell, "ring"). A lone "-" means an empty action.
                string rest = After(v, w); bool more = true;
                while (more)
                {
                    more = false;
                    // Appending a space lets a flag match when it is the last word of the text.
                    if ((rest + " ").StartsWith("anim ")) { d.TouchAnim.Add(w[0]); rest = rest.Substring(4).Trim(); more = true; }
                    if ((rest + " ").StartsWith("quiet ")) { d.TouchQuiet.Add(w[0]); rest = rest.Substring(5).Trim(); more = true; }
                }
                d.Touches.Add(new KeyValuePair<string, string>(w[0], rest == "-" ? "" : rest));
            } },
            { "read", delegate(LocDef d, string v, string[] w) { if (w.Length < 2) return;
                // The text after w[0] splits at the first "::" into a condition and the shown
                // text, and without "::" the condition is empty. Example: "stone night :: Cold"
                // gives ("night", "Cold").
                string rest = After(v, w); int sep = rest.IndexOf("::", StringComparison.Ordinal);
                List<KeyValuePair<string, string>> list;
                // Repeated read lines for the same first word accumulate in file order.
                if (!d.Reads.TryGetValue(w[0], out list)) d.Reads[w[0]] = list = new List<KeyValuePair<string, string>>();
                // A literal backslash-n in the file becomes a real line break.
                list.Add(new KeyValuePair<string, string>(sep < 0 ? "" : rest.Substring(0, sep).Trim(), (sep < 0 ? rest : rest.Substring(sep + 2)).Trim().Replace("\\n", "\n")));
            } },
            { "pool", delegate(LocDef d, string v, string[] w) { if (w.Length >= 2) d.Pools[w[0]] = After(v, w); } },
            { "elsedo", delegate(LocDef d, string v, string[] w) { if (w.Length >= 2) d.ElseDo[w[0]] = After(v, w); } },
        };
    }
}
