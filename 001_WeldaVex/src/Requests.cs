/*
 * Gives each worn raven item one timed request at a time (food, a place to see, a foe, sitting by
 * a fire, a trinket, a hidden cache, meeting another player's bird) and stores it as a
 * pipe-separated string in the item's custom data. Tick runs per frame for the local player: it
 * keeps map pins in step, expires old requests, watches places and the cache, reminds, and offers
 * a new request only when neither bird has one open. Hooks for feeding, kills, hurt events and
 * pickaxe hits move requests forward, and Complete pays the rewards. A finished request stays on
 * the item until Seen drops it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Splatform;

namespace WeldaVex
{
    /// <summary>
    /// All state here is static and belongs to the local player. The open request lives only in the
    /// worn item's custom data, so every method reads it again with Of and writes it back with Save
    /// after any change.
    /// </summary>
    internal static class Requests
    {
        /// <summary>
        /// Sparks a rune costs in Light. Complete also adds the rune hint to its message once the
        /// total reaches this number.
        /// </summary>
        internal const int SparksForRune = 5;

        /// <summary>
        /// Item custom data keys: Key holds Req.Code, SaidKey the spoken ask line, SparksKey the
        /// spark total and HoardKey the count of shiny items handed over.
        /// </summary>
        internal const string Key = "RavenWatch_req";
        internal const string SaidKey = "RavenWatch_reqSaid";
        internal const string SparksKey = "RavenWatch_reqSparks";
        internal const string HoardKey = "RavenWatch_reqHoard";
        /// <summary>
        /// Stored on the player, not the item, as "worldUID:day" of the next ask; MaybeGive reads
        /// and rewrites it.
        /// </summary>
        const string NextKey = "RavenWatch_reqNext";
        /// <summary>
        /// Stored on the player as "token|day|worldUID" of the last foe that hurt hard; OnEvent
        /// writes it and RecentFoe reads it.
        /// </summary>
        const string FoeKey = "RavenWatch_reqFoe";
        /// <summary>
        /// Name of the cloned chest prefab that Register adds to the scene. NearBase leaves pieces
        /// of this name out, so a cache chest doesn't count as a base.
        /// </summary>
        internal const string CachePrefab = "RavenWatch_Cache";

        /// <summary>
        /// EveryMin..EveryMax is the inclusive span of days between successful asks. Lasts is how
        /// many days a request stays open: one given on day 10 with Lasts 3 expires once the day
        /// reaches 13.
        /// </summary>
        internal static int EveryMin = 4, EveryMax = 5, Lasts = 3, NickAt = 25;
        /// <summary>
        /// Distances in metres. A cache is put 150 to 300 m from the player, its map ring has
        /// radius CacheRing, hints start within CacheNear, and BaseClear is the radius kept free of
        /// bases.
        /// </summary>
        internal static float CacheMin = 150f, CacheMax = 300f, CacheRing = 30f,
            CacheNear = 60f, BaseClear = 70f;
        /// <summary>
        /// Pickaxe hits within 2.5 m of the cache spot that are needed before the chest is queued.
        /// </summary>
        internal static int DigHits = 3;
        /// <summary>
        /// Minimum height for a Mountain position to count as a peak in PlaceTick; ShowWhere also
        /// compares with it.
        /// </summary>
        internal static float PeakY = 160f;
        /// <summary>
        /// Trust per reward spark, so a reward of 2 gives 24 trust. Every completion adds
        /// SatietyGift to satiety.
        /// </summary>
        internal static float TrustPerSpark = 12f, SatietyGift = 8f;

        /// <summary>
        /// Time.time of the next slow tick. Tick runs its heavier checks at most once every 2
        /// seconds.
        /// </summary>
        static float _slow;

        /// <summary>
        /// Tokens of recent non-boss kills, oldest first and capped at 40; HuntKind draws from the
        /// last 10. The list lives in memory only, so it starts empty each session.
        /// </summary>
        static readonly List<string> Kills = new List<string>();

        /// <summary>
        /// Fallback hunt targets for the current biome when no kills are recorded. A biome missing
        /// here gives no hunt.
        /// </summary>
        static readonly Dictionary<Heightmap.Biome, string[]> HuntKinds =
            new Dictionary<Heightmap.Biome, string[]>
            {
                { Heightmap.Biome.Meadows, new string[] { "enemy_greyling", "enemy_boar", "enemy_neck" } },
                { Heightmap.Biome.BlackForest, new string[] { "enemy_greydwarf", "enemy_skeleton", "enemy_greydwarfbrute" } },
                { Heightmap.Biome.Swamp, new string[] { "enemy_draugr", "enemy_blob", "enemy_leech" } },
                { Heightmap.Biome.Mountain, new string[] { "enemy_wolf", "enemy_drake" } },
                { Heightmap.Biome.Plains, new string[] { "enemy_goblin", "enemy_deathsquito" } },
                { Heightmap.Biome.Mistlands, new string[] { "enemy_seeker", "enemy_tick" } }
            };

        /// <summary>
        /// Reused buffer for the piece query in NearBase, cleared before each use.
        /// </summary>
        static readonly List<Piece> _pieces = new List<Piece>();

        /// <summary>
        /// Pending chest spawn. OnDig sets these fields, and SpawnCache uses and clears them on a
        /// later Tick once Time.time passes _spawnAt.
        /// </summary>
        static Req _spawn;
        static ItemDrop.ItemData _spawnItem;
        static bool _spawnMunin;
        static float _spawnAt;

        /// <summary>
        /// One request as stored on the item. Have counts toward Need (seconds for sit, kills for
        /// hunt), Day is the day it was given and Reminded the last day a reminder was spoken (-1
        /// for none). X,Z is the true target spot, while Cx,Cz is the pin centre, which is offset
        /// for a cache and equal otherwise. World ties the request to one world.
        /// </summary>
        internal sealed class Req
        {
            public string Type = "";
            public string Arg = "";
            public int Need = 1, Have, Day, Reward = 1, Dug, Reminded = -1;
            public bool Done, Verified, Shown;
            public float X, Z, Cx, Cz;
            public bool HasPlace;
            public string World = "";

            /// <summary>
            /// Writes all 17 fields in the fixed order Parse reads them. Pipes in Arg become
            /// slashes so a split still gives 17 parts. For example, a wolf hunt needing 4 with 1
            /// kill, given on day 12, with no place, starts "hunt|enemy_wolf|4|1|12|1|0|-1|0|0|0|"
            /// and ends "|0|0|0|0|0".
            /// </summary>
            public string Code()
            {
                return string.Join("|", new string[]
                {
                    Type, Arg.Replace("|", "/"),
                    Need.ToString(CultureInfo.InvariantCulture),
                    Have.ToString(CultureInfo.InvariantCulture),
                    Day.ToString(CultureInfo.InvariantCulture),
                    Reward.ToString(CultureInfo.InvariantCulture),
                    Dug.ToString(CultureInfo.InvariantCulture),
                    Reminded.ToString(CultureInfo.InvariantCulture),
                    Done ? "1" : "0", Verified ? "1" : "0", Shown ? "1" : "0",
                    World, HasPlace ? "1" : "0",
                    N(X), N(Z), N(Cx), N(Cz)
                });
            }

            /// <summary>
            /// Returns null for empty text or fewer than 17 parts; extra parts are ignored. Each
            /// number is read with a default passed to Errands.I or F (1 for Need and Reward, -1
            /// for Reminded, 0 otherwise), which matches the field initialisers.
            /// </summary>
            public static Req Parse(string raw)
            {
                if (string.IsNullOrEmpty(raw)) return null;
                string[] p = raw.Split('|');
                if (p.Length < 17) return null;
                return new Req
                {
                    Type = p[0], Arg = p[1],
                    Need = Errands.I(p[2], 1), Have = Errands.I(p[3], 0),
                    Day = Errands.I(p[4], 0), Reward = Errands.I(p[5], 1),
                    Dug = Errands.I(p[6], 0), Reminded = Errands.I(p[7], -1),
                    Done = p[8] == "1", Verified = p[9] == "1", Shown = p[10] == "1",
                    World = p[11], HasPlace = p[12] == "1",
                    X = Errands.F(p[13], 0f), Z = Errands.F(p[14], 0f),
                    Cx = Errands.F(p[15], 0f), Cz = Errands.F(p[16], 0f)
                };
            }

            /// <summary>
            /// At most one decimal in invariant culture, so 123.46 is written as "123.5" and 7.0 as
            /// "7". Coordinates round-trip at 0.1 m, and compared values both come from parsing, so
            /// they stay consistent.
            /// </summary>
            static string N(float v)
            {
                return v.ToString("0.#", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// The target on the ground plane with y 0; callers measure against it with Flat.
            /// </summary>
            public Vector3 Place { get { return new Vector3(X, 0f, Z); } }
        }

        /// <summary>
        /// Builds a new Req from the item each call, or null when there is no item, no custom data
        /// or no stored request. Changes to the result only last once they pass through Save.
        /// </summary>
        internal static Req Of(ItemDrop.ItemData item)
        {
            string raw;
            if (item == null || item.m_customData == null ||
                !item.m_customData.TryGetValue(Key, out raw)) return null;
            return Req.Parse(raw);
        }

        /// <summary>
        /// A null request removes both the request and the spoken ask line. Otherwise only the
        /// request code is rewritten and SaidKey is kept.
        /// </summary>
        static void Save(ItemDrop.ItemData item, Req r)
        {
            if (item == null) return;
            if (r == null)
            {
                item.m_customData.Remove(Key);
                item.m_customData.Remove(SaidKey);
            }
            else item.m_customData[Key] = r.Code();
        }

        /// <summary>
        /// Spark total stored on the item; 0 when there is no item or no entry.
        /// </summary>
        internal static int Sparks(ItemDrop.ItemData item)
        {
            string raw;
            if (item == null ||
                !item.m_customData.TryGetValue(SparksKey, out raw)) return 0;
            return Errands.I(raw, 0);
        }

        /// <summary>
        /// Clamped at zero, so the subtraction in Light can't store a negative total.
        /// </summary>
        static void SetSparks(ItemDrop.ItemData item, int n)
        {
            if (item != null)
                item.m_customData[SparksKey] =
                    Mathf.Max(0, n).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Number of shiny items handed over, raised by one in GiveShiny.
        /// </summary>
        internal static int Hoard(ItemDrop.ItemData item)
        {
            string raw;
            if (item == null ||
                !item.m_customData.TryGetValue(HoardKey, out raw)) return 0;
            return Errands.I(raw, 0);
        }

        /// <summary>
        /// Count of completed requests, the "reqs" counter that Complete adds to.
        /// </summary>
        internal static int DoneCount(ItemDrop.ItemData item)
        {
            return Nicks.Count(item, "reqs");
        }

        /// <summary>
        /// The worn item for the chosen bird, returned only when Trust reports it active and not a
        /// stranger to this player. Every request path goes through this check.
        /// </summary>
        static ItemDrop.ItemData Mine(Player p, bool munin)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (item == null || p == null || !Trust.Active(item) ||
                Trust.Stranger(item, p)) return null;
            return item;
        }

        /// <summary>
        /// Open means not done and given in the current world. A request from another world is
        /// ignored here but left on the item.
        /// </summary>
        internal static bool Waiting(Req r)
        {
            return r != null && !r.Done && r.World == World;
        }

        /// <summary>
        /// World UID as text, compared with Req.World and with the prefix of NextKey. It is empty
        /// when there is no network instance.
        /// </summary>
        static string World
        {
            get
            {
                return ZNet.instance == null
                    ? "" : ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Current game day, or 0 before the environment exists.
        /// </summary>
        static int Day { get { return EnvMan.instance == null ? 0 : EnvMan.instance.GetDay(); } }

        /// <summary>
        /// Never negative. Given on day 10 with Lasts 3, one day is left on day 12 and none on day
        /// 13, the day Tick expires it.
        /// </summary>
        internal static int DaysLeft(Req r)
        {
            return r == null ? 0 : Mathf.Max(0, r.Day + Lasts - Day);
        }

        // ---------------- Phrases -------------------------------------------

        internal static string Goal(Req r)
        {
            if (r == null) return "";
            // Short goal line used for the book, map pin labels and reminders; an unknown type
            // shows its raw type name.
            switch (r.Type)
            {
                case "want":   return Lang.F("Хочу: {0}", ItemName(r.Arg));
                case "show":   return Lang.F("Покажи мені: {0}", ShowName(r.Arg, false));
                case "revenge": return Lang.F("Помстися: {0}", Foe(r.Arg));
                case "hunt":   return Lang.F("Полюємо: {0}", Foe(r.Arg));
                case "sit":    return Lang.T("Посидь зі мною біля вогню чи на жердині");
                case "shiny":  return Lang.F("Дай блискуче: {0}", ItemName(r.Arg));
                case "cache":  return Lang.T("Знайди мою схованку");
                case "meet":   return Lang.T("Познайом мене з вороном-другом чи ворогом");
                default:       return r.Type;
            }
        }

        /// <summary>
        /// Phrase shown after the bird's name in the top-left message when a request is given; hunt
        /// also shows the count.
        /// </summary>
        internal static string Asks(Req r)
        {
            if (r == null) return "";
            switch (r.Type)
            {
                case "want":   return Lang.F("дати поїсти — {0}", ItemName(r.Arg));
                case "show":   return Lang.F("показати {0}", ShowName(r.Arg, true));
                case "revenge": return Lang.F("помститися — {0}", Foe(r.Arg));
                case "hunt":   return Lang.F("полювання — {0} ×{1}", Foe(r.Arg), r.Need);
                case "sit":    return Lang.T("посидіти з ним біля вогню чи на жердині");
                case "shiny":  return Lang.F("дати блискуче — {0}", ItemName(r.Arg));
                case "cache":  return Lang.T("знайти його схованку");
                case "meet":   return Lang.T("познайомити його з вороном-другом чи ворогом");
                default:       return r.Type;
            }
        }

        /// <summary>
        /// sit stores seconds but shows whole minutes, so 170 of 240 s reads "2 / 4". cache shows
        /// dig hits only once digging has started, and show and meet have no partial progress, so
        /// they show nothing.
        /// </summary>
        internal static string Progress(Req r)
        {
            if (r == null) return "";
            if (r.Type == "sit") return Lang.F("{0} / {1} хв", r.Have / 60, r.Need / 60);
            if (r.Type == "cache")
                return r.Dug <= 0 ? "" : Lang.F("копаєш: {0} / {1}", r.Dug, DigHits);
            if (r.Type == "show" || r.Type == "meet") return "";
            return r.Have + " / " + r.Need;
        }

        /// <summary>
        /// acc selects the other grammatical form, which only peak has. Biome args resolve through
        /// TryBiome, and an arg that isn't recognised comes back unchanged.
        /// </summary>
        static string ShowName(string arg, bool acc)
        {
            if (arg == "peak") return acc ? Lang.T("гірську вершину")
                                             : Lang.T("гірська вершина");
            if (arg == "sea") return Lang.T("відкрите море");
            if (arg == "dungeon") return Lang.T("підземелля");
            Heightmap.Biome b;
            if (!TryBiome(arg, out b)) return arg;
            return Composer.BiomeName(b, false);
        }

        /// <summary>
        /// Accepts "biome:" followed by an enum name, parsed from the text after the 6-character
        /// prefix. Null, a missing prefix or a failed parse returns false with b set to None.
        /// </summary>
        static bool TryBiome(string arg, out Heightmap.Biome b)
        {
            b = Heightmap.Biome.None;
            if (arg == null || !arg.StartsWith("biome:", StringComparison.Ordinal))
                return false;
            try
            {
                b = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), arg.Substring(6));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Localised display name of an item prefab. It falls back to the prefab name when the item
        /// database or localisation isn't ready, or when the prefab has no ItemDrop.
        /// </summary>
        internal static string ItemName(string prefab)
        {
            GameObject go = ObjectDB.instance == null
                ? null : ObjectDB.instance.GetItemPrefab(prefab);
            var drop = go == null ? null : go.GetComponent<ItemDrop>();
            if (drop == null || Localization.instance == null) return prefab;
            return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Creature tokens are localised with a leading "$", which is added when missing; an empty
        /// token comes back as is.
        /// </summary>
        static string Foe(string token)
        {
            if (Localization.instance == null || string.IsNullOrEmpty(token)) return token;
            return Localization.instance.Localize(
                token.StartsWith("$", StringComparison.Ordinal) ? token : "$" + token);
        }

        /// <summary>
        /// Same as SayFoe with no creature; values are alternating key and value strings.
        /// </summary>
        static string Say(Player p, bool munin, string tag, string fallback,
            params string[] values)
        {
            return SayFoe(p, munin, tag, fallback, null, values);
        }

        /// <summary>
        /// Fills Composer.Extra from values taken two at a time (a lone trailing value is dropped),
        /// adds the foe as a creature, and asks the plugin to compose a line for the tag. The
        /// fallback is returned when there is no plugin or the result is empty. Extra is shared, so
        /// it is cleared before and again in finally, which keeps one line's values out of the
        /// next.
        /// </summary>
        static string SayFoe(Player p, bool munin, string tag, string fallback,
            string foe, params string[] values)
        {
            if (Plugin.Instance == null) return fallback;
            Composer.Extra.Clear();
            try
            {
                for (int i = 0; i + 1 < values.Length; i += 2)
                    Composer.Extra[values[i]] = values[i + 1];
                if (foe != null) Composer.ExtraCreature("foe", foe);
                string s = Plugin.Instance.ComposeTagged(p, munin, tag);
                return string.IsNullOrEmpty(s) ? fallback : s;
            }
            finally { Composer.Extra.Clear(); }
        }

        /// <summary>
        /// Speaks only when the bird is on the shoulder. With director set, the event voice is also
        /// booked for the line's reading time, so other speech waits.
        /// </summary>
        static void Speak(Player p, bool munin, string line, bool director)
        {
            if (p == null || string.IsNullOrEmpty(line) ||
                !Shoulder.Present(p, munin)) return;
            RavenSkills.SayFromShoulder(p, munin, line);
            if (director) Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(line));
        }

        // ---------------- Lifecycle -----------------------------------------

        internal static void Tick()
        {
            // Runs every frame for the local player. Pins are kept in step even while dead, and a
            // pending chest spawn is handled before the per-bird loop.
            Player p = Player.m_localPlayer;
            if (p == null || EnvMan.instance == null || ZNet.instance == null) return;
            Pins(p);
            if (p.IsDead()) return;
            if (_spawn != null) SpawnCache(p);

            // slow is true at most once every 2 s. Place, sit and meet checks, reminders and new
            // asks run only then, while the cache tick runs every frame so cawing stays smooth.
            bool slow = Time.time >= _slow;
            if (slow) _slow = Time.time + 2f;
            bool busy = false;
            // Checks both birds, false first. busy records that either has an open request, and in
            // that case no new one is offered.
            foreach (bool munin in new bool[] { false, true })
            {
                ItemDrop.ItemData item = Mine(p, munin);
                Req r = Of(item);
                if (!Waiting(r)) continue;
                busy = true;
                // Expiry comes first: from day r.Day + Lasts the request is removed and nothing
                // else runs for that bird this tick.
                if (Day >= r.Day + Lasts) { Expire(p, munin, item, r); continue; }
                if (r.Type == "cache") CacheTick(p, munin, item, r);
                else if (slow) PlaceTick(p, munin, item, r);
                if (slow) Remind(p, munin, item, r);
            }
            if (!busy && slow) MaybeGive(p);
        }

        /// <summary>
        /// A quiet moment means awake, not fighting, outdoors, no speech already on the player, and
        /// the director allowing shoulder talk.
        /// </summary>
        static bool Calm(Player p)
        {
            return !p.IsSleeping() && !Senses.Fight && !p.InInterior() &&
                   !RavenSpeech.Has(p.gameObject) &&
                   Director.May(Director.Voice.Shoulder);
        }

        /// <summary>
        /// The item must be usable and not away, and the bird must be on the shoulder. item is set
        /// even when the result is false.
        /// </summary>
        static bool CanAsk(Player p, bool munin, out ItemDrop.ItemData item)
        {
            item = Mine(p, munin);
            return item != null && !Trust.Away(item) && Shoulder.Present(p, munin);
        }

        /// <summary>
        /// The schedule is "worldUID:day". When the entry is missing or belongs to another world,
        /// it is only set to today plus 1 or 2 (integer Range excludes its top) and no ask happens
        /// this time.
        /// </summary>
        static void MaybeGive(Player p)
        {
            string w = World;
            string next;
            if (!p.m_customData.TryGetValue(NextKey, out next) ||
                !next.StartsWith(w + ":", StringComparison.Ordinal))
            {
                // first request in this world comes in a day or two
                p.m_customData[NextKey] = w + ":" + (Day + UnityEngine.Random.Range(1, 3));
                return;
            }
            // The day is read from the text after the world prefix and its colon; an unreadable
            // value gives 0, which is already due.
            int at = Errands.I(next.Substring(w.Length + 1), 0);
            if (Day < at || !Calm(p)) return;

            // Collects the birds able to ask right now and picks one of them at random.
            List<bool> ready = new List<bool>();
            ItemDrop.ItemData item;
            foreach (bool m in new bool[] { false, true })
                if (CanAsk(p, m, out item)) ready.Add(m);
            if (ready.Count == 0) return;

            bool who = ready[UnityEngine.Random.Range(0, ready.Count)];
            // If no request could be made, try again tomorrow rather than
            // waiting a whole new gap.
            bool busy = Give(p, who, null) != null;
            // After a success the next ask is EveryMin..EveryMax days away, e.g. day 24 or 25 from
            // day 20. After a failure it is tomorrow.
            p.m_customData[NextKey] = w + ":" +
                (Day + (busy ? 1 : UnityEngine.Random.Range(EveryMin, EveryMax + 1)));
        }

        // Returns null on success, otherwise a reason.
        internal static string Give(Player p, bool munin, string type)
        {
            // With type null the type is drawn by weight; a named type is tried once with no
            // fallback.
            ItemDrop.ItemData item;
            if (!CanAsk(p, munin, out item))
                return Lang.F("{0} зараз не може просити (не на плечі, спить чи чужий).",
                    Plugin.RavenName(munin));
            Req r = null;
            if (type != null)
                r = Make(p, munin, item, type);
            else
            {
                List<KeyValuePair<string, float>> pool = Weights(p, munin, item);
                // a type the place doesn't fit falls out; retry with the rest
                for (int attempt = 0; attempt < 6 && r == null && pool.Count > 0; attempt++)
                {
                    // Roulette pick: roll a value in [0, total] and subtract weights in order
                    // until it drops to zero or below; the last entry takes whatever remains.
                    // Without quirks and munin false the weights total 5.8, and a roll of 1.5
                    // passes want (0.3 left) and lands on show.
                    float total = 0f;
                    foreach (var wgt in pool) total += wgt.Value;
                    float roll = UnityEngine.Random.value * total;
                    int pick = 0;
                    for (; pick < pool.Count - 1; pick++)
                    {
                        roll -= pool[pick].Value;
                        if (roll <= 0f) break;
                    }
                    r = Make(p, munin, item, pool[pick].Key);
                    // A type that can't be built here is removed, so the next attempt rolls among
                    // the rest. There are at most 6 attempts.
                    if (r == null) pool.RemoveAt(pick);
                }
            }
            if (r == null) return Lang.T("Не знайшлося прохання, яке можна виконати тут і зараз.");
            // Day and world are set here, not in Make, so requests forced by type get them too.
            r.Day = Day;
            r.World = World;
            Save(item, r);
            string line = Asked(p, munin, r);
            // The ask line is kept on the item beside the request; Save(null) removes both.
            if (!string.IsNullOrEmpty(line)) item.m_customData[SaidKey] = line;
            Speak(p, munin, line, true);
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("{0} просить: {1}", Plugin.RavenName(munin), Asks(r)));
            Log(Plugin.RavenName(munin) + " asks: " + r.Code());
            return null;
        }

        /// <summary>
        /// Base weights, raised by quirks: picky lifts want from 1.2 to 1.6 and sleepy lifts sit
        /// from 1.1 to 1.5. munin true adds revenge and hunt, and false adds sit instead, matching
        /// what Make will build for each bird.
        /// </summary>
        static List<KeyValuePair<string, float>> Weights(Player p, bool munin, ItemDrop.ItemData item)
        {
            List<KeyValuePair<string, float>> pool = new List<KeyValuePair<string, float>>();
            pool.Add(new KeyValuePair<string, float>("want",
                Norov.HasQuirk(item, "picky") ? 1.6f : 1.2f));
            pool.Add(new KeyValuePair<string, float>("show", 1f));
            pool.Add(new KeyValuePair<string, float>("shiny", 0.9f));
            pool.Add(new KeyValuePair<string, float>("cache", 1f));
            pool.Add(new KeyValuePair<string, float>("meet", 0.6f));
            if (munin)
            {
                pool.Add(new KeyValuePair<string, float>("revenge", 1.4f));
                pool.Add(new KeyValuePair<string, float>("hunt", 1.1f));
            }
            else pool.Add(new KeyValuePair<string, float>("sit",
                Norov.HasQuirk(item, "sleepy") ? 1.5f : 1.1f));
            return pool;
        }

        // Build one concrete request, or null when it cannot be done here and now.
        static Req Make(Player p, bool munin, ItemDrop.ItemData item, string type)
        {
            // Only the fields a type needs are set here; Need and Reward otherwise keep their
            // default of 1.
            Req r = new Req { Type = type };
            switch (type)
            {
                case "want":
                    {
                        // sometimes the favourite, otherwise any food he can eat
                        List<Trust.Food> foods = Trust.EdibleFoods(munin, item);
                        // With no edible food there is no want request.
                        if (foods == null || foods.Count == 0) return null;
                        Trust.Food fav = Satiety.FavFood(item, munin);
                        bool haveFav = fav != null &&
                            foods.Exists(delegate(Trust.Food x) { return x.Prefab == fav.Prefab; });
                        // The favourite is chosen with 35% chance when it is among the edible
                        // foods. Otherwise the pick is uniform and can still land on it.
                        Trust.Food pick = haveFav && UnityEngine.Random.value < 0.35f
                            ? fav
                            : foods[UnityEngine.Random.Range(0, foods.Count)];
                        r.Arg = pick.Prefab;
                        return r;
                    }

                case "show":
                    {
                        // Candidates are every biome in the player's lands record except the
                        // current one, Ocean and None; peak when Mountain is recorded with a pipe
                        // on each side and the player isn't in the Mountain; sea unless on the
                        // Ocean; and dungeon unless indoors.
                        List<string> where = new List<string>();
                        Heightmap.Biome here = p.GetCurrentBiome();
                        string seen;
                        if (p.m_customData.TryGetValue("RavenWatch_lands", out seen) && seen != null)
                            foreach (string tok in seen.Split(new char[] { '|' },
                                StringSplitOptions.RemoveEmptyEntries))
                                if (tok != here.ToString() && tok != "Ocean" && tok != "None")
                                    where.Add("biome:" + tok);
                        if (seen != null && seen.Contains("|Mountain|") && here != Heightmap.Biome.Mountain)
                            where.Add("peak");
                        if (here != Heightmap.Biome.Ocean) where.Add("sea");
                        if (!p.InInterior()) where.Add("dungeon");
                        if (where.Count == 0) return null;
                        r.Arg = where[UnityEngine.Random.Range(0, where.Count)];
                        // peak and dungeon pay 2 sparks, other places 1.
                        r.Reward = r.Arg == "peak" || r.Arg == "dungeon" ? 2 : 1;
                        return r;
                    }

                case "revenge":
                    {
                        if (!munin) return null;   // only Munin asks for this
                        // Needs a foe recorded in this world within the last 2 days.
                        string foe = RecentFoe(p);
                        if (foe == null) return null;
                        r.Arg = foe;
                        r.Reward = 2;
                        return r;
                    }

                case "hunt":
                    {
                        if (!munin) return null;
                        r.Arg = HuntKind(p);
                        if (r.Arg == null) return null;
                        // Need is 3 to 6 because the top of integer Range is excluded; 5 or 6 pays
                        // 2.
                        r.Need = UnityEngine.Random.Range(3, 7);
                        r.Reward = r.Need >= 5 ? 2 : 1;
                        return r;
                    }

                case "sit":
                    if (munin) return null;
                    // Three to five minutes stored as seconds: 180, 240 or 300.
                    r.Need = UnityEngine.Random.Range(3, 6) * 60;
                    return r;

                case "shiny":
                    {
                        // Amber is listed twice, so it comes up 2 times in 5. Ruby and
                        // SilverNecklace pay 2.
                        string[] shinies = { "Amber", "Amber", "AmberPearl", "Ruby", "SilverNecklace" };
                        r.Arg = shinies[UnityEngine.Random.Range(0, shinies.Length)];
                        r.Reward = r.Arg == "Ruby" || r.Arg == "SilverNecklace" ? 2 : 1;
                        return r;
                    }

                case "cache":
                    {
                        Vector3 at;
                        // A spot 150 to 300 m away, judged from world-generation data only (loaded
                        // false), since its zone may not be loaded yet.
                        if (!PickCache(p, p.transform.position, CacheMin, CacheMax,
                            false, out at)) return null;
                        PlaceCache(r, at);
                        r.Reward = 2;
                        return r;
                    }

                case "meet":
                    // Needs at least one other player in the list and a recorded friend or enemy
                    // bird.
                    if (ZNet.instance == null ||
                        ZNet.instance.GetPlayerList().Count < 2 ||
                        !Bonds.HasFriendOrEnemy(item)) return null;
                    return r;
            }
            // Any other type gives null.
            return null;
        }

        /// <summary>
        /// Picks the spoken ask line by type and bird. Each tag's fallback is used when composition
        /// gives nothing, and the key and value pairs fill placeholders such as food, place, n and
        /// thing. A show arg that fails TryBiome leaves b as None.
        /// </summary>
        static string Asked(Player p, bool munin, Req r)
        {
            switch (r.Type)
            {
                case "want": return munin
                    ? Say(p, munin, "req_want", Lang.F("Слухай. Хочу {0}. Не завтра — зараз би.", ItemName(r.Arg)),
                        "food", ItemName(r.Arg))
                    : Say(p, munin, "req_want", Lang.F("У мене маленьке прохання: {0}. Дуже хочеться.", ItemName(r.Arg)),
                        "food", ItemName(r.Arg));
                case "show":
                    if (r.Arg == "peak") return Say(p, munin, "req_show_peak",
                        munin ? Lang.T("Хочу на саму верхівку гори. Щоб усе внизу — дрібне.")
                              : Lang.T("Візьми мене на гірську вершину. Звідти видно все."));
                    if (r.Arg == "sea") return Say(p, munin, "req_show_sea",
                        munin ? Lang.T("Хочу в море. Далеко, щоб берега не видно.")
                              : Lang.T("Покажи мені відкрите море. Давно не бачив хвиль."));
                    if (r.Arg == "dungeon") return Say(p, munin, "req_show_dungeon",
                        munin ? Lang.T("Своди мене під землю. Скучив за темрявою.")
                              : Lang.T("Хочу в підземелля. Подивитись, що там ховають."));
                    Heightmap.Biome b;
                    TryBiome(r.Arg, out b);
                    return Say(p, munin, "req_show_biome",
                        munin ? Lang.F("Давно не був {0}. Неси мене туди.", Composer.BiomeName(b, true))
                              : Lang.F("Скучив за краєм. Покажи мені, як там {0}.", Composer.BiomeName(b, true)),
                        "place", Composer.BiomeName(b, false), "place_in", Composer.BiomeName(b, true));
                case "revenge": return SayFoe(p, munin, "req_revenge",
                    Lang.F("Той {0} тебе ледь не зжер. Знайди такого й розмаж.", Foe(r.Arg)), r.Arg);
                case "hunt":
                    return SayFoe(p, munin, "req_hunt", Lang.F("Руки сверблять. Покладемо {0} штук — {1}. Я дивлюсь.", r.Need, Foe(r.Arg)), r.Arg,
                        "n", r.Need.ToString(CultureInfo.InvariantCulture));
                case "sit": return Say(p, munin, "req_sit", Lang.F("Посидь зі мною біля вогню хвилин {0}. Просто посидь.", r.Need / 60),
                        "n", (r.Need / 60).ToString(CultureInfo.InvariantCulture));
                case "shiny": return munin
                    ? Say(p, munin, "req_shiny", Lang.F("Дай мені {0}. Моє буде. Не питай навіщо.", ItemName(r.Arg)),
                        "thing", ItemName(r.Arg))
                    : Say(p, munin, "req_shiny", Lang.F("Мені б {0}. Для скарбнички. Ти ж розумієш.", ItemName(r.Arg)),
                        "thing", ItemName(r.Arg));
                case "cache": return munin
                    ? Say(p, munin, "req_cache", Lang.T("Я дещо заховав. Знайдеш — твоє. Не знайдеш — ну й лох."))
                    : Say(p, munin, "req_cache", Lang.T("Я сховав скарб. Знайди його — дивись на мапу і слухай мене."));
                case "meet": return munin
                    ? Say(p, munin, "req_meet", Lang.T("Хочу побачити тих, з ким у мене свої рахунки. Підведи мене до них."))
                    : Say(p, munin, "req_meet", Lang.T("Познайом мене ближче з моїми знайомими воронами. Підійди до когось."));
            }
            return null;
        }

        /// <summary>
        /// The request is saved as done first, so Waiting rejects it from then on and no hook can
        /// complete it twice. Sparks rise by Reward, trust by TrustPerSpark × Reward, satiety by
        /// SatietyGift and the "reqs" counter by one. Example: reward 2 on 4 sparks gives 6 sparks
        /// and 24 trust, and the message adds the rune hint because 6 ≥ 5.
        /// </summary>
        static void Complete(Player p, bool munin, ItemDrop.ItemData item, Req r)
        {
            r.Done = true;
            Save(item, r);
            int sparks = Sparks(item) + r.Reward;
            SetSparks(item, sparks);
            float trust = Trust.Gift(item, munin, TrustPerSpark * r.Reward, Lang.T("прохання"));
            Satiety.Change(item, SatietyGift);
            Nicks.Add(item, "reqs", 1);
            Speak(p, munin, Say(p, munin, "req_done",
                munin ? Lang.T("Ну. Можеш, коли хочеш.") : Lang.T("Дякую. Я це запам'ятаю.")), false);
            // Lang.N chooses one of the three pipe-separated plural forms for the count.
            string gained = Lang.N(r.Reward, "іскринка|іскринки|іскринок");
            RavenMsg.Center(p, Lang.F("{0}: прохання виконано! +{1}{2}",
                Plugin.RavenName(munin), gained, sparks >= SparksForRune ? Lang.T("\nУ книзі можна запалити руну.") : ""), 1);
            Log("done " + r.Type + ": trust +" + trust.ToString("0.#", CultureInfo.InvariantCulture) +
                ", sparklets " + sparks);
            RavenBook.Refresh();
        }

        /// <summary>
        /// Removes the request and its ask line. Only munin speaks on expiry, and only while on the
        /// shoulder.
        /// </summary>
        static void Expire(Player p, bool munin, ItemDrop.ItemData item, Req r)
        {
            Save(item, null);
            Log(Plugin.RavenName(munin) + "'s wish passed: " + r.Type);
            if (munin && Shoulder.Present(p, true))
                Speak(p, true, Say(p, true, "req_expired",
                    Lang.T("Ну і хрін з ним. Сам якось.")), false);
            RavenBook.Refresh();
        }

        /// <summary>
        /// At most once per game day, never on the day of asking, and only when calm with the bird
        /// on the shoulder. Reminded is saved before speaking, so a skipped line isn't retried the
        /// same day.
        /// </summary>
        static void Remind(Player p, bool munin, ItemDrop.ItemData item, Req r)
        {
            if (r.Reminded >= Day || Day == r.Day || !Shoulder.Present(p, munin) || !Calm(p)) return;
            r.Reminded = Day;
            Save(item, r);
            Speak(p, munin, Say(p, munin, "req_remind",
                munin ? Lang.T("Не забу{в|ла}?") + " " + Goal(r) + "."
                      : Lang.F("Нагадую, без тиску. {0}.", Goal(r)),
                "goal", Goal(r)), true);
        }

        // A finished request was looked at: drop it.
        internal static void Seen(ItemDrop.ItemData item)
        {
            // Open requests are left alone; a done one is removed together with its ask line.
            Req r = Of(item);
            if (r != null && r.Done) Save(item, null);
        }

        // ---------------- Completion hooks ----------------------------------

        internal static void OnFed(Player p, bool munin, ItemDrop.ItemData item, string prefab)
        {
            // Only an exact prefab match for an open want completes it; any other feeding changes
            // nothing here.
            Req r = Of(item);
            if (!Waiting(r) || r.Type != "want" || r.Arg != prefab) return;
            r.Have = r.Need;
            Complete(p, munin, item, r);
        }

        internal static void OnKill(string prefab, string token, int stars, bool boss, bool raven)
        {
            // Every non-boss kill is recorded first. Only munin's request is then checked, because
            // Make builds revenge and hunt only for munin.
            Player p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(token)) return;
            // With the cap at 40, the 41st kill pushes out the oldest.
            if (!boss) { Kills.Add(token); if (Kills.Count > 40) Kills.RemoveAt(0); }

            ItemDrop.ItemData item = Mine(p, true);
            Req r = Of(item);
            if (!Waiting(r) || r.Arg != token) return;
            // Revenge ends on one kill of the matching token, wherever the bird is.
            if (r.Type == "revenge") { r.Have = r.Need; Complete(p, true, item, r); return; }
            // Hunt counts a kill only when made by the raven or with munin on the shoulder; each
            // counted kill is saved at once.
            if (r.Type == "hunt" && (raven || Shoulder.Present(p, true)))
            {
                r.Have++;
                if (r.Have >= r.Need) Complete(p, true, item, r);
                else Save(item, r);
            }
        }

        internal static void OnEvent(Ev type, string arg, int value)
        {
            Player p = Player.m_localPlayer;
            // Args without an underscore are skipped. A Hurt with value 1 or a NearDeath then
            // stores the token, today and the world on the player.
            if (p == null || string.IsNullOrEmpty(arg) || arg.IndexOf('_') < 0) return;
            // remember the last real foe, for "get me revenge"
            if ((type == Ev.Hurt && value == 1) || type == Ev.NearDeath)
                p.m_customData[FoeKey] = arg + "|" + Day + "|" + World;
        }

        static string RecentFoe(Player p)
        {
            string raw;
            // Gives null unless the record is from this world and no more than 2 days old: hurt on
            // day 8 passes on day 10 and fails on day 11. An unreadable day reads as -99 and fails
            // as well.
            if (!p.m_customData.TryGetValue(FoeKey, out raw) || raw == null) return null;
            string[] b = raw.Split(new char[] { '|' });
            if (b.Length < 3 || b[2] != World || Day - Errands.I(b[1], -99) > 2) return null;
            return b[0];
        }

        static string HuntKind(Player p)
        {
            // Prefers one of the last 10 kills, so a kind that appears often there is more likely.
            // Otherwise it uses the current biome's list, or gives null where there is none.
            if (Kills.Count > 0)
                return Kills[UnityEngine.Random.Range(Mathf.Max(0, Kills.Count - 10), Kills.Count)];
            Heightmap.Biome here = p.GetCurrentBiome();
            string[] pool;
            return HuntKinds.TryGetValue(here, out pool)
                ? pool[UnityEngine.Random.Range(0, pool.Length)] : null;
        }

        // ---------------- Trigger watches -----------------------------------

        static void PlaceTick(Player p, bool munin, ItemDrop.ItemData item, Req r)
        {
            // Runs on slow ticks for every type except cache. show needs the bird on the shoulder
            // and checks the named place, sit builds up time, and meet looks for a nearby player
            // whose bird counts as a friend or an enemy.
            bool shoulder = Shoulder.Present(p, munin);

            if (r.Type == "show")
            {
                if (!shoulder) return;   // "look at this" expects us there
                bool ok;
                // A peak means outdoors, in the Mountain biome and at least PeakY (160) high.
                if (r.Arg == "peak")
                    ok = !p.InInterior() && p.GetCurrentBiome() == Heightmap.Biome.Mountain &&
                         p.transform.position.y >= PeakY;
                else if (r.Arg == "sea")
                    // on a hull, at the helm or out swimming, over deep water
                    ok = p.GetCurrentBiome() == Heightmap.Biome.Ocean &&
                         (p.GetStandingOnShip() != null || p.IsSwimming() ||
                          Senses.AtHelm) &&
                         Deep(p.transform.position);
                else if (r.Arg == "dungeon") ok = p.InInterior();
                else { Heightmap.Biome b; ok = TryBiome(r.Arg, out b) && !p.InInterior() && p.GetCurrentBiome() == b; }
                // Completing on the first tick the condition holds is enough; nothing accumulates
                // for show.
                if (ok) Complete(p, munin, item, r);
            }
            else if (r.Type == "sit")
            {
                // by a fire with him on the shoulder, or near our own perch
                bool fire = shoulder && EffectArea.IsPointInsideArea(p.transform.position,
                    EffectArea.Type.Heat, 1f) != null;
                // Time counts by a heat area with the bird on the shoulder, or within 15 m of the
                // player's own perch seat, where the shoulder isn't required.
                if (!fire && !NearOwnPerch(p, munin)) return;
                // Each slow tick adds 2 s and is saved, since the request is read again from the
                // item on every tick.
                r.Have += 2;
                // A need of 240 takes 120 counted slow ticks. Since slow ticks come at most every
                // 2 s, that is at least 4 minutes of sitting.
                if (r.Have >= r.Need) Complete(p, munin, item, r);
                else Save(item, r);
            }
            else if (r.Type == "meet")
            {
                if (!shoulder) return;
                // Within 10 m, either of the other player's birds scoring at or above FriendAt, or
                // at or below EnemyAt, against this bird completes the request.
                foreach (Player other in Player.GetAllPlayers())
                {
                    if (other == null || other == p || Vector3.Distance(other.transform.position, p.transform.position) > 10f) continue;
                    foreach (bool m in new bool[] { false, true })
                    {
                        float score = Bonds.Score(p, munin, other, m);
                        if (score >= Bonds.FriendAt || score <= Bonds.EnemyAt)
                        { Complete(p, munin, item, r); return; }
                    }
                }
            }
        }

        /// <summary>
        /// True when any valid perch that seats this player's chosen bird is within 15 m.
        /// </summary>
        static bool NearOwnPerch(Player p, bool munin)
        {
            long me = p.GetPlayerID();
            foreach (PerchView v in PerchView.All)
                if (v != null && v.Valid && v.SeatOf(me, munin) >= 0 &&
                    Vector3.Distance(v.transform.position, p.transform.position) <= 15f)
                    return true;
            return false;
        }

        // Open sea: read from the map alone, the seafloor sits well below
        // sea level.
        static bool Deep(Vector3 at)
        {
            // The water level falls back to 30 without a zone system. Deep means terrain more than
            // 10 m below it, so under 20 with the fallback. Without a world generator every point
            // counts as deep.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            return WorldGenerator.instance == null ||
                   WorldGenerator.instance.GetHeight(at.x, at.z) < sea - 10f;
        }

        internal static string GiveShiny(Player p, bool munin)
        {
            // Takes the first inventory stack whose drop prefab name equals Arg, removes one item,
            // raises the hoard count and completes the request.
            ItemDrop.ItemData item = Mine(p, munin);
            Req r = Of(item);
            if (!Waiting(r) || r.Type != "shiny") return Lang.T("Зараз він нічого блискучого не просить.");
            ItemDrop.ItemData have = null;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == r.Arg) { have = it; break; }
            if (have == null) return Lang.F("У тебе нема: {0}.", ItemName(r.Arg));
            p.GetInventory().RemoveItem(have, 1);
            item.m_customData[HoardKey] = (Hoard(item) + 1).ToString(CultureInfo.InvariantCulture);
            r.Have = r.Need;
            Complete(p, munin, item, r);
            return null;
        }

        // ---------------- Lighting a rune -----------------------------------

        internal static string Light(Player p, bool munin, string rune)
        {
            // With no usable item Sparks reads 0 and the not-enough message is returned. Sparks
            // are subtracted only after RuneStars.SparkOn returns non-null; a null there leaves
            // the total unchanged.
            ItemDrop.ItemData item = Mine(p, munin);
            if (Sparks(item) < SparksForRune)
                return Lang.F("Треба {0} іскринок.", SparksForRune);
            if (RuneStars.SparkOn(p, rune, Lang.F("Іскринки {0}", Plugin.RavenNameGen(munin))) == null)
                return Lang.T("Ця руна вже не візьме іскру.");
            SetSparks(item, Sparks(item) - SparksForRune);
            Log(Plugin.RavenName(munin) + "'s sparklets lit " + rune);
            return null;
        }

        // ---------------- Show on map ---------------------------------------

        static bool ShowWhere(Player p, ItemDrop.ItemData item, Req r, out Vector3 at)
        {
            // A request that already has a place reuses its stored pin centre. Otherwise only show
            // requests other than dungeon are searched, for the biome their arg stands for.
            at = Vector3.zero;
            if (r == null || p == null || WorldGenerator.instance == null) return false;
            if (r.HasPlace) { at = new Vector3(r.Cx, 0f, r.Cz); return true; }
            if (r.Type != "show" || r.Arg == "dungeon") return false;

            Heightmap.Biome want = r.Arg == "peak" ? Heightmap.Biome.Mountain
                                 : r.Arg == "sea"  ? Heightmap.Biome.Ocean
                                 : Heightmap.Biome.None;
            if (want == Heightmap.Biome.None && !TryBiome(r.Arg, out want)) return false;

            Vector3 from = p.transform.position;
            // growing rings, local: the answer is usually close by
            for (float radius = 100f; radius <= 4000f; radius += 100f)
            {
                // Each ring holds 24 points 15° apart, from 100 m out to 4000 m in 100 m steps.
                // For peak the highest matching point in a ring wins; for the others the first
                // match is taken while best is still negative. Sea points must also be Deep.
                float best = -1f;
                for (int i = 0; i < 24; i++)
                {
                    float a = i * 15f * Mathf.Deg2Rad;
                    Vector3 cand = from + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                    if (WorldGenerator.instance.GetBiome(cand) != want) continue;
                    if (r.Arg == "sea" && !Deep(cand)) continue;
                    float h = WorldGenerator.instance.GetHeight(cand.x, cand.z);
                    if (r.Arg == "peak" ? h > best : best < 0f) { best = h; at = cand; }
                }
                // The search stops at the first ring where best was set to a height of zero or
                // more.
                if (best >= 0f || (r.Arg == "peak" && best > PeakY)) break;
            }
            // Vector3.zero stands for not found.
            if (at == Vector3.zero) return false;

            // A found spot is saved so later map requests and pins reuse it without searching
            // again; here the pin centre and the place are the same point.
            r.HasPlace = true;
            r.Cx = at.x;
            r.Cz = at.z;
            r.X = at.x;
            r.Z = at.z;
            Save(item, r);
            return true;
        }

        // ---------------- The cache -----------------------------------------

        static void PlaceCache(Req r, Vector3 at)
        {
            // X,Z is the real chest spot. The pin centre is shifted up to 18 m (0.6 × CacheRing)
            // inside the ring, so the map hints without marking the spot. Verified, Shown and Dug
            // are reset for a new or moved cache.
            r.HasPlace = true;
            r.X = at.x;
            r.Z = at.z;
            Vector2 jitter = UnityEngine.Random.insideUnitCircle * (CacheRing * 0.6f);
            r.Cx = at.x + jitter.x;
            r.Cz = at.z + jitter.y;
            r.Verified = false;
            r.Shown = false;
            r.Dug = 0;
        }

        // A spot on level dry ground, away from bases and locations; with
        // loaded set, the ground itself is checked too.
        static bool PickCache(Player p, Vector3 from, float min, float max, bool loaded, out Vector3 at)
        {
            // Up to 40 random tries, each in a random direction at a distance between min and max.
            at = Vector3.zero;
            if (WorldGenerator.instance == null) return false;
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            string wants;
            p.m_customData.TryGetValue("RavenWatch_lands", out wants);
            for (int tries = 0; tries < 40; tries++)
            {
                Vector2 d = UnityEngine.Random.insideUnitCircle.normalized;
                Vector3 cand = from + new Vector3(d.x, 0f, d.y) *
                    UnityEngine.Random.Range(min, max);
                Heightmap.Biome b = WorldGenerator.instance.GetBiome(cand);
                // the far south and the far north only once the player has been there
                if (b == Heightmap.Biome.Ocean || b == Heightmap.Biome.None) continue;
                // AshLands and DeepNorth are allowed only when their name, with a pipe on each
                // side, is in the player's lands record.
                if ((b == Heightmap.Biome.AshLands || b == Heightmap.Biome.DeepNorth) &&
                    (wants == null || !wants.Contains("|" + b + "|"))) continue;
                // on the ground, not a cliff face: four points a couple of
                // metres out must roughly agree with it
                float h = WorldGenerator.instance.GetHeight(cand.x, cand.z);
                // Ground must be at least 1.5 m above the water level.
                if (h < sea + 1.5f) continue;
                // spread is the largest height difference to four points 2 m away; more than 1.2 m
                // counts as a slope and the try is rejected.
                float spread = 0f;
                Vector2[] around = {
                    new Vector2(2f, 0f), new Vector2(-2f, 0f),
                    new Vector2(0f, 2f), new Vector2(0f, -2f) };
                for (int a = 0; a < around.Length; a++)
                {
                    Vector2 o = around[a];
                    spread = Mathf.Max(spread,
                        Mathf.Abs(WorldGenerator.instance.GetHeight(cand.x + o.x, cand.z + o.y) - h));
                }
                if (spread > 1.2f) continue;
                cand.y = h;
                // Base and location checks come next. With loaded set, the real ground and
                // anything above it are checked, and cand takes the actual ground height.
                if (NearBase(p, cand) || NearPlace(cand)) continue;
                if (loaded && !GroundClear(cand, out cand)) continue;
                at = cand;
                return true;
            }
            return false;
        }

        static bool NearBase(Player p, Vector3 q)
        {
            // Within 105 m (1.5 × BaseClear) of a custom spawn point, or 70 m of a saved map pin,
            // counts as a base. The pin list is read by reflection, and any exception in this
            // block is swallowed so the later checks still run.
            try
            {
                // the spawn point and saved map pins mark places the player cares about
                PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (prof != null && prof.HaveCustomSpawnPoint() &&
                    Flat(prof.GetCustomSpawnPoint(), q) < BaseClear * 1.5f) return true;

                if (Minimap.instance != null)
                    foreach (Minimap.PinData pin in
                        Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>())
                        if (pin != null && pin.m_save && Flat(pin.m_pos, q) < BaseClear)
                            return true;
            }
            catch { }
            // A base effect area within BaseClear also counts, as does any player-built piece
            // there other than a cache chest.
            if (EffectArea.GetBaseValue(q, BaseClear) > 0) return true;

            _pieces.Clear();
            Piece.GetAllPiecesInRadius(q, BaseClear, _pieces);
            foreach (Piece piece in _pieces)
                if (piece != null && piece.IsPlacedByPlayer() &&
                    Utils.GetPrefabName(piece.gameObject) != CachePrefab) return true;
            return false;
        }

        static bool NearPlace(Vector3 q)
        {
            // Inside a location with a 40 m margin, inside a no-build location, or within 60 m of
            // any listed location instance counts; errors while reading the list are ignored.
            if (Location.IsInsideLocation(q, 40f) || Location.IsInsideNoBuildLocation(q)) return true;
            try
            {
                if (ZoneSystem.instance != null)
                    foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.GetLocationList())
                        if (Flat(li.m_position, q) < 60f) return true;
            }
            catch { }
            return false;
        }

        // Only meaningful once the zone is loaded: real ground height, nothing
        // solid standing over it, no ward and no location around it.
        static bool GroundClear(Vector3 q, out Vector3 spot)
        {
            // spot takes the ground height. A ray cast from 40 m above down 45 m that hits solid,
            // piece or terrain more than 0.4 m above the ground means something stands over it.
            // Warded ground and locations within 30 m also fail.
            spot = q;
            if (ZoneSystem.instance == null) return false;
            float g = ZoneSystem.instance.GetGroundHeight(q);
            spot.y = g;
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(q.x, g + 40f, q.z), Vector3.down,
                out hit, 45f, GroundMask) && hit.point.y > g + 0.4f) return false;
            if (!PrivateArea.CheckAccess(spot, 0f, false, false)) return false;
            if (Location.IsInsideLocation(spot, 30f)) return false;
            return true;
        }

        static int _groundMask;
        static int GroundMask
        {
            get
            {
                // Computed on first use; 0 means not yet computed.
                if (_groundMask == 0)
                    _groundMask = UnityEngine.LayerMask.GetMask("static_solid", "piece", "terrain");
                return _groundMask;
            }
        }

        /// <summary>
        /// Horizontal distance only, with both heights set to zero.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // ---------------- Cache behaviour -----------------------------------

        // Near the cache the raven caws faster and higher the closer you get,
        // and now and then says warmer or colder. Once the zone is loaded the
        // spot is checked and moved if it turns out to be bad.
        static float _cawAt, _wordAt, _wordDist = -1f;

        static void CacheTick(Player p, bool munin, ItemDrop.ItemData item, Req r)
        {
            // Farther than CacheNear resets the warmer/colder baseline and does nothing else.
            // Verification therefore waits until the player is within 60 m and the zone is loaded.
            float d = Flat(p.transform.position, r.Place);
            if (d > CacheNear) { _wordDist = -1f; return; }

            // Done once per cache. If the spot is near a base or not clear, a new one is sought 25
            // to 70 m from it with full ground checks. Verified is set either way so the check
            // doesn't repeat, and the tick ends early after a bad spot.
            if (!r.Verified && ZoneSystem.instance != null &&
                ZoneSystem.instance.IsZoneLoaded(r.Place))
            {
                Vector3 hot;
                if (NearBase(p, new Vector3(r.X, 0f, r.Z)) ||
                    !GroundClear(new Vector3(r.X, 0f, r.Z), out hot))
                {
                    Vector3 better;
                    if (PickCache(p, r.Place, 25f, 70f, true, out better))
                    {
                        PlaceCache(r, better);
                        Log("cache moved off a bad spot: " + better);
                    }
                    else Log("cache: no better spot near, kept where it is");
                    r.Verified = true;
                    Save(item, r);
                    return;
                }
                r.Verified = true;
                Save(item, r);
            }

            if (!Shoulder.Present(p, munin)) return;

            if (Time.time >= _cawAt)
            {
                // closeness 0..1: gap from ~6 s down to 0.45 s, same call rising
                float closeness = Mathf.Clamp01(d / CacheNear);
                // closeness is distance over CacheNear, so it is 0 at the spot. At 30 m it is 0.5
                // and the gap is Lerp(0.45, 6, 0.25) ≈ 1.84 s. The first caw value rises from 1.25
                // to 1.4 (0.9 to 1.05 for munin) as you close in, and the second goes from 0.3 far
                // away to 0.55 at the spot.
                _cawAt = Time.time + Mathf.Lerp(0.45f, 6f, closeness * closeness);
                ScreamFx.Caw(p, munin, (munin ? 0.9f : 1.25f) + (1f - closeness) * 0.15f,
                    Mathf.Lerp(0.55f, 0.3f, closeness));
            }

            // Within 4 m the hints stop. The first time, Shown is saved, the spot is announced and
            // a perch is set 0.7 m beside it; the perch is kept for the call-back only when
            // SitHere.Place returns null.
            if (d <= 4f)
            {
                if (!r.Shown)
                {
                    r.Shown = true;
                    Save(item, r);
                    Speak(p, munin, Say(p, munin, "req_here",
                        munin ? Lang.T("Тут! Копай, чого стоїш.") : Lang.T("Тут! Під ногами. Кайло в руки.")), false);
                    // a perch beside the dig for the raven to sit on while you swing
                    Vector2 bump = UnityEngine.Random.insideUnitCircle.normalized * 0.7f;
                    Vector3 at = new Vector3(r.X + bump.x, 0f, r.Z + bump.y);
                    Vector3 on = new Vector3(at.x,
                        ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : p.transform.position.y,
                        at.z);
                    PerchView spot;
                    if (SitHere.Place(p, munin, on, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), null, false, out spot) == null)
                    {
                        _digSpot = spot;
                        _digMunin = munin;
                    }
                }
                return;
            }

            // The first tick in range only records a baseline distance and waits 8 s. After that,
            // a change of 7 m or more from the baseline speaks warmer or colder and waits 12 s.
            // Example: a baseline of 50 m and 41 m now gives a delta of 9, which is warmer.
            if (Time.time < _wordAt) return;
            if (_wordDist < 0f) { _wordDist = d; _wordAt = Time.time + 8f; return; }
            float delta = _wordDist - d;
            if (Mathf.Abs(delta) < 7f) return;   // 7 m of actual movement toward/away
            _wordAt = Time.time + 12f;
            _wordDist = d;
            Speak(p, munin, delta > 0f
                ? Say(p, munin, "req_warmer", munin ? Lang.T("Тепліше.") : Lang.T("Тепліше…"))
                : Say(p, munin, "req_colder", munin ? Lang.T("Холодно, бовдуре.") : Lang.T("Холодніше…")), false);
        }

        internal static void OnDig(Vector3 at)
        {
            // A hit counts only with a pickaxe during an attack, the player within 6 m of the hit,
            // and the hit within 2.5 m of a cache spot. The first bird with such a cache takes the
            // hit.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared.m_skillType != Skills.SkillType.Pickaxes ||
                !p.InAttack()) return;
            if (Flat(p.transform.position, at) > 6f) return;
            foreach (bool munin in new bool[] { false, true })
            {
                ItemDrop.ItemData item = Mine(p, munin);
                Req r = Of(item);
                if (!Waiting(r) || r.Type != "cache" || Flat(at, r.Place) > 2.5f) continue;
                r.Dug++;
                Save(item, r);
                // At DigHits a spawn is queued unless one is already pending; later hits keep
                // raising Dug, so another hit can queue again.
                if (r.Dug >= DigHits && _spawn == null)
                {
                    // the chest comes a moment later, outside the hit, and
                    // everything is checked again then
                    _spawn = r;
                    _spawnItem = item;
                    _spawnMunin = munin;
                    _spawnAt = Time.time + 0.4f;
                }
                break;
            }
        }

        static void SpawnCache(Player p)
        {
            // Waits until _spawnAt, then clears the pending fields so each queued spawn runs once.
            // It re-reads the request and spawns only if it is still an open cache at the same
            // spot and the player is within 20 m.
            if (Time.time < _spawnAt) return;
            Req r = _spawn;
            ItemDrop.ItemData item = _spawnItem;
            bool munin = _spawnMunin;
            _spawn = null;
            _spawnItem = null;
            Req current = Of(Mine(p, munin));
            if (r == null || !Waiting(current) || current.Type != "cache" ||
                current.X != r.X || current.Z != r.Z ||
                Flat(p.transform.position, r.Place) > 20f) return;

            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(CachePrefab) : null;
            // Without the registered prefab nothing spawns and the request stays open.
            if (prefab == null) { Log("the cache chest is not in the game"); return; }

            // The chest sits 0.12 m below ground height with a random yaw.
            float h = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(r.Place) : p.transform.position.y;
            GameObject chest = UnityEngine.Object.Instantiate(prefab,
                new Vector3(r.X, h - 0.12f, r.Z),
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Piece piece = chest.GetComponent<Piece>();
            // The creator is set to the local player; a failure is logged and the chest is still
            // filled.
            try
            {
                if (piece != null)
                    piece.SetCreator(p.GetPlayerID(),
                        Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            }
            catch (Exception e) { Log("cache creator: " + e.Message); }

            Container box = chest.GetComponent<Container>();
            // Contents scale with the item's trust level.
            if (box != null) Fill(box.GetInventory(), r, Trust.Level(item));
            RavenFx.Play("vfx_offering", chest.transform.position + Vector3.up * 0.5f,
                Quaternion.identity);
            // call the raven back from the perch beside the dig
            if (_digSpot != null && _digMunin == munin)
                Perches.CallBack(p, _digSpot, munin, item);
            // The perch reference is cleared whether or not it belonged to this bird.
            _digSpot = null;
            r.Have = r.Need;
            Complete(p, munin, item, r);
        }

        static PerchView _digSpot;
        static bool _digMunin;

        static void Fill(Inventory inv, Req r, int level)
        {
            // 15 to 34 coins plus 8 per trust level (level 3 gives 39 to 58), 1 to 2 amber, 2 to 4
            // of a food for the cache's biome, and one luck roll: under 0.08 a necklace, under
            // 0.18 a ruby, under 0.35 an amber pearl, so 65% of chests get none of these.
            if (inv == null) return;
            Add(inv, "Coins", UnityEngine.Random.Range(15, 35) + 8 * Mathf.Max(0, level));
            Add(inv, "Amber", UnityEngine.Random.Range(1, 3));
            Heightmap.Biome b = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(r.Place) : Heightmap.Biome.Meadows;
            string seed;
            switch (b)
            {
                case Heightmap.Biome.BlackForest: seed = UnityEngine.Random.value < 0.5f ? "Blueberries" : "DeerMeat"; break;
                case Heightmap.Biome.Plains:      seed = UnityEngine.Random.value < 0.5f ? "Cloudberry" : "LoxMeat"; break;
                case Heightmap.Biome.Mistlands:   seed = "HareMeat"; break;
                case Heightmap.Biome.Swamp:       seed = "Turnip"; break;
                case Heightmap.Biome.Mountain:    seed = "WolfMeat"; break;
                default:                          seed = UnityEngine.Random.value < 0.5f ? "Raspberry" : "RawMeat"; break;
            }
            Add(inv, seed, UnityEngine.Random.Range(2, 5));
            float luck = UnityEngine.Random.value;
            if (luck < 0.08f) Add(inv, "SilverNecklace", 1);
            else if (luck < 0.18f) Add(inv, "Ruby", 1);
            else if (luck < 0.35f) Add(inv, "AmberPearl", 1);
        }

        static void Add(Inventory inv, string prefab, int n)
        {
            // Unknown prefabs and counts of zero or less add nothing.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (go != null && n > 0) inv.AddItem(go, n);
        }

        // ---------------- Registration + map pins ---------------------------

        internal static void Register(ZNetScene scene)
        {
            // The first time, clones the private chest under an inactive holder kept across scene
            // loads, so the clone stays an inactive template. It strips wear and targeting, blocks
            // removal and refunds, and makes a private 4×2 box with no default items that destroys
            // itself when empty. Every call lists it in the scene and maps its stable hash in the
            // name table read by reflection, so GetPrefab(CachePrefab) finds it.
            if (scene == null) return;
            if (_chest == null)
            {
                GameObject src = scene.GetPrefab("piece_chest_private");
                if (src == null) { Log("piece_chest_private not found: no cache chest"); return; }
                if (_holder == null)
                {
                    _holder = new GameObject("RavenWatch_Requests");
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }
                _chest = UnityEngine.Object.Instantiate(src, _holder.transform, false);
                _chest.name = CachePrefab;
                _chest.transform.localScale = Vector3.one * 0.6f;
                WearNTear wear = _chest.GetComponent<WearNTear>();
                if (wear != null) UnityEngine.Object.DestroyImmediate(wear);
                StaticTarget target = _chest.GetComponent<StaticTarget>();
                if (target != null) UnityEngine.Object.DestroyImmediate(target);
                Piece piece = _chest.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_name = Lang.T("Схованка ворона");
                    piece.m_canBeRemoved = false;
                    piece.m_resources = new Piece.Requirement[0];
                }
                Container box = _chest.GetComponent<Container>();
                if (box != null)
                {
                    box.m_name = Lang.T("Схованка ворона");
                    box.m_privacy = Container.PrivacySetting.Private;
                    box.m_autoDestroyEmpty = true;
                    box.m_checkGuardStone = false;
                    box.m_defaultItems = new DropTable();
                    box.m_width = 4;
                    box.m_height = 2;
                }
            }
            if (!scene.m_prefabs.Contains(_chest)) scene.m_prefabs.Add(_chest);
            Dictionary<int, GameObject> named = Traverse.Create(scene)
                .Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            if (named != null) named[CachePrefab.GetStableHashCode()] = _chest;
        }

        static GameObject _holder, _chest;

        // The open request on the map: for a cache a wide ring around a point
        // near it, never the chest itself; tinted per bird.
        static readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();
        internal static readonly List<Minimap.PinData> Ours = new List<Minimap.PinData>();
        static bool _pinMunin;
        static string _pinsFor;
        static Minimap _map;

        static void Pins(Player p)
        {
            // Pin references belong to one Minimap instance. When a new instance appears they are
            // dropped without removal calls and rebuilt.
            if (Minimap.instance == null) return;
            if (_map != Minimap.instance)
            {
                _map = Minimap.instance;
                _pins.Clear();
                Ours.Clear();
                _pinsFor = null;
            }

            // Takes the first bird, false before true, with an open request that has a place. The
            // key joins bird, type and pin centre, so only a change in one of these rebuilds the
            // pins.
            string key = null;
            Req pinReq = null;
            bool pinWho = false;
            foreach (bool munin in new bool[] { false, true })
            {
                Req r = Of(Mine(p, munin));
                if (!Waiting(r) || !r.HasPlace) continue;
                pinReq = r;
                pinWho = munin;
                key = munin + r.Type + r.Cx + "," + r.Cz;
                break;
            }
            if (key == _pinsFor) return;   // same bird, same request
            ClearPins();
            _pinsFor = key;
            if (pinReq == null) return;
            Vector3 at = new Vector3(pinReq.Cx, 0f, pinReq.Cz);
            string label = pinReq.Type == "cache"
                ? Lang.F("Схованка {0}", Plugin.RavenNameGen(pinWho))
                : Lang.F("{0}: {1}", Plugin.RavenName(pinWho), Goal(pinReq));

            // A cache gets a grey event-area ring 60 m across (twice CacheRing) plus a labelled
            // marker, both on the shifted centre; other types get only the marker.
            if (pinReq.Type == "cache")
            {
                Minimap.PinData ring = Minimap.instance.AddPin(at,
                    Minimap.PinType.EventArea, "", false, false, 0L, new Splatform.PlatformUserID());
                ring.m_worldSize = CacheRing * 2f;
                ring.m_icon = ErrandMap.GreyOf(ring.m_icon);
                _pins.Add(ring);
            }
            Minimap.PinData mark = Minimap.instance.AddPin(at,
                Minimap.PinType.RandomEvent, label, false, false, 0L, new Splatform.PlatformUserID());
            mark.m_icon = ErrandMap.GreyOf(mark.m_icon);
            _pins.Add(mark);
            // The bird is remembered for Tint, and Ours mirrors _pins for outside readers.
            _pinMunin = pinWho;
            Ours.Clear();
            Ours.AddRange(_pins);
        }

        static void ClearPins()
        {
            // Removes only the pins added here, then resets the key so the next Pins call
            // rebuilds.
            if (Minimap.instance != null)
                foreach (Minimap.PinData pin in _pins)
                    if (pin != null) Minimap.instance.RemovePin(pin);
            _pins.Clear();
            Ours.Clear();
            _pinsFor = null;
        }

        // Colours our pins and their names per bird; the ring is a little
        // see-through.
        internal static void Tint()
        {
            // One colour per bird, reddish for munin and bluish otherwise, with alpha 0.8 on the
            // ring. The loop runs backwards so null pins can be removed, and colours are written
            // only when they differ.
            Color bird = _pinMunin
                ? new Color(0.95f, 0.4f, 0.35f, 1f)
                : new Color(0.45f, 0.65f, 1f, 1f);
            for (int i = Ours.Count - 1; i >= 0; i--)
            {
                Minimap.PinData pin = Ours[i];
                if (pin == null) { Ours.RemoveAt(i); continue; }
                bool ring = pin.m_type == Minimap.PinType.EventArea;
                Color c = ring ? new Color(bird.r, bird.g, bird.b, 0.8f) : bird;
                if (pin.m_iconElement != null && pin.m_iconElement.color != c)
                    pin.m_iconElement.color = c;
                if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameText != null &&
                    pin.m_NamePinData.PinNameText.color != c)
                    pin.m_NamePinData.PinNameText.color = c;
            }
        }

        // ---------------- Map -----------------------------------------------

        internal static string ShowOnMap(Player p, bool munin)
        {
            // Finds or reuses the place through ShowWhere, forces a pin rebuild because a newly
            // found place changes the key, then closes the book and centres the map on it.
            ItemDrop.ItemData item = Mine(p, munin);
            Req r = Of(item);
            Vector3 at;
            if (!Waiting(r) || !ShowWhere(p, item, r, out at))
                return Lang.T("Тут мапа не допоможе.");
            _pinsFor = null;   // rebuild our pin
            Pins(p);
            if (Minimap.instance != null)
            {
                RavenBook.Close();
                Minimap.instance.ShowPointOnMap(at);
            }
            return null;
        }

        // ---------------- Devcommands ---------------------------------------

        internal static string Cmd(Player p, string[] a)
        {
            // a[1] picks munin when it starts with "m", and a[2] is the action: clear, done
            // (completes with no checks), sparks N (default 5), next, or any other word as a type
            // to force. With no action it prints the current code, goal and horizontal distance to
            // its place.
            bool munin = a.Length > 1 && a[1].ToLowerInvariant().StartsWith("m");
            string what = a.Length > 2 ? a[2].ToLowerInvariant() : "";
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (item == null) return Plugin.RavenName(munin) + " не на тобі.";
            if (what == "clear") { Save(item, null); return "Прохання знято."; }
            if (what == "done")
            {
                Req r = Of(item);
                if (!Waiting(r)) return "Нема активного прохання.";
                Complete(p, munin, item, r);
                return "Виконано.";
            }
            if (what == "sparks") { SetSparks(item, a.Length > 3 ? Errands.I(a[3], 0) : 5); return "Іскринок: " + Sparks(item); }
            // Sets today as the due day in this world, so MaybeGive asks on the next calm slow
            // tick.
            if (what == "next") { p.m_customData[NextKey] = World + ":" + Day; return "Наступне прохання — щойно буде спокійна хвилина."; }

            if (what.Length > 0)
            {
                // The old request is removed even if the new type can't be made.
                Save(item, null);
                string err = Give(p, munin, what);
                return err ?? Goal(Of(item));
            }
            Req cur = Of(item);
            return cur != null
                ? cur.Code() + "\n" + Goal(cur) +
                  (cur.HasPlace ? " · до місця " +
                      Mathf.RoundToInt(Flat(p.transform.position, cur.Place)) + " м" : "")
                : "Прохання нема. Типи: want show revenge hunt sit shiny cache meet; також done, clear, sparks N, next.";
        }

        internal static void Log(string s)
        {
            // Every line is prefixed and sent to the plugin's log, and dropped when there is no
            // plugin instance.
            if (Plugin.Instance != null) Plugin.Instance.Log("Requests: " + s);
        }
    }
}
