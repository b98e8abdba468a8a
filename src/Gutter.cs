/*
 * Rewrites dialogue lines into a rough spoken voice, only when On and Lang.IsSource. Dirty swaps
 * words from Spoken, may wedge an interjection mid-line and may put an opener first. For some
 * moods it may also add a tag-on. Tier, rabid and LineMood.Now set the odds and pools. Plain does
 * the milder version with Plainer and the Hugin pools, plus a tail-jab limited by the shared
 * _jabNext. Every helper skips {a|b} choice blocks, so choice text is never swapped or split.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace WeldaVex
{
    internal static class Gutter
    {
        // The bird has a voice
        internal static bool On = true;

        // Spoken replacements (no wedges, no grunts - those are separate below)
        static readonly Dictionary<string, string> Spoken = new Dictionary<string, string>
        {
            { "що", "шо" }, { "щоб", "шоб" }, { "якщо", "якшо" }, { "щось", "шось" },
            { "навіщо", "нашо" }, { "нащо", "нашо" }, { "нічого", "нічо" }, { "тільки", "тіко" },
            { "зараз", "зара" }, { "дивись", "зирь" }, { "подивись", "позирь" }, { "ще", "ше" },
            { "щоразу", "шоразу" }, { "щодня", "шодня" }, { "щоправда", "шоправда" }, { "ніщо", "нішо" },
            { "чогось", "шось" }, { "сьогодні", "сьодні" }, { "дивися", "зирь" }, { "подивися", "позирь" },
            { "звичайно", "ясне діло" }, { "отже", "короче" }, { "трохи", "трошки" },
            { "хлопче", "малий" }, { "мабуть", "мо'" }, { "втім", "та й похуй" }, { "проте", "але" },
            { "адже", "бо" }, { "однак", "але" }
        };

        // Mid-sentence insertions
        static readonly string[] Wedge = { "бля", "курва", "сука", "бляха", "курва мать", "бляха-муха", "сука-бля", "той-во", "як його", "ну, той", "короче", "ото", "їй-бо", "холєра", "бля, як його", "йо", "трясця", "йо-майо", "хай йому грець", "шоб я так жив", "твою дивізію", "мать твою", "йошкін кіт", "йоб твою мать" };

        // Tier 3 warm pool
        static readonly string[] WedgeWarm = { "бля", "курва", "бляха", "йой", "той-во", "короче", "ну", "холєра", "їй-бо", "йо-майо", "хай йому грець", "шоб я так жив", "йошкін кіт", "братан" };

        // Openers
        static readonly string[] Grunt = { "Чуєш,", "Йо,", "Та бля,", "Ну шо,", "Ото", "Короче,", "Нє, ну", "Тю,", "Йой,", "Бля,", "Е,", "Ге,", "Ох йо,", "Мать моя,", "Ну піздець,", "Йошкін кіт,", "Йо-майо,", "Хай йому грець,", "Твою дивізію,", "Ну хрін з ним," };

        // Sentence tag-ons
        static readonly string[] Curse = { "Лошара.", "От чмо.", "Тьху на тебе.", "Насеру тобі в шолом, побачиш.", "Ото мудило.", "Ну шо за пиздець.", "Дзьобом би тебе в тім'я.", "Тупе, як чобіт.", "Пиздець, а не воїн.", "Шоб тебе. Шоб тебе!", "Їбанько, їй-бо.", "Мені з тебе ржачно.", "Ну ти й довбойоб, курва.", "Сракою чую — буде біда.", "Тьху. Ссикло.", "Позорище, бля.", "Мудозвон.", "Пень з вухами.", "Ну його в пизду.", "Та ну нахуй.", "До сраки таке.", "Їбать-копать.", "Хай тебе грець.", "Йо-майо.", "Шоб тебе підняло та гепнуло.", "Ну й лажа.", "Дурне, як сто кабанів.", "Тьху, нездара.", "Хрін тобі, а не слава.", "Чорт лисий.", "Ото халепа.", "Їй-бо, без мізків.", "Сто чортів тобі.", "Твою ж дивізію.", "Мать твою за ногу.", "Охрініти.", "Ну ти й жук.", "Позорище ходяче.", "Тьху, гнида.", "Валенок, їй-бо.", "Лох педальний.", "Дубина стоєросова.", "Ну ти й баклан.", "Обрубок, курва.", "Шоб тобі пусто було." };
        // impersonal tag-ons / tier 3 warm
        static readonly string[] CurseCry = { "Ну шо за пиздець.", "Ну його в пизду.", "Та ну нахуй.", "До сраки таке.", "Їбать-копать.", "Йо-майо.", "Ну й лажа.", "Твою ж дивізію.", "Охрініти.", "Ото халепа.", "Сракою чую — буде біда." };
        static readonly string[] CurseWarm = { "Ех ти, дурне моє.", "Ну ти й кабанчик, бля.", "Йой, братан.", "Та ну тебе, холєра.", "Свій, хоч і з прибабахом.", "Ото, курва. Ото.", "Дурне, але моє.", "Хуйло ти моє рідне.", "Свій, хоч і довбень.", "Ех ти, халепа ходяча.", "Горе моє, курва.", "Ну ти й жук, братан.", "Тримайся, бляха.", "Йой, малий.", "Мій ти мудозвон.", "Шо б я без тебе робив.", "Ну й нехай, живемо.", "Біда моя, курва, кривонога.", "Ото ми з тобою, бля.", "Пацан, шо тут скажеш.", "Люблю, але мовчу, сука." };

        // Plain-speech replacements
        static readonly Dictionary<string, string> Plainer = new Dictionary<string, string>
        {
            { "утім", "але" }, { "втім", "але" }, { "проте", "але" }, { "однак", "але" }, { "адже", "бо" }, { "отже", "так от" },
            { "вельми", "дуже" }, { "воістину", "справді" }, { "неабияк", "дуже" }, { "щонайменше", "хоч" }, { "доволі", "досить" }
        };

        internal static string Dirty(string s, int tier, bool rabid)
        {
            if (!On || string.IsNullOrEmpty(s) || !Lang.IsSource) return s;
            // Scales most odds: 1 when rabid, 0.6 for tier 3 and up, 0.8 for tier 2, 1 below that.
            float a = rabid ? 1f : tier >= 3 ? 0.6f : tier == 2 ? 0.8f : 1f;
            s = Swap(s, rabid || tier < 3 ? 1f : 0.85f); // warm tier swaps a little less often

            bool warm = tier >= 3 && !rabid;
            // Wedge only into lines with few swears; grunt with a clean opener when the line already swears.
            int tags = Count(s);
            if (tags < (rabid ? 2 : 1))
                if (UnityEngine.Random.value < (rabid ? 0.7f : 0.38f * a))
                {
                    string w = Wedged(s, warm ? WedgeWarm : Wedge);
                    // Wedged gives null for short lines. A successful wedge is counted as one
                    // swear without recounting.
                    if (w != null) { s = w; tags++; }
                }
            // An opener comes with chance 0.16 × a. A line with two or more swears only gets a
            // GruntClean opener, and the swears are then recounted.
            if (UnityEngine.Random.value < 0.16f * a) { s = Grunted(s, tags < 2 ? Grunt : GruntClean); tags = Count(s); }
            int mood = LineMood.Now;
            // Only mood 1 (cry) or mood 0 (pitiful) can add a tag-on. Pitiful halves the chance:
            // tier 2 gives 0.13 × 0.8 × 0.5 = 0.052. Warm lines draw from CurseWarm, cry lines
            // from Curse and pitiful lines from CurseCry.
            bool cry = mood == 1, pitiful = mood == 0;
            if (cry || pitiful)
                if (tags < 2 && !Patterns.LastSentenceSwears(s))
                    if (UnityEngine.Random.value < (rabid ? 0.25f : 0.13f * a) * (cry ? 1f : 0.5f))
                        if (Ends(s) && s.Length < 120) s = s + " " + Pick(warm ? CurseWarm : cry ? Curse : CurseCry);
            return s;
        }

        internal static string Plain(string s, int tier)
        {
            if (!On || string.IsNullOrEmpty(s) || !Lang.IsSource) return s;
            // Every Plainer word is replaced, since the chance is 1.
            s = Swap(s, 1f, Plainer);
            int mood = LineMood.Now;
            if (mood == 4) return s; // mood 4: no flourishes
            // When Wedged returns null, the line falls through to the opener roll.
            if (UnityEngine.Random.value < 0.12f) { string w = Wedged(s, HuginWedge); if (w != null) return w; }
            // Returns here even when Grunted leaves the line unchanged.
            if (UnityEngine.Random.value < 0.1f) return Grunted(s, HuginGrunt);
            // The jab needs mood 1, an expired cooldown and a roll of 0.08 (tier 3+) or 0.15. The
            // line must end in punctuation other than ?, stay under 110 characters and have more
            // than two words in its last sentence.
            if (mood == 1 && UnityEngine.Time.time >= _jabNext)
                if (UnityEngine.Random.value < (tier >= 3 ? 0.08f : 0.15f))
                    if (Ends(s) && !s.EndsWith("?") && s.Length < 110 && LastWords(s) > 2)
                    {
                        _jabNext = UnityEngine.Time.time + 120f; // Do not nag
                        return s + " " + Pick(tier >= 3 ? HuginJabWarm : HuginJab);
                    }
            return s;
        }

        // Words in the last sentence; a {a|b} choice counts as one word.
        static int LastWords(string s)
        {
            // Trailing terminators are skipped first. Counting starts after the previous
            // terminator, or at 0 when there is none. "Ну от. Ти {мій|моя} друг!" gives 3.
            int end = s.Length - 1, n = 0, blocks = 0; bool gap = false;
            for (; end > 0 && ".!?…".IndexOf(s[end]) >= 0; end--) { }
            for (int j = s.LastIndexOfAny(new char[] { '.', '!', '?', '…' }, end) + 1; j <= end; j++)
            {
                char c = s[j];
                if (c == '{') { blocks++; if (!gap) n++; gap = true; }
                else if (c == '}') { if (blocks > 0) blocks--; }
                else if (blocks == 0) { bool w = char.IsLetter(c) || c == '\''; if (w && !gap) n++; gap = w; }
            }
            return n;
        }

        static string Swap(string s, float chance) { return Swap(s, chance, Spoken); }
        static string Swap(string s, float chance, Dictionary<string, string> words)
        {
            StringBuilder sb = new StringBuilder(s.Length + 8), word = new StringBuilder();
            int blocks = 0;
            // The loop runs one step past the end with a sentinel space, so the last word is
            // flushed; the break keeps the sentinel out of the result.
            for (int i = 0; i <= s.Length; i++)
            {
                char c = i < s.Length ? s[i] : ' ';
                // Both apostrophe forms are part of a word, but a hyphen is not, so each half of a
                // hyphenated word is looked up on its own.
                if (blocks == 0 && (char.IsLetter(c) || c == '\'' || c == '’')) { word.Append(c); continue; }
                if (word.Length > 0) { sb.Append(Spoke(word.ToString(), chance, words)); word.Length = 0; }
                if (i == s.Length) break;
                if (c == '{') blocks++; else if (c == '}' && blocks > 0) blocks--; // choice block, not a word
                sb.Append(c);
            }
            return sb.ToString();
        }

        // True when the word starting at 'from' is the last of its sentence.
        static bool LastWordAfter(string s, int from)
        {
            // Here a hyphen does count as part of the word.
            int j = from;
            for (; j < s.Length && (char.IsLetter(s[j]) || s[j] == '\'' || s[j] == '’' || s[j] == '-'); j++) { }
            return j >= s.Length || ".!?…".IndexOf(s[j]) >= 0;
        }

        static string Spoke(string w, float chance, Dictionary<string, string> words)
        {
            string rep;
            // chance gates each replacement
            if (!words.TryGetValue(w.ToLowerInvariant(), out rep) || UnityEngine.Random.value > chance) return w;
            // "ЩО" becomes "ШО", "Що" becomes "Шо", and a lowercase word takes the replacement as
            // written.
            if (w == w.ToUpperInvariant() && w.Length > 1) return rep.ToUpperInvariant();
            if (char.IsUpper(w[0])) return char.ToUpperInvariant(rep[0]) + rep.Substring(1);
            return rep;
        }

        static string Wedged(string s, string[] pool)
        {
            List<int> gaps = new List<int>();
            int blocks = 0, words = 0; bool gap = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{') { blocks++; gap = false; continue; }
                if (c == '}') { if (blocks > 0) blocks--; continue; }
                if (blocks > 0) continue;
                bool letter = char.IsLetter(c);
                if (letter && !gap) words++;
                gap = letter;
                // A gap is a space between two letters after at least one word. It must not sit
                // before the last word of a sentence, after a NoWedgeAfter word or before a
                // NoWedgeBefore word.
                if (c == ' ' && i > 0 && char.IsLetter(s[i - 1]) && i + 1 < s.Length && char.IsLetter(s[i + 1])
                    && words >= 1 && !LastWordAfter(s, i + 1)
                    && !NoWedgeAfter.Contains(WordBefore(s, i).ToLowerInvariant()) && !NoWedgeBefore.Contains(WordAt(s, i + 1).ToLowerInvariant()))
                    gaps.Add(i);
            }
            // Needs at least five words and three gaps.
            if (words < 5 || gaps.Count < 3) return null;
            // Only the first half of the gaps is used: six gaps allow indices 0 to 2.
            int at = gaps[UnityEngine.Random.Range(0, Math.Max(1, gaps.Count / 2))];
            string w = pool[UnityEngine.Random.Range(0, pool.Length)];
            if (IsShouted(s)) w = w.ToUpperInvariant();
            // The gap's space stays after the second comma, so "a b" becomes "a, w, b".
            return s.Substring(0, at) + ", " + w + "," + s.Substring(at);
        }

        static string WordBefore(string s, int i)
        {
            int j = i;
            for (; j > 0 && (char.IsLetter(s[j - 1]) || s[j - 1] == '\'' || s[j - 1] == '’'); j--) { }
            return s.Substring(j, i - j);
        }

        static string WordAt(string s, int i)
        {
            int j = i;
            for (; j < s.Length && (char.IsLetter(s[j]) || s[j] == '\'' || s[j] == '’'); j++) { }
            return s.Substring(i, j - i);
        }

        // Grunts: an opener put before the line. Never on a shouted line, never on a
        // line that already opens with the same or another interjection.
        static string Grunted(string s, string[] pool)
        {
            // Lines that are short, shouted or open with something other than an uppercase letter
            // are left alone.
            if (s.Length < 2 || !char.IsUpper(s[0]) || IsShouted(s)) return s;
            string pick = Pick(pool);
            // The pick's trailing comma is ignored, so "Йо," blocks a line that already starts
            // "Йо".
            if (s.StartsWith(pick.TrimEnd(','), StringComparison.Ordinal)) return s;
            string head = s.Substring(0, Math.Min(s.Length, 6));
            if (head.StartsWith("Ох") || head.StartsWith("Ну") || head.StartsWith("Ха")
                || head.StartsWith("Е") || head.StartsWith("Курва") || head.StartsWith("Тьху")
                || head.StartsWith("Бля") || head.StartsWith("Чуєш") || head.StartsWith("Та ")
                || head.StartsWith("Йо") || head.StartsWith("Шо") || head.StartsWith("Слух") || head.StartsWith("Хм")
                || head.StartsWith("Ага") || head.StartsWith("От") || head.StartsWith("Так")) return s;
            // The first word keeps its capital only when it is in Proper; otherwise its first
            // letter is lowercased after the opener.
            int wl = 0; while (wl < s.Length && char.IsLetter(s[wl])) wl++;
            string word = s.Substring(0, wl);
            if (Proper.Contains(word)) return pick + " " + s;
            return pick + " " + char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        static bool Ends(string s) { char c = s[s.Length - 1]; return c == '.' || c == '!' || c == '?' || c == '…'; }
        /// <summary>
        /// Shouted means more than 6 uppercase letters and more than twice as many uppercase as
        /// lowercase.
        /// </summary>
        static bool IsShouted(string s)
        {
            int u = 0, l = 0;
            foreach (char c in s) { if (char.IsUpper(c)) u++; else if (char.IsLower(c)) l++; }
            return u > 6 && u > l * 2;
        }

        /// <summary>
        /// Each root's occurrences are counted in Patterns.Plain(s) ordinally, and one word can
        /// match several roots.
        /// </summary>
        internal static int Count(string s)
        {
            int n = 0;
            string f = Patterns.Plain(s);
            foreach (string r in Roots)
            {
                int i = f.IndexOf(r, StringComparison.Ordinal);
                while (i >= 0) { n++; i = f.IndexOf(r, i + r.Length, StringComparison.Ordinal); }
            }
            return n;
        }

        // Swear roots counted by Count.
        static readonly string[] Roots = { "курв", "сук", "хуй", "хує", "пізд", "пизд", "йоб", "їб", "гівн", "срак", "дуп", "трясц", "холєр", "пся", "бля", "мудак", "мудил", "чмо", "ссик" };
        /// <summary>
        /// Range excludes its upper bound, so any element can be picked; the array must not be
        /// empty.
        /// </summary>
        static string Pick(string[] a) { return a[UnityEngine.Random.Range(0, a.Length)]; }

        static readonly System.Collections.Generic.HashSet<string> NoWedgeAfter = new System.Collections.Generic.HashSet<string> { "в", "у", "на", "з", "із", "зі", "зо", "до", "від", "од", "по", "за", "під", "над", "без", "для", "про", "через", "біля", "коло", "при", "між", "перед", "після", "крізь", "серед", "попри", "не", "ні", "ані", "і", "й", "та", "чи", "або", "що", "шо", "щоб", "шоб", "якщо", "якшо", "бо", "аби", "хоч", "хоча", "який", "яка", "яке", "які", "свій", "своя", "своє", "свої", "мій", "моя", "твій", "твоя", "твоє", "твої", "цей", "ця", "це", "ці", "той", "те", "ті", "дуже", "так", "такий", "така", "таке", "такі" };
        static readonly System.Collections.Generic.HashSet<string> NoWedgeBefore = new System.Collections.Generic.HashSet<string> { "ж", "же", "б", "би", "то", "от", "ото", "ся", "собі" };
        static readonly System.Collections.Generic.HashSet<string> Proper = new System.Collections.Generic.HashSet<string> { "Одін", "Одіне", "Хугін", "Мунін", "Тор", "Хель", "Мідґард", "Вальгалла", "Локі", "Фрейя", "Тролі", "Троль", "Модер", "Еіктір", "Яґлут", "Бонемас", "Генерал" };

        // Thought-wedges - Hugin (tier 1)
        static readonly string[] HuginWedge = { "ну", "от", "значить", "власне", "як його", "слухай", "бач", "ага" };
        // Openers - Hugin (tier 1)
        static readonly string[] HuginGrunt = { "Ну,", "Слухай,", "Ага,", "Хм,", "Так,", "Ну от,", "Знаєш,", "Ну-ну,", "От" };
        static readonly string[] HuginJabWarm = { "Ех ти.", "Горе моє.", "Ну-ну, генію.", "Недотепа {мій|моя}.", "Що б ти без мене роби{в|ла}.", "Чудо ти моє." };

        // Tail-jabs - Hugin (tier 1)
        static readonly string[] HuginJab = { "Незграба.", "Роззява.", "Недотепа.", "Генію.", "Ну ти й {бовдур|бовдурка}.", "Ну ти й {йолоп|йолопка}.", "Ну ти й диво.", "Ну й руки.", "Талант.", "Майстер.", "Ну хто так робить?" };
        /// <summary>
        /// Time.time before which Plain adds no jab; one value is shared by all lines and starts at
        /// 0.
        /// </summary>
        static float _jabNext;

        static string[] _gruntClean;

        // Openers without swear roots, built on first use
        static string[] GruntClean
        {
            get
            {
                // Built once from the Grunt openers whose Count is zero, then cached.
                if (_gruntClean == null)
                {
                    List<string> clean = new List<string>();
                    foreach (string g in Grunt)
                        if (Count(g) == 0) clean.Add(g);
                    _gruntClean = clean.ToArray();
                }
                return _gruntClean;
            }
        }
    }
}
