/*
 * Turns built-in line lists into two editable raven pattern files, reads them back into cached
 * books of parts and templates, and composes one random sentence for a tag. EnsureFiles writes
 * each file, or appends to an existing one what the current revision adds. Read parses a file, or
 * the built-in lines when the file is missing, and rechecks its write time at most every
 * CheckSeconds. ComposeIn picks a template, and Expand fills each {part} from its list through
 * Fresh, with Nested filling braces inside a chosen part. The Thread fields are state shared
 * across calls: a caller sets ThreadWant, and Expand sets ThreadGot and ThreadNext when it picks a
 * marked line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Шаблони: складені думки. Речення складається з частин, тож щоразу виходить інше;
    /// змінений файл перечитується на ходу.
    /// Формат:
    ///   # коментар
    ///   [тема] шаблон — {йменник} бере навмання зі списку нижче; {йменник?} — буває не завжди
    ///   @йменник — список: по одному на рядок (порожні й # пропускаються)
    /// Підстановки: {name} — ти; {friend} — інший гравець; {seen}, {seen_gen}, {seen_ins},
    /// {seen_count}, {biome_here} — обстановка зараз.
    /// </summary>
    internal static partial class Patterns
    {
        /// <summary>
        /// Both names are joined to the caller's directory in EnsureFiles and For; the bool munin
        /// chooses between them.
        /// </summary>
        internal const string HuginFile = "hugin_patterns.txt";
        internal const string MuninFile = "munin_patterns.txt";

        // Ревізія шаблонів: нова ревізія дописує в наявний файл те, чого в ньому ще немає.
        internal const int Revision = 59;
        /// <summary>
        /// The parsed content of one pattern file. Read compares Stamp with the file's last write
        /// time to decide whether to parse again. Stamp is DateTime.MinValue when the file was
        /// missing and the built-in lines were parsed instead.
        /// </summary>
        private class Book
        {
            public DateTime Stamp;
            /// <summary>
            /// Keyed by the list name after @, trimmed. Several @ headers with the same name feed
            /// one list, which lets appended sections merge with older ones.
            /// </summary>
            public Dictionary<string, List<string>> Parts = new Dictionary<string, List<string>>();
            /// <summary>
            /// Keyed by the text between '[' and the first ']'. Each value is the rest of the line,
            /// trimmed, one entry per template line with that tag.
            /// </summary>
            public Dictionary<string, List<string>> Templates = new Dictionary<string, List<string>>();
        }
        /// <summary>
        /// Inside this window Read returns the cached book without touching the disk, so an edit to
        /// a file shows up about two seconds late at most.
        /// </summary>
        private const float CheckSeconds = 2f;

        // Нитка розмови: на яку мітку чекаємо, яку отримали і що буде далі.
        internal static string ThreadWant;
        /// <summary>
        /// Set by Expand to the first variant of the mark on the picked line, e.g. "yes" for
        /// "yes|sure&gt;more".
        /// </summary>
        internal static string ThreadGot;
        /// <summary>
        /// The text after '&gt;' in that mark, e.g. "more". It stays null when nothing follows
        /// '&gt;'.
        /// </summary>
        internal static string ThreadNext;
        // Чи частина пасує обстановці.
        internal static Func<string, bool> Fits;

        /// <summary>
        /// Built once by All and then reused, so the joined arrays are never rebuilt while the game
        /// runs.
        /// </summary>
        private static string[] _allH;
        private static string[] _allM;

        // Нещодавно вибрані рядки списку не повторюються, поки є інші.
        private static string Fresh(List<string> owner, List<string> fit)
        {
            // The history is keyed by the whole owner list, while the pick comes from fit, a
            // filtered subset of it.
            List<string> recent;
            if (!Recent.TryGetValue(owner, out recent))
            {
                recent = new List<string>();
                Recent[owner] = recent;
            }

            var pool = new List<string>();
            foreach (var s in fit)
                if (!recent.Contains(s)) pool.Add(s);
            // When every fitting line was used recently, the history is ignored rather than
            // returning nothing.
            if (pool.Count == 0) pool = fit;

            var pick = pool[Rng.Next(pool.Count)];
            recent.Add(pick);
            // Sets how many picks are remembered: one fewer than the candidates, capped at six.
            // With 4 candidates three are kept, so the next pick has one fresh choice. With 1
            // candidate none are kept. With 20 candidates six are kept.
            var keep = Mathf.Clamp(fit.Count - 1, 0, 6);
            while (recent.Count > keep) recent.RemoveAt(0);
            return pick;
        }

        internal static void EnsureFiles(string dir)
        {
            // Hugin is handled before Munin. Each file is created if absent, or else appended to
            // through Append.
            Write(Path.Combine(dir, HuginFile), Lang.T("Хугін"), All(false));
            Write(Path.Combine(dir, MuninFile), Lang.T("Мунін"), All(true));
        }

        /// <summary>
        /// Joins the class's own list with every other pattern list for one raven. An empty string
        /// goes between lists; Read and Append skip blank lines, so it only spaces out the written
        /// file.
        /// </summary>
        private static string[] All(bool munin)
        {
            if (munin)
            {
                if (_allM == null)
                {
                    var lines = new List<string>(Munin);
                    lines.Add("");
                    lines.AddRange(TalkPatterns.Munin);
                    lines.Add("");
                    lines.AddRange(PerchPatterns.Munin);
                    lines.Add("");
                    lines.AddRange(CrossPatterns.Munin);
                    lines.Add("");
                    lines.AddRange(AboutPatterns.Munin);
                    lines.Add("");
                    lines.AddRange(StrikePatterns.Munin);
                    lines.Add("");
                    lines.AddRange(DeathPatterns.Munin);
                    lines.Add("");
                    lines.AddRange(EmotePatterns.Munin);
                    lines.Add("");
                    lines.AddRange(PassPatterns.Munin);
                    lines.Add("");
                    lines.AddRange(LifePatterns.Munin);
                    lines.Add("");
                    lines.AddRange(VarietyPatterns.Munin);
                    lines.Add("");
                    lines.AddRange(QuipPatterns.Munin);
                    lines.Add("");
                    lines.AddRange(PlacePatterns.Munin);
                    lines.Add("");
                    lines.AddRange(LifeTalkPatterns.Munin);
                    lines.Add("");
                    lines.AddRange(AgainPatterns.Munin);
                    lines.Add("");
                    lines.AddRange(WorldPatterns.Munin);
                    lines.Add("");
                    lines.AddRange(WardPatterns.Munin);
                    lines.Add("");
                    lines.AddRange(ErrandPatterns.Munin);
                    // The later lists, which nothing else registers.
                    foreach (var more in new[] { ArmPatterns.Munin, ArmTrickPatterns.Munin, BathPlayPatterns.Munin, BondMomentPatterns.Munin, BondPatterns.Munin, CatchLookPatterns.Munin, DirtPatterns.Munin, FillPatterns.Munin, HomePatterns.Munin, JointPatterns.Munin, JudgePatterns.Munin, MeadPatterns.Munin, MomentPatterns.Munin, MorePatterns.Munin, NestPatterns.Munin, NpcAsidePatterns.Munin, OmenPatterns.Munin, PairPatterns.Munin, PeoplePatterns.Munin, PetPatterns.Munin, RequestPatterns.Munin, TamePatterns.Munin, VictimPatterns.Munin })
                    { lines.Add(""); lines.AddRange(more); }
                    _allM = lines.ToArray();
                }

                return _allM;
            }

            if (_allH == null)
            {
                var lines = new List<string>(Hugin);
                lines.Add("");
                lines.AddRange(TalkPatterns.Hugin);
                lines.Add("");
                lines.AddRange(PerchPatterns.Hugin);
                lines.Add("");
                lines.AddRange(CrossPatterns.Hugin);
                lines.Add("");
                lines.AddRange(AboutPatterns.Hugin);
                lines.Add("");
                lines.AddRange(StrikePatterns.Hugin);
                lines.Add("");
                lines.AddRange(DeathPatterns.Hugin);
                lines.Add("");
                lines.AddRange(EmotePatterns.Hugin);
                lines.Add("");
                lines.AddRange(PassPatterns.Hugin);
                lines.Add("");
                lines.AddRange(LifePatterns.Hugin);
                lines.Add("");
                lines.AddRange(VarietyPatterns.Hugin);
                lines.Add("");
                lines.AddRange(QuipPatterns.Hugin);
                lines.Add("");
                lines.AddRange(PlacePatterns.Hugin);
                lines.Add("");
                lines.AddRange(LifeTalkPatterns.Hugin);
                lines.Add("");
                lines.AddRange(AgainPatterns.Hugin);
                lines.Add("");
                lines.AddRange(WorldPatterns.Hugin);
                lines.Add("");
                lines.AddRange(WardPatterns.Hugin);
                lines.Add("");
                lines.AddRange(ErrandPatterns.Hugin);
                foreach (var more in new[] { ArmPatterns.Hugin, ArmTrickPatterns.Hugin, BathPlayPatterns.Hugin, BondMomentPatterns.Hugin, BondPatterns.Hugin, CatchLookPatterns.Hugin, DirtPatterns.Hugin, FillPatterns.Hugin, HomePatterns.Hugin, JointPatterns.Hugin, JudgePatterns.Hugin, MeadPatterns.Hugin, MomentPatterns.Hugin, MorePatterns.Hugin, NestPatterns.Hugin, NpcAsidePatterns.Hugin, OmenPatterns.Hugin, PairPatterns.Hugin, PeoplePatterns.Hugin, PetPatterns.Hugin, RequestPatterns.Hugin, VictimPatterns.Hugin })
                { lines.Add(""); lines.AddRange(more); }
                _allH = lines.ToArray();
            }

            return _allH;
        }

        private static string RevisionMark
        {
            // Append searches for the prefix "# patterns rev N " with its trailing space. That
            // space keeps revision 5 from matching a mark written by revision 59.
            get { return "# patterns rev " + Revision + " (" + Lang.T("не видаляй: так мод знає, що вже дописав") + ")"; }
        }

        // Файл уже є: дописуємо наприкінець позначку ревізії і те, чого в ньому ще не було.
        private static void Append(string path, string[] lines)
        {
            // First pass: if the current revision mark is found, the file is already up to date
            // and nothing is written. Otherwise it collects keys for what the file holds: a
            // template line is keyed by itself, and a part line by its @ header, a newline, then
            // the line.
            var have = new HashSet<string>();
            var section = "";
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                if (raw.StartsWith("# patterns rev " + Revision + " ")) return;
                else
                {
                    var l = raw.Trim();
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    // A template line clears the section, so part lines that follow it without a
                    // new @ get keys that start with just a newline.
                    if (l.StartsWith("@")) section = l;
                    else if (l.StartsWith("[")) { section = ""; have.Add(l); }
                    else have.Add(section + "\n" + l);
                }

            var extra = new List<string>();
            extra.Add("");
            extra.Add(RevisionMark);
            string addSection = null;
            var addBatch = false;
            // Second pass over the built-in lines. Missing template lines are added as they are.
            // Missing part lines go under a repeated @ header, written once per section, which
            // Read merges into the existing list. For example, if the file has @x with a and b,
            // and the built-ins have a, b and c, the output is a blank line, "@x", then "c".
            foreach (var raw in lines)
            {
                var l = raw.Trim();
                if (l.Length == 0) continue;
                if (l.StartsWith("@")) { addSection = l; addBatch = false; continue; }
                if (l.StartsWith("[")) { addSection = null; if (!have.Contains(l)) extra.Add(l); continue; }
                // Part lines with no @ header above them, or coming after a template line, are
                // never appended.
                if (addSection == null || have.Contains(addSection + "\n" + l)) continue;
                if (!addBatch) { extra.Add(""); extra.Add(addSection); addBatch = true; }
                extra.Add(l);
            }

            // The mark is appended even when nothing else is new, so the next start returns early
            // in the first pass.
            File.AppendAllText(path, "\n" + string.Join("\n", extra.ToArray()) + "\n", new UTF8Encoding(false));
        }

        private static void Write(string path, string who, string[] lines)
        {
            // The built-in lines go through Lang.Lines, keyed by file name, before both the create
            // and the append path. Read uses the same call for a missing file, so both paths parse
            // the same text.
            lines = Lang.Lines(Path.GetFileName(path), lines, false);
            // An existing file keeps its own header; only Append's additions are written.
            if (File.Exists(path)) { Append(path, lines); return; }
            var o = new List<string>();
            o.Add(Lang.F("# {0}: складені думки. Речення збирається з частин, тож щоразу виходить інше.", new object[] { who }));
            o.Add(Lang.T("# [тема] шаблон — частини в дужках у потрібному порядку: {звертання} {про_ворога} {порада?}"));
            o.Add(Lang.T("#   знак ? у кінці назви — частина буває не завжди. Решта тексту шаблону йде як є."));
            o.Add(Lang.T("# @назва — список частин: по одній на рядок, ворон бере навмання."));
            o.Add(Lang.T("# Підстановки в частинах: {name} — ти; {friend} — інший гравець поруч;"));
            o.Add(Lang.T("#   {seen} {seen_gen} {seen_ins} {seen_genpl} — найближчий ворог у відмінках (троль, троля, тролем, тролів); {seen_count} — скільки їх;"));
            o.Add(Lang.T("#   {biome_here} {biome_here_in} — де ти зараз (Чорний ліс / у Чорному лісі)."));
            o.Add(Lang.T("# Теми: see_enemy (вороги поруч), see_hurt (мало здоров'я), see_friend (поруч інший гравець), see_place (місцевість), see_night (ніч),"));
            o.Add(Lang.T("#   а також події: kill, kill_many, death..., near_death, boss, level, fall, build, chop, mine, fish, swim, sail, encumbered, hungry, weather_..., flee, travel, biome, dungeon, idle."));
            o.Add(Lang.T("# Підстановки подій: {top} {top_gen} {top_ins} {top_genpl} — кого вбито найбільше; {count}; {killer...} — хто вбив; {attacker...} — хто ледь не вбив; {boss...}; {fish}; {km}; {biome} {biome_in} — новий біом."));
            o.Add(Lang.T("# Про монстрів пиши без родових закінчень («здоровило», а не «великий»); про гравця — обидві форми: {зняв|зняла}, мод вибере за персонажем."));
            o.Add(Lang.T("# Рядки з # на початку пропускаються. Файл можна правити під час гри. Видалиш — мод створить заново."));
            // The mark goes into a new file so the next start does not append the whole list
            // again.
            o.Add(RevisionMark);
            o.AddRange(lines);
            File.WriteAllLines(path, o.ToArray(), new UTF8Encoding(false));
        }

        private static Book Read(string path, string[] fallback)
        {
            Book b;
            var now = Time.realtimeSinceStartup;

            float at;
            // The cheap check comes first: a recent check returns the cache without reading the
            // file's time. Otherwise the check time is recorded before any disk access.
            if (Cache.TryGetValue(path, out b) && CheckedAt.TryGetValue(path, out at) && now - at < CheckSeconds)
                return b;
            CheckedAt[path] = now;

            // A missing file gives DateTime.MinValue. If the cached book also has that stamp, the
            // built-in lines are not parsed again.
            var stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (Cache.TryGetValue(path, out b) && b.Stamp == stamp) return b;

            b = new Book();
            b.Stamp = stamp;
            var lines = stamp != DateTime.MinValue
                ? File.ReadAllLines(path, Encoding.UTF8)
                : Lang.Lines(Path.GetFileName(path), fallback, false);
            List<string> cur = null;
            foreach (var raw in lines)
            {
                var l = raw.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                if (l.StartsWith("@"))
                {
                    var n = l.Substring(1).Trim();
                    if (!b.Parts.TryGetValue(n, out cur)) { cur = new List<string>(); b.Parts[n] = cur; }
                    continue;
                }
                if (l.StartsWith("["))
                {
                    var close = l.IndexOf(']');
                    // Requires a non-empty tag, so "[]text" is ignored. Any line that starts with
                    // '[' still ends the current part list below.
                    if (close > 1)
                    {
                        var tag = l.Substring(1, close - 1);
                        List<string> items;
                        if (!b.Templates.TryGetValue(tag, out items)) { items = new List<string>(); b.Templates[tag] = items; }
                        items.Add(l.Substring(close + 1).Trim());
                    }

                    cur = null;
                    continue;
                }
                // Lines before the first @ header, or after a template line, belong to no list and
                // are dropped.
                if (cur != null) cur.Add(l);
            }

            Cache[path] = b;
            return b;
        }

        private static Book For(string dir, bool munin)
        {
            return Read(Path.Combine(dir, munin ? MuninFile : HuginFile), All(munin));
        }

        // Мітка — варіанти через |, до знака >: чи є серед них потрібний.
        private static bool Answers(string mark, string want)
        {
            // Only the text before '>' holds variants. Example: in "yes|sure>next", with want
            // "sure", the first segment "yes" fails on length. The next segment runs from index 4
            // up to '>' at 8, has length 4, and compares equal.
            var to = mark.IndexOf('>');
            if (to < 0) to = mark.Length;
            for (var from = 0; from <= to;)
            {
                var bar = mark.IndexOf('|', from, to - from);
                var end = bar < 0 ? to : bar;
                if (end - from == want.Length && string.CompareOrdinal(mark, from, want, 0, want.Length) == 0)
                    return true;
                if (bar < 0) break;
                from = bar + 1;
            }

            return false;
        }

        // Перший варіант мітки.
        private static string FirstOf(string mark)
        {
            // Stops at the first '|' or '>'. So "a|b>c" gives "a", "a>b" gives "a", and a mark
            // with neither is returned whole.
            var i = 0;
            while (i < mark.Length && mark[i] != '|' && mark[i] != '>') i++;
            return i == mark.Length ? mark : mark.Substring(0, i);
        }

        // ^мітка на початку рядка: на яку відповідь він пасує. Мітку знімаємо з рядка.
        private static string TakeThread(ref string line)
        {
            // Lines without a leading '^', or shorter than two characters, return null and are
            // left unchanged. "^ask hello" gives mark "ask" and leaves line "hello". "^ask" alone
            // gives "ask" and leaves an empty line.
            if (line.Length < 2 || line[0] != '^') return null;
            var s = line.IndexOf(' ');
            var mark = s > 1 ? line.Substring(1, s - 1) : line.Substring(1);
            line = s > 1 ? line.Substring(s + 1).TrimStart() : "";
            return mark.Length > 0 ? mark : null;
        }

        // Забагато лайки: одне слово двічі або три корені разом.
        internal static bool Overcursed(string line)
        {
            // Each group in SwearRoots counts every non-overlapping ordinal hit of its roots in
            // the lowercased line. Two hits within one group return true at once. Otherwise,
            // single hits from three different groups reach the total of 3 and also return true.
            var t = line.ToLowerInvariant();
            var roots = 0;
            foreach (var w in SwearRoots)
            {
                var n = 0;
                foreach (var r in w)
                    for (var i = t.IndexOf(r, StringComparison.Ordinal); i >= 0; i = t.IndexOf(r, i + r.Length, StringComparison.Ordinal)) n++;
                if (n >= 2) return true;
                roots += n;
            }

            return roots >= 3;
        }

        // The line as swear roots are matched in it: lower case.
        internal static string Plain(string line) { return (line ?? "").ToLowerInvariant(); }

        // Whether the line's last sentence already swears, so a curse tacked on would pile up.
        internal static bool LastSentenceSwears(string line)
        {
            // Trailing spaces and end marks are removed first, so the split falls on the previous
            // sentence's end. "One. Two three!" becomes "One. Two three", and the text checked is
            // " Two three".
            string t = (line ?? "").TrimEnd(' ', '.', '!', '?', '…');
            int cut = t.LastIndexOfAny(new[] { '.', '!', '?', '…' });
            return SwearsIn(cut >= 0 ? t.Substring(cut + 1) : t);
        }

        // Чи є в рядку хоч один корінь лайки.
        internal static bool SwearsIn(string line)
        {
            // True as soon as any root from any group occurs, with ordinal matching on the
            // lowercased text.
            var t = line.ToLowerInvariant();
            foreach (var w in SwearRoots)
                foreach (var r in w)
                    if (t.IndexOf(r, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        private static string Nested(Book b, string part)
        {
            // Fills braces inside an already chosen part, one level deep. Candidates that still
            // contain '{' are dropped, and thread marks are not read here. An unknown name such as
            // {name} is copied as it is, for later substitution. Null means a required list had no
            // usable line, and Expand then drops that whole part line.
            if (part.IndexOf('{') < 0) return part;
            var o = new System.Text.StringBuilder();
            for (var i = 0; i < part.Length;)
            {
                var open = part.IndexOf('{', i);
                var close = open >= 0 ? part.IndexOf('}', open) : -1;
                if (open < 0 || close < 0) { o.Append(part.Substring(i)); break; }
                o.Append(part.Substring(i, open - i));
                var raw = part.Substring(open + 1, close - open - 1);
                var ask = raw.EndsWith("?");
                var id = ask ? raw.Substring(0, raw.Length - 1) : raw;
                List<string> list;
                if (b.Parts.TryGetValue(id, out list))
                {
                    // An optional part is kept with probability 0.75 for swear lists, and
                    // Manner.Wordy for the rest. If Wordy is 0.4, the part shows about 40% of the
                    // time.
                    if (ask && Rng.NextDouble() >= (Swears(id) ? 0.75 : Manner.Wordy)) { i = close + 1; continue; }
                    var cand = new List<string>();
                    foreach (var raw2 in list)
                    {
                        var word = raw2;
                        if (!Tone.Take(ref word) || word.IndexOf('{') >= 0) continue;
                        if (Fits == null || Fits(word)) cand.Add(word);
                    }
                    if (Swears(id)) cand = Manner.Own(cand);

                    if (cand.Count > 0) o.Append(Fresh(list, cand));
                    else if (!ask) return null;
                }
                else o.Append(part.Substring(open, close - open + 1));
                i = close + 1;
            }

            return o.ToString();
        }

        // Списки лайки.
        private static bool Swears(string list)
        {
            // These four list names get the 0.75 chance for optional parts and are filtered
            // through Manner.Own in Nested and Expand.
            return list == "матюк" || list == "м_лайка" || list == "м_вигук" || list == "м_слівце";
        }

        internal static bool Has(string dir, bool munin, string tag)
        {
            // Any failure while reading or parsing is reported as the tag being absent.
            try { return Patterns.For(dir, munin).Templates.ContainsKey(tag); }
            catch { return false; }
        }

        // null — у файлі немає або нічого не склалося.
        internal static string Compose(string dir, bool munin, string tag, Dictionary<string, string> values, Func<string, bool> known)
        {
            // The Lang.Phrase scope is disposed when ComposeIn returns, whether or not it found a
            // result.
            using (Lang.Phrase()) return ComposeIn(dir, munin, tag, values, known);
        }

        private static string ComposeIn(string dir, bool munin, string tag, Dictionary<string, string> values, Func<string, bool> known)
        {
            var b = Patterns.For(dir, munin);
            // Cleared first, so a thread result from an earlier compose is not reported for this
            // one.
            ThreadGot = null;
            ThreadNext = null;
            List<string> templates;
            if (!b.Templates.TryGetValue(tag, out templates) || templates.Count == 0) return null;

            var fit = new List<string>();
            foreach (var raw in templates)
            {
                var line = raw;
                // Tone.Take may reject a line or rewrite it, and Chance removes a %N prefix and
                // rolls it. Both happen once per call, before any retry, so the retries below
                // choose only among lines that passed here.
                if (Tone.Take(ref line) && Chance(ref line)) fit.Add(line);
            }

            if (fit.Count == 0) return null;

            // Вийшло забагато лайки — пробуємо ще, а перший такий варіант лишаємо, якщо чистий не складеться.
            string spare = null;
            string spareGot = null, spareNext = null;
            // Up to eight attempts. Each pick goes through Fresh, so a retry usually tries a
            // different template.
            for (var tries = 0; tries < 8; tries++)
            {
                // Нещодавні рядки не повторюються.
                var line = Fresh(templates, fit);
                ThreadGot = null; ThreadNext = null;
                var s = Expand(b, line, known);
                // A failed expansion, or text the caller's known rejects, simply costs one
                // attempt.
                if (s == null || !known(s)) continue;
                if (!Overcursed(s)) return Street(munin, Tidy(Manner.Dress(s)));
                if (spare == null)
                {
                    spare = s;
                    spareGot = ThreadGot; spareNext = ThreadNext;
                }
            }
            ThreadGot = spareGot; ThreadNext = spareNext;
            if (spare == null) return null;
            return Street(munin, Tidy(Manner.Dress(spare)));
        }

        private static string Street(bool munin, string s)
        {
            // Only Munin's text goes through Gutter.Dirty; Hugin's is returned unchanged.
            return munin ? Gutter.Dirty(s, Tone.Tier, Beast.On() && Tone.Own) : s;
        }

        // %число на початку — шанс рядка у відсотках.
        private static bool Chance(ref string line)
        {
            // "%30 text" passes 30% of the time and leaves "text". "%x" has no digits, so it
            // passes with the line unchanged. A value of 100 or more always passes.
            var s = line.TrimStart();
            if (s.Length < 2 || s[0] != '%') return true;
            var i = 1;
            var n = 0;
            while (i < s.Length && char.IsDigit(s[i])) { n = n * 10 + (s[i] - '0'); i++; }
            if (i == 1) return true;

            line = s.Substring(i).TrimStart();
            return Rng.Next(100) < n;
        }

        private static string Expand(Book b, string template, Func<string, bool> known)
        {
            var o = new System.Text.StringBuilder();
            for (var i = 0; i < template.Length;)
            {
                var open = template.IndexOf('{', i);
                if (open < 0) { o.Append(template.Substring(i)); break; }
                var close = template.IndexOf('}', open);
                // A '{' with no closing '}' ends the scan, and the rest is copied literally.
                if (close < 0) { o.Append(template.Substring(i)); break; }
                o.Append(template.Substring(i, open - i));

                var raw = template.Substring(open + 1, close - open - 1);
                var ask = raw.EndsWith("?");
                var id = ask ? raw.Substring(0, raw.Length - 1) : raw;

                List<string> list;
                if (b.Parts.TryGetValue(id, out list))
                {
                    // Необов'язкова частина може випасти.
                    if (ask && Rng.NextDouble() >= (Swears(id) ? 0.75 : Manner.Wordy)) { i = close + 1; continue; }
                    // Рядки з міткою нитки — окремо від звичайних; усі мають пасувати обстановці.
                    var all = new List<string>();
                    var fit = new List<string>();
                    Dictionary<string, string> threaded = null;
                    foreach (var raw2 in list)
                    {
                        var word = raw2;
                        if (!Tone.Take(ref word)) continue;
                        var want = TakeThread(ref word);
                        // Marked lines that don't answer the awaited mark are skipped. When
                        // nothing is awaited, every marked line stays.
                        if (want != null && ThreadWant != null && !Answers(want, ThreadWant)) continue;
                        // Inner braces are filled before the checks, so known and Fits judge the
                        // finished text.
                        word = Nested(b, word);
                        if (word == null || !known(word) || (Fits != null && !Fits(word))) continue;
                        if (want == null) fit.Add(word);
                        else
                        {
                            all.Add(word);
                            if (threaded == null) threaded = new Dictionary<string, string>();
                            threaded[word] = want;
                        }
                    }

                    // With nothing awaited, marked and plain lines form one pool. When a mark is
                    // awaited, only lines answering it are used, falling back to plain lines if
                    // none fit.
                    if (ThreadWant == null) all.AddRange(fit);
                    else if (all.Count == 0) all = fit;
                    if (Swears(id)) all = Manner.Own(all);
                    if (all.Count > 0)
                    {
                        var pick = Fresh(list, all);
                        o.Append(pick);
                        // Вибрано рядок із міткою: запам'ятовуємо, хто відповів і що далі.
                        string sent;
                        // Only the first marked pick within one template sets the thread result;
                        // later parts cannot overwrite it.
                        if (ThreadGot == null && threaded != null && threaded.TryGetValue(pick, out sent))
                        {
                            ThreadGot = FirstOf(sent);
                            // Після > — що буде далі.
                            var more = sent.IndexOf('>');
                            if (more >= 0 && more + 1 < sent.Length) ThreadNext = sent.Substring(more + 1);
                        }
                    }
                    else if (!ask) return null;
                }
                else o.Append(template.Substring(open, close - open + 1));
                i = close + 1;
            }

            return o.ToString();
        }

        private static string Tidy(string s)
        {
            // Collapses each run of spaces to one and removes spaces before punctuation or at the
            // ends. For example "well , fine  !" becomes "well, fine!". Only the space character
            // counts as a gap.
            const string Stop = ",.!?:;…";
            var o = new System.Text.StringBuilder();
            var gap = false;
            foreach (var c in s.Trim())
            {
                if (c == ' ') { gap = true; continue; }
                if (gap && o.Length > 0 && Stop.IndexOf(c) < 0) o.Append(' ');
                gap = false;
                o.Append(c);
            }

            return o.ToString();
        }
    }
}
