/*
 * Keeps each player's raven-rune journal as one semicolon-separated string in Player.m_customData.
 * The string is parsed into a Data object, which a single static cache reuses while the stored
 * string is unchanged. Changes read the journal with Of, edit the returned Data and call Save,
 * which re-encodes it, refreshes the cache and bumps Version. Notches accumulate into randomly
 * opened runes, each given a free effect of its kind from WearCatalog, and each rune's holder is
 * recorded as an "h."/"m." raven tag, "-" for nobody, or no entry. The put-on, take-off, weave and
 * slot-tracking paths edit the ravens' wear through RavenWear and end in Changed, while ShownCode
 * filters what others see and KeepOwn strips from the raven itself any effect no held rune backs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // <summary>Журнал рун воронів у customData гравця: які руни відкрито
    //          зарубками, який ефект Фреї/Бальдра/Геймдаля дає кожна і
    //          на якому вороні вона горить. Ефекти лежать у wear ворона
    //          (m_customData), і їх бачать усі поряд.</summary>
    internal static class RuneBook
    {
        /// <summary>
        /// Mutable in-memory form of the journal string; Parse and Code convert between the two,
        /// and Of hands out one shared instance, so edits made to it are visible to later Of calls
        /// even before Save.
        /// </summary>
        internal sealed class Data
        {
            /// <summary>
            /// Code writes runes in this order, and every loop over the journal here (Track, Lost,
            /// FillWaiting, the console listing) follows it.
            /// </summary>
            public readonly List<string> Order = new List<string>();           // id — у порядку відкриття
            /// <summary>
            /// Rune id to effect id; a key here is what makes a rune count as opened, and an empty
            /// value means the rune waits for a free effect.
            /// </summary>
            public readonly Dictionary<string, string> WearOf = new Dictionary<string, string>();
            public readonly List<string> New = new List<string>();           // ще не бачені
            public string Bind = "";                                         // створений в'яз
            public readonly List<string> BindRunes = new List<string>();     // руни в'язу
            public readonly List<string> Binds = new List<string>();         // знайдені в'язі
            public readonly Dictionary<string, int> Stars = new Dictionary<string, int>(); // зірки руни
            /// <summary>
            /// Holder per rune: a raven tag such as "h.&lt;id&gt;", a bare id, or "-" for nobody; a
            /// missing entry means no holder was ever recorded, which Held and Holds treat
            /// differently from "-".
            /// </summary>
            public readonly Dictionary<string, string> On = new Dictionary<string, string>(); // руна → ворон
            /// <summary>
            /// Pairs with keys Parse does not know, kept in order and appended back by Code so
            /// foreign fields survive a round trip.
            /// </summary>
            public readonly List<KeyValuePair<string, string>> Other = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Not capped by Parse; AddNotches spends it in NotchesPerRune steps.
            /// </summary>
            public int Notches;   // зарубки до наступної руни
            public int Gold;      // золоті руни, ще не вкладені
            public int GoldEver;  // усього золотих

            internal int Opened { get { return Order.Count; } }
            internal string WearFor(string rune)
            {
                string s;
                // A null rune, an unknown rune or a stored null all give "", so callers can test
                // Length without null checks.
                return rune != null && WearOf.TryGetValue(rune, out s) ? (s ?? "") : "";
            }
            /// <summary>
            /// Also true for a rune whose effect is still empty, since opening adds the key even
            /// when no effect is found.
            /// </summary>
            internal bool Has(string rune) { return WearOf.ContainsKey(rune); }
            /// <summary>
            /// Bind must be non-empty as well, so ids in BindRunes without a woven bind do not
            /// count.
            /// </summary>
            internal bool InBind(string rune) { return Bind.Length > 0 && BindRunes.Contains(rune); }
            internal int StarsOf(string rune)
            {
                int n;
                return rune != null && Stars.TryGetValue(rune, out n) ? n : 0;
            }
            internal string HolderOf(string rune)
            {
                string s;
                return rune != null && On.TryGetValue(rune, out s) ? s : null;
            }

            /// <summary>
            /// Reads "key=value" parts separated by ';' and lists separated by ','; parts with no
            /// '=' or an empty key are skipped, and a null or empty string yields an empty journal.
            /// Example: "v=1;n=3;r=fehu:x1,uruz:" gives Notches 3 and Order [fehu, uruz], with uruz
            /// waiting.
            /// </summary>
            internal static Data Parse(string raw)
            {
                Data d = new Data();
                if (string.IsNullOrEmpty(raw)) return d;
                foreach (string part in raw.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = part.Substring(0, eq), v = part.Substring(eq + 1);
                    switch (k)
                    {
                        // "v" is read and discarded; Code always writes the current Format.
                        case "v": break;
                        case "b":
                            // Lists drop empty items and keep only the first copy of a duplicate.
                            foreach (string id in v.Split(','))
                                if (id.Length > 0 && !d.Binds.Contains(id)) d.Binds.Add(id);
                            break;
                        case "n": d.Notches = Int(v); break;
                        case "g": d.Gold = Int(v); break;
                        case "gt": d.GoldEver = Int(v); break;
                        case "new":
                            foreach (string id in v.Split(','))
                                if (id.Length > 0 && !d.New.Contains(id)) d.New.Add(id);
                            break;
                        case "x": d.Bind = v; break;
                        case "s":
                            foreach (string pair in v.Split(','))
                            {
                                int c2 = pair.IndexOf(':');
                                // Star counts are clamped to 0..3; a pair with no ':' or an empty
                                // id is ignored.
                                if (c2 > 0) d.Stars[pair.Substring(0, c2)] = Mathf.Clamp(Int(pair.Substring(c2 + 1)), 0, 3);
                            }
                            break;
                        case "on":
                            foreach (string pair in v.Split(','))
                            {
                                int c3 = pair.IndexOf(':');
                                // Requires a non-empty holder after the colon, so "fehu:" leaves
                                // the rune with no recorded holder.
                                if (c3 > 0 && c3 < pair.Length - 1) d.On[pair.Substring(0, c3)] = pair.Substring(c3 + 1);
                            }
                            break;
                        case "xr":
                            foreach (string id in v.Split(','))
                                if (id.Length > 0 && !d.BindRunes.Contains(id)) d.BindRunes.Add(id);
                            break;
                        case "r":
                            foreach (string pair in v.Split(','))
                            {
                                int c = pair.IndexOf(':');
                                // An entry without ':' is an opened rune with an empty, waiting
                                // effect; the first occurrence of an id wins.
                                string id = c >= 0 ? pair.Substring(0, c) : pair, w = c >= 0 ? pair.Substring(c + 1) : "";
                                if (id.Length == 0 || d.WearOf.ContainsKey(id)) continue;
                                d.Order.Add(id); d.WearOf[id] = w;
                            }
                            break;
                        default:
                            d.Other.Add(new KeyValuePair<string, string>(k, v));
                            break;
                    }
                }
                return d;
            }
            /// <summary>
            /// Writes v and n always, other keys only when they carry data. Stars and holders are
            /// written only for runes in Order, and stars only when above zero, so entries for
            /// unopened runes are dropped on save; xr is written only together with a non-empty x.
            /// </summary>
            internal string Code()
            {
                StringBuilder sb = new StringBuilder("v=").Append(Format).Append(";n=").Append(Notches);
                if (Order.Count > 0)
                {
                    sb.Append(";r=");
                    for (int i = 0; i < Order.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append(Order[i]).Append(':').Append(WearFor(Order[i]));
                    }
                }
                if (New.Count > 0) sb.Append(";new=").Append(string.Join(",", New.ToArray()));
                if (Bind.Length > 0) sb.Append(";x=").Append(Bind).Append(";xr=").Append(string.Join(",", BindRunes.ToArray()));
                if (Binds.Count > 0) sb.Append(";b=").Append(string.Join(",", Binds.ToArray()));
                if (Gold > 0) sb.Append(";g=").Append(Gold);
                if (GoldEver > 0) sb.Append(";gt=").Append(GoldEver);
                bool first = true;
                foreach (string id in Order)
                {
                    int n;
                    if (Stars.TryGetValue(id, out n) && n > 0)
                    {
                        sb.Append(first ? ";s=" : ",").Append(id).Append(':').Append(n);
                        first = false;
                    }
                }
                first = true;
                foreach (string id in Order)
                {
                    string on;
                    if (On.TryGetValue(id, out on) && !string.IsNullOrEmpty(on))
                    {
                        sb.Append(first ? ";on=" : ",").Append(id).Append(':').Append(on);
                        first = false;
                    }
                }
                foreach (KeyValuePair<string, string> p in Other) sb.Append(';').Append(p.Key).Append('=').Append(p.Value);
                return sb.ToString();
            }
            /// <summary>
            /// Parses invariant-culture integers; negatives become 0 and unparsable text becomes 0.
            /// </summary>
            private static int Int(string s)
            {
                int n;
                return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? Mathf.Max(0, n) : 0;
            }
        }

        /// <summary>
        /// customData key under which the encoded journal is stored.
        /// </summary>
        internal const string Key = "RavenWatch_runes";
        internal const int Format = 1;
        /// <summary>
        /// Static and writable rather than const; AddNotches, FillWaiting and the console read its
        /// current value on each call.
        /// </summary>
        internal static int NotchesPerRune = 5;
        /// <summary>
        /// Twenty-four runes, eight of each kind; OpenOne draws uniformly from the ones not yet in
        /// the journal, and Def searches this array.
        /// </summary>
        internal static readonly RuneDef[] All = new RuneDef[]
        {
            new RuneDef("fehu", "ᚠ", Lang.K("Феху"), WearKind.Freya),
            new RuneDef("uruz", "ᚢ", Lang.K("Уруз"), WearKind.Freya),
            new RuneDef("thurisaz", "ᚦ", Lang.K("Турисаз"), WearKind.Freya),
            new RuneDef("ansuz", "ᚨ", Lang.K("Ансуз"), WearKind.Freya),
            new RuneDef("raido", "ᚱ", Lang.K("Райдо"), WearKind.Freya),
            new RuneDef("kenaz", "ᚲ", Lang.K("Кеназ"), WearKind.Freya),
            new RuneDef("gebo", "ᚷ", Lang.K("Гебо"), WearKind.Freya),
            new RuneDef("wunjo", "ᚹ", Lang.K("Вуньо"), WearKind.Freya),
            new RuneDef("hagalaz", "ᚺ", Lang.K("Хагалаз"), WearKind.Baldr),
            new RuneDef("naudiz", "ᚾ", Lang.K("Наутіз"), WearKind.Baldr),
            new RuneDef("isa", "ᛁ", Lang.K("Іса"), WearKind.Baldr),
            new RuneDef("jera", "ᛃ", Lang.K("Єра"), WearKind.Baldr),
            new RuneDef("eihwaz", "ᛇ", Lang.K("Ейваз"), WearKind.Baldr),
            new RuneDef("perthro", "ᛈ", Lang.K("Перто"), WearKind.Baldr),
            new RuneDef("algiz", "ᛉ", Lang.K("Альгіз"), WearKind.Baldr),
            new RuneDef("sowilo", "ᛊ", Lang.K("Совіло"), WearKind.Baldr),
            new RuneDef("tiwaz", "ᛏ", Lang.K("Тейваз"), WearKind.Heimdall),
            new RuneDef("berkano", "ᛒ", Lang.K("Беркана"), WearKind.Heimdall),
            new RuneDef("ehwaz", "ᛖ", Lang.K("Еваз"), WearKind.Heimdall),
            new RuneDef("mannaz", "ᛗ", Lang.K("Манназ"), WearKind.Heimdall),
            new RuneDef("laguz", "ᛚ", Lang.K("Лагуз"), WearKind.Heimdall),
            new RuneDef("ingwaz", "ᛜ", Lang.K("Інгваз"), WearKind.Heimdall),
            new RuneDef("dagaz", "ᛞ", Lang.K("Дагаз"), WearKind.Heimdall),
            new RuneDef("othala", "ᛟ", Lang.K("Отала"), WearKind.Heimdall)
        };
        // у вкладці «Образ», заголовки за видом
        internal static readonly string[] KindTitles = Lang.Keys("Руни Фреї", "Руни Бальдра", "Руни Геймдаля");
        /// <summary>
        /// Three entries in the Freya, Baldr, Heimdall order used by KindTitles and KindWhat.
        /// </summary>
        internal static readonly string[] KindOne = Lang.Keys("руна Фреї", "руна Бальдра", "руна Геймдаля");
        internal static readonly string[] KindWhat = Lang.Keys("колір пір'я, очі й полиск", "сталий ефект навколо ворона", "слід у польоті");
        // шанс золотої руни: з GoldFrom відкритих — GoldBase відсотків,
        // далі ще GoldStep за кожну відкриту понад GoldGrowFrom;
        // менше GoldFrom шансу нема.
        internal static float GoldBase = 15f, GoldStep = 2f;
        /// <summary>
        /// GoldChance reads these at call time; see the worked numbers there.
        /// </summary>
        internal static int GoldFrom = 3, GoldGrowFrom = 6;

        /// <summary>
        /// Per-slot customData keys that remember the tag of the last raven Track saw in the Hugin
        /// and Munin slots.
        /// </summary>
        private const string ActiveH = "RavenWatch_runesActiveH";
        private const string ActiveM = "RavenWatch_runesActiveM";

        /// <summary>
        /// Single-slot cache keyed only on the raw string; any player whose stored string equals
        /// _raw gets the same Data instance.
        /// </summary>
        private static string _raw;          // запис, з якого зібрано кеш
        private static Data _cache;
        /// <summary>
        /// Bumped by Save, Changed and the reset command; KeepOwn uses it to drop its memo.
        /// </summary>
        internal static int Version;         // зростає, щойно книга змінилась

        /// <summary>
        /// Linear search; returns null for ids not in All, which Parse can still load from a stored
        /// string, so callers skip such runes.
        /// </summary>
        internal static RuneDef Def(string id)
        {
            foreach (RuneDef d in All) if (d.Id == id) return d;
            return null;
        }

        // <summary>Журнал гравця: розібраний кеш, доки запис у customData
        //          той самий; змінюється через Save.</summary>
        internal static bool KnowsBind(Player p, string id)
        {
            // Looks only at the list of found binds, not at the currently woven one.
            return Of(p).Binds.Contains(id);
        }

        internal static void AddBind(Player p, string id)
        {
            Data d = Of(p);
            // A known bind is not added again and causes no save.
            if (d.Binds.Contains(id)) return;
            d.Binds.Add(id);
            Save(p, d);
        }

        /// <summary>
        /// A missing player or a missing key both read as "", which parses to an empty journal. The
        /// cache is rebuilt only when the stored string differs from the one it was built from, so
        /// outside writes to m_customData are picked up on the next call.
        /// </summary>
        internal static Data Of(Player p)
        {
            string raw;
            if (p == null || !p.m_customData.TryGetValue(Key, out raw)) raw = "";
            if (_cache != null && raw == _raw) return _cache;
            _raw = raw;
            _cache = Data.Parse(raw);
            return _cache;
        }
        /// <summary>
        /// Encodes d, stores it and makes d the cached instance, so the string and the cache agree;
        /// a null player saves nothing.
        /// </summary>
        internal static void Save(Player p, Data d)
        {
            if (p == null) return;
            string raw = d.Code();
            p.m_customData[Key] = raw;
            _raw = raw; _cache = d; Version++;
        }

        // <summary>Шанс золотої руни: 0, доки відкрито менше GoldFrom,
        //          далі GoldBase і ще GoldStep за кожну відкриту понад
        //          GoldGrowFrom.</summary>
        internal static float GoldChance(int opened)
        {
            // Example with the defaults: 2 opened gives 0, 3 to 6 give 0.15, 10 gives (15 +
            // 4·2)/100 = 0.23, and all 24 give 0.51; Clamp01 caps large tunings at 1.
            if (opened < GoldFrom) return 0f;
            float p = GoldBase + Mathf.Max(0, opened - GoldGrowFrom) * GoldStep;
            return Mathf.Clamp01(p / 100f);
        }

        // <summary>Нові зарубки: кожні NotchesPerRune відкривають руну,
        //          решта лишається в журналі.</summary>
        internal static List<string> AddNotches(Player p, int n)
        {
            // StoryBus is told only about real positive additions; the private overload also
            // serves settling with zero.
            if (p != null && n > 0) StoryBus.Raise("notches", "", n);
            return AddNotches(p, n, false);
        }
        private static List<string> AddNotches(Player p, int n, bool settle)
        {
            List<string> opened = new List<string>();
            // Parses as p == null || (n <= 0 && !settle): with settle, a zero addition still runs
            // the loop to spend notches already stored.
            if (p == null || n <= 0 && !settle) return opened;
            Data d = Of(p);
            d.Notches += n;
            // Example with 5 per rune: 3 stored plus 8 new is 11, which opens two runes and leaves
            // 1.
            while (d.Notches >= NotchesPerRune)
            {
                string rune = OpenOne(d);
                if (rune == null) { d.Notches = NotchesPerRune - 1; break; }   // усі відкриті: лишок чекає за крок до руни
                d.Notches -= NotchesPerRune;
                opened.Add(rune);
            }
            // Saved before announcing, so TellOpened and anything it triggers read the updated
            // journal.
            Save(p, d);
            foreach (string rune in opened) TellOpened(p, d, rune);
            return opened;
        }
        private static string OpenOne(Data d)
        {
            List<RuneDef> closed = new List<RuneDef>();
            foreach (RuneDef r in All) if (!d.Has(r.Id)) closed.Add(r);
            if (closed.Count == 0) return null;
            // Random.Range with int bounds excludes the upper bound, so every closed rune is
            // equally likely.
            RuneDef rd = closed[UnityEngine.Random.Range(0, closed.Count)];
            // PickWear runs before the rune joins Order, so its choice excludes only effects given
            // by runes opened earlier.
            string wear = PickWear(d, rd.Kind);
            d.Order.Add(rd.Id);
            d.WearOf[rd.Id] = wear;
            // Recorded as "-" rather than left missing, so Held refuses every tagged raven until
            // PutOn assigns a holder.
            d.On[rd.Id] = "-";                               // ще ні на кому
            if (!d.New.Contains(rd.Id)) d.New.Add(rd.Id);
            Log("rune " + rd.Id + " opened with «" + d.WearFor(rd.Id) + "» (" + d.Opened + " of " + All.Length + ")");
            return rd.Id;
        }
        // <summary>Вільний ефект цього виду з каталогу, якого ще не дає жодна
        //          руна. Порожньо, коли каталог вичерпано: руна чекає.</summary>
        private static string PickWear(Data d, WearKind kind)
        {
            // Collects the non-empty effects of this kind already given by opened runes, so no two
            // runes share an effect.
            HashSet<string> taken = new HashSet<string>();
            foreach (string rune in d.Order)
            {
                RuneDef def = Def(rune);
                if (def != null && def.Kind == kind && d.WearFor(rune).Length > 0) taken.Add(d.WearFor(rune));
            }
            List<WearDef> free = new List<WearDef>();
            foreach (WearDef e in WearCatalog.Of(kind)) if (!taken.Contains(e.Id)) free.Add(e);
            if (free.Count == 0)
            {
                Log("no free " + WearCatalog.KindNames[(int)kind] + " effect in the catalog: the rune waits for one");
                return "";
            }
            // Uniform over the free effects; a rune left with "" is filled later by FillWaiting.
            return free[UnityEngine.Random.Range(0, free.Count)].Id;
        }
        // <summary>Відкриває руни за накопичені зарубки й дає ефект рунам,
        //          що чекають або чий ефект зник (нема ні вбудованого, ні
        //          файлу), якщо вони не у в'язі.</summary>
        internal static void FillWaiting(Player p)
        {
            Data d = Of(p);
            // Spends notches that reached the threshold without an AddNotches call, for example
            // after NotchesPerRune is lowered, then reads the journal again.
            if (d.Notches >= NotchesPerRune) { AddNotches(p, 0, true); d = Of(p); }
            bool changed = false;
            foreach (string id in d.Order)
            {
                RuneDef rd = Def(id);
                if (rd == null) continue;
                string w = d.WearFor(id);
                // Only a non-empty effect can be kept; a rune with an empty effect is offered a
                // new one even while it is in the bind.
                if (w.Length > 0 && (!Gone(rd.Kind, w) || d.InBind(id))) continue;   // жива або у в'язі
                // Each assignment updates WearOf before the next rune is handled, so PickWear does
                // not give one effect to two runes in this pass.
                string fresh = PickWear(d, rd.Kind);
                if (fresh.Length == 0) continue;
                if (w.Length > 0) Log("rune " + id + ": its effect «" + w + "» is gone (no built-in, no file), takes «" + fresh + "»");
                // A new effect resets the holder to "-", so no raven keeps a claim made for the
                // old effect.
                d.WearOf[id] = fresh; d.On[id] = "-";
                changed = true;
            }
            if (changed) Save(p, d);
        }
        private static bool Gone(WearKind k, string id)
        {
            // Freya effects are looks checked against RavenLooks; the other two kinds are checked
            // against FxLib, where the effect whose Id matches FxLib.Live also counts as present.
            return k == WearKind.Freya ? !RavenLooks.IsBuiltin(id) && !RavenLooks.HasFile(id)
                : !FxLib.IsBuiltin(id) && !FxLib.HasFile(id) && (FxLib.Live == null || FxLib.Live.Id != id);
        }
        private static void TellOpened(Player p, Data d, string rune)
        {
            RuneDef rd = Def(rune);
            // wd is null while the rune waits, and the message then uses a placeholder phrase.
            WearDef wd = WearCatalog.Find(rd.Kind, d.WearFor(rune));
            RavenMsg.Center(p, Lang.F("Руна загорілась: {0} — {1}", Lang.T(rd.Name), wd != null ? wd.Name : Lang.T("її сила ще проявиться")), 1);
            RavenFx.Play("sfx_raven_kaw", p.transform.position, Quaternion.identity);
        }
        // <summary>Додає золоті руни: вони чекають у журналі, доки гравець
        //          не вкладе їх у дар.</summary>
        internal static void AddGold(Player p, int n)
        {
            // GoldEver grows alongside Gold and is never reduced here, so it counts every gold
            // rune granted.
            if (p == null || n <= 0) return;
            Data d = Of(p);
            d.Gold += n; d.GoldEver += n;
            Save(p, d);
            StoryBus.Raise("gold", "", n);
            RavenMsg.Center(p, Lang.T("Одін дав тобі золоту руну. Вклади її в дар у книзі воронів, вкладка «Образ»."), 1);
            RavenFx.Play("sfx_raven_kaw", p.transform.position, Quaternion.identity);
        }

        // <summary>Сплітає в'язь із рун: знімає їх з воронів і записує
        //          в'язь у журнал.</summary>
        internal static void SetBind(Player p, Bind b, List<string> runes)
        {
            if (p == null || b == null) return;
            // Runes are stripped from every raven, including those off the shoulder, and the
            // journal is read only after these take-offs, which can save it.
            foreach (string id in runes) TakeOff(p, id, true);       // руни в'язі сходять з воронів
            Data d = Of(p);
            d.Bind = b.Id();
            // The elements are copied into BindRunes, so later changes to the caller's list do not
            // reach the journal.
            d.BindRunes.Clear(); d.BindRunes.AddRange(runes);
            Save(p, d);
            Log("woven " + d.Bind + " from " + string.Join(",", runes.ToArray()));
            Changed(p);
        }
        internal static void Unweave(Player p)
        {
            Data d = Of(p);
            // With no bind there is nothing to save and nothing to redress.
            if (d.Bind.Length == 0) return;
            Log("unwoven " + d.Bind);
            // The runes stay in the journal with their effects; only the bind and its rune list
            // are cleared.
            d.Bind = ""; d.BindRunes.Clear();
            Save(p, d);
            Changed(p);
        }

        // <summary>Витратити одну золоту руну.</summary>
        internal static void SpendGold(Player p)
        {
            Data d = Of(p);
            // Does nothing when no gold is left, so Gold never goes below zero here.
            if (d.Gold <= 0) return;
            d.Gold--;
            Save(p, d);
        }
        internal static void Seen(Player p)
        {
            Data d = Of(p);
            // Saves only when there were unseen runes.
            if (d.New.Count == 0) return;
            d.New.Clear();
            Save(p, d);
        }
        internal static WearDef EffectOf(Data d, string rune)
        {
            RuneDef rd = Def(rune);
            string wd;
            // Null for an unknown rune, an unopened rune, or an effect id WearCatalog.Find does
            // not resolve.
            return rd != null && d.WearOf.TryGetValue(rune, out wd) ? WearCatalog.Find(rd.Kind, wd) : null;
        }

        internal static string Tag(ItemDrop.ItemData item)
        {
            // A raven gets a tag only once Backup gives it an id; "m." marks Munin and "h." Hugin,
            // and anything that is not a raven gets null.
            string id = Backup.Id(item);
            if (string.IsNullOrEmpty(id)) return null;
            bool m;
            return RavenItem.IsRaven(item, out m) ? (m ? "m." : "h.") + id : null;
        }
        // "m.7f3c..." → "7f3c..."; без префікса повертає як є
        private static string IdOf(string holder) { return holder != null && holder.Length > 2 && holder[1] == '.' ? holder.Substring(2) : holder; }
        /// <summary>
        /// Bare ids and "-" count as not Munin.
        /// </summary>
        private static bool MuninHolder(string holder) { return holder != null && holder.StartsWith("m.", StringComparison.Ordinal); }

        // <summary>Відкрита руна цього виду, що дає цей ефект, або null.</summary>
        internal static string RuneOfEffect(Data d, WearKind k, string effect)
        {
            // Scans in opening order and returns the first match; PickWear keeps effects unique
            // per kind, so normally at most one rune matches.
            if (d == null || string.IsNullOrEmpty(effect)) return null;
            foreach (string rune in d.Order)
            {
                RuneDef rd = Def(rune);
                if (rd != null && rd.Kind == k && d.WearFor(rune) == effect) return rune;
            }
            return null;
        }
        // <summary>Чи може цей ворон нести ефект руни: руна не у в'язі, і
        //          вона ні на кому або саме на ньому.</summary>
        internal static bool Held(Data d, string rune, ItemDrop.ItemData item)
        {
            // A bind shields its runes from every raven.
            if (d == null || rune == null || item == null || d.InBind(rune)) return false;
            string tag = Tag(item), on = d.HolderOf(rune);
            // An untagged raven or a rune with no recorded holder passes; "-" fails for any tagged
            // raven, and a holder stored as either the full tag or the bare id matches.
            return tag == null || on == null || on == tag || on == IdOf(tag);
        }
        // <summary>Як Held; нічию руну власний ворон гравця прописує за собою.</summary>
        internal static bool Holds(Player p, Data d, string rune, ItemDrop.ItemData item)
        {
            if (!Held(d, rune, item)) return false;
            string tag = Tag(item);
            // Only the local player's own raven claims a rune with no recorded holder, writing its
            // tag and saving at once; "-" holders already failed in Held.
            if (p != null && ReferenceEquals(p, Player.m_localPlayer) && d.HolderOf(rune) == null && tag != null && Trust.IsOwner(item, p)) { d.On[rune] = tag; Save(p, d); Log(rune + " is " + tag + "'s from now on"); }
            return true;
        }
        // <summary>Стежить, які ворони зараз у слотах; коли вдягнено іншого,
        //          руни сходять з попереднього.</summary>
        internal static void Track(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            // Only the local player's slots are tracked, and the remembered tags live in that
            // player's customData.
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            Track(p, hugin, false);
            Track(p, munin, true);
        }
        private static void Track(Player p, ItemDrop.ItemData item, bool munin)
        {
            // Borrowed ravens and ravens without a tag leave the remembered slot unchanged.
            if (item == null || !Trust.IsOwner(item, p)) return;
            string tag = Tag(item);
            if (tag == null) return;
            string key = munin ? ActiveM : ActiveH, seen;
            p.m_customData.TryGetValue(key, out seen);
            // Same raven as last time: nothing is saved or released.
            if (seen == tag) return;
            p.m_customData[key] = tag;
            // The new tag is stored before this return, so the next change has a previous raven to
            // compare with.
            if (string.IsNullOrEmpty(seen)) return;     // перший ворон у слоті: нічого не знімаємо
            Data d = Of(p);
            List<string> left = new List<string>();
            foreach (string id in d.Order)
            {
                string h = d.HolderOf(id);
                if (h == null)                          // ще нічия: стає його, якщо він уже несе її ефект
                {
                    RuneDef rd = Def(id);
                    // Example: when Hugin "h.a" is replaced by "h.b", a rune with no holder whose
                    // effect h.b already shows becomes h.b's; otherwise, if the previous raven was
                    // in this same slot, its holder becomes "-".
                    if (rd != null && RavenWear.Of(item)[rd.Kind] == d.WearFor(id) && d.WearFor(id).Length > 0) d.On[id] = tag;
                    else if (MuninHolder(seen) == munin) { d.On[id] = "-"; left.Add(id); }
                }
                else if (h != "-" && h != tag && MuninHolder(h) == munin) { d.On[id] = "-"; left.Add(id); }   // зійшла з попереднього
            }
            // Saved even when no rune changed, since the loop does not track changes.
            Save(p, d);
            Log(Plugin.RavenName(munin) + " " + tag + " is the active one now" + (left.Count > 0 ? "; off the old one: " + string.Join(",", left.ToArray()) : ""));
            if (left.Count > 0) RavenMsg.Center(p, Lang.F("Тепер з тобою інший {0} — руни зійшли з попереднього.", Plugin.RavenName(munin)), 1);
        }
        // <summary>Ворон зник: руни, що горіли на ньому, знову нічиї.</summary>
        internal static void Lost(Player p, string ravenId)
        {
            if (p == null || string.IsNullOrEmpty(ravenId)) return;
            Data d = Of(p);
            List<string> left = new List<string>();
            foreach (string id in d.Order)
            {
                string h = d.HolderOf(id);
                // Compares by bare id, so both "h.<id>" and "<id>" holders are released.
                if (h != null && h != "-" && IdOf(h) == ravenId) { d.On[id] = "-"; left.Add(id); }
            }
            // Nothing is saved or logged when the lost raven held no runes.
            if (left.Count == 0) return;
            Save(p, d);
            Log("raven " + ravenId + " is lost: runes off it: " + string.Join(",", left.ToArray()));
        }

        // <summary>Що бачать інші: wear ворона без ефектів, яких він зараз
        //          не тримає за рунами гравця.</summary>
        internal static string ShownCode(ItemDrop.ItemData item, long owner)
        {
            // Other players' ravens, an empty wear and tuning mode pass the wear through
            // unchanged.
            string wire = RavenWear.Code(item);
            Player me = Player.m_localPlayer;
            if (wire.Length == 0 || me == null || owner != me.GetPlayerID() || Outfits.Tuning)
                return wire;
            Data d = Of(me);
            Wear w = RavenWear.Of(item);
            bool changed = false;
            // The three kinds map to indexes 0 to 2 of Wear.Ids, the same cast KeepOwn uses.
            for (int k = 0; k < 3; k++)
            {
                string id = w.Ids[k];
                if (id.Length == 0) continue;
                string wearer = RuneOfEffect(d, (WearKind)k, id);
                // An effect survives only if an opened rune gives it and Held accepts this raven;
                // unlike KeepOwn, this path never claims a rune or saves.
                if (wearer == null || !Held(d, wearer, item)) { w.Ids[k] = ""; changed = true; }
            }
            // The original string is returned when nothing was stripped.
            return changed ? w.Code() : wire;
        }

        // <summary>Хто з воронів зараз у руні: 0 — ніхто, 1 — Хугін,
        //          2 — Мунін.</summary>
        internal static int WornBy(Player p, string rune)
        {
            Data d = Of(p); RuneDef r = Def(rune); string w;
            // A waiting or unknown rune is worn by nobody.
            if (r == null || !d.WearOf.TryGetValue(rune, out w) || w.Length == 0) return 0;
            ItemDrop.ItemData h = Trust.Worn(false), m = Trust.Worn(true);
            // Hugin is checked first; a raven counts only if it shows exactly the rune's effect
            // and Held accepts it.
            if (h != null && RavenWear.Of(h)[r.Kind] == w && Held(d, rune, h)) return 1;
            if (m != null && RavenWear.Of(m)[r.Kind] == w && Held(d, rune, m)) return 2;
            return 0;
        }

        // <summary>Де руна, якщо її ворон не з гравцем: місце з нотаток дому
        //          або загальне слово; null, коли вона ні на кому чи з
        //          гравцем.</summary>
        internal static string Elsewhere(Player p, string rune)
        {
            Data d = Of(p); string holder = d.HolderOf(rune);
            // Also null for bound runes and for runes a worn raven shows.
            if (string.IsNullOrEmpty(holder) || holder == "-" || d.InBind(rune) || WornBy(p, rune) != 0) return null;
            string id = IdOf(holder);
            // A worn raven whose id matches the holder counts as with the player even when it does
            // not show the effect.
            foreach (bool m in new[] { false, true })
            {
                ItemDrop.ItemData w = Trust.Worn(m);
                if (w != null && Backup.Id(w) == id) return null;
            }
            // Home notes are searched by bare raven id; the first matching note decides the text.
            foreach (Home.Note n in Home.Notes(p)) if (n.Rid == id)
                    return Lang.F("на {0} {1}, «{2}»", n.Munin ? Lang.T("Муніні") : Lang.T("Хугіні"), Home.ModeWord(n.Mode), n.Perch);
            return Lang.T("на іншому твоєму вороні — не з тобою");
        }

        // <summary>Вдягнути відкриту руну з живим ефектом на ворона:
        //          null — вдалося, інакше причина відмови.</summary>
        internal static string PutOn(Player p, string rune, bool munin)
        {
            // Checks run in a fixed order and the first failure's text is returned; the wear and
            // the journal are touched only after every check passes.
            Data d = Of(p);
            RuneDef rd = Def(rune);
            if (rd == null || !d.Has(rune)) return Lang.T("Ця руна ще не відкрита.");
            if (d.InBind(rune)) return Lang.T("Ця руна зараз у в'язі. Розплети в'язь, щоб вдягти її окремо.");
            string w = d.WearFor(rune);
            // An effect id the catalog cannot resolve is refused the same way as a waiting rune.
            if (w.Length == 0 || WearCatalog.Find(rd.Kind, w) == null) return Lang.T("Сила цієї руни ще не проявилась.");
            ItemDrop.ItemData me = Trust.Worn(munin), other = Trust.Worn(!munin);
            string away = Shoulder.NotOnShoulder(p, munin);
            if (away != null) return away;
            string holder = Tag(me);
            // ворон без id ще не освоївся
            if (string.IsNullOrEmpty(holder)) return Lang.F("{0} ще не освоївся — зачекай хвилину.", Plugin.RavenName(munin));
            // The other slot's raven showing this effect means the rune is moving between the two
            // ravens.
            bool elsewhere = other != null && RavenWear.Of(other)[rd.Kind] == w;
            if (elsewhere && Shoulder.NotOnShoulder(p, !munin) != null)
                return Lang.F("Ця руна зараз на {0}, а він не на плечі. Перевісиш, коли сяде.", munin ? Lang.T("Хугіні") : Lang.T("Муніні"));
            if (elsewhere) RavenWear.Set(other, rd.Kind, "");           // з іншого ворона знімається
            // Computed before the Set below, while this raven still shows its previous effect of
            // this kind.
            string displaced = RuneOfEffect(d, rd.Kind, RavenWear.Of(me)[rd.Kind]);
            // The displaced rune loses its holder only if this raven held it, in tag or bare-id
            // form.
            if (displaced != null && displaced != rune && (d.HolderOf(displaced) == holder || d.HolderOf(displaced) == IdOf(holder))) d.On[displaced] = "-";   // витіснена руна стає нічиєю
            RavenWear.Set(me, rd.Kind, w);
            // The holder is stored as the full tag.
            d.On[rune] = holder;
            Save(p, d);
            Changed(p);
            return null;
        }

        // <summary>Зняти руну з воронів, що на плечах.</summary>
        internal static string TakeOff(Player p, string rune) { return TakeOff(p, rune, false); }
        // <summary>Зняти руну з воронів: null — знято, інакше причина
        //          відмови; з anywhere знімає й з тих, що не на плечі.</summary>
        private static string TakeOff(Player p, string rune, bool anywhere)
        {
            Data d = Of(p);
            RuneDef rd = Def(rune);
            string w;
            // A rune with no effect has nothing to remove and counts as done.
            if (rd == null || !d.WearOf.TryGetValue(rune, out w) || w.Length == 0) return null;
            foreach (bool m in new[] { false, true })
            {
                ItemDrop.ItemData item = Trust.Worn(m);
                if (item == null || RavenWear.Of(item)[rd.Kind] != w) continue;
                // With anywhere every carrying raven is stripped; otherwise the first one not on
                // its shoulder stops the loop with its reason, and Hugin is handled before Munin.
                string away = anywhere ? null : Shoulder.NotOnShoulder(p, m);
                if (away != null) return away;
                RavenWear.Set(item, rd.Kind, "");
            }
            // A missing holder is also turned into "-", and the journal is saved only when the
            // holder changes.
            if (d.HolderOf(rune) != "-") { d.On[rune] = "-"; Save(p, d); }
            // Changed runs even when no raven showed the effect.
            Changed(p);
            return null;
        }

        /// <summary>
        /// Republishes the worn ravens' wear, redresses both local shoulder models from the current
        /// codes and bumps Version, so KeepOwn rechecks.
        /// </summary>
        private static void Changed(Player p)
        {
            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(p, out hugin, out munin);
            RavenWear.Publish(p, hugin, munin);
            RavenWear.Dress(Shoulder.LocalModel(false), false, RavenWear.Code(hugin));
            RavenWear.Dress(Shoulder.LocalModel(true), true, RavenWear.Code(munin));
            Version++;
        }
        // wear воронів, уже перевірений у KeepOwn за цієї версії книги
        private static readonly Dictionary<ItemDrop.ItemData, string> _kept =
            new Dictionary<ItemDrop.ItemData, string>();
        /// <summary>
        /// The journal instance the memo belongs to; _keptAt starts at -1, so the first call clears
        /// the memo.
        /// </summary>
        private static Data _keptFor;
        private static int _keptAt = -1;
        /// <summary>
        /// Strips from the player's raven every effect no held rune backs, then rewrites the wear
        /// if its parsed form encodes differently; a memo skips ravens whose wear string was
        /// already checked for the same Version and journal instance.
        /// </summary>
        internal static void KeepOwn(Player p, ItemDrop.ItemData item)
        {
            if (p == null || item == null || Outfits.Tuning) return;
            string wire = RavenWear.Code(item);
            if (wire.Length == 0) return;
            Data d = Of(p);
            // Any Save or Changed bumps Version, so the memo never outlives a journal change, and
            // a new journal instance after a reset clears it too.
            if (!ReferenceEquals(_keptFor, d) || _keptAt != Version) { _kept.Clear(); _keptFor = d; _keptAt = Version; }
            string seen;
            if (_kept.TryGetValue(item, out seen) && seen == wire) return;
            Wear w = RavenWear.Of(item);
            for (int k = 0; k < 3; k++)
            {
                string id = w.Ids[k];
                if (id.Length == 0) continue;
                string rune = RuneOfEffect(d, (WearKind)k, id);
                // Holds can claim an unrecorded rune and save, bumping Version mid-call; the next
                // call then starts with a cleared memo.
                if (rune == null || !Holds(p, d, rune, item))
                {
                    RavenWear.Set(item, (WearKind)k, "");
                    bool m; RavenItem.IsRaven(item, out m);
                    Log(Plugin.RavenName(m) + " took off «" + id + "»: "
                        + (rune == null ? "no rune of yours gives it" : d.InBind(rune) ? "its rune is in the в'язь" : "its rune hangs on another raven"));
                }
            }
            Wear mine = RavenWear.Of(item);
            // Compares a fresh encoding of the parsed wear with the stored code; any part the
            // parsed form does not keep makes them differ.
            if (mine.Code() != RavenWear.Code(item))
            {
                RavenWear.Rewrite(item, mine);
                Log("a raven's wear rewritten: a в'язь on it dropped (ravens wear none, it is the player's)");
            }
            // Clears the whole memo once it holds more than 8 ravens, so it stays small.
            if (_kept.Count > 8) _kept.Clear();
            // Stores the code after stripping and rewriting, so an unchanged raven is skipped on
            // the next call.
            _kept[item] = RavenWear.Code(item);
        }

        private static void Log(string s)
        {
            // Without a plugin instance the message is dropped.
            if (Plugin.Instance != null) Plugin.Instance.Log("Runes: " + s);
        }

        // <summary>raven runes notch [n] | open | gold [n] | star <rune>
        //          [0..3] | reset</summary>
        internal static string Cmd(Player p, string[] a)
        {
            if (p == null) return "Нема гравця.";
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            // int.TryParse leaves n at 0 on failure, and notch and gold raise it to 1, so "notch
            // abc" adds one.
            int n = 1; if (a.Length > 2) int.TryParse(a[2], out n);
            Data d = Of(p);
            switch (sub)
            {
                case "notch":
                {
                    List<string> o = AddNotches(p, Mathf.Max(1, n));
                    return "Зарубок +" + Mathf.Max(1, n) + (o.Count > 0 ? ", відкрито: " + string.Join(", ", o.ToArray()) : "")
                        + ". Різа " + Of(p).Notches + "/" + NotchesPerRune + ".";
                }
                case "open":
                {
                    // Adds exactly what is missing for the next rune: 2 stored of 5 adds 3. When
                    // all runes are open, the stored 4 plus 1 opens nothing and the count stays at
                    // 4.
                    List<string> o = AddNotches(p, NotchesPerRune - d.Notches);
                    return o.Count > 0 ? "Відкрито: " + o[0] + "." : "Усі руни вже відкриті.";
                }
                case "star":
                {
                    // The rune must already be opened; ids are compared in lower case.
                    if (a.Length < 3 || !d.Has(a[2].ToLowerInvariant())) return "raven runes star <rune> [0-3] (руна має горіти)";
                    string rune = a[2].ToLowerInvariant();
                    int star;
                    // Without a valid value the count goes up by one, so 1 becomes 2 and 3 stays 3
                    // after the clamp.
                    if (a.Length < 4 || !int.TryParse(a[3], out star)) star = d.StarsOf(rune) + 1;
                    d.Stars[rune] = Mathf.Clamp(star, 0, 3);
                    Save(p, d);
                    return rune + ": " + RuneStars.SparkWord(d.StarsOf(rune)) + " — " + RuneStars.Plain(RuneStars.Describe(d, rune));
                }
                case "gold":
                    // Unlike AddGold, this raises no StoryBus event and shows no message.
                    d.Gold += Mathf.Max(1, n); d.GoldEver += Mathf.Max(1, n);
                    Save(p, d);
                    return "Золотих рун: " + d.Gold + " (усього " + d.GoldEver + ").";
                case "reset":
                    // Runs over a copy of Order; each rune is stripped from every raven and the
                    // bind is undone before the key and cache are dropped, since those steps read
                    // and save the journal.
                    foreach (string rune in new List<string>(d.Order)) TakeOff(p, rune, true);
                    Unweave(p);
                    p.m_customData.Remove(Key);
                    // Clearing _raw and _cache makes the next Of parse afresh.
                    _cache = null; _raw = null; Version++;
                    return "Руни скинуто.";
                default:
                {
                    // Settles notches and refills waiting or lost effects first, so the report
                    // shows the current state; d is read again afterwards.
                    FillWaiting(p);
                    d = Of(p);
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Різа ").Append(d.Notches).Append('/').Append(NotchesPerRune)
                        .Append(", відкрито ").Append(d.Opened).Append('/').Append(All.Length)
                        .Append(", шанс золотого ").Append(Mathf.RoundToInt(GoldChance(d.Opened) * 100f))
                        .Append("%, золотих ").Append(d.Gold)
                        .Append(" (усього ").Append(d.GoldEver).Append(")");
                    foreach (string rune in d.Order)
                    {
                        RuneDef rd = Def(rune);
                        // 1 and 2 follow WornBy's Hugin and Munin codes.
                        int word = WornBy(p, rune);
                        sb.Append("\n  ").Append(rd != null ? rd.Glyph + " " + rd.Id : rune)
                            .Append(" → ").Append(d.WearFor(rune).Length > 0 ? d.WearFor(rune) : "(чекає)")
                            .Append(word == 2 ? " · на Муніні" : word == 1 ? " · на Хугіні" : "")
                            .Append(d.StarsOf(rune) > 0 ? " " + RuneStars.SparkWord(d.StarsOf(rune)) : "");
                    }
                    sb.Append("\nraven runes notch [n] | open | gold [n] | star <rune> [0-3] | reset");
                    return sb.ToString();
                }
            }
        }
    }
}
