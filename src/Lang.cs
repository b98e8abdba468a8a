using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;

namespace WeldaVex
{
    /// <summary>
    /// The mod's words in the chosen language. The Ukrainian source text is its own key. A
    /// language lives in config/RavenWatch/lang/&lt;Language&gt;/: words.txt holds
    /// "source = translation" lines (\n for a line break, # for a comment), and its own copies of
    /// the phrase files (hugin_patterns.txt ...) sit beside it. A language with no words speaks
    /// English; with no English either, the source.
    /// </summary>
    internal static class Lang
    {
        internal const string Src = "Ukrainian";
        private static readonly string[] Slavic = { Src, "Russian", "Polish", "Czech", "Slovak", "Serbian", "Croatian", "Bulgarian" };
        internal static Action<string> Logger;
        /// <summary>The setting "0. Language": Auto follows the game.</summary>
        internal static string Forced = "Auto";
        /// <summary>Raised when the words or the phrase language change.</summary>
        internal static event Action Changed;
        private static string _current, _ui, _phraseLang, _game;
        private static Dictionary<string, string> _words, _phraseWords, _en;
        private static object _loc;
        [ThreadStatic] private static int _phrase;
        private static readonly Dictionary<string, Func<string>> Words = new Dictionary<string, Func<string>>();

        /// <summary>The language asked for: the setting, or the game's on Auto.</summary>
        internal static string Current { get { Ensure(); return _current; } }
        /// <summary>The language the ravens' phrases come in (one with phrase files).</summary>
        internal static string PhraseLanguage { get { Ensure(); return _phraseLang; } }
        private static string Now { get { Ensure(); return _phrase > 0 ? _phraseLang : _ui; } }
        internal static bool IsSource => Now == Src;
        /// <summary>Only the source has the case tables of the game's names.</summary>
        internal static bool Cases => PhraseLanguage == Src;
        private static bool Auto => string.IsNullOrEmpty(Forced) || Forced.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase);
        private static string Dir(string lang) => Path.Combine(Paths.ConfigPath, Plugin.Name, "lang", lang);
        private static bool Has(string lang, string pattern) =>
            lang == Src || Directory.Exists(Dir(lang)) && Directory.GetFiles(Dir(lang), pattern).Length > 0;
        private static string GameLang => Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;

        private static void Ensure()
        {
            if (_words == null || Auto && GameLang != _game) Reload();
            // A new Localization (or one rebuilt for a new language above) gets the mod's words again.
            if (Localization.instance != _loc) { _loc = Localization.instance; AddWords(); }
        }

        internal static void Reload()
        {
            string was = _words == null ? null : _ui + "/" + _phraseLang;
            _game = GameLang;
            _current = Auto ? (string.IsNullOrEmpty(_game) ? Src : _game) : Forced.Trim();
            _ui = Has(_current, "words.txt") ? _current : Has("English", "words.txt") ? "English" : Src;
            _phraseLang = Has(_current, "*_patterns.txt") ? _current : Has("English", "*_patterns.txt") ? "English" : Src;
            _words = Load(_ui);
            _phraseWords = _phraseLang == _ui ? _words : Load(_phraseLang);
            if (Localization.instance != null) AddWords();
            if (was != null && was != _ui + "/" + _phraseLang) Changed?.Invoke();
        }

        private static Dictionary<string, string> Load(string lang)
        {
            var d = new Dictionary<string, string>();
            string f = Path.Combine(Dir(lang), "words.txt");
            if (lang == Src || !File.Exists(f)) return d;
            try
            {
                foreach (string l in File.ReadAllLines(f))
                {
                    int eq = l.IndexOf(" = ", StringComparison.Ordinal);
                    if (eq > 0 && !l.StartsWith("#")) d[l.Substring(0, eq).Replace("\\n", "\n")] = l.Substring(eq + 3).Replace("\\n", "\n");
                }
                Logger?.Invoke($"Lang: {d.Count} words in {lang}.");
            }
            catch (Exception e) { Logger?.Invoke($"Lang: {f}: {e.Message}"); }
            return d;
        }

        /// <summary>The text in the current language, or the text itself when it has no translation.</summary>
        internal static string T(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            Ensure();
            return (_phrase > 0 ? _phraseWords : _words).TryGetValue(s, out string t) ? t : s;
        }

        /// <summary>T in the phrase language, inside or outside a Phrase scope.</summary>
        internal static string TP(string s) { using (Phrase()) return T(s); }

        internal static string F(string fmt, params object[] args)
        {
            string t = T(fmt);
            try { return string.Format(t, args); }
            catch (FormatException) when (t != fmt) { return string.Format(fmt, args); }
        }

