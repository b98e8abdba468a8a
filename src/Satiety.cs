/*
 * Tracks a raven item's hunger on a 0–100 scale stored in the item's custom data as a level plus
 * the world time it was written. The current level is worked out on demand by subtracting a
 * per-second drain for the elapsed time. Tick drives each raven slot: every few seconds it folds
 * the elapsed drain back into storage, turns time spent at zero into trust loss, and runs the
 * theft timer. Zones derived from the level set cost and gain multipliers, which are cached per
 * frame for the worn raven. Feeding helpers rank foods and estimate trust, and each item gets a
 * favourite food that escalating hints reveal. Static timers are indexed per slot, 1 for Munin and
 * 0 otherwise, and Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class Satiety
    {
        /// <summary>
        /// Custom-data keys for the level and its timestamp. Both must parse, or the item counts as
        /// never stored and Initial supplies its level.
        /// </summary>
        private const string Key = "RavenWatch_sat";
        private const string AtKey = "RavenWatch_satAt";
        /// <summary>
        /// Favourite prefab, the "1" flag marking it revealed, and the number of hints already
        /// given.
        /// </summary>
        private const string FavKey = "RavenWatch_fav";
        private const string FavKnownKey = "RavenWatch_favKnown";
        private const string FavHintKey = "RavenWatch_favHints";
        /// <summary>
        /// Day number read only by Initial, to seed a level for items that have no stored level
        /// yet.
        /// </summary>
        private const string OldFedKey = "RavenWatch_fedDay";

        /// <summary>
        /// Inclusive upper bounds of zones 1–3. A level exactly on a bound belongs to the lower
        /// zone.
        /// </summary>
        internal const float HungryAt = 15f;
        internal const float AskAt = 40f;
        internal const float StuffedAt = 90f;
        private const float MaxDays = 3f;

        /// <summary>
        /// Zone numbers as returned by Zone. CostMul, CostNote, GainMul and ZoneWorn's callers
        /// compare against the bare literals 0–4, so both must agree.
        /// </summary>
        internal const int Starving = 0;
        internal const int Hungry = 1;
        internal const int Empty = 2;
        internal const int Fed = 3;
        internal const int Stuffed = 4;

        /// <summary>
        /// Real seconds between the storage syncs that Tick performs for each slot.
        /// </summary>
        private const float SyncSeconds = 5f;

        /// <summary>
        /// Points per game day before HungerMul, because Rate divides by the game-day length.
        /// </summary>
        internal static float PerDay = 25f;               // усього 100 → на 4 дні
        /// <summary>
        /// Fraction of a gift's cost that UsedGift takes from satiety.
        /// </summary>
        internal static float GiftShare = 0.25f;
        internal static float HungryCostMul = 1.5f;
        internal static float StarveCostMul = 2f;
        internal static float FedGainMul = 1.25f;         // 41–90
        internal static float StuffedStrikePct = 25f;     // 91–100
        internal static float FavFillMul = 1.5f;          // улюблене наїдається сильніше
        internal static float FavTrustMul = 2f;
        internal static float FavFedMul = 2f;
        /// <summary>
        /// Minutes between thefts once a hungry raven has started stealing. The first wait after
        /// arming is half this (×30 seconds instead of ×60).
        /// </summary>
        internal static float StealMinutes = 5f;
        /// <summary>
        /// Percent chance per theft to also take coins, independent of whether food was taken.
        /// </summary>
        internal static float CoinChance = 25f;
        internal static int CoinTake = 100;              // скільки монет бере, якщо є
        internal static float CorpseFill = 8f;
        internal static float CorpseChance = 50f;        // % на вбивство
        internal static float StartValue = 60f;           // 0–100

        /// <summary>
        /// Per-slot cache of the worn raven's zone, valid only for the frame stored in _zoneFrame.
        /// −1 forces a recompute, and the initial 3 is Fed.
        /// </summary>
        private static readonly int[] _zoneFrame = { -1, -1 };
        private static readonly int[] _zoneWorn = { 3, 3 };

        /// <summary>
        /// Prefab to food class 1–5. ClassOf checks this before falling back to point bands.
        /// </summary>
        private static readonly Dictionary<string, int> Classes = new Dictionary<string, int>
        {
            { "Raspberry", 1 },
            { "Honey", 1 },
            { "Mushroom", 1 },
            { "Fish1", 1 },
            { "Blueberries", 2 },
            { "MushroomYellow", 2 },
            { "Fish2", 2 },
            { "MushroomBlue", 3 },
            { "Fish5", 3 },
            { "Fish4_cave", 3 },
            { "Fish6", 3 },
            { "Cloudberry", 4 },
            { "MushroomJotunPuffs", 4 },
            { "MushroomMagecap", 4 },
            { "Fish7", 4 },
            { "Fish8", 4 },
            { "Fish9", 4 },
            { "Fish10", 5 },
            { "Fish11", 5 },
            { "Fish12", 5 },
            { "RawMeat", 1 },
            { "DeerMeat", 1 },
            { "NeckTail", 1 },
            { "WolfMeat", 3 },
            { "SerpentMeat", 3 },
            { "LoxMeat", 4 },
            { "HareMeat", 4 },
            { "ChickenMeat", 4 },
            { "BugMeat", 4 },
            { "AsksvinMeat", 5 },
            { "VoltureMeat", 5 },
            { "BoneMawSerpentMeat", 5 },
        };

        /// <summary>
        /// Prefab to land number, checked first by LandOf. It also lists prefabs that are not in
        /// Classes, and class alone would map those differently.
        /// </summary>
        private static readonly Dictionary<string, int> Lands = new Dictionary<string, int>
        {
            { "Lingonberry", 8 },
            { "MooseMeat", 8 },
            { "SealBlubber", 8 },
            { "AncientCoin", 8 },
            { "AncientGemstoneBlack", 8 },
            { "AncientGemstoneGreen", 8 },
            { "AncientGemstoneOrange", 8 },
            { "AncientGemstonePurple", 8 },
            { "Raspberry", 1 },
            { "Honey", 1 },
            { "Mushroom", 1 },
            { "Fish1", 1 },
            { "RawMeat", 1 },
            { "DeerMeat", 1 },
            { "NeckTail", 1 },
            { "Blueberries", 2 },
            { "MushroomYellow", 2 },
            { "Fish2", 2 },
            { "Amber", 2 },
            { "AmberPearl", 2 },
            { "Ruby", 2 },
            { "Fish5", 3 },
            { "Fish6", 3 },
            { "SilverNecklace", 3 },
            { "MushroomBlue", 4 },
            { "Fish4_cave", 4 },
            { "WolfMeat", 4 },
            { "SerpentMeat", 4 },
            { "Cloudberry", 5 },
            { "Fish7", 5 },
            { "Fish8", 5 },
            { "LoxMeat", 5 },
            { "ChickenMeat", 5 },
            { "MushroomJotunPuffs", 6 },
            { "MushroomMagecap", 6 },
            { "Fish9", 6 },
            { "HareMeat", 6 },
            { "BugMeat", 6 },
            { "Fish10", 8 },
            { "Fish11", 7 },
            { "Fish12", 7 },
            { "AsksvinMeat", 7 },
            { "VoltureMeat", 7 },
            { "BoneMawSerpentMeat", 7 },
        };

        /// <summary>
        /// Index 0 is blank so a class clamped to 1–5 indexes its phrase directly.
        /// </summary>
        private static readonly string[] ClassWordsSrc = Lang.Keys(
            "", "щось просте, з початку шляху", "щось із темного лісу",
            "щось із холодних чи мокрих країв", "щось із далеких земель", "щось із самого краю світу");

        /// <summary>
        /// Game time of the next theft attempt per slot; −1 means the timer is not armed.
        /// </summary>
        private static readonly float[] NextSteal = { -1f, -1f };
        /// <summary>
        /// Set after the one-minute warning so the next due attempt steals instead of warning
        /// again.
        /// </summary>
        private static readonly bool[] Warned = new bool[2];
        /// <summary>
        /// Starts far in the past so the first kill is never blocked by the 60-second cooldown.
        /// </summary>
        private static float _corpseAt = -999f;
        /// <summary>
        /// Per slot, the time of the next sync and the item last synced. Tick compares both to
        /// decide when to sync again.
        /// </summary>
        private static readonly float[] NextSync = new float[2];
        private static readonly ItemDrop.ItemData[] SyncItem = new ItemDrop.ItemData[2];

        /// <summary>
        /// Returns null when the item, its dictionary or the key is missing. Callers treat null as
        /// "not stored", because the TryParse calls fail on it.
        /// </summary>
        private static string Read(ItemDrop.ItemData item, string key)
        {
            string v;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(key, out v)) return null;
            return v;
        }

        /// <summary>
        /// Creates the dictionary on first write, so the item itself must not be null.
        /// </summary>
        private static void Write(ItemDrop.ItemData item, string key, string v)
        {
            if (item.m_customData == null) item.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            item.m_customData[key] = v;
        }

        /// <summary>
        /// Drain in points per second. For example, with PerDay 25, HungerMul 1 and a 1800-second
        /// day, it is about 0.0139 per second, so a full 100 empties in four game days.
        /// </summary>
        private static float Rate(ItemDrop.ItemData item)
        {
            return PerDay * HungerMul(item) / Power.GameDaySeconds();
        }

        /// <summary>
        /// Product of four multipliers, so each one scales the drain proportionally. Flew also uses
        /// it to scale flight costs.
        /// </summary>
        internal static float HungerMul(ItemDrop.ItemData item)
        {
            return Norov.SatietyMul(item) * RuneStars.HungerMul(item)
                 * GearFx.HungerMul(item) * Habits.HungerMul(item);
        }

        /// <summary>
        /// Decides whether hunger runs at all. It is active trust alone for items that Home.Is
        /// accepts. Otherwise it needs trust, a local player who is not a stranger to it, presence
        /// or a perch, and RavenBook.Given for that player.
        /// </summary>
        private static bool Draining(ItemDrop.ItemData item)
        {
            if (item != null && Home.Is(item)) {
                return Trust.Active(item);
            }
            if (item != null && Trust.Active(item) && !Trust.Stranger(item, Player.m_localPlayer)
                && (!Trust.Away(item) || Perches.On(item))) {
                return RavenBook.Given(Player.m_localPlayer);
            }
            return false;
        }

        // Зберігаємо точку відліку, а не число: так шкала жива й без нікого.
        internal static float SyncNow(ItemDrop.ItemData item)
        {
            // The result is the seconds spent at zero since the last store, as Sync computes it.
            return item == null ? 0f : Sync(item);
        }

        /// <summary>
        /// Succeeds only if both the level and the timestamp parse with the invariant culture. If
        /// either is missing, Initial is used.
        /// </summary>
        private static bool Stored(ItemDrop.ItemData item, out float v, out double at)
        {
            at = 0;
            return float.TryParse(Read(item, Key), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out v)
                && double.TryParse(Read(item, AtKey), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out at);
        }

        // скільки секунд вона голодувала
        private static float Since(double at)
        {
            double d = WorldTime.Now - at;
            // A timestamp ahead of the world clock yields 0 rather than negative drain. The
            // elapsed time is capped at three game days, so a long absence drains at most 75
            // points at the default rate.
            return d <= 0 ? 0f : (float)Math.Min(d, 3f * Power.GameDaySeconds());
        }

        /// <summary>
        /// With no parsable day key the level starts at StartValue. Otherwise it is 30 if that day
        /// is before today and 70 otherwise; a missing environment counts as day 0.
        /// </summary>
        private static float Initial(ItemDrop.ItemData item)
        {
            int fedDay;
            if (!int.TryParse(Read(item, OldFedKey), out fedDay)) return StartValue;
            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            return fedDay < today ? 30f : 70f;
        }

        /// <summary>
        /// The level is clamped to 0–100 and kept to four decimals. The time uses round-trip format
        /// so re-parsing gives the exact same double.
        /// </summary>
        private static void Store(ItemDrop.ItemData item, float v)
        {
            Write(item, Key, Mathf.Clamp(v, 0f, 100f).ToString("0.####", CultureInfo.InvariantCulture));
            Write(item, AtKey, WorldTime.Now.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Read-only: it computes the drained level without writing it back. A stopped raven
        /// reports its stored level unchanged.
        /// </summary>
        internal static float Value(ItemDrop.ItemData item)
        {
            if (item == null) return StartValue;
            float v;
            double at;
            if (!Stored(item, out v, out at)) return Initial(item);
            if (!Draining(item)) return Mathf.Clamp(v, 0f, 100f);
            return Mathf.Clamp(v - Rate(item) * Since(at), 0f, 100f);
        }

        /// <summary>
        /// Writes the drained level back with a fresh timestamp and returns the seconds spent at
        /// zero. Storing even when not draining moves the timestamp forward, so paused time is
        /// never charged later.
        /// </summary>
        private static float Sync(ItemDrop.ItemData item)
        {
            float v;
            double at;
            if (!Stored(item, out v, out at)) { Store(item, Initial(item)); return 0f; }
            if (!Draining(item)) { Store(item, v); return 0f; }

            float now = Since(at);
            // The floor keeps the division below finite when the multipliers yield zero drain.
            float rate = Mathf.Max(0.000001f, Rate(item));
            float nv = v - rate * now;
            Store(item, nv);
            // For example, a level of 5 at 0.01 per second after 1000 seconds gives −5, so the
            // raven starved for min(1000, 500) = 500 seconds. Store clamps the saved level to 0.
            return nv < 0f ? Mathf.Min(now, (-nv) / rate) : 0f;
        }

        /// <summary>
        /// Syncs first so the drain up to now is folded in and the timestamp is fresh. Value then
        /// equals the stored level and the delta applies to it. The zone cache is cleared so
        /// same-frame checks see the change.
        /// </summary>
        internal static void Change(ItemDrop.ItemData item, float by)
        {
            if (item == null) return;
            Sync(item);
            Store(item, Value(item) + by);
            _zoneFrame[0] = _zoneFrame[1] = -1;
        }

        internal static void Set(ItemDrop.ItemData item, float v)
        {
            if (item == null) return;
            Sync(item);
            Store(item, v);
        }

        /// <summary>
        /// Overwrites the level and timestamp without syncing, discarding any pending drain.
        /// </summary>
        internal static void Fresh(ItemDrop.ItemData item)
        {
            if (item == null) return;
            Store(item, StartValue);
        }

        /// <summary>
        /// Real minutes until the level falls back to StuffedAt. For example, 95 at about 0.0139
        /// per second is 5 / 0.0139 ≈ 360 seconds, which is 6 minutes. Returns 0 when not above the
        /// bound or when PerDay would give no drain.
        /// </summary>
        internal static float StuffedMinutes(ItemDrop.ItemData item)
        {
            float a = Value(item) - StuffedAt;
            return a <= 0f || PerDay <= 0f ? 0f : a / Rate(item) / 60f;
        }

        /// <summary>
        /// Examples: 0 gives 0, 15 gives 1, 15.01 gives 2, 40 gives 2, 90 gives 3 and 90.5 gives 4.
        /// </summary>
        internal static int Zone(float v)
        {
            if (v <= 0f) return 0;
            if (v <= HungryAt) return 1;
            if (v <= AskAt) return 2;
            if (v <= StuffedAt) return 3;
            return 4;
        }

        internal static int Zone(ItemDrop.ItemData item)
        {
            return Zone(Value(item));
        }

        /// <summary>
        /// Computes the worn raven's zone at most once per frame per slot. A raven that is not
        /// draining reports Fed, so it takes no cost penalty and gets the fed gain bonus.
        /// </summary>
        private static int ZoneWorn(bool munin)
        {
            int k = munin ? 1 : 0;
            if (_zoneFrame[k] == Time.frameCount) return _zoneWorn[k];
            ItemDrop.ItemData item = Trust.Worn(munin);
            _zoneWorn[k] = Draining(item) ? Zone(item) : Fed;
            _zoneFrame[k] = Time.frameCount;
            return _zoneWorn[k];
        }

        /// <summary>
        /// Both checks require Draining, so a paused raven is never starving or stuffed, whatever
        /// level it stores.
        /// </summary>
        internal static bool IsStarving(ItemDrop.ItemData item)
        {
            return Draining(item) && Value(item) <= 0f;
        }

        internal static bool IsStuffed(ItemDrop.ItemData item)
        {
            return Draining(item) && Value(item) > StuffedAt;
        }

        internal static bool StuffedWorn(bool munin)
        {
            return ZoneWorn(munin) == 4;
        }

        /// <summary>
        /// Lang.Arr runs on every access rather than once, so a change of language is picked up.
        /// </summary>
        internal static string[] ZoneWords { get { return Lang.Arr(ZoneWordsSrc); } }
        private static readonly string[] ZoneWordsSrc = Lang.Keys(
            "голодує", "голодний", "просить їсти", "ситий", "об'ївся");
        internal static string ZoneWord(ItemDrop.ItemData item) { return ZoneWords[Zone(item)]; }
        /// <summary>
        /// Colours indexed by zone number 0–4, in the same order as ZoneWords.
        /// </summary>
        internal static readonly string[] ZoneHex =
            { "#FF5A5A", "#E8843C", "#FFD54F", "#9FD49F", "#B48CE6" };
        internal static string ZoneHexOf(ItemDrop.ItemData item) { return ZoneHex[Zone(item)]; }

        /// <summary>
        /// Gift costs rise by 1.5× when hungry and 2× when starving. Other zones pay the normal
        /// cost.
        /// </summary>
        internal static float CostMul(bool munin)
        {
            switch (ZoneWorn(munin))
            {
                case 1: return HungryCostMul;
                case 0: return StarveCostMul;
                default: return 1f;
            }
        }

        internal static string CostNote(bool munin)
        {
            int z = ZoneWorn(munin);
            if (z == 0) return Lang.F(" <color=#FF5A5A>(×{0} — голодує)</color>",  Num(StarveCostMul));
            if (z == 1) return Lang.F(" <color=#E8843C>(×{0} — голодний)</color>", Num(HungryCostMul));
            return "";
        }

        /// <summary>
        /// Zones 0 and 1 gain nothing, zone 3 gains 1.25× and zones 2 and 4 gain at the normal
        /// rate.
        /// </summary>
        internal static float GainMul(bool munin)
        {
            int z = ZoneWorn(munin);
            if (z <= Hungry) return 0f;
            return z == 3 ? FedGainMul : 1f;
        }

        /// <summary>
        /// Flight cost is scaled by the same multipliers as passive drain. Non-positive amounts and
        /// paused ravens are ignored.
        /// </summary>
        internal static void Flew(bool munin, float amount)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (Draining(item) && amount > 0f) Change(item, -amount * HungerMul(item));
        }

        /// <summary>
        /// Unlike Flew, this takes a flat share of the gift cost without HungerMul.
        /// </summary>
        internal static void UsedGift(bool munin, float cost)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (Draining(item) && cost > 0f) Change(item, -cost * GiftShare);
        }

        internal static string Num(float v)
        {
            return Lang.Num(v, "0.##");
        }

        /// <summary>
        /// The Lands table wins. Otherwise the class is clamped and mapped 1→1, 2→2, 3→4, 4→6 and
        /// 5→7; class 0 counts as 1 and class 9 as 5.
        /// </summary>
        internal static int LandOf(string prefab, int cls)
        {
            int v;
            if (prefab != null && Lands.TryGetValue(prefab, out v)) return v;
            switch (Mathf.Clamp(cls, 1, 5))
            {
                case 1: return 1;
                case 2: return 2;
                case 3: return 4;
                case 4: return 6;
                default: return 7;
            }
        }

        /// <summary>
        /// A positive given class wins after clamping, then the Classes table. Otherwise the points
        /// choose a band: 6 or less is 1, 7–9 is 2, 10–11 is 3, 12–14 is 4 and anything higher is
        /// 5.
        /// </summary>
        internal static int ClassOf(string prefab, int points, int given)
        {
            if (given >= 1) return Mathf.Clamp(given, 1, 5);
            int v;
            if (prefab != null && Classes.TryGetValue(prefab, out v)) return v;
            if (points <= 6) return 1;
            if (points <= 9) return 2;
            if (points <= 11) return 3;
            if (points <= 14) return 4;
            return 5;
        }

        /// <summary>
        /// Class 1 fills 15 and class 5 fills 35, with class clamped first.
        /// </summary>
        internal static float FillOfClass(int c)
        {
            return 10f + 5f * Mathf.Clamp(c, 1, 5);
        }

        /// <summary>
        /// The base fill is scaled 1.5× for a favourite and by Habits. A null food fills nothing.
        /// </summary>
        internal static float FillOf(Trust.Food f, bool fav, ItemDrop.ItemData item = null)
        {
            if (f == null) return 0f;
            return f.Fill * (fav ? FavFillMul : 1f) * Habits.FillMul(item, f.Prefab);
        }

        /// <summary>
        /// Only the part of the fill that brings the level up to AskAt earns trust. For example, at
        /// 30 with fill 20 the useful part is min(50, 40) − 30 = 10, so trust is Points × 10 / 40,
        /// doubled for a favourite and capped by what is left today. At 40 or above it is 0.
        /// </summary>
        internal static float TrustOf(ItemDrop.ItemData item, Trust.Food f, bool fav)
        {
            if (item == null || f == null || Trust.Need(item) <= 0f || Trust.Full(item)) return 0f;
            float now = Value(item);
            float fill = FillOf(f, fav, item);
            float useful = Mathf.Clamp(Mathf.Min(now + fill, AskAt) - now, 0f, fill);
            return Mathf.Min(f.Points * useful / AskAt * (fav ? FavTrustMul : 1f), Trust.FoodLeftToday(item));
        }

        /// <summary>
        /// Picks the food in the player's inventory to offer. Returns null when nothing edible is
        /// carried.
        /// </summary>
        internal static Trust.Food Best(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (p == null) return null;
            Trust.Food best = null;
            float bestScore = float.MinValue;
            float now = Value(item);
            foreach (Trust.Food f in Trust.EdibleFoods(munin, item))
            {
                if (Trust.Have(p, f.Prefab) <= 0) continue;
                bool fav = KnownFav(item, f.Prefab);
                float fill = FillOf(f, fav, item);
                // The small margin lets a fill that lands exactly on 90 count as fitting despite
                // float error.
                bool fits = now + fill <= 90.01f;
                // The 100000 bonus makes any food that fits beat every food that overflows into
                // the stuffed zone. Trust then decides, and the remaining term prefers bigger
                // fills among foods that fit and smaller overflow among those that do not.
                float score = (fits ? 100000f : 0f) + TrustOf(item, f, fav) * 100f + (fits ? fill : -fill);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = f;
                }
            }
            return best;
        }

        /// <summary>
        /// Uses KnownFav, so a favourite not yet revealed is previewed without its bonus. The
        /// result is capped at 100 and the trust part is shown only from 0.05.
        /// </summary>
        internal static string Preview(ItemDrop.ItemData item, Trust.Food f)
        {
            if (item == null || f == null) return "";
            bool fav = KnownFav(item, f.Prefab);
            float now = Value(item);
            float after = Mathf.Min(100f, now + FillOf(f, fav, item));
            float trust = TrustOf(item, f, fav);
            return Lang.F("ситість {0} → {1}{2}", Mathf.RoundToInt(now), Mathf.RoundToInt(after),
                trust >= 0.05f ? Lang.F(" · довіра +{0}", Lang.Num(trust, "0.#")) : "");
        }

        internal static string FavOf(ItemDrop.ItemData item)
        {
            return Read(item, FavKey);
        }

        internal static bool IsFav(ItemDrop.ItemData item, string prefab)
        {
            string fav = FavOf(item);
            // An empty or missing favourite never matches, even against an empty prefab name.
            return !string.IsNullOrEmpty(fav) && fav == prefab;
        }

        internal static bool FavKnown(ItemDrop.ItemData item)
        {
            return Read(item, FavKnownKey) == "1";
        }

        /// <summary>
        /// Best, Preview and TrustOf callers use this, so estimates apply the favourite bonus only
        /// once it is revealed. Steal uses IsFav and gets the real fill.
        /// </summary>
        internal static bool KnownFav(ItemDrop.ItemData item, string prefab)
        {
            return FavKnown(item) && IsFav(item, prefab);
        }

        internal static void Reveal(ItemDrop.ItemData item)
        {
            if (item == null) return;
            Write(item, FavKnownKey, "1");
        }

        /// <summary>
        /// Keeps the current favourite while it is still in the edible list. Otherwise it clears
        /// the revealed flag and hint count and picks a new favourite uniformly from that list. It
        /// does nothing before the object database exists or when no food is edible.
        /// </summary>
        private static void RollFav(ItemDrop.ItemData item, bool munin)
        {
            if (item == null || ObjectDB.instance == null) return;
            List<Trust.Food> foods = Trust.EdibleFoods(munin, item);
            if (foods.Count == 0) return;
            string fav = FavOf(item);
            if (!string.IsNullOrEmpty(fav))
            {
                foreach (Trust.Food f in foods)
                {
                    if (f.Prefab == fav) return;
                }
                Write(item, FavKnownKey, "0");
                Write(item, FavHintKey, "0");
            }
            Write(item, FavKey, foods[UnityEngine.Random.Range(0, foods.Count)].Prefab);
        }

        /// <summary>
        /// Rolls first, so the favourite always comes from the current edible list and null means
        /// none could be chosen.
        /// </summary>
        internal static Trust.Food FavFood(ItemDrop.ItemData item, bool munin)
        {
            RollFav(item, munin);
            string fav = FavOf(item);
            if (string.IsNullOrEmpty(fav)) return null;
            foreach (Trust.Food f in Trust.EdibleFoods(munin, item))
            {
                if (f.Prefab == fav) return f;
            }
            return null;
        }

        /// <summary>
        /// Shows a star and the name once revealed, and a placeholder before that.
        /// </summary>
        internal static string FavShort(ItemDrop.ItemData item, bool munin)
        {
            Trust.Food fav = FavFood(item, munin);
            if (fav == null) return "";
            if (!FavKnown(item)) return Lang.T("Улюблена: ???");
            return "★ " + fav.Name;
        }

        /// <summary>
        /// Unrevealed hints add up with the stored count. For the non-Munin raven, hint 1 adds the
        /// kind, 2 the place phrase and 3 the first letter. Munin skips the kind, so 1 adds the
        /// place and 2 the letter.
        /// </summary>
        internal static string FavLine(ItemDrop.ItemData item, bool munin)
        {
            Trust.Food fav = FavFood(item, munin);
            if (fav == null) return "";
            if (FavKnown(item))
                return Lang.F("Улюблена їжа: <color=#FFD54F>★ {0}</color>", fav.Name);
            int hints = Hints(item);
            List<string> parts = new List<string>();
            if (!munin && hints >= 1) parts.Add(Lang.T(KindOf(fav.Prefab)));
            if (hints >= (munin ? 1 : 2)) parts.Add(ClassWords[Mathf.Clamp(fav.Class, 1, 5)]);
            if (hints >= (munin ? 2 : 3)) parts.Add(Lang.F("на «{0}»", First(fav.Name)));
            return Lang.F("Улюблена їжа: <color=#FFD54F>???</color>{0}",
                parts.Count > 0 ? " <color=#9a9a9a>(" + string.Join(", ", parts.ToArray()) + ")</color>" : "");
        }

        /// <summary>
        /// Stored hint count; anything missing or unparsable counts as 0.
        /// </summary>
        private static int Hints(ItemDrop.ItemData item)
        {
            int n;
            return int.TryParse(Read(item, FavHintKey), out n) ? n : 0;
        }

        private static string[] ClassWords { get { return Lang.Arr(ClassWordsSrc); } }

        /// <summary>
        /// The order matters: Fish and Mushroom prefixes come first, then Honey, then berry endings
        /// (for example Cloudberry and Blueberries). Everything else, including non-food prefabs,
        /// counts as meat.
        /// </summary>
        private static string KindOf(string prefab)
        {
            if (prefab == null) return "щось";
            if (prefab.StartsWith("Fish")) return "рибне";
            if (prefab.StartsWith("Mushroom")) return "грибне";
            if (prefab == "Honey") return "солодке";
            if (prefab.EndsWith("berry") || prefab.EndsWith("berries") || prefab.EndsWith("Berries")) return "ягідне";
            return "м'ясне";
        }

        /// <summary>
        /// First character upper-cased as the letter hint, or "?" when the name is empty.
        /// </summary>
        private static string First(string name)
        {
            return string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// Puts the values into Composer.Extra as key/value pairs (an odd trailing value is
        /// ignored) and composes the tagged line. The finally block clears them so they cannot leak
        /// into other compositions. A null or empty result sends callers to their built-in fallback
        /// lines.
        /// </summary>
        internal static string Say(Player p, bool munin, string tag, params string[] values)
        {
            if (Plugin.Instance == null) return null;
            Composer.Extra.Clear();
            for (int i = 0; i + 1 < values.Length; i += 2)
                Composer.Extra[values[i]] = values[i + 1];
            try
            {
                return Plugin.Instance.ComposeTagged(p, munin, tag);
            }
            finally
            {
                Composer.Extra.Clear();
            }
        }

        private static string Coins(int n)
        {
            return Lang.N(n, "");
        }

        /// <summary>
        /// Speaks the hint for the stored count, then raises the count. Once the count reaches the
        /// maximum (3, or 2 for Munin) it repeats the last hint without writing. For example, a
        /// non-Munin count of 0 gives the kind hint and stores 1, and a count of 3 gives the letter
        /// again.
        /// </summary>
        internal static string Hint(Player p, ItemDrop.ItemData item, bool munin)
        {
            Trust.Food fav = FavFood(item, munin);
            if (fav == null || FavKnown(item)) return null;
            int hints = Hints(item);
            int max = munin ? 2 : 3;
            if (hints >= max) hints = max - 1;
            else Write(item, FavHintKey, (hints + 1).ToString());

            string place = ClassWords[Mathf.Clamp(fav.Class, 1, 5)];
            string tag;
            // Munin has no kind hint, so its first hint is the place and every later one the
            // letter.
            if (munin) tag = hints == 0 ? "fav_hint_place" : "fav_hint_letter";
            else if (hints == 0) tag = "fav_hint_kind";
            else if (hints == 1) tag = "fav_hint_place";
            else tag = "fav_hint_letter";

            string said = Say(p, munin, tag, "kind", Gen(KindOf(fav.Prefab)), "place", place, "letter", First(fav.Name));
            if (!string.IsNullOrEmpty(said)) return said;

            if (!munin)
            {
                if (hints == 0)
                    return Pick(Lang.F("Знаєш, чого мені хочеться? Чогось {0}. Це підказка, якщо що.", Gen(KindOf(fav.Prefab))),
                                Lang.F("Не те щоб я натякав, але зараз би щось {0}. Отак.", Lang.T(KindOf(fav.Prefab))));
                if (hints == 1)
                    return Pick(Lang.F("Моя улюблена їжа — {0}. Більше не скажу. Ну, може, згодом.", place),
                                Lang.F("Підказка друга: шукай {0}. Я ж не можу все за тебе.", place));
                return Pick(Lang.F("Гаразд, востаннє: назва на «{0}». Далі сам{{|а}}.", First(fav.Name)),
                            Lang.F("Усе, здаюся: на «{0}». Принесеш — побачиш, яким я буваю вдячним.", First(fav.Name)));
            }
            if (hints == 0)
                return Pick(Lang.F("Є одне м'ясо, за яке я б тебе навіть похвалив. Шукай {0}.", place),
                            Lang.F("Хочеш знати, що я люблю? М'ясо. А саме — {0}. Шукай, ледащо.", place));
            return Pick(Lang.F("Добре, тупице, підкажу: на «{0}». Тепер навіть ти знайдеш.", First(fav.Name)),
                        Lang.F("На «{0}». Принесеш — я, може, навіть не клюну тебе тиждень.", First(fav.Name)));
        }

        /// <summary>
        /// Maps a kind word to the form used inside hint sentences. Anything it does not match
        /// falls to the meat form.
        /// </summary>
        private static string Gen(string kind)
        {
            switch (kind)
            {
                case "рибне": return Lang.T("рибного");
                case "грибне": return Lang.T("грибного");
                case "солодке": return Lang.T("солодкого");
                case "ягідне": return Lang.T("ягідного");
                default: return Lang.T("м'ясного");
            }
        }

        /// <summary>
        /// Chooses either line with equal chance using Unity's random value.
        /// </summary>
        private static string Pick(string a, string b)
        {
            return UnityEngine.Random.value < 0.5f ? a : b;
        }

        /// <summary>
        /// Uses the composed line for a first or repeat favourite meal when there is one, otherwise
        /// a random pair of built-in lines per raven.
        /// </summary>
        internal static string FavLineSaid(Player p, bool munin, bool first, string food)
        {
            string said = Say(p, munin, first ? "fav_first" : "fav_again", "food", food);
            if (!string.IsNullOrEmpty(said)) return said;
            if (first)
            {
                if (!munin)
                    return Pick(Lang.T("Це ж моя улюблена! Ти вгада{в|ла}... чи підслуха{в|ла}? Байдуже. Дякую!"),
                                Lang.T("Ох. Оце смак. Тепер ти знаєш мою таємницю — бережи її."));
                return Pick(Lang.T("О! ОЦЕ інша справа. Запам'ятай, що ти мені да{в|ла}, бо вдруге підказувати не буду."),
                            Lang.T("Нарешті щось путнє! Ось це я люблю. Не кажи нікому, що я радів."));
            }
            if (!munin)
                return Pick(Lang.T("Улюблене! Ти мене розбещуєш. Продовжуй."),
                            Lang.T("Знову моє улюблене. Ти найкращ{ий|а} з людей. Ну, з тих, кого я знаю."));
            return Pick(Lang.T("Моє улюблене. Цього разу не клюну. Мабуть."),
                        Lang.T("Ось це я поважаю. Давай ще колись."));
        }

        internal static string StuffedSaid(Player p, bool munin)
        {
            string said = Say(p, munin, "stuffed");
            if (!string.IsNullOrEmpty(said)) return said;
            if (!munin)
                return Pick(Lang.T("Ох, я об'ївся. Літати сьогодні буду хіба що в думках."),
                            Lang.T("Досить. Ще ложку — і я впаду з твого плеча."));
            return Pick(Lang.T("Уф. Більше не лізе. Я тепер не ворон, а бочка."),
                        Lang.T("Нажерся. Нікуди не полечу, не проси."));
        }

        /// <summary>
        /// Theft timer for one slot. Leaving the hungry zones (0 and 1), losing trust, becoming a
        /// stranger or going away disarms it and clears the warning. Once armed it waits, may warn
        /// once, then steals food and maybe coins and re-arms.
        /// </summary>
        private static void Steal(Player p, bool munin, ItemDrop.ItemData item)
        {
            int k = munin ? 1 : 0;
            if (Zone(item) > Hungry || !Trust.Active(item) || Trust.Stranger(item, p) || Trust.Away(item))
            {
                NextSteal[k] = -1f;
                Warned[k] = false;
                return;
            }
            // The first wait is StealMinutes × 30 seconds, half the later interval, scaled by the
            // same three multipliers.
            if (NextSteal[k] < 0f)
            {
                NextSteal[k] = Time.time + StealMinutes * 30f * GearFx.StealWaitMul(item) * Habits.StealWaitMul(item) * Norov.StealW(item);
                return;
            }
            if (Time.time < NextSteal[k]) return;
            string why;
            // While the raven is off the shoulder the timer stays due, so the attempt repeats on
            // the next tick.
            if (RavenSkills.OffShoulder(p, munin, out why)) return;
            if (RavenSkills.Hushed(p))
            {
                // When hushed, the attempt is pushed back by HungryAt seconds rather than the full
                // interval.
                NextSteal[k] = Time.time + HungryAt;
                return;
            }
            // From trust tier 3 up, the first due attempt only warns and gives the player 60
            // seconds. Warned makes the next due attempt steal.
            int tier = Tone.TierOf(Trust.Level(item));
            if (tier >= 3 && !Warned[k])
            {
                Warned[k] = true;
                NextSteal[k] = Time.time + 60f;
                string warn = Say(p, munin, "steal_warn");
                RavenSkills.SayFromShoulder(p, munin, !string.IsNullOrEmpty(warn) ? warn
                    : munin ? Lang.T("Даю тобі хвилину. Потім сам полізу в сумку.")
                            : Lang.T("Я дуже голодний. Ще хвилина — і я візьму сам, вибач наперед."));
                return;
            }
            // Re-arms before taking anything, with at least one minute as the base, so a theft
            // with nothing to take still waits a full interval.
            NextSteal[k] = Time.time + Mathf.Max(1f, StealMinutes) * 60f * GearFx.StealWaitMul(item) * Habits.StealWaitMul(item) * Norov.StealW(item);
            Warned[k] = false;

            string name = Plugin.RavenName(munin);
            Trust.Food food = StealPick(p, munin, tier);
            string line = null;
            if (food != null)
            {
                bool fav = IsFav(item, food.Prefab);
                float fill = FillOf(food, fav, item);
                // Random.Range with int bounds excludes the upper one, so this takes 2 or 3 items.
                int left = UnityEngine.Random.Range(2, 4);
                List<string> order = new List<string>();
                Dictionary<string, int> counts = new Dictionary<string, int>();
                for (Trust.Food f = food; f != null && left > 0; left--)
                {
                    p.GetInventory().RemoveItem(Trust.FindName(p, f.Prefab), 1, -1, false);
                    int n;
                    if (!counts.TryGetValue(f.Name, out n)) order.Add(f.Name);
                    counts[f.Name] = n + 1;
                    // Each item is removed one at a time and tallied by name in first-seen order.
                    // Later items are picked again after the removal, so the same food can repeat,
                    // shown as "×2".
                    f = left > 1 ? StealPick(p, munin, tier) : null;
                }
                List<string> parts = new List<string>();
                foreach (string s in order)
                    parts.Add(counts[s] > 1 ? s + " ×" + counts[s] : s);
                string list = string.Join(", ", parts.ToArray());
                // Satiety rises only by the first food's fill, once, however many items were
                // taken. No trust is given.
                Change(item, fill);
                p.Message(MessageHud.MessageType.TopLeft,
                    Lang.F("{0} поцупив із сумки: {1} (ситість +{2}, довіри — ні)", name, list, Mathf.RoundToInt(fill)), 0, null, false);
                line = Say(p, munin, "steal_food", "food", list);
                if (string.IsNullOrEmpty(line))
                {
                    line = munin
                        ? Pick(Lang.T("Сам узяв. Чекати на тебе — здохнеш."),
                               Lang.T("Не дивись так. Ти мене не годува{в|ла} — я сам себе нагодував."))
                        : Pick(Lang.T("Пробач, я взяв трохи. Ти, здається, забу{в|ла} про мене."),
                               Lang.T("Я позичив у тебе з сумки. Неповернення гарантую."));
                }
            }

            // The coin roll is independent of the food result, so a theft can take coins alone.
            int coins = UnityEngine.Random.value * 100f < CoinChance ? TakeCoins(p) : 0;
            if (food != null || coins > 0) Nicks.OnTheft(p, munin);
            if (coins > 0)
            {
                // Checked after removal: no coins left means the raven took all of them.
                bool all = Trust.Have(p, "Coins") == 0;
                p.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} забрав {1}", name, Coins(coins)), 0, null, false);
                // When coins are taken, the coin line replaces the food line, so only one line is
                // spoken.
                line = Say(p, munin, all ? "steal_coins_all" : "steal_coins", "coins", Coins(coins));
                if (string.IsNullOrEmpty(line))
                {
                    if (all)
                        line = munin
                            ? Lang.F("Забрав усе, що було: {0}. Злидар. Куплю собі м'яса, раз ти не годуєш.", Coins(coins))
                            : Lang.F("Узяв {0}. Усі, що були. Куплю собі поїсти, раз ти не годуєш.", Coins(coins));
                    else
                        line = munin
                            ? Lang.F("{0} — мої. На жратву. Бо від тебе не дочекаєшся.", Coins(coins))
                            : Lang.F("Забрав собі {0}. Куплю на них їжі в торговця. Ну, колись.", Coins(coins));
                }
            }
            // Nothing was taken, so there is no caw, reaction or speech.
            if (line == null) return;
            ScreamFx.CawAll(p, munin, munin ? 0.85f : 1.3f, 0.5f);
            PlayerReact.Stolen(p, munin);
            RavenSkills.SayFromShoulder(p, munin, line);
        }

        /// <summary>
        /// Lists the edible foods the player carries, sorted by ascending Points. Tier 1 or lower
        /// takes the highest, tier 2 a random one and tier 3 or more the lowest. Returns null when
        /// nothing is carried.
        /// </summary>
        private static Trust.Food StealPick(Player p, bool munin, int tier)
        {
            List<Trust.Food> have = new List<Trust.Food>();
            foreach (Trust.Food f in Trust.EdibleFoods(munin, Trust.Worn(munin)))
            {
                if (Trust.Have(p, f.Prefab) > 0) have.Add(f);
            }
            if (have.Count == 0) return null;
            have.Sort((x, y) => x.Points.CompareTo(y.Points));
            if (tier <= 1) return have[have.Count - 1];
            if (tier == 2) return have[UnityEngine.Random.Range(0, have.Count)];
            return have[0];
        }

        /// <summary>
        /// Takes up to CoinTake coins, for example 40 when only 40 are carried. Returns 0 and
        /// removes nothing when the purse is empty.
        /// </summary>
        private static int TakeCoins(Player p)
        {
            int n = Mathf.Min(CoinTake, Trust.Have(p, "Coins"));
            if (n <= 0) return 0;
            p.GetInventory().RemoveItem(Trust.FindName(p, "Coins"), n, -1, false);
            return n;
        }

        /// <summary>
        /// Only Munin feeds on kills, and only when draining, present and at 40 or below. A kill
        /// counts at most once a minute and succeeds at CorpseChance percent. The cooldown starts
        /// only when the feeding happens.
        /// </summary>
        internal static void OnKill()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData item = Trust.Worn(true);
            if (p == null || !Draining(item) || Trust.Away(item) || Zone(item) > Empty) return;
            if (Time.time - _corpseAt < 60f || UnityEngine.Random.value * 100f >= CorpseChance) return;
            string why;
            if (RavenSkills.OffShoulder(p, true, out why)) return;
            _corpseAt = Time.time;
            Change(item, CorpseFill);
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("Мунін поклював здобич: ситість +{0}", Mathf.RoundToInt(CorpseFill)), 0, null, false);
            string said = Say(p, true, "corpse");
            RavenSkills.SayFromShoulder(p, true, !string.IsNullOrEmpty(said) ? said
                : Pick(Lang.T("Поклював трохи. Свіженьке. Не дякуй."),
                       Lang.T("Ням. Хоч хтось тут мене годує — ці трупи.")));
        }

        /// <summary>
        /// Per-frame driver for one slot. It rolls the favourite while draining, syncs storage on
        /// the schedule below, turns starved time into trust loss and then runs the theft timer.
        /// </summary>
        internal static void Tick(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (item == null) return;
            int k = munin ? 1 : 0;
            bool draining = Draining(item);
            if (draining) RollFav(item, munin);
            // It syncs when a different item occupies the slot, when the interval has passed, or
            // when Time.time is more than one interval behind the schedule (the clock went
            // backwards). Otherwise it waits up to SyncSeconds.
            if (!ReferenceEquals(SyncItem[k], item) || Time.time >= NextSync[k] || Time.time < NextSync[k] - SyncSeconds)
            {
                SyncItem[k] = item;
                NextSync[k] = Time.time + SyncSeconds;
                float starved = Sync(item);
                // Trust loss is proportional to starved time. For example, 900 starved seconds in
                // an 1800-second day costs half of HungryLossPerDay.
                if (starved > 0f && draining)
                    Trust.Melt(item, Trust.HungryLossPerDay * starved / Power.GameDaySeconds());
            }
            if (p != null) Steal(p, munin, item);
        }

        /// <summary>
        /// Returns every static timer and cache to its initial value, so no state carries over to
        /// the next session.
        /// </summary>
        internal static void Reset()
        {
            NextSteal[0] = NextSteal[1] = -1f;
            Warned[0] = Warned[1] = false;
            _corpseAt = -999f;
            NextSync[0] = NextSync[1] = 0f;
            SyncItem[0] = SyncItem[1] = null;
            _zoneFrame[0] = _zoneFrame[1] = -1;
        }

        /// <summary>
        /// Draws a 20-bar gauge at two bars per ten points. For example, 64 gives 6 filled, so 12
        /// coloured bars and 8 grey. RoundToInt rounds halves to even, so 65 also gives 6.
        /// </summary>
        internal static string Scale(ItemDrop.ItemData item)
        {
            float v = Value(item);
            int filled = Mathf.Clamp(Mathf.RoundToInt(v / 10f), 0, 10);
            return "<b><color=" + ZoneHexOf(item) + ">" + new string('|', filled * 2)
                 + "</color><color=#555555>" + new string('|', (10 - filled) * 2) + "</color></b> "
                 + Mathf.RoundToInt(v) + " · <color=" + ZoneHexOf(item) + ">" + ZoneWord(item) + "</color>";
        }

        /// <summary>
        /// Describes zones with the whole-number ranges that Zone produces from its inclusive
        /// bounds, so 16, 41 and 91 are written out as the first whole values above each bound.
        /// </summary>
        internal static string ZoneText(int z)
        {
            switch (z)
            {
                case 0:
                    return Lang.F("Голодує (0): дари коштують ×{0} сили, сила не набирається, сидить понурий, удар −{1}%, раз на {2} хв клює тебе на {3} здоров'я, довіра тане на {4} за добу, краде їжу й монети.",
                        Num(StarveCostMul), RavenAbilities.R(Trust.StarveStrikePct), RavenAbilities.R(Trust.StarvePeckMinutes),
                        RavenAbilities.R(Trust.StarvePeckDamage), RavenAbilities.R(Trust.HungryLossPerDay));
                case 1:
                    return Lang.F("Голодний (1–{0}): дари коштують ×{1} сили, сила не набирається, раз на {2} хв краде 2–3 шматки їжі із сумки (а наїдається, як з одного), іноді й монети (до {3}).",
                        RavenAbilities.R(HungryAt), Num(HungryCostMul), RavenAbilities.R(StealMinutes), CoinTake);
                case 2:
                    return Lang.F("Просить їсти ({0}–{1}): усе як завжди, але нагадує про себе. Їжа зараз дає найбільше довіри.",
                        RavenAbilities.R(16f), RavenAbilities.R(AskAt));
                case 3:
                    return Lang.F("Ситий ({0}–{1}): сила набирається на {2}% швидше. Найкращий стан.",
                        RavenAbilities.R(41f), RavenAbilities.R(StuffedAt), RavenAbilities.R((FedGainMul - 1f) * 100f));
                default:
                    return Lang.F("Об'ївся ({0}–100): лінивий — не відлітає погуляти, удар −{1}%.",
                        RavenAbilities.R(91f), RavenAbilities.R(StuffedStrikePct));
            }
        }
    }
}
