/*
 * Tracks a 0–100 fullness value for each worn raven item and turns it into zones, cost and gain
 * multipliers, food choices, favourite-food hints and hunger-driven theft. The value and its
 * timestamp live in the item's custom data, and Value projects the drain since then without
 * writing anything. Sync writes the projection back and returns how long the value sat below zero,
 * which Tick turns into trust loss. Every change goes through Sync then Store, so the drain is
 * applied before any food or cost is added. Per-raven state uses two-slot arrays, index 0 for the
 * non-munin raven and 1 for munin, and Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Random = UnityEngine.Random;

namespace WeldaVex
{
    internal static class Satiety
    {
        /// <summary>
        /// Custom-data keys on the raven item; values are stored as invariant-culture strings so
        /// they parse back the same under any locale.
        /// </summary>
        private const string Key = "RavenWatch_sat";
        private const string AtKey = "RavenWatch_satAt";
        private const string FavKey = "RavenWatch_fav";
        private const string FavKnownKey = "RavenWatch_favKnown";
        private const string FavHintKey = "RavenWatch_favHints";
        private const string OldFedKey = "RavenWatch_fedDay";

        /// <summary>
        /// Zone upper bounds, inclusive: a value equal to HungryAt is still Hungry, and only values
        /// above StuffedAt count as Stuffed.
        /// </summary>
        internal const float HungryAt = 15f;
        internal const float AskAt = 40f;
        internal const float StuffedAt = 90f;
        private const float MaxDays = 3f;
        /// <summary>
        /// Zone codes are also indexes into ZoneWords and ZoneHex, so their order must match those
        /// arrays.
        /// </summary>
        internal const int Starving = 0;
        internal const int Hungry = 1;
        internal const int Empty = 2;
        internal const int Fed = 3;
        internal const int Stuffed = 4;
        private const float SyncSeconds = 5f;

        /// <summary>
        /// Tunables are static fields rather than constants, so they can be changed at runtime; the
        /// percent values are compared against Random.value * 100.
        /// </summary>
        internal static float PerDay = 30f;
        internal static float GiftShare = 0.3f;
        internal static float HungryCostMul = 1.5f;
        internal static float StarveCostMul = 2f;
        internal static float FedGainMul = 1.25f;
        internal static float StuffedStrikePct = 25f;
        internal static float FavFillMul = 1.5f;
        internal static float FavTrustMul = 2f;
        internal static float FavFedMul = 2f;
        internal static float StealMinutes = 5f;
        internal static float CoinChance = 25f;
        internal static int CoinTake = 100;
        internal static float CorpseFill = 8f;
        internal static float CorpseChance = 50f;
        internal static float StartValue = 60f;

        /// <summary>
        /// Returns null when the item, its dictionary or the key is missing, so callers treat
        /// "absent" and "unparsable" the same.
        /// </summary>
        private static string Read(ItemDrop.ItemData item, string key)
        {
            string v;
            return item != null && item.m_customData != null &&
                   item.m_customData.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// The item must be non-null; every caller checks this before writing.
        /// </summary>
        private static void Write(ItemDrop.ItemData item, string key, string v)
        {
            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();
            item.m_customData[key] = v;
        }

        /// <summary>
        /// Drain per game second; for example, PerDay 30 with a multiplier of 1 and a 1800-second
        /// day gives 1/60 per second.
        /// </summary>
        private static float Rate(ItemDrop.ItemData item)
        {
            return PerDay * Norov.SatietyMul(item) / Power.GameDaySeconds();
        }

        /// <summary>
        /// Fullness only drains while the raven is active, not a stranger to the local player, and
        /// either not away or sitting on a perch.
        /// </summary>
        private static bool Draining(ItemDrop.ItemData item)
        {
            return item != null && Trust.Active(item) && !Trust.Stranger(item, Player.m_localPlayer) &&
                   (!Trust.Away(item) || Perches.On(item));
        }

        /// <summary>
        /// Uses the non-short-circuit &amp; so both TryParse calls always run and both out values
        /// are assigned before returning.
        /// </summary>
        private static bool Stored(ItemDrop.ItemData item, out float v, out double at)
        {
            return float.TryParse(Read(item, Key),
                       NumberStyles.Float, CultureInfo.InvariantCulture, out v) &
                   double.TryParse(Read(item, AtKey),
                       NumberStyles.Float, CultureInfo.InvariantCulture, out at);
        }

        /// <summary>
        /// Elapsed game time since the stamp, clamped to at most MaxDays days of drain; a stamp in
        /// the future yields 0.
        /// </summary>
        private static float Since(double at)
        {
            double t = WorldTime.Now - at;
            return t <= 0 ? 0f : (float)Math.Min(t, MaxDays * Power.GameDaySeconds());
        }

        /// <summary>
        /// An item with no stored value starts at StartValue, unless it carries a day number under
        /// OldFedKey: an earlier day gives 30 and the current day gives 70.
        /// </summary>
        private static float Initial(ItemDrop.ItemData item)
        {
            int day;
            if (!int.TryParse(Read(item, OldFedKey), out day))
                return StartValue;
            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            return day < today ? 30f : 70f;
        }

        /// <summary>
        /// The value is clamped to 0–100 and written with up to four decimals; the time uses the
        /// round-trip "R" format so the double reads back exactly.
        /// </summary>
        private static void Store(ItemDrop.ItemData item, float v)
        {
            Write(item, Key, Mathf.Clamp(v, 0f, 100f).ToString(
                "0.####", CultureInfo.InvariantCulture));
            Write(item, AtKey, WorldTime.Now.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Read-only projection: the stored value minus the drain since its stamp, clamped to
        /// 0–100, or the undrained value when the raven is not draining.
        /// </summary>
        internal static float Value(ItemDrop.ItemData item)
        {
            if (item == null)
                return StartValue;
            float v;
            double at;
            if (!Stored(item, out v, out at))
                return Initial(item);
            return Draining(item) ? Mathf.Clamp(v - Rate(item) * Since(at), 0f, 100f)
                                  : Mathf.Clamp(v, 0f, 100f);
        }

        /// <summary>
        /// Writes the projected value with a fresh stamp and returns the seconds spent below zero;
        /// for example, v 10, rate 0.001 and 15000 s elapsed give now −5, so it returns min(15000,
        /// 5000) = 5000, while Store clamps the saved value to 0.
        /// </summary>
        private static float Sync(ItemDrop.ItemData item)
        {
            float v;
            double at;
            if (!Stored(item, out v, out at))
            {
                Store(item, Initial(item));
                return 0f;
            }
            // Re-stamping while not draining keeps paused time from counting later, when draining
            // resumes.
            if (!Draining(item))
            {
                Store(item, v);
                return 0f;
            }
            float since = Since(at);
            // The floor on rate keeps the division below from being by zero.
            float rate = Mathf.Max(1E-06f, Rate(item));
            float now = v - rate * since;
            Store(item, now);
            return now < 0f ? Mathf.Min(since, -now / rate) : 0f;
        }

        /// <summary>
        /// Sync first, so Value reads a just-stamped value with no double drain; then the zone
        /// cache is cleared so ZoneWorn sees the change within the same frame.
        /// </summary>
        internal static void Change(ItemDrop.ItemData item, float by)
        {
            if (item == null)
                return;
            Sync(item);
            Store(item, Value(item) + by);
            _zoneFrame[0] = _zoneFrame[1] = -1;
        }

        internal static void Set(ItemDrop.ItemData item, float v)
        {
            if (item == null)
                return;
            Sync(item);
            Store(item, v);
        }

        /// <summary>
        /// Overwrites any stored value with StartValue and a new stamp, with no sync.
        /// </summary>
        internal static void Fresh(ItemDrop.ItemData item)
        {
            if (item != null)
                Store(item, StartValue);
        }

        /// <summary>
        /// Real minutes until the drain brings the value back down to StuffedAt; for example, 96 at
        /// 1/60 per second is 6 points, 360 s, 6 minutes. A PerDay of zero or below returns 0
        /// instead of dividing.
        /// </summary>
        internal static float StuffedMinutes(ItemDrop.ItemData item)
        {
            float over = Value(item) - StuffedAt;
            return over <= 0f || PerDay <= 0f ? 0f : over / Rate(item) / 60f;
        }

        internal static int Zone(float v)
        {
            if (v <= 0f) return Starving;
            if (v <= HungryAt) return Hungry;
            if (v <= AskAt) return Empty;
            return v <= StuffedAt ? Fed : Stuffed;
        }

        internal static int Zone(ItemDrop.ItemData item)
        {
            return Zone(Value(item));
        }

        /// <summary>
        /// Per-raven zone cache, valid for one frame; a frame of −1 marks it stale.
        /// </summary>
        private static readonly int[] _zoneFrame = { -1, -1 };
        private static readonly int[] _zoneWorn = { Fed, Fed };

        /// <summary>
        /// A worn raven that is not draining, or is missing, reports Fed so that no hunger penalty
        /// applies.
        /// </summary>
        private static int ZoneWorn(bool munin)
        {
            int i = munin ? 1 : 0;
            if (_zoneFrame[i] == Time.frameCount)
                return _zoneWorn[i];
            var item = Trust.Worn(munin);
            _zoneWorn[i] = Draining(item) ? Zone(item) : Fed;
            _zoneFrame[i] = Time.frameCount;
            return _zoneWorn[i];
        }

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
            return ZoneWorn(munin) == Stuffed;
        }

        /// <summary>
        /// Display words in Zone order; Lang.Arr resolves the keys each time the property is read.
        /// </summary>
        private static readonly string[] ZoneWordsSrc = Lang.Keys("голодує", "голодний", "просить їсти", "ситий", "об'ївся");
        internal static string[] ZoneWords { get { return Lang.Arr(ZoneWordsSrc); } }

        internal static string ZoneWord(ItemDrop.ItemData item)
        {
            return ZoneWords[Zone(item)];
        }

        /// <summary>
        /// Colours in Zone order, from starving to stuffed.
        /// </summary>
        internal static readonly string[] ZoneHex = {
            "#FF5A5A", "#E8843C", "#FFD54F", "#9FD49F", "#B48CE6"
        };

        internal static string ZoneHexOf(ItemDrop.ItemData item)
        {
            return ZoneHex[Zone(item)];
        }

        /// <summary>
        /// Starving gives StarveCostMul, Hungry gives HungryCostMul, and every other zone 1.
        /// </summary>
        internal static float CostMul(bool munin)
        {
            int z = ZoneWorn(munin);
            if (z == Starving)
                return StarveCostMul;
            return z == Hungry ? HungryCostMul : 1f;
        }

        internal static string CostNote(bool munin)
        {
            int z = ZoneWorn(munin);
            if (z == Starving)
                return Lang.F(" <color=#FF5A5A>(×{0} — голодує)</color>", Num(StarveCostMul));
            return z == Hungry
                ? Lang.F(" <color=#E8843C>(×{0} — голодний)</color>", Num(HungryCostMul))
                : "";
        }

        /// <summary>
        /// Starving and Hungry block gain entirely (0), Fed speeds it up by FedGainMul, and Empty
        /// and Stuffed leave it at 1.
        /// </summary>
        internal static float GainMul(bool munin)
        {
            int z = ZoneWorn(munin);
            return z <= Hungry ? 0f : z == Fed ? FedGainMul : 1f;
        }

        /// <summary>
        /// Flight drains fullness scaled by the same multiplier that scales the time drain; zero or
        /// negative amounts are ignored.
        /// </summary>
        internal static void Flew(bool munin, float amount)
        {
            var item = Trust.Worn(munin);
            if (Draining(item) && amount > 0f)
                Change(item, -amount * Norov.SatietyMul(item));
        }

        /// <summary>
        /// Only GiftShare of a gift's cost is taken from fullness; for example, cost 10 at 0.3
        /// removes 3.
        /// </summary>
        internal static void UsedGift(bool munin, float cost)
        {
            var item = Trust.Worn(munin);
            if (Draining(item) && cost > 0f)
                Change(item, -cost * GiftShare);
        }

        internal static string Num(float v)
        {
            return Lang.Num(v, "0.##");
        }

        /// <summary>
        /// Food class 1–5 by prefab name; it takes precedence over the point-based fallback in
        /// ClassOf.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> Classes =
            new System.Collections.Generic.Dictionary<string, int>
            {
                { "Raspberry", 1 }, { "Honey", 1 }, { "Mushroom", 1 }, { "Fish1", 1 },
                { "Blueberries", 2 }, { "MushroomYellow", 2 }, { "Fish2", 2 },
                { "MushroomBlue", 3 }, { "Fish5", 3 }, { "Fish4_cave", 3 }, { "Fish6", 3 },
                { "Cloudberry", 4 }, { "MushroomJotunPuffs", 4 },
                { "MushroomMagecap", 4 }, { "Fish7", 4 }, { "Fish8", 4 }, { "Fish9", 4 },
                { "Fish10", 5 }, { "Fish11", 5 }, { "Fish12", 5 },
                { "RawMeat", 1 }, { "DeerMeat", 1 }, { "NeckTail", 1 },
                { "WolfMeat", 3 }, { "SerpentMeat", 3 },
                { "LoxMeat", 4 }, { "HareMeat", 4 }, { "ChickenMeat", 4 }, { "BugMeat", 4 },
                { "AsksvinMeat", 5 }, { "VoltureMeat", 5 }, { "BoneMawSerpentMeat", 5 }
            };

        /// <summary>
        /// An explicit class of 1 or more wins, clamped to 1–5; next comes the table; otherwise
        /// points decide, for example 10 points gives class 3 and 15 gives 5.
        /// </summary>
        internal static int ClassOf(string prefab, int points, int given)
        {
            if (given >= 1)
                return Mathf.Clamp(given, 1, 5);
            int c;
            if (prefab != null && Classes.TryGetValue(prefab, out c))
                return c;
            if (points <= 6) return 1;
            if (points <= 9) return 2;
            if (points <= 11) return 3;
            return points <= 14 ? 4 : 5;
        }

        /// <summary>
        /// Class 1 fills 15 and each class adds 5, up to 35 for class 5.
        /// </summary>
        internal static float FillOfClass(int c)
        {
            return 10f + 5f * Mathf.Clamp(c, 1, 5);
        }

        internal static float FillOf(Trust.Food f, bool fav)
        {
            return f == null ? 0f : f.Fill * (fav ? FavFillMul : 1f);
        }

        /// <summary>
        /// Trust comes only from the part of the fill that raises the value up to AskAt; for
        /// example, now 30, fill 20 counts 10, giving Points × 10/40 (doubled for a known
        /// favourite), capped by what is left for today. At or above AskAt it gives 0.
        /// </summary>
        internal static float TrustOf(ItemDrop.ItemData item, Trust.Food f, bool fav)
        {
            if (item == null || f == null || Trust.Need(item) <= 0f || Trust.Full(item))
                return 0f;
            float now = Value(item);
            float fill = FillOf(f, fav);
            float used = Mathf.Clamp(Mathf.Min(now + fill, AskAt) - now, 0f, fill);
            return Mathf.Min(f.Points * used / AskAt * (fav ? FavTrustMul : 1f),
                             Trust.FoodLeftToday(item));
        }

        /// <summary>
        /// Scores each food the player carries. Any food that keeps the value at or below StuffedAt
        /// (0.01 tolerance) gets a 100000 bonus, so it beats every food that would overfill. Trust
        /// ×100 comes next, then larger fills among safe foods and smaller fills among overfilling
        /// ones. Ties keep the earlier food, and it returns null when the player has none.
        /// </summary>
        internal static Trust.Food Best(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (p == null)
                return null;
            Trust.Food best = null;
            float bs = float.MinValue;
            float now = Value(item);
            foreach (var f in Trust.EdibleFoods(munin, item))
            {
                if (Trust.Have(p, f.Prefab) <= 0)
                    continue;
                bool fav = KnownFav(item, f.Prefab);
                float fill = FillOf(f, fav);
                bool calm = now + fill <= StuffedAt + 0.01f;
                float s = (calm ? 100000f : 0f) + TrustOf(item, f, fav) * 100f +
                          (calm ? fill : -fill);
                if (s > bs)
                {
                    bs = s;
                    best = f;
                }
            }
            return best;
        }

        /// <summary>
        /// The shown fullness is capped at 100, and the trust part appears only when it rounds to
        /// at least 0.05.
        /// </summary>
        internal static string Preview(ItemDrop.ItemData item, Trust.Food f)
        {
            if (item == null || f == null)
                return "";
            bool fav = KnownFav(item, f.Prefab);
            float now = Value(item);
            float sat = Mathf.Min(100f, now + FillOf(f, fav));
            float tr = TrustOf(item, f, fav);
            return Lang.F("ситість {0} → {1}{2}", Mathf.RoundToInt(now),
                          Mathf.RoundToInt(sat),
                          tr >= 0.05f ? Lang.F(" · довіра +{0}", Lang.Num(tr, "0.#")) : "");
        }

        internal static string FavOf(ItemDrop.ItemData item)
        {
            return Read(item, FavKey);
        }

        /// <summary>
        /// An empty stored favourite never matches, even an empty prefab name.
        /// </summary>
        internal static bool IsFav(ItemDrop.ItemData item, string prefab)
        {
            var fav = FavOf(item);
            return !string.IsNullOrEmpty(fav) && fav == prefab;
        }

        internal static bool FavKnown(ItemDrop.ItemData item)
        {
            return Read(item, FavKnownKey) == "1";
        }

        /// <summary>
        /// Bonuses from a favourite apply only after it has been revealed; IsFav alone ignores that
        /// flag.
        /// </summary>
        internal static bool KnownFav(ItemDrop.ItemData item, string prefab)
        {
            return FavKnown(item) && IsFav(item, prefab);
        }

        internal static void Reveal(ItemDrop.ItemData item)
        {
            if (item != null)
                Write(item, FavKnownKey, "1");
        }

        /// <summary>
        /// Keeps the current favourite while it is still edible. Otherwise it clears the revealed
        /// flag and the hint count and picks a random edible food, with Random.Range's exclusive
        /// upper bound covering every index. With no edible foods, nothing changes.
        /// </summary>
        private static void RollFav(ItemDrop.ItemData item, bool munin)
        {
            if (item == null || ObjectDB.instance == null)
                return;
            var edible = Trust.EdibleFoods(munin, item);
            if (edible.Count == 0)
                return;
            var cur = FavOf(item);
            if (!string.IsNullOrEmpty(cur))
            {
                foreach (var f in edible)
                {
                    if (f.Prefab == cur)
                        return;
                }
                Write(item, FavKnownKey, "0");
                Write(item, FavHintKey, "0");
            }
            Write(item, FavKey, edible[Random.Range(0, edible.Count)].Prefab);
        }

        /// <summary>
        /// Re-rolls first, so the result is always a currently edible food, or null.
        /// </summary>
        internal static Trust.Food FavFood(ItemDrop.ItemData item, bool munin)
        {
            RollFav(item, munin);
            var fav = FavOf(item);
            if (string.IsNullOrEmpty(fav))
                return null;
            foreach (var f in Trust.EdibleFoods(munin, item))
            {
                if (f.Prefab == fav)
                    return f;
            }
            return null;
        }

        /// <summary>
        /// Shows the favourite by name once revealed; otherwise it shows clues by hint count. The
        /// non-munin raven gives kind at 1, place at 2 and first letter at 3; munin skips kind,
        /// giving place at 1 and letter at 2.
        /// </summary>
        internal static string FavLine(ItemDrop.ItemData item, bool munin)
        {
            var f = FavFood(item, munin);
            if (f == null)
                return "";
            if (FavKnown(item))
                return Lang.F("Улюблена їжа: <color=#FFD54F>★ {0}</color>", f.Name);
            int h = Hints(item);
            var ps = new List<string>();
            if (!munin && h >= 1)
                ps.Add(Lang.T(KindOf(f.Prefab)));
            if (h >= (munin ? 1 : 2))
                ps.Add(ClassWords[Mathf.Clamp(f.Class, 1, 5)]);
            if (h >= (munin ? 2 : 3))
                ps.Add(Lang.F("на «{0}»", First(f.Name)));
            return Lang.F("Улюблена їжа: <color=#FFD54F>???</color>{0}",
                ps.Count > 0 ? " <color=#9a9a9a>(" + string.Join(", ", ps.ToArray()) + ")</color>" : "");
        }

        private static int Hints(ItemDrop.ItemData item)
        {
            int h;
            return int.TryParse(Read(item, FavHintKey), out h) ? h : 0;
        }

        /// <summary>
        /// Index 0 is empty so the class number indexes directly; callers clamp the class to 1–5.
        /// </summary>
        private static readonly string[] ClassWordsSrc = Lang.Keys(
            "",
            "щось просте, з початку шляху",
            "щось із темного лісу",
            "щось із холодних чи мокрих країв",
            "щось із далеких земель",
            "щось із самого краю світу");
        private static string[] ClassWords { get { return Lang.Arr(ClassWordsSrc); } }

        /// <summary>
        /// Checks run in order, so a "Mushroom…" name never reaches the berry test; anything
        /// unmatched counts as meat.
        /// </summary>
        private static string KindOf(string prefab)
        {
            if (prefab == null)
                return "щось";
            if (prefab.StartsWith("Fish")) return "рибне";
            if (prefab.StartsWith("Mushroom")) return "грибне";
            if (prefab == "Honey") return "солодке";
            if (prefab.EndsWith("berry") || prefab.EndsWith("berries") ||
                prefab.EndsWith("Berries")) return "ягідне";
            return "м'ясне";
        }

        /// <summary>
        /// Only the first character, upper-cased; an empty name gives "?".
        /// </summary>
        private static string First(string name)
        {
            return string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// Passes key/value pairs to the composer through the shared Composer.Extra dictionary, and
        /// a trailing unpaired value is dropped. The finally block clears the pairs even if
        /// composing throws, so they never carry over into another line. Returns null when no
        /// plugin instance exists.
        /// </summary>
        internal static string Say(Player p, bool munin, string tag,
                                   params string[] values)
        {
            if (Plugin.Instance == null)
                return null;
            var extra = Composer.Extra;
            extra.Clear();
            for (int i = 0; i + 1 < values.Length; i += 2)
                extra[values[i]] = values[i + 1];
            try
            {
                return Plugin.Instance.ComposeTagged(p, munin, tag);
            }
            finally
            {
                extra.Clear();
            }
        }

        private static string Coins(int n)
        {
            return Lang.N(n, "");
        }

        /// <summary>
        /// Uses the stored hint count before the increment, so the first call gives hint 0. Once
        /// the cap (2 for munin, 3 otherwise) is reached, it repeats the last hint without writing.
        /// Returns null when the favourite is unknown or already revealed.
        /// </summary>
        internal static string Hint(Player p, ItemDrop.ItemData item, bool munin)
        {
            var f = FavFood(item, munin);
            if (f == null || FavKnown(item))
                return null;
            int h = Hints(item);
            int cap = munin ? 2 : 3;
            if (h >= cap)
                h = cap - 1;
            else
                Write(item, FavHintKey, (h + 1).ToString());
            string cls = ClassWords[Mathf.Clamp(f.Class, 1, 5)];
            string tag = munin
                ? (h == 0 ? "fav_hint_place" : "fav_hint_letter")
                : (h == 0 ? "fav_hint_kind" : h == 1 ? "fav_hint_place" : "fav_hint_letter");
            // A composed line, when available, takes precedence over the built-in fallback pairs
            // below.
            var said = Say(p, munin, tag,
                "kind", Gen(KindOf(f.Prefab)), "place", cls, "letter", First(f.Name));
            if (!string.IsNullOrEmpty(said))
                return said;
            if (!munin)
            {
                if (h == 0)
                    return Pick(
                        Lang.F("Знаєш, чого мені хочеться? Чогось {0}. Це підказка, якщо що.",
                                 Gen(KindOf(f.Prefab))),
                        Lang.F("Не те щоб я натякав, але зараз би щось {0}. Отак.",
                                 Lang.T(KindOf(f.Prefab))));
                if (h == 1)
                    return Pick(
                        Lang.F("Моя улюблена їжа — {0}. Більше не скажу. Ну, може, згодом.", cls),
                        Lang.F("Підказка друга: шукай {0}. Я ж не можу все за тебе.", cls));
                return Pick(
                    Lang.F("Гаразд, востаннє: назва на «{0}». Далі сам{{|а}}.", First(f.Name)),
                    Lang.F("Усе, здаюся: на «{0}». Принесеш — побачиш, яким я буваю вдячним.", First(f.Name)));
            }
            if (h == 0)
                return Pick(
                    Lang.F("Є одне м'ясо, за яке я б тебе навіть похвалив. Шукай {0}.", cls),
                    Lang.F("Хочеш знати, що я люблю? М'ясо. А саме — {0}. Шукай, ледащо.", cls));
            return Pick(
                Lang.F("Добре, тупице, підкажу: на «{0}». Тепер навіть ти знайдеш.", First(f.Name)),
                Lang.F("На «{0}». Принесеш — я, може, навіть не клюну тебе тиждень.", First(f.Name)));
        }

        /// <summary>
        /// Maps each kind word to its genitive form for "something of" phrases; meat and any other
        /// kind fall to the default.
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
        /// Even odds between the two lines.
        /// </summary>
        private static string Pick(string a, string b)
        {
            return UnityEngine.Random.value < 0.5f ? a : b;
        }

        /// <summary>
        /// first selects the reveal line over the repeat line; a composed line replaces the
        /// fallbacks.
        /// </summary>
        internal static string FavLineSaid(Player p, bool munin, bool first, string food)
        {
            var said = Say(p, munin, first ? "fav_first" : "fav_again", "food", food);
            if (!string.IsNullOrEmpty(said))
                return said;
            if (first)
                return munin
                    ? Pick(Lang.T("О! ОЦЕ інша справа. Запам'ятай, що ти мені да{в|ла}, бо вдруге підказувати не буду."),
                           Lang.T("Нарешті щось путнє! Ось це я люблю. Не кажи нікому, що я радів."))
                    : Pick(Lang.T("Це ж моя улюблена! Ти вгада{в|ла}... чи підслуха{в|ла}? Байдуже. Дякую!"),
                           Lang.T("Ох. Оце смак. Тепер ти знаєш мою таємницю — бережи її."));
            return munin
                ? Pick(Lang.T("Моє улюблене. Цього разу не клюну. Мабуть."),
                       Lang.T("Ось це я поважаю. Давай ще колись."))
                : Pick(Lang.T("Улюблене! Ти мене розбещуєш. Продовжуй."),
                       Lang.T("Знову моє улюблене. Ти найкращ{ий|а} з людей. Ну, з тих, кого я знаю."));
        }

        internal static string StuffedSaid(Player p, bool munin)
        {
            var said = Say(p, munin, "stuffed");
            if (!string.IsNullOrEmpty(said))
                return said;
            return munin
                ? Pick(Lang.T("Уф. Більше не лізе. Я тепер не ворон, а бочка."),
                       Lang.T("Нажерся. Нікуди не полечу, не проси."))
                : Pick(Lang.T("Ох, я об'ївся. Літати сьогодні буду хіба що в думках."),
                       Lang.T("Досить. Ще ложку — і я впаду з твого плеча."));
        }

        /// <summary>
        /// Per-raven steal timer (−1 means not yet armed) and whether the one-time warning has been
        /// given; _corpseAt is the time of the last corpse meal.
        /// </summary>
        private static readonly float[] NextSteal = { -1f, -1f };
        private static readonly bool[] Warned = { false, false };
        private static float _corpseAt = -999f;

        /// <summary>
        /// Runs every tick. The first hungry tick only arms the timer, at half the normal interval
        /// (StealMinutes × 30 s). Leaving the hungry zones, or becoming inactive, a stranger or
        /// away, disarms it and clears the warning.
        /// </summary>
        private static void Steal(Player p, bool munin, ItemDrop.ItemData item)
        {
            int pi = munin ? 1 : 0;
            if (Zone(item) > Hungry || !Trust.Active(item) || Trust.Stranger(item, p) || Trust.Away(item))
            {
                NextSteal[pi] = -1f;
                Warned[pi] = false;
                return;
            }
            if (NextSteal[pi] < 0f)
            {
                NextSteal[pi] = Time.time + StealMinutes * 30f * GearFx.StealWaitMul(item);
                return;
            }
            if (Time.time < NextSteal[pi])
                return;
            string note;
            // Off the shoulder it returns without rescheduling, so it retries on the next tick.
            if (RavenSkills.OffShoulder(p, munin, out note))
                return;
            if (RavenSkills.Hushed(p))
            {
                NextSteal[pi] = Time.time + HungryAt;
                return;
            }
            int ti = Tone.TierOf(Trust.Level(item));
            // At tier 3 and above the raven warns once and gives 60 s before the actual theft.
            if (ti >= 3 && !Warned[pi])
            {
                Warned[pi] = true;
                NextSteal[pi] = Time.time + 60f;
                var w = Say(p, munin, "steal_warn");
                RavenSkills.SayFromShoulder(p, munin,
                    !string.IsNullOrEmpty(w) ? w : (munin
                        ? Lang.T("Даю тобі хвилину. Потім сам полізу в сумку.")
                        : Lang.T("Я дуже голодний. Ще хвилина — і я візьму сам, вибач наперед.")));
                return;
            }
            // Reschedules before taking anything, so a theft that finds no food still waits a full
            // interval.
            NextSteal[pi] = Time.time + Mathf.Max(1f, StealMinutes) * 60f * GearFx.StealWaitMul(item);
            Warned[pi] = false;
            string who = Plugin.RavenName(munin);
            var f = StealPick(p, munin, ti);
            string said = null;
            if (f != null)
            {
                // Fill comes from the first food only and is added once, although 2 or 3 items are
                // taken; the favourite bonus here does not require the favourite to be revealed.
                bool fav = IsFav(item, f.Prefab);
                float fill = FillOf(f, fav);
                int left = UnityEngine.Random.Range(2, 4);
                var order = new List<string>();
                var per = new Dictionary<string, int>();
                while (f != null && left > 0)
                {
                    p.GetInventory().RemoveItem(Trust.FindName(p, f.Prefab), 1);
                    int n;
                    if (!per.TryGetValue(f.Name, out n))
                        order.Add(f.Name);
                    per[f.Name] = n + 1;
                    // Each further item is re-picked from what is left, so one food can repeat and
                    // shows as "name ×n".
                    f = left > 1 ? StealPick(p, munin, ti) : null;
                    left--;
                }
                var parts = new List<string>();
                foreach (var k in order)
                    parts.Add(per[k] > 1 ? k + " ×" + per[k] : k);
                var what = string.Join(", ", parts.ToArray());
                Change(item, fill);
                p.Message(MessageHud.MessageType.TopLeft,
                    Lang.F("{0} поцупив із сумки: {1} (ситість +{2}, довіри — ні)", who, what, Mathf.RoundToInt(fill)));
                said = Say(p, munin, "steal_food", "food", what);
                if (string.IsNullOrEmpty(said))
                    said = munin
                            ? Pick(Lang.T("Сам узяв. Чекати на тебе — здохнеш."), Lang.T("Не дивись так. Ти мене не годува{в|ла} — я сам себе нагодував."))
                            : Pick(Lang.T("Пробач, я взяв трохи. Ти, здається, забу{в|ла} про мене."), Lang.T("Я позичив у тебе з сумки. Неповернення гарантую."));
            }
            // The coin roll happens even when no food was taken, and either kind of theft reports
            // to Nicks.
            int coins = UnityEngine.Random.value * 100f < CoinChance ? TakeCoins(p) : 0;
            if (f != null || coins > 0)
                Nicks.OnTheft(p, munin);
            if (coins > 0)
            {
                // Checked after TakeCoins, so zero means the player's last coins were taken.
                bool all = Trust.Have(p, "Coins") == 0;
                p.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} забрав {1}", who, Coins(coins)));
                said = Say(p, munin, all ? "steal_coins_all" : "steal_coins", "coins", Coins(coins));
                if (string.IsNullOrEmpty(said))
                    said = all
                        ? (munin
                            ? Lang.F("Забрав усе, що було: {0}. Злидар. Куплю собі м'яса, раз ти не годуєш.", Coins(coins))
                            : Lang.F("Узяв {0}. Усі, що були. Куплю собі поїсти, раз ти не годуєш.", Coins(coins)))
                        : (munin ? Lang.F("{0} — мої. На жратву. Бо від тебе не дочекаєшся.", Coins(coins))
                                 : Lang.F("Забрав собі {0}. Куплю на них їжі в торговця. Ну, колись.", Coins(coins)));
            }
            // Nothing was taken, so no caw and no line.
            if (said == null)
                return;
            ScreamFx.Caw(p, munin, munin ? 0.85f : 1.3f, 0.5f);
            RavenSkills.SayFromShoulder(p, munin, said);
        }

        /// <summary>
        /// Sorts owned edible foods by ascending points; tier 1 or below takes the most valuable,
        /// tier 2 a random one, and tier 3 and above the cheapest.
        /// </summary>
        private static Trust.Food StealPick(Player p, bool munin, int tier)
        {
            var have = new List<Trust.Food>();
            foreach (var f in Trust.EdibleFoods(munin, Trust.Worn(munin)))
            {
                if (Trust.Have(p, f.Prefab) > 0)
                    have.Add(f);
            }
            if (have.Count == 0)
                return null;
            have.Sort(delegate(Trust.Food a, Trust.Food b) { return a.Points.CompareTo(b.Points); });
            if (tier <= 1)
                return have[have.Count - 1];
            if (tier == 2)
                return have[UnityEngine.Random.Range(0, have.Count)];
            return have[0];
        }

        /// <summary>
        /// Takes at most CoinTake and returns the count removed, or 0 when the player has none.
        /// </summary>
        private static int TakeCoins(Player p)
        {
            int n = Mathf.Min(CoinTake, Trust.Have(p, "Coins"));
            if (n <= 0)
                return 0;
            p.GetInventory().RemoveItem(Trust.FindName(p, "Coins"), n);
            return n;
        }

        /// <summary>
        /// Only munin, only when the value is at or below AskAt, at most once per 60 s, with
        /// CorpseChance percent odds. Being off the shoulder returns before the cooldown is set, so
        /// the next kill can still count.
        /// </summary>
        internal static void OnKill()
        {
            var p = Player.m_localPlayer;
            var item = Trust.Worn(true);
            if (p == null || !Draining(item) || Trust.Away(item) || Zone(item) > Empty)
                return;
            if (Time.time - _corpseAt < 60f || UnityEngine.Random.value * 100f >= CorpseChance)
                return;
            string note;
            if (RavenSkills.OffShoulder(p, true, out note))
                return;
            _corpseAt = Time.time;
            Change(item, CorpseFill);
            p.Message(MessageHud.MessageType.TopLeft, Lang.F("Мунін поклював здобич: ситість +{0}", Mathf.RoundToInt(CorpseFill)));
            var said = Say(p, true, "corpse");
            RavenSkills.SayFromShoulder(p, true,
                !string.IsNullOrEmpty(said) ? said : Pick(Lang.T("Поклював трохи. Свіженьке. Не дякуй."),
                                 Lang.T("Ням. Хоч хтось тут мене годує — ці трупи.")));
        }

        /// <summary>
        /// Per-raven time of the next allowed sync and which item was last synced.
        /// </summary>
        private static readonly float[] NextSync = { 0f, 0f };
        private static readonly ItemDrop.ItemData[] SyncItem = { null, null };

        /// <summary>
        /// Called each frame per worn raven: rolls the favourite while draining, syncs at most
        /// every SyncSeconds, converts starving time into trust loss, then runs the steal check.
        /// </summary>
        internal static void Tick(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (item == null)
                return;
            int pi = munin ? 1 : 0;
            bool drain = Draining(item);
            if (drain)
                RollFav(item, munin);
            // Skips the sync only for the same item inside the current five-second window; a new
            // item, or a Time.time outside [NextSync − 5, NextSync), forces an immediate sync.
            if (!(ReferenceEquals(SyncItem[pi], item) && Time.time < NextSync[pi] &&
                  Time.time >= NextSync[pi] - SyncSeconds))
            {
                SyncItem[pi] = item;
                NextSync[pi] = Time.time + SyncSeconds;
                float melt = Sync(item);
                // melt is game seconds spent at zero, so the loss is HungryLossPerDay scaled to
                // that fraction of a day.
                if (melt > 0f && drain)
                    Trust.Melt(item, Trust.HungryLossPerDay * melt / Power.GameDaySeconds());
            }
            if (p != null)
                Steal(p, munin, item);
        }

        /// <summary>
        /// Clears all static per-session state; the zone cache needs only its frames reset to
        /// become stale.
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
        /// Ten segments of two bars each; for example, 47 rounds to 5 lit segments.
        /// Mathf.RoundToInt rounds halves to even, so 45 lights 4.
        /// </summary>
        internal static string Scale(ItemDrop.ItemData item)
        {
            float v = Value(item);
            int fill = Mathf.Clamp(Mathf.RoundToInt(v / 10f), 0, 10);
            var c = ZoneHexOf(item);
            return "<b><color=" + c + ">" + new string('|', fill * 2) +
                   "</color><color=#555555>" + new string('|', (10 - fill) * 2) + "</color></b> " +
                   Mathf.RoundToInt(v) + " · <color=" + c + ">" + ZoneWord(item) + "</color>";
        }

        /// <summary>
        /// Describes each zone with its live tunable values; the Starving text pulls its peck and
        /// melt figures from Trust.
        /// </summary>
        internal static string ZoneText(int z)
        {
            switch (z)
            {
                case Starving:
                    return Lang.F("Голодує (0): дари коштують ×{0} сили, сила не набирається, сидить понурий, удар −{1}%, раз на {2} хв клює тебе на {3} здоров'я, довіра тане на {4} за добу, краде їжу й монети.", Num(StarveCostMul), RavenAbilities.R(Trust.StarveStrikePct), RavenAbilities.R(Trust.StarvePeckMinutes), RavenAbilities.R(Trust.StarvePeckDamage), RavenAbilities.R(Trust.HungryLossPerDay));
                case Hungry:
                    return Lang.F("Голодний (1–{0}): дари коштують ×{1} сили, сила не набирається, раз на {2} хв краде 2–3 шматки їжі із сумки (а наїдається, як з одного), іноді й монети (до {3}).", RavenAbilities.R(HungryAt), Num(HungryCostMul), RavenAbilities.R(StealMinutes), CoinTake);
                case Empty:
                    return Lang.F("Просить їсти ({0}–{1}): усе як завжди, але нагадує про себе. Їжа зараз дає найбільше довіри.", RavenAbilities.R(HungryAt + 1f), RavenAbilities.R(AskAt));
                case Fed:
                    return Lang.F("Ситий ({0}–{1}): сила набирається на {2}% швидше. Найкращий стан.", RavenAbilities.R(AskAt + 1f), RavenAbilities.R(StuffedAt), RavenAbilities.R((FedGainMul - 1f) * 100f));
                default:
                    return Lang.F("Об'ївся ({0}–100): лінивий — не відлітає погуляти, удар −{1}%.", RavenAbilities.R(StuffedAt + 1f), RavenAbilities.R(StuffedStrikePct));
            }
        }
    }
}
