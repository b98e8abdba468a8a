/*
 * Keeps a trust counter and rank for each of the two ravens in the worn item's custom data, and
 * drives the upkeep that depends on them. Deeds, talk, orders and meals all reach the counter
 * through DeedFor or Add, each limited by a day-stamped tally on the item, and the counter is
 * clamped to the current level's need. A full counter waits for Ritual, which takes boss trophies
 * near a BossStone, raises the level and stamps a leave time. Tick runs once per call for each
 * side: Wander turns that stamp into an away timer and later announces the return, while Peck and
 * Starve hurt the wearer on timers. Static two-slot arrays, with 0 for Hugin and 1 for Munin, hold
 * per-side timers and caches across calls, and the parsed food and trophy lists are cached until
 * their config string or the ObjectDB instance changes.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Globalization;

namespace WeldaVex
{
    /// <summary>
    /// Trust. Deeds, meals, talk and followed orders fill a raven's counter;
    /// a full counter and the right boss trophy hung at its stone raise him
    /// one rank in a rite. The count lives on the item.
    /// </summary>
    internal static class Trust
    {
        /// <summary>
        /// Overrides the worn raven's level for abilities while above zero.
        /// </summary>
        internal static int LevelAs = 0;

        /// <summary>
        /// Rank and counter live as strings in the item's m_customData, so they travel with the
        /// item from player to player; points are written in invariant culture so they parse the
        /// same on every locale.
        /// </summary>
        private const string LevelKey = "RavenWatch_trustLevel";
        private const string PointsKey = "RavenWatch_trust";

        /// <summary>
        /// Each daily tally is a pair: the game day last written and the amount earned on it.
        /// DeedFor only counts the stored amount while that day is not behind the current one.
        /// </summary>
        private const string DeedDayKey = "RavenWatch_deedDay";
        private const string DeedKey = "RavenWatch_deedToday";
        /// <summary>
        /// Seconds of world time between a finished rite and the departure; Ritual stores WorldNow
        /// plus this under LeaveKey and Wander acts on it once it passes.
        /// </summary>
        private const float RitualLeaveDelay = 7f;
        private const string LeaveKey = "RavenWatch_leaveAt";

        /// <summary>
        /// Tag for why he is absent. This code reads "ritual", "errand" and "post", writes "ritual"
        /// and "shy", and Wander removes it after he returns, using it to choose the homecoming
        /// message.
        /// </summary>
        private const string AwayWhyKey = "RavenWatch_awayWhy";

        // ---------------- rituals and being away ----------------
        //
        // A rite is a little departure: right after it the raven goes to Odin
        // and comes back on his own later.

        private const string AwayKey = "RavenWatch_awayUntil";
        /// <summary>
        /// World time of the next wander roll. A missing or unparsable value reads as 0, which
        /// makes Wander schedule a roll without rolling.
        /// </summary>
        private const string WanderKey = "RavenWatch_wanderCheck";

        /// <summary>
        /// Flag names set on the player through NetFlag while that side's raven is starving and
        /// present; Tick clears them when nothing is worn on that side.
        /// </summary>
        internal const string StarveKeyH = "RavenWatch_StarveH";
        internal const string StarveKeyM = "RavenWatch_StarveM";

        /// <summary>
        /// The food tally is also stamped with the world UID, so a ration spent in one world does
        /// not count against the same day in another world.
        /// </summary>
        private const string FoodWorldKey = "RavenWatch_foodWorld";
        private const string FoodDayKey = "RavenWatch_foodDay";
        private const string FoodKey = "RavenWatch_foodToday";
        private const string TalkDayKey = "RavenWatch_talkDay";
        private const string TalkKey = "RavenWatch_talkToday";
        private const string OrderDayKey = "RavenWatch_orderDay";
        private const string OrderKey = "RavenWatch_orderToday";

        /// <summary>
        /// OwnerKey holds the owner's player ID as text and OwnerNameKey the name at binding time,
        /// both on the item. BondedKey is written to the player's own m_customData instead.
        /// </summary>
        private const string OwnerKey = "RavenWatch_owner";
        private const string OwnerNameKey = "RavenWatch_ownerName";
        private const string BondedKey = "RavenWatch_bonded";

        /// <summary>One food, as the wheel sees it.</summary>
        internal sealed class Food
        {
            /// <summary>
            /// Prefab and Points come from the config string; Class comes from Satiety.ClassOf and
            /// can be corrected by a third config field; Fill follows from Class; Name is the
            /// localized display name when Localization is up.
            /// </summary>
            public string Prefab;
            public int Points;
            public string Name;
            public int Class;
            public float Fill;
        }

        /// <summary>
        /// Per-side cache of the parsed food lists. Foods reuses an entry only while the config
        /// string and the ObjectDB instance still match what was recorded here.
        /// </summary>
        private static readonly List<Food>[] _foods = new List<Food>[2];
        private static readonly string[] _foodsFrom = new string[2];
        private static readonly ObjectDB[] _foodsDb = new ObjectDB[2];

        // One rung of the ladder: which trophy and how many.
        internal sealed class Step
        {
            public string Prefab;
            public int Count;
            public string Name;
        }
        /// <summary>
        /// Same caching scheme as the foods: the rung list is rebuilt when Heads changes or a new
        /// ObjectDB instance appears.
        /// </summary>
        private static List<Step> _steps;
        private static string _stepsFrom;
        private static ObjectDB _stepsDb;

        /// <summary>
        /// Scene scan of boss stones and the unscaled time it was taken; -1 forces the first scan.
        /// _watchAt is the Time.time before which WatchStones does nothing.
        /// </summary>
        private static BossStone[] _stones;
        private static float _stonesAt = -1f;
        private static float _watchAt;

        /// <summary>
        /// Prefix for per-trophy "1"/"0" flags kept on the player, recording whether that trophy
        /// was last seen hung on its stone.
        /// </summary>
        private const string HungPrefix = "RavenWatch_Hung_";

        /// <summary>
        /// Strength runs from MinStrength at level 1 to MaxStrength at the top level. Need for
        /// level lv is PerLevelPoints times lv, so level 3 needs 300 points.
        /// </summary>
        internal static float MinStrength = 100f;
        internal static float MaxStrength = 300f;
        internal static float PerLevelPoints = 100f;

        // ---------------- deeds (passive trust) ----------------
        //
        // A deed is split: the side it belongs to earns DeedOwnShare,
        // the other raven DeedOtherShare.

        internal static float DeedOwnShare = 0.5f;
        /// <summary>
        /// With the shares above, a deed of 10 on Hugin's side offers 5 to Hugin and 3.5 to Munin,
        /// each then cut by his own DeedDailyCap tally in DeedFor.
        /// </summary>
        internal static float DeedOtherShare = 0.35f;
        internal static float DeedDailyCap = 40f;

        /// <summary>
        /// DeathLoss is a flat amount scaled by GearFx.DeathMul; TakeOffLoss is a fraction of Need,
        /// so removing a level 2 raven needing 200 costs 60 points.
        /// </summary>
        internal static float DeathLoss = 20f;
        internal static float TakeOffLoss = 0.3f;
        internal static float HungryLossPerDay = 10f;

        // The awakening rite. Every rise asks for a named boss head, and it has
        // to be hung at the boss's own stone before the raven accepts.
        // "Name:count,name:count" — trophy prefab names.
        internal const string OldHeads = "TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3";
        internal const string ThreeHeads = "TrophyEikthyr:3,TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3";
        /// <summary>
        /// Steps parses this string: each valid entry is one rung and the count of rungs is
        /// MaxLevel. Entry lv names the trophy and count needed to go from level lv to lv+1, so
        /// entry 0 is what wakes a sleeping raven.
        /// </summary>
        internal static string Heads = "TrophyEikthyr:2,TrophyTheElder:2,TrophyBonemass:2,TrophyDragonQueen:2,TrophyGoblinKing:2,TrophySeekerQueen:2,TrophyFader:2";
        /// <summary>
        /// Radius around a BossStone in which a rite counts and stones are watched; StoneFor
        /// searches five units further.
        /// </summary>
        internal static float RitualRange = 25f;

        // After a rite the raven flies to Odin and comes back on his own.
        internal static float WakeAwaySeconds = 60f;
        /// <summary>
        /// A post-rite absence lasts RitualAwaySeconds, except when the rite just took him to level
        /// 1, which uses WakeAwaySeconds. WanderCheckMinutes is the gap between wander rolls.
        /// </summary>
        internal static float RitualAwaySeconds = 1800f;
        internal static float WanderCheckMinutes = 10f;

        // Chance to fly off for a while, checked every WanderCheckMinutes.
        // Index = level - 1; later ranks simply stop rolling.
        internal static float[] WanderChance = new float[] { 0.45f, 0.15f };
        /// <summary>
        /// Bounds of a shy absence in minutes, per level index. Wander orders each pair with Min
        /// and Max, so swapped values still give a valid range. FreeRetrySeconds is the wait when a
        /// roll is due but leaving is not allowed.
        /// </summary>
        internal static float[] WanderMinMinutes = new float[] { 3f, 2f };
        internal static float[] WanderMaxMinutes = new float[] { 6f, 4f };
        internal static float FreeRetrySeconds = 60f;

        // "Prefab:Points" or "Prefab:Points:Class".
        internal static string HuginFoods = "Raspberry:5,Blueberries:6,Cloudberry:10,Honey:8,Mushroom:5,MushroomYellow:8,MushroomBlue:12,MushroomJotunPuffs:12,MushroomMagecap:14,Fish1:6,Fish2:8,Fish5:10,Fish4_cave:12,Fish6:12,Fish7:12,Fish8:12,Fish9:14,Fish10:14,Fish11:16,Fish12:16";
        /// <summary>
        /// Parsed by Foods the same way as HuginFoods; entries whose prefab is not in ObjectDB are
        /// dropped from the list.
        /// </summary>
        internal static string MuninFoods = "RawMeat:5,DeerMeat:6,NeckTail:5,WolfMeat:10,LoxMeat:12,SerpentMeat:14,HareMeat:12,ChickenMeat:12,BugMeat:14,AsksvinMeat:16,VoltureMeat:16,BoneMawSerpentMeat:16";

        /// <summary>
        /// Rank names are registered as language keys and read back through Lang.Arr on every
        /// access, so the shown rank follows the current language. Index 0 is the sleeping rank.
        /// </summary>
        private static readonly string[] HuginRanksSrc = Lang.Keys(new[] { "Чужий", "Насторожений", "Придивляється", "Знайомий", "Супутник", "Довірений", "Побратим", "Око Одіна" });
        private static readonly string[] MuninRanksSrc = Lang.Keys(new[] { "Чужий", "Терпить тебе", "Бурчить менше", "Майже свій", "Бойовий кум", "Кровний брат", "Кат твоїх ворогів", "Пам'ять Одіна" });
        private static string[] HuginRanks { get { return Lang.Arr(HuginRanksSrc); } }
        private static string[] MuninRanks { get { return Lang.Arr(MuninRanksSrc); } }
        /// <summary>
        /// MaxLevel is derived from Heads, so editing Heads changes the top rank, and Level clamps
        /// stored values to it.
        /// </summary>
        internal static int MaxLevel { get { return Steps().Count; } }

        /// <summary>
        /// A stranger wearing an awake raven is pecked for PeckDamage every PeckMinutes. NextPeck
        /// and PeckItem hold that timer and the item it was started for, per side.
        /// </summary>
        internal static float PeckMinutes = 1f;
        internal static float PeckDamage = 10f;
        private static readonly float[] NextPeck = new float[2];
        private static readonly ItemDrop.ItemData[] PeckItem = new ItemDrop.ItemData[2];

        internal static float StarveStrikePct = 50f;
        /// <summary>
        /// Starve waits StarvePeckMinutes between pecks, never less than 60 seconds once a peck
        /// lands, and deals StarvePeckDamage.
        /// </summary>
        internal static float StarvePeckMinutes = 30f;
        internal static float StarvePeckDamage = 10f;
        /// <summary>
        /// StarveItem records which item the starve timer belongs to, so swapping items restarts
        /// the full delay. LastStarveLine stops the same fallback line twice in a row; -1 means
        /// none yet.
        /// </summary>
        private static readonly ItemDrop.ItemData[] StarveItem = new ItemDrop.ItemData[2];
        private static readonly float[] NextStarvePeck = new float[2];
        private static readonly int[] LastStarveLine = new int[] { -1, -1 };

        /// <summary>
        /// Fallback lines for a starve peck, used when Satiety.Say returns nothing; stored as keys
        /// and read through Lang.Pool.
        /// </summary>
        private static readonly string[] HuginStarveLinesSrc = Lang.Keys(new[] {
            "Це тобі за порожній живіт. Ворони пам'ятають, хто їх годує.",
            "Дзьоб — то нагадування. Я голодний, якщо ти раптом забу{в|ла}.",
            "Ти сьогодні ї{в|ла}? А я ні. Ось і рахуйся.",
            "Мудрість натщесерце гірчить. І дзьобає.",
            "Одін своїх воронів годував. Просто кажу.",
            "Клюю не зі зла — з голоду. Зміниш одне, минеться й друге.",
            "Жменька ягід — і я знову чемний. Домовились?",
            "Голодний розум погано радить. І боляче клює."});
        private static readonly string[] MuninStarveLinesSrc = Lang.Keys(new[] {
            "На тобі, жмот! Це за те, шо я досі не жрав.",
            "Сам жереш, а мені шо? Кістку хоч кинь, скнаро, бля!",
            "Нагодуєш — перестану. Не нагодуєш — ше дам. Все чесно.",
            "Я тобі шо, прикраса на плечі? Я ЖЕРТИ хочу, курва!",
            "Ше раз забудеш — виклюю шось важливіше за вухо. Вкурив?",
            "Голодний ворон — злий ворон. А я, бля, дуже голодний ворон.",
            "Оце за вчора. А завтра буде за сьодні, якшо нічо не даси.",
            "Шлунок пустий, терпець теж. На, тримай, сука!"});
        private static string[] HuginStarveLines { get { return Lang.Pool(HuginStarveLinesSrc); } }
        private static string[] MuninStarveLines { get { return Lang.Pool(MuninStarveLinesSrc); } }

        /// <summary>
        /// OrderPeck fires only while SettledLevel is below OrderPeckBelow, and at most once per
        /// OrderPeckGap seconds for each side.
        /// </summary>
        internal static float OrderPeckBelow = 6f;
        internal static float OrderPeckGap = 10f;
        private static readonly float[] NextOrderPeck = new float[2];

        // Trust a day's meals can buy.
        internal static float FoodDailyCap = 24f;

        // Talk is cheaper than feeding, and kept in the same units as deeds.
        internal static float TalkTrust = 1f;
        /// <summary>
        /// Talk gives TalkTrust per call, up to TalkDailyCap a day, counted by Together on top of
        /// the deed tally.
        /// </summary>
        internal static float TalkDailyCap = 10f;

        /// <summary>
        /// Orders work the same way as talk, with their own tally keys and a lower daily cap.
        /// </summary>
        internal static float OrderTrust = 1f;
        internal static float OrderDailyCap = 8f;

        /// <summary>
        /// Time.time before which Bonded skips its inventory and shelf scan.
        /// </summary>
        private static float _bondedLook;

        /// <summary>
        /// Returns null for a null item, a missing dictionary or a missing key; callers rely on
        /// that null making TryParse fail and taking their default.
        /// </summary>
        private static string Read(ItemDrop.ItemData item, string key)
        {
            string v;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(key, out v))
                return null;
            return v;
        }

        /// <summary>
        /// Creates the dictionary on first write; the item itself must not be null.
        /// </summary>
        private static void Write(ItemDrop.ItemData item, string key, string v)
        {
            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();
            item.m_customData[key] = v;
        }

        // Rank 0 is a deliberate state: it lasts until the first rite.
        internal static int Level(ItemDrop.ItemData item)
        {
            // A missing or unparsable level reads as 1, so an item never passed through InitNew
            // counts as awake; InitNew writes "0" to make a new raven sleep.
            int v;
            if (!Int32.TryParse(Read(item, LevelKey), out v))
                return 1;
            return Mathf.Clamp(v, 0, MaxLevel);
        }

        /// <summary>
        /// Missing or unparsable points read as 0, and negative stored values are raised to 0.
        /// </summary>
        internal static float Points(ItemDrop.ItemData item)
        {
            float v;
            if (!Single.TryParse(Read(item, PointsKey), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return 0f;
            return Mathf.Max(0f, v);
        }

        // Points needed toward the next rite.
        internal static float Need(ItemDrop.ItemData item)
        {
            // Need is zero at level 0 and at the top, which is how Add, DeedFor and SetPoints keep
            // the counter empty in those states.
            int lv = Level(item);
            if (lv <= 0 || lv >= MaxLevel)
                return 0f;
            return PerLevelPoints * lv;
        }

        /// <summary>
        /// Level 0 means asleep, so only items at level 1 or more count as active.
        /// </summary>
        internal static bool Active(ItemDrop.ItemData item)
        {
            return item != null && Level(item) >= 1;
        }

        // Ready for the rite: the counter is full (a sleeping raven always is).
        internal static bool Full(ItemDrop.ItemData item)
        {
            // The top rank is never full because no rite remains; a sleeping raven is always full,
            // so waking him needs only the trophies.
            int lv = Level(item);
            if (lv >= MaxLevel)
                return false;
            if (lv <= 0)
                return true;
            return Points(item) >= Need(item);
        }

        /// <summary>
        /// Writes only when no level is stored, so calling it on an existing raven keeps his rank.
        /// </summary>
        internal static void InitNew(ItemDrop.ItemData item)
        {
            if (Read(item, LevelKey) == null)
                Write(item, LevelKey, "0");
        }

        /// <summary>
        /// Clamps to [0, Need] and stores at most two decimals; with Need 0 the stored value is 0.
        /// Example: at level 2 with Need 200, asking for 250 stores "200".
        /// </summary>
        private static void SetPoints(ItemDrop.ItemData item, float v)
        {
            float need = Need(item);
            Write(item, PointsKey, Mathf.Clamp(v, 0f, need > 0f ? need : 0f).ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The level is written before the points so SetPoints clamps against the new level's need.
        /// </summary>
        internal static void SetLevel(ItemDrop.ItemData item, int level, float points)
        {
            Write(item, LevelKey, Mathf.Clamp(level, 0, MaxLevel).ToString());
            SetPoints(item, points);
        }

        // Armor per level, rounded to a whole number — 143.1999 reads like a bug.
        internal static float Strength(ItemDrop.ItemData item)
        {
            int top = Mathf.Max(1, MaxLevel - 1);
            return Mathf.Round(Trust.MinStrength + (Trust.MaxStrength - Trust.MinStrength) * Mathf.Max(0, Level(item) - 1) / top);
        }

        /// <summary>
        /// RavenItem.Worn reports both sides at once; this picks the requested one, null when that
        /// side is empty.
        /// </summary>
        internal static ItemDrop.ItemData Worn(bool munin)
        {
            ItemDrop.ItemData hugin, munin2;
            RavenItem.Worn(Player.m_localPlayer, out hugin, out munin2);
            return munin ? munin2 : hugin;
        }

        /// <summary>
        /// Out-of-range levels are clamped to the first or last rank name.
        /// </summary>
        internal static string Rank(bool munin, int level)
        {
            string[] ranks = munin ? MuninRanks : HuginRanks;
            return ranks[Mathf.Clamp(level, 0, ranks.Length - 1)];
        }

        /// <summary>
        /// Uses the stored level, not SettledLevel, so a rank raised by a rite shows at once.
        /// </summary>
        internal static string RankLine(bool munin, ItemDrop.ItemData item)
        {
            int lv = Level(item);
            string line = Lang.F("Довіра: <color=#FFD54F>{0}</color>", Rank(munin, lv));
            return line;
        }

        // What waking him takes: the count of the first head in Heads.
        internal static string WakeText()
        {
            // Count starts at 2; if the first entry has a colon, TryParse overwrites it, and a
            // non-numeric value leaves it 0.
            int count = 2;
            string first = Heads.Split(',')[0];
            int colon = first.IndexOf(':');
            if (colon > 0)
                Int32.TryParse(first.Substring(colon + 1).Trim(), out count);
            return Lang.F("{0} Ейктюра", Lang.N(count, ""));
        }

        // The level an ability actually uses: LevelAs when set, else the worn raven's.
        internal static int LevelWorn(bool munin)
        {
            // LevelAs wins whenever it is above zero; with nothing worn the level counts as 1.
            if (LevelAs > 0)
                return LevelAs;
            ItemDrop.ItemData item = Worn(munin);
            return item == null ? 1 : Level(item);
        }

        // Strength at the chosen level: atFirst at level 1, atTop at the top rank.
        internal static float Lerp(bool munin, float atFirst, float atTop)
        {
            // Lerp from level 1 to the top rank, with LevelWorn as the level.
            return LerpFrom(munin, 1, atFirst, atTop);
        }

        // The same, starting from a chosen level.
        internal static float LerpFrom(bool munin, int from, float atFirst, float atTop)
        {
            // Example with MaxLevel 7 and from 1: top is 6, so level 4 yields t = 0.5; levels
            // below from clamp to atFirst.
            int top = Mathf.Max(1, MaxLevel - from);
            return Mathf.Lerp(atFirst, atTop, Mathf.Clamp01((float)(LevelWorn(munin) - from) / top));
        }

        // A ready multiplier: 1.0 at level 1, +perLevel per level above it.
        internal static float Mul(bool munin, float perLevel)
        {
            // Example: perLevel 0.1 at level 3 gives 1.2; levels 0 and 1 both give 1.0.
            return 1f + perLevel * Mathf.Max(0, LevelWorn(munin) - 1);
        }

        // Whole seconds below two minutes, whole minutes from there on.
        internal static float RoundTime(float seconds)
        {
            // Example: 89.4 s becomes 89 s, while 150 s is 2.5 minutes, which rounds to 3 and
            // returns 180 s.
            if (seconds < 120f)
                return Mathf.Floor(seconds + 0.5f);
            return Mathf.Floor(seconds / 60f + 0.5f) * 60f;
        }

        internal static float Sooner(bool munin, float seconds)
        {
            // Scales a cooldown by CooldownMul and rounds it for display and use.
            return RoundTime(seconds * CooldownMul(munin));
        }

        internal static float CooldownMul(bool munin)
        {
            // Four percent off per level above 1, never below half. Example: level 7 gives 1 −
            // 0.24 = 0.76.
            return Mathf.Max(0.5f, 1f - 0.04f * Mathf.Max(0, LevelWorn(munin) - 1));
        }

        private static int Day()
        {
            // Without EnvMan every day reads as 0, so daily tallies stay on one shared day.
            return EnvMan.instance == null ? 0 : EnvMan.instance.GetDay();
        }

        private static void Add(ItemDrop.ItemData item, bool munin, float amount, bool tell)
        {
            Add(item, munin, amount, tell, null);
        }

        // Returns the points actually added.
        private static float Add(ItemDrop.ItemData item, bool munin, float amount, bool tell, string note)
        {
            // Nothing is added while Need is 0, that is asleep or at the top rank.
            if (item == null || amount <= 0f || Need(item) <= 0f)
                return 0f;
            // Fullness before the change is kept so the readiness message appears only on the step
            // that fills the counter.
            bool was = Full(item);
            float before = Points(item);
            SetPoints(item, before + amount);
            // Re-reading after SetPoints gives the amount that survived the clamp, which callers
            // use for their daily tallies.
            float added = Points(item) - before;
            if (note != null)
                GainNote.Trust(munin, added, note);
            if (!was && Full(item))
            {
                if (tell && Player.m_localPlayer != null)
                    RavenMsg.Center(Player.m_localPlayer, munin
                        ? Lang.T("Мунін готовий, як ніколи.\nТягни трофеї до каменів, не барись.")
                        : Lang.T("Хугін довіряє тобі повністю.\nЧас для ритуалу біля каменів."), 1);
            }
            return added;
        }

        // ---------------- binding ----------------

        internal static string OwnerName(ItemDrop.ItemData item)
        {
            // The name is returned only when an owner ID is stored.
            return Read(item, OwnerKey) == null ? null : Read(item, OwnerNameKey);
        }

        // Stamps the owner on the item; the local player is marked as bonded.
        private static void Bind(ItemDrop.ItemData item, Player p)
        {
            // Players whose ID is still 0 are skipped. Only the local player gets the bonded flag,
            // because another player's m_customData is left alone.
            if (item == null || p == null || p.GetPlayerID() == 0L)
                return;
            Write(item, OwnerKey, p.GetPlayerID().ToString());
            Write(item, OwnerNameKey, p.GetPlayerName());
            if (ReferenceEquals(p, Player.m_localPlayer))
                p.m_customData[BondedKey] = "1";
        }

        // Stamps the owner without marking the player as bonded.
        internal static void Promise(ItemDrop.ItemData item, Player p)
        {
            // Same stamping as Bind, without the bonded flag on the player.
            if (item == null || p == null || p.GetPlayerID() == 0L)
                return;
            Write(item, OwnerKey, p.GetPlayerID().ToString());
            Write(item, OwnerNameKey, p.GetPlayerName());
        }

        // Whether this player owns a raven.
        internal static bool Bonded(Player p)
        {
            // The flag on the player answers at once. Without it a scan runs at most every 3
            // seconds, and in between the answer is false even for an owner.
            if (p == null)
                return false;
            if (p.m_customData.ContainsKey(BondedKey))
                return true;
            // The inventory and the shelf are walked at most every few seconds.
            if (Time.time < _bondedLook)
                return false;
            _bondedLook = Time.time + 3f;
            Inventory inv = ((Humanoid)p).GetInventory();
            if (inv == null)
                return false;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (IsOwner(item, p))
                {
                    p.m_customData[BondedKey] = "1";
                    return true;
                }
            }
            // Owned but shelved is still his.
            foreach (ItemDrop.ItemData item in RavenSeat.Shelved(p))
            {
                if (IsOwner(item, p))
                {
                    p.m_customData[BondedKey] = "1";
                    return true;
                }
            }
            return false;
        }

        // Items with no owner yet accept anyone.
        internal static bool Stranger(ItemDrop.ItemData item, Player p)
        {
            // An item with no stored owner is nobody's stranger, so any wearer is accepted.
            string owner = Read(item, OwnerKey);
            return p != null && item != null && !string.IsNullOrEmpty(owner)
                && owner != p.GetPlayerID().ToString();
        }

        internal static bool IsOwner(ItemDrop.ItemData item, Player p)
        {
            string owner = Read(item, OwnerKey);
            // Unowned items have no owner, so this is false for them and for a null player.
            return p != null && !string.IsNullOrEmpty(owner) && owner == p.GetPlayerID().ToString();
        }

        internal static void Returned(ItemDrop.ItemData item)
        {
            // Clears every away and leave stamp, empties the counter at the current level and
            // refreshes satiety.
            foreach (string key in new[] { AwayKey, AwayWhyKey, LeaveKey, WanderKey })
                item.m_customData.Remove(key);
            SetLevel(item, Level(item), 0f);
            Satiety.Fresh(item);
        }

        // ---------------- starving ----------------

        internal static void StarveNow(bool munin)
        {
            // Sets satiety to zero and records this item as the starve target, so Starve keeps the
            // 15-second timer instead of arming the long one.
            ItemDrop.ItemData item = Worn(munin);
            if (item == null)
                return;
            Satiety.Set(item, 0f);
            StarveItem[munin ? 1 : 0] = item;
            NextStarvePeck[munin ? 1 : 0] = Time.time + 15f;
        }

        internal static bool Starving(ItemDrop.ItemData item)
        {
            return Satiety.IsStarving(item);
        }

        // A starving raven pecks his bearer now and then and says why.
        private static void Starve(Player p, bool munin, ItemDrop.ItemData item)
        {
            // The NetFlag is refreshed on every call, so other code sees starving only while the
            // raven is present and hungry.
            int s = munin ? 1 : 0;
            bool starving = Starving(item) && !Away(item);
            NetFlag.Set(p, munin ? StarveKeyM : StarveKeyH, starving);
            if (!starving)
            {
                StarveItem[s] = null;
                return;
            }
            // The first call for a new item only arms the timer, so swapping ravens never causes
            // an instant peck.
            if (!ReferenceEquals(StarveItem[s], item))
            {
                StarveItem[s] = item;
                NextStarvePeck[s] = Time.time + StarvePeckMinutes * 60f;
                return;
            }
            if (Time.time < NextStarvePeck[s])
                return;
            string off;
            // While he is off the shoulder nothing happens and the timer is left alone, so the
            // peck lands as soon as he is back.
            if (RavenSkills.OffShoulder(p, munin, out off))
                return;
            // Hushed: ask again in 15 s.
            if (RavenSkills.Hushed(p))
            {
                NextStarvePeck[s] = Time.time + 15f;
                return;
            }
            // The timer moves before the health check, so a wearer too weak to peck is not retried
            // on every call.
            NextStarvePeck[s] = Time.time + Mathf.Max(60f, StarvePeckMinutes * 60f);
            // A peck never takes health to zero or below; the wearer is spared instead.
            if (p.IsDead() || p.GetHealth() <= StarvePeckDamage)
                return;
            p.SetHealth(p.GetHealth() - StarvePeckDamage);
            if (DamageText.instance != null)
                DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), StarvePeckDamage, true);
            ScreamFx.Caw(p, munin, munin ? 0.85f : 1.3f, 0.5f);
            string line = Satiety.Say(p, munin, "starve_peck");
            if (!string.IsNullOrEmpty(line))
            {
                RavenSkills.SayFromShoulder(p, munin, line);
                return;
            }
            // Fallback lines. Example with eight lines: if the roll repeats last index 3 it
            // becomes 4, and index 7 wraps to 0.
            string[] lines = munin ? MuninStarveLines : HuginStarveLines;
            int idx = UnityEngine.Random.Range(0, lines.Length);
            if (idx == LastStarveLine[s])
                idx = (idx + 1) % lines.Length;
            LastStarveLine[s] = idx;
            RavenSkills.SayFromShoulder(p, munin, lines[idx]);
        }

        // A peck below OrderPeckBelow, at most every OrderPeckGap seconds.
        internal static bool OrderPeck(Player p, bool munin, ItemDrop.ItemData item)
        {
            // Uses SettledLevel, so a level just raised by a rite does not count until he is back
            // from Odin.
            if (p == null || item == null || p.IsDead() || SettledLevel(item) >= OrderPeckBelow)
                return false;
            int s = munin ? 1 : 0;
            if (Time.time < NextOrderPeck[s])
                return false;
            // The gap starts before the health check; true is returned only when a peck actually
            // landed.
            NextOrderPeck[s] = Time.time + OrderPeckGap;
            if (p.GetHealth() <= StarvePeckDamage)
                return false;
            p.SetHealth(p.GetHealth() - StarvePeckDamage);
            if (DamageText.instance != null)
                DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), StarvePeckDamage, true);
            ScreamFx.Caw(p, munin, munin ? 0.85f : 1.3f, 0.5f);
            string line = Satiety.Say(p, munin, "starve_peck");
            if (string.IsNullOrEmpty(line))
            {
                string[] lines = munin ? MuninStarveLines : HuginStarveLines;
                line = lines[UnityEngine.Random.Range(0, lines.Length)];
            }
            RavenSkills.SayFromShoulder(p, munin, line);
            return true;
        }

        /// <summary>
        /// Hostile from the local player's point of view: awake and owned by someone else.
        /// </summary>
        internal static bool Hostile(ItemDrop.ItemData item)
        {
            return Active(item) && Stranger(item, Player.m_localPlayer);
        }

        // Worn by a stranger: a light steady peck and a line saying so.
        private static void Peck(Player p, bool munin, ItemDrop.ItemData item)
        {
            // Resets the tracked item when the wearer is the owner, the raven sleeps or is away,
            // so a later stranger starts the full delay again.
            int s = munin ? 1 : 0;
            if (!Stranger(item, p) || !Active(item) || Away(item))
            {
                PeckItem[s] = null;
                return;
            }
            if (!ReferenceEquals(PeckItem[s], item))
            {
                PeckItem[s] = item;
                NextPeck[s] = Time.time + PeckMinutes * 60f;
                return;
            }
            if (Time.time < NextPeck[s])
                return;
            // Never less than 10 seconds between pecks, and like a starve peck it cannot bring
            // health to zero.
            NextPeck[s] = Time.time + Mathf.Max(10f, PeckMinutes * 60f);
            if (p.IsDead() || p.GetHealth() <= PeckDamage)
                return;
            p.SetHealth(p.GetHealth() - PeckDamage);
            if (DamageText.instance != null)
                DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), PeckDamage, true);
            ScreamFx.Caw(p, munin, munin ? 0.85f : 1.3f, 0.5f);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "stranger_peck") : null;
            RavenSkills.SayFromShoulder(p, munin, !string.IsNullOrEmpty(line) ? line
                : (munin ? Lang.T("Ти не мій. На!") : Lang.T("Ти не мій господар.")));
        }

        // ---------------- the counter itself ----------------

        internal static void Deed(bool sideMunin, float amount)
        {
            Deed(sideMunin, amount, null);
        }

        // Both ravens earn from a deed, each his own share.
        internal static void Deed(bool sideMunin, float amount, string why)
        {
            // Both ravens run through DeedFor, so each may still get nothing if he is away, full,
            // asleep, at the top rank or past his cap.
            if (amount <= 0f)
                return;
            foreach (bool munin in new[] { false, true })
                DeedFor(munin,
                    amount * (munin == sideMunin ? DeedOwnShare : DeedOtherShare),
                    why ?? Lang.T("спільна справа"));
        }

        // ---------------- feeding ----------------

        // The food ration is per world and per game day.
        private static string FoodWorld()
        {
            // Null without ZNet, which makes FoodLeftToday report the whole cap and FoodTaken
            // record nothing.
            return ZNet.instance == null ? null : ZNet.instance.GetWorldUID().ToString();
        }

        /// <summary>
        /// The stored tally counts only if both world and day match exactly; otherwise the whole
        /// cap is left. Example: cap 24 with 18 used today leaves 6.
        /// </summary>
        internal static float FoodLeftToday(ItemDrop.ItemData item)
        {
            string world = FoodWorld();
            int value;
            float used = 0f;
            if (item != null && !string.IsNullOrEmpty(world) && Read(item, FoodWorldKey) == world && Int32.TryParse(Read(item, FoodDayKey), out value) && value == Day())
                Single.TryParse(Read(item, FoodKey), NumberStyles.Float, CultureInfo.InvariantCulture, out used);
            return Mathf.Max(0f, FoodDailyCap - used);
        }

        /// <summary>
        /// The used amount comes from FoodLeftToday, which is 0 in a new day or world, so the tally
        /// restarts there.
        /// </summary>
        private static void FoodTaken(ItemDrop.ItemData item, float amount)
        {
            string world = FoodWorld();
            if (item == null || amount <= 0f || string.IsNullOrEmpty(world))
                return;
            float usedBefore = FoodDailyCap - FoodLeftToday(item);
            Write(item, FoodWorldKey, world);
            Write(item, FoodDayKey, Day().ToString());
            Write(item, FoodKey, (usedBefore + amount).ToString("0.##", CultureInfo.InvariantCulture));
        }

        // ---------------- talk and orders ----------------

        internal static void Talked(bool munin)
        {
            // Talk trust goes through Together, which adds a talk-specific daily cap on top of the
            // deed tally.
            Together(munin, TalkTrust, TalkDailyCap, TalkDayKey, TalkKey, Lang.T("розмова"));
        }

        internal static void Ordered(bool munin)
        {
            // Orders use the same path as talk, with their own keys and cap.
            Together(munin, OrderTrust, OrderDailyCap, OrderDayKey, OrderKey, Lang.T("наказ"));
        }

        /// <summary>
        /// A stored day ahead of today still counts as today, and the day written back is the
        /// larger of the two, so a clock moved back does not reset the tally.
        /// </summary>
        private static void Together(bool munin, float amount, float cap, string dayKey, string key, string why)
        {
            ItemDrop.ItemData item = Worn(munin);
            if (item == null || amount <= 0f)
                return;
            int day = Day(), value;
            float used = 0f;
            if (Int32.TryParse(Read(item, dayKey), out value) && value >= day)
                Single.TryParse(Read(item, key), NumberStyles.Float, CultureInfo.InvariantCulture, out used);
            // When cap minus used is zero or less, DeedFor gets a non-positive amount and returns
            // 0, so nothing is written.
            float give = DeedFor(munin, Mathf.Min(amount, cap - used), why);
            if (give <= 0f)
                return;
            Write(item, dayKey, Mathf.Max(value, day).ToString());
            Write(item, key, (used + give).ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The raven on the given side earns nothing if he is a stranger's, asleep, at the top
        /// rank, already full or away.
        /// </summary>
        private static float DeedFor(bool munin, float amount, string why)
        {
            ItemDrop.ItemData item = Worn(munin);
            if (item == null || amount <= 0f || Stranger(item, Player.m_localPlayer) || Need(item) <= 0f || Full(item))
                return 0f;
            // A raven that is away earns nothing.
            if (Away(item))
                return 0f;

            int day = Day();
            float used = 0f;
            int value;
            if (Int32.TryParse(Read(item, DeedDayKey), out value) && value >= day)
                Single.TryParse(Read(item, DeedKey), NumberStyles.Float, CultureInfo.InvariantCulture, out used);
            // Example: 35 earned today against a cap of 40 turns an offer of 10 into 5, which Add
            // may cut further to fit the counter.
            float give = Mathf.Min(amount, DeedDailyCap - used);
            if (give <= 0f)
                return 0f;
            give = Add(item, munin, give, true, why);
            if (give <= 0f)
                return 0f;
            // The tally records what Add really granted, not what was offered.
            Write(item, DeedDayKey, day.ToString());
            Write(item, DeedKey, (used + give).ToString("0.##", CultureInfo.InvariantCulture));
            return give;
        }

        /// <summary>
        /// While ObjectDB is missing the cache test fails, so the list is rebuilt on every call and
        /// stays empty because no prefab resolves.
        /// </summary>
        internal static List<Food> Foods(bool munin)
        {
            int s = munin ? 1 : 0;
            string cfg = munin ? MuninFoods : HuginFoods;
            if (_foods[s] != null && _foodsFrom[s] == cfg && _foodsDb[s] == ObjectDB.instance && ObjectDB.instance != null)
                return _foods[s];
            List<Food> list = new List<Food>();
            foreach (string part in cfg.Split(','))
            {
                string[] pair = part.Split(':');
                // "Prefab:Points" or "Prefab:Points:Class" — a third number is a
                // per-food correction of the ranking (Satiety.ClassOf).
                if (pair.Length < 2 || pair.Length > 3)
                    continue;
                int points;
                if (!Int32.TryParse(pair[1].Trim(), out points)) continue;
                int cls = 0;
                if (pair.Length == 3) Int32.TryParse(pair[2].Trim(), out cls);
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pair[0].Trim()) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                Food food = new Food();
                food.Prefab = pair[0].Trim();
                food.Points = points;
                food.Class = Satiety.ClassOf(food.Prefab, points, cls);
                food.Fill = Satiety.FillOfClass(food.Class);
                food.Name = Localization.instance != null ? Lang.Game(drop.m_itemData.m_shared.m_name) : drop.m_itemData.m_shared.m_name;
                list.Add(food);
            }
            _foods[s] = list;
            _foodsFrom[s] = cfg;
            _foodsDb[s] = ObjectDB.instance;
            return list;
        }

        // The food classes a raven accepts depend on his level.
        internal static bool CanEat(ItemDrop.ItemData item, Food food)
        {
            // Levels 1–2 take classes 1–3, levels 3–5 take 2–4 and higher levels 2–5; a sleeping
            // raven takes nothing. Example: a class 5 food is refused at level 4.
            if (item == null || food == null || Level(item) < 1)
                return false;
            int level = Level(item);
            int low = level <= 2 ? 1 : 2;
            int high = level <= 2 ? 3 : level <= 5 ? 4 : 5;
            return food.Class >= low && food.Class <= high;
        }

        // Everything the wheel will offer him right now, in list order.
        internal static List<Food> EdibleFoods(bool munin, ItemDrop.ItemData item)
        {
            // Keeps config order and drops foods outside his class range or among his dislikes.
            List<Food> list = new List<Food>();
            foreach (Food food in Foods(munin))
                if (CanEat(item, food) && !Quirks.Dislikes(item, food.Prefab))
                    list.Add(food);
            return list;
        }

        internal static string FoodRuleText(int level)
        {
            // Matches the bounds in CanEat and is shown when he refuses a food.
            if (level <= 2)
                return Lang.T("довіра 1–2: їжа класів 1–3");
            if (level <= 5)
                return Lang.T("довіра 3–5: їжа класів 2–4");
            return Lang.T("довіра 6–7: їжа класів 2–5");
        }

        internal static bool Hungry(ItemDrop.ItemData item, Player p)
        {
            // Hungry means an awake, present raven with satiety at or below 40 who is not a
            // stranger's.
            return item != null && Active(item) && !Stranger(item, p) && !Away(item)
                && Satiety.Value(item) <= 40f;
        }

        internal static bool FedToday(ItemDrop.ItemData item)
        {
            // Uses the same threshold of 40 as Hungry.
            return Satiety.Value(item) > 40f;
        }

        internal static int Have(Player p, string prefab)
        {
            // Sums stack sizes of every inventory item whose drop prefab has this name.
            int n = 0;
            foreach (var it in ((Humanoid)p).GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) n += it.m_stack;
            return n;
        }

        /// <summary>
        /// Feeding by hand: takes the food from the inventory and needs him on the shoulder.
        /// </summary>
        internal static string Feed(Player p, bool munin, Food food)
        {
            bool ate;
            return Feed(p, munin, food, false, false, out ate);
        }

        /// <summary>
        /// Nest feeding skips the shoulder check and treats only a running away timer as absence.
        /// </summary>
        internal static string FeedInNest(Player p, bool munin, Food food)
        {
            bool ate;
            return Feed(p, munin, food, false, true, out ate);
        }

        /// <summary>
        /// The pouch supplies the food itself, ignores sulking and skips silently what he would
        /// refuse.
        /// </summary>
        internal static string FeedFromPouch(Player p, bool munin, Food food, out bool ate)
        {
            return Feed(p, munin, food, true, false, out ate);
        }

        /// <summary>
        /// Checks run from absence to ownership, mood and food rules before anything is taken; a
        /// string is always returned except for a silent pouch skip, which returns null.
        /// </summary>
        private static string Feed(Player p, bool munin, Food food, bool pouch, bool nest, out bool ate)
        {
            ate = false;
            ItemDrop.ItemData item = Worn(munin);
            if (item == null)
                return Lang.F("{0} зараз не на тобі.", Plugin.RavenName(munin));
            if (!Active(item))
                return Lang.F("{0} ще спить: спершу ритуал.", Plugin.RavenName(munin));
            if (Stranger(item, p))
                return Lang.F("{0} не твій — з твоїх рук не їсть.\nЙого господар: {1}.", Plugin.RavenName(munin), OwnerName(item));
            // In the nest only a running away-timer counts as absence.
            if (nest ? AwayLeft(item) > 0f : Away(item))
                return AwayAction(munin, item, Lang.T("нема кого годувати"));
            string off;
            // The pouch feeds regardless of sulking.
            string sulk = pouch ? null : Quirks.Sulk(p, munin);
            // Sulking blocks hand and nest feeding.
            if (sulk != null)
                return Lang.F("{0}: навіть їсти з твоїх рук не хоче.", sulk);
            if (!nest && RavenSkills.OffShoulder(p, munin, out off))
                return Lang.F("{0} зараз {1}.\nНагодуєш, коли повернеться на плече.", Plugin.RavenName(munin), off);
            if (food == null)
                return Lang.F("{0} не розуміє, що ти йому пропонуєш.", Plugin.RavenName(munin));
            // A null return tells the pouch caller to try the next food without a message.
            if (pouch)
            {
                // The pouch skips what he will not eat, silently.
                if (!CanEat(item, food) || Quirks.Dislikes(item, food.Prefab)
                    || Satiety.Value(item) >= 99.5f)
                    return null;
            }
            // A class outside his range gets a spoken refusal and a status line naming the class
            // rule.
            if (!CanEat(item, food))
            {
                string say = Satiety.Say(p, munin, "food_refused");
                RavenSkills.SayFromShoulder(p, munin, !string.IsNullOrEmpty(say) ? say
                    : (munin ? Lang.T("Не тицяй мені це. Ще не доріс до такого харчу.") : Lang.T("Дякую, але це поки не моя їжа. Доведеться тобі її з'їсти.")));
                return Lang.F("{0} відмовився від {1}: {2}.", Plugin.RavenName(munin), food.Name, FoodRuleText(Level(item)));
            }
            // Refusals from Quirks.PickyRefuses come after the class check and before any food is
            // taken.
            string refusalLine = Quirks.PickyRefuses(p, munin, item, food);
            if (refusalLine != null)
            {
                Quirks.Act(p, munin, Lang.T("Воротить дзьоб"));
                return refusalLine;
            }
            // At 99.5 or more he is treated as full and nothing is consumed.
            float current = Satiety.Value(item);
            if (current >= 99.5f)
                return Lang.F("{0} більше не влізе: ситий по самий дзьоб.", Plugin.RavenName(munin));
            // Only hand and nest feeding take an item; RemoveItem is given the display name found
            // by FindName.
            if (!pouch)
            {
                if (Have(p, food.Prefab) <= 0)
                    return Lang.F("У тебе нема: {0}.", food.Name);
                ((Humanoid)p).GetInventory().RemoveItem(FindName(p, food.Prefab), 1, -1, false);
            }

            ate = true;
            Nicks.OnFed(item);
            bool fav = Satiety.IsFav(item, food.Prefab);
            bool reveal = fav && !Satiety.FavKnown(item);
            // Trust is worked out before satiety changes, so it depends on how hungry he was.
            float give = Satiety.TrustOf(item, food, fav);
            Satiety.Change(item, Satiety.FillOf(food, fav));
            float after = Satiety.Value(item);
            Strike.Fed(item, fav ? Satiety.FavFedMul : 1f);
            // Only the part Add granted is charged to the food ration.
            float took = give > 0f ? Add(item, munin, give, true) : 0f;
            if (took > 0f)
                FoodTaken(item, took);    // only the granted part counts against today's cap
            // Explains a zero gain: no trust came, the daily food ration is used up and he was
            // hungry with room left on the counter.
            bool over = give <= 0f && FoodLeftToday(item) <= 0f && Need(item) > 0f && !Full(item) && current <= 40f;
            if (reveal)
                Satiety.Reveal(item);
            RavenTalk.Fed(munin, food.Name);
            if (!pouch)
                Quirks.Fed(p, munin);

            // Gains under 0.05 count as none; at the top rank or with a full counter no trust note
            // is shown at all.
            string through = took >= 0.05f ? Lang.F(", довіра +{0}", Lang.Num(took, "0.#"))
                : Need(item) <= 0f || Full(item) ? ""
                : over ? Lang.F(", довіри — ні (на сьогодні з їжі вже {0})", RavenAbilities.R(FoodDailyCap))
                : Lang.T(", довіри — ні (не був голодний)");
            // Pouch feeding returns its own line, speaking only by the RavenPouch.SayChance roll.
            if (pouch)
            {
                // He feeds himself on the move; now and then he says a word about it.
                if (UnityEngine.Random.value < RavenPouch.SayChance)
                {
                    string lineP = reveal ? Satiety.FavLineSaid(p, munin, true, food.Name)
                        : Satiety.Say(p, munin, "pouch_ate", "food", food.Name);
                    if (!string.IsNullOrEmpty(lineP))
                        RavenSkills.SayFromShoulder(p, munin, lineP);
                }
                return Lang.F("{0} сам поїв із торби: {1}{2}. Ситість {3} → {4}{5}.{6}",
                    Plugin.RavenName(munin), food.Name, fav && !reveal ? " ★" : "", Mathf.RoundToInt(current), Mathf.RoundToInt(after), through,
                    reveal ? Lang.T("\nЦе його улюблена їжа!") : "");
            }
            // Speech priority: a favourite line, then crossing 90 satiety, then fed while already
            // above 40, then the tagged line, then a fixed line.
            string satLine = fav ? Satiety.FavLineSaid(p, munin, reveal, food.Name)
                : current <= 90f && after > 90f ? Satiety.StuffedSaid(p, munin)
                : current > 40f ? Satiety.Say(p, munin, "fed_full") : null;
            if (string.IsNullOrEmpty(satLine)) satLine = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "fed") : null;
            RavenSkills.SayFromShoulder(p, munin, !string.IsNullOrEmpty(satLine) ? satLine
                : (munin ? Lang.T("Ням. Більше давай, скупердяю.") : Lang.T("Дякую. Смачно.")));
            return Lang.F("{0} з'їв: {1}{2}. Ситість {3} → {4}{5}.{6}",
                Plugin.RavenName(munin), food.Name, fav ? " ★" : "", Mathf.RoundToInt(current), Mathf.RoundToInt(after), through,
                reveal ? Lang.T("\nЦе його улюблена їжа!") : "");
        }

        /// <summary>
        /// Returns the display name of the first inventory item with this drop prefab, or the
        /// prefab name when none is found.
        /// </summary>
        internal static string FindName(Player p, string prefab)
        {
            foreach (var it in ((Humanoid)p).GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) return it.m_shared.m_name;
            return prefab;
        }

        // ---------------- the ladder ----------------

        internal static List<Step> Steps()
        {
            // The cache also matches while ObjectDB is null, so a list built early keeps prefab
            // names until ObjectDB appears and forces a rebuild.
            if (_steps != null && _stepsFrom == Heads && _stepsDb == ObjectDB.instance)
                return _steps;
            _steps = new List<Step>();
            foreach (string part in Heads.Split(','))
            {
                string[] pair = part.Split(':');
                // Entries that are not exactly name and count, or whose count is not above zero,
                // are skipped and add no rung.
                if (pair.Length != 2)
                    continue;
                int count;
                if (!Int32.TryParse(pair[1].Trim(), out count) || count <= 0)
                    continue;
                Step step = new Step();
                step.Prefab = pair[0].Trim();
                step.Count = count;
                // The trophy's translated display name, when the game knows it.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(step.Prefab) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                step.Name = drop != null && Localization.instance != null
                    ? Lang.Game(drop.m_itemData.m_shared.m_name) : step.Prefab;
                _steps.Add(step);
            }
            _stepsFrom = Heads;
            _stepsDb = ObjectDB.instance;
            return _steps;
        }

        /// <summary>
        /// The rung for the next rite is indexed by the current level; at the top rank there is
        /// none.
        /// </summary>
        internal static Step NextStep(ItemDrop.ItemData item)
        {
            List<Step> steps = Steps();
            int lv = Level(item);
            return lv < 0 || lv >= steps.Count ? null : steps[lv];
        }

        // The stone list is cached for half a second.
        internal static BossStone[] Stones()
        {
            // Rescans after half a second of unscaled time, or when unscaled time reads earlier
            // than the last scan.
            if (_stones == null || Time.unscaledTime - _stonesAt > 0.5f || Time.unscaledTime < _stonesAt)
            {
                _stones = UnityEngine.Object.FindObjectsByType<BossStone>(FindObjectsSortMode.None);
                _stonesAt = Time.unscaledTime;
            }
            return _stones;
        }

        // The nearest stone in range that takes this head; otherwise the nearest stone.
        internal static BossStone StoneFor(Player p, string trophy)
        {
            // Two nearest searches run together: any stone, and stones whose stand supports the
            // trophy. Both start at RitualRange + 5, so farther stones are never returned and the
            // result can be null.
            BossStone near = null, holding = null;
            float best = RitualRange + 5f, bestHolding = RitualRange + 5f;
            foreach (BossStone stone in Stones())
            {
                if (stone == null)
                    continue;
                float d = Vector3.Distance(stone.transform.position, p.transform.position);
                if (d < bestHolding)
                {
                    bestHolding = d;
                    holding = stone;
                }
                if (d >= best || trophy == null || stone.m_itemStand == null || stone.m_itemStand.m_supportedItems == null)
                    continue;
                foreach (ItemDrop item in stone.m_itemStand.m_supportedItems)
                    if (item != null && item.gameObject.name == trophy)
                    {
                        best = d;
                        near = stone;
                        break;
                    }
            }
            return near != null ? near : holding;
        }

        // A stone within ritual range that takes this head.
        internal static BossStone ExactStone(Player p, string trophy)
        {
            // Returns the first matching stone within range in scan order, not the nearest.
            if (p == null || trophy == null)
                return null;
            foreach (BossStone stone in Stones())
            {
                if (stone == null || stone.m_itemStand == null || stone.m_itemStand.m_supportedItems == null)
                    continue;
                if (Vector3.Distance(stone.transform.position, p.transform.position) > RitualRange)
                    continue;
                foreach (ItemDrop item in stone.m_itemStand.m_supportedItems)
                    if (item != null && item.gameObject.name == trophy)
                        return stone;
            }
            return null;
        }

        // Null away from the stones; otherwise whether the head hangs on its stone.
        internal static bool? TrophyHung(Player p, string trophy)
        {
            // Null means no stone in range; false means no stand here takes the trophy or nothing
            // hangs on it.
            if (!AtStones(p))
                return null;
            BossStone stone = ExactStone(p, trophy);
            return stone != null && stone.m_itemStand.HaveAttachment();
        }

        // Remembers which stones nearby hold their head.
        internal static void WatchStones(Player p)
        {
            // Throttled to every 3 seconds and only near stones; stands without a valid ZNetView
            // are skipped.
            if (p == null || Time.time < _watchAt)
                return;
            _watchAt = Time.time + 3f;
            if (!AtStones(p))
                return;
            foreach (BossStone stone in Stones())
            {
                if (stone == null || stone.m_itemStand == null || stone.m_itemStand.m_supportedItems == null)
                    continue;
                if (Vector3.Distance(stone.transform.position, p.transform.position) > RitualRange)
                    continue;
                ZNetView view = stone.m_itemStand.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                    continue;
                // Every trophy a stand supports gets the same flag, taken from whether anything
                // hangs on it.
                string have = stone.m_itemStand.HaveAttachment() ? "1" : "0";
                foreach (ItemDrop item in stone.m_itemStand.m_supportedItems)
                    if (item != null)
                        p.m_customData[HungPrefix + item.gameObject.name] = have;
            }
        }

        // Always asks when on the stones, falls back to the cache off-scene.
        internal static bool? TrophyHungKnown(Player p, string trophy, out bool live)
        {
            // live is true only when the answer came from the scene; a live answer also refreshes
            // the flag on the player.
            bool? now = TrophyHung(p, trophy);
            live = now.HasValue;
            if (p == null || trophy == null)
                return now;
            if (now.HasValue)
            {
                p.m_customData[HungPrefix + trophy] = now.Value ? "1" : "0";
                return now;
            }
            string cach;
            // Away from the stones the last flag watched or asked is used; null means never seen.
            if (p.m_customData.TryGetValue(HungPrefix + trophy, out cach))
                return cach == "1";
            return null;
        }

        internal static bool AtStones(Player p)
        {
            // True when any stone lies within RitualRange of the player.
            foreach (BossStone stone in Stones())
                if (stone != null && Vector3.Distance(stone.transform.position, p.transform.position) <= RitualRange)
                    return true;
            return false;
        }

        // ---------------- the ritual ----------------

        internal static string Ritual(Player p, bool munin)
        {
            // Nothing is taken until every check passes; sulking, ownership, readiness, place,
            // hung trophy and count are checked in that order.
            ItemDrop.ItemData item = Worn(munin);
            if (item == null)
                return Lang.F("{0} зараз не на тобі.", Plugin.RavenName(munin));
            if (Away(item))
                return AwayAction(munin, item, Lang.T("ритуал без нього не проведеш"));
            string awayFrom;
            if (RavenSkills.OffShoulder(p, munin, out awayFrom))
                return Lang.F("{0} зараз {1}.\nРитуал — коли повернеться на плече.", Plugin.RavenName(munin), awayFrom);
            // Sulking outranks every request.
            string sulk = Quirks.Sulk(p, munin);
            if (sulk != null)
                return Lang.F("{0}.\nРитуал — коли відійде.", sulk);
            if (Stranger(item, p))
                return Lang.F("{0} не твій — обряд з ним проведе лише {1}.", Plugin.RavenName(munin), OwnerName(item));
            // The rung is indexed by the current level; at the top rank there is none, so no rite
            // is left.
            Step step = NextStep(item);
            if (step == null)
                return Lang.F("{0} уже довіряє тобі цілком.", Plugin.RavenName(munin));
            // A sleeping raven is always full, so only trophies are needed to wake him.
            if (!Full(item))
                return Lang.F("{0} ще не готовий: довіра {1}/{2}.", Plugin.RavenName(munin),
                    Mathf.FloorToInt(Points(item)), Mathf.RoundToInt(Need(item)));
            if (!AtStones(p))
            {
                if (!munin)
                    return Lang.T("Хугін чекатиме біля Жертовних каменів.\nТут обряду не буде.");
                return Lang.T("Тут Мунін обряду не прийме, йолопе.\nДо Жертовних каменів!");
            }
            // The head has to hang on its boss's stone.
            bool? hung = TrophyHung(p, step.Prefab);
            if (hung != true)
            {
                if (!munin)
                    return Lang.F("Хугін дивиться на порожній камінь.\nСпершу повісь {0} на камінь цього боса — тоді обряд.", step.Name);
                return Lang.F("Мунін на голі камені не клює.\nСпершу повісь {0} на камінь цього боса, тоді й поговоримо.", step.Name);
            }
            // The full count is needed in the inventory besides the one hung on the stone.
            if (Have(p, step.Prefab) < step.Count)
                return Lang.F("Потрібно: {0} ×{1} (є {2}).", step.Name, step.Count, Have(p, step.Prefab));

            // Trophies are removed by the display name FindName finds.
            p.GetInventory().RemoveItem(FindName(p, step.Prefab), step.Count, -1, false);
            // Read before the level rises; only the waking rite binds the raven to this player.
            bool wake = Level(item) == 0;
            if (wake)
                Bind(item, p);

            // The new level starts with an empty counter.
            SetLevel(item, Level(item) + 1, 0f);
            Vector3 at = p.transform.position + Vector3.up * 1.2f;
            RitualFx.Play(p, munin, step.Prefab);
            LastChance.Flash(p, at, munin ? new Color(1f, 0.3f, 0.2f) : new Color(0.6f, 0.8f, 1f));
            LastChance.Ring(at, new Color(1f, 0.9f, 0.6f, 1f),
                munin ? new Color(0.7f, 0.1f, 0.1f, 1f) : new Color(0.3f, 0.5f, 0.9f, 1f));
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, wake ? "awake" : "levelup") : null;
            RavenSkills.SayFromShoulder(p, munin, !string.IsNullOrEmpty(line) ? line
                : Lang.T("Тепер я з тобою по-справжньому."));

            // A few seconds later he flies to Odin (see Wander).
            Write(item, LeaveKey, (WorldNow + RitualLeaveDelay).ToString("R", CultureInfo.InvariantCulture));
            // The save runs after the level and the leave stamp are written, so the backup already
            // holds the raised rank and the pending departure.
            Backup.Save(p, item);
            if (wake)
                return munin ? Lang.T("Мунін прокинувся й вилаявся!") : Lang.T("Хугін розплющив очі й упізнав тебе!");
            return Lang.F("{0} із {1}.", (munin ? Lang.T("Мунін, бля, визнав тебе: довіра ") : Lang.T("Хугін довіряє тобі більше: ")) + Level(item), MaxLevel);
        }

        // ---------------- losses ----------------

        private static void Lose(ItemDrop.ItemData item, float points)
        {
            // A full counter cannot drop, so a raven ready for his rite keeps that readiness.
            if (item == null || Full(item) || points <= 0f)
                return;
            // An absent raven, or a stranger's, loses nothing.
            if (Away(item) || Stranger(item, Player.m_localPlayer))
                return;
            SetPoints(item, Points(item) - points);
        }

        internal static void Melt(ItemDrop.ItemData item, float points)
        {
            // Unlike Lose, this still applies while he is away, but never to a sleeping raven.
            if (item == null || points <= 0f || Full(item) || !Active(item) || Stranger(item, Player.m_localPlayer))
                return;
            SetPoints(item, Points(item) - points);
        }

        // ---------------- events ----------------

        internal static void OnDeath()
        {
            // Each worn raven loses DeathLoss times his gear multiplier, with the limits in Lose.
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                Lose(item, DeathLoss * GearFx.DeathMul(item));
            }
        }

        /// <summary>
        /// Example: Need 300 with TakeOffLoss 0.3 costs 90 points, clamped at zero.
        /// </summary>
        internal static void OnTakenOff(ItemDrop.ItemData item)
        {
            if (item != null)
                Lose(item, Need(item) * TakeOffLoss);
        }

        /// <summary>
        /// Renaming costs the given whole points through Lose.
        /// </summary>
        internal static void OnRenamed(ItemDrop.ItemData item, int points)
        {
            if (item != null && points > 0)
                Lose(item, points);
        }

        /// <summary>
        /// Each worn raven's satiety is set to 30, below the hunger threshold of 40.
        /// </summary>
        internal static void ResetFeeding()
        {
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                if (item != null)
                    Satiety.Set(item, 30f);
            }
        }

        // ---------------- going away ----------------

        private static double WorldNow { get { return WorldTime.Now; } }

        /// <summary>
        /// The away key holds an absolute world time; the remaining span goes through
        /// WorldTime.Sane and never drops below zero.
        /// </summary>
        internal static float AwayLeft(ItemDrop.ItemData item)
        {
            double at;
            if (item == null || !Double.TryParse(Read(item, AwayKey), NumberStyles.Float, CultureInfo.InvariantCulture, out at))
                return 0f;
            return Mathf.Max(0f, WorldTime.Sane(at - WorldNow));
        }

        /// <summary>
        /// At least one second, so even a zero request marks him away.
        /// </summary>
        internal static void SendAway(ItemDrop.ItemData item, float seconds, string why)
        {
            if (item == null)
                return;
            Write(item, AwayKey, (WorldNow + Mathf.Max(1f, seconds)).ToString("R", CultureInfo.InvariantCulture));
            Write(item, AwayWhyKey, why);
        }

        /// <summary>
        /// Empty for a null item, null when no reason is stored.
        /// </summary>
        internal static string AwayWhy(ItemDrop.ItemData item)
        {
            return item == null ? "" : Read(item, AwayWhyKey);
        }

        /// <summary>
        /// A perched raven with no timer is described by his perch before any stored reason.
        /// </summary>
        internal static string AwayWord(bool munin, ItemDrop.ItemData item)
        {
            if (item == null)
                return Lang.T("відлетів");
            if (Perches.On(item) && AwayLeft(item) <= 0f)
            {
                if (!Perches.OnSpot(item)) return Perches.OnWord(item);
                if (!WorldVisit.Active(munin)) return Lang.T("сидить окремо");
                return Lang.T("роздивляється");
            }
            string why = Read(item, AwayWhyKey);
            if (why == "ritual" || why == "errand")
                return Lang.T("у Одіна");
            if (why == "post")
                return Post.AwayWord(Player.m_localPlayer, munin);
            return Lang.T("відлетів");
        }

        /// <summary>
        /// A raven on a perch counts as away even when no timer is running.
        /// </summary>
        internal static bool Away(ItemDrop.ItemData item)
        {
            // A perch is away even with no timer left on it.
            return AwayLeft(item) > 0f || Perches.On(item);
        }

        /// <summary>
        /// For a perched raven without a timer the spot is described; otherwise the remaining time.
        /// </summary>
        internal static string BackIn(ItemDrop.ItemData item)
        {
            if (Perches.On(item) && AwayLeft(item) <= 0f)
                return Perches.OnSpot(item) ? Lang.T("сидить не на тобі")
                     : Perches.InNest(item) ? Lang.T("сидить у гнізді")
                     : Lang.T("сидить на жердині");
            return Lang.F("повернеться за {0}", RavenAbilities.Span(AwayLeft(item)));
        }

        /// <summary>
        /// Post absences leave out the return time; every other timed absence includes it.
        /// </summary>
        internal static string AwayAction(bool munin, ItemDrop.ItemData item, string what)
        {
            if (Perches.On(item) && AwayLeft(item) <= 0f)
                return Perches.Text(munin, item) + ": " + what + ".\n" + Perches.CallHint(item);
            if (Read(item, AwayWhyKey) == "post")
                return Lang.F("{0} {1}: {2}.", Plugin.RavenName(munin), AwayWord(munin, item), what);
            return Lang.F("{0} {1}: {2}.\nПовернеться за {3}.", Plugin.RavenName(munin),
                AwayWord(munin, item), what, RavenAbilities.Span(AwayLeft(item)));
        }

        // While a rite flight is pending or under way, the level before the rite.
        internal static int SettledLevel(ItemDrop.ItemData item)
        {
            // Example: right after a rite to level 3 this reports 2, during the wait and the
            // flight, until Wander clears the ritual reason on return.
            if (item == null)
                return 0;
            int lv = Level(item);
            bool rite = !string.IsNullOrEmpty(Read(item, LeaveKey))
                || Read(item, AwayWhyKey) == "ritual";
            return !rite ? lv : Mathf.Max(0, lv - 1);
        }

        // Until he leaves for Odin, the level before the rite.
        internal static int ShownLevel(bool munin, ItemDrop.ItemData item)
        {
            // Counts only the pending departure; once he leaves for Odin the new level shows.
            int lv = Level(item);
            return string.IsNullOrEmpty(Read(item, LeaveKey)) ? lv : Mathf.Max(0, lv - 1);
        }

        private static string RitualLeaveText(bool munin)
        {
            return munin ? Lang.T("Мунін полетів до Одіна хизуватися.") : Lang.T("Хугін полетів до Одіна з новиною.");
        }

        /// <summary>
        /// Perch text comes first, then the ritual, errand and post reasons, then the shy wording
        /// chosen by level.
        /// </summary>
        internal static string AwayText(bool munin, ItemDrop.ItemData item)
        {
            if (Perches.On(item) && AwayLeft(item) <= 0f)
                return Perches.Text(munin, item) + ".\n" + Perches.CallHint(item);
            if (Read(item, AwayWhyKey) == "ritual")
            {
                return Lang.F("{0} у Одіна, ще {1}.", Plugin.RavenName(munin), RavenAbilities.Span(AwayLeft(item)));
            }
            if (Read(item, AwayWhyKey) == "errand")
                return Lang.F("{0} полетів до Одіна по доручення. Повернеться за {1}.", Plugin.RavenName(munin), RavenAbilities.Span(AwayLeft(item)));
            if (Read(item, AwayWhyKey) == "post")
                return Post.AwayText(Player.m_localPlayer, munin, item);
            string reason = Level(item) <= 1
                ? (munin ? Lang.T("Мунін ще тебе не терпить і відлетів.") : Lang.T("Хугін ще тебе соромиться й відлетів."))
                : (munin ? Lang.T("Мунін полетів кудись у своїх справах.") : Lang.T("Хугін полетів провітритися."));
            return Lang.F("{0}\nПовернеться за {1}.", reason, RavenAbilities.Span(AwayLeft(item)));
        }

        // Whether it is safe for him to fly off now. A perched raven always may.
        private static bool FreeToLeave(Player p, bool perched)
        {
            // Not allowed while sensing is not ready, the player is dead or teleporting,
            // underground, indoors, fighting or in the Caves environment.
            if (perched)
                return true;
            if (p == null || !Senses.Ready || p.IsDead() || p.IsTeleporting())
                return false;
            if (Senses.Underground || Senses.Indoors || Senses.Fight)
                return false;
            return EnvMan.instance == null || !EnvMan.instance.IsEnvironment("Caves");
        }

        // Departures after a rite, homecomings, and the shy wandering of low ranks.
        private static void Wander(Player p, bool munin, ItemDrop.ItemData item)
        {
            // Three parts run in order: a due rite departure, a homecoming announcement, then the
            // shy-wander roll for low ranks.
            bool away = Away(item), perched = Perches.On(item);
            bool flying = AwayLeft(item) > 0f;
            bool free = FreeToLeave(p, perched);

            double due;
            bool had = Double.TryParse(Read(item, LeaveKey), NumberStyles.Float, CultureInfo.InvariantCulture, out due);
            // A pending departure waits while he is already flying or leaving is not allowed.
            if (had && !flying && free)
            {
                // A due time implausibly far off is corruption or a moved clock:
                // he leaves now rather than never.
                if (WorldNow >= due || due - WorldNow > 14400d)
                {
                    // 14400 seconds is four hours. The leave stamp goes first so the departure
                    // happens once; a raven just woken to level 1 gets the short WakeAwaySeconds
                    // absence.
                    item.m_customData.Remove(LeaveKey);
                    Write(item, AwayKey, (WorldNow + Mathf.Max(1f, Level(item) <= 1 ? WakeAwaySeconds : RitualAwaySeconds)).ToString("R", CultureInfo.InvariantCulture));
                    Write(item, AwayWhyKey, "ritual");
                    Outfits.OdinGift(munin, item);
                    if (perched)
                        Perches.ToOdin(p, item, munin, RitualLeaveText(munin));
                    else if (p != null)
                        RavenMsg.Center(p, RitualLeaveText(munin), 2);
                    return;
                }
            }

            // Back from wherever he went.
            string why = Read(item, AwayWhyKey);
            // Back means no timer or perch with a reason still stored; the reason is removed so
            // this runs once.
            if (!away && !string.IsNullOrEmpty(why))
            {
                item.m_customData.Remove(AwayWhyKey);
                // A gift is only picked up after a ritual absence.
                string brought = why == "ritual" ? Outfits.TakeNewGift(item) : null;
                if (why == "ritual")
                    RavenAura.BackFromOdin(p, munin);
                if (p != null && why == "ritual")
                {
                    int lv = Level(item);
                    // Only a return at level 1, the one after waking, queues the guide.
                    if (lv == 1)
                        Guide.Queue(p, 2, 20f);
                }
                if (why == "errand")
                    Nest.Back(p, munin, item);
                else if (why == "post")
                    Post.Back(p, munin, item);
                else if (p != null)
                    RavenMsg.Center(p, why == "ritual"
                        ? Plugin.RavenName(munin) + (Level(item) > 1 ? Lang.T(" повернувся і підріс.") : Lang.T(" повернувся."))
                            + (brought != null ? Lang.F("\nОдін передав йому: {0}.", brought) : "")
                        : Lang.F("{0} повернувся на плече.", Plugin.RavenName(munin)), 1);
            }

            int lv2 = Level(item);
            // No roll while flying, while a departure is pending, when asleep, or above the wander
            // table; with two entries only levels 1 and 2 roll.
            if (flying || had || lv2 < 1 || lv2 > WanderChance.Length)
                return;

            int idx = lv2 - 1;
            double nowW = WorldNow;
            double btry;
            if (!Double.TryParse(Read(item, WanderKey), NumberStyles.Float, CultureInfo.InvariantCulture, out btry))
                btry = 0;
            // The roll waits for its time, but a time more than four hours ahead is treated as
            // due.
            if (nowW < btry && btry - nowW <= 14400d)
                return;
            // A roll due while leaving is not allowed is put off by FreeRetrySeconds; a first call
            // with no stamp skips this and just schedules.
            if (btry > 0 && !free)
            {
                // Due but unsafe: retry soon, and do not touch the roll.
                Write(item, WanderKey, (nowW + FreeRetrySeconds).ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // The next check is always scheduled before rolling; with no earlier stamp this call
            // only schedules.
            Write(item, WanderKey, (nowW + WanderCheckMinutes * 60f).ToString("R", CultureInfo.InvariantCulture));
            if (btry <= 0 || UnityEngine.Random.value >= WanderChance[idx])
                return;

            // Example at level 1: 45% per roll, away for a random 3 to 6 minutes.
            float minutes = UnityEngine.Random.Range(Mathf.Min(WanderMinMinutes[idx], WanderMaxMinutes[idx]), Mathf.Max(WanderMinMinutes[idx], WanderMaxMinutes[idx]));
            Write(item, AwayKey, (nowW + minutes * 60f).ToString("R", CultureInfo.InvariantCulture));
            Write(item, AwayWhyKey, "shy");
            string why2 = lv2 == 1
                ? (munin ? Lang.T("Мунін ще тебе не терпить і відлетів.") : Lang.T("Хугін ще тебе соромиться й відлетів."))
                : (munin ? Lang.T("Мунін полетів кудись у своїх справах.") : Lang.T("Хугін полетів провітритися."));
            if (perched)
                Perches.ToOdin(p, item, munin, Lang.F("{0}\nЗгодом повернеться на плече.", why2));
            else if (p != null)
                RavenMsg.Center(p, Lang.F("{0}\nЗгодом повернеться.", why2), 3);
        }

        /// <summary>
        /// Clears the timers and reason on both worn ravens, leaving the wander schedule as it is.
        /// </summary>
        internal static void ResetAway()
        {
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                if (item != null && item.m_customData != null)
                {
                    item.m_customData.Remove(AwayKey);
                    item.m_customData.Remove(AwayWhyKey);
                    item.m_customData.Remove(LeaveKey);
                }
            }
        }

        // Upkeep — everything that must happen while he is actually on you.
        internal static void Tick(Player p)
        {
            // Each side is handled alone; an empty side clears its starving flag and target.
            RavenPouch.Guard();
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                if (item == null)
                {
                    NetFlag.Set(p, munin ? StarveKeyM : StarveKeyH, false);
                    StarveItem[munin ? 1 : 0] = null;
                    continue;
                }
                // An awake raven with no owner yet is bound to whoever wears him.
                if (Active(item) && string.IsNullOrEmpty(Read(item, OwnerKey)))
                    Bind(item, p);
                // Wander runs before Peck and Starve, so a departure or return on this call is
                // already seen by their away checks.
                Wander(p, munin, item);
                Peck(p, munin, item);
                RavenAura.Hungry(p, munin, item);
                Starve(p, munin, item);
                Outfits.SeenStart(item);
                RavenPouch.Tick(p, munin, item);
                Satiety.Tick(p, munin, item);
            }
        }
    }
}
