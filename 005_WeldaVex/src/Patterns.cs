/*
 * Builds, keeps up to date and reads the two ravens' phrase files, and composes random sentences
 * from them. EnsureFiles writes each file from the built-in lines gathered by All; if the file
 * already exists, it appends only the built-in lines the file lacks, once per Revision. Read
 * parses a file, or the built-in lines when the file is missing, into a Book that is cached until
 * the file's write time changes. Compose picks a template for a tag, Expand fills each {part} from
 * the book's lists with help from Nested, Fresh avoids recent repeats, and Tidy fixes spacing.
 * Callers may set ThreadWant and Fits before Compose and read ThreadGot and ThreadNext after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Речення ворона, складене з частин. Один файл на персонажа (hugin/munin), тема = тег.
    // Рядки тем — шаблони з позиціями: "[see_enemy] Тут {1} та {2}, {3}."
    // Частина в дужках з ? у назві — не завжди. Рядки @назва — списки частин.
    // Рядки з # пропускаються.
    static partial class Patterns
    {
        internal const string HuginFile = "hugin_patterns.txt";
        internal const string MuninFile = "munin_patterns.txt";
        private const int Revision = 42; // піднімай, щоб наявні файли отримали нові репліки; правки користувача лишаються
        /// <summary>
        /// Built-in lines for each raven, joined once by All and reused both to write or extend the
        /// files and as Read's fallback when a file is missing.
        /// </summary>
        private static string[] _allH, _allM;
        /// <summary>
        /// Set by the caller before Compose; while non-null, Expand prefers part lines whose ^ mark
        /// lists this name and falls back to unmarked lines only when no marked line fits.
        /// </summary>
        internal static string ThreadWant;
        /// <summary>
        /// Outputs of Compose: ThreadGot is the first name in the ^ mark of the first marked part
        /// picked, and ThreadNext is the text after its '&gt;', or null if there is none.
        /// </summary>
        internal static string ThreadGot;
        internal static string ThreadNext;
        /// <summary>
        /// Optional extra filter applied to every candidate part line in Expand and Nested; null
        /// lets every line through.
        /// </summary>
        internal static Func<string, bool> Fits;

        /// <summary>
        /// Append looks for this exact prefix plus a trailing space, so a file marked "rev 4" is
        /// not mistaken for "rev 42".
        /// </summary>
        private static string RevisionMark { get { return "# patterns rev " + Revision + " (не видаляй: так мод знає, що вже дописав)"; } }

        /// <summary>
        /// Each file is either created whole or extended by Append; nothing in an existing file is
        /// removed or rewritten.
        /// </summary>
        internal static void EnsureFiles(string dir)
        {
            Write(Path.Combine(dir, HuginFile), "Хугін", All(false));
            Write(Path.Combine(dir, MuninFile), "Мунін", All(true));
        }

        private static string[] All(bool munin)
        {
            if (munin)
            {
                if (_allM == null)
                {
                    // Empty strings separate the groups; Read and Append skip them, so they only
                    // make the written file easier to read.
                    List<string> all = new List<string>(Munin);
                    all.Add("");
                    all.AddRange(TalkPatterns.Munin);
                    all.Add("");
                    all.AddRange(PerchPatterns.Munin);
                    all.Add("");
                    all.AddRange(CrossPatterns.Munin);
                    all.Add("");
                    all.AddRange(AboutPatterns.Munin);
                    all.Add("");
                    all.AddRange(StrikePatterns.Munin);
                    all.Add("");
                    all.AddRange(DeathPatterns.Munin);
                    all.Add("");
                    all.AddRange(EmotePatterns.Munin);
                    all.Add("");
                    all.AddRange(PassPatterns.Munin);
                    _allM = all.ToArray();
                }
                return _allM;
            }
            if (_allH == null)
            {
                List<string> all = new List<string>(Hugin);
                all.Add("");
                all.AddRange(TalkPatterns.Hugin);
                all.Add("");
                all.AddRange(PerchPatterns.Hugin);
                all.Add("");
                all.AddRange(CrossPatterns.Hugin);
                all.Add("");
                all.AddRange(AboutPatterns.Hugin);
                all.Add("");
                all.AddRange(StrikePatterns.Hugin);
                all.Add("");
                all.AddRange(DeathPatterns.Hugin);
                all.Add("");
                all.AddRange(EmotePatterns.Hugin);
                all.Add("");
                all.AddRange(PassPatterns.Hugin);
                _allH = all.ToArray();
            }
            return _allH;
        }
        private static void Append(string path, string[] lines)
        {
            // Keys are whole template lines, or "@header\npart line" for part lines, so the same
            // text under two different headers counts as two lines.
            HashSet<string> have = new HashSet<string>();
            string tag = "";
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                // A file that already holds this revision's mark was extended before, so nothing
                // is appended again.
                if (raw.StartsWith("# patterns rev " + Revision + " "))
                    return;
                string ln = raw.Trim();
                if (ln.Length == 0 || ln.StartsWith("#"))
                    continue;
                if (ln.StartsWith("@"))
                    tag = ln;
                else if (ln.StartsWith("["))
                {
                    // Part lines after a template line and before the next @ header are keyed
                    // under an empty header; Read ignores such lines anyway.
                    tag = "";
                    have.Add(ln);
                }
                else
                    have.Add(tag + "\n" + ln);
            }
            List<string> add = new List<string>();
            add.Add("");
            // The mark is appended even when nothing is missing, so the next start returns early
            // at the revision check.
            add.Add(RevisionMark);
            string tween = null;
            bool announce = false;
            foreach (string raw in lines)
            {
                string ln = raw.Trim();
                if (ln.Length == 0)
                    continue;
                if (ln.StartsWith("@"))
                {
                    tween = ln;
                    announce = false;
                }
                else if (ln.StartsWith("["))
                {
                    // Built-in part lines that follow a template line have no header and are never
                    // appended.
                    tween = null;
                    if (!have.Contains(ln))
                        add.Add(ln);
                }
                else if (tween != null && !have.Contains(tween + "\n" + ln))
                {
                    // The @ header is written once per group, just before its first missing line;
                    // Read merges the repeated header into the list that already exists.
                    if (!announce)
                    {
                        add.Add("");
                        add.Add(tween);
                        announce = true;
                    }
                    add.Add(ln);
                }
            }
            // The leading newline keeps the first appended line off the file's last line when that
            // line has no trailing newline.
            File.AppendAllText(path, "\n" + string.Join("\n", add.ToArray()) + "\n", new UTF8Encoding(false));
        }
        private static void Write(string path, string who, string[] lines)
        {
            // When the file is missing, its header comments, the revision mark and every built-in
            // line are written, in UTF-8 without a byte order mark.
            if (File.Exists(path))
            {
                Append(path, lines);
                return;
            }
            List<string> all = new List<string>();
            all.Add("# " + who + ": складені думки. Речення збирається з частин, тож щоразу виходить інше.");
            all.Add("# [тема] шаблон — частини в дужках у потрібному порядку: {звертання} {про_ворога} {порада?}");
            all.Add("#   знак ? у кінці назви — частина буває не завжди. Решта тексту шаблону йде як є.");
            all.Add("# @назва — список частин: по одній на рядок, ворон бере навмання.");
            all.Add("# Підстановки в частинах: {name} — ти; {friend} — інший гравець поруч;");
            all.Add("#   {seen} {seen_gen} {seen_ins} {seen_genpl} — найближчий ворог у відмінках (троль, троля, тролем, тролів); {seen_count} — скільки їх;");
            all.Add("#   {biome_here} {biome_here_in} — де ти зараз (Чорний ліс / у Чорному лісі).");
            all.Add("# Теми: see_enemy (вороги поруч), see_hurt (мало здоров'я), see_friend (поруч інший гравець), see_place (місцевість), see_night (ніч),");
            all.Add("#   а також події: kill, kill_many, death..., near_death, boss, level, fall, build, chop, mine, fish, swim, sail, encumbered, hungry, weather_..., flee, travel, biome, dungeon, idle.");
            all.Add("# Підстановки подій: {top} {top_gen} {top_ins} {top_genpl} — кого вбито найбільше; {count}; {killer...} — хто вбив; {attacker...} — хто ледь не вбив; {boss...}; {fish}; {km}; {biome} {biome_in} — новий біом.");
            all.Add("# Про монстрів пиши без родових закінчень («здоровило», а не «великий»); про гравця — обидві форми: {зняв|зняла}, мод вибере за персонажем.");
            all.Add("# Рядки з # на початку пропускаються. Файл можна правити під час гри. Видалиш — мод створить заново.");
            all.Add(RevisionMark);
            all.AddRange(lines);
            File.WriteAllLines(path, all.ToArray(), new UTF8Encoding(false));
        }
        private static Book Read(string path, string[] fallback)
        {
            // A missing file gets DateTime.MinValue, so the fallback book is cached under that
            // stamp and rebuilt once the file appears.
            DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            Book cached;
            // Edits made during play change the write time, which forces a reparse on the next
            // call.
            if (Cache.TryGetValue(path, out cached) && cached.Stamp == stamp)
                return cached;
            Book book = new Book();
            book.Stamp = stamp;
            string[] raw = stamp != DateTime.MinValue ? File.ReadAllLines(path, Encoding.UTF8) : fallback;
            List<string> part = null;
            foreach (string r in raw)
            {
                string ln = r.Trim();
                if (ln.Length == 0 || ln.StartsWith("#"))
                    continue;
                if (ln.StartsWith("@"))
                {
                    string nm = ln.Substring(1).Trim();
                    // A repeated @name adds to the existing list instead of replacing it, which is
                    // how lines appended under a repeated header are merged.
                    if (!book.Parts.TryGetValue(nm, out part))
                    {
                        part = new List<string>();
                        book.Parts[nm] = part;
                    }
                }
                else if (ln.StartsWith("["))
                {
                    int end = ln.IndexOf(']');
                    // Only a non-empty tag is kept, so "[]text" or a line with no ']' adds no
                    // template, yet it still ends the current part list below.
                    if (end > 1)
                    {
                        string tag = ln.Substring(1, end - 1);
                        List<string> list;
                        if (!book.Templates.TryGetValue(tag, out list))
                        {
                            list = new List<string>();
                            book.Templates[tag] = list;
                        }
                        list.Add(ln.Substring(end + 1).Trim());
                    }
                    // After a template line, plain lines are dropped until the next @ header.
                    part = null;
                }
                else if (part != null)
                    part.Add(ln);
            }
            Cache[path] = book;
            return book;
        }

        private static Book For(string dir, bool munin)
        {
            return Read(Path.Combine(dir, munin ? MuninFile : HuginFile), All(munin));
        }

        /// <summary>
        /// Checks whether want is one of the '|' names before any '&gt;': for mark
        /// "rain|storm&gt;sun", want "storm" matches and want "sun" does not.
        /// </summary>
        private static bool Answers(string mark, string want)
        {
            int stop = mark.IndexOf('>');
            if (stop < 0)
                stop = mark.Length;
            int at = 0;
            while (at <= stop)
            {
                // The search is limited to the text before '>', so names after it are never
                // matched.
                int bar = mark.IndexOf('|', at, stop - at);
                int to = bar < 0 ? stop : bar;
                if (to - at == want.Length && string.CompareOrdinal(mark, at, want, 0, want.Length) == 0)
                    return true;
                if (bar < 0)
                    break;
                at = bar + 1;
            }
            return false;
        }

        /// <summary>
        /// Returns the first name of a mark: "rain|storm&gt;sun" gives "rain", and "rain" with no
        /// separator is returned as is.
        /// </summary>
        private static string FirstOf(string mark)
        {
            int at = 0;
            while (at < mark.Length && mark[at] != '|' && mark[at] != '>')
                at++;
            return at == mark.Length ? mark : mark.Substring(0, at);
        }
        /// <summary>
        /// A line such as "^rain&gt;sun Text" yields the mark "rain&gt;sun" and leaves "Text" in
        /// line; a marked line with no space becomes an empty line.
        /// </summary>
        private static string TakeThread(ref string line)
        {
            if (line.Length < 2 || line[0] != '^')
                return null;
            int end = line.IndexOf(' ');
            string mark = end > 1 ? line.Substring(1, end - 1) : line.Substring(1);
            line = end > 1 ? line.Substring(end + 1).TrimStart() : "";
            return mark.Length > 0 ? mark : null;
        }
        /// <summary>
        /// True when one group of roots occurs at least twice, or when groups hit at most once each
        /// add up to three: one hit in each of three groups counts, two hits in one group also
        /// count.
        /// </summary>
        internal static bool Overcursed(string line)
        {
            string low = line.ToLowerInvariant();
            int later = 0;
            foreach (string[] group in SwearRoots)
            {
                int fit = 0;
                foreach (string root in group)
                {
                    int pass = low.IndexOf(root, StringComparison.Ordinal);
                    while (pass >= 0)
                    {
                        fit++;
                        // Searching resumes after the match, so overlapping occurrences of one
                        // root are counted once.
                        pass = low.IndexOf(root, pass + root.Length, StringComparison.Ordinal);
                    }
                }
                if (fit >= 2)
                    return true;
                later += fit;
            }
            return later >= 3;
        }
        /// <summary>
        /// True as soon as any root of any group occurs anywhere in the lowercased line.
        /// </summary>
        internal static bool SwearsIn(string line)
        {
            string low = line.ToLowerInvariant();
            foreach (string[] group in SwearRoots)
                foreach (string root in group)
                    if (low.IndexOf(root, StringComparison.Ordinal) >= 0)
                        return true;
            return false;
        }
        /// <summary>
        /// Expands {part} references inside a chosen part line, one level deep; it returns null
        /// when a required part has no usable line.
        /// </summary>
        private static string Nested(Book b, string part)
        {
            if (part.IndexOf('{') < 0)
                return part;
            StringBuilder sb = new StringBuilder();
            int at = 0;
            while (at < part.Length)
            {
                int start = part.IndexOf('{', at);
                int end = start < 0 ? -1 : part.IndexOf('}', start);
                if (start < 0 || end < 0)
                {
                    sb.Append(part.Substring(at));
                    break;
                }
                sb.Append(part.Substring(at, start - at));
                string id = part.Substring(start + 1, end - start - 1);
                bool maybe = id.EndsWith("?");
                string word = maybe ? id.Substring(0, id.Length - 1) : id;
                List<string> list;
                if (b.Parts.TryGetValue(word, out list))
                {
                    // An optional part is kept with probability 0.75 for the swear lists and
                    // Manner.Wordy for the others; otherwise it is dropped together with its
                    // braces.
                    if (maybe && Rng.NextDouble() >= (Swears(word) ? 0.75 : Manner.Wordy))
                    { at = end + 1; continue; }
                    List<string> fit = new List<string>();
                    foreach (string c in list)
                    {
                        string line = c;
                        if (!Tone.Take(ref line))
                            continue;
                        // Candidates that still contain '{' are skipped, which stops nesting at
                        // one level.
                        if (line.IndexOf('{') >= 0)
                            continue;
                        if (Fits != null && !Fits(line))
                            continue;
                        fit.Add(line);
                    }
                    if (Swears(word))
                        fit = Manner.Own(fit);
                    if (fit.Count > 0)
                        sb.Append(Fresh(list, fit));
                    else if (!maybe)
                        return null;
                }
                else
                    sb.Append(part.Substring(start, end - start + 1));
                at = end + 1;
            }
            return sb.ToString();
        }
        private static bool Swears(string list)
        { return list == "матюк" || list == "м_лайка" || list == "м_вигук" || list == "м_слівце"; }

        internal static bool Has(string dir, bool munin, string tag)
        {
            try { return For(dir, munin).Templates.ContainsKey(tag); }
            catch { return false; }
        }

        /// <summary>
        /// History is kept per list object, so it starts afresh whenever Read builds a new Book.
        /// With 3 candidates it keeps 2 past picks, so each pick avoids the last two while any
        /// other candidate remains.
        /// </summary>
        private static string Fresh(List<string> owner, List<string> fit)
        {
            List<string> past;
            if (!Recent.TryGetValue(owner, out past))
            {
                past = new List<string>();
                Recent[owner] = past;
            }
            List<string> left = new List<string>();
            foreach (string c in fit)
                if (!past.Contains(c))
                    left.Add(c);
            // When every candidate was used recently, all of them are allowed again instead of
            // returning nothing.
            if (left.Count == 0)
                left = fit;
            string pick = left[Rng.Next(left.Count)];
            past.Add(pick);
            // Kept at most 6 and at most one fewer than the candidates; with a single candidate
            // nothing is kept.
            int keep = Mathf.Clamp(fit.Count - 1, 0, 6);
            while (past.Count > keep)
                past.RemoveAt(0);
            return pick;
        }
        /// <summary>
        /// Returns null when the tag has no templates, when Tone.Take rejects every template, or
        /// when no attempt yields a usable line.
        /// </summary>
        internal static string Compose(string dir, bool munin, string tag, Dictionary<string, string> values, Func<string, bool> known)
        {
            Book b = For(dir, munin);
            ThreadGot = null;
            ThreadNext = null;
            List<string> templates;
            if (!b.Templates.TryGetValue(tag, out templates) || templates.Count == 0)
                return null;
            List<string> own = new List<string>();
            foreach (string t in templates)
            {
                string line = t;
                if (Tone.Take(ref line))
                    own.Add(line);
            }
            if (own.Count == 0)
                return null;
            string flager = null, flagMark = null, flagNext = null;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // History is keyed by the book's template list, while the choice is made from the
                // lines Tone.Take left.
                string template = Fresh(templates, own);
                ThreadGot = null;
                ThreadNext = null;
                string line = Expand(b, template, known);
                // The known predicate gets the whole expanded line and may reject it, for example
                // when the line still needs a value the caller cannot give.
                if (line == null || !known(line))
                    continue;
                if (!Overcursed(line))
                    return Tidy(Manner.Dress(line));
                // Only the first overly cursing line and its thread values are kept, as a last
                // resort if all 8 attempts curse too much.
                if (flager == null)
                {
                    flager = line;
                    flagMark = ThreadGot;
                    flagNext = ThreadNext;
                }
            }
            // The thread values are restored to those of the line that is returned, because the
            // loop reset them on each later attempt.
            ThreadGot = flagMark;
            ThreadNext = flagNext;
            return flager == null ? null : Tidy(Manner.Dress(flager));
        }
        /// <summary>
        /// Like Nested, but it also reads ^ thread marks, expands nested parts and checks each
        /// candidate with known and Fits before choosing.
        /// </summary>
        private static string Expand(Book b, string template, Func<string, bool> known)
        {
            StringBuilder sb = new StringBuilder();
            int at = 0;
            while (at < template.Length)
            {
                int start = template.IndexOf('{', at);
                if (start < 0)
                {
                    sb.Append(template.Substring(at));
                    break;
                }
                int end = template.IndexOf('}', start);
                if (end < 0)
                {
                    sb.Append(template.Substring(at));
                    break;
                }
                sb.Append(template.Substring(at, start - at));
                string id = template.Substring(start + 1, end - start - 1);
                bool maybe = id.EndsWith("?");
                string word = maybe ? id.Substring(0, id.Length - 1) : id;
                List<string> list;
                if (b.Parts.TryGetValue(word, out list))
                {
                    if (maybe && Rng.NextDouble() >= (Swears(word) ? 0.75 : Manner.Wordy))
                    { at = end + 1; continue; }
                    List<string> fit = new List<string>();
                    List<string> extra = new List<string>();
                    Dictionary<string, string> owe = null;
                    foreach (string c in list)
                    {
                        string line = c;
                        if (!Tone.Take(ref line))
                            continue;
                        string mark = TakeThread(ref line);
                        // A marked line is skipped only when a thread is wanted and its mark does
                        // not name it; with no thread wanted, marked lines stay in play.
                        if (mark != null && ThreadWant != null && !Answers(mark, ThreadWant))
                            continue;
                        line = Nested(b, line);
                        if (line == null || !known(line))
                            continue;
                        if (Fits != null && !Fits(line))
                            continue;
                        if (mark == null)
                            extra.Add(line);
                        else
                        {
                            fit.Add(line);
                            if (owe == null)
                                owe = new Dictionary<string, string>();
                            owe[line] = mark;
                        }
                    }
                    // With no thread wanted, marked and unmarked lines compete equally; with a
                    // thread wanted, unmarked lines are used only if no marked line matched.
                    if (ThreadWant == null)
                        fit.AddRange(extra);
                    else if (fit.Count == 0)
                        fit = extra;
                    if (Swears(word))
                        fit = Manner.Own(fit);
                    if (fit.Count > 0)
                    {
                        string pick = Fresh(list, fit);
                        sb.Append(pick);
                        string opens;
                        int thenTo;
                        // Only the first marked pick in a sentence sets the thread: picking a line
                        // marked "rain|storm>sun" gives ThreadGot "rain" and ThreadNext "sun".
                        if (ThreadGot == null && owe != null && owe.TryGetValue(pick, out opens))
                        {
                            ThreadGot = FirstOf(opens);
                            thenTo = opens.IndexOf('>');
                            if (thenTo >= 0 && thenTo + 1 < opens.Length)
                                ThreadNext = opens.Substring(thenTo + 1);
                        }
                    }
                    else if (!maybe)
                        return null;
                }
                else
                    sb.Append(template.Substring(start, end - start + 1));
                at = end + 1;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Collapses runs of spaces into one and removes spaces before ",.!?:;…": "Тут  троль ,
        /// тікай !" becomes "Тут троль, тікай!". Only the space character is handled.
        /// </summary>
        private static string Tidy(string s)
        {
            StringBuilder sb = new StringBuilder();
            bool gap = false;
            string t = s.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == ' ')
                {
                    gap = true;
                    continue;
                }
                if (gap && sb.Length > 0 && ",.!?:;…".IndexOf(c) < 0)
                    sb.Append(' ');
                gap = false;
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
