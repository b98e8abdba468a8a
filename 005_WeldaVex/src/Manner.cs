/*
 * Derives a fixed speaking manner from an integer code and applies it to text lines. Use hashes
 * the code once and splits the result into a wordiness band, a call, an opening habit and a
 * closing habit, and stores them in static fields that Own and Dress read later. A negative code,
 * or Clear, switches the manner off. Own thins Munin's pool of lines by a hash of each line mixed
 * with the seed. Dress may swap a sentence-opening "{name}," for the call and may add one habit.
 * Describe runs Use on a saved copy of the state to build a report, then restores it.
 */
using System;
using System.Collections.Generic;

namespace WeldaVex
{
    // The raven's manner: how wordy it is, what it calls its hearer, and one opening and one closing habit.
    // All of it is chosen once from a code and laid over some of its lines.
    internal static class Manner
    {
        /// <summary>
        /// Describe turns Wordy back into a label by its exact index in this array, so this array
        /// and the bands list there must keep the same count and order.
        /// </summary>
        private static readonly double[] Wordiness = { 0.30, 0.50, 0.72 };
        /// <summary>
        /// Index 0 is null in every table and means "none"; Use picks 0 to switch a habit off, and
        /// Dress and Describe test for index 0 before reading. A {a|b} pair is used whole, and Cap
        /// capitalises each choice.
        /// </summary>
        private static readonly string[] HuginCalls =
            { null, "{друже|подруго}", "{господарю|господине}", "{мандрівнику|мандрівнице}", "{юначе|дівчино}",
              "{вікінгу|войовнице}", "{учню|ученице}", "{голубе|голубко}", "{шукачу|шукачко}", "сонечко",
              "дитя Мідґарду", "недотепо", "{розумнику|розумнице}", "{героє|героїне}", "бідолахо" };
        private static readonly string[] MuninCalls =
            { null, "{малий|мала}", "{смертний|смертна}", "мішку з кістками", "{дурню|дурепо}", "вояко", "бевзю",
              "йолопе", "довбню", "{гівнюче|гівнючко}", "{засранцю|засранко}", "{телепню|телепко}", "{придурку|придурко}",
              "падлюко", "{шмаркачу|шмаркачко}", "хробаку", "скнаро", "ледащо", "{сучий сину|суча доню}",
              "покидьку", "харчу ходячий" };
        private static readonly string[] HuginOpen =
            { null, "Хм.", "Що ж.", "Ну-ну.", "Отже.", "Слухай.", "Отож.", "Гм-гм." };
        private static readonly string[] MuninOpen =
            { null, "Слухай.", "Ха.", "Ну.", "Е.", "Курва.", "Тьху.", "Ох ти ж.", "Бляха." };
        private static readonly string[] HuginEnd =
            { null, "Запиши це.", "Кра.", "Так-то.", "Отак.", "Повір мені.", "Мудро, правда?", "Не сперечайся.", "Отакої." };
        private static readonly string[] MuninEnd =
            { null, "Ото.", "Тьху.", "Я сказав.", "Кар!", "І крапка.", "Бля.", "От гівно.", "Нахер.", "Ось так, курва." };
        private static readonly char[] Stops = { '.', '!', '?', '…' };
        internal static double Wordy = 0.5;
        internal static bool Active;
        private static int _call, _open, _end;
        private static uint _seed;
        private static bool _munin, _address;