        /// <summary>Marks source text as a key; it is translated where it is shown.</summary>
        internal static string K(string s) => s;
        internal static string[] Keys(params string[] s) => s;
        internal static string[] Arr(string[] src) => Array.ConvertAll(src, T);
        internal static string[] ArrP(string[] src) => Array.ConvertAll(src, TP);
        /// <summary>Lines a raven picks from: a line translated to nothing leaves the pool.</summary>
        internal static string[] Pool(string[] src) => Array.FindAll(ArrP(src), s => !string.IsNullOrEmpty(s));
        /// <summary>A raven's habit words, index for index with the source (a null stays null).</summary>
        internal static string[] Habits(string[] src) => ArrP(src);

        internal static Dictionary<TK, string> Map<TK>(Dictionary<TK, string> src)
        {
            var d = new Dictionary<TK, string>(src.Count);
            foreach (var p in src) d[p.Key] = T(p.Value);
            return d;
        }

        internal static Dictionary<TK, string[]> Map<TK>(Dictionary<TK, string[]> src)
        {
            var d = new Dictionary<TK, string[]>(src.Count);
            foreach (var p in src) d[p.Key] = Arr(p.Value);
            return d;
        }

        /// <summary>Forms for a count, split by '|': one, few, many.</summary>
        internal static string S(params string[] forms) => string.Join("|", forms);

        /// <summary>Picks the form of translated "one|few|many" for n.</summary>
        internal static string P(int n, string forms)
        {
            string[] f = (forms ?? "").Split('|');
            n = Math.Abs(n);
            int i = Array.IndexOf(Slavic, Now) < 0 ? (n == 1 ? 0 : 2)
                : n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2;
            return f[Math.Min(i, f.Length - 1)];
        }

        /// <summary>The count, then its word when forms are given: N(3, "день|дні|днів") is "3 дні".</summary>
        internal static string N(int n, string forms = "") =>
            string.IsNullOrEmpty(forms) ? n.ToString(CultureInfo.InvariantCulture) : n.ToString(CultureInfo.InvariantCulture) + " " + P(n, T(forms));

        internal static string Num(float v, string format)
        {
            string s = v.ToString(format, CultureInfo.InvariantCulture);
            return Now == "English" ? s : s.Replace('.', ',');
        }

        internal static string Lower(string s) => string.IsNullOrEmpty(s) || Now == "German" ? s : s.ToLowerInvariant();
        internal static string LowerFirst(string s) => string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);
        internal static string UpperFirst(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>The game's own text for a $token.</summary>
        internal static string Game(string token) => Localization.instance != null ? Localization.instance.Localize(token) : token;

        /// <summary>The English words of a key (for config descriptions), or the key.</summary>
        internal static string En(string key) => (_en ??= Load("English")).TryGetValue(key, out string e) ? e : key;

        /// <summary>Gives the game the word "$key" and returns that token. The text is asked for
        /// again each time the game's words are rebuilt, so it follows the language.</summary>
        internal static string WordF(string key, Func<string> text)
        {
            Words[key] = text;
            Ensure();
            if (Localization.instance != null) Localization.instance.AddWord(key, text());
            return "$" + key;
        }

        internal static string Word(string key, string text) => WordF(key, () => T(text));

        /// <summary>A game token for a source text (status effects, pieces).</summary>
        internal static string W(string s)
        {
            uint h = 2166136261;
            foreach (char c in s ?? "") h = (h ^ c) * 16777619;
            return WordF("rw_w_" + h.ToString("x8"), () => T(s));
        }

        private static void AddWords()
        {
            if (Localization.instance == null) return;
            foreach (var w in new List<KeyValuePair<string, Func<string>>>(Words)) Localization.instance.AddWord(w.Key, w.Value());
        }

        /// <summary>Everything inside uses the phrase language; scopes nest.</summary>
        internal static IDisposable Phrase() { _phrase++; return new Scope(); }

        private sealed class Scope : IDisposable
        {
            private bool _done;
            public void Dispose() { if (!_done) { _done = true; _phrase--; } }
        }

        /// <summary>Where the player's phrase files for the phrase language live.</summary>
        internal static string PhraseDir(string dir)
        {
            if (PhraseLanguage == Src) return dir;
            string d = Path.Combine(dir, PhraseLanguage);
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>The phrase language's own copy of a built-in phrase file, or null.</summary>
        internal static string PhraseText(string file)
        {
            string f = Path.Combine(Dir(PhraseLanguage), file);
            return PhraseLanguage != Src && File.Exists(f) ? File.ReadAllText(f) : null;
        }

        /// <summary>Built-in lines of a phrase file in the phrase language: the language's copy
        /// when it has one, else each line translated; neutral lines (scene scripts) stay.</summary>
        internal static string[] Lines(string file, string[] defaults, bool neutral)
        {
            string text = PhraseText(file);
            if (text != null) return text.Replace("\r", "").Split('\n');
            return neutral || PhraseLanguage == Src ? defaults : ArrP(defaults);
        }
    }
}
