/*
 * Gives a raven a fixed way of speaking, derived from an integer code, and rewrites its lines to
 * match. Use hashes the code into shared static state: a wordiness level, a call word, an opening
 * word, a closing tag and a seed. Clear, or a negative code, switches it off. For each line, Dress
 * reads that state, swaps a "{name}," address for the call word, then sometimes adds the opening
 * or the closing. Own narrows Munin's line choices by the seed, and Describe applies a code
 * briefly to report it, then restores the state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class Manner
    {
        /// <summary>
        /// Mood bits are tested as 1 &lt;&lt; LineMood.Now, so moods 0 to 3 map to N, F, W and T,
        /// and Sound allows all four; when the mood is 4, Dress returns before any opening or
        /// closing.
        /// </summary>
        private const int F = 2, W = 4, N = 1, T = 8, Sound = F | W | N | T;

        internal static bool Active;
        internal static double Wordy = 0.5;
        /// <summary>
        /// Indices into the call, opening and closing lists; Dress treats 0 as none, and Use leaves
        /// the call at 0 for about one code in four.
        /// </summary>
        private static int _call, _open, _end;
        private static uint _seed;
        private static bool _munin, _address;

        /// <summary>
        /// Use indexes this by key % 3 and Describe searches it with Array.IndexOf, so it must keep
        /// exactly three distinct values that match the three labels there.
        /// </summary>
        private static readonly double[] Wordiness = { 0.30, 0.50, 0.72 };

        private static string[] HuginCalls
        {
            get
            {
                return Lang.Habits(HuginCallsSrc);
            }
        }

        private static string[] MuninCalls
        {
            get
            {
                return Lang.Habits(MuninCallsSrc);
            }
        }

        private static string[] HuginOpen
        {
            get
            {
                return Lang.Habits(HuginOpenSrc);
            }
        }

        private static string[] MuninOpen
        {
            get
            {
                return Lang.Habits(MuninOpenSrc);
            }
        }

        private static string[] HuginEnd
        {
            get
            {
                return Lang.Habits(HuginEndSrc);
            }
        }

        private static string[] MuninEnd
        {
            get
            {
                return Lang.Habits(MuninEndSrc);
            }
        }

        /// <summary>
        /// An entry written {a|b} holds two alternatives; Words counts only the part before the
        /// bar, and Cap capitalizes each alternative.
        /// </summary>
        private static readonly string[] HuginCallsSrc =
            Lang.Keys(null, "{друже|подруго}", "генію", "{розумнику|розумнице}", "недотепо", "{героє|героїне}",
                "бідолахо", "{мисливцю|мисливице}", "роззяво", "стратегу", "ледащо", "{філософе|філософко}",
                "незграбо", "{учню|ученице}", "{вікінгу|войовнице}");
        private static readonly string[] MuninCallsSrc =
            Lang.Keys(null, "{малий|мала}", "лошаро", "{дурню|дурепо}", "чмо", "{гівнюче|гівнючко}",
                "{засранцю|засранко}", "{придурку|придурко}", "мудило", "{пиздюче|пиздючко}",
                "{шмаркачу|шмаркачко}", "терпило", "кабанчику", "ссикло", "{братан|сеструхо}",
                "{мужик|тітко}", "їбанько", "{довбойобе|довбойобко}", "{сучий сину|суча доню}",
                "харчу ходячий", "{телепню|телепко}");

        private static readonly string[] HuginOpenSrc = Lang.Keys(null, "Хм.", "Ну.", "Ну-ну.", "Слухай.", "Ага.", "Так.", "От.");
        private static readonly string[] MuninOpenSrc =
            Lang.Keys(null, "Чуєш.", "Йо.", "Ну.", "Е.", "Бля.", "Тьху.", "Слухай сюди.", "Короче.", "Та бля.");
        private static readonly string[] HuginEndSrc =
            Lang.Keys(null, "Я записав.", "Кра.", "Ну-ну.", "Отак от.", "Логічно.", "Хто б сумнівався.", "Браво.", "Ага.");
        private static readonly string[] MuninEndSrc =
            Lang.Keys(null, "Ото.", "Тьху.", "Я сказав.", "Кар!", "І все, нахуй.", "Бля.", "Вкурив?", "Шо, нє?", "Ото так, курва.");

        // У яких настроях годиться та чи інша примовка.
        private static readonly int[] HuginEndFits = { 0, Sound, Sound, Sound, F, T | W, T | W, Sound, Sound };
        /// <summary>
        /// Indexed by _end alongside the closing lists: each table has one slot more than the
        /// endings listed, with 0 first to line up with the leading null passed to Lang.Keys, so
        /// slot 0 fits no mood.
        /// </summary>
        private static readonly int[] MuninEndFits = { 0, F | W | N, Sound, Sound, W | N, F | W | N, Sound, Sound, T | W, F | W | N };

        /// <summary>
        /// Maps a seed to the Time.time before which that manner's closing must not repeat; Dress
        /// sets it 240 to 360 seconds ahead, and entries are never removed.
        /// </summary>
        private static readonly Dictionary<uint, float> EndNext = new Dictionary<uint, float>();
        private static readonly char[] Stops = { '.', '!', '?', '…' };

        internal static void Use(int code, bool munin, bool address)
        {
            Active = code >= 0;
            if (!Active)
            {
                Wordy = 0.5;
                return;
            }

            uint key = unchecked((uint) code * 2654435761u);
            key ^= key >> 13;
            key *= 1540483477u;
            key ^= key >> 15;
            Wordy = Wordiness[key % 3];
            // Later picks peel digits off one number in mixed radix: 3 for wordiness, 4 times the
            // call count for the call, 16 for the opening, and what remains for the closing.
            uint use = key / 3;

            int callCount = (munin ? MuninCalls : HuginCalls).Length;
            // One value of use in four gives no call; otherwise the pick lands in 1 to callCount -
            // 1 and never in slot 0. With 15 entries and use = 33: 33 % 4 = 1, so _call = 1 + 8 %
            // 14 = 9.
            _call = use % 4 == 0 ? 0 : 1 + (int) ((use / 4) % (uint) (callCount - 1));
            use /= 4 * (uint) callCount;
            _open = (int) (use % (uint) (munin ? MuninOpen : HuginOpen).Length);
            use /= 16;
            _end = (int) (use % (uint) (munin ? MuninEnd : HuginEnd).Length);
            _seed = key >> 12;
            _munin = munin;
            _address = address;
        }

        internal static void Clear()
        {
            Active = false;
            Wordy = 0.5;
        }

        /// <summary>
        /// Returns the input list itself unless Munin is active and has at least four lines. It
        /// then keeps the lines whose hash xored with the seed is even, so one manner always
        /// prefers the same half. If fewer than two survive, it falls back to the full list.
        /// </summary>
        internal static List<string> Own(List<string> fit)
        {
            if (!Active || !_munin || fit.Count < 4)
                return fit;

            var mine = new List<string>(fit.Count);
            foreach (string s in fit)
                if (((Hash(s) ^ _seed) & 1u) == 0u)
                    mine.Add(s);

            return mine.Count >= 2 ? mine : fit;
        }

        internal static string Dress(string s)
        {
            if (!Active || string.IsNullOrEmpty(s))
                return s;

            if (_address && _call > 0 && UnityEngine.Random.value < 0.5f)
            {
                int at = Called(s);
                string call = at < 0 ? null : (_munin ? MuninCalls : HuginCalls)[_call];
                if (call != null)
                {
                    // A match that follows a sentence stop and a space gets a capitalized call
                    // word; at index 0 the word goes in unchanged. Skipping six characters below
                    // removes "{name}" but keeps its comma.
                    if (at >= 2 && ".!?".IndexOf(s[at - 2]) >= 0)
                        call = Cap(call);
                    s = s.Substring(0, at) + call + s.Substring(at + 6);
                }
            }

            if (LineMood.Now == 4)
                return s;

            // One roll decides both extras, so a line gets at most one. Below 0.1 tries the
            // opening, 0.1 to 0.27 tries the closing, and a rejected opening does not fall through
            // to the closing.
            float roll = UnityEngine.Random.value;
            string open = _open > 0 ? (_munin ? MuninOpen : HuginOpen)[_open] : null;
            string end = _end > 0 ? (_munin ? MuninEnd : HuginEnd)[_end] : null;

            // The opening is skipped when the line already starts with it (trailing dots ignored),
            // when its first sentence has two words or fewer, or when both swear.
            if (open != null && roll < 0.1f && !s.StartsWith(open.TrimEnd('.'), StringComparison.Ordinal)
                && !ShortFirst(s) && Fits(open, s))
                return open + " " + Up(s);

            if (end != null && roll >= 0.1f && roll < 0.27f && EndFits(end, s) && !ShortLast(s)
                && Fits(end, s))
            {
                EndNext[_seed] = Time.time + UnityEngine.Random.Range(240f, 360f);
                return s + " " + end;
            }

            return s;
        }

        /// <summary>
        /// A closing fits only if its mood table allows the current mood, its cooldown has passed,
        /// and the line lacks its first word as a whole word. A tag "Right." reduces to "right";
        /// "alright" does not match it, because a letter precedes it.
        /// </summary>
        private static bool EndFits(string end, string s)
        {
            if (((_munin ? MuninEndFits : HuginEndFits)[_end] & (1 << LineMood.Now)) == 0)
                return false;

            float until;
            if (EndNext.TryGetValue(_seed, out until) && Time.time < until)
                return false;
            string word = end.TrimEnd('.', '!', '?').ToLowerInvariant();
            int comma = word.IndexOf(',');
            if (comma > 0)
                word = word.Substring(0, comma);
            string line = s.ToLowerInvariant();
            for (int at = line.IndexOf(word, StringComparison.Ordinal); at >= 0;
                 at = line.IndexOf(word, at + 1, StringComparison.Ordinal))
                if ((at == 0 || !char.IsLetter(line[at - 1]))
                    && (at + word.Length >= line.Length || !char.IsLetter(line[at + word.Length])))
                    return false;
            return true;
        }

        private static bool Fits(string habit, string line)
        {
            return !Patterns.SwearsIn(habit) || !Patterns.SwearsIn(line);
        }

        /// <summary>
        /// Accepts a match at index 0, or one preceded by a space with a comma or stop before that,
        /// unless an epithet follows; returns -1 when none qualifies.
        /// </summary>
        private static int Called(string s)
        {
            for (int i = s.IndexOf("{name},", StringComparison.Ordinal); i >= 0;
                 i = s.IndexOf("{name},", i + 1, StringComparison.Ordinal))
                if ((i == 0 || (i >= 2 && s[i - 1] == ' ' && ",.!?".IndexOf(s[i - 2]) >= 0))
                    && !Epithet(s, i + 7))
                    return i;
            return -1;
        }

        /// <summary>
        /// from points just past "{name},". Another comma in the same sentence, after at most five
        /// words, marks an epithet, as in "{name}, old friend, listen"; Called then leaves that
        /// address alone.
        /// </summary>
        private static bool Epithet(string s, int from)
        {
            int comma = s.IndexOf(',', from);
            int stop = s.IndexOfAny(Stops, from);
            return comma > from && (stop < 0 || comma < stop) && Words(s, from, comma) <= 5;
        }

        /// <summary>
        /// True when the first sentence ends before the last character and has at most two words;
        /// "No way. Go left." stops at index 6 after two words.
        /// </summary>
        private static bool ShortFirst(string s)
        {
            int stop = s.IndexOfAny(Stops);
            return stop > 0 && stop < s.Length - 1 && Words(s, 0, stop) <= 2;
        }

        /// <summary>
        /// Trailing stops are stepped over first, and a line with no earlier stop is never short.
        /// "Go left now. Fine!" has one word after the '.', so it counts as short.
        /// </summary>
        private static bool ShortLast(string s)
        {
            int end = s.Length - 1;
            while (end > 0 && Array.IndexOf(Stops, s[end]) >= 0)
                end--;
            int stop = s.LastIndexOfAny(Stops, end);
            return stop > 0 && Words(s, stop + 1, end + 1) <= 2;
        }

        private static int Words(string s, int from, int to)
        {
            int count = 0;
            bool letter = false, quote = false;
            for (int i = from; i < to; i++)
                if (s[i] == '|') { quote = true; letter = false; }
                else if (s[i] == '}') { quote = false; letter = false; }
                else if (quote) { }
                else
                {
                    bool litera = char.IsLetter(s[i]) || s[i] == '\'';
                    if (litera && !letter)
                        count++;
                    letter = litera;
                }
            return count;
        }

        private static string Cap(string call)
        {
            char[] chars = call.ToCharArray();
            bool word = true;
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] == '{' || chars[i] == '|')
                    word = true;
                else if (word && char.IsLetter(chars[i]))
                {
                    chars[i] = char.ToUpperInvariant(chars[i]);
                    word = false;
                }
            }
            return new string(chars);
        }

        private static string Up(string s)
        {
            return s.Length > 0 && char.IsLower(s[0]) ? Lang.UpperFirst(s) : s;
        }

        /// <summary>
        /// FNV-1a over the chars, with the high half folded into the low bit that Own tests.
        /// </summary>
        private static uint Hash(string s)
        {
            uint h = 2166136261u;
            foreach (char c in s)
            {
                h ^= c;
                h *= 16777619u;
            }
            return h ^ (h >> 16);
        }

        /// <summary>
        /// Snapshots every field, runs Use with addressing forced on so the call word shows, builds
        /// the text, then restores the snapshot. A negative code returns without touching the
        /// state.
        /// </summary>
        internal static string Describe(int code, bool munin)
        {
            if (code < 0)
                return Lang.T("звичайна манера");

            bool active = Active;
            double wordy = Wordy;
            int call = _call, open = _open, end = _end;
            uint seed = _seed;
            bool asMunin = _munin, asAddress = _address;
            Use(code, munin, true);
            string[] words = { Lang.T("небагатослівний"), Lang.T("звичайно говорить"), Lang.T("балакучий") };

            string address = _call > 0 && (munin ? MuninCalls : HuginCalls)[_call] != null
                ? Lang.F("кличе тебе «{0}»", Grammar.Fix((munin ? MuninCalls : HuginCalls)[_call], Player.m_localPlayer))
                : Lang.T("кличе на ім'я");
            string head = _open > 0 && (munin ? MuninOpen : HuginOpen)[_open] != null
                ? Lang.F("починає з «{0}»", (munin ? MuninOpen : HuginOpen)[_open]) : Lang.T("без примовки на початку");
            string tail = _end > 0 && (munin ? MuninEnd : HuginEnd)[_end] != null
                ? Lang.F("закінчує «{0}»", (munin ? MuninEnd : HuginEnd)[_end]) : Lang.T("без примовки в кінці");
            string result = words[Array.IndexOf(Wordiness, Wordy)] + ", " + address + ", " + head + ", "
                + tail + (munin ? Lang.T(", лається своїм набором") : "");

            Active = active;
            Wordy = wordy;
            _call = call;
            _open = open;
            _end = end;
            _seed = seed;
            _munin = asMunin;
            _address = asAddress;
            return result;
        }
    }
}
