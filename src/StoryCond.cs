/*
 * Parses and checks comma-separated story conditions, loads and saves the text files that stories
 * are written in, and poses a player's body for scene gait and turns. StoryCond turns a text into
 * Cond entries by looking each first word up in a table of kinds and checking the arguments once.
 * It caches the parsed list per text and per world or player mode, so callers that ask every frame
 * only run the tests. StoryFiles merges embedded resources with .txt files from a folder named in
 * source.txt, and the folder copy wins when both share a name. StoryGait is attached to every
 * Player by a Harmony postfix; it reads the gait word and the turn switch from the player's ZDO
 * four times a second and poses the body in LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /* Умови історій, наприклад:
     *
     *     boss moder, !var ciri_right 2
     *
     * Через кому; мають справджуватися всі разом.
     * "!" перед умовою — навпаки.
     *
     *     boss <w>        ключ світу боса (eikthyr, elder, …)
     *     key  <ключ>     глобальний ключ світу
     *     stage [>=|…] N  скільки босів переможено (0–7)
     *     flag <назва>    твій прапорець
     *     var <назва> [>=|…] N   твоє число
     *     trust [>=|…] N  найвища довіра ворона, що з тобою
     *     raven hugin|munin|both|any   хто сидить на плечі
     *     biome <біом>    Meadows/BlackForest/Swamp/Mountain/Plains/…
     *     night / day     ніч чи день
     *     item <prefab> [N]   стільки в торбі, без N — хоч один
     *     errand          є доручення з гнізда
     *
     * Інші умови додаються через Register.
     */
    internal static class StoryCond
    {
        /// <summary>
        /// BossKey reads this array and Stage.BossKeys in parallel by index, so the order here must
        /// line up with Stage.BossKeys entry for entry.
        /// </summary>
        static readonly string[] BossNames = { "eikthyr", "elder", "bonemass", "moder", "yagluth", "queen", "fader" };

        // Вид умови. Інші частини додають свої через Register;
        // World — умова дивиться лише у світ.
        internal sealed class Kind
        {
            /// <summary>
            /// Shown by Help, and appended to the "too few words" parse error.
            /// </summary>
            public string Usage;
            /// <summary>
            /// Minimum number of words after the kind name; Parse rejects a condition with fewer.
            /// </summary>
            public int Min;
            /// <summary>
            /// Parse-time validation of the whole word array: it returns error text, or null when
            /// the words are acceptable. A null Check means no validation beyond Min.
            /// </summary>
            public Func<string[], string> Check;
            /// <summary>
            /// Runs on every evaluation with the player and the word array; word 0 is the
            /// lowercased kind name.
            /// </summary>
            public Func<Player, string[], bool> Test;
            public Func<Player, string[], string> Why; // чому false (для гравця)
            /// <summary>
            /// Cached in world mode reports an error for any kind where this is false, and no kind
            /// in the built-in table sets it.
            /// </summary>
            public bool World;                         // дивиться у світ
            public string Dry;                         // перелік для story check
        }

        /// <summary>
        /// Keys must be lowercase, because Parse lowercases the first word before the lookup;
        /// Register can add entries or replace any of them.
        /// </summary>
        static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>
        {
            { "boss", new Kind {
                Dry = "world boss:{1} : the players kill it",
                Usage = "boss eikthyr|elder|bonemass|moder|yagluth|queen|fader",
                Min = 1,
                Check = a => BossKey(a[1]) == null ? "нема боса «" + a[1] + "»" : null,
                Test = (p, a) => Stage.Has(p, BossKey(a[1])) } },
            { "key", new Kind {
                Dry = "world key:{1} : the game's own key",
                Usage = "key <глобальний ключ>",
                Min = 1,
                Test = (p, a) => Stage.Has(p, a[1]) } },
            { "stage", new Kind {
                Dry = "free",
                Usage = "stage [>=|<|…] N   (скільки босів переможено, 0–7)",
                Min = 1,
                Check = a => CmpCheck(a, 1),
                Test = (p, a) => Compare(Stage.Of(p), a, 1) } },
            { "flag", new Kind {
                Dry = "me flag:{1}",
                Usage = "flag <назва>",
                Min = 1,
                Check = a => Story.GoodName(a[1]) ? null : "погана назва прапорця «" + a[1] + "»",
                Test = (p, a) => Story.Flag(p, a[1]) } },
            { "var", new Kind {
                Dry = "me var:{1}",
                Usage = "var <назва> [>=|<|…] N",
                Min = 2,
                Check = a => !Story.GoodName(a[1]) ? "погана назва числа «" + a[1] + "»" : CmpCheck(a, 2),
                Test = (p, a) => Compare(Story.Var(p, a[1]), a, 2) } },
            { "trust", new Kind {
                Dry = "free",
                Usage = "trust [>=|<|…] N   (найвища довіра ворона, що з тобою)",
                Min = 1,
                Check = a => CmpCheck(a, 1),
                Test = (p, a) => Compare(TrustNow(p), a, 1) } },
            { "raven", new Kind {
                Dry = "free",
                Usage = "raven hugin|munin|both|any   (сидить на плечі)",
                Min = 1,
                Check = a => Array.IndexOf(new[] { "hugin", "munin", "both", "any" }, a[1]) >= 0 ? null
                    : "raven: hugin | munin | both | any",
                Test = (p, a) =>
                {
                    // The second argument picks the raven, matching the switch below: false for
                    // hugin, true for munin.
                    bool h = Shoulder.Present(p, false), m = Shoulder.Present(p, true);
                    switch (a[1])
                    {
                        case "hugin": return h;
                        case "munin": return m;
                        case "both": return h && m;
                        // Check has already limited the word to the four options, so only "any"
                        // reaches this default.
                        default: return h || m; // any
                    }
                } } },
            { "biome", new Kind {
                Dry = "free",
                Usage = "biome Meadows|BlackForest|Swamp|Mountain|Plains|Mistlands|AshLands|DeepNorth|Ocean",
                Min = 1,
                Check = a => Enum.IsDefined(typeof(Heightmap.Biome), a[1]) ? null : "нема біому «" + a[1] + "»",
                Test = (p, a) => string.Equals(p.GetCurrentBiome().ToString(), a[1], StringComparison.OrdinalIgnoreCase) } },
            { "night", new Kind {
                Dry = "free",
                Usage = "night",
                Test = (p, a) => EnvMan.instance != null && EnvMan.IsNight() } },
            { "day", new Kind {
                Dry = "free",
                Usage = "day",
                Test = (p, a) => EnvMan.instance != null && !EnvMan.IsNight() } },
            { "item", new Kind {
                Dry = "free",
                Usage = "item <Prefab> [N]   (стільки в торбі, без N: хоч один)",
                Min = 1,
                Check = a => a.Length <= 2 || Errands.I(a[2], -1) >= 1 ? null : "item: кількість — число від 1",
                Test = (p, a) =>
                {
                    // Without an ObjectDB, or for an unknown prefab name, the test is false rather
                    // than an error.
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(a[1]) : null;
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    // Items are counted by the shared item name from the prefab. With "item Wood
                    // 10" at least 10 are needed; with no count word, one is enough. Check has
                    // already required the count word to read as 1 or more.
                    return drop != null && p.GetInventory().CountItems(drop.m_itemData.m_shared.m_name) >= (a.Length > 2 ? Errands.I(a[2], 1) : 1);
                } } },
            { "errand", new Kind {
                Dry = "free",
                Usage = "errand   (є доручення з гнізда)",
                Test = (p, a) => Errands.Of(p) != null } }
        };

        // Сцена чи доручення питає КОЖЕН КАДР. Розбір — один раз на
        // текст, а не щоразу.
        static readonly Dictionary<string, List<Cond>> _cached = new Dictionary<string, List<Cond>>();

        /// <summary>
        /// Replaces any kind with the same name. Texts that are already cached keep the Kind
        /// objects they were parsed with, and texts that failed as unknown stay cached as null
        /// until ForgetWrong.
        /// </summary>
        internal static void Register(string name, Kind k) { Kinds[name] = k; }

        /// <summary>
        /// The "w|" or "p|" key prefix caches the same text separately for world and player checks,
        /// because world mode adds its own errors. Null text counts as empty and gives an empty
        /// list, which holds. Any error makes the result null.
        /// </summary>
        internal static List<Cond> Cached(string text, Action<string> log, bool world = false)
        {
            text = text ?? "";
            List<Cond> cached;
            string key = (world ? "w|" : "p|") + text;
            if (_cached.TryGetValue(key, out cached)) return cached;
            // Runs only on a cache miss, before Parse consults Kinds.
            StoryTrackConds.Register();
            List<string> errs = new List<string>();
            cached = Parse(text, errs);
            // Dead conditions carry the Never kind, whose World is false, so in world mode they
            // also add this second error.
            if (world) foreach (Cond c in cached)
                if (c.Kind != null && !c.Kind.World)
                    errs.Add("«" + c.Text + "» питає гравця, а тут лише світ (world, wvar, gate, hearth, state, placed)");
            // Помилки — у лог один раз; зламаний текст запам'ятовується
            // як null, щоб не розбирати його щокадру.
            if (errs.Count > 0) { if (log != null) foreach (string e in errs) log(e); cached = null; }
            // Null is stored as well, so a broken text is not parsed again and its errors are
            // logged once until ForgetWrong clears it.
            _cached[key] = cached;
            return cached;
        }

        // Зламані тексти запам'ятовані як null: скинути, щоб після
        // перезавантаження розібрати їх знову.
        internal static void ForgetWrong()
        {
            // The keys are collected first, because removing entries while enumerating a
            // Dictionary throws.
            List<string> gone = new List<string>();
            foreach (var kv in _cached) if (kv.Value == null) gone.Add(kv.Key);
            foreach (string g in gone) _cached.Remove(g);
        }

        /// <summary>
        /// A broken text (null list) gives false, while an empty text gives an empty list and
        /// therefore true.
        /// </summary>
        internal static bool Holds(Player p, string text, Action<string> log, bool world = false)
        {
            List<Cond> l = Cached(text, log, world);
            return l != null && All(p, l);
        }

        // Назва боса → ключ світу. Сам ключ світу теж годиться.
        internal static string BossKey(string w)
        {
            // Example: "Moder" is lowercased to "moder", found at index 3 of BossNames, and mapped
            // to Stage.BossKeys[3]. A word that is already in Stage.BossKeys is returned as is,
            // and anything else gives null.
            if (string.IsNullOrEmpty(w)) return null;
            string k = w.ToLowerInvariant();
            if (Array.IndexOf(Stage.BossKeys, k) >= 0) return k;
            int i = Array.IndexOf(BossNames, k);
            return i < 0 ? null : Stage.BossKeys[i];
        }

        // Найвища довіра ворона, що з гравцем (що в кишені, що на плечі)
        static int TrustNow(Player p)
        {
            // If neither raven is worn, both sides are 0 and the result is 0.
            ItemDrop.ItemData hu, mu;
            RavenItem.Worn(p, out hu, out mu);
            return Mathf.Max(hu != null ? Trust.SettledLevel(hu) : 0, mu != null ? Trust.SettledLevel(mu) : 0);
        }

        /// <summary>
        /// Two-character operators come first, so "&gt;=5" reads as "&gt;=" with 5, not "&gt;" with
        /// "=5".
        /// </summary>
        static readonly string[] Ops = { ">=", "<=", ">", "<", "=" };

        /// <summary>
        /// Accepts the operator glued to the number ("&lt;3"), as a separate word ("&lt; 3"), or
        /// left out ("3" means "&gt;= 3"). It returns false when the number word is missing or is
        /// not an integer; op and n are then the defaults.
        /// </summary>
        static bool ReadCmp(string[] a, int at, out string op, out int n)
        {
            op = ">=";
            n = 0;
            if (a.Length <= at) return false;
            string w = a[at];
            foreach (string o in Ops)
                if (w.StartsWith(o)) { op = o; w = w.Substring(o.Length); break; }
            if (w.Length == 0)
            {
                if (a.Length <= at + 1) return false;
                w = a[at + 1];
            }
            int v;
            if (!int.TryParse(w, out v)) return false;
            n = v;
            return true;
        }

        /// <summary>
        /// Parse-time form of ReadCmp: null when the comparison reads, otherwise the error text for
        /// the player.
        /// </summary>
        internal static string CmpCheck(string[] a, int at)
        {
            string op;
            int n;
            return ReadCmp(a, at, out op, out n) ? null : "потрібне число (N, >= N, < N…)";
        }

        /// <summary>
        /// The words are read again on every test. Example: with have = 4, "stage &gt; 3" gives op
        /// "&gt;" and n 3, so the result is true. An unreadable comparison is false.
        /// </summary>
        internal static bool Compare(int have, string[] a, int at)
        {
            string op;
            int n;
            if (!ReadCmp(a, at, out op, out n)) return false;
            switch (op)
            {
                case ">": return have > n;
                case "<": return have < n;
                case "<=": return have <= n;
                case "=": return have == n;
                default: return have >= n;
            }
        }

        /// <summary>
        /// Splits only on commas, with no quoting, so a comma can never appear inside a condition.
        /// Text keeps the original piece, including any "!". Only the kind name is lowercased, so
        /// names, prefabs and keys keep their case.
        /// </summary>
        internal static List<Cond> Parse(string text, List<string> errors)
        {
            List<Cond> list = new List<Cond>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string raw in text.Split(','))
            {
                string s = raw.Trim();
                if (s.Length == 0) continue;
                Cond c = new Cond { Text = s };
                if (s.StartsWith("!"))
                {
                    c.Not = true;
                    s = s.Substring(1).Trim();
                }
                c.A = s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // A piece such as "!" alone has no words left and is dropped with no error.
                if (c.A.Length == 0) continue;
                c.A[0] = c.A[0].ToLowerInvariant();
                Kind k;
                string bad = null;
                // The checks run in order, unknown kind, then too few words, then the kind's own
                // Check, and the first failure is the one reported.
                if (!Kinds.TryGetValue(c.A[0], out k)) bad = "невідома умова «" + c.A[0] + "»";
                else if (c.A.Length - 1 < k.Min) bad = "мало слів: " + k.Usage;
                else if (k.Check != null) bad = k.Check(c.A);
                // Errors are collected but the list still comes back complete; Cached throws the
                // whole list away, while Explain shows it.
                if (bad != null)
                {
                    if (errors != null) errors.Add(c.Text + ": " + bad);
                    // Мертва умова лишається в списку й завжди хибна.
                    list.Add(new Cond { Text = c.Text, A = c.A, Kind = Never });
                    continue;
                }
                c.Kind = k;
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Its Why is null, so a dead condition gets no reason from WhyNot.
        /// </summary>
        static readonly Kind Never = new Kind { Usage = "(помилка)", Test = (p, a) => false };

        /// <summary>
        /// A null list holds. Evaluation stops at the first condition that fails.
        /// </summary>
        internal static bool All(Player p, List<Cond> l)
        {
            if (l == null) return true;
            foreach (Cond c in l)
                if (!c.Test(p)) return false;
            return true;
        }

        // Що висить і ЧОМУ (для гравця й для виправлення).
        internal static string Failing(Player p, List<Cond> l, out string why)
        {
            // Returns the Text of the first condition that fails, with its reason in why when
            // there is one. It returns null when every condition holds or the list is null.
            why = null;
            if (l == null) return null;
            foreach (Cond c in l)
                if (!c.Test(p)) { why = WhyNot(p, c); return c.Text; }
            return null;
        }

        // Причина лише для ствердної умови, що має Why; збій — у лог.
        static string WhyNot(Player p, Cond c)
        {
            // Negated conditions never get a reason, because the kind's Why explains only the
            // plain form.
            if (c.Not || c.Kind == null || c.Kind.Why == null) return null;
            // A throwing Why is logged and gives no reason, so the failing condition is still
            // returned.
            try { return c.Kind.Why(p, c.A); }
            catch (Exception e) { Story.Log("condition «" + c.Text + "» why: " + e.Message); return null; }
        }

        // Текстом: які умови так/ні і чому, помилки розбору та чи
        // справджуються всі разом.
        internal static string Explain(Player p, string text)
        {
            // Parses afresh, bypassing the cache and world mode, so parse errors are listed on
            // every call.
            List<string> errs = new List<string>();
            List<Cond> l = Parse(text, errs);
            StringBuilder sb = new StringBuilder();
            foreach (Cond c in l)
            {
                // Every condition is tested, even after one fails, unlike All.
                bool t = c.Test(p);
                string why = t ? null : WhyNot(p, c);
                sb.Append(t ? "✓ " : "✗ ").Append(c.Text).Append(why != null ? " — " + why : "").Append('\n');
            }
            foreach (string e in errs) sb.Append("! ").Append(e).Append('\n');
            // The conditions are tested again here to give the combined verdict.
            sb.Append(All(p, l) ? "Разом: так." : "Разом: ні.");
            return sb.ToString();
        }

        /// <summary>
        /// Lists the Usage of each registered kind, including those added by Register, in the
        /// dictionary's enumeration order.
        /// </summary>
        internal static string Help()
        {
            StringBuilder sb = new StringBuilder("Умови (через кому, ! — навпаки):");
            foreach (var kv in Kinds) sb.Append("\n  ").Append(kv.Value.Usage);
            return sb.ToString();
        }
    }

    /* Файли розповідей: вбудовані та з теки, названої в source.txt */
    internal static class StoryFiles
    {
        /// <summary>
        /// Each name is both a subfolder of the source folder and the middle segment of the
        /// embedded resource names, "RavenWatch.&lt;kind&gt;.".
        /// </summary>
        internal const string Quests = "quests";
        internal const string Scenes = "scenes";
        internal const string Npc = "npc";
        internal const string Talk = "talk";

        /// <summary>
        /// Cached source folder; null means only the embedded files are used.
        /// </summary>
        static string _source;
        /// <summary>
        /// Whether source.txt has been read since the start or the last Again.
        /// </summary>
        static bool _read;

        static string SourceFile
        {
            // Resolves to <BepInEx config>/RavenWatch/story/source.txt.
            get { return Path.Combine(Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "story"), "source.txt"); }
        }

        // Звідки ЧИТАЮТЬСЯ розповіді (source.txt, один запис — шлях теки).
        // Нема файлу чи теки — лише вбудовані.
        internal static string Source
        {
            get
            {
                // Only the first access reads the file; later accesses return the cached result,
                // even when it is null.
                if (_read) return _source;
                _read = true;
                _source = null;
                try
                {
                    if (File.Exists(SourceFile))
                    {
                        // Trailing slashes or backslashes are trimmed. An empty or missing folder,
                        // or a read failure, leaves null, so only the built-in files are used.
                        string p = File.ReadAllText(SourceFile, System.Text.Encoding.UTF8).Trim().TrimEnd('/', '\\');
                        if (p.Length > 0 && Directory.Exists(p)) _source = p;
                        else Story.Log("files: source.txt names «" + p + "» — no such folder: the built-in files are used");
                    }
                }
                catch (Exception e) { Story.Log("files: source.txt: " + e.Message); }
                return _source;
            }
        }

        // Перечитати source.txt при наступному зверненні.
        internal static void Again() { _read = false; }

        // story reload: перечитати все, що береться з файлів.
        internal static void ReloadAll()
        {
            // Again runs first so that any later loader reading Source sees the reread source.txt.
            // ForgetWrong precedes the scene, quest and tale reloads so that condition texts which
            // failed before are parsed again.
            Again();
            BodyClips.Load();
            StoryLooks.Reload();
            StoryPeople.Reload();
            Locs.Load();
            LocParts.Reread();
            LocState.Again();
            StoryCond.ForgetWrong();
            StoryTrackConds.Register();
            StoryScenes.Reload();
            StoryQuests.Reload();
            StoryTales.Reload();
        }

        /// <summary>
        /// Null when no source folder is set.
        /// </summary>
        static string Dir(string kind)
        { string s = Source; return s == null ? null : Path.Combine(s, kind); }

        // Спершу вбудовані файли, потім з теки (source або стара тека,
        // якщо її дозволено); файл з теки заміняє вбудований з тією ж назвою.
        internal static Dictionary<string, string> All(string kind) { return All(kind, null, false); }
        /// <summary>
        /// The key is the part after the prefix, so "RavenWatch.scenes.a.b.txt" becomes "a.b.txt";
        /// a folder file is keyed by its file name and overwrites the embedded entry. The legacy
        /// folder is used only when there is no source folder and legacyOn is set. A file that
        /// fails to read is logged and skipped.
        /// </summary>
        internal static Dictionary<string, string> All(string kind, string legacy, bool legacyOn)
        {
            Dictionary<string, string> all = new Dictionary<string, string>();
            string @ns = "RavenWatch." + kind + ".";
            System.Reflection.Assembly asm = typeof(StoryFiles).Assembly;
            foreach (string res in asm.GetManifestResourceNames())
                if (res.StartsWith(@ns) && res.EndsWith(".txt"))
                    try
                    { using (System.IO.Stream rs = asm.GetManifestResourceStream(res))
                      using (System.IO.StreamReader rd = new System.IO.StreamReader(rs, System.Text.Encoding.UTF8))
                          all[res.Substring(@ns.Length)] = rd.ReadToEnd(); }
                    catch (Exception e) { Story.Log("files: " + res + ": " + e.Message); }
            string dir = Dir(kind) ?? (legacyOn ? legacy : null);
            if (dir != null && Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "*.txt"))
                    try { all[Path.GetFileName(f)] = File.ReadAllText(f, System.Text.Encoding.UTF8); } catch (Exception e) { Story.Log("files: " + f + ": " + e.Message); }
            return all;
        }

        // Коментар — від " #" до кінця рядка
        internal static string Bare(string raw)
        {
            // Only " #" with a space before it starts a comment, so "a#b" is kept. Example: "boss
            // moder # note" becomes "boss moder".
            int c = raw.IndexOf(" #");
            return (c >= 0 ? raw.Substring(0, c) : raw).Trim();
        }

        // Рядки однієї розповіді з номерами: і вбудована, і з диска ідуть
        // тим самим шляхом.
        internal static IEnumerable<KeyValuePair<int, string>> Lines(string text)
        {
            // Line numbers are 1-based and count the skipped lines too, so they match the file.
            // Removing "\r" handles CRLF files.
            int line = 0;
            foreach (string raw0 in (text ?? "").Replace("\r", "").Split('\n'))
            {
                line++;
                string s = Bare(raw0);
                // A line that starts with "#" has no space before it, so Bare keeps it and it is
                // dropped here instead.
                if (s.Length == 0 || s.StartsWith("#")) continue;
                yield return new KeyValuePair<int, string>(line, s);
            }
        }

        // Один файл сцени/квесту/людини (ім'я рівно як воно в колекції)
        internal static string Text(string kind, string legacy, bool legacyOn, string file)
        {
            // Reads every file of this kind on each call; an unknown name gives "".
            string text;
            return All(kind, legacy, legacyOn).TryGetValue(file, out text) ? text : "";
        }

        // Куди писати: тека з source.txt, інакше стара тека.
        internal static string Target(string kind, string legacy) { return Dir(kind) ?? legacy; }

        // Чи задано теку в source.txt.
        internal static bool IsSource { get { return Source != null; } }

        /// <summary>
        /// Returns null on success, otherwise the error text.
        /// </summary>
        internal static string Save(string kind, string legacy, string file, string text)
        {
            if (!Story.GoodFile(file)) return "погана назва файлу «" + file + "»";
            string dir = Target(kind, legacy);
            try
            {
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, file);
                // A .bak copy is made only when writing to the legacy folder, that is, when no
                // source folder is set.
                if (!IsSource && File.Exists(path)) File.Copy(path, path + ".bak", true);
                // Line endings are written as "\n" only, in UTF-8 without a BOM.
                File.WriteAllText(path, text.Replace("\r", ""), new System.Text.UTF8Encoding(false));
                return null;
            }
            catch (Exception e) { return "не вдалося записати: " + e.Message; }
        }
    }

    /* Player's scene gait and body turns. Both are stored on the player's
     * ZDO, so every client sees them; this component reads them a few
     * times a second and poses the body. */
    [DefaultExecutionOrder(-900)]
    internal sealed class StoryGait : MonoBehaviour
    {
        /// <summary>
        /// Hashed ZDO field names; every client computes the same hash for the same string.
        /// </summary>
        static readonly int KGait = "RavenWatch_gait".GetStableHashCode();
        static readonly int KTurns = "RavenWatch_sceneTurns".GetStableHashCode();

        // Scene turns on/off for the player (torso toward the view).
        internal static void Turns(Player p, bool on)
        {
            ZDO z = p != null ? NetFlag.Zdo(p, true) : null;
            // Writes only when the value differs, so repeated calls do not rewrite the field.
            if (z != null && z.GetBool(KTurns, false) != on) z.Set(KTurns, on);
        }

        /// <summary>
        /// _turns is the turn switch as read from the ZDO at the last poll.
        /// </summary>
        BodyTurn _turn;
        bool _turns;

        // Sets the player's gait ("none" clears it); the value is
        // replicated, so everyone sees it.
        internal static string Set(Player p, string word)
        {
            // Returns null on success, or when there is no player or ZDO. The "none" check is
            // exact and runs before the known-gait check. A known word is stored lowercased; an
            // unknown one returns usage text.
            ZDO z = p != null ? NetFlag.Zdo(p, true) : null;
            if (z == null) return null;
            if (word == "none") { if (z.GetString(KGait, "").Length > 0) z.Set(KGait, ""); return null; }
            if (!BodyGait.Known(word)) return "player gait none|" + BodyGait.Kinds;
            z.Set(KGait, word.ToLowerInvariant());
            return null;
        }

        // After a scene ends: let the turn settle.
        internal static void Settle(Player p)
        {
            StoryGait x = p != null ? p.GetComponent<StoryGait>() : null;
            if (x != null && x._turn != null) x._turn.Settle();
        }

        /// <summary>
        /// _kind and _ver record the gait word and BodyGait.Ver that _style was built from. _next
        /// is the time of the next ZDO poll, _was marks that the body has been posed, and _z is the
        /// ZDO from the last poll.
        /// </summary>
        Player _p;
        BodyGait _b;
        BodyGait.Style _style;
        string _kind = "";
        float _next;
        bool _was;
        int _ver;
        ZDO _z;

        /// <summary>
        /// On an object without a Player, _b stays null and LateUpdate does nothing.
        /// </summary>
        void Awake()
        {
            _p = GetComponent<Player>();
            if (_p != null)
            {
                _b = new BodyGait(this, _p);
                _turn = new BodyTurn(_p){ SettleOnStop = true };
            }
        }

        void LateUpdate()
        {
            if (_b == null) return;
            Gait();
            // Turning is off mid-attack, dead, attached, sitting, swimming,
            // crouching, airborne, and while the animator holds the legs.
            BodyAnimator anim = BodyAnimator.Of(_p);
            // The turn is posed every frame; the flag is true only while scene turns are on and
            // none of the blocking states apply.
            _turn.Pose(_turns && (anim == null || !anim.HoldsLegs)
                && !_p.InAttack() && !_p.IsDead() && !_p.IsAttached() && !_p.IsSitting()
                && !_p.IsSwimming() && !_p.IsCrouching() && _p.IsOnGround());
        }

        /// <summary>
        /// Polls the ZDO at most every 0.25 s (for example, a poll at 10.1 s sets the next one for
        /// 10.35 s), but poses the body every frame.
        /// </summary>
        void Gait()
        {
            if (Time.time >= _next)
            {
                _next = Time.time + 0.25f;
                ZDO zdo = _z = NetFlag.Zdo(_p, false);
                _turns = zdo != null && zdo.GetBool(KTurns, false);
                string kind = zdo != null ? zdo.GetString(KGait, "") : "";
                if (kind.Length > 0) BodyGait.Look();
                // The style is rebuilt when the gait word changes, or when BodyGait.Ver moves on
                // from the one the style was built with.
                if (kind != _kind || _ver != BodyGait.Ver)
                {
                    _kind = kind;
                    _ver = BodyGait.Ver;
                    // An empty word gives a null style, meaning no gait.
                    _style = kind.Length > 0 ? BodyGait.Made(kind, 0.5f, 0.5f, 0f, 0.5f, 0) : null;
                }
                // Promote the animator as soon as either feature wants it.
                bool want = _turns || _style != null;
                BodyAnimator an = want ? BodyAnimator.For(_p) : BodyAnimator.Of(_p);
                if (an != null) an.EveryFrame(2, want);
            }
            // _was ensures Rest runs only once after the gait is cleared, not on every frame.
            if (_style == null)
            {
                // No gait: rest the body once, then leave it alone.
                if (_was) { _b.Rest(); _was = false; }
                return;
            }
            // Until the body is ready, nothing is posed and _was stays unchanged.
            if (!_b.Ready()) return;
            _was = true;
            BodyAnimator anim = BodyAnimator.Of(_p);
            ZDO z = _z; // refreshed every 0.25 s above
            // Busy also covers an emote in the player's ZDO, which is read from the ZDO cached at
            // the last poll.
            bool busy = anim != null && anim.CodeBusy
                || (_p.InAttack() || _p.IsDead() || _p.IsAttached() || _p.IsSitting()
                    || _p.IsSwimming() || _p.IsCrouching())
                || (z != null && z.GetString(ZDOVars.s_emote, "").Length > 0);
            _b.Pose(_style, 0f, null, busy);
        }
    }

    /// <summary>
    /// Postfix on Player.Awake adds one StoryGait to each Player that lacks it. Exceptions are
    /// caught and passed to PatchGuard.Fail rather than leaving Player.Awake.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class StoryGaitPatch
    {
        static void Postfix(Player __instance)
        {
            try
            {
                if (__instance.GetComponent<StoryGait>() == null) __instance.gameObject.AddComponent<StoryGait>();
            }
            catch (Exception e) { PatchGuard.Fail("StoryGaitPatch", e); }
        }
    }
}