        internal static void Use(int code, bool munin, bool address)
        {
            Active = code >= 0;
            if (!Active) { Wordy = 0.5; return; }                  // about even; no hand of its own
            // Scrambles the code with multiplies and shifts, so neighbouring codes give unrelated
            // manners while the same code always gives the same one.
            uint r = (uint)code * 2654435761u; r ^= r >> 13; r *= 1540483477u; r ^= r >> 15;
            Wordy = Wordiness[r % Wordiness.Length];
            uint d = r / (uint)Wordiness.Length;
            int n = (munin ? MuninCalls : HuginCalls).Length;
            // One d in four gives no call; otherwise d / 4 picks among the n - 1 non-null entries.
            // For example, d = 9 and n = 15 give 9 % 4 = 1, so the call is 1 + (2 % 14) = 3.
            _call = d % 4 == 0 ? 0 : 1 + (int)(d / 4 % (uint)(n - 1));
            // Drops the part of d already spent on the wordiness band and the call, so the opening
            // and closing picks come from other parts of the hash.
            d /= (uint)(4 * n);
            _open = (int)(d % (uint)(munin ? MuninOpen : HuginOpen).Length);
            d /= 16;
            _end = (int)(d % (uint)(munin ? MuninEnd : HuginEnd).Length);
            _seed = r >> 12;
            _munin = munin;
            _address = address;
        }

        internal static void Clear() { Active = false; Wordy = 0.5; }

        // Munin keeps about half of a larger pool of lines, always the same half for the same seed.
        internal static List<string> Own(List<string> fit)
        {
            // Only Munin thins its lines, and only pools of four or more; each line is kept by one
            // hash bit.
            if (!Active || !_munin || fit.Count < 4) return fit;
            var kept = new List<string>(fit.Count);
            foreach (string line in fit)
                if (((Hash(line) ^ _seed) & 1u) == 0u) kept.Add(line);
            // If fewer than two lines survive, the whole pool is used, so a small pool never
            // shrinks to one line or none.
            return kept.Count < 2 ? fit : kept;
        }

        // Half the time a leading "{name}," becomes the raven's own call; sometimes an opening or closing habit is added.
        internal static string Dress(string s)
        {
            if (!Active || string.IsNullOrEmpty(s)) return s;
            if (_address && _call > 0 && UnityEngine.Random.value < 0.5f)
            {
                int at = Called(s);
                if (at >= 0)
                {
                    string call = (_munin ? MuninCalls : HuginCalls)[_call];
                    // s[at - 2] is the mark before the space, so a call that starts a new sentence
                    // is capitalised.
                    if (at >= 2 && ".!?".IndexOf(s[at - 2]) >= 0) call = Cap(call);
                    // Adding 6 skips "{name}" but keeps its comma, so the call stays followed by
                    // ",".
                    s = s.Substring(0, at) + call + s.Substring(at + 6);
                }
            }
            // One roll serves both habits: below 0.1 adds an opening and 0.1 to 0.27 adds a
            // closing, so a line never gets both.
            float roll = UnityEngine.Random.value;
            string open = _open > 0 ? (_munin ? MuninOpen : HuginOpen)[_open] : null;
            string end = _end > 0 ? (_munin ? MuninEnd : HuginEnd)[_end] : null;
            // The dot is trimmed so a line that already starts with the habit word, followed by
            // any mark, is left alone.
            if (open != null && roll < 0.1f && !s.StartsWith(open.TrimEnd('.'), StringComparison.Ordinal) && !ShortFirst(s) && Fits(open, s))
                return open + " " + Up(s);
            if (end != null && roll >= 0.1f && roll < 0.27f && !s.EndsWith(end, StringComparison.Ordinal) && !ShortLast(s) && Fits(end, s))
                return s + " " + end;
            return s;
        }

        // A swearing habit never joins a line that already swears.
        private static bool Fits(string habit, string line) => !Patterns.SwearsIn(habit) || !Patterns.SwearsIn(line);

        // The first "{name}," that opens a sentence and is not followed by a short epithet of its own.
        private static int Called(string s)
        {
            for (int i = s.IndexOf("{name},", StringComparison.Ordinal); i >= 0; i = s.IndexOf("{name},", i + 1, StringComparison.Ordinal))
                if (i == 0 || i >= 2 && s[i - 1] == ' ' && ",.!?".IndexOf(s[i - 2]) >= 0)
                    if (!Epithet(s, i + 7)) return i;
            return -1;
        }

