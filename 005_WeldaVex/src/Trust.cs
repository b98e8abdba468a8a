/*
 * Keeps each raven item's trust progress and daily-care records as invariant-culture strings in
 * the item's m_customData, plus a few per-side timers and caches in static fields, where index 0
 * is the Hugin side and 1 the Munin side. Trust points come in through DeedFor (shared deeds,
 * talking, orders) and Feed, each limited by per-day caps. They are clamped to the current level's
 * Need and drained by Lose and Melt. Once a level is Full, Ritual at the boss stones spends the
 * trophies from the parsed Heads list, raises the level and writes a leave time, which Wander
 * later turns into a timed trip away. Tick does the per-frame work for both worn ravens: binding,
 * wandering, stranger pecks, starvation pecks, the pouch and satiety.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class Trust
    {
        /// <summary>
        /// Level and points are stored under these two keys on the item. The points needed are
        /// PerLevelPoints times the level, so level 1 needs 100 and level 6 needs 600.
        /// </summary>
        internal const string LevelKey = "RavenWatch_trustLevel";
        internal const string PointsKey = "RavenWatch_trust";
        /// <summary>
        /// MinStrength and MaxStrength are the two ends of the Strength scale, reached at level 1
        /// and at MaxLevel.
        /// </summary>
        internal static float MinStrength = 100f, MaxStrength = 300f, PerLevelPoints = 100f;

        /// <summary>
        /// These keys hold the game day and the trust already gained from deeds on that day. Talk
        /// and order gains also go through DeedFor, so they count against DeedDailyCap too.
        /// </summary>
        internal const string DeedDayKey = "RavenWatch_deedDay";
        internal const string DeedKey = "RavenWatch_deedToday";
        /// <summary>
        /// A deed of 10 for one side gives that side 5 and the other side 3.5, before each side's
        /// own daily cap of 40 is applied.
        /// </summary>
        internal static float DeedOwnShare = 0.5f, DeedOtherShare = 0.35f, DeedDailyCap = 40f;
        /// <summary>
        /// On death, DeathLoss is multiplied by GearFx.DeathMul. TakeOffLoss is a fraction of the
        /// current Need, so at level 3 (Need 300) taking the raven off removes 90 points.
        /// </summary>
        internal static float DeathLoss = 20f, TakeOffLoss = 0.3f, HungryLossPerDay = 10f;
        /// <summary>
        /// Stones farther away than RitualRange do not count as being at the stones. StoneFor
        /// searches a little wider, out to RitualRange plus 5.
        /// </summary>
        internal static float RitualRange = 25f;

        /// <summary>
        /// WanderKey stores the world time of the next wander roll. The food keys store the world
        /// id, the day and the amount already gained that day, which FoodLeftToday reads.
        /// </summary>
        private const string WanderKey = "RavenWatch_wanderCheck";
        private const string OwnerKey = "RavenWatch_owner";
        private const string OwnerNameKey = "RavenWatch_ownerName";
        private const string FoodWorldKey = "RavenWatch_foodWorld";
        private const string FoodDayKey = "RavenWatch_foodDay";
        private const string FoodKey = "RavenWatch_foodToday";
        /// <summary>
        /// Each talk and order pair stores a day and the gain on that day; Together reads them
        /// against that activity's own cap.
        /// </summary>
        private const string TalkDayKey = "RavenWatch_talkDay";
        private const string TalkKey = "RavenWatch_talkToday";
        private const string OrderDayKey = "RavenWatch_orderDay";
        private const string OrderKey = "RavenWatch_orderToday";
        /// <summary>
        /// The remembered hung state of each trophy is written to the player's m_customData under
        /// this prefix plus the trophy prefab name, not to the item.
        /// </summary>
        private const string HungPrefix = "RavenWatch_Hung_";

        /// <summary>
        /// Length of the trip away after a ritual, added to WorldNow. WakeAwaySeconds applies when
        /// the raven is at level 1 after the ritual (its first waking); RitualAwaySeconds applies
        /// to every later level.
        /// </summary>
        internal static float WakeAwaySeconds = 60f;
        internal static float RitualAwaySeconds = 1800f;
        /// <summary>
        /// The wander arrays are indexed by level minus one, so only levels 1 and 2 ever fly off on
        /// their own. Level 1 rolls 45% every ten minutes and stays away 3–6 minutes; level 2 rolls
        /// 15% and stays away 2–4 minutes.
        /// </summary>
        internal static float WanderCheckMinutes = 10f;
        internal static float[] WanderChance = { 0.45f, 0.15f };
        internal static float[] WanderMinMinutes = { 3f, 2f };
        internal static float[] WanderMaxMinutes = { 6f, 4f };

        // ---------------- what can level up, in order ----------------

        internal static string Heads = "TrophyEikthyr:2,TrophyTheElder:2,TrophyBonemass:2,TrophyDragonQueen:2,TrophyGoblinKing:2,TrophySeekerQueen:2,TrophyFader:2";
        internal const string OldHeads = "TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3";
        internal const string ThreeHeads = "TrophyEikthyr:3,TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3";

        /// <summary>
        /// A Step is one parsed entry of Heads, written as comma-separated "prefab:count". Entry i
        /// lists the trophies that take the raven from level i to i+1, so the number of valid
        /// entries is MaxLevel, and the default string gives seven levels.
        /// </summary>
        internal sealed class Step
        {
            /// <summary>
            /// Prefab is matched against drop-prefab names in the inventory and against items on
            /// stone stands. Name is the localized display name, or the prefab name when the game
            /// has no such item or no localization is loaded.
            /// </summary>
            public string Prefab;
            public int Count;
            public string Name;
        }

        /// <summary>
        /// The Steps cache is rebuilt when Heads is reassigned or the ObjectDB instance changes.
        /// </summary>
        private static List<Step> _steps;
        private static string _stepsFrom;
        private static ObjectDB _stepsDb;

        /// <summary>
        /// Each call re-checks the Steps cache, so MaxLevel follows a changed Heads at once. Level,
        /// Need, Full and Strength all depend on it.
        /// </summary>
        internal static int MaxLevel
        {
            get { return Steps().Count; }
        }

        // ---------------- state on the item ----------------

        private static string Read(ItemDrop.ItemData item, string key)
        {
            // Returns null for a null item, an item without custom data, or a missing key; callers
            // treat null as "not set".
            string v;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(key, out v) ? v : null;
        }

        private static void Write(ItemDrop.ItemData item, string key, string v)
        {
            // The dictionary is created on the first write, so a new item can take its first key.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[key] = v;
        }

        internal static int Level(ItemDrop.ItemData item)
        {
            // A missing or unparsable level reads as 1, so an item that never got a level key
            // behaves as an awake level-1 raven. Only a stored 0, as InitNew writes, makes it
            // sleep. Stored values are clamped to 0..MaxLevel.
            int v; return int.TryParse(Read(item, LevelKey), out v) ? Mathf.Clamp(v, 0, MaxLevel) : 1;
        }

        internal static float Points(ItemDrop.ItemData item)
        {
            // Parsed with the invariant culture to match how SetPoints writes it. Negative values
            // and unparsable text both read as 0.
            float v; return float.TryParse(Read(item, PointsKey), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? Mathf.Max(0f, v) : 0f;
        }

        /// <summary>In the current level — up to the next step, or zero at the very top.</summary>
        internal static float Need(ItemDrop.ItemData item)
        {
            // Example with seven steps: level 3 needs 300 points. Level 0 (asleep) and level 7
            // (top) need 0, which callers take to mean that trust can't grow.
            int l = Level(item);
            return l > 0 && l < MaxLevel ? PerLevelPoints * l : 0f;
        }

        internal static bool Active(ItemDrop.ItemData item)
        {
            return item != null && Level(item) >= 1;
        }

        internal static bool Full(ItemDrop.ItemData item)
        {
            int l = Level(item);
            // A sleeping raven counts as Full with no points, so its first ritual needs only the
            // trophies. The top level is never Full. Example: level 2 with 200 of 200 points is
            // Full.
            return l < MaxLevel && (l <= 0 ? true : Points(item) >= Need(item));
        }

        /// <summary>For a freshly forged raven: it starts asleep, at level 0, until the first ritual.</summary>
        internal static void InitNew(ItemDrop.ItemData item)
        {
            // Writes only when no level is stored, so calling it again never puts an awake raven
            // back to sleep.
            if (Read(item, LevelKey) == null) Write(item, LevelKey, "0");
        }

        private static void SetPoints(ItemDrop.ItemData item, float v)
        {
            // Points are clamped into 0..Need of the level currently stored, so at level 0 or at
            // the top they are always stored as 0. The "0.##" format keeps at most two decimals.
            float n = Need(item);
            Write(item, PointsKey, Mathf.Clamp(v, 0f, n > 0f ? n : 0f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }

        internal static void SetLevel(ItemDrop.ItemData item, int level, float points)
        {
            // The level is written before SetPoints because SetPoints clamps against the Need of
            // the stored level. In the reverse order, points would be clamped to the old level's
            // Need.
            Write(item, LevelKey, Mathf.Clamp(level, 0, MaxLevel).ToString());
            SetPoints(item, points);
        }

        // ---------------- effect ----------------

        internal static float Strength(ItemDrop.ItemData item)
        {
            // Rises linearly from MinStrength at level 1 to MaxStrength at MaxLevel. With seven
            // levels the span is 6, so level 4 gives 100 + 200·3/6 = 200, and level 2 gives
            // 133.33, rounded to 133. Level 0 gets the level-1 value.
            int span = Mathf.Max(1, MaxLevel - 1);
            return Mathf.Round(MinStrength + (MaxStrength - MinStrength) * Mathf.Max(0, Level(item) - 1) / span);
        }

        internal static ItemDrop.ItemData Worn(bool munin)
        {
            ItemDrop.ItemData h, m;
            // Reads both worn ravens of the local player; the munin flag picks the second out
            // value.
            RavenItem.Worn(Player.m_localPlayer, out h, out m);
            return munin ? m : h;
        }

        private static readonly string[] MuninRanks = { "Чужий", "Терпить тебе", "Бурчить менше", "Майже свій", "Бойовий кум", "Кровний брат", "Кат твоїх ворогів", "Пам'ять Одіна" };
        private static readonly string[] HuginRanks = { "Чужий", "Насторожений", "Придивляється", "Знайомий", "Супутник", "Довірений", "Побратим", "Око Одіна" };

        internal static string Rank(bool munin, int level)
        {
            string[] ranks = munin ? MuninRanks : HuginRanks;
            // Eight names per side cover levels 0 to 7; higher levels clamp to the last name.
            return ranks[Mathf.Clamp(level, 0, ranks.Length - 1)];
        }

        internal static string RankLine(bool munin, ItemDrop.ItemData item)
        {
            int l = Level(item);
            // The rank name is wrapped in a rich-text color tag for the UI.
            return "Довіра: <color=#FFD54F>" + Rank(munin, l) + "</color>";
        }

        internal static string WakeText()
        {
            // Only the count of the first Heads entry is used, and 2 is kept when that entry has
            // no colon. The noun after the count takes one form for 1, one for 2–4 (except 12–14)
            // and one for the rest. So 2 and 22 take the middle form, 11 and 5 take the last, and
            // 21 takes the first.
            int n = 2;
            string first = Heads.Split(',')[0];
            int colon = first.IndexOf(':');
            if (colon > 0) int.TryParse(first.Substring(colon + 1).Trim(), out n);
            int d = n % 10, t = n % 100;
            string word = d == 1 && t != 11 ? "трофей" : d >= 2 && d <= 4 && (t < 12 || t > 14) ? "трофеї" : "трофеїв";
            return n + " " + word + " Ейктюра";
        }

        /// <summary>Current level of the worn raven, or 1 if there's none at all.</summary>
        internal static int LevelWorn(bool munin)
        {
            ItemDrop.ItemData item = Worn(munin);
            // Without a worn raven, every effect helper below sees level 1 and so gives its base
            // value.
            return item != null ? Level(item) : 1;
        }

        /// <summary>Value between <paramref name="atFirst"/> (level 1) and <paramref name="atTop"/> (level 7).</summary>
        internal static float Lerp(bool munin, float atFirst, float atTop)
        {
            return LerpFrom(munin, 1, atFirst, atTop);
        }

        /// <summary>Like <see cref="Lerp"/> — but counted not from the first level, but from the provided one: up to this level the effect is exactly as at the first level.</summary>
        internal static float LerpFrom(bool munin, int from, float atFirst, float atTop)
        {
            int span = Mathf.Max(1, MaxLevel - from);
            // Example with seven levels and from = 3: level 5 gives t = 2/4 = 0.5, halfway between
            // the two values. Levels 3 and below give atFirst.
            return Mathf.Lerp(atFirst, atTop, Mathf.Clamp01((LevelWorn(munin) - from) / (float)span));
        }

        /// <summary>Multiplier to duration/height: 1× at level 1, ×<paramref name="perLevel"/> at each next.</summary>
        internal static float Mul(bool munin, float perLevel)
        {
            // Example: perLevel 0.1 at level 4 gives 1 + 0.1·3 = 1.3.
            return 1f + perLevel * Mathf.Max(0, LevelWorn(munin) - 1);
        }

        /// <summary>Rounded time for tooltips: whole seconds below two minutes, whole minutes further.</summary>
        internal static float RoundTime(float seconds)
        {
            // Example: 90.4 s becomes 90 s; 150 s is 2.5 minutes, which rounds up to 180 s.
            return seconds < 120f ? Mathf.Floor(seconds + 0.5f) : Mathf.Floor(seconds / 60f + 0.5f) * 60f;
        }

        internal static float Sooner(bool munin, float seconds)
        {
            // Example at level 7: 300 s times 0.76 is 228 s, which rounds to 4 minutes, or 240 s.
            return RoundTime(seconds * CooldownMul(munin));
        }

        /// <summary>Multiplier to cooldowns, depending on trust: -4% per level above the first, never below ×0.5.</summary>
        internal static float CooldownMul(bool munin)
        {
            // With seven levels the lowest value reached is 0.76, at level 7; the 0.5 floor only
            // matters if Heads gives more levels.
            return Mathf.Max(0.5f, 1f - 0.04f * Mathf.Max(0, LevelWorn(munin) - 1));
        }

        // ---------------- deeds ----------------

        private static int Day()
        {
            // Returns day 0 when EnvMan is missing; every per-day counter below compares against
            // this value.
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }

        private static void Add(ItemDrop.ItemData item, bool munin, float amount, bool tell)
        {
            Add(item, munin, amount, tell, null);
        }

        private static float Add(ItemDrop.ItemData item, bool munin, float amount, bool tell, string note)
        {
            // Nothing is added to a raven that can't grow (Need 0), or for amounts that aren't
            // positive. The return value is the points actually added after SetPoints clamps to
            // Need.
            if (item == null || amount <= 0f || Need(item) <= 0f) return 0f;
            // Fullness is checked before the change so that the readiness message fires only on
            // the step from not Full to Full. Example: at level 2 with 190/200, adding 25 stores
            // 200, returns 10 and shows the message once.
            bool wasFull = Full(item);
            float before = Points(item);
            SetPoints(item, before + amount);
            float added = Points(item) - before;
            // A null note skips the gain note; Feed passes null here.
            if (note != null) GainNote.Trust(munin, added, note);
            if (!wasFull && Full(item) && tell && Player.m_localPlayer != null)
                RavenMsg.Center(Player.m_localPlayer, munin
                    ? "Мунін готовий, як ніколи.\nТягни трофеї до каменів, не барись."
                    : "Хугін довіряє тобі повністю.\nЧас для ритуалу біля каменів.", 1);
            return added;
        }

        /// <summary>Name of the bonded owner, or null when the raven is not bonded.</summary>
        internal static string OwnerName(ItemDrop.ItemData item)
        {
            // The name is returned only while an owner id is stored.
            return Read(item, OwnerKey) != null ? Read(item, OwnerNameKey) : null;
        }

        private static void Bind(ItemDrop.ItemData item, Player p)
        {
            // A player id of 0 is not bound, which leaves the raven open for a later Bind.
            if (item == null || p == null || p.GetPlayerID() == 0L) return;
            Write(item, OwnerKey, p.GetPlayerID().ToString());
            Write(item, OwnerNameKey, p.GetPlayerName());
            // BondedKey is set only for the local player, because it goes into that character's
            // own custom data.
            if (ReferenceEquals(p, Player.m_localPlayer)) p.m_customData[BondedKey] = "1";
        }

        /// <summary>Has this character ever been bonded with some raven;
        /// this flag is cached on Player-custom data (per character).</summary>
        internal const string BondedKey = "RavenWatch_bonded";

        /// <summary>Net flags for a starving Hugin / Munin.</summary>
        internal const string StarveKeyH = "RavenWatch_StarveH", StarveKeyM = "RavenWatch_StarveM";
        /// <summary>
        /// The next Time.time at which Bonded may scan the inventory again.
        /// </summary>
        private static float _bondedLook;

        internal static bool Bonded(Player p)
        {
            if (p == null) return false;
            if (p.m_customData.ContainsKey(BondedKey)) return true;
            // A true result is cached for good in the player's data. A false result holds for only
            // three seconds, after which the inventory is scanned again for any item bound to this
            // player.
            if (Time.time < _bondedLook) return false;
            _bondedLook = Time.time + 3f;
            Inventory inv = p.GetInventory();
            if (inv == null) return false;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (IsOwner(it, p)) { p.m_customData[BondedKey] = "1"; return true; }
            return false;
        }

        /// <summary>Bonded (oath in place) and NOT of this player — this raven sits on someone else's shoulder.</summary>
        internal static bool Stranger(ItemDrop.ItemData item, Player p)
        {
            string o = Read(item, OwnerKey);
            // An unbound raven (no owner id) is never a stranger. The id is compared as the same
            // string that Bind wrote.
            return p != null && item != null && !string.IsNullOrEmpty(o) && o != p.GetPlayerID().ToString();
        }

        internal static bool IsOwner(ItemDrop.ItemData item, Player p)
        {
            string o = Read(item, OwnerKey);
            return p != null && !string.IsNullOrEmpty(o) && o == p.GetPlayerID().ToString();
        }

        internal static void Returned(ItemDrop.ItemData item)
        {
            // Clears the away time, the away reason, the pending leave and the next wander roll.
            // It then zeroes points at the current level and passes the item to Satiety.Fresh, so
            // the raven comes back with no trust toward the next level.
            foreach (string k in new[] { AwayKey, AwayWhyKey, LeaveKey, WanderKey }) item.m_customData.Remove(k);
            SetLevel(item, Level(item), 0f);
            Satiety.Fresh(item);
        }

        internal static void StarveNow(bool munin)
        {
            ItemDrop.ItemData item = Worn(munin);
            if (item == null) return;
            Satiety.Set(item, 0f);
            // Registering the item as already tracked keeps Starve from treating it as new, which
            // would push the first peck out by StarvePeckMinutes. Here the first peck comes 15
            // seconds later.
            StarveItem[munin ? 1 : 0] = item;
            NextStarvePeck[munin ? 1 : 0] = Time.time + 15f;
        }

        internal static bool Starving(ItemDrop.ItemData item)
        {
            return Satiety.IsStarving(item);
        }

        internal static float StarveStrikePct = 50f;
        internal static float StarvePeckMinutes = 30f, StarvePeckDamage = 10f;
        /// <summary>
        /// Per-side starvation state: the item being watched and the Time.time of its next peck.
        /// </summary>
        private static readonly ItemDrop.ItemData[] StarveItem = new ItemDrop.ItemData[2];
        private static readonly float[] NextStarvePeck = new float[2];

        /// <summary>
        /// Index of the last fallback line spoken on each side, -1 before any, so Starve never says
        /// the same line twice in a row.
        /// </summary>
        private static readonly int[] LastStarveLine = { -1, -1 };

        private static readonly string[] HuginStarveLines =
        {
            "Це тобі за порожній живіт. Ворони пам'ятають, хто їх годує.",
            "Дзьоб — то нагадування. Я голодний, якщо ти раптом забу{в|ла}.",
            "Ти сьогодні ї{в|ла}? А я ні. Ось і рахуйся.",
            "Мудрість натщесерце гірчить. І дзьобає.",
            "Одін своїх воронів годував. Просто кажу.",
            "Клюю не зі зла — з голоду. Зміниш одне, минеться й друге.",
            "Жменька ягід — і я знову чемний. Домовились?",
            "Голодний розум погано радить. І боляче клює.",
        };
        private static readonly string[] MuninStarveLines =
        {
            "На тобі, скнаро! Це за те, що я досі голодний.",
            "Сам жереш, а мені хоч кістку кинь, жмот триклятий!",
            "Нагодуєш — перестану. Не нагодуєш — продовжу, хай тобі грець.",
            "Я тобі не прикраса на плечі, я жерти хочу, бодай тебе!",
            "Ще раз забудеш — виклюю щось важливіше за вухо.",
            "Голодний ворон — злий ворон. А я, курва, дуже голодний.",
            "Оце за вчора. А завтра буде за сьогодні, якщо не нагодуєш.",
            "Шлунок порожній, терпець теж. На, тримай!",
        };

        private static void Starve(Player p, bool munin, ItemDrop.ItemData item)
        {
            int sideIdx = munin ? 1 : 0;
            // A raven that is away never counts as starving here. The network flag is refreshed on
            // every call so that others see the current state.
            bool on = Starving(item) && !Away(item);
            NetFlag.Set(p, munin ? StarveKeyM : StarveKeyH, on);
            if (!on) { StarveItem[sideIdx] = null; return; }
            // A newly seen starving item waits a full StarvePeckMinutes (30 minutes, or 1800 s)
            // before its first peck.
            if (!ReferenceEquals(StarveItem[sideIdx], item))
            {
                StarveItem[sideIdx] = item;
                NextStarvePeck[sideIdx] = Time.time + StarvePeckMinutes * 60f;
                return;
            }
            if (Time.time < NextStarvePeck[sideIdx]) return;
            string offNote;
            // While the raven is off the shoulder the timer is left as it is, so an overdue peck
            // lands as soon as it is back. While the player is hushed, it retries every 15
            // seconds.
            if (RavenSkills.OffShoulder(p, munin, out offNote)) return;
            if (RavenSkills.Hushed(p)) { NextStarvePeck[sideIdx] = Time.time + 15f; return; }
            // The next peck is scheduled before the health check, so a player too weak to take
            // StarvePeckDamage skips this peck instead of taking it later. The gap never drops
            // below 60 seconds.
            NextStarvePeck[sideIdx] = Time.time + Mathf.Max(60f, StarvePeckMinutes * 60f);
            if (p.IsDead() || p.GetHealth() <= StarvePeckDamage) return;
            p.SetHealth(p.GetHealth() - StarvePeckDamage);
            if (DamageText.instance != null) DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), StarvePeckDamage, true);
            ScreamFx.Caw(p, munin, munin ? 0.85f : 1.3f, 0.5f);
            // A line from Satiety takes precedence; the fixed pool below speaks only when there is
            // none.
            string sat = Satiety.Say(p, munin, "starve_peck");
            if (!string.IsNullOrEmpty(sat)) { RavenSkills.SayFromShoulder(p, munin, sat); return; }
            // Hungry phrases — from the pool, not the same one twice in a row.
            string[] lines = munin ? MuninStarveLines : HuginStarveLines;
            int k = UnityEngine.Random.Range(0, lines.Length);
            // Example: with eight lines, if the last was 7 and the roll is 7 again, it becomes
            // (7+1)%8 = 0.
            if (k == LastStarveLine[sideIdx]) k = (k + 1) % lines.Length;
            LastStarveLine[sideIdx] = k;
            RavenSkills.SayFromShoulder(p, munin, lines[k]);
        }

        // ---------------- order peck ----------------

        internal static float OrderPeckBelow = 6f, OrderPeckGap = 10f;
        /// <summary>
        /// Per-side Time.time for the next order peck.
        /// </summary>
        private static readonly float[] NextOrderPeck = new float[2];

        /// <summary>A raven whose settled level is below <see cref="OrderPeckBelow"/> pecks the player
        /// when given an order, at most once per <see cref="OrderPeckGap"/> seconds.</summary>
        internal static bool OrderPeck(Player p, bool munin, ItemDrop.ItemData item)
        {
            // OrderPeckBelow is 6, so ravens settled at levels 0–5 peck. SettledLevel ignores a
            // level just raised by a ritual until the trip to Odin ends.
            if (p == null || item == null || p.IsDead() || SettledLevel(item) >= OrderPeckBelow) return false;
            int i = munin ? 1 : 0;
            if (Time.time < NextOrderPeck[i]) return false;
            // The gap is used up before the health check, so a low-health player gets no peck now
            // and no new one for ten seconds. Returns true only when damage was dealt.
            NextOrderPeck[i] = Time.time + OrderPeckGap;
            if (p.GetHealth() <= StarvePeckDamage) return false;
            p.SetHealth(p.GetHealth() - StarvePeckDamage);
            if (DamageText.instance != null) DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), StarvePeckDamage, true);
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

        /// <summary>An awakened raven bonded to someone else.</summary>
        internal static bool Hostile(ItemDrop.ItemData item)
        {
            // Judged against the local player, unlike Peck, which takes the player as a parameter.
            return Active(item) && Stranger(item, Player.m_localPlayer);
        }

        internal static float PeckMinutes = 1f, PeckDamage = 10f;
        /// <summary>
        /// Per-side Time.time of the next stranger peck, and the item it was started for.
        /// </summary>
        private static readonly float[] NextPeck = new float[2];
        private static readonly ItemDrop.ItemData[] PeckItem = new ItemDrop.ItemData[2];

        private static void Peck(Player p, bool munin, ItemDrop.ItemData item)
        {
            int sideIdx = munin ? 1 : 0;
            // Any break in these conditions forgets the item, so putting a stranger's raven back
            // on restarts the first-peck delay.
            if (!Stranger(item, p) || !Active(item) || Away(item)) { PeckItem[sideIdx] = null; return; }
            if (!ReferenceEquals(PeckItem[sideIdx], item))
            {
                PeckItem[sideIdx] = item;
                // The first peck comes one minute after the raven is noticed, then one every
                // PeckMinutes, never closer than 10 seconds apart.
                NextPeck[sideIdx] = Time.time + PeckMinutes * 60f;
                return;
            }
            if (Time.time < NextPeck[sideIdx]) return;
            NextPeck[sideIdx] = Time.time + Mathf.Max(10f, PeckMinutes * 60f);
            // The timer has already moved on, so health that is too low just skips this peck.
            if (p.IsDead() || p.GetHealth() <= PeckDamage) return;
            p.SetHealth(p.GetHealth() - PeckDamage);
            if (DamageText.instance != null) DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), PeckDamage, true);
            ScreamFx.Caw(p, munin, munin ? 0.85f : 1.3f, 0.5f);
            string a = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "stranger_peck") : null;
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(a)
                ? (munin ? "Ти не мій. На!" : "Ти не мій господар.") : a);
        }

        /// <summary>A shared deed: the acting side gets its own share, the other side a smaller one.</summary>
        internal static void Deed(bool sideMunin, float amount)
        {
            Deed(sideMunin, amount, null);
        }

        internal static void Deed(bool sideMunin, float amount, string why)
        {
            // Both sides are offered their share, and each DeedFor call then applies that side's
            // own away, full, stranger and daily-cap checks. With no reason given, the gain note
            // uses a default text.
            if (amount <= 0f) return;
            foreach (bool side in new[] { false, true })
                DeedFor(side, amount * (side == sideMunin ? DeedOwnShare : DeedOtherShare),
                    why ?? "спільна справа");
        }

        // ---------------- daily care ----------------

        /// <summary>The current world's id; today's food trust is counted per world.</summary>
        private static string FoodWorld()
        {
            // Returns null without ZNet, in which case FoodTaken records nothing and FoodLeftToday
            // reports the full cap.
            return ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : null;
        }

        /// <summary>How much trust food can give per day.</summary>
        internal static float FoodDailyCap = 24f;

        internal static float FoodLeftToday(ItemDrop.ItemData item)
        {
            string world = FoodWorld();
            int day;
            float used = 0f;
            // The amount used counts only when the stored world id matches this world and the
            // stored day equals today; otherwise the whole FoodDailyCap is left. Example: 18
            // recorded today in this world leaves 6.
            if (item != null && !string.IsNullOrEmpty(world)
                && Read(item, FoodWorldKey) == world
                && int.TryParse(Read(item, FoodDayKey), out day) && day == Day())
                float.TryParse(Read(item, FoodKey), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out used);
            return Mathf.Max(0f, FoodDailyCap - used);
        }

        private static void FoodTaken(ItemDrop.ItemData item, float amount)
        {
            string world = FoodWorld();
            if (item == null || amount <= 0f || string.IsNullOrEmpty(world)) return;
            // Deriving used through FoodLeftToday resets it to 0 when the day or the world has
            // changed. The new amount is then added and all three keys are rewritten.
            float used = FoodDailyCap - FoodLeftToday(item);
            Write(item, FoodWorldKey, world);
            Write(item, FoodDayKey, Day().ToString());
            Write(item, FoodKey, (used + amount).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Talking and ordering add a little trust, each up to its own daily cap.</summary>
        internal static float TalkTrust = 1f, TalkDailyCap = 10f;
        /// <summary>
        /// Each talk offers TalkTrust, up to TalkDailyCap per day. Ordering works the same way with
        /// its own keys and cap.
        /// </summary>
        internal static void Talked(bool munin)
        { Together(munin, TalkTrust, TalkDailyCap, TalkDayKey, TalkKey, "розмова"); }

        internal static float OrderTrust = 1f, OrderDailyCap = 8f;
        internal static void Ordered(bool munin)
        { Together(munin, OrderTrust, OrderDailyCap, OrderDayKey, OrderKey, "наказ"); }

        private static void Together(bool munin, float amount, float cap, string dayKey, string key, string why)
        {
            ItemDrop.ItemData item = Worn(munin);
            if (item == null || amount <= 0f) return;
            int day = Day();
            int d; float used = 0f;
            // A stored day equal to or later than today keeps the counter, so a day number that
            // went backwards doesn't reset it. A missing or unparsable day leaves used at 0.
            if (int.TryParse(Read(item, dayKey), out d) && d >= day)
                float.TryParse(Read(item, key), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out used);
            // The offer is cut to what is left of this activity's cap, and DeedFor may cut it
            // further by the deed cap. Example: with 9.5 of talk used today, an offer of 1 becomes
            // 0.5.
            float add = DeedFor(munin, Mathf.Min(amount, cap - used), why);
            if (add <= 0f) return;
            // The counters are written only when something was gained, and the day kept is the
            // later of the stored day and today.
            Write(item, dayKey, Mathf.Max(d, day).ToString());
            Write(item, key, (used + add).ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture));
        }

        private static float DeedFor(bool munin, float amount, string why)
        {
            ItemDrop.ItemData item = Worn(munin);
            // Nothing is gained for a missing, foreign, sleeping, top-level, Full or away raven.
            // The return value is what was really added.
            if (item == null || amount <= 0f || Stranger(item, Player.m_localPlayer) || Need(item) <= 0f || Full(item)) return 0f;
            if (Away(item)) return 0f;
            int day = Day();
            float used = 0f;
            int d;
            if (int.TryParse(Read(item, DeedDayKey), out d) && d >= day)
                float.TryParse(Read(item, DeedKey), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out used);
            // Example: with 38 of 40 already gained today, an offer of 5 gives 2. The day written
            // below makes the count start over on a new day.
            float add = Mathf.Min(amount, DeedDailyCap - used);
            if (add <= 0f) return 0f;
            add = Add(item, munin, add, true, why);
            if (add <= 0f) return 0f;
            Write(item, DeedDayKey, day.ToString());
            Write(item, DeedKey, (used + add).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            return add;
        }

        // ---------------- feeding ----------------

        internal sealed class Food
        {
            /// <summary>
            /// Points is the trust value from the food string. Class comes from Satiety.ClassOf and
            /// decides CanEat. Fill is that class's satiety fill.
            /// </summary>
            public string Prefab, Name;
            public int Points, Class;
            public float Fill;
        }

        /// <summary>
        /// Entries are "prefab:points" with an optional third ":class" part. Foods drops entries of
        /// any other shape, entries with non-integer points, and entries whose prefab the game
        /// doesn't know.
        /// </summary>
        internal static string HuginFoods = "Raspberry:5,Blueberries:6,Cloudberry:10,Honey:8,Mushroom:5,MushroomYellow:8,MushroomBlue:12,MushroomJotunPuffs:12,MushroomMagecap:14,Fish1:6,Fish2:8,Fish5:10,Fish4_cave:12,Fish6:12,Fish7:12,Fish8:12,Fish9:14,Fish10:14,Fish11:16,Fish12:16";
        internal static string MuninFoods = "RawMeat:5,DeerMeat:6,NeckTail:5,WolfMeat:10,LoxMeat:12,SerpentMeat:14,HareMeat:12,ChickenMeat:12,BugMeat:14,AsksvinMeat:16,VoltureMeat:16,BoneMawSerpentMeat:16";

        /// <summary>
        /// Per-side food-list cache, with the string and the ObjectDB it was built from.
        /// </summary>
        private static readonly List<Food>[] _foods = new List<Food>[2];
        private static readonly string[] _foodsFrom = new string[2];
        private static readonly ObjectDB[] _foodsDb = new ObjectDB[2];

        /// <summary>The full list of delicacies for this raven — "prefab:points,…"; for Hugin and for Munin — its own.</summary>
        internal static List<Food> Foods(bool munin)
        {
            int side = munin ? 1 : 0;
            string raw = munin ? MuninFoods : HuginFoods;
            // The cache is reused only for the same string and the same non-null ObjectDB. Without
            // an ObjectDB every entry is skipped, so the empty list is rebuilt on each call until
            // the database exists.
            if (_foods[side] != null && _foodsFrom[side] == raw && _foodsDb[side] == ObjectDB.instance && ObjectDB.instance != null)
                return _foods[side];
            List<Food> list = new List<Food>();
            foreach (string part in raw.Split(','))
            {
                string[] kv = part.Split(':');
                int p;
                if (kv.Length >= 2 && kv.Length <= 3 && int.TryParse(kv[1].Trim(), out p))
                {
                    int cls = 0;
                    // A missing or unparsable class stays 0, and Satiety.ClassOf decides the class
                    // from the prefab and points.
                    if (kv.Length == 3) int.TryParse(kv[2].Trim(), out cls);
                    // The name from the game itself, in the game's display language.
                    GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv[0].Trim()) : null;
                    ItemDrop it = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (it == null) continue; // Not in the game — don't offer it.
                    Food f = new Food { Prefab = kv[0].Trim(), Points = p };
                    f.Class = Satiety.ClassOf(f.Prefab, p, cls);
                    f.Fill = Satiety.FillOfClass(f.Class);
                    f.Name = Localization.instance != null ? Localization.instance.Localize(it.m_itemData.m_shared.m_name) : it.m_itemData.m_shared.m_name;
                    list.Add(f);
                }
            }
            _foods[side] = list;
            _foodsFrom[side] = raw;
            _foodsDb[side] = ObjectDB.instance;
            return list;
        }

        /// <summary>Levels 1–2 eat food classes 1–3, levels 3–5 classes 2–4, above five classes 2–5.
        /// A sleeping raven eats nothing.</summary>
        internal static bool CanEat(ItemDrop.ItemData item, Food food)
        {
            if (item == null || food == null || Level(item) < 1) return false;
            int l = Level(item);
            // Example: at level 3 a class-1 food is refused and classes 2–4 are accepted; levels 6
            // and 7 accept classes 2–5.
            int meat = l <= 2 ? 1 : 2, until = l <= 2 ? 3 : l <= 5 ? 4 : 5;
            return food.Class >= meat && food.Class <= until;
        }

        /// <summary>What the raven is willing to take at its current level — a category-based taste,
        /// minus its hate. Feed, fallback and the pouch all go through here, so a refused dish never
        /// slips into one of them unnoticed.</summary>
        internal static List<Food> EdibleFoods(bool munin, ItemDrop.ItemData item)
        {
            List<Food> all = new List<Food>();
            foreach (Food f in Foods(munin))
                if (CanEat(item, f) && !Quirks.Dislikes(item, f.Prefab)) all.Add(f);
            return all;
        }

        internal static string FoodRuleText(int level)
        {
            // These bands mirror CanEat; level 0 falls into the first text even though a sleeping
            // raven eats nothing.
            if (level <= 2) return "довіра 1–2: їжа класів 1–3";
            if (level <= 5) return "довіра 3–5: їжа класів 2–4";
            return "довіра 6–7: їжа класів 2–5";
        }

        internal static bool Hungry(ItemDrop.ItemData item, Player p)
        {
            // Satiety at or below 40 counts as hungry, the same threshold FedToday uses from the
            // other side. Away, foreign and sleeping ravens are never reported as hungry.
            return item != null && Active(item) && !Stranger(item, p) && !Away(item) && Satiety.Value(item) <= 40f;
        }

        internal static bool FedToday(ItemDrop.ItemData item)
        {
            return Satiety.Value(item) > 40f;
        }

        /// <summary>How many items of this prefab the player carries.</summary>
        internal static int Have(Player p, string prefab)
        {
            int n = 0;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) n += it.m_stack;
            return n;
        }

        /// <summary>Feeds the worn raven by hand, from the player's backpack.</summary>
        internal static string Feed(Player p, bool munin, Food food)
        {
            bool ate;
            // The out flag is dropped; hand feeding reports only through the returned text.
            return Feed(p, munin, food, false, out ate);
        }

        internal static string FeedFromPouch(Player p, bool munin, Food food, out bool ate)
        {
            // Returns null when the pouch leaves the food alone; ate tells the caller whether
            // anything was eaten.
            return Feed(p, munin, food, true, out ate);
        }

        private static string Feed(Player p, bool munin, Food food, bool pouch, out bool ate)
        {
            // The checks run in a fixed order, and the first one that fails returns its message:
            // worn, awake, owned, present, not sulking (hand feeding only), on the shoulder, and a
            // food given.
            ate = false;
            ItemDrop.ItemData item = Worn(munin);
            if (item == null) return Plugin.RavenName(munin) + " зараз не на тобі.";
            if (!Active(item)) return Plugin.RavenName(munin) + " ще спить: спершу ритуал.";
            if (Stranger(item, p)) return Plugin.RavenName(munin) + " не твій — з твоїх рук не їсть.\nЙого господар: " + OwnerName(item) + ".";
            if (Away(item)) return AwayAction(munin, item, "нема кого годувати");
            string off;
            string mood = pouch ? null : Quirks.Sulk(p, munin);
            if (mood != null) return mood + ": навіть їсти з твоїх рук не хоче.";
            if (RavenSkills.OffShoulder(p, munin, out off)) return Plugin.RavenName(munin) + " зараз " + off + ".\nНагодуєш, коли повернеться на плече.";
            if (food == null) return Plugin.RavenName(munin) + " не розуміє, що ти йому пропонуєш.";
            // The pouch feeds the raven by itself and takes only what it may and wants to eat,
            // while it still has room — anything else is simply left alone.
            if (pouch && (!CanEat(item, food) || Quirks.Dislikes(item, food.Prefab)
                || Satiety.Value(item) >= 99.5f)) return null;
            // The pouch skips silently when the food isn't allowed, is disliked, or satiety is at
            // 99.5 or more. Hand feeding instead gets a spoken refusal plus the level's food rule.
            if (!CanEat(item, food))
            {
                // He refuses with a word of his own, never a silent no.
                string refusal = Satiety.Say(p, munin, "food_refused");
                RavenSkills.SayFromShoulder(p, munin, !string.IsNullOrEmpty(refusal) ? refusal : (munin
                    ? "Не тицяй мені це. Ще не доріс до такого харчу."
                    : "Дякую, але це поки не моя їжа. Доведеться тобі її з'їсти."));
                return Plugin.RavenName(munin) + " відмовився від " + food.Name + ": " + FoodRuleText(Level(item)) + ".";
            }
            // A picky refusal returns before any item is removed.
            string taste = Quirks.PickyRefuses(p, munin, item, food);
            if (taste != null)
            {
                Quirks.Act(p, munin, "Воротить дзьоб");
                return taste;
            }
            float before = Satiety.Value(item);
            if (before >= 99.5f) return Plugin.RavenName(munin) + " більше не влізе: ситий по самий дзьоб.";
            if (!pouch)
            {
                if (Have(p, food.Prefab) <= 0) return "У тебе нема: " + food.Name + ".";
                // One item is removed by the shared name that FindName returns; the pouch path
                // removes nothing here.
                p.GetInventory().RemoveItem(FindName(p, food.Prefab), 1, -1, false);
            }
            ate = true;
            Nicks.OnFed(item);
            bool favored = Satiety.IsFav(item, food.Prefab);
            // revealed is true only the first time a favorite is fed while it is still unknown.
            // The favorite is revealed below, after this flag has been read.
            bool revealed = favored && !Satiety.FavKnown(item);
            // Trust and satiety are both worked out with the favored flag. Trust goes through Add,
            // which clamps to Need, and only the trust actually gained is charged to the food cap.
            float t = Satiety.TrustOf(item, food, favored);
            Satiety.Change(item, Satiety.FillOf(food, favored));
            float after = Satiety.Value(item);
            Strike.Fed(item, favored ? Satiety.FavFedMul : 1f);
            float gained = t > 0f ? Add(item, munin, t, true, null) : 0f;
            if (gained > 0f) FoodTaken(item, gained);
            // capOff separates the two no-trust cases. One is a hungry (≤40), still-growing raven
            // that got nothing because today's food cap is used up; the other is a raven that
            // simply wasn't hungry.
            bool capOff = t <= 0f && FoodLeftToday(item) <= 0f && Need(item) > 0f && !Full(item) && before <= 40f;
            if (revealed) Satiety.Reveal(item);
            RavenTalk.Fed(munin, food.Name);
            if (!pouch) Quirks.Fed(p, munin);
            // Example: a gain of 2.5 shows as "+2,5" with a comma. Gains under 0.05 show one of
            // the no-trust reasons, or nothing when the raven can't grow.
            string how = gained >= 0.05f ? ", довіра +" + gained.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')
                : (Need(item) <= 0f || Full(item)) ? "" : capOff ? ", довіри — ні (на сьогодні з їжі вже " + RavenAbilities.R(FoodDailyCap) + ")" : ", довіри — ні (не був голодний)";
            if (pouch)
            {
                // The pouch speaks only with probability RavenPouch.SayChance. The star marks a
                // favorite that was already known, not one just revealed.
                if (UnityEngine.Random.value < RavenPouch.SayChance)
                {
                    string quiet = revealed ? Satiety.FavLineSaid(p, munin, true, food.Name)
                        : Satiety.Say(p, munin, "pouch_ate", "food", food.Name);
                    if (!string.IsNullOrEmpty(quiet)) RavenSkills.SayFromShoulder(p, munin, quiet);
                }
                return Plugin.RavenName(munin) + " сам поїв із торби: " + food.Name + (favored && !revealed ? " ★" : "") + ". Ситість " + Mathf.RoundToInt(before) + " → " + Mathf.RoundToInt(after) + how + "." + (revealed ? "\nЦе його улюблена їжа!" : "");
            }
            // The spoken line for hand feeding is picked in this order: the favorite line; a
            // stuffed line when satiety crosses 90 (for example 85 → 95); a full line when satiety
            // was above 40; a composed line; then a fixed fallback.
            string sound = favored ? Satiety.FavLineSaid(p, munin, revealed, food.Name)
                : (before <= 90f && after > 90f) ? Satiety.StuffedSaid(p, munin)
                : before > 40f ? Satiety.Say(p, munin, "fed_full") : null;
            if (string.IsNullOrEmpty(sound) && Plugin.Instance != null)
                sound = Plugin.Instance.ComposeTagged(p, munin, "fed");
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(sound)
                ? (munin ? "Ням. Більше давай, скупердяю." : "Дякую. Смачно.") : sound);
            return Plugin.RavenName(munin) + " з'їв: " + food.Name + (favored ? " ★" : "") + ". Ситість " + Mathf.RoundToInt(before) + " → " + Mathf.RoundToInt(after) + how + "." + (revealed ? "\nЦе його улюблена їжа!" : "");
        }

        /// <summary>The item's shared name in the player's inventory, used to remove it by name; the prefab name if none is carried.</summary>
        internal static string FindName(Player p, string prefab)
        {
            // The first stack with that drop prefab gives the name; RemoveItem then takes from
            // items with that shared name.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) return it.m_shared.m_name;
            return prefab;
        }

        internal static List<Step> Steps()
        {
            // Unlike Foods, this cache is kept even with a null ObjectDB, and steps are never
            // dropped for a missing prefab; their Name is then the prefab name.
            if (_steps != null && _stepsFrom == Heads && _stepsDb == ObjectDB.instance) return _steps;
            List<Step> list = new List<Step>();
            foreach (string part in Heads.Split(','))
            {
                string[] kv = part.Split(':');
                int n;
                // Only an entry with exactly two parts and a positive count becomes a step, so
                // each invalid entry lowers MaxLevel by one.
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out n) && n > 0)
                {
                    Step s = new Step { Prefab = kv[0].Trim(), Count = n };
                    // The same in-game name as for food.
                    GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(s.Prefab) : null;
                    ItemDrop it = go != null ? go.GetComponent<ItemDrop>() : null;
                    s.Name = it != null && Localization.instance != null
                        ? Localization.instance.Localize(it.m_itemData.m_shared.m_name) : s.Prefab;
                    list.Add(s);
                }
            }
            _steps = list;
            _stepsFrom = Heads;
            _stepsDb = ObjectDB.instance;
            return list;
        }

        internal static Step NextStep(ItemDrop.ItemData item)
        {
            List<Step> steps = Steps();
            int l = Level(item);
            // Level 0 gets steps[0], the waking ritual. At MaxLevel there is no next step, so null
            // is returned.
            return l < 0 || l >= steps.Count ? null : steps[l];
        }

        private static BossStone[] _stones;
        private static float _stonesAt = -1f;

        internal static BossStone[] Stones()
        {
            // The scene scan runs at most every half second of unscaled time, and also at once if
            // the clock reads earlier than the last scan.
            if (_stones == null || Time.unscaledTime - _stonesAt > 0.5f || Time.unscaledTime < _stonesAt)
            {
                _stones = UnityEngine.Object.FindObjectsByType<BossStone>(FindObjectsSortMode.None);
                _stonesAt = Time.unscaledTime;
            }
            return _stones;
        }

        internal static BossStone StoneFor(Player p, string trophy)
        {
            BossStone all = null, near = null;
            // Both searches start at RitualRange + 5 (30), so stones farther away are ignored. A
            // stone that supports the trophy wins over a nearer one that doesn't; otherwise the
            // nearest stone is returned, or null if there is none.
            float mine = RitualRange + 5f, any = RitualRange + 5f;
            foreach (BossStone s in Stones())
            {
                if (s == null) continue;
                float d = Vector3.Distance(s.transform.position, p.transform.position);
                if (d < any) { any = d; near = s; }
                if (d < mine && trophy != null && s.m_itemStand != null && s.m_itemStand.m_supportedItems != null)
                    foreach (ItemDrop it in s.m_itemStand.m_supportedItems)
                        if (it != null && it.gameObject.name == trophy) { mine = d; all = s; break; }
            }
            return all != null ? all : near;
        }

        /// <summary>The stone within ritual range whose stand supports the required trophy, or null.</summary>
        internal static BossStone ExactStone(Player p, string trophy)
        {
            // Returns the first matching stone within RitualRange in scan order, not the nearest
            // one.
            if (p == null || trophy == null) return null;
            foreach (BossStone s in Stones())
            {
                if (s == null || s.m_itemStand == null || s.m_itemStand.m_supportedItems == null) continue;
                if (Vector3.Distance(s.transform.position, p.transform.position) > RitualRange) continue;
                foreach (ItemDrop it in s.m_itemStand.m_supportedItems)
                    if (it != null && it.gameObject.name == trophy) return s;
            }
            return null;
        }

        /// <summary>Is the required head actually hung on its stone right now. Null when there is no
        /// stone near enough to ask.</summary>
        internal static bool? TrophyHung(Player p, string trophy)
        {
            // Null means there is no stone in range to ask. False covers both cases of no stone
            // for this trophy nearby and an empty stand.
            if (!AtStones(p)) return null;
            BossStone s = ExactStone(p, trophy);
            return s != null && s.m_itemStand.HaveAttachment();
        }

        /// <summary>Writes every supported head's hung state near the player into the player's data,
        /// at most every three seconds.</summary>
        internal static void WatchStones(Player p)
        {
            // The three-second throttle is taken before the AtStones check, so a player away from
            // the stones also waits the full interval.
            if (p == null || Time.time < _watchAt) return;
            _watchAt = Time.time + 3f;
            if (!AtStones(p)) return;
            foreach (BossStone s in Stones())
            {
                if (s == null || s.m_itemStand == null || s.m_itemStand.m_supportedItems == null) continue;
                if (Vector3.Distance(s.transform.position, p.transform.position) > RitualRange) continue;
                // Stands without a valid ZNetView are skipped. The single hung state of a stand is
                // copied to every trophy it supports.
                ZNetView v = s.m_itemStand.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                string on = s.m_itemStand.HaveAttachment() ? "1" : "0";
                foreach (ItemDrop it in s.m_itemStand.m_supportedItems)
                    if (it != null) p.m_customData[HungPrefix + it.gameObject.name] = on;
            }
        }

        private static float _watchAt;

        /// <summary>Hung-state for the overlay, with a memory: the live state when a stone is near,
        /// otherwise the last state seen for this trophy.</summary>
        internal static bool? TrophyHungKnown(Player p, string trophy, out bool live)
        {
            // live is true only when a stone answered. That answer is stored, so later calls away
            // from the stones return it; null means the trophy was never seen.
            bool? h = TrophyHung(p, trophy);
            live = h.HasValue;
            if (p == null || trophy == null) return h;
            if (h.HasValue) p.m_customData[HungPrefix + trophy] = h.Value ? "1" : "0";
            string o;
            if (p.m_customData.TryGetValue(HungPrefix + trophy, out o))
                return o == "1";
            return null;
        }

        internal static bool AtStones(Player p)
        {
            // p must not be null here, since its position is read for every stone.
            foreach (BossStone s in Stones())
                if (s != null && Vector3.Distance(s.transform.position, p.transform.position) <= RitualRange) return true;
            return false;
        }

        /// <summary>The level-up ritual: only near the stones, with the boss's head hung and the trophies in hand.</summary>
        internal static string Ritual(Player p, bool munin)
        {
            // The checks run in order: worn, present, on the shoulder, not sulking, owned, a next
            // step exists, Full, at the stones, head hung, enough trophies. The first one that
            // fails returns its message and nothing changes.
            ItemDrop.ItemData item = Worn(munin);
            if (item == null) return Plugin.RavenName(munin) + " зараз не на тобі.";
            if (Away(item)) return AwayAction(munin, item, "ритуал без нього не проведеш");
            string off;
            if (RavenSkills.OffShoulder(p, munin, out off)) return Plugin.RavenName(munin) + " зараз " + off + ".\nРитуал — коли повернеться на плече.";
            string mood = Quirks.Sulk(p, munin);
            if (mood != null) return mood + ".\nРитуал — коли відійде.";
            if (Stranger(item, p)) return Plugin.RavenName(munin) + " не твій — обряд з ним проведе лише " + OwnerName(item) + ".";
            Step step = NextStep(item);
            if (step == null) return Plugin.RavenName(munin) + " уже довіряє тобі цілком.";
            if (!Full(item)) return Plugin.RavenName(munin) + " ще не готовий: довіра "
                + Mathf.FloorToInt(Points(item)) + "/" + Mathf.RoundToInt(Need(item)) + ".";
            if (!AtStones(p))
            {
                return munin ? "Тут Мунін обряду не прийме, йолопе.\nДо Жертовних каменів!"
                             : "Хугін чекатиме біля Жертовних каменів.\nТут обряду не буде.";
            }
            bool? hung = TrophyHung(p, step.Prefab);
            if (hung != true) return munin ? "Мунін на голі камені не клює.\nСпершу повісь " + step.Name
                    + " на камінь цього боса, тоді й поговоримо."
                : "Хугін дивиться на порожній камінь.\nСпершу повісь " + step.Name
                    + " на камінь цього боса — тоді обряд.";
            if (Have(p, step.Prefab) < step.Count)
                return "Потрібно: " + step.Name + " ×" + step.Count + " (є " + Have(p, step.Prefab) + ").";
            // Example: at level 2 with 200/200 points and two heads carried, both heads are
            // removed and the level becomes 3 with 0 points.
            p.GetInventory().RemoveItem(FindName(p, step.Prefab), step.Count, -1, false);
            // first is read before SetLevel, and a raven woken from level 0 is bound to this
            // player here.
            bool first = Level(item) == 0;
            if (first) Bind(item, p);
            SetLevel(item, Level(item) + 1, 0f);
            Vector3 at = p.transform.position + Vector3.up * 1.2f;
            RitualFx.Play(p, munin, step.Prefab);
            LastChance.Flash(p, at, munin ? new Color(1f, 0.3f, 0.2f) : new Color(0.6f, 0.8f, 1f));
            LastChance.Ring(at, new Color(1f, 0.9f, 0.6f, 1f), munin ? new Color(0.7f, 0.1f, 0.1f, 1f) : new Color(0.3f, 0.5f, 0.9f, 1f));
            string said = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, first ? "awake" : "levelup") : null;
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(said) ? "Тепер я з тобою по-справжньому." : said);
            // Shortly after the ritual he flies off to Odin.
            Write(item, LeaveKey, (WorldNow + RitualLeaveDelay).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            Backup.Save(p, item);
            return first ? (munin ? "Мунін прокинувся й вилаявся!" : "Хугін розплющив очі й упізнав тебе!")
                         : (munin ? "Мунін, бля, визнав тебе: довіра " : "Хугін довіряє тобі більше: ") + Level(item) + " із " + MaxLevel + ".";
        }

        // ---------------- loss ----------------

        private static void Lose(ItemDrop.ItemData item, float points)
        {
            // A Full raven keeps its points, and so does one that is away or belongs to someone
            // else. SetPoints clamps at 0, so a loss never makes points negative.
            if (item == null || Full(item) || points <= 0f) return;
            // When he's away or it's a strange bird — it doesn't take trust.
            if (Away(item) || Stranger(item, Player.m_localPlayer)) return;
            SetPoints(item, Points(item) - points);
        }

        internal static void Melt(ItemDrop.ItemData item, float points)
        {
            // Unlike Lose, this doesn't check Away, but it does need an awake raven.
            if (item == null || points <= 0f || Full(item) || !Active(item) || Stranger(item, Player.m_localPlayer)) return;
            SetPoints(item, Points(item) - points);
        }

        internal static void OnDeath()
        {
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                // Each worn side loses DeathLoss scaled by GearFx.DeathMul for that item.
                Lose(item, DeathLoss * GearFx.DeathMul(item));
            }
        }

        internal static void OnTakenOff(ItemDrop.ItemData item)
        {
            if (item == null) return;
            // Example: at level 3 (Need 300), taking the raven off loses 90 points.
            Lose(item, Need(item) * TakeOffLoss);
        }

        internal static void OnRenamed(ItemDrop.ItemData item, int points)
        {
            if (item != null && points > 0) Lose(item, points);
        }

        /// <summary>Sets the satiety of both worn ravens to 30.</summary>
        internal static void ResetFeeding()
        {
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                // Satiety 30 is below the hungry threshold of 40, so both ravens count as hungry
                // afterwards.
                if (item != null) Satiety.Set(item, 30f);
            }
        }

        // ---------------- leaving and returning ----------------

        internal const string AwayKey = "RavenWatch_awayUntil", AwayWhyKey = "RavenWatch_awayWhy";

        /// <summary>
        /// Delay, in WorldNow units, between the ritual and the raven leaving.
        /// </summary>
        private const float RitualLeaveDelay = 7f;

        /// <summary>
        /// Every away and leave time is compared against this clock.
        /// </summary>
        internal static double WorldNow { get { return WorldTime.Now; } }

        internal const string LeaveKey = "RavenWatch_leaveAt";

        internal static float AwayLeft(ItemDrop.ItemData item)
        {
            double until;
            // A missing or unparsable value means not away. The remaining time goes through
            // WorldTime.Sane before it is clamped at 0.
            return item != null && double.TryParse(Read(item, AwayKey), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out until)
                ? Mathf.Max(0f, (float)WorldTime.Sane(until - WorldNow)) : 0f;
        }

        internal static bool Away(ItemDrop.ItemData item)
        {
            // A perched raven counts as away even when no timer is left.
            return AwayLeft(item) > 0f || Perches.On(item);
        }

        /// <summary>When he comes back — or that he sits on a perch.</summary>
        internal static string BackIn(ItemDrop.ItemData item)
        {
            // The perch text is used only once the timer is over; a raven on a perch with time
            // left still shows the countdown.
            return Perches.On(item) && AwayLeft(item) <= 0f ? "сидить на жердині" : "повернеться за " + RavenAbilities.Span(AwayLeft(item));
        }

        /// <summary>An action while he's away: flown off — he comes back himself; on the perch — he has to be called back.</summary>
        internal static string AwayAction(bool munin, ItemDrop.ItemData item, string what)
        {
            // Same split as BackIn: a perched raven with no timer asks the player to call it back,
            // otherwise the flown-off text gives the time left.
            return Perches.On(item) && AwayLeft(item) <= 0f
                ? Perches.Text(munin) + ": " + what + ".\nПоклич його звідти (E біля жердини)."
                : Plugin.RavenName(munin) + " відлетів: " + what + ".\nПовернеться за " + RavenAbilities.Span(AwayLeft(item)) + ".";
        }

        /// <summary>The level without a pending or ongoing trip to Odin after a ritual: that trip's level
        /// is not counted yet. 0 — asleep.</summary>
        internal static int SettledLevel(ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            int l = Level(item);
            // Ritual raises the level at once, so while the leave mark is pending or the ritual
            // trip is running, the level below it counts. Example: a raven just raised to 4 is
            // settled at 3 until it returns.
            bool leaving = !string.IsNullOrEmpty(Read(item, LeaveKey)) || Read(item, AwayWhyKey) == "ritual";
            return leaving ? Mathf.Max(0, l - 1) : l;
        }

        /// <summary>The level shown for the raven: one less while he is about to fly off to Odin.</summary>
        internal static int ShownLevel(bool munin, ItemDrop.ItemData item)
        {
            int l = Level(item);
            // Only the pending leave lowers the shown level; during the trip itself the new level
            // is shown.
            return string.IsNullOrEmpty(Read(item, LeaveKey)) ? l : Mathf.Max(0, l - 1);
        }

        private static string RitualLeaveText(bool munin)
        {
            return munin ? "Мунін полетів до Одіна хизуватися." : "Хугін полетів до Одіна з новиною.";
        }

        internal static string AwayText(bool munin, ItemDrop.ItemData item)
        {
            if (Perches.On(item) && AwayLeft(item) <= 0f) return Perches.Text(munin) + ".\nПоклич його звідти (E біля жердини).";
            if (Read(item, AwayWhyKey) == "ritual")
                return Plugin.RavenName(munin) + " у Одіна, ще " + RavenAbilities.Span(AwayLeft(item)) + ".";
            // For reasons other than perch and ritual, the text depends on level: level 1 and
            // below get the shy line, higher levels the casual one.
            string why = Level(item) <= 1
                ? (munin ? "Мунін ще тебе не терпить і відлетів." : "Хугін ще тебе соромиться й відлетів.")
                : (munin ? "Мунін полетів кудись у своїх справах." : "Хугін полетів провітритися.");
            return why + "\nПовернеться за " + RavenAbilities.Span(AwayLeft(item)) + ".";
        }

        // Sends the raven to Odin after a ritual, greets him when he returns, and lets a
        // low-level raven fly off now and then on his own.
        private static void Wander(Player p, bool munin, ItemDrop.ItemData item)
        {
            // away includes perching, while back means a timer is still running.
            bool away = Away(item);
            bool onPerch = Perches.On(item);
            bool back = AwayLeft(item) > 0f;
            double leaveAt;
            bool leaving = double.TryParse(Read(item, LeaveKey), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out leaveAt);
            // A pending leave fires once no timer is running and the leave time has come. It also
            // fires at once when the leave time lies more than 14400 ahead, which is treated as a
            // stale value.
            if (leaving && !back && (WorldNow >= leaveAt || leaveAt - WorldNow > 14400d))
            {
                item.m_customData.Remove(LeaveKey);
                // Trip length is WakeAwaySeconds (60) when the new level is 1 and
                // RitualAwaySeconds (1800) otherwise, never less than 1.
                Write(item, AwayKey, (WorldNow + Mathf.Max(1f, Level(item) <= 1 ? WakeAwaySeconds : RitualAwaySeconds)).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                Write(item, AwayWhyKey, "ritual");
                Outfits.OdinGift(munin, item);
                if (onPerch) Perches.ToOdin(p, item, munin, RitualLeaveText(munin));
                else if (p != null) RavenMsg.Center(p, RitualLeaveText(munin), 2);
                return;
            }
            string why = Read(item, AwayWhyKey);
            // The reason is kept until the raven is no longer away (timer over and not perched),
            // so the greeting waits while it sits on a perch.
            if (!away && !string.IsNullOrEmpty(why))
            {
                item.m_customData.Remove(AwayWhyKey);
                // Back from Odin with a gift.
                string odin = why == "ritual" ? Outfits.TakeNewGift(item) : null;
                if (why == "ritual") RavenAura.BackFromOdin(p, munin);
                if (p != null && why == "ritual")
                {
                    int lvl = Level(item);
                    // Coming back from a ritual trip at level 1 or level 3 queues a guide entry.
                    if (lvl == 1) Guide.Queue(p, 2, 20f);
                    if (lvl == 3) Guide.Queue(p, 3, 20f);
                }
                if (p != null) RavenMsg.Center(p, why == "ritual"
                    ? Plugin.RavenName(munin) + (Level(item) > 1 ? " повернувся і підріс." : " повернувся.") + (odin != null ? "\nОдін передав йому: " + odin + "." : "")
                    : Plugin.RavenName(munin) + " повернувся на плече.", 1);
            }
            int l = Level(item);
            // Only the low levels fly off on their own.
            if (back || leaving || l < 1 || l > WanderChance.Length) return;
            int lv = l - 1;
            double now = WorldNow;
            double next;
            if (!double.TryParse(Read(item, WanderKey), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out next)) next = 0;
            // A next roll more than 14400 ahead is treated as stale, and the check runs now.
            if (now < next && next - now <= 14400d) return;
            Write(item, WanderKey, (now + WanderCheckMinutes * 60f).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            // The first time, the key is missing and next is 0, so this pass only schedules a
            // roll. Later passes roll WanderChance, for example 45% at level 1.
            if (next <= 0 || UnityEngine.Random.value >= WanderChance[lv]) return;
            // The duration is uniform between the level's min and max minutes, whichever order
            // they are given in; level 1 gives 3–6 minutes.
            float mins = UnityEngine.Random.Range(Mathf.Min(WanderMinMinutes[lv], WanderMaxMinutes[lv]), Mathf.Max(WanderMinMinutes[lv], WanderMaxMinutes[lv]));
            Write(item, AwayKey, (now + mins * 60f).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            Write(item, AwayWhyKey, "shy");
            string text = l == 1 ? (munin ? "Мунін ще тебе не терпить і відлетів." : "Хугін ще тебе соромиться й відлетів.")
                : (munin ? "Мунін полетів кудись у своїх справах." : "Хугін полетів провітритися.");
            if (onPerch) Perches.ToOdin(p, item, munin, text + "\nЗгодом повернеться на плече.");
            else if (p != null) RavenMsg.Center(p, text + "\nЗгодом повернеться.", 3);
        }

        /// <summary>Clears the away and leave marks on both worn ravens.</summary>
        internal static void ResetAway()
        {
            // Unlike Returned, this keeps points and the wander schedule and leaves satiety alone.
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

        internal static void Tick(Player p)
        {
            RavenPouch.Guard();
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                // With no worn raven on a side, its starving flag is cleared and the starvation
                // tracker forgotten, so a raven put back on starts a fresh delay.
                if (item == null)
                {
                    NetFlag.Set(p, munin ? StarveKeyM : StarveKeyH, false);
                    StarveItem[munin ? 1 : 0] = null;
                    continue;
                }
                // An awake raven without an owner is bound to the player wearing it. This includes
                // items that never had a level key and so read as level 1.
                if (Active(item) && string.IsNullOrEmpty(Read(item, OwnerKey))) Bind(item, p);
                // Wander runs first, so any leave that has just become a trip, or a return, is
                // already written to the item before Peck, Starve and the pouch check Away in the
                // same tick.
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
