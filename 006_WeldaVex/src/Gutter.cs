using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // The raven speaks with a dirty mouth: spoken words swapped in, filler wedged into a pause, a grunt up front
    // and a jab at the end. Hugin: clean in the head, clean in the mouth.
    internal static class Gutter
    {
        // What words are, and what to say in their place. Only bare words — a word tangled up with a tag or a {0}
        // is left alone, because swapping it would break the line.
        internal static bool On = true;
        /// <summary>
        /// Keys are lowercase because Spoke looks words up with ToLowerInvariant; an uppercase key
        /// would never match.
        /// </summary>
        private static readonly Dictionary<string, string> Spoken = new Dictionary<string, string>
        {
            { "що", "шо" }, { "щоб", "шоб" }, { "якщо", "якшо" }, { "щось", "шось" },
            { "навіщо", "нашо" }, { "нащо", "нашо" }, { "нічого", "нічо" },
            { "тільки", "тіко" }, { "зараз", "зара" }, { "дивись", "зирь" }, { "подивись", "позирь" },
            { "ще", "ше" }, { "щоразу", "шоразу" }, { "щодня", "шодня" }, { "щоправда", "шоправда" },
            { "ніщо", "нішо" }, { "чогось", "шось" }, { "сьогодні", "сьодні" },
            { "дивися", "зирь" }, { "подивися", "позирь" }, { "звичайно", "ясне діло" },
            { "отже", "короче" }, { "трохи", "трошки" }, { "хлопче", "малий" }, { "мабуть", "мо'" },
            { "втім", "та й похуй" }, { "проте", "але" }, { "адже", "бо" }, { "однак", "але" },
        };

        // Wedges are the filler that sits inside a thought — a word, a comma, a word.
        private static readonly string[] Wedge = { "бля", "курва", "сука", "бляха", "нахуй", "курва мать", "йобана",
                                                   "бляха-муха", "сука-бля", "в пизду", "той-во", "як його",
                                                   "ну, той", "короче", "ото", "їй-бо", "холєра",
                                                   "бля, як його", "йо", "трясця", "йо-майо", "хай йому грець",
                                                   "шоб я так жив", "твою дивізію", "трясця твоїй матері",
                                                   "мать твою", "йошкін кіт", "хрін", "їбать", "до сраки" };
        // The warmer set, for a raven that likes the player: no harsh wedge in it.
        private static readonly string[] WedgeWarm = { "бля", "курва", "бляха", "йой", "той-во", "короче", "ну",
                                                       "холєра", "їй-бо", "йо-майо", "хай йому грець", "шоб я так жив",
                                                       "йошкін кіт", "братан" };
        private static readonly string[] Grunt = { "Чуєш,", "Йо,", "Та бля,", "Ну шо,", "Ото", "Короче,",
                                                   "Нє, ну", "Тю,", "Йой,", "Бля,", "Е,", "Ге,",
                                                   "Ох йо,", "Мать моя,", "Ну піздець,", "Йошкін кіт,", "Йо-майо,",
                                                   "Хай йому грець,", "Твою дивізію,", "Ну хрін з ним," };
        // Stand-ALONE jabs, poured whole — these go at the END of a line, which punctuation makes safe. Drawn only
        // when the line has an end already, so one jab per line at most.
        private static readonly string[] Curse = { "Лошара.", "От чмо.", "Тьху на тебе.", "Насеру тобі в шолом, побачиш.",
                                                   "Ото мудило.", "Ну шо за пиздець.", "Дзьобом би тебе в тім'я.",
                                                   "Тупе, як чобіт.", "Пиздець, а не воїн.", "Шоб тебе. Шоб тебе!",
                                                   "Їбанько, їй-бо.", "Мені з тебе ржачно.", "Ну ти й довбойоб, курва.",
                                                   "Сракою чую — буде біда.", "Тьху. Ссикло.", "Позорище, бля.",
                                                   "Мудозвон.", "Пень з вухами.", "Хай тебе грець.", "Йо-майо.",
                                                   "Шоб тебе підняло та гепнуло.", "Ну й лажа.", "Дурне, як сто кабанів.",
                                                   "Тьху, нездара.", "Хрін тобі, а не слава.", "Чорт лисий.",
                                                   "Ото халепа.", "Їй-бо, без мізків.", "Сто чортів тобі.",
                                                   "Твою ж дивізію.", "Мать твою за ногу.", "Охрініти.",
                                                   "Ну ти й жук.", "Позорище ходяче.", "Тьху, гнида.",
                                                   "Валенок, їй-бо.", "Лох педальний.", "Дубина стоєросова.",
                                                   "Ну ти й баклан.", "Обрубок, курва.", "Шоб тобі пусто було." };

        // The fond jabs, for the warm tiers: lines that name a friend outright.
        private static readonly string[] CurseWarm = { "Ех ти, дурне моє.", "Ну ти й кабанчик, бля.", "Йой, братан.",
                                                       "Та ну тебе, холєра.", "Свій, хоч і з прибабахом.", "Ото, курва. Ото.",
                                                       "Дурне, але моє.", "Хуйло ти моє рідне.", "Свій, хоч і довбень.",
                                                       "Ех ти, халепа ходяча.", "Горе моє, курва.", "Ну ти й жук, братан.",
                                                       "Тримайся, бляха.", "Йой, малий.", "Мій ти мудозвон.",
                                                       "Шо б я без тебе робив.", "Ну й нехай, живемо.", "Біда моя, курва, кривонога.",
                                                       "Ото ми з тобою, бля.", "Пацан, шо тут скажеш.",
                                                       "Люблю, але мовчу, сука." };

        // Hugin is practical: bookish words give way to plain ones. One word at a time, since the swapper handles
        // one word at a time.
        private static readonly Dictionary<string, string> Plainer = new Dictionary<string, string>
        {
            { "утім", "але" },      { "втім", "але" },       { "проте", "але" },
            { "однак", "але" },     { "адже", "бо" },        { "отже", "так от" },
            { "вельми", "дуже" },   { "воістину", "справді" }, { "неабияк", "дуже" },
            { "щонайменше", "хоч" }, { "доволі", "досить" },
        };

        private static readonly string[] HuginWedge = { "ну", "от", "значить", "власне", "як його", "слухай", "бач", "ага" };
        private static readonly string[] HuginGrunt = { "Ну,", "Слухай,", "Ага,", "Хм,", "Так,", "Ну от,", "Знаєш,", "Ну-ну,", "От" };

        // One jab per line, always.
        private static readonly string[] HuginJab = { "Незграба.", "Роззява.", "Недотепа.", "Генію.", "Ну ти й {бовдур|бовдурка}.",
                                                      "Ледащо.", "Ну-ну.", "Браво.", "Я записав.", "Ну ти й {йолоп|йолопка}.",
                                                      "Хто б сумнівався.", "Логічно.", "Сирота.", "Ну ти й ґава.", "Ну й вайло.",
                                                      "Мисливець року." };
        private static readonly string[] HuginJabWarm = { "Ех ти.", "Горе моє.", "Ну-ну, генію.",
                                                          "Недотепа {мій|моя}.", "Що б ти без мене робив{|ла}.",
                                                          "Чудо ти моє." };

        // Proper nouns keep their capital when a grunt is put in front of them.
        private static readonly HashSet<string> Proper = new HashSet<string> { "Одін", "Одіне", "Хугін", "Мунін", "Тор",
                                                                               "Хель", "Мідґард", "Вальгалла", "Локі",
                                                                               "Фрейя", "Тролі", "Троль", "Модер",
                                                                               "Еіктір", "Яґлут", "Бонемас",
                                                                               "Генерал" };

        // The distinctive ROOT of each wedge above: what Count tallies.
        private static readonly string[] Roots = { "курв", "сук", "хуй", "хує", "пізд", "пизд", "йоб", "їб",
                                                   "гівн", "срак", "дуп", "трясц", "холєр", "пся", "бля",
                                                   "мудак", "мудил", "чмо", "ссик" };

        // Grunts that don't accidentally match a wedge.
        private static string[] _gruntClean;
        /// <summary>
        /// Built on first use and cached, since the Grunt list never changes after load.
        /// </summary>
        private static string[] GruntClean
        {
            get
            {
                // Not locked; two threads arriving here together would each build the same list,
                // and the result would be identical.
                if (_gruntClean == null)
                {
                    List<string> l = new List<string>();
                    // Keeps only the grunts in which Count finds no root, so a line that already
                    // carries a wedge gets no second one from its opening word.
                    foreach (string s in Grunt) { if (Count(s) == 0) l.Add(s); }
                    _gruntClean = l.ToArray();
                }
                return _gruntClean;
            }
        }

        // ---------------------------------------------------------------- raven

        internal static string Dirty(string s, int tier, bool rabid)
        {
            // Off, empty, or not in the source language: the line goes back untouched, and every
            // step below may assume a non-empty string.
            if (!On || string.IsNullOrEmpty(s) || !Lang.IsSource) return s;
            // A boon is serious and a crisis is cold: the higher tiers back off. Rabid stays a full one.
            float harden = rabid ? 1f : tier >= 3 ? 0.6f : tier == 2 ? 0.8f : 1f;
            // Raises the odds of each dictionary word being swapped: full for rabid or low tiers,
            // 0.85 from tier 3 up.
            s = Swap(s, rabid || tier < 3 ? 1f : 0.85f);

            bool warmjab = tier >= 3 && !rabid;

            // Max one wedge a sentence, and none in a line that already carries two.
            int wedges = Count(s);
            // The count covers roots already in the text as well as anything added below, so a
            // line that is rude to begin with gets no more.
            if (wedges < 2)
            {
                // For example, tier 2 and not rabid gives 0.38 × 0.8 ≈ 0.30.
                if (Random.value < (rabid ? 0.70f : 0.38f * harden))
                {
                    string w = Wedged(s, warmjab ? WedgeWarm : Wedge);
                    // Wedged returns null for short lines; the count only goes up when a wedge
                    // really went in.
                    if (w != null) { s = w; wedges++; }
                }
            }
            if (Random.value < 0.16f * harden)
            {
                // A grunt that already has a wedge root is two in a row, so a wedged line only gets a clean one.
                s = Grunted(s, wedges < 2 ? Grunt : GruntClean);
                // Recounted rather than incremented, because a grunt from the full pool may carry
                // zero, one or more roots.
                wedges = Count(s);
            }
            if (wedges < 2)
            {
                // Ends guarantees the jab follows finished punctuation; the length cap keeps long
                // lines from growing further.
                if (Random.value < (rabid ? 0.25f : 0.13f * harden) && Ends(s) && s.Length < 120)
                {
                    s = s + " " + Pick(warmjab ? CurseWarm : Curse);
                }
            }
            return s;
        }

        // ---------------------------------------------------------------- Hugin

        internal static string Plain(string s, int tier)
        {
            // Same guard as Dirty; Hugin only ever swaps with Plainer, never with Spoken.
            if (!On || string.IsNullOrEmpty(s) || !Lang.IsSource) return s;
            s = Swap(s, 1f, Plainer);
            if (Random.value < 0.12f)
            {
                string w = Wedged(s, HuginWedge);
                // Each embellishment returns early, so Hugin adds at most one of wedge, grunt or
                // jab to a line.
                if (w != null) return w;
            }
            if (Random.value < 0.10f) return Grunted(s, HuginGrunt);
            // Questions are skipped so that a jab never answers one; LastWords > 2 leaves short
            // notifications alone.
            if (Random.value < (tier >= 3 ? 0.05f : 0.09f) && Ends(s) && !s.EndsWith("?") && s.Length < 110
                && LastWords(s) > 2)
            {
                // A three-word line is a notification, not a voice to heckle.
                return s + " " + Pick(tier >= 3 ? HuginJabWarm : HuginJab);
            }
            return s;
        }

        /// <summary>
        /// For example, "Ну ти й {бовдур|бовдурка}." counts 4: three words, plus the tag as a
        /// fourth.
        /// </summary>
        private static int LastWords(string s)
        {
            // The last sentence only; a {tag} counts as one word.
            int end = s.Length - 1; while (end > 0 && ".!?…".IndexOf(s[end]) >= 0) end--;
            // Trailing stops are stepped past first, so the search finds the stop that opens the
            // last sentence; +1 turns "not found" (-1) into index 0.
            int from = s.LastIndexOfAny(new char[] { '.', '!', '?', '…' }, end) + 1, words = 0, tag = 0;
            bool inWord = false;
            for (int i = from; i <= end; i++)
            {
                char c = s[i];
                // An opening brace starts a word of its own unless it is glued to letters before
                // it.
                if (c == '{') { tag++; if (!inWord) words++; inWord = true; }
                else if (c == '}') { if (tag > 0) tag--; }
                else if (tag <= 0)
                {
                    // The apostrophe counts as a letter, so "мо'" and "п'ять" each count as one
                    // word.
                    bool letter = char.IsLetter(c) || c == '\'';
                    if (letter && !inWord) words++;
                    inWord = letter;
                }
            }
            return words;
        }

        // Whole words only: a swap inside "його" is no help to read.
        private static string Swap(string s, float chance) { return Swap(s, chance, Spoken); }
        private static string Swap(string s, float chance, Dictionary<string, string> words)
        {
            StringBuilder b = new StringBuilder(s.Length + 8);
            StringBuilder word = new StringBuilder();
            int tag = 0;
            for (int i = 0; i <= s.Length; i++)
            {
                char c = i < s.Length ? s[i] : ' ';
                // Letters inside a {tag} are never collected into a word, so neither placeholders
                // nor plural choices change.
                if (tag == 0 && (char.IsLetter(c) || c == '\'' || c == '’')) { word.Append(c); continue; }
                if (word.Length > 0) { b.Append(Spoke(word.ToString(), chance, words)); word.Length = 0; }
                if (i == s.Length) break;
                // Only a closing brace with an open tag lowers the depth, so a stray '}' cannot
                // push it below zero.
                if (c == '{') tag++; else if (c == '}' && tag > 0) tag--;   // nothing inside a tag is ever swapped
                b.Append(c);
            }
            return b.ToString();
        }

        // True when the word starting at `from` is the last one of its clause (or of the line).
        private static bool LastWordAfter(string s, int from)
        {
            int i = from;
            while (i < s.Length && (char.IsLetter(s[i]) || s[i] == '\'' || s[i] == '\u2019' || s[i] == '-')) i++;
            // A hyphenated word counts as a single word here.
            return i >= s.Length || ".!?…".IndexOf(s[i]) >= 0;   // «,» is no stop, so a wedge never lands BEFORE the clause dies
        }

        private static string Spoke(string w, float chance, Dictionary<string, string> words)
        {
            string r;
            // Words that have no entry, and entries that lose the roll, come back exactly as they
            // went in.
            if (!words.TryGetValue(w.ToLowerInvariant(), out r) || Random.value > chance) return w;
            // Length > 1 keeps a capitalised one-letter word from reading as shouting.
            if (w == w.ToUpperInvariant() && w.Length > 1) return r.ToUpperInvariant();   // a shouted line must stay shouting
            // Title case passes over: "Зараз" becomes "Зара".
            return char.IsUpper(w[0]) ? char.ToUpperInvariant(r[0]) + r.Substring(1) : r;
        }

        // ---- the mechanics

        // The tic goes at a space between two words, never inside a tag and never before the last word of a
        // clause. null when the line is too short for it.
        private static string Wedged(string s, string[] pool)
        {
            List<int> clean = new List<int>();
            int tag = 0, words = 0; bool inWord = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{') { tag++; inWord = false; continue; }
                if (c == '}') { if (tag > 0) tag--; continue; }
                if (tag > 0) continue;
                bool letter = char.IsLetter(c);
                if (letter && !inWord) words++;
                inWord = letter;
                // A pause is a single space between letters on both sides, outside a tag, and not
                // followed by the last word of its clause.
                if (c == ' ' && i > 0 && char.IsLetter(s[i - 1]) && i + 1 < s.Length && char.IsLetter(s[i + 1])
                    && words >= 1 && !LastWordAfter(s, i + 1)) clean.Add(i);
            }
            // Needs at least five words and three usable pauses; below that the wedge would crowd
            // the line.
            if (words < 5 || clean.Count < 3) return null;

            // Early-weighted: only the first half of the pauses is drawn from.
            int at = clean[Random.Range(0, Mathf.Max(1, clean.Count / 2))];
            string tic = pool[Random.Range(0, pool.Length)];
            if (IsShouted(s)) tic = tic.ToUpperInvariant();
            // The split happens at the space itself: "a b" becomes "a, tic, b", because the space
            // stays at the front of the tail.
            return s.Substring(0, at) + ", " + tic + "," + s.Substring(at);
        }

        private static string Grunted(string s, string[] pool)
        {
            // Needs an uppercase opening letter, since that letter is lowered below; a shouted
            // line takes no grunt at all.
            if (s.Length < 2 || !char.IsUpper(s[0]) || IsShouted(s)) return s;

            string pre = Pick(pool);
            // Trimming the comma lets "Ну шо" match a line that opens "Ну шо?" just as well as "Ну
            // шо,".
            if (s.StartsWith(pre.TrimEnd(','), System.StringComparison.Ordinal)) return s;

            // A line that already opens on a tic doesn't get a second one prefixed.
            string head = s.Substring(0, System.Math.Min(s.Length, 6));
            // Looks at up to six characters only, enough for the longest prefix tested ("Курва").
            if (head.StartsWith("Ох") || head.StartsWith("Ну") || head.StartsWith("Ха") || head.StartsWith("Е")
                || head.StartsWith("Курва") || head.StartsWith("Тьху") || head.StartsWith("Бля")
                || head.StartsWith("Чуєш") || head.StartsWith("Та ") || head.StartsWith("Йо")
                || head.StartsWith("Шо") || head.StartsWith("Слух") || head.StartsWith("Хм")
                || head.StartsWith("Ага") || head.StartsWith("От") || head.StartsWith("Так")) return s;

            int cut = 0;
            while (cut < s.Length && char.IsLetter(s[cut])) cut++;
            string first = s.Substring(0, cut);
            // A proper noun keeps its capital after the grunt: "Чуєш, Одін ...".
            if (Proper.Contains(first)) return pre + " " + s;

            return pre + " " + char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        private static bool Ends(string s)
        {
            // Assumes a non-empty string; both callers have already returned on empty input.
            char c = s[s.Length - 1];
            return c == '.' || c == '!' || c == '?' || c == '…';
        }

        // A line the raven shouts gets its tic shouted too.
        private static bool IsShouted(string s)
        {
            int up = 0, lo = 0;
            foreach (char c in s)
            {
                if (char.IsUpper(c)) up++;
                else if (char.IsLower(c)) lo++;
            }
            // For example, 8 uppercase and 3 lowercase counts as shouted, while 8 and 5 does not.
            return up > 6 && up > lo * 2;
        }

        internal static int Count(string s)
        {
            int n = 0;
            string p = Patterns.Plain(s);
            foreach (string root in Roots)
            {
                int at = p.IndexOf(root, System.StringComparison.Ordinal);
                // Searching goes on past the end of each match, so overlapping hits of one root
                // are counted once, but different roots may count the same spot twice.
                while (at >= 0) { n++; at = p.IndexOf(root, at + root.Length, System.StringComparison.Ordinal); }
            }
            return n;
        }

        // Uniform via [Random.Range(0, n)], whatever the list's length.
        private static string Pick(string[] a) { return a[Random.Range(0, a.Length)]; }
    }
}
