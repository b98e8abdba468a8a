using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// How Хугін speaks: raw and swearing, softer only when he's fond. Colloquial word swaps,
    /// curses wedged mid-line, sentence openers and tails.
    /// </summary>
    internal static class Gutter
    {
        /// <summary>
        /// When false, Dirty returns every line unchanged.
        /// </summary>
        internal static bool On = true;

        /// <summary>
        /// Standard word ⇒ spoken form. Whole words only; the last group are whole learned
        /// phrases swapped for his own.
        /// </summary>
        private static readonly Dictionary<string, string> Spoken = new Dictionary<string, string>
        {
            { "що", "шо" }, { "щоб", "шоб" }, { "якщо", "якшо" }, { "щось", "шось" },
            { "навіщо", "нашо" }, { "нащо", "нашо" }, { "нічого", "нічо" }, { "тільки", "тіко" },
            { "зараз", "зара" }, { "дивись", "зирь" }, { "подивись", "позирь" }, { "ще", "ше" },
            { "щоразу", "шоразу" }, { "щодня", "шодня" }, { "щоправда", "шоправда" },
            { "ніщо", "нішо" }, { "чогось", "шось" }, { "сьогодні", "сьодні" },
            { "дивися", "зирь" }, { "подивися", "позирь" },
            // Whole learned phrases.
            { "звичайно", "ясне діло" }, { "отже", "короче" }, { "трохи", "трошки" },
            { "хлопче", "малий" }, { "мабуть", "мо'" }, { "втім", "та й похуй" },
            { "проте", "але" }, { "адже", "бо" }, { "однак", "але" },
        };

        /// <summary>Mid-sentence wedges — curses and fillers spliced in at a clause break.</summary>
        private static readonly string[] Wedge = { "бля", "курва", "сука", "бляха", "нахуй",
            "курва мать", "йобана", "бляха-муха", "сука-бля", "в пизду", "той-во", "як його",
            "ну, той", "короче", "ото", "їй-бо", "холєра", "бля, як його", "йо", "трясця" };

        /// <summary>Gentler wedges — when he's fond.</summary>
        private static readonly string[] WedgeWarm = { "бля", "курва", "бляха", "йой", "той-во", "короче",
            "ну", "холєра", "їй-бо" };

        /// <summary>Sentence openers.</summary>
        private static readonly string[] Grunt = { "Чуєш,", "Йо,", "Та бля,", "Ну шо,", "Ото",
            "Короче,", "Нє, ну", "Тю,", "Йой,", "Бля,", "Е,", "Ге," };

        /// <summary>Sentence tails.</summary>
        private static readonly string[] Curse = { "Лошара.", "От чмо.", "Тьху на тебе.",
            "Насеру тобі в шолом, побачиш.", "Ото мудило.", "Ну шо за пиздець.", "Дзьобом би тебе в тім'я.",
            "Тупе, як чобіт.", "Пиздець, а не воїн.", "Шоб тебе. Шоб тебе!", "Їбанько, їй-бо.",
            "Мені з тебе ржачно.", "Ну ти й довбойоб, курва.", "Сракою чую — буде біда.", "Тьху. Ссикло.",
            "Позорище, бля." };

        /// <summary>Gentler tails — for when he's fond.</summary>
        private static readonly string[] CurseWarm = { "Ех ти, дурне моє.", "Ну ти й кабанчик, бля.",
            "Йой, братан.", "Та ну тебе, холєра.", "Свій, хоч і з прибабахом.", "Ото, курва. Ото." };

        /// <summary>
        /// Random.Range with int bounds excludes the max, so any index of the array can come back;
        /// an empty array would throw.
        /// </summary>
        private static string Pick(string[] a) { return a[UnityEngine.Random.Range(0, a.Length)]; }

        /// <summary>
        /// Proper nouns: a line starting with one keeps its capital after an opener.
        /// </summary>
        private static readonly HashSet<string> Proper = new HashSet<string>
        {
            "Одін", "Одіне", "Хугін", "Мунін", "Тор", "Хель", "Мідґард", "Вальгалла", "Локі",
            "Фрейя", "Тролі", "Троль", "Модер", "Еіктір", "Яґлут", "Бонемас", "Генерал",
        };

        /// <summary>
        /// The roots he swears with; a line already holding two of them gets no more.
        /// </summary>
        private static readonly string[] Roots = { "курв", "сук", "хуй", "хує", "пізд", "пизд", "йоб",
            "їб", "гівн", "срак", "дуп", "трясц", "холєр", "пся",
            "бля", "мудак", "мудил", "чмо", "ссик" };
        /// <summary>
        /// Roughens a line by tier and mood. Order matters: swaps first so curses count on the
        /// final words, then one wedge, then an opener, then a tail. Null or empty input comes back
        /// as is.
        /// </summary>
        internal static string Dirty(string s, int tier, bool rabid)
        {
            // Only lines in the source language are touched; the swaps and curses are that
            // language's words.
            if (!On || string.IsNullOrEmpty(s) || !Lang.IsSource) return s;

            // Lower trust tiers swear more; rabid always at full.
            float heat = rabid ? 1f : tier >= 3 ? 0.6f : tier == 2 ? 0.8f : 1f;
            // At high trust the spoken swaps fire a little less often.
            s = Swap(s, rabid || tier < 3 ? 1f : 0.85f);
            // Warm pools are used only at tier 3 or above and never while rabid.
            bool warm = tier >= 3 && !rabid;

            // n counts curses already present, and the wedge adds one, so a line never gets a
            // wedge and a tail that push it past two.
            int n = Count(s);
            // At tier 2 the wedge chance is 0.38 × 0.8 ≈ 0.30; rabid it is 0.7 whatever the heat.
            if (n < 2 && UnityEngine.Random.value < (rabid ? 0.7f : 0.38f * heat))
            {
                string w = Wedged(s, warm ? WedgeWarm : Wedge);
                if (w != null) { s = w; n++; }
            }
            // The opener is not counted as a curse, even when it is one such as "Бля,", so it can
            // land on a line already holding two.
            if (UnityEngine.Random.value < 0.16f * heat) s = Grunted(s);
            // A tail only while the line holds fewer than two curses.
            if (n < 2 && UnityEngine.Random.value < (rabid ? 0.25f : 0.13f * heat))
                if (Ends(s) && s.Length < 120) s = s + " " + Pick(warm ? CurseWarm : Curse);
            return s;
        }

        /// <summary>
        /// Every standalone word with a spoken form is swapped, each with the given chance,
        /// so his register varies line to line.
        /// </summary>
        private static string Swap(string s, float chance)
        {
            // The 8 spare characters cover spoken forms longer than the originals, such as
            // "мабуть" becoming "мо'" or "втім" a longer phrase.
            var sb = new StringBuilder(s.Length + 8);
            var word = new StringBuilder();
            // Text inside {…} tags is copied verbatim so no tag gets corrupted.
            int brace = 0;
            // Runs one past the end with a fake space so the last word is flushed through Spoke.
            for (int i = 0; i <= s.Length; i++)
            {
                char c = i < s.Length ? s[i] : ' ';
                // Apostrophes count as letters so a word like "мо'" or "п’ять" is kept as one
                // lookup key.
                if (brace == 0 && (char.IsLetter(c) || c == '\'' || c == '’')) { word.Append(c); continue; }
                if (word.Length > 0) { sb.Append(Spoke(word.ToString(), chance)); word.Length = 0; }
                if (i == s.Length) break;
                // A stray '}' with no open brace is copied but never drives the depth below zero.
                if (c == '{') brace++; else if (c == '}' && brace > 0) brace--;
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Spoke(string w, float chance)
        {
            string spoken;
            // Lookup is case-insensitive; the chance roll is per word, so one line can mix swapped
            // and plain forms.
            if (!Spoken.TryGetValue(w.ToLowerInvariant(), out spoken) || UnityEngine.Random.value > chance) return w;
            // A shouted word of two or more letters keeps its shout; a single capital letter falls
            // through to the title-case rule.
            if (w == w.ToUpperInvariant() && w.Length > 1) return spoken.ToUpperInvariant();
            if (char.IsUpper(w[0])) return char.ToUpperInvariant(spoken[0]) + spoken.Substring(1);
            return spoken;
        }

        /// <summary>
        /// A curse spliced mid-line at a clause break — "…отділити, бля, остатню", not "…кінця. Бля."
        /// Only in lines of five words or more, and never inside a {TAG}.
        /// </summary>
        private static string Wedged(string s, string[] pool)
        {
            // A candidate is a space between two letters, outside any {TAG}.
            // Brace depth, so nested tags stay balanced.
            var marks = new List<int>();
            // words counts word starts outside tags, giving the five-word floor.
            int depth = 0, words = 0; bool wordChar = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{') { depth++; wordChar = false; continue; }
                if (c == '}') { if (depth > 0) depth--; continue; }
                if (depth > 0) continue;
                bool letter = char.IsLetter(c);
                if (letter && !wordChar) words++;
                wordChar = letter;
                // A break must sit between two letters, so spaces beside punctuation, digits or a
                // tag are never used.
                if (c == ' ' && i > 0 && char.IsLetter(s[i - 1]) && i + 1 < s.Length && char.IsLetter(s[i + 1]) && words >= 1) marks.Add(i);
            }
            // At least three breaks, so a line of five words in one clause still qualifies but a
            // list with few spaces may not.
            if (words < 5 || marks.Count < 3) return null;          // short lines don't swear mid-breath
            // Only the first half of the breaks is used, e.g. 6 breaks give indices 0–2; Max keeps
            // the range nonempty.
            int at = marks[UnityEngine.Random.Range(0, System.Math.Max(1, marks.Count / 2))];   // in the first half of the breaks
            string w = pool[UnityEngine.Random.Range(0, pool.Length)];
            if (IsShouted(s)) w = w.ToUpperInvariant();              // a panic line's curse is shouted too
            // The curse goes before the space at the break, so "a b" becomes "a, бля, b".
            return s.Substring(0, at) + ", " + w + "," + s.Substring(at);
        }

        /// <summary>
        /// Puts an opener before the line and lowercases its first letter, unless the line is
        /// shouted, already starts with an opener, or starts with a proper noun.
        /// </summary>
        private static string Grunted(string s)
        {
            // Needs a capital first letter; a line starting lowercase or with punctuation is left
            // alone.
            if (s.Length < 2 || !char.IsUpper(s[0]) || IsShouted(s)) return s;
            string g = Pick(Grunt);
            // Comma trimmed so "Ну шо" still matches a line that has no comma after it.
            if (s.StartsWith(g.TrimEnd(','), StringComparison.Ordinal)) return s;
            // Only the first six characters are checked, enough for the longest prefix "Курва".
            string start = s.Substring(0, Math.Min(s.Length, 6));
            if (start.StartsWith("Ох") || start.StartsWith("Ну") || start.StartsWith("Ха") || start.StartsWith("Е") || start.StartsWith("Курва")
                || start.StartsWith("Тьху") || start.StartsWith("Бля") || start.StartsWith("Чуєш")
                || start.StartsWith("Та ") || start.StartsWith("Йо") || start.StartsWith("Шо") || start.StartsWith("Слух")) return s;
            int letters = 0;
            while (letters < s.Length && char.IsLetter(s[letters])) letters++;
            // A proper noun keeps its capital; any other first letter is lowercased to continue
            // the opener.
            if (Proper.Contains(s.Substring(0, letters))) return g + " " + s;
            return g + " " + char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        private static bool Ends(string s)
        {
            // Caller guarantees a nonempty string.
            char c = s[s.Length - 1];
            return c == '.' || c == '!' || c == '?' || c == '…';
        }

        private static bool IsShouted(string s)
        {
            int upper = 0, lower = 0;
            foreach (char c in s) { if (char.IsUpper(c)) upper++; else if (char.IsLower(c)) lower++; }
            // Shouted means more than six capitals and over twice the lowercase count, so short
            // all-caps words in a normal line do not qualify.
            return upper > 6 && upper > lower * 2;
        }

        /// <summary>How many swear-root occurrences a line has.</summary>
        internal static int Count(string s)
        {
            int n = 0;
            string low = s.ToLowerInvariant();
            // Occurrences are substrings, not whole words, and do not overlap; "бляха" counts once
            // for "бля".
            foreach (string w in Roots) { int i = low.IndexOf(w, StringComparison.Ordinal); while (i >= 0) { n++; i = low.IndexOf(w, i + w.Length, StringComparison.Ordinal); } }
            return n;
        }
    }
}