        private static bool Epithet(string s, int from)
        {
            int comma = s.IndexOf(',', from);
            int stop = s.IndexOfAny(Stops, from);
            // The text right after "{name}," counts as an epithet when a comma comes before any
            // stop mark and the words up to it number five or fewer.
            return comma > from && (stop < 0 || comma < stop) && Words(s, from, comma) <= 5;
        }

        private static bool ShortFirst(string s)
        {
            int stop = s.IndexOfAny(Stops);
            // The first sentence is "short" at two words or fewer, but only when more text follows
            // its stop mark.
            return stop > 0 && stop < s.Length - 1 && Words(s, 0, stop) <= 2;
        }

        private static bool ShortLast(string s)
        {
            // Trailing stop marks are stepped over, so that "Ну!.." ends its last sentence at
            // "Ну".
            int last = s.Length - 1;
            while (last > 0 && Array.IndexOf(Stops, s[last]) >= 0) last--;
            int stop = s.LastIndexOfAny(Stops, last);
            return stop > 0 && Words(s, stop + 1, last + 1) <= 2;
        }

        // Counts words, reading only the first choice of a {a|b} group.
        private static int Words(string s, int from, int to)
        {
            int count = 0;
            bool inWord = false, skip = false;
            for (int i = from; i < to; i++)
            {
                char ch = s[i];
                // After '|' letters are ignored until '}', so "{друже|подруго}" counts as one
                // word.
                if (ch == '|') { skip = true; inWord = false; }
                else if (ch == '}') { skip = false; inWord = false; }
                else if (!skip)
                {
                    // An apostrophe counts as part of a word, so a word written with one is
                    // counted once.
                    bool letter = char.IsLetter(ch) || ch == '\'';
                    if (letter && !inWord) count++;
                    inWord = letter;
                }
            }
            return count;
        }

        private static string Cap(string call)
        {
            char[] chars = call.ToCharArray();
            bool next = true;
            for (int i = 0; i < chars.Length; i++)
            {
                // Each '{' or '|' starts a new choice, so every choice gets its first letter
                // raised.
                if (chars[i] == '{' || chars[i] == '|') next = true;
                else if (next && char.IsLetter(chars[i])) { chars[i] = char.ToUpper(chars[i]); next = false; }
            }
            return new string(chars);
        }

        private static string Up(string s) => s.Length <= 0 || !char.IsLower(s[0]) ? s : char.ToUpper(s[0]) + s.Substring(1);

        private static uint Hash(string s)
        {
            uint h = 2166136261u;
            foreach (char ch in s) { h ^= ch; h *= 16777619u; }
            // Folds the high half into the low bits, because Own reads only bit 0.
            return h ^ h >> 16;
        }

        internal static string Describe(int code, bool munin)
        {
            if (code < 0) return "звичайна манера";
            // The current manner is saved here and put back after the report, so describing any
            // code leaves the active manner unchanged.
            bool a = Active; double b = Wordy; int c = _call, d = _open, e = _end;
            uint f = _seed; bool g = _munin, h = _address;
            Use(code, munin, true);
            string[] bands = { "небагатослівний", "звичайно говорить", "балакучий" };
            string j = _call > 0 ? "кличе тебе «" + Grammar.Fix((munin ? MuninCalls : HuginCalls)[_call], Player.m_localPlayer) + "»" : "кличе на ім'я";
            string k = _open > 0 ? "починає з «" + (munin ? MuninOpen : HuginOpen)[_open] + "»" : "без примовки на початку";
            string l = _end > 0 ? "закінчує «" + (munin ? MuninEnd : HuginEnd)[_end] + "»" : "без примовки в кінці";
            // An exact IndexOf match holds because Use always assigns Wordy straight from
            // Wordiness.
            string report = bands[Array.IndexOf(Wordiness, Wordy)] + ", " + j + ", " + k + ", " + l + (munin ? ", лається своїм набором" : "");
            Active = a; Wordy = b; _call = c; _open = d; _end = e; _seed = f; _munin = g; _address = h;
            return report;
        }
    }
}
