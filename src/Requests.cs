/*
 * Keeps each raven's current wish in a Req, stored as one pipe-joined string in the raven item's
 * custom data, and drives it from creation to reward. New wishes are picked by weighted random
 * draw. Tick advances them on Plugin's timer, while hooks such as OnFed, OnKill, OnTubBath, OnDig,
 * GiveShiny and Teach finish them from game events. Completing a wish grants sparks, trust and
 * satiety. The munin flag selects which of the two ravens is meant throughout. Cache wishes add a
 * caw-guided hot/cold search, a dig counter and a chest spawned one tick later from a prefab that
 * Register must first add to ZNetScene. Static fields carry the shared state: recent kills, search
 * timers, the pending spawn and the current map pins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class Requests
    {
        /// <summary>
        /// One wish with its progress. Code and Parse write and read the same fixed field order, so
        /// any new field has to go at the end of both to keep older strings readable.
        /// </summary>
        internal sealed class Req
        {
            public string Type = "";
            public string Arg = "";
            /// <summary>
            /// Unit depends on Type: seconds for sit, sail, ride and dress; a head count for hunt;
            /// a feather count for feathers; a coin count for a coin shiny; a star count for fight.
            /// </summary>
            public int Need = 1;
            /// <summary>
            /// Progress towards Need. Timed wishes gain 2 per slow pass in Tick2, and one-shot
            /// wishes are set straight to Need just before Complete.
            /// </summary>
            public int Have;
            /// <summary>
            /// Game day the wish was given, stamped by Give rather than Make. Expiry is at Day +
            /// Lasts.
            /// </summary>
            public int Day;
            /// <summary>
            /// Sparks granted on completion; it also multiplies the trust gift. Make and Longer
            /// raise it to at least 2 for far or lengthened wishes.
            /// </summary>
            public int Reward = 1;
            /// <summary>
            /// Pickaxe hits counted at the cache spot by OnDig. Progress shows it once it is above
            /// zero.
            /// </summary>
            public int Dug;
            /// <summary>
            /// Last day a reminder was spoken. The -1 default lets Remind fire on the first
            /// eligible day.
            /// </summary>
            public int Reminded = -1;
            /// <summary>
            /// Set by Complete. The done wish stays on the item, so Waiting turns false, until Seen
            /// clears it.
            /// </summary>
            public bool Done;
            /// <summary>
            /// Cache only: whether the hiding spot was checked against bases and ground once its
            /// zone loaded. The check happens once per placement.
            /// </summary>
            public bool Verified;
            /// <summary>
            /// Cache only: whether the "here" line and the dig perch were already produced at the
            /// spot.
            /// </summary>
            public bool Shown;
            /// <summary>
            /// World UID string at the time of asking. Waiting ignores wishes from other worlds
            /// without deleting them.
            /// </summary>
            public string World = "";
            /// <summary>
            /// X/Z is the exact spot, where the chest appears. Cx/Cz is the map marker centre,
            /// which for a cache is shifted inside the ring so the pin does not reveal the spot.
            /// </summary>
            public bool HasPlace;
            public float X, Z;
            public float Cx, Cz;
            public string Mode = "";  // як саме виконати: raven/night
            /// <summary>
            /// Arg and Mode have '|' swapped for '/' so a value cannot add a field and shift every
            /// later column. Floats go through N, so stored coordinates keep one decimal.
            /// </summary>
            public string Code()
            {
                return string.Join("|", new[]
                {
                    Type, Arg.Replace("|", "/"), Need.ToString(CultureInfo.InvariantCulture),
                    Have.ToString(CultureInfo.InvariantCulture), Day.ToString(CultureInfo.InvariantCulture),
                    Reward.ToString(CultureInfo.InvariantCulture), Dug.ToString(CultureInfo.InvariantCulture),
                    Reminded.ToString(CultureInfo.InvariantCulture),
                    Done ? "1" : "0", Verified ? "1" : "0", Shown ? "1" : "0", World,
                    HasPlace ? "1" : "0", N(X), N(Z), N(Cx), N(Cz),
                    Mode.Replace("|", "/")
                });
            }

            /// <summary>
            /// Needs at least 17 fields and reads Mode only if an 18th exists, so strings written
            /// before Mode existed still load with Mode "". Returns null on empty input or too few
            /// fields.
            /// </summary>
            public static Req Parse(string raw)
            {
                if (string.IsNullOrEmpty(raw)) return null;
                string[] p = raw.Split('|');
                if (p.Length < 17) return null;
                return new Req
                {
                    Type = p[0], Arg = p[1],
                    Need = Errands.I(p[2], 1), Have = Errands.I(p[3], 0), Day = Errands.I(p[4], 0),
                    Reward = Errands.I(p[5], 1), Dug = Errands.I(p[6], 0), Reminded = Errands.I(p[7], -1),
                    Done = p[8] == "1", Verified = p[9] == "1", Shown = p[10] == "1",
                    World = p[11], HasPlace = p[12] == "1", X = Errands.F(p[13], 0f), Z = Errands.F(p[14], 0f),
                    Cx = Errands.F(p[15], 0f), Cz = Errands.F(p[16], 0f),
                    Mode = p.Length > 17 ? p[17] : ""
                };
            }

            /// <summary>
            /// Invariant-culture float with at most one decimal: 123.46 becomes "123.5" and 7
            /// becomes "7". Both sides of the X/Z comparison in SpawnCache come from parsed
            /// strings, so they share this rounding.
            /// </summary>
            private static string N(float v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }
            /// <summary>
            /// Height is left at zero; callers only use it for horizontal distances and ground
            /// lookups.
            /// </summary>
            public Vector3 Place { get { return new Vector3(X, 0f, Z); } }
        }

        /// <summary>
        /// Sparks one rune costs in Light. Completion messages add the rune hint once the total
        /// reaches it.
        /// </summary>
        internal const int SparksForRune = 5;
        internal const string FeatherPrefab = "Feathers";

        /// <summary>
        /// Item custom data: the Code() string of the current wish. SaidKey holds the line spoken
        /// when it was asked, and Save(null) removes both.
        /// </summary>
        internal const string Key = "RavenWatch_req";
        internal const string SaidKey = "RavenWatch_reqSaid";
        /// <summary>
        /// Per-item counters that outlive single wishes: spark balance and number of shinies handed
        /// over.
        /// </summary>
        internal const string SparksKey = "RavenWatch_reqSparks";
        internal const string HoardKey = "RavenWatch_reqHoard";
        /// <summary>
        /// Player custom data as "worldUID:day", giving the day the next wish may be offered in
        /// that world.
        /// </summary>
        private const string NextKey = "RavenWatch_reqNext";
        /// <summary>
        /// Player custom data as "token|day|worldUID", naming the creature from the latest
        /// qualifying death or near-death event.
        /// </summary>
        private const string FoeKey = "RavenWatch_reqFoe";

        /// <summary>
        /// Days between wishes are drawn with Random.Range(EveryMin, EveryMax + 1), so 4 or 5
        /// before the adjustments in MaybeGive.
        /// </summary>
        internal static int EveryMin = 4;
        internal static int EveryMax = 5;
        /// <summary>
        /// Days a wish stays open. Given on day 10, it expires once the day reaches 13, and
        /// DaysLeft on day 11 reports 2.
        /// </summary>
        internal static int Lasts = 3;
        internal static int NickAt = 25;
        /// <summary>
        /// A new cache is placed 150–300 m from the player. CacheRing is the radius of the grey map
        /// circle. CacheNear is the distance inside which spot checks and hot/cold words start.
        /// </summary>
        internal static float CacheMin = 150f;
        internal static float CacheMax = 300f;
        internal static float CacheRing = 30f;
        internal static float CacheNear = 60f;
        /// <summary>
        /// Caws start when the player is within this flat distance of the cache spot.
        /// </summary>
        internal static float CawFrom = 100f;
        internal static int DigHits = 3;
        /// <summary>
        /// Minimum player height for a "peak" show wish to count.
        /// </summary>
        internal static float PeakY = 160f;
        /// <summary>
        /// Trust per reward point: a reward-2 wish passes 24 to Trust.Gift.
        /// </summary>
        internal static float TrustPerSpark = 12f;
        internal static float SatietyGift = 8f;
        /// <summary>
        /// Minimum value from Bath.DirtyMinutes before a tub wish can be asked.
        /// </summary>
        internal static float TubDirtyMin = 30f;
        /// <summary>
        /// Chance, from land 4 on, that a shiny wish asks for coins instead of a trinket.
        /// </summary>
        internal static float CoinsChance = 0.3f;
        /// <summary>
        /// Candidate trinkets. Amber is listed twice, so Fresh sums its weight twice and it comes
        /// up more often.
        /// </summary>
        private static readonly string[] Shinies =
        {
            "Amber", "Amber", "AmberPearl", "Ruby", "SilverNecklace",
            "AncientCoin", "AncientGemstoneBlack", "AncientGemstoneGreen", "AncientGemstoneOrange", "AncientGemstonePurple"
        };

        /// <summary>
        /// Time.time at which the next slow pass may run. Tick pushes it 2 s ahead, and Tick2's +2
        /// per pass relies on that spacing.
        /// </summary>
        private static float _slow;
        /// <summary>
        /// Share of want, show, hunt and shiny picks aimed one land beyond the player's current
        /// one.
        /// </summary>
        internal static float AheadChance = 0.15f;    // усе інше — в поточній землі
        /// <summary>
        /// Player custom data holding the world UID once the player has ridden there. Ride wishes
        /// are offered only in that world.
        /// </summary>
        private const string RodeKey = "RavenWatch_reqRode";
        /// <summary>
        /// Tokens of the last 40 non-boss kills in _killsWorld, cleared when the world changes.
        /// HuntKind draws from the latest 10.
        /// </summary>
        private static readonly List<string> Kills = new List<string>();
        private static string _killsWorld;
        /// <summary>
        /// Huntable creature tokens per biome. Used to aim hunts at a land and, in reverse, to find
        /// which land a hunt token belongs to.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, string[]> HuntKinds =
            new Dictionary<Heightmap.Biome, string[]>
        {
            { Heightmap.Biome.Meadows, new[] { "enemy_greyling", "enemy_boar", "enemy_neck" } },
            { Heightmap.Biome.BlackForest, new[] { "enemy_greydwarf", "enemy_skeleton", "enemy_greydwarfbrute" } },
            { Heightmap.Biome.Swamp, new[] { "enemy_draugr", "enemy_blob", "enemy_leech" } },
            { Heightmap.Biome.Mountain, new[] { "enemy_wolf", "enemy_drake" } },
            { Heightmap.Biome.Plains, new[] { "enemy_goblin", "enemy_deathsquito" } },
            { Heightmap.Biome.Mistlands, new[] { "enemy_seeker", "enemy_tick" } },
            { Heightmap.Biome.AshLands, new[] { "enemy_charred_melee", "enemy_charred_archer", "enemy_volture" } },
            { Heightmap.Biome.DeepNorth, new[] { "enemy_jotun_warrior", "enemy_frysling", "enemy_blobfrost" } }
        };
        /// <summary>
        /// Name of the cloned chest prefab that Register adds to ZNetScene and SpawnCache
        /// instantiates.
        /// </summary>
        internal const string CachePrefab = "RavenWatch_Cache";
        /// <summary>
        /// Item custom data as "latest,previous" wish types; Again uses it to damp repeats.
        /// </summary>
        private const string LastKey = "RavenWatch_reqLast";

        // ------------------------------------------------------------------
        // Предмети
        // ------------------------------------------------------------------
        internal static Req Of(ItemDrop.ItemData item)
        {
            // Null when there is no item, no custom data or no stored wish; otherwise Parse's
            // result, which can also be null.
            string raw; return item != null && item.m_customData != null && item.m_customData.TryGetValue(Key, out raw) ? Req.Parse(raw) : null;
        }
        private static void Save(ItemDrop.ItemData item, Req r)
        {
            if (item == null) return;
            // Clearing also drops the spoken ask line. Sparks and hoard live under other keys and
            // stay.
            if (r == null) { item.m_customData.Remove(Key); item.m_customData.Remove(SaidKey); }
            else item.m_customData[Key] = r.Code();
        }
        internal static int Sparks(ItemDrop.ItemData item)
        {
            string raw; return item != null && item.m_customData.TryGetValue(SparksKey, out raw) ? Errands.I(raw, 0) : 0;
        }
        /// <summary>
        /// Negative totals are stored as 0.
        /// </summary>
        private static void SetSparks(ItemDrop.ItemData item, int n)
        {
            if (item != null) item.m_customData[SparksKey] = Mathf.Max(0, n).ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns false, changing nothing, when the balance is short. A zero spend succeeds
        /// without writing.
        /// </summary>
        internal static bool SpendSparks(ItemDrop.ItemData item, int n)
        {
            if (item == null) return false;
            int s = Sparks(item);
            if (n > s) return false;
            if (n != 0) SetSparks(item, s - n);
            return true;
        }

        internal static int Hoard(ItemDrop.ItemData item)
        {
            string raw; return item != null && item.m_customData.TryGetValue(HoardKey, out raw) ? Errands.I(raw, 0) : 0;
        }

        internal static int DoneCount(ItemDrop.ItemData item) { return Nicks.Count(item, "reqs"); }

        /// <summary>
        /// The worn raven counts only when Trust.Active holds and Trust.Stranger is false for this
        /// player; otherwise null, and every caller treats that as "no wish".
        /// </summary>
        private static ItemDrop.ItemData Mine(Player p, bool munin)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            return item != null && p != null && Trust.Active(item) && !Trust.Stranger(item, p) ? item : null;
        }

        /// <summary>
        /// Open and from this world. A done wish, or one stored in another world, is neither
        /// advanced nor expired.
        /// </summary>
        internal static bool Waiting(Req r) { return r != null && !r.Done && r.World == World; }
        /// <summary>
        /// Empty when there is no network instance or world, so World-keyed data written then
        /// matches only while that stays true.
        /// </summary>
        private static string World { get { return ZNet.instance != null && ZNet.World != null ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : ""; } }
        private static int Day { get { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; } }
        /// <summary>
        /// Never negative: a wish from day 10 with Lasts 3 gives 1 on day 12 and 0 from day 13 on.
        /// </summary>
        internal static int DaysLeft(Req r) { return r != null ? Mathf.Max(0, r.Day + Lasts - Day) : 0; }

        /// <summary>
        /// Short goal sentence used in reminders and map pin names. An unknown type falls through
        /// to the raw type string.
        /// </summary>
        internal static string Goal(Req r)
        {
            if (r == null) return "";
            switch (r.Type)
            {
                case "want": return Lang.F("Хочу: {0}", ItemName(r.Arg));
                case "show": return Lang.F("Покажи мені: {0}", ShowName(r.Arg, false));
                case "revenge": return Lang.F("Помстися: {0}", Foe(r.Arg));
                case "hunt": return Lang.F("Полюємо: {0}", Foe(r.Arg)) + HowWord(r);
                case "fight": return Lang.F("Хочу бачити бій: звір із {0} при мені", Stars(r.Need));
                case "ride": return Lang.T("Покатай мене верхи на приборканому звірі");
                case "sit": return Lang.T("Посидь зі мною біля вогню чи на жердині");
                case "sail": return Lang.T("Поплаваймо: корабель під вітрилом, я на плечі");
                case "dress": return Lang.F("Прикрась мене: {0}", LookName(r.Arg));
                case "feathers": return Lang.F("Принеси пір'я для гнізда: {0}", ItemName(r.Arg));
                case "shiny": return Lang.F("Дай блискуче: {0}", ShinyName(r));
                case "cache": return Lang.T("Знайди мою схованку");
                case "meet": return Lang.T("Познайом мене з вороном-другом чи ворогом");
                case "teach": return Lang.T("Навчи мене слова");
                case "tub": return Lang.T("Скупай мене в гарячій купелі");
            }
            return r.Type;
        }

        /// <summary>
        /// Lower-case phrase placed after "asks:" in Give's centre message. Unlike Goal, hunt and
        /// feathers also show the count.
        /// </summary>
        internal static string Asks(Req r)
        {
            if (r == null) return "";
            switch (r.Type)
            {
                case "want": return Lang.F("дати поїсти — {0}", ItemName(r.Arg));
                case "show": return Lang.F("показати {0}", ShowName(r.Arg, true));
                case "revenge": return Lang.F("помститися — {0}", Foe(r.Arg));
                case "hunt": return Lang.F("полювання — {0} ×{1}", Foe(r.Arg), r.Need) + HowWord(r);
                case "fight": return Lang.F("бій при ньому — звір із {0}", Stars(r.Need));
                case "ride": return Lang.T("покатати його верхи");
                case "sit": return Lang.T("посидіти з ним біля вогню чи на жердині");
                case "sail": return Lang.T("поплавати з ним під вітрилом");
                case "dress": return Lang.F("прикрасити його — {0}", LookName(r.Arg));
                case "feathers": return Lang.F("пір'я для гнізда — {0} ×{1}", ItemName(r.Arg), r.Need);
                case "shiny": return Lang.F("дати блискуче — {0}", ShinyName(r));
                case "cache": return Lang.T("знайти його схованку");
                case "meet": return Lang.T("познайомити його з вороном-другом чи ворогом");
                case "teach": return Lang.T("навчити його слова (книга воронів)");
                case "tub": return Lang.T("скупати його в гарячій купелі");
            }
            return r.Type;
        }

        /// <summary>
        /// Timed wishes show whole minutes through integer division: Have 130 and Need 240 give "2
        /// / 4". A cache shows digging only after the first hit. One-shot wishes show nothing, and
        /// the rest show Have / Need.
        /// </summary>
        internal static string Progress(Req r)
        {
            if (r == null) return "";
            if (r.Type == "sit" || r.Type == "sail" || r.Type == "ride" || r.Type == "dress") return Lang.F("{0} / {1} хв", r.Have / 60, r.Need / 60);
            if (r.Type == "cache") return r.Dug > 0 ? Lang.F("копаєш: {0} / {1}", r.Dug, DigHits) : "";
            if (r.Type == "show" || r.Type == "meet" || r.Type == "fight" || r.Type == "teach" || r.Type == "tub") return "";
            return r.Have + " / " + r.Need;
        }

        /// <summary>
        /// Suffix with its own leading space, empty for the plain hunt mode.
        /// </summary>
        private static string HowWord(Req r)
        {
            if (r.Mode == "night") return Lang.T(" (уночі)");
            if (r.Mode == "raven") return Lang.T(" (його ударом)");
            return "";
        }

        /// <summary>
        /// Any Need below 2 reads as one star; 2 or more reads as two.
        /// </summary>
        private static string Stars(int n)
        {
            return n < 2 ? Lang.T("зіркою") : Lang.T("двома зірками");
        }

        private static string LookName(string prefab)
        {
            Outfits.Entry e = Outfits.Find(prefab);
            return e != null ? e.Name : prefab;
        }

        /// <summary>
        /// Only a coin wish has Need above 1, and then the count is prefixed.
        /// </summary>
        private static string ShinyName(Req r)
        {
            return r.Need <= 1 ? ItemName(r.Arg) : r.Need + " × " + ItemName(r.Arg);
        }

        /// <summary>
        /// acc chooses the other grammatical form, which differs only for the peak. "biome:"
        /// arguments use Composer's biome name; anything unrecognised is returned as is.
        /// </summary>
        private static string ShowName(string arg, bool acc)
        {
            if (arg == "peak") return acc ? Lang.T("гірську вершину") : Lang.T("гірська вершина");
            if (arg == "sea") return Lang.T("відкрите море");
            if (arg == "dungeon") return Lang.T("підземелля");
            Heightmap.Biome b;
            return TryBiome(arg, out b) ? Composer.BiomeName(b, false) : arg;
        }

        /// <summary>
        /// Expects "biome:" (6 characters) followed by a Heightmap.Biome name, e.g. "biome:Swamp".
        /// Enum.Parse is case-sensitive and throws on unknown names, which the catch turns into
        /// false.
        /// </summary>
        private static bool TryBiome(string arg, out Heightmap.Biome b)
        {
            b = default(Heightmap.Biome);
            if (arg == null || !arg.StartsWith("biome:", StringComparison.Ordinal)) return false;
            try { b = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), arg.Substring(6)); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Localised display name of an item prefab, or the prefab name itself when the database,
        /// prefab, ItemDrop or localisation is missing.
        /// </summary>
        internal static string ItemName(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            return d != null && Localization.instance != null ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : prefab;
        }

        /// <summary>
        /// Creature tokens may arrive with or without the leading "$"; one is added before
        /// localising. Null, empty or no localisation returns the token unchanged.
        /// </summary>
        private static string Foe(string token)
        {
            if (Localization.instance == null || string.IsNullOrEmpty(token)) return token;
            return Localization.instance.Localize(token.StartsWith("$", StringComparison.Ordinal) ? token : "$" + token);
        }

        private static string Say(Player p, bool munin, string tag, string fallback, params string[] values)
        {
            return SayFoe(p, munin, tag, fallback, null, values);
        }

        /// <summary>
        /// values are key/value pairs placed in Composer.Extra for the tagged line, and an odd last
        /// value is ignored. Extra is cleared before filling and again in finally, so these keys
        /// never reach other compositions even if composing throws. The fallback is used when there
        /// is no plugin or the composed line is empty.
        /// </summary>
        private static string SayFoe(Player p, bool munin, string tag, string fallback, string foe, params string[] values)
        {
            if (Plugin.Instance == null) return fallback;
            Composer.Extra.Clear();
            try
            {
                for (int i = 0; i + 1 < values.Length; i += 2) Composer.Extra[values[i]] = values[i + 1];
                if (foe != null) Composer.ExtraCreature("foe", foe);
                string line = Plugin.Instance.ComposeTagged(p, munin, tag);
                return !string.IsNullOrEmpty(line) ? line : fallback;
            }
            finally { Composer.Extra.Clear(); }
        }

        /// <summary>
        /// Silent unless the raven is on the shoulder. With director set, the reading time is
        /// reported to Director as an Event voice; ask and reminder lines do this, done and expiry
        /// lines do not.
        /// </summary>
        private static void Speak(Player p, bool munin, string line, bool director)
        {
            if (p == null || string.IsNullOrEmpty(line) || !Shoulder.Present(p, munin)) return;
            RavenSkills.SayFromShoulder(p, munin, line);
            if (director) Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(line));
        }

        /// <summary>Викликає Plugin на своєму таймері.</summary>
        internal static void Tick()
        {
            // Works only for the local player and only once the environment and network managers
            // exist.
            Player p = Player.m_localPlayer;
            if (p == null || EnvMan.instance == null || ZNet.instance == null) return;
            // Pins runs before the death and book checks, so map markers still follow wish changes
            // while dead or without the book.
            Pins(p);
            // Without the raven book nothing advances, not even expiry; a wish given on day 10 and
            // untouched until day 20 expires on the first tick after the book is given.
            if (p.IsDead() || !RavenBook.Given(p)) return;
            // A chest spawn scheduled by OnDig is serviced here each tick; SpawnCache waits out
            // its own short delay.
            if (_spawn != null) SpawnCache(p);
            // Slow work (drops, place checks, reminders, new wishes) runs at most every 2 s; the
            // cache finder below runs every tick for smooth caws.
            bool slow = Time.time >= _slow;
            if (slow) _slow = Time.time + 2f;

            // Becomes true if either worn raven has an open wish. New wishes are considered only
            // when neither has one.
            bool any = false;
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Mine(p, munin);
                Req r = Of(item);
                if (!Waiting(r)) continue;
                any = true;
                // Expiry comes first, so a stale wish is never advanced or reminded on its last
                // tick.
                if (Day >= r.Day + Lasts) { Expire(p, munin, item, r); continue; }
                // Drops a wish whose target land is more than one beyond the player's current
                // land, e.g. land 4 while the player is in land 2. Make refuses such wishes too;
                // this catches ones that became unreachable later.
                if (slow && Beyond(p, r, munin))
                {
                    Save(item, null); Log(Plugin.RavenName(munin) + "'s wish dropped (two lands beyond the world): " + r.Arg);
                    RavenBook.Refresh();
                    continue;
                }
                // Caches need per-tick caw timing; all other place-based wishes are polled on slow
                // passes.
                if (r.Type == "cache") CacheTick(p, munin, item, r);
                else if (slow) PlaceTick(p, munin, item, r);
                if (slow) Remind(p, munin, item, r);
            }
            // A raven carried in the bag with an open wish also blocks new wishes, even though
            // Tick does not advance it.
            if (!any && slow && !WaitsInBag(p)) MaybeGive(p);
        }

        /// <summary>Прохання ворона, що лежить у торбі, теж рахується.</summary>
        private static bool WaitsInBag(Player p)
        {
            bool munin;
            // Counts only unequipped raven items that are not strangers to this player and whose
            // wish is open in this world.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (RavenItem.IsRaven(it, out munin) && !it.m_equipped && !Trust.Stranger(it, p) && Waiting(Of(it))) return true;
            return false;
        }

        /// <summary>
        /// True when the target lies two or more lands past the player's current land.
        /// </summary>
        private static bool Beyond(Player p, Req r, bool munin)
        {
            return LandOf(r, munin) > Stage.Land(p) + 1;
        }

        /// <summary>
        /// Land index a wish points at. Food uses the class from the raven's food list (0 if
        /// unlisted), shinies use class 0, "biome:" shows use the biome's land, and hunts use the
        /// first HuntKinds biome containing the token. Peak, sea, dungeon and every other type give
        /// 0, so they are never far.
        /// </summary>
        private static int LandOf(Req r, bool munin)
        {
            if (r == null) return 0;
            if (r.Type == "want")
            {
                List<Trust.Food> fs = Trust.Foods(munin);
                Trust.Food f = fs.Find(x => x.Prefab == r.Arg);
                return Satiety.LandOf(r.Arg, f != null ? f.Class : 0);
            }
            if (r.Type == "shiny") return Satiety.LandOf(r.Arg, 0);
            Heightmap.Biome b;
            if (r.Type == "show" && TryBiome(r.Arg, out b)) return Stage.LandOf(b);
            if (r.Type == "hunt")
                foreach (KeyValuePair<Heightmap.Biome, string[]> kv in HuntKinds)
                    if (Array.IndexOf(kv.Value, r.Arg) >= 0) return Stage.LandOf(kv.Key);
            return 0;
        }

        /// <summary>
        /// Exactly one land ahead once Make has excluded anything further; such wishes get at least
        /// reward 2 and the "far away" add-on line.
        /// </summary>
        private static bool FromAfar(Player p, Req r, bool munin) { return LandOf(r, munin) > Stage.Land(p); }

        private static string AfarLine(bool munin)
        {
            string[] al = munin
                ? new[] { Lang.T("Так, це далеко. Що, страшно?"), Lang.T("Знаю, не з наших країв. Тим цікавіше."), Lang.T("Далеко? То й ліпше — дорогою буде кого дзьобнути.") }
                : new[] { Lang.T("Знаю, це далеко звідси. Але ж ти дійдеш."), Lang.T("Це з дальшої землі. Тому й прошу саме тебе."), Lang.T("Далеко, так. Зате буде що згадати.") };
            return al[UnityEngine.Random.Range(0, al.Length)];
        }

        /// <summary>
        /// Roulette pick where each entry weighs Stage.Fresh(player land − entry land, trust
        /// level). For weights 1 and 3 and a roll of 2, subtracting 1 leaves 1 and subtracting 3
        /// goes below zero, so the second entry wins. If float rounding leaves a remainder, the
        /// last entry is returned. Callers pass non-empty lists.
        /// </summary>
        private static T Fresh<T>(Player p, ItemDrop.ItemData item, List<T> from, Func<T, int> land)
        {
            float total = 0f;
            int pl = Stage.Land(p), tl = Trust.Level(item);
            foreach (T x in from) total += Stage.Fresh(pl - land(x), tl, false);
            float r = UnityEngine.Random.value * total;
            foreach (T x in from)
            {
                r -= Stage.Fresh(pl - land(x), tl, false);
                if (r <= 0f) return x;
            }
            return from[from.Count - 1];
        }

        /// <summary>
        /// A moment is calm only when the player is awake, not in combat or indoors, no raven
        /// speech is active on the player, and Director allows a shoulder line.
        /// </summary>
        private static bool Calm(Player p)
        {
            return !p.IsSleeping() && !Senses.Fight && !p.InInterior() &&
                   !RavenSpeech.Has(p.gameObject) && Director.May(Director.Voice.Shoulder);
        }

        /// <summary>
        /// Asking needs the raven to be active, not a stranger, not marked away by Trust.Away, and
        /// physically on the shoulder.
        /// </summary>
        private static bool CanAsk(Player p, bool munin, out ItemDrop.ItemData item)
        {
            item = Mine(p, munin);
            return item != null && !Trust.Away(item) && Shoulder.Present(p, munin);
        }

        /// <summary>
        /// Schedules the next wish through NextKey. The first check in a world, or with a key left
        /// from another world, only sets the day 1–2 days ahead (Random.Range(1, 3)) and returns
        /// without asking.
        /// </summary>
        private static void MaybeGive(Player p)
        {
            string raw;
            string world = World;
            if (!p.m_customData.TryGetValue(NextKey, out raw) || !raw.StartsWith(world + ":", StringComparison.Ordinal))
            {
                p.m_customData[NextKey] = world + ":" + (Day + UnityEngine.Random.Range(1, 3));
                return;
            }
            // The text after "worldUID:" is the day the next wish is allowed; until then, or while
            // not calm, nothing happens.
            int want = Errands.I(raw.Substring(world.Length + 1), 0);
            if (Day < want || !Calm(p)) return;

            // У кого на плечі є хто — той і розмовляє.
            List<bool> who = new List<bool>();
            ItemDrop.ItemData item;
            foreach (bool munin in new[] { false, true })
                if (CanAsk(p, munin, out item)) who.Add(munin);
            if (who.Count == 0) return;
            // When both ravens are on the shoulder, one is chosen evenly to speak.
            bool asker = who[UnityEngine.Random.Range(0, who.Count)];
            // Give returns null on success and a reason string otherwise.
            bool done = Give(p, asker, null) == null;
            int trusted = Trust.Level(Mine(p, asker)) >= 5 ? 1 : 0;
            // A failed ask retries the next day. A success waits 4–5 days, minus 1 at trust level
            // 5 or more, plus DaysOf, with a floor of 2. E.g. roll 5, trust 2 and a fidget gives
            // 6; roll 4, trust 6 and devoted gives 2.
            int next = !done ? 1
                : Mathf.Max(2, UnityEngine.Random.Range(EveryMin, EveryMax + 1) - trusted + DaysOf(Mine(p, asker)));
            p.m_customData[NextKey] = world + ":" + (Day + next);
        }

        /// <summary>Без type — навмання, з type — саме таке. Повертає причину, якщо нічого нема.</summary>
        internal static string Give(Player p, bool munin, string type)
        {
            // Returns a reason string when nothing was asked and null after a wish was stored,
            // spoken and announced.
            ItemDrop.ItemData item;
            if (!CanAsk(p, munin, out item)) return Lang.F("{0} зараз не може просити (не на плечі, спить чи чужий).", Plugin.RavenName(munin));
            Req r = null;
            // A named type, as from Cmd, skips the weights but still passes Make's distance and
            // character rules.
            if (type != null) r = Make(p, munin, item, type);
            else
            {
                List<KeyValuePair<string, float>> weighted = Weights(p, munin, item);
                // Up to six weighted draws without replacement; a type whose Make returns null is
                // removed before the next draw. With want 1.2 and show 1.0 and a roll of 1.5, 1.5
                // − 1.2 = 0.3 remains, so show is chosen. The loop stops at the last index so
                // rounding cannot overrun the list.
                for (int tries = 0; tries < 6 && r == null && weighted.Count > 0; tries++)
                {
                    float total = 0f;
                    foreach (KeyValuePair<string, float> w in weighted) total += w.Value;
                    float roll = UnityEngine.Random.value * total;
                    int at = 0;
                    for (; at < weighted.Count - 1; at++) { roll -= weighted[at].Value; if (roll <= 0f) break; }
                    r = Make(p, munin, item, weighted[at].Key); // міг не вдатись — пробуємо інше
                    if (r == null) weighted.RemoveAt(at);
                }
            }
            if (r == null) return Lang.T("Не знайшлося прохання, яке можна виконати тут і зараз.");
            // Make leaves Day and World at defaults; they are stamped only once a wish is actually
            // accepted.
            r.Day = Day; r.World = World;
            Save(item, r);
            // Recorded before speaking, so the next Weights call already damps this type.
            Remember(item, r.Type);
            string line = Asked(p, munin, r);
            // The "far away" remark is appended only to a non-empty line, and only for wishes
            // exactly one land ahead.
            if (!string.IsNullOrEmpty(line) && FromAfar(p, r, munin)) line += " " + AfarLine(munin);
            // The spoken line is kept on the item beside the wish; an empty line leaves any old
            // value in place.
            if (!string.IsNullOrEmpty(line)) item.m_customData[SaidKey] = line;
            Speak(p, munin, line, true);
            // The centre message appears even if the composed line was empty.
            p.Message(MessageHud.MessageType.Center, Lang.F("{0} просить: {1}", Plugin.RavenName(munin), Asks(r)));
            Log(Plugin.RavenName(munin) + " asks: " + r.Code());
            return null;
        }

        /// <summary>
        /// Weight of each type = base × Norov.Mul(character lean, trust-based shows) × quirk habit
        /// × repeat damping. Revenge, hunt, fight and ride are only in the munin raven's list; sit
        /// and sail only in the other's. Tub has the highest base, 2.5.
        /// </summary>
        private static List<KeyValuePair<string, float>> Weights(Player p, bool munin, ItemDrop.ItemData item)
        {
            var w = new List<KeyValuePair<string, float>>();
            Norov.Character ch = Norov.CharOf(item);
            string c = ch != null ? ch.Id : "";
            Norov.Quirk q = Norov.QuirkOf(item);
            string qu = q != null ? q.Id : "";
            float shows = Norov.Shows(Trust.Level(item));
            string lasts; string[] recent = item.m_customData.TryGetValue(LastKey, out lasts) ? lasts.Split(',') : new string[0];
            Action<string, float> add = (type, at) =>
                w.Add(new KeyValuePair<string, float>(type,
                    at * Norov.Mul(Lean(c, type), shows) * Habit(qu, type) * Again(recent, type)));
            add("want", 1.2f); add("show", 1f); add("shiny", 0.9f); add("cache", 1f);
            add("meet", 0.6f); add("dress", 0.8f); add("feathers", 0.7f); add("teach", 0.9f); add("tub", 2.5f);
            if (munin) { add("revenge", 1.4f); add("hunt", 1.1f); add("fight", 1f); add("ride", 0.8f); }
            else { add("sit", 1.1f); add("sail", 0.9f); }
            return w;
        }

        /// <summary>
        /// Character/type multipliers above or below 1; pairs not listed stay at 1. The result is
        /// passed through Norov.Mul together with the trust-based shows value, not used directly.
        /// </summary>
        private static float Lean(string character, string type)
        {
            switch (character + "/" + type)
            {
                case "homebody/sit": return 2f;
                case "homebody/tub": case "calm/tub": return 1.5f;
                case "bold/tub": return 0.5f;
                case "homebody/dress": case "homebody/feathers": return 1.6f;
                case "homebody/want": return 1.3f;
                case "homebody/show": case "homebody/sail": return 0.5f;
                case "homebody/ride": return 0.6f;
                case "wanderer/show": return 2.2f;
                case "wanderer/sail": return 2f;
                case "wanderer/cache": return 1.6f;
                case "wanderer/sit": return 0.5f;
                case "fidget/ride": return 2f;
                case "fidget/show": case "fidget/cache": return 1.6f;
                case "fidget/hunt": case "fidget/fight": case "fidget/sail": return 1.4f;
                case "fidget/sit": return 0.4f;
                case "calm/sit": return 1.6f;
                case "calm/want": case "calm/feathers": return 1.4f;
                case "calm/teach": return 1.3f;
                case "calm/fight": return 0.6f;
                case "calm/ride": return 0.7f;
                case "watchful/cache": return 1.6f;
                case "watchful/show": case "watchful/revenge": return 1.4f;
                case "bold/fight": return 2.2f;
                case "bold/revenge": return 1.8f;
                case "bold/sail": return 1.6f;
                case "bold/show": case "bold/hunt": case "bold/dress": return 1.4f;
                case "devoted/dress": return 1.8f;
                case "devoted/meet": case "devoted/teach": return 1.6f;
                case "devoted/want": case "devoted/feathers": return 1.4f;
                case "curious/show": return 2f;
                case "curious/cache": return 1.8f;
                case "curious/shiny": return 1.4f;
                case "curious/sit": return 0.6f;
                case "proud/dress": return 2.2f;
                case "proud/tub": return 2f;
                case "proud/feathers": return 1.4f;
                case "proud/fight": return 0.6f;
                case "proud/hunt": return 0.7f;
                case "tender/meet": return 1.8f;
                case "tender/sit": return 1.6f;
                case "tender/teach": return 1.4f;
                case "tender/want": return 1.3f;
                case "tender/fight": case "tender/revenge": return 0.6f;
                case "grumpy/revenge": return 1.6f;
                case "grumpy/sit": case "grumpy/want": return 1.3f;
                case "grumpy/meet": return 0.5f;
                case "grumpy/dress": return 0.6f;
                case "grumpy/show": return 0.7f;
                case "huntsman/hunt": return 2.2f;
                case "huntsman/fight": return 1.6f;
                case "huntsman/revenge": return 1.4f;
                case "huntsman/ride": return 1.3f;
                case "huntsman/sit": case "huntsman/dress": return 0.6f;
                case "sweettooth/want": return 2f;
                case "sweettooth/sit": return 1.2f;
                case "sweettooth/shiny": return 0.7f;
                case "sweettooth/fight": return 0.8f;
            }
            return 1f;
        }

        /// <summary>
        /// Quirk/type multiplier applied directly to the weight, e.g. a magpie's shiny weight ×1.8.
        /// Unlisted pairs stay at 1.
        /// </summary>
        private static float Habit(string quirk, string type)
        {
            switch (quirk + "/" + type)
            {
                case "picky/want": return 1.33f;
                case "sleepy/sit": return 1.36f;
                case "magpie/shiny": return 1.8f;
                case "thief/shiny": return 1.4f;
                case "thief/cache": return 1.3f;
                case "showoff/fight": case "showoff/dress": return 1.4f;
                case "timid/fight": return 0.4f;
                case "timid/revenge": return 0.7f;
                case "chilly/sail": return 0.6f;
                case "chilly/sit": return 1.4f;
                case "wet/sail": return 1.3f;
                case "jealous/meet": return 1.3f;
                case "loud/teach": return 1.8f;
                case "grumbler/want": return 1.3f;
                case "willful/cache": return 1.3f;
                case "willful/dress": return 0.6f;
            }
            return 1f;
        }

        /// <summary>
        /// The type asked last keeps a fifth of its weight, the one before that half; older types
        /// are undamped.
        /// </summary>
        private static float Again(string[] recent, string type)
        {
            if (recent.Length > 0 && recent[0] == type) return 0.2f;
            if (recent.Length > 1 && recent[1] == type) return 0.5f;
            return 1f;
        }

        /// <summary>
        /// Keeps just two entries: "show,want" followed by cache becomes "cache,show". Repeating
        /// the latest type leaves the record unchanged, and an empty first entry stores the type
        /// alone.
        /// </summary>
        private static void Remember(ItemDrop.ItemData item, string type)
        {
            string raw;
            string[] old = item.m_customData.TryGetValue(LastKey, out raw) ? raw.Split(',') : new string[0];
            if (old.Length > 0 && old[0] == type) return;
            item.m_customData[LastKey] = old.Length > 0 && old[0].Length > 0 ? type + "," + old[0] : type;
        }

        /// <summary>
        /// Extra days before the next wish: devoted and tender ask one day sooner, fidget one day
        /// later, everyone else unchanged.
        /// </summary>
        private static int DaysOf(ItemDrop.ItemData item)
        {
            Norov.Character c = Norov.CharOf(item);
            return c == null ? 0 : c.Id == "devoted" || c.Id == "tender" ? -1 : c.Id == "fidget" ? 1 : 0;
        }

        /// <summary>
        /// Only fidget ravens lengthen wishes. Timed ones grow 1.5× rounded up to whole minutes:
        /// 180 s becomes 270, then ceil(4.5) = 5 minutes, 300 s. Hunt adds 2 kills and feathers add
        /// 5. Any lengthened wish pays at least 2; other types keep their reward.
        /// </summary>
        private static void Longer(ItemDrop.ItemData item, Req r)
        {
            Norov.Character c = Norov.CharOf(item);
            if (c == null || c.Id != "fidget") return;
            if (r.Type == "sit" || r.Type == "sail" || r.Type == "ride" || r.Type == "dress")
            {
                r.Need = Mathf.CeilToInt(r.Need * 1.5f / 60f) * 60;
            }
            else if (r.Type == "hunt") r.Need += 2;
            else if (r.Type == "feathers") r.Need += 5;
            else return;
            r.Reward = Mathf.Max(r.Reward, 2);
        }

        /// <summary>
        /// Order matters: lengthening happens before the land checks, a wish two or more lands
        /// ahead is refused, and one exactly one land ahead is bumped to reward 2.
        /// </summary>
        private static Req Make(Player p, bool munin, ItemDrop.ItemData item, string type)
        {
            Req r = MakeAny(p, munin, item, type);
            if (r == null) return null;
            Longer(item, r);
            if (Beyond(p, r, munin)) { Log(type + " " + r.Arg + ": too far beyond the world, not asked"); return null; }
            if (FromAfar(p, r, munin)) r.Reward = Mathf.Max(r.Reward, 2);
            return r;
        }

        /// <summary>
        /// Builds a wish of the given type from current conditions, or returns null when that type
        /// cannot be asked now.
        /// </summary>
        private static Req MakeAny(Player p, bool munin, ItemDrop.ItemData item, string type)
        {
            Req r = new Req { Type = type };
            switch (type)
            {
                case "want":
                {
                    // Food wishes come from the raven's edible list. Foods exactly one land ahead
                    // are picked outright at AheadChance and skip the favourite roll.
                    List<Trust.Food> foods = Trust.EdibleFoods(munin, item);
                    if (foods == null) return null;
                    int land = Stage.Land(p);
                    List<Trust.Food> ahead = foods.FindAll(x => Satiety.LandOf(x.Prefab, x.Class) == land + 1);
                    if (ahead.Count > 0 && UnityEngine.Random.value < AheadChance)
                    { r.Arg = ahead[UnityEngine.Random.Range(0, ahead.Count)].Prefab; return r; }
                    // Otherwise only foods from the current land or earlier remain. If the
                    // favourite is among them it is chosen 35% of the time, otherwise Fresh picks
                    // by land.
                    foods = foods.FindAll(x => Satiety.LandOf(x.Prefab, x.Class) <= land);
                    if (foods.Count == 0) return null;
                    Trust.Food fav = Satiety.FavFood(item, munin);
                    bool roll = fav != null && foods.Exists(x => x.Prefab == fav.Prefab) && UnityEngine.Random.value < 0.35f;
                    r.Arg = roll ? fav.Prefab : Fresh(p, item, foods, x => Satiety.LandOf(x.Prefab, x.Class)).Prefab;
                    break;
                }
                case "show":
                {
                    List<string> where = new List<string>();
                    Heightmap.Biome now = p.GetCurrentBiome();
                    string raw;
                    // "RavenWatch_lands" in player data is read as a '|'-separated list of visited
                    // biome names.
                    p.m_customData.TryGetValue("RavenWatch_lands", out raw);
                    int here = Stage.Land(p);
                    Heightmap.Biome ahead = Stage.NextLand(p);
                    // At AheadChance the next land to reach is asked for, unless the player
                    // already stands in that biome.
                    if (ahead != Heightmap.Biome.None && ahead != now && UnityEngine.Random.value < AheadChance)
                    { r.Arg = "biome:" + ahead; return r; }
                    if (raw != null)
                        foreach (string name in raw.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            Heightmap.Biome b;
                            // Visited biomes qualify if they are not the current one, not Ocean or
                            // None, and not beyond the current land.
                            if (name != now.ToString() && name != "Ocean" && name != "None")
                                if (TryBiome("biome:" + name, out b) && Stage.LandOf(b) <= here)
                                    where.Add("biome:" + name);
                        }
                    // Peak needs Mountain in the visited list, matched with pipes on both sides,
                    // and the player not already in the mountains. Sea is offered unless at sea,
                    // dungeon unless indoors.
                    if (raw != null && raw.Contains("|Mountain|") && now != Heightmap.Biome.Mountain) where.Add("peak");
                    if (now != Heightmap.Biome.Ocean) where.Add("sea");
                    if (!p.InInterior()) where.Add("dungeon");
                    if (where.Count == 0) return null;
                    // Non-biome targets count as the current land in Fresh, giving them a land
                    // difference of zero. Peak and dungeon pay 2.
                    r.Arg = Fresh(p, item, where, x => { Heightmap.Biome b; return TryBiome(x, out b) ? Stage.LandOf(b) : here; });
                    r.Reward = r.Arg == "peak" || r.Arg == "dungeon" ? 2 : 1;
                    break;
                }
                case "revenge":
                {
                    if (!munin) return null;
                    // Only the munin raven asks for revenge, and only for a foe recorded in this
                    // world within the last two days.
                    string who = RecentFoe(p);
                    if (who == null) return null;
                    r.Arg = who; r.Reward = 2;
                    break;
                }
                case "hunt":
                {
                    if (!munin) return null;
                    string[] known = null;
                    // At AheadChance a kind from the next land's list is aimed for, needing 2–3
                    // kills with no special mode.
                    bool aimed = UnityEngine.Random.value < AheadChance && HuntKinds.TryGetValue(Stage.NextLand(p), out known);
                    // Otherwise the kind comes from recent kills or the current biome; null, for
                    // example in a biome HuntKinds lacks, cancels the wish.
                    r.Arg = aimed ? known[UnityEngine.Random.Range(0, known.Length)] : HuntKind(p);
                    if (r.Arg == null) return null;
                    // A normal hunt needs 3–6 kills. A quarter become night hunts with one fewer
                    // (at least 2); another quarter become raven-blow hunts re-rolled to 2–3.
                    // Reward is 2 for 5 or more kills or raven mode, so Need 5 at night drops to 4
                    // and pays 1.
                    r.Need = aimed ? UnityEngine.Random.Range(2, 4) : UnityEngine.Random.Range(3, 7);
                    float style = UnityEngine.Random.value;
                    if (!aimed && style < 0.25f) { r.Mode = "night"; r.Need = Mathf.Max(2, r.Need - 1); }
                    else if (!aimed && style < 0.5f) { r.Mode = "raven"; r.Need = UnityEngine.Random.Range(2, 4); }
                    r.Reward = r.Need >= 5 || r.Mode == "raven" ? 2 : 1;
                    break;
                }
                case "fight":
                {
                    if (!munin) return null;
                    // Need is the star count to beat: two stars 30% of the time. The reward equals
                    // it.
                    r.Need = UnityEngine.Random.value < 0.3f ? 2 : 1; // двозірковий куди рідше
                    r.Reward = r.Need;
                    break;
                }
                case "ride":
                {
                    if (!munin) return null;
                    string w;
                    // Riding is asked for only after the player has ridden in this world; 2–4
                    // minutes, stored as seconds.
                    if (!p.m_customData.TryGetValue(RodeKey, out w) || w != World) return null;
                    r.Need = UnityEngine.Random.Range(2, 5) * 60;
                    break;
                }
                case "tub":
                {
                    // Needs enough dirt on the raven and a hot tub known to Bath.TubKnown.
                    if (Bath.DirtyMinutes(item) < TubDirtyMin || !Bath.TubKnown(p)) return null;
                    break;
                }
                case "sit":
                {
                    if (munin) return null;
                    // Only the other raven, not the munin one, asks to sit; 3–5 minutes in
                    // seconds.
                    r.Need = UnityEngine.Random.Range(3, 6) * 60;
                    break;
                }
                case "sail":
                {
                    // Sailing also needs Stage.Of to be at least 1.
                    if (munin || Stage.Of(p) < 1) return null;
                    r.Need = UnityEngine.Random.Range(3, 6) * 60;
                    break;
                }
                case "dress":
                {
                    // Вона носить чужу красу лише коли звикла сама одягатись (rank >= 3).
                    if (Trust.SettledLevel(item) < 3) return null;
                    List<string> free = new List<string>();
                    foreach (Outfits.Entry e in Outfits.Catalog())
                        if (Outfits.Listed(e) && (e.Gear == null || Outfits.OwnHat(e)) && Outfits.IsOpen(item, e, true) && Outfits.Worn(item, e.Slot) != e.Prefab)
                            free.Add(e.Prefab);
                    if (free.Count == 0) return null;
                    r.Arg = free[UnityEngine.Random.Range(0, free.Count)];
                    r.Need = UnityEngine.Random.Range(3, 6) * 60;
                    break;
                }
                case "feathers":
                {
                    if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(FeatherPrefab) == null) return null;
                    r.Arg = FeatherPrefab;
                    // 5 or 10 feathers, and only if the feather prefab exists.
                    r.Need = UnityEngine.Random.Range(1, 3) * 5;
                    break;
                }
                case "shiny":
                {
                    int land = Stage.Land(p);
                    int give = land + (UnityEngine.Random.value < AheadChance ? 1 : 0);
                    // From land 4 on, 30% of shiny wishes ask for land × 25 coins, e.g. 125 in
                    // land 5; these keep the default reward of 1 unless Make raises it.
                    if (Stage.Land(p) >= 4 && UnityEngine.Random.value < CoinsChance)
                    { r.Arg = "Coins"; r.Need = Stage.Land(p) * 25; break; }
                    List<string> shiny = new List<string>(Shinies);
                    // Trinkets beyond the allowed land (current land, or one more at AheadChance)
                    // or missing from the item database are removed; none left means no wish.
                    shiny.RemoveAll(x => Satiety.LandOf(x, 0) > give || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(x) == null);
                    if (shiny.Count == 0) return null;
                    r.Arg = Fresh(p, item, shiny, x => Satiety.LandOf(x, 0));
                    // Trinkets from land 3 on, and Ruby, pay 2.
                    r.Reward = Satiety.LandOf(r.Arg, 0) >= 3 || r.Arg == "Ruby" ? 2 : 1;
                    break;
                }
                case "cache":
                {
                    Vector3 at;
                    // The cache spot is picked 150–300 m away without requiring a loaded zone; it
                    // is validated later in CacheTick once loaded.
                    if (!PickCache(p, p.transform.position, CacheMin, CacheMax, false, out at)) return null;
                    PlaceCache(r, at);
                    r.Reward = 2;
                    break;
                }
                case "teach":
                {
                    // Teach is asked only while Words.HasRoom allows another word.
                    if (!Words.HasRoom(item))
                        return null;
                    break;
                }
                case "meet":
                {
                    // Meeting needs at least two players online and a friend or enemy recorded by
                    // Bonds for this raven.
                    if (ZNet.instance == null || ZNet.instance.GetPlayerList().Count < 2 || !Bonds.HasFriendOrEnemy(item)) return null;
                    break;
                }
                // Unknown type names, including typos passed through Cmd, produce no wish.
                default:
                    return null;
            }
            return r;
        }

        /// <summary>Що вона скаже, щойно попросила; речення складається рівно тут.</summary>
        private static string Asked(Player p, bool munin, Req r)
        {
            // Composes the ask line from tagged templates, passing values such as food, place or
            // n. Each case carries its own fallback wording for the munin raven and the other.
            switch (r.Type)
            {
                case "want": return Say(p, munin, "req_want", munin ? Lang.F("Слухай. Хочу {0}. Не завтра — зараз би.", ItemName(r.Arg)) : Lang.F("У мене маленьке прохання: {0}. Дуже хочеться.", ItemName(r.Arg)), "food", ItemName(r.Arg));
                case "show":
                    if (r.Arg == "peak") return Say(p, munin, "req_show_peak", munin ? Lang.T("Хочу на саму верхівку гори. Щоб усе внизу — дрібне.") : Lang.T("Візьми мене на гірську вершину. Звідти видно все."));
                    if (r.Arg == "sea") return Say(p, munin, "req_show_sea", munin ? Lang.T("Хочу в море. Далеко, щоб берега не видно.") : Lang.T("Покажи мені відкрите море. Давно не бачив хвиль."));
                    if (r.Arg == "dungeon") return Say(p, munin, "req_show_dungeon", munin ? Lang.T("Своди мене під землю. Скучив за темрявою.") : Lang.T("Хочу в підземелля. Подивитись, що там ховають."));
                    Heightmap.Biome bi;
                    // The parse result is ignored here; MakeAny only builds "biome:" args from
                    // names that parsed.
                    TryBiome(r.Arg, out bi);
                    return Say(p, munin, "req_show_biome", munin ? Lang.F("Давно не був {0}. Неси мене туди.", Composer.BiomeName(bi, true)) : Lang.F("Скучив за краєм. Покажи мені, як там {0}.", Composer.BiomeName(bi, true)), "place", Composer.BiomeName(bi, false), "place_in", Composer.BiomeName(bi, true));
                case "revenge": return SayFoe(p, munin, "req_revenge", Lang.F("Той {0} тебе ледь не зжер. Знайди такого й розмаж.", Foe(r.Arg)), r.Arg);
                case "hunt":
                    // Hunt lines get the creature through SayFoe's foe slot and the count both as
                    // a number and in spoken form.
                    if (r.Mode == "night") return SayFoe(p, munin, "req_hunt_night", Lang.F("Уночі. {1} — штук {0}. Вдень не рахується.", r.Need, Foe(r.Arg)), r.Arg, "n", RavenAbilities.SpokenCount(r.Need));
                    if (r.Mode == "raven") return SayFoe(p, munin, "req_hunt_raven", Lang.F("Цього разу б'ю я. {1} — штук {0}. Ти тільки підставляй.", r.Need, Foe(r.Arg)), r.Arg, "n", RavenAbilities.SpokenCount(r.Need));
                    return SayFoe(p, munin, "req_hunt", Lang.F("Руки сверблять. Покладемо штук {0} — {1}. Я дивлюсь.", r.Need, Foe(r.Arg)), r.Arg, "n", RavenAbilities.SpokenCount(r.Need));
                case "fight": return Say(p, munin, r.Need >= 2 ? "req_fight2" : "req_fight", r.Need >= 2 ? Lang.T("Хочу бачити справжній бій. Звір із двома зірками, і я на плечі.") : Lang.T("Хочу бачити бій. Знайди звіра з зіркою, а я подивлюсь з плеча."));
                case "ride": return Say(p, munin, "req_ride", Lang.F("Покатай мене верхи. Хвилин {0}. Хочу відчути себе вершником.", r.Need / 60), "n", RavenAbilities.SpokenCount(r.Need / 60));
                case "sit": return Say(p, munin, "req_sit", Lang.F("Посидь зі мною біля вогню хвилин {0}. Просто посидь.", r.Need / 60), "n", RavenAbilities.SpokenCount(r.Need / 60));
                case "sail": return Say(p, munin, "req_sail", Lang.F("Поплаваймо. Хвилин {0} під вітрилом, я на плечі.", r.Need / 60), "n", RavenAbilities.SpokenCount(r.Need / 60));
                case "dress": return Say(p, munin, "req_dress", munin ? Lang.F("Оце хочу: {0}. Вдягни й не знімай хвилин {1}.", LookName(r.Arg), r.Need / 60) : Lang.F("Мені б оце: {0}. Хвилин {1} поносити — і досить.", LookName(r.Arg), r.Need / 60), "look", LookName(r.Arg), "n", RavenAbilities.SpokenCount(r.Need / 60));
                case "feathers": return Say(p, munin, "req_feathers", munin ? Lang.F("Гніздо лисіє. Принеси пір'я — штук {0}.", r.Need) : Lang.F("Гнізду б пір'я. Штук {0}, м'якого.", r.Need), "n", RavenAbilities.SpokenCount(r.Need));
                case "shiny":
                    // Need above 1 marks a coin wish, which has its own tag and wording.
                    if (r.Need > 1) return Say(p, munin, "req_coins", munin ? Lang.F("Монети. {0}. Дзенькають — значить, мої.", r.Need) : Lang.F("Скарбничці б монет. {0}, не менше.", r.Need), "n", RavenAbilities.SpokenCount(r.Need));
                    return Say(p, munin, "req_shiny", munin ? Lang.F("Дай мені {0}. Моє буде. Не питай навіщо.", ItemName(r.Arg)) : Lang.F("Мені б {0}. Для скарбнички. Ти ж розумієш.", ItemName(r.Arg)), "thing", ItemName(r.Arg));
                case "cache": return Say(p, munin, "req_cache", munin ? Lang.T("Я дещо заховав. Знайдеш — твоє. Не знайдеш — ну й лох.") : Lang.T("Я сховав скарб. Знайди його — дивись на мапу і слухай мене."));
                case "teach":
                    return Say(p, munin, "req_teach", Pick(munin
                        ? new[] { Lang.T("Навчи мене слова. Якогось смачного. Повторю так, що всі охриніють."), Lang.T("Хочу нове слово. Скажи щось — я запам'ятаю і буду дражнитись."), Lang.T("Мені нудно. Навчи якогось слова, бо вигадаю своє.") }
                        : new[] { Lang.T("Навчи мене якогось слова. Я повторюватиму — не завжди вчасно, обіцяю."),
                                  Lang.T("У мене прохання: скажи мені нове слово. Ворони вміють повторювати."),
                                  Lang.T("Хочу вивчити слово. Твоє, людське. Напиши його в книзі.") }));
                case "tub": return Say(p, munin, "req_tub", munin ? Lang.T("Я смерджу вже сам від себе. Гаряча купіль, ти і я. Сьогодні.") : Lang.T("Я брудний уже надто довго. Гаряча купіль — от чого я хочу."));
                case "meet": return Say(p, munin, "req_meet", munin ? Lang.T("Хочу побачити тих, з ким у мене свої рахунки. Підведи мене до них.") : Lang.T("Познайом мене ближче з моїми знайомими воронами. Підійди до когось."));
            }
            return null;
        }

        /// <summary>
        /// Marks the wish done and saves it first, so Waiting is false at once and no later event
        /// can complete it twice. It then adds Reward sparks, gives TrustPerSpark × Reward trust,
        /// adds SatietyGift, counts one "reqs" nick (read by DoneCount) and records a Nest deed.
        /// </summary>
        private static void Complete(Player p, bool munin, ItemDrop.ItemData item, Req r)
        {
            r.Done = true;
            Save(item, r);
            int sparks = Sparks(item) + r.Reward;
            SetSparks(item, sparks);
            float trust = Trust.Gift(item, munin, TrustPerSpark * r.Reward, Lang.T("виконане прохання"));
            Satiety.Change(item, SatietyGift);
            Nicks.Add(item, "reqs", 1);
            Nest.Deed(p, Nest.RequestMinutes, Lang.T("виконане прохання ворона"));
            // Teach completions speak no thanks line here.
            if (r.Type != "teach") Speak(p, munin, Say(p, munin, "req_done", munin ? Lang.T("Ну. Можеш, коли хочеш.") : Lang.T("Дякую. Я це запам'ятаю.")), false);
            string ns = Lang.N(r.Reward, "іскринка|іскринки|іскринок");
            // The rune hint is added when the new spark total reaches SparksForRune.
            RavenMsg.Center(p, Lang.F("{0}: прохання виконано! +{1}{2}", Plugin.RavenName(munin), ns, sparks >= SparksForRune ? Lang.T("\nУ книзі можна запалити руну.") : ""), 1);
            Log("done " + r.Type + ": trust +" + trust.ToString("0.#", CultureInfo.InvariantCulture) + ", sparklets " + sparks);
            RavenBook.Refresh();
        }

        /// <summary>
        /// Clears the wish without reward. Only the munin raven remarks on it, and only from the
        /// shoulder.
        /// </summary>
        private static void Expire(Player p, bool munin, ItemDrop.ItemData item, Req r)
        {
            Save(item, null);
            Log(Plugin.RavenName(munin) + "'s wish passed: " + r.Type);
            if (munin && Shoulder.Present(p, true)) Speak(p, true, Say(p, true, "req_expired", Lang.T("Ну і хрін з ним. Сам якось.")), false);
            RavenBook.Refresh();
        }

        // Нагадує не частіше разу на день і лише з плеча, у спокійну хвилину.
        private static void Remind(Player p, bool munin, ItemDrop.ItemData item, Req r)
        {
            // At most once per game day, never on the day the wish was given, and only from the
            // shoulder in a calm moment. Reminded is saved before speaking so a failed line does
            // not repeat.
            if (r.Reminded >= Day || Day == r.Day || !Shoulder.Present(p, munin) || !Calm(p)) return;
            r.Reminded = Day;
            Save(item, r);
            Speak(p, munin, Say(p, munin, "req_remind", munin ? Lang.T("Не забу{в|ла}?") + " " + Goal(r) + "." : Lang.F("Нагадую, без тиску. {0}.", Goal(r)), "goal", Goal(r)), true);
        }

        /// <summary>
        /// Returns a message when the raven has no open teach wish, or Words.Teach's error. Null
        /// means the word was accepted and the wish completed.
        /// </summary>
        internal static string Teach(Player p, bool munin, string typed)
        {
            ItemDrop.ItemData item = Mine(p, munin);
            Req r = Of(item);
            if (!Waiting(r) || r.Type != "teach") return Lang.T("Він уже не просить слова.");
            string error = Words.Teach(item, typed);
            if (error != null) return error;
            // The cleaned word is taken before Complete so Words.Tried gets the same text
            // Words.Teach checked.
            string clean = Words.Clean(typed);
            Complete(p, munin, item, r);
            Words.Tried(p, munin, clean);
            return null;
        }

        private static string Pick(params string[] l)
        {
            return l[UnityEngine.Random.Range(0, l.Length)];
        }

        /// <summary>
        /// Clears only a done wish; an open one is left in place.
        /// </summary>
        internal static void Seen(ItemDrop.ItemData item)
        {
            Req r = Of(item);
            if (r != null && r.Done) Save(item, null);
        }

        internal static void OnTubBath(Player p, bool munin, ItemDrop.ItemData item)
        {
            Req r = Of(item);
            // A stranger's bath does not count.
            if (!Waiting(r) || r.Type != "tub" || Trust.Stranger(item, p)) return;
            r.Have = r.Need;
            Complete(p, munin, item, r);
        }

        /// <summary>Покормили тим, що просили.</summary>
        internal static void OnFed(Player p, bool munin, ItemDrop.ItemData item, string prefab)
        {
            // Counts only feeding the exact prefab asked for.
            Req r = Of(item);
            if (!Waiting(r) || r.Type != "want" || r.Arg != prefab) return;
            r.Have = r.Need;
            Complete(p, munin, item, r);
        }

        internal static void OnKill(string prefab, string token, int stars, bool boss, bool raven, bool own)
        {
            // Kills are recorded for the local player. Words always hears of the kill, even if no
            // wish is open.
            Player p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(token)) return;
            Words.OnKill(stars, boss);
            // Entering another world empties the kill memory, so hunt kinds never come from a
            // different world.
            if (_killsWorld != World) { Kills.Clear(); _killsWorld = World; }
            if (!boss)
            {
                // Bosses are never remembered as hunt kinds. The list is trimmed from the oldest
                // end at 40.
                Kills.Add(token);
                if (Kills.Count > 40) Kills.RemoveAt(0);
            }

            // Only the munin raven's wish responds to kills.
            ItemDrop.ItemData item = Mine(p, true);
            Req r = Of(item);
            if (!Waiting(r)) return;

            if (r.Type == "fight")
            {
                // A fight counts only for a non-boss the player killed with their own blow, not
                // the raven's, with at least Need stars, while the raven is on the shoulder or
                // busy striking. Otherwise the first failing reason is logged.
                bool close = Shoulder.Present(p, true) || Strike.Busy(p, true);
                if (!boss && own && !raven && stars >= r.Need && close) { r.Have = r.Need; Complete(p, true, item, r); }
                else if (!boss && Plugin.Instance != null)
                    Plugin.Instance.Log("Request fight: not counted — " + (!own ? "not your own blow" : raven ? "a raven's blow" : stars < r.Need ? stars + " star(s) of " + r.Need : "Munin neither on your shoulder nor in the fight"));
                return;
            }
            // Revenge and hunt wishes only respond to their exact creature token.
            if (r.Arg != token) return;
            if (r.Type == "revenge") { r.Have = r.Need; Complete(p, true, item, r); return; }
            if (r.Type != "hunt") return;
            // Raven mode needs the raven's own blow. Night mode needs the raven's blow or the
            // raven on the shoulder, at night. Plain hunts accept either.
            bool ok = r.Mode == "raven" ? raven
                    : r.Mode == "night" ? (raven || Shoulder.Present(p, true)) && EnvMan.IsNight()
                    : raven || Shoulder.Present(p, true);
            if (!ok) return;
            // Partial progress is saved so a hunt of 4 survives a reload at 2 kills.
            r.Have++;
            if (r.Have >= r.Need) Complete(p, true, item, r);
            else Save(item, r);
        }

        internal static void OnEvent(Ev type, string arg, int value)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Riding just marks this world as ridden in; it is written only when missing or
            // different.
            if (type == Ev.Ride) { string rd; if (!p.m_customData.TryGetValue(RodeKey, out rd) || rd != World) p.m_customData[RodeKey] = World; return; }
            // Tokens without '_' are ignored. A death with value 1, or any near-death, records the
            // creature as the revenge foe with today's day and world.
            if (string.IsNullOrEmpty(arg) || arg.IndexOf('_') < 0) return;
            if (type == Ev.Death && value == 1 || type == Ev.NearDeath)
                p.m_customData[FoeKey] = arg + "|" + Day + "|" + World;
        }

        private static string RecentFoe(Player p)
        {
            string raw;
            if (!p.m_customData.TryGetValue(FoeKey, out raw) || raw == null) return null;
            string[] f = raw.Split('|');
            // Valid only in the same world and for two days: a foe from day 10 can be asked for
            // through day 12.
            if (f.Length < 3 || f[2] != World || Day - Errands.I(f[1], -99) > 2) return null;
            return f[0];
        }

        private static string HuntKind(Player p)
        {
            // Draws from the latest 10 kills (fewer if fewer are stored); with none, from the
            // current biome's list, or null if that biome has none.
            if (Kills.Count > 0)
                return Kills[UnityEngine.Random.Range(Mathf.Max(0, Kills.Count - 10), Kills.Count)];
            string[] list;
            return HuntKinds.TryGetValue(p.GetCurrentBiome(), out list) ? list[UnityEngine.Random.Range(0, list.Length)] : null;
        }

        // ------------------------------------------------------------------
        // Заходи тих, що "зараз"
        // ------------------------------------------------------------------
        private static void PlaceTick(Player p, bool munin, ItemDrop.ItemData item, Req r)
        {
            // Shoulder presence gates every check except the perch case of sit.
            bool close = Shoulder.Present(p, munin);
            // Show wishes complete on arrival. A peak needs Mountain biome, outdoors and height at
            // least PeakY. Sea needs Ocean, deep water and being aboard, swimming or at the helm.
            // A dungeon needs an interior. A biome needs standing outdoors in it.
            if (r.Type == "show")
            {
                if (!close) return;
                bool there;
                if (r.Arg == "peak")
                    there = !p.InInterior() && p.GetCurrentBiome() == Heightmap.Biome.Mountain && p.transform.position.y >= PeakY;
                else if (r.Arg == "sea")
                    there = p.GetCurrentBiome() == Heightmap.Biome.Ocean && (p.GetStandingOnShip() != null || p.IsSwimming() || Senses.AtHelm) && Deep(p.transform.position);
                else if (r.Arg == "dungeon")
                    there = p.InInterior();
                else
                {
                    Heightmap.Biome b;
                    there = TryBiome(r.Arg, out b) && !p.InInterior() && p.GetCurrentBiome() == b;
                }
                if (!there) return;
                Complete(p, munin, item, r);
                return;
            }
            if (r.Type == "sit")
            {
                // Sitting counts inside a heat area with the raven on the shoulder, or within 15 m
                // of one of the player's own perches seating this raven, whether or not it is on
                // the shoulder.
                bool indoors = close && EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 1f) != null;
                if (!indoors && !NearOwnPerch(p, munin)) return;
                Tick2(p, munin, item, r);
            }
            else if (r.Type == "sail")
            {
                // Either the steered ship or the one stood on. It needs sail set to at least Half
                // and real speed above 1.5.
                Ship ship = p.GetControlledShip();
                if (ship == null) ship = p.GetStandingOnShip();
                if (close && ship != null && ship.GetSpeedSetting() >= Ship.Speed.Half && ship.GetSpeed() > 1.5f) Tick2(p, munin, item, r);
            }
            else if (r.Type == "ride")
            {
                if (close && p.IsRiding()) Tick2(p, munin, item, r);
            }
            else if (r.Type == "dress")
            {
                Outfits.Entry e = Outfits.Find(r.Arg);
                // Time counts only while the requested outfit is the one worn in its slot.
                if (close && e != null && Outfits.Worn(item, e.Slot) == r.Arg) Tick2(p, munin, item, r);
            }
            else if (r.Type == "meet")
            {
                if (!close) return;
                // Completes as soon as any other player within 10 m has a raven whose bond score
                // reaches Bonds.FriendAt or falls to Bonds.EnemyAt.
                foreach (Player other in Player.GetAllPlayers())
                {
                    if (other == null || other == p || Vector3.Distance(other.transform.position, p.transform.position) > 10f) continue;
                    foreach (bool m in new[] { false, true })
                    {
                        float v = Bonds.Score(p, munin, other, m);
                        if (v >= Bonds.FriendAt || v <= Bonds.EnemyAt) { Complete(p, munin, item, r); return; }
                    }
                }
            }
        }

        /// <summary>
        /// Adds 2 seconds per slow pass, so Need 180 takes 90 passes of about 2 s each. Partial
        /// progress is saved; reaching Need completes.
        /// </summary>
        private static void Tick2(Player p, bool munin, ItemDrop.ItemData item, Req r)
        {
            r.Have += 2;
            if (r.Have >= r.Need) Complete(p, munin, item, r);
            else Save(item, r);
        }

        /// <summary>
        /// True if any valid perch within 15 m has a seat for this player's raven.
        /// </summary>
        private static bool NearOwnPerch(Player p, bool munin)
        {
            long id = p.GetPlayerID();
            foreach (PerchView v in PerchView.All)
                if (v != null && v.Valid && v.SeatOf(id, munin) >= 0 && Vector3.Distance(v.transform.position, p.transform.position) <= 15f) return true;
            return false;
        }

        /// <summary>
        /// Water counts as deep where terrain lies more than 10 below water level. Level 30 is
        /// assumed without a ZoneSystem, and with no WorldGenerator everything counts as deep.
        /// </summary>
        private static bool Deep(Vector3 at)
        {
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            return WorldGenerator.instance == null || WorldGenerator.instance.GetHeight(at.x, at.z) < level - 10f;
        }

        /// <summary>Блискуче й пір'я — тільки віддати.</summary>
        internal static bool Gives(Req r) { return r != null && (r.Type == "shiny" || r.Type == "feathers"); }

        /// <summary>
        /// Pays a shiny or feather wish from the player's inventory, matched by the item's shared
        /// name: at least 1, and for coins the whole Need, e.g. 125 at once. Only shinies raise the
        /// hoard count. Returns null after completing, or a reason string.
        /// </summary>
        internal static string GiveShiny(Player p, bool munin)
        {
            ItemDrop.ItemData raven = Mine(p, munin);
            Req r = Of(raven);
            if (!Waiting(r) || !Gives(r)) return Lang.T("Зараз він нічого не просить дати.");
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(r.Arg) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            int need = Mathf.Max(1, r.Need);
            if (drop == null || p.GetInventory().CountItems(drop.m_itemData.m_shared.m_name, -1, false) < need) return Lang.F("У тебе нема: {0}.", ShinyName(r));
            p.GetInventory().RemoveItem(drop.m_itemData.m_shared.m_name, need, -1, false);
            if (r.Type == "shiny") raven.m_customData[HoardKey] = (Hoard(raven) + 1).ToString(CultureInfo.InvariantCulture);
            r.Have = r.Need;
            Complete(p, munin, raven, r);
            return null;
        }

        /// <summary>
        /// Spends SparksForRune sparks on a rune. RuneStars.SparkOn returning null means the rune
        /// refused, and then nothing is deducted.
        /// </summary>
        internal static string Light(Player p, bool munin, string rune)
        {
            ItemDrop.ItemData raven = Mine(p, munin);
            if (Sparks(raven) < SparksForRune) return Lang.F("Треба {0} іскринок.", SparksForRune);
            if (RuneStars.SparkOn(p, rune, Lang.F("Іскринки {0}", Plugin.RavenNameGen(munin))) == null) return Lang.T("Ця руна вже не візьме іскру.");
            SetSparks(raven, Sparks(raven) - SparksForRune);
            Log(Plugin.RavenName(munin) + "'s sparklets lit " + rune);
            return null;
        }

        /// <summary>Куди вказати на мапі: збережене місце або найближча відповідна точка.</summary>
        private static bool ShowWhere(Player p, ItemDrop.ItemData item, Req r, out Vector3 at)
        {
            // A stored place wins. Otherwise only show wishes other than dungeon are searched, on
            // rings from 100 to 4000 m at 24 bearings 15° apart.
            at = Vector3.zero;
            if (r == null || p == null || WorldGenerator.instance == null) return false;
            if (r.HasPlace) { at = new Vector3(r.Cx, 0f, r.Cz); return true; }
            if (r.Type != "show" || r.Arg == "dungeon") return false;
            Heightmap.Biome b = r.Arg == "peak" ? Heightmap.Biome.Mountain : r.Arg == "sea" ? Heightmap.Biome.Ocean : Heightmap.Biome.None;
            if (b == Heightmap.Biome.None && !TryBiome(r.Arg, out b)) return false;
            Vector3 center = p.transform.position;
            for (float ring = 100f; ring <= 4000f; ring += 100f)
            {
                float best = -1f;
                for (int i = 0; i < 24; i++)
                {
                    float a = i * 15f * Mathf.Deg2Rad;
                    Vector3 q = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ring;
                    if (WorldGenerator.instance.GetBiome(q) != b) continue;
                    if (r.Arg == "sea" && !Deep(q)) continue;
                    float h = WorldGenerator.instance.GetHeight(q.x, q.z);
                    // Peaks keep the highest matching point on the ring; other targets take the
                    // first match.
                    if (r.Arg == "peak" ? h > best : best < 0f) { best = h; at = q; }
                }
                if (best >= 0f || (r.Arg == "peak" && best > PeakY)) break;
            }
            // Vector3.zero doubles as "not found".
            if (at == Vector3.zero) return false;
            // The found point is saved as both spot and centre, so later calls and the map pin
            // reuse it without searching again.
            r.HasPlace = true;
            r.X = r.Cx = at.x; r.Z = r.Cz = at.z;
            Save(item, r);
            return true;
        }

        // ------------------------------------------------------------------
        // Схованки
        // ------------------------------------------------------------------
        private static float _cawAt;
        /// <summary>
        /// Hot/cold state: _wordAt is the earliest next word, _wordDist the reference distance,
        /// with -1 meaning no reference taken yet.
        /// </summary>
        private static float _wordAt;
        private static float _wordDist = -1f;
        /// <summary>
        /// One-time log flags for the silent and cawing finder.
        /// </summary>
        private static bool _quietTold;
        private static bool _cawTold;
        /// <summary>
        /// Perch placed at the dig spot and which raven it belongs to, handed to Perches.CallBack
        /// once the chest appears.
        /// </summary>
        private static PerchView _digSpot;
        private static bool _digMunin;
        /// <summary>
        /// A chest spawn scheduled by OnDig and carried out by SpawnCache at _spawnAt; only one can
        /// be pending.
        /// </summary>
        private static Req _spawn;
        private static ItemDrop.ItemData _spawnItem;
        private static bool _spawnMunin;
        private static float _spawnAt;

        /// <summary>
        /// X/Z is the exact chest spot. The centre is shifted randomly by up to 0.6 × CacheRing =
        /// 18 m, so the 30 m map circle still contains the spot without being centred on it.
        /// Placing resets verification, the "here" line and the digging.
        /// </summary>
        private static void PlaceCache(Req r, Vector3 at)
        {
            r.HasPlace = true;
            r.X = at.x; r.Z = at.z;
            Vector2 off = UnityEngine.Random.insideUnitCircle * (CacheRing * 0.6f);
            r.Cx = at.x + off.x; r.Cz = at.z + off.y;
            r.Verified = false; r.Shown = false; r.Dug = 0;
        }

        private static bool PickCache(Player p, Vector3 from, float min, float max, bool loaded, out Vector3 at)
        {
            // The loaded flag is false when first asking and true when moving the spot in
            // CacheTick.
            return WorldSpot.Pick(p, from, min, max, loaded, CachePrefab, out at, 0f, false);
        }

        private static bool NearBase(Player p, Vector3 q)
        {
            return WorldSpot.NearBase(p, q, CachePrefab);
        }

        private static bool GroundClear(Vector3 q, out Vector3 spot)
        {
            return WorldSpot.GroundClear(q, out spot);
        }

        private static float Flat(Vector3 a, Vector3 b) { return WorldSpot.Flat(a, b); }

        private static void CacheTick(Player p, bool munin, ItemDrop.ItemData item, Req r)
        {
            // Flat distance to the exact spot. Beyond CawFrom the finder does nothing, and the
            // hot/cold reference is reset so it restarts on return.
            float left = Flat(p.transform.position, r.Place);
            if (left > CawFrom) { _wordDist = -1f; return; }

            // No raven model with the player means no caws; the reason is logged once.
            if (Shoulder.ModelOf(p, munin) == null) { if (!_quietTold) { _quietTold = true; Log("cache finder quiet: " + Plugin.RavenName(munin) + " is not with you (" + Mathf.RoundToInt(left) + " m off)"); } return; }

            // Кар: що ближче, то частіше
            if (Time.time >= _cawAt)
            {
                // Caws speed up as distance shrinks: the interval is Lerp(0.45, 7, near²), so 7 s
                // at 100 m, about 2.1 s at 50 m and 0.45 s at the spot. The munin raven uses the
                // lower base pitch, and both rise slightly when close.
                float near = Mathf.Clamp01(left / CawFrom);
                _cawAt = Time.time + Mathf.Lerp(0.45f, 7f, near * near);
                ScreamFx.Caw(p, munin, (munin ? 0.9f : 1.25f) + (1f - near) * 0.15f, Mathf.Lerp(0.6f, 0.35f, near));
                if (!_cawTold) { _cawTold = true; Log("cache finder: " + Plugin.RavenName(munin) + " caws, " + Mathf.RoundToInt(left) + " m off"); }
            }

            // From CacheNear inwards, the spot check, the "here" reaction and the hot/cold words
            // take over.
            if (left > CacheNear) { _wordDist = -1f; return; }

            Vector3 spot;
            // Once the zone is loaded the spot is checked a single time. If it is near a base or
            // on unclear ground it is moved 25–70 m away when a better spot exists. Verified is
            // set either way so the check never repeats, and the tick ends there.
            if (!r.Verified && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(r.Place))
            {
                if (NearBase(p, new Vector3(r.X, 0f, r.Z)) || !GroundClear(new Vector3(r.X, 0f, r.Z), out spot))
                {
                    Vector3 moved;
                    if (PickCache(p, r.Place, 25f, 70f, true, out moved))
                    {
                        PlaceCache(r, moved);
                        Log("cache moved off a bad spot: " + moved);
                    }
                    else Log("cache: no better spot near, kept where it is");
                    r.Verified = true;
                    Save(item, r);
                    return;
                }
                r.Verified = true;
                Save(item, r);
            }

            // Everything after this is speech or a perch, which needs the raven on the shoulder.
            if (!Shoulder.Present(p, munin)) return;
            // Within 4 m, the first time only: the raven announces the spot and a perch is placed
            // about 0.7 m from it on the ground, remembered for the raven to return from after the
            // chest appears.
            if (left <= 4f)
            {
                if (!r.Shown)
                {
                    r.Shown = true;
                    Save(item, r);
                    Speak(p, munin, Say(p, munin, "req_here", munin ? Lang.T("Тут! Копай, чого стоїш.") : Lang.T("Тут! Під ногами. Кайло в руки.")), false);
                    Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * 0.7f;
                    Vector3 at = new Vector3(r.X + off.x, 0f, r.Z + off.y);
                    Vector3 ground = new Vector3(at.x, ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : p.transform.position.y, at.z);
                    PerchView perch;
                    if (SitHere.Place(p, munin, ground, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), null, false, out perch) == null) { _digSpot = perch; _digMunin = munin; }
                }
                return;
            }

            // Холодно чи тепло — щось ближче/дальше ніж ~7 м
            if (Time.time < _wordAt) return;
            // The first sample in range sets the reference and waits 8 s. After that a word comes
            // only when the distance has changed by at least 7 m since the reference, followed by
            // a 12 s pause. E.g. reference 50 m and now 42 m gives a diff of 8, so "warmer".
            if (_wordDist < 0f) { _wordDist = left; _wordAt = Time.time + 8f; return; }
            float diff = _wordDist - left;
            if (Mathf.Abs(diff) < 7f) return;
            _wordAt = Time.time + 12f;
            _wordDist = left;
            Speak(p, munin, diff > 0f ? Say(p, munin, "req_warmer", munin ? Lang.T("Тепліше.") : Lang.T("Тепліше…")) : Say(p, munin, "req_colder", munin ? Lang.T("Холодно, бовдуре.") : Lang.T("Холодніше…")), false);
        }

        /// <summary>Удари кайлом по місцю схованки.</summary>
        internal static void OnDig(Vector3 at)
        {
            // Counts only the local player's pickaxe swing while attacking, with the player within
            // 6 m of the hit point.
            Player p = Player.m_localPlayer;
            if (p == null) return;

            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared.m_skillType != Skills.SkillType.Pickaxes || !p.InAttack()) return;
            if (Flat(p.transform.position, at) > 6f) return;

            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Mine(p, munin);
                Req r = Of(item);
                // The hit must land within 2.5 m of the exact spot. Only the first raven with a
                // matching cache wish gets the hit.
                if (!Waiting(r) || r.Type != "cache" || Flat(at, r.Place) > 2.5f) continue;
                r.Dug++;
                Save(item, r);
                // From the third hit on a spawn is scheduled 0.4 s later, unless one is already
                // pending; further hits only raise Dug.
                if (r.Dug >= DigHits && _spawn == null)
                {
                    _spawn = r;
                    _spawnItem = item;
                    _spawnMunin = munin;
                    _spawnAt = Time.time + 0.4f;
                }
                break;
            }
        }

        // ------------------------------------------------------------------
        // Скриня схованки
        // ------------------------------------------------------------------
        private static void SpawnCache(Player p)
        {
            // The pending spawn is consumed before the checks, so a failed check drops it; a
            // further pickaxe hit reschedules it since Dug is already at DigHits.
            if (Time.time < _spawnAt) return;
            Req r = _spawn;
            ItemDrop.ItemData item = _spawnItem;
            bool munin = _spawnMunin;
            _spawn = null; _spawnItem = null;
            Req now = Of(Mine(p, munin));
            // The chest appears only if the same cache wish is still open (same stored X/Z) and
            // the player is within 20 m of it.
            if (r == null || !Waiting(now) || now.Type != "cache" || now.X != r.X || now.Z != r.Z || Flat(p.transform.position, r.Place) > 20f) return;

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(CachePrefab) : null;
            if (prefab == null) { Log("the cache chest is not in the game"); return; }

            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(r.Place) : p.transform.position.y;
            // Placed 0.12 m below ground height at the exact spot with a random yaw.
            GameObject chest = UnityEngine.Object.Instantiate(prefab, new Vector3(r.X, ground - 0.12f, r.Z),
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Piece piece = chest.GetComponent<Piece>();
            // Setting the creator is wrapped so a platform user lookup failure only logs and the
            // chest still fills.
            try { if (piece != null) piece.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID); }
            catch (Exception e) { Log("cache creator: " + e.Message); }
            Container box = chest.GetComponent<Container>();
            if (box != null) Fill(box.GetInventory(), r, Trust.Level(item));

            RavenFx.Play("vfx_offering", chest.transform.position + Vector3.up * 0.5f, Quaternion.identity);
            Log("cache chest dug up at " + chest.transform.position + " by " + p.GetPlayerID() + ", items " + (box != null ? box.GetInventory().NrOfItems() : -1));
            // The dig perch is called back only for the raven that placed it; the reference is
            // cleared regardless.
            if (_digSpot != null && _digMunin == munin) Perches.CallBack(p, _digSpot, munin, item);
            _digSpot = null;
            r.Have = r.Need;
            Complete(p, munin, item, r);
        }

        private static void Fill(Inventory inv, Req r, int level)
        {
            if (inv == null) return;
            // Coins are 15–34 plus 8 per trust level, e.g. 39–58 at level 3. Amber is 1–2.
            Add(inv, "Coins", UnityEngine.Random.Range(15, 35) + 8 * Mathf.Max(0, level));
            Add(inv, "Amber", UnityEngine.Random.Range(1, 3));
            // Food follows the biome at the spot, 2–4 of it; unlisted biomes, and a missing
            // generator treated as Meadows, get the default pair.
            Heightmap.Biome b = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(r.Place) : Heightmap.Biome.Meadows;
            string food;
            switch (b)
            {
                case Heightmap.Biome.BlackForest: food = UnityEngine.Random.value < 0.5f ? "Blueberries" : "DeerMeat"; break;
                case Heightmap.Biome.Swamp: food = "Turnip"; break;
                case Heightmap.Biome.Mountain: food = "WolfMeat"; break;
                case Heightmap.Biome.Plains: food = UnityEngine.Random.value < 0.5f ? "Cloudberry" : "LoxMeat"; break;
                case Heightmap.Biome.Mistlands: food = "HareMeat"; break;
                default: food = UnityEngine.Random.value < 0.5f ? "Raspberry" : "RawMeat"; break;
            }
            Add(inv, food, UnityEngine.Random.Range(2, 5));
            // One roll for a bonus: under 0.08 a necklace, under 0.18 a ruby, under 0.35 an amber
            // pearl, so 65% of chests get none.
            float roll = UnityEngine.Random.value;
            if (roll < 0.08f) Add(inv, "SilverNecklace", 1);
            else if (roll < 0.18f) Add(inv, "Ruby", 1);
            else if (roll < 0.35f) Add(inv, "AmberPearl", 1);
        }

        private static void Add(Inventory inv, string prefab, int n)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            // Unknown prefabs and non-positive counts are skipped.
            if (go != null && n > 0) inv.AddItem(go, n);
        }

        // ------------------------------------------------------------------
        // Реєстрація в ZNetScene: інакше клієнт побачить лише порожнє
        // ------------------------------------------------------------------
        internal static void Register(ZNetScene scene)
        {
            // Builds the cache chest prefab once and then registers it with each ZNetScene passed
            // in, so the scene can resolve the prefab by name.
            if (scene == null) return;

            if (_chest == null)
            {
                GameObject chest = scene.GetPrefab("piece_chest_private");
                if (chest == null) { Log("piece_chest_private not found: no cache chest"); return; }
                // The holder is inactive, so a clone parented to it stays inactive and its
                // components do not start. DontDestroyOnLoad keeps it across scene loads.
                if (_holder == null)
                {
                    _holder = new GameObject("RavenWatch_Requests");
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }
                GameObject copy = UnityEngine.Object.Instantiate(chest, _holder.transform, false);
                copy.name = CachePrefab;
                // The clone is a 0.6-scale private chest without WearNTear or StaticTarget. It
                // cannot be removed, refunds no resources, skips the guard stone check, starts
                // empty, is 4×2, and destroys itself once emptied.
                copy.transform.localScale = Vector3.one * 0.6f;
                WearNTear wear = copy.GetComponent<WearNTear>();
                if (wear != null) UnityEngine.Object.DestroyImmediate(wear);
                StaticTarget target = copy.GetComponent<StaticTarget>();
                if (target != null) UnityEngine.Object.DestroyImmediate(target);
                Piece piece = copy.GetComponent<Piece>();
                if (piece != null) { piece.m_name = Lang.T("Схованка ворона"); piece.m_canBeRemoved = false; piece.m_resources = new Piece.Requirement[0]; }
                Container box = copy.GetComponent<Container>();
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
                _chest = copy;
            }

            // Safe to repeat: the list gets the prefab once, and the private name lookup is
            // overwritten under the stable hash of CachePrefab through Harmony's Traverse.
            if (!scene.m_prefabs.Contains(_chest)) scene.m_prefabs.Add(_chest);
            Traverse t = Traverse.Create(scene);
            var named = t.Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            if (named != null) named[CachePrefab.GetStableHashCode()] = _chest;
        }

        private static GameObject _holder;

        // ------------------------------------------------------------------
        // Мітки на мапі: ціль прохання
        // ------------------------------------------------------------------
        private static GameObject _chest;
        /// <summary>
        /// _pins holds the pins this class added so ClearPins can remove them. Ours is the copy
        /// Tint colours and prunes.
        /// </summary>
        private static readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();
        internal static readonly List<Minimap.PinData> Ours = new List<Minimap.PinData>();
        private static bool _pinMunin;
        private static string _pinsFor;
        private static Minimap _map;

        /// <summary>Кладе на мапу мету першого активного прохання з місцем: мітку точки, а для схованки ще й сірий ореол.</summary>
        private static void Pins(Player p)
        {
            if (Minimap.instance == null) return;
            // A new Minimap instance has none of our pins, so the lists are reset without removing
            // anything.
            if (_map != Minimap.instance) { _map = Minimap.instance; _pins.Clear(); Ours.Clear(); _pinsFor = null; }

            string key = null;
            Req active = null;
            bool munin = false;
            // The other raven is checked before the munin raven; only the first open wish with a
            // place gets pins.
            foreach (bool raven in new[] { false, true })
            {
                Req r = Of(Mine(p, raven));
                if (!Waiting(r) || !r.HasPlace) continue;
                active = r; munin = raven;
                // Raven, type and centre form the key; while it stays the same the pins are left
                // as they are.
                key = raven + r.Type + r.Cx + "," + r.Cz;
                break;
            }

            // той самий запит — не перекладаємо
            if (key == _pinsFor) return;
            ClearPins();
            _pinsFor = key;
            if (active == null) return;

            Vector3 at = new Vector3(active.Cx, 0f, active.Cz);
            string name = active.Type == "cache"
                ? Lang.F("Схованка {0}", Plugin.RavenNameGen(munin))
                : Lang.F("{0}: {1}", Plugin.RavenName(munin), Goal(active));

            if (active.Type == "cache")
            {
                // A cache also gets a grey area circle whose world size is the diameter, CacheRing
                // × 2 = 60 m, around the shifted centre.
                Minimap.PinData ring = Minimap.instance.AddPin(at, Minimap.PinType.EventArea, "", false, false, 0L, default(Splatform.PlatformUserID));
                ring.m_worldSize = CacheRing * 2f;
                ring.m_icon = ErrandMap.GreyOf(ring.m_icon);
                _pins.Add(ring);
            }
            Minimap.PinData pin = Minimap.instance.AddPin(at, Minimap.PinType.RandomEvent, name, false, false,
                0L, default(Splatform.PlatformUserID));
            pin.m_icon = ErrandMap.GreyOf(pin.m_icon);
            _pins.Add(pin);
            _pinMunin = munin;
            Ours.Clear();
            Ours.AddRange(_pins);
        }

        /// <summary>Фарбує наші мітки: одного ворона червоним, іншого синім.</summary>
        internal static void Tint()
        {
            // The munin raven's pins are red, the other's blue; the area circle uses alpha 0.8.
            // Entries gone null are pruned, iterating backwards so removals do not skip items.
            Color color = _pinMunin
                ? new Color(0.95f, 0.40f, 0.35f, 1f)
                : new Color(0.45f, 0.65f, 1f, 1f);
            for (int i = Ours.Count - 1; i >= 0; i--)
            {
                Minimap.PinData pin = Ours[i];
                if (pin == null) { Ours.RemoveAt(i); continue; }
                Color c = pin.m_type == Minimap.PinType.EventArea ? new Color(color.r, color.g, color.b, 0.8f) : color;
                if (pin.m_iconElement != null && pin.m_iconElement.color != c) pin.m_iconElement.color = c;
                if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameText != null && pin.m_NamePinData.PinNameText.color != c)
                    pin.m_NamePinData.PinNameText.color = c;
            }
        }

        /// <summary>
        /// Removes only pins this class created, then forgets the key so the next Pins call
        /// rebuilds.
        /// </summary>
        private static void ClearPins()
        {
            if (Minimap.instance != null)
                foreach (Minimap.PinData p in _pins) if (p != null) Minimap.instance.RemovePin(p);
            _pins.Clear();
            Ours.Clear();
            _pinsFor = null;
        }

        /// <summary>Показує мету прохання на мапі.</summary>
        internal static string ShowOnMap(Player p, bool munin)
        {
            // ShowWhere may have just saved a place, so the key is reset to force Pins to rebuild
            // before the map opens on the point.
            ItemDrop.ItemData item = Mine(p, munin);
            Req r = Of(item);
            Vector3 at;
            if (!Waiting(r) || !ShowWhere(p, item, r, out at)) return Lang.T("Тут мапа не допоможе.");
            _pinsFor = null;
            Pins(p);
            if (Minimap.instance != null)
            {
                RavenBook.Close();
                Minimap.instance.ShowPointOnMap(at);
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Діагностика
        // ------------------------------------------------------------------
        internal static string Cmd(Player p, string[] a)
        {
            // a[1] starting with "m" selects the munin raven; a[2] is the action. Any other
            // non-empty action clears the current wish and asks for that type by name, returning
            // the failure reason or the new goal. With no action it returns the stored wish code,
            // its goal and the distance to its place.
            bool munin = a.Length > 1 && a[1].ToLowerInvariant().StartsWith("m");
            string what = a.Length > 2 ? a[2].ToLowerInvariant() : "";
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (item == null) return Plugin.RavenName(munin) + " не на тобі.";
            if (what == "clear") { Save(item, null); return "Прохання знято."; }
            if (what == "done") { Req r0 = Of(item); if (!Waiting(r0)) return "Нема активного прохання."; Complete(p, munin, item, r0); return "Виконано."; }
            if (what == "sparks") { SetSparks(item, a.Length > 3 ? Errands.I(a[3], 0) : SparksForRune); return "Іскринок: " + Sparks(item); }
            // Sets the next-wish day to today so MaybeGive asks at the next calm slow pass.
            if (what == "next") { p.m_customData[NextKey] = World + ":" + Day; return "Наступне прохання — щойно буде спокійна хвилина."; }
            if (what.Length > 0) { Save(item, null); string why = Give(p, munin, what); return why ?? Goal(Of(item)); }
            Req r = Of(item);
            return r == null ? "Прохання нема. Типи: want show revenge hunt fight ride sit sail dress feathers shiny cache meet tub; також done, clear, sparks N, next."
                             : r.Code() + "\n" + Goal(r) + (r.HasPlace ? " · до місця " + Mathf.RoundToInt(Flat(p.transform.position, r.Place)) + " м" : "");
        }

        /// <summary>
        /// Prefixes every line and stays silent when no plugin instance exists.
        /// </summary>
        internal static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log("Requests: " + s); }
    }
}
