/*
 * Keeps each raven item's trust state in its custom-data dictionary as invariant-culture strings:
 * a level from 0 (asleep) up to the number of ritual steps, and points that fill toward the next
 * level. Points come in through Add, which is reached via Gift, via DeedFor under its daily deed
 * cap, via Together's per-activity caps and via Feed. They go out through Lose, Melt and Offend.
 * Once points reach Need, Ritual at a boss stone consumes trophies, raises the level and stamps a
 * leave time. Tick then runs per frame for both sides, driving ownership binding, Wander's timed
 * absences and returns, stranger pecks and starvation pecks, while a Harmony postfix on
 * BossStone.Start collects the stones used for range checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class Trust
    {
        /// <summary>
        /// Keys into the raven item's m_customData. Floats are written in invariant culture so they
        /// parse the same on any locale. DeedDayKey and DeedKey together hold the world day and the
        /// base points already counted toward DeedDailyCap on that day.
        /// </summary>
        const string LevelKey = "RavenWatch_trustLevel";
        const string PointsKey = "RavenWatch_trust";
        const string DeedDayKey = "RavenWatch_deedDay";
        const string DeedKey = "RavenWatch_deedToday";
        /// <summary>
        /// Seconds of world time between a finished ritual and the flight to Odin. Ritual stamps
        /// LeaveKey with now plus this, and Wander acts on it.
        /// </summary>
        const float RitualLeaveDelay = 7f;
        /// <summary>
        /// Strength runs linearly from MinStrength at level 1 (and level 0) to MaxStrength at the
        /// top level.
        /// </summary>
        internal static float MinStrength = 100f;
        internal static float MaxStrength = 300f;
        /// <summary>
        /// Need multiplies this by the current level, so level 1 needs 100 and level 3 needs 300.
        /// </summary>
        internal static float PerLevelPoints = 100f;   // points needed per level
        /// <summary>
        /// With a deed of 10, the side's own raven is offered 5 and the other 3.5, each then
        /// limited by its own DeedDailyCap.
        /// </summary>
        internal static float DeedOwnShare = 0.5f;     // of each deed, the worn raven
        internal static float DeedOtherShare = 0.35f;  // of each deed, the other raven
        internal static float DeedDailyCap = 40f;      // trust a day from deeds
        /// <summary>
        /// Applies above DeathEarlyLevels; at or below it OnDeath uses DeathLossEarly. Both are
        /// scaled by gear, omen and breed multipliers.
        /// </summary>
        internal static float DeathLoss = 20f;
        // Share of the step's need that is lost when the raven is taken off.
        internal static float TakeOffLoss = 0.3f;
        /// <summary>
        /// Network flag names that Starve sets each tick and Tick clears when the side is empty, so
        /// other clients can read whether a raven is starving.
        /// </summary>
        internal const string StarveKeyH = "RavenWatch_StarveH";
        internal const string StarveKeyM = "RavenWatch_StarveM";
        internal static float HungryLossPerDay = 10f;
        /// <summary>
        /// Radius used by AtStones, ExactStone and WatchStones. StoneFor searches a little further,
        /// up to this plus 5.
        /// </summary>
        internal static float RitualRange = 25f;
        /// <summary>
        /// Length of the first flight to Odin after waking, when the raven is at level 1. Later
        /// rituals use RitualAwaySeconds.
        /// </summary>
        internal static float WakeAwaySeconds = 60f;
        internal static float RitualAwaySeconds = 300f;
        internal static float WanderCheckMinutes = 10f;
        /// <summary>
        /// Indexed by level minus one, so only levels 1 and 2 wander; Wander returns early for any
        /// level beyond the array length. Level 1 leaves on 45 % of checks and level 2 on 15 %.
        /// </summary>
        internal static float[] WanderChance = new[] { 0.45f, 0.15f }; // by trust level
        /// <summary>
        /// Flight length bounds in minutes, indexed the same way. Wander orders min and max itself,
        /// so swapped values still work.
        /// </summary>
        internal static float[] WanderMinMinutes = new[] { 3f, 2f };   // min
        internal static float[] WanderMaxMinutes = new[] { 6f, 4f };
        /// <summary>
        /// AwayKey holds the world time the raven comes back. AwayWhyKey holds the reason, which
        /// stays set after the timer runs out until Wander handles the return.
        /// </summary>
        const string AwayKey = "RavenWatch_awayUntil";
        const string AwayWhyKey = "RavenWatch_awayWhy";
        /// <summary>
        /// Return handlers for away reasons other than errand, post, odincall and ritual. Once the
        /// raven is back, Wander looks up the stored reason here and calls the handler with the
        /// player, side and item.
        /// </summary>
        internal static readonly Dictionary<string, System.Action<Player, bool, ItemDrop.ItemData>> BackFrom = new Dictionary<string, System.Action<Player, bool, ItemDrop.ItemData>>();

        /// <summary>
        /// Used when the wander check is due but FreeToLeave refuses; the next check is pushed only
        /// this far ahead instead of a full WanderCheckMinutes.
        /// </summary>
        internal static float FreeRetrySeconds = 60f; // if he could not get away, he tries again in a minute
        /// <summary>
        /// A food entry parsed from HuginFoods or MuninFoods. Points is the listed number, Class
        /// and Fill come from Satiety, and Name is localised when a localisation instance exists.
        /// </summary>
        internal sealed class Food { public string Prefab; public int Points; public string Name; public int Class; public float Fill; }

        /// <summary>
        /// Ritual heads in order, as "prefab:count" pairs. Entry n is the trophy needed to go from
        /// level n to n+1, and the number of valid entries sets MaxLevel. The count of the first
        /// entry also feeds WakeText.
        /// </summary>
        internal static string Heads = "TrophyEikthyr:2,TrophyTheElder:2,TrophyBonemass:2,TrophyDragonQueen:2,TrophyGoblinKing:2,TrophySeekerQueen:2,TrophyFader:2";

        internal const string OldHeads = "TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3";
        internal const string ThreeHeads = "TrophyEikthyr:3,TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3";

        /// <summary>
        /// Entries are "prefab:points" or "prefab:points:class" and are parsed by Foods, one list
        /// per raven. Entries whose prefab is missing from the ObjectDB are dropped.
        /// </summary>
        internal static string HuginFoods = "Raspberry:5,Blueberries:6,Cloudberry:10,Honey:8,Mushroom:5,MushroomYellow:8,MushroomBlue:12,MushroomJotunPuffs:12,MushroomMagecap:14,Fish1:6,Fish2:8,Fish5:10,Fish4_cave:12,Fish6:12,Fish7:12,Fish8:12,Fish9:14,Fish10:14,Fish11:16,Fish12:16";
        internal static string MuninFoods = "RawMeat:5,DeerMeat:6,NeckTail:5,WolfMeat:10,LoxMeat:12,SerpentMeat:14,HareMeat:12,ChickenMeat:12,BugMeat:14,AsksvinMeat:16,VoltureMeat:16,BoneMawSerpentMeat:16";

        /// <summary>
        /// Cache of Steps(), valid while Heads and ObjectDB.instance are the same ones it was built
        /// from.
        /// </summary>
        static List<Step> _steps;
        static string _stepsFrom;
        static ObjectDB _stepsDb;
        internal sealed class Step { public string Prefab; public int Count; public string Name; }
        /// <summary>
        /// KnownStones gathers every started BossStone, and _stones is its array snapshot.
        /// _stonesNew marks that a stone was added since the last snapshot.
        /// </summary>
        static readonly List<BossStone> KnownStones = new List<BossStone>();
        static BossStone[] _stones = new BossStone[0];
        static bool _stonesNew;

        /// <summary>
        /// When positive, LevelWorn returns this instead of the worn raven's level, so every
        /// trust-scaled value follows it.
        /// </summary>
        internal static int LevelAs;

        /// <summary>
        /// With the default Heads this is 7, so levels run from 0 (asleep) to 7 (top).
        /// </summary>
        internal static int MaxLevel { get { return Steps().Count; } }

        /// <summary>
        /// Returns null when the item, its dictionary or the key is missing, so each parser below
        /// falls back to its default.
        /// </summary>
        static string Read(ItemDrop.ItemData item, string key)
        {
            string v;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Creates the dictionary on first write. The item itself must be non-null.
        /// </summary>
        static void Write(ItemDrop.ItemData item, string key, string v)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[key] = v;
        }

        /// <summary>
        /// A missing or unparsable level reads as 1, not 0; InitNew writes 0, the sleeping state.
        /// Stored values are clamped to 0..MaxLevel.
        /// </summary>
        internal static int Level(ItemDrop.ItemData item)
        {
            int v;
            return !int.TryParse(Read(item, LevelKey), out v) ? 1 : Mathf.Clamp(v, 0, MaxLevel);
        }

        /// <summary>
        /// Missing, unparsable or negative points read as 0.
        /// </summary>
        internal static float Points(ItemDrop.ItemData item)
        {
            float v;
            return !float.TryParse(Read(item, PointsKey), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? 0f : Mathf.Max(0f, v);
        }

        /// <summary>
        /// Points needed to finish the current level: 100 × level for levels 1 to MaxLevel−1. Level
        /// 0 and the top level need 0, which Add, DeedFor and Offend treat as having no points to
        /// gain or lose.
        /// </summary>
        internal static float Need(ItemDrop.ItemData item)
        {
            int level = Level(item);
            return level > 0 && level < MaxLevel ? PerLevelPoints * level : 0f;
        }

        internal static bool Active(ItemDrop.ItemData item)
        {
            return item != null && Level(item) >= 1;
        }

        /// <summary>
        /// Ready for the next ritual. The top level is not full, since no step follows it. Level 0
        /// counts as full, so Ritual's readiness check passes for the waking ritual with no points.
        /// Otherwise points must reach Need, e.g. 200 of 200 at level 2.
        /// </summary>
        internal static bool Full(ItemDrop.ItemData item)
        {
            int level = Level(item);
            if (level >= MaxLevel) return false;
            if (level <= 0) return true;
            return Points(item) >= Need(item);
        }

        /// <summary>
        /// Marks a raven as asleep only when no level has ever been written, so an existing level
        /// is kept.
        /// </summary>
        internal static void InitNew(ItemDrop.ItemData item)
        {
            if (Read(item, LevelKey) != null) return;
            Write(item, LevelKey, "0");
        }

        /// <summary>
        /// Clamps to 0..Need. At level 0 or the top level Need is 0, so 0 is stored. Writes at most
        /// two decimals.
        /// </summary>
        static void SetPoints(ItemDrop.ItemData item, float v)
        {
            float need = Need(item);
            Write(item, PointsKey, Mathf.Clamp(v, 0f, need > 0f ? need : 0f).ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The level is written first because SetPoints clamps against the new level's Need;
        /// SetLevel(item, 3, 500) stores 300.
        /// </summary>
        internal static void SetLevel(ItemDrop.ItemData item, int level, float points)
        {
            Write(item, LevelKey, Mathf.Clamp(level, 0, MaxLevel).ToString());
            SetPoints(item, points);
        }

        /// <summary>
        /// Linear from MinStrength to MaxStrength over levels 1 to MaxLevel, rounded: with 7
        /// levels, level 4 gives 100 + 200 × 3 / 6 = 200. Level 0 counts as level 1, and span is
        /// kept at least 1 so a one-step list does not divide by zero.
        /// </summary>
        internal static float Strength(ItemDrop.ItemData item)
        {
            int span = Mathf.Max(1, MaxLevel - 1);
            return Mathf.Round(MinStrength + (MaxStrength - MinStrength) * Mathf.Max(0, Level(item) - 1) / span);
        }

        // The raven the local player wears on that side
        internal static ItemDrop.ItemData Worn(bool munin)
        {
            // RavenItem.Worn fills both sides in one call; the requested side is picked from the
            // pair.
            ItemDrop.ItemData hugin, munin_;
            RavenItem.Worn(Player.m_localPlayer, out hugin, out munin_);
            return munin ? munin_ : hugin;
        }

        /// <summary>
        /// The Src arrays hold eight entries, one per level from 0 to 7, and pass through Lang.Arr
        /// on each read.
        /// </summary>
        static string[] HuginRanks => Lang.Arr(HuginRanksSrc);
        static string[] MuninRanks => Lang.Arr(MuninRanksSrc);
        private static readonly string[] HuginRanksSrc = Lang.Keys("Чужий", "Насторожений", "Придивляється", "Знайомий", "Супутник", "Довірений", "Побратим", "Око Одіна");
        private static readonly string[] MuninRanksSrc = Lang.Keys("Чужий", "Терпить тебе", "Бурчить менше", "Майже свій", "Бойовий кум", "Кровний брат", "Кат твоїх ворогів", "Пам'ять Одіна");

        /// <summary>
        /// Levels outside the array clamp to the nearest end, so a longer Heads list shows the last
        /// rank for every extra level.
        /// </summary>
        internal static string Rank(bool munin, int level)
        {
            string[] ranks = munin ? MuninRanks : HuginRanks;
            return ranks[Mathf.Clamp(level, 0, ranks.Length - 1)];
        }

        internal static string RankLine(bool munin, ItemDrop.ItemData item)
        {
            int level = Level(item);
            return Lang.F("Довіра: <color=#FFD54F>{0}</color>", Rank(munin, level));
        }

        /// <summary>
        /// Reads the count of the first Heads entry for the waking text. With no colon, n stays 2;
        /// a colon followed by an unparsable count leaves n at 0, since TryParse resets its out
        /// value.
        /// </summary>
        internal static string WakeText()
        {
            int n = 2;
            string first = Heads.Split(',')[0];
            int i = first.IndexOf(':');
            if (i > 0) int.TryParse(first.Substring(i + 1).Trim(), out n);
            return Lang.F("{0} Ейктюра", Lang.N(n, ""));
        }

        /// <summary>
        /// Level used for all trust scaling: the LevelAs override first, then the worn raven, and 1
        /// when nothing is worn, so bonuses start at their first-step value.
        /// </summary>
        internal static int LevelWorn(bool munin)
        {
            if (LevelAs > 0) return LevelAs;
            ItemDrop.ItemData item = Worn(munin);
            return item == null ? 1 : Level(item);
        }

        // Scaling from the first step at atFirst to the maximum atTop by worn trust.
        internal static float Lerp(bool munin, float atFirst, float atTop)
        {
            return LerpFrom(munin, 1, atFirst, atTop);
        }
        // Like Lerp, but from the ability's own unlock level rather than from the first.
        internal static float LerpGift(string id, float atFirst, float atTop)
        {
            // A missing ability returns atFirst. Otherwise scaling starts at the ability's unlock
            // level: unlocked at 5 with 7 levels, level 6 is halfway and level 7 reaches atTop.
            RavenAbility a = RavenAbilities.Find(id);
            return a == null ? atFirst : LerpFrom(a.Munin, RavenAbilities.UnlockLevel(a), atFirst, atTop);
        }
        /// <summary>
        /// Fraction of the way from level `from` to the top: from 1 with MaxLevel 7, level 4 gives
        /// 3/6 = 0.5, halfway between atFirst and atTop. Levels below `from` clamp to atFirst, and
        /// a `from` at or past the top returns atTop at once.
        /// </summary>
        internal static float LerpFrom(bool munin, int from, float atFirst, float atTop)
        {
            if (from >= MaxLevel) return atTop;
            int span = Mathf.Max(1, MaxLevel - from);
            return Mathf.Lerp(atFirst, atTop, Mathf.Clamp01((LevelWorn(munin) - from) / (float)span));
        }

        /// <summary>
        /// Grows linearly above level 1: perLevel 0.1 at level 4 gives 1.3.
        /// </summary>
        internal static float Mul(bool munin, float perLevel)
        {
            return 1f + perLevel * Mathf.Max(0, LevelWorn(munin) - 1);
        }

        // Under two minutes rounds to seconds, above that to whole minutes.
        internal static float RoundTime(float seconds)
        {
            // 90.4 s gives 90 s; 150 s gives floor(2.5 + 0.5) = 3 minutes, that is 180 s.
            return seconds < 120f ? Mathf.Floor(seconds + 0.5f) : Mathf.Floor(seconds / 60f + 0.5f) * 60f;
        }

        // A cooldown shortened by the worn raven's trust.
        internal static float Sooner(bool munin, float seconds)
        {
            // At level 7 the multiplier is 0.76, so 300 s becomes 228 s and rounds to 240 s.
            return RoundTime(seconds * CooldownMul(munin));
        }
        /// <summary>
        /// 4 % shorter per level above 1, and never below half.
        /// </summary>
        internal static float CooldownMul(bool munin)
        {
            return Mathf.Max(0.5f, 1f - 0.04f * Mathf.Max(0, LevelWorn(munin) - 1));
        }

        /// <summary>
        /// Current world day, or 0 before the environment manager exists. All daily caps compare
        /// against this.
        /// </summary>
        static int Day()
        {
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }

        /// <summary>
        /// Core gain. The amount goes through SetPoints, so anything beyond Need is dropped, and
        /// only what landed is returned. Returns 0 at level 0 or the top level, where there is
        /// nothing to fill. When this gain makes the raven full and tell is set, the local player
        /// gets the ready-for-ritual message. A non-null note is passed to GainNote with the landed
        /// amount.
        /// </summary>
        static float Add(ItemDrop.ItemData item, bool munin, float amount, bool tell, string note)
        {
            if (item == null || amount <= 0f || Need(item) <= 0f) return 0f;
            bool was = Full(item);
            float before = Points(item);
            SetPoints(item, before + amount);
            float gained = Points(item) - before;
            if (note != null) GainNote.Trust(munin, gained, note);
            if (!was && Full(item) && tell && Player.m_localPlayer != null)
                RavenMsg.Center(Player.m_localPlayer, munin ? Lang.T("Мунін готовий, як ніколи.\nТягни трофеї до каменів, не барись.") : Lang.T("Хугін довіряє тобі повністю.\nЧас для ритуалу біля каменів."), 1);
            return gained;
        }

        // A gift of trust, scaled by the raven's gain multiplier, with no daily cap.
        internal static float Gift(ItemDrop.ItemData item, bool munin, float amount, string note)
        {
            // No daily tally is kept here, and the returned amount includes the multiplier.
            return Add(item, munin, amount * GainMul(item), true, note);
        }

        // Every multiplier on this raven's trust gain in one.
        internal static float GainMul(ItemDrop.ItemData item)
        {
            // Product of five item-dependent factors. DeedFor and Feed multiply by it before Add
            // and divide Add's result back, so their caps count base points.
            return RuneStars.TrustMul(item) * GearFx.TrustMul(item) * BreedTraits.TrustMul(item) * Habits.TrustMul(item) * Bath.TrustMul(item);
        }

        /// <summary>
        /// OwnerKey holds the owner's player id as a decimal string and OwnerNameKey the name at
        /// bind time. BondedKey is stored on the player's own custom data, not on the item.
        /// </summary>
        const string OwnerKey = "RavenWatch_owner";
        const string OwnerNameKey = "RavenWatch_ownerName";
        const string BondedKey = "RavenWatch_bonded";

        /// <summary>
        /// Returns the stored name only when an owner id is set.
        /// </summary>
        internal static string OwnerName(ItemDrop.ItemData item)
        {
            return Read(item, OwnerKey) == null ? null : Read(item, OwnerNameKey);
        }

        /// <summary>
        /// Ignores a player whose id is 0, and sets the bonded flag only for the local player.
        /// </summary>
        static void Bind(ItemDrop.ItemData item, Player p)
        {
            if (item == null || p == null || p.GetPlayerID() == 0L) return;
            Write(item, OwnerKey, p.GetPlayerID().ToString());
            Write(item, OwnerNameKey, p.GetPlayerName());
            // The bond is saved on the character, so it works at once.
            if (ReferenceEquals(p, Player.m_localPlayer)) p.m_customData[BondedKey] = "1";
        }

        // Sets owner and name without marking the player as bonded.
        internal static void Promise(ItemDrop.ItemData item, Player p)
        {
            // Because the owner key is now set, Tick does not call Bind for this raven; the
            // player's bonded flag is left for Bonded's scan to find.
            if (item == null || p == null || p.GetPlayerID() == 0L) return;
            Write(item, OwnerKey, p.GetPlayerID().ToString());
            Write(item, OwnerNameKey, p.GetPlayerName());
        }

        // Whether the player owns any raven; a positive answer is remembered on the character, the scan runs at most every 3 s.
        static float _bondedLook;
        /// <summary>
        /// _bondedLook is one timer shared by every player passed in. Between scans the answer is
        /// false unless the flag is already set. The scan covers the inventory and
        /// RavenSeat.Shelved and stops at the first raven owned by p.
        /// </summary>
        internal static bool Bonded(Player p)
        {
            if (p == null) return false;
            if (p.m_customData.ContainsKey(BondedKey)) return true;
            if (Time.time < _bondedLook) return false;
            _bondedLook = Time.time + 3f;
            Inventory inventory = p.GetInventory();
            if (inventory == null) return false;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (IsOwner(item, p)) { p.m_customData[BondedKey] = "1"; return true; }
            foreach (ItemDrop.ItemData item in RavenSeat.Shelved(p))
                if (IsOwner(item, p)) { p.m_customData[BondedKey] = "1"; return true; }
            return false;
        }

        // A raven whose owner is not this player.
        internal static bool Stranger(ItemDrop.ItemData item, Player p)
        {
            // A raven with no owner is neither a stranger's nor owned, so both this and IsOwner
            // return false for an unbound raven.
            string owner = Read(item, OwnerKey);
            return p != null && item != null && !string.IsNullOrEmpty(owner) && owner != p.GetPlayerID().ToString();
        }

        internal static bool IsOwner(ItemDrop.ItemData item, Player p)
        {
            string owner = Read(item, OwnerKey);
            return p != null && !string.IsNullOrEmpty(owner) && owner == p.GetPlayerID().ToString();
        }

        const string WanderKey = "RavenWatch_wanderCheck";

        /// <summary>
        /// Clears the away, leave and wander stamps so no timer or pending departure remains,
        /// resets points to 0 at the current level, and refreshes satiety.
        /// </summary>
        internal static void Returned(ItemDrop.ItemData item)
        {
            foreach (string k in new[] { AwayKey, AwayWhyKey, LeaveKey, WanderKey })
                item.m_customData.Remove(k);
            SetLevel(item, Level(item), 0f);
            Satiety.Fresh(item);
        }

        /// <summary>
        /// Sets satiety to 0 and primes StarveItem with this item. Starve then treats the raven as
        /// already tracked, so if Satiety reports it starving the first peck comes 15 s later
        /// instead of after StarvePeckMinutes.
        /// </summary>
        internal static void StarveNow(bool munin)
        {
            ItemDrop.ItemData item = Worn(munin);
            if (item == null) return;
            Satiety.Set(item, 0f);
            StarveItem[munin ? 1 : 0] = item;
            NextStarvePeck[munin ? 1 : 0] = Time.time + 15f;
        }

        internal static bool Starving(ItemDrop.ItemData item)
        {
            return Satiety.IsStarving(item);
        }

        internal static float StarveStrikePct = 50f;
        internal static float StarvePeckMinutes = 30f;
        internal static float StarvePeckDamage = 10f;
        /// <summary>
        /// Per-side state, index 0 for Hugin and 1 for Munin: the tracked item, the time of its
        /// next peck, and the last line index used so the same line is not picked twice in a row.
        /// </summary>
        static readonly ItemDrop.ItemData[] StarveItem = new ItemDrop.ItemData[2];
        static readonly float[] NextStarvePeck = new float[2];
        static readonly int[] LastStarveLine = new int[] { -1, -1 };

        static string[] HuginStarveLines => Lang.Pool(HuginStarveLinesSrc);
        static string[] MuninStarveLines => Lang.Pool(MuninStarveLinesSrc);
        private static readonly string[] HuginStarveLinesSrc = Lang.Keys("Це тобі за порожній живіт. Ворони пам'ятають, хто їх годує.", "Дзьоб — то нагадування. Я голодний, якщо ти раптом забу{в|ла}.", "Ти сьогодні ї{в|ла}? А я ні. Ось і рахуйся.", "Мудрість натщесерце гірчить. І дзьобає.", "Одін своїх воронів годував. Просто кажу.", "Клюю не зі зла — з голоду. Зміниш одне, минеться й друге.", "Жменька ягід — і я знову чемний. Домовились?", "Голодний розум погано радить. І боляче клює.");
        private static readonly string[] MuninStarveLinesSrc = Lang.Keys("На тобі, жмот! Це за те, шо я досі не жрав.", "Сам жереш, а мені шо? Кістку хоч кинь, скнаро, бля!", "Нагодуєш — перестану. Не нагодуєш — ше дам. Все чесно.", "Я тобі шо, прикраса на плечі? Я ЖЕРТИ хочу, курва!", "Ше раз забудеш — виклюю шось важливіше за вухо. Вкурив?", "Голодний ворон — злий ворон. А я, бля, дуже голодний ворон.", "Оце за вчора. А завтра буде за сьодні, якшо нічо не даси.", "Шлунок пустий, терпець теж. На, тримай, сука!");

        internal static float PeckMinutes = 1f; // how often a stranger-worn raven pecks
        internal static float PeckDamage = 10f;
        /// <summary>
        /// Stranger-peck state per side, kept the same way as the starve arrays.
        /// </summary>
        static readonly float[] NextPeck = new float[2];
        static readonly ItemDrop.ItemData[] PeckItem = new ItemDrop.ItemData[2];

        // A worn raven that belongs to someone else.
        internal static bool Hostile(ItemDrop.ItemData item)
        {
            // Does not look at absence; Peck itself also skips a raven that is away.
            return Active(item) && Stranger(item, Player.m_localPlayer);
        }

        /// <summary>
        /// Runs per tick for one side. Tracking resets when the raven is not a stranger's, is
        /// asleep or is away. A newly seen item only arms the timer, so the first peck comes a full
        /// PeckMinutes later, and after that pecks are at least 10 s apart. The timer advances even
        /// when health is at or below PeckDamage and the peck is skipped, so this peck cannot bring
        /// health to 0.
        /// </summary>
        static void Peck(Player p, bool munin, ItemDrop.ItemData item)
        {
            int side = munin ? 1 : 0;
            if (!Stranger(item, p) || !Active(item) || Away(item))
            {
                PeckItem[side] = null;
                return;
            }
            if (!ReferenceEquals(PeckItem[side], item))
            {
                PeckItem[side] = item; // fresh start: the first strike comes after a full interval
                NextPeck[side] = Time.time + PeckMinutes * 60f;
                return;
            }
            if (Time.time < NextPeck[side]) return;
            NextPeck[side] = Time.time + Mathf.Max(10f, PeckMinutes * 60f);
            if (p.IsDead() || p.GetHealth() <= PeckDamage) return;
            p.SetHealth(p.GetHealth() - PeckDamage);
            PlayerReact.Ear(p, munin);
            if (DamageText.instance != null)
                DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), PeckDamage, true);
            ScreamFx.CawAll(p, munin, munin ? 0.85f : 1.3f, 0.5f);
            string line = Plugin.Instance == null ? null : Plugin.Instance.ComposeTagged(p, munin, "stranger_peck");
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(line) ? (munin ? Lang.T("Ти не мій. На!") : Lang.T("Ти не мій господар.")) : line);
        }

        /// <summary>
        /// Like Peck but for hunger, and it writes the network flag every tick. While the raven is
        /// off the shoulder the timer is not moved, so the peck lands as soon as it returns. While
        /// hushed it retries every 15 s. Pecks are at least 60 s apart, and health at or below
        /// StarvePeckDamage is spared.
        /// </summary>
        static void Starve(Player p, bool munin, ItemDrop.ItemData item)
        {
            int side = munin ? 1 : 0;
            bool starving = Starving(item) && !Away(item);
            NetFlag.Set(p, munin ? StarveKeyM : StarveKeyH, starving); // for other clients to read across the network
            if (!starving) { StarveItem[side] = null; return; }
            if (!ReferenceEquals(StarveItem[side], item))
            {
                StarveItem[side] = item;
                NextStarvePeck[side] = Time.time + StarvePeckMinutes * 60f;
                return;
            }
            if (Time.time < NextStarvePeck[side]) return;
            string perch;
            if (RavenSkills.OffShoulder(p, munin, out perch)) return;
            if (RavenSkills.Hushed(p)) { NextStarvePeck[side] = Time.time + 15f; return; }
            NextStarvePeck[side] = Time.time + Mathf.Max(60f, StarvePeckMinutes * 60f);
            if (p.IsDead() || p.GetHealth() <= StarvePeckDamage) return;
            p.SetHealth(p.GetHealth() - StarvePeckDamage);
            PlayerReact.Ear(p, munin);
            if (DamageText.instance != null)
                DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), StarvePeckDamage, true);
            ScreamFx.CawAll(p, munin, munin ? 0.85f : 1.3f, 0.5f);
            string said = Satiety.Say(p, munin, "starve_peck", new string[0]);
            if (!string.IsNullOrEmpty(said))
            {
                RavenSkills.SayFromShoulder(p, munin, said);
                return;
            }
            // Fallback when Satiety has no line: a random pick that steps one ahead if it equals
            // the last pick. Last 3 with a roll of 3 gives 4; with 8 lines, last 7 with a roll of
            // 7 wraps to 0.
            string[] lines = munin ? MuninStarveLines : HuginStarveLines;
            int pick = UnityEngine.Random.Range(0, lines.Length);
            if (pick == LastStarveLine[side]) pick = (pick + 1) % lines.Length;
            LastStarveLine[side] = pick;
            RavenSkills.SayFromShoulder(p, munin, lines[pick]);
        }

        static readonly float[] NextOrderPeck = new float[2];
        internal static float OrderPeckBelow = 6f;
        internal static float OrderPeckGap = 10f;

        /// <summary>
        /// Pecks only while the settled level is under OrderPeckBelow, with a 10 s gap per side.
        /// Returns true only when the peck hit. The gap starts before the health check, so a peck
        /// skipped for low health still waits out the gap.
        /// </summary>
        internal static bool OrderPeck(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (p == null || item == null || p.IsDead() || SettledLevel(item) >= OrderPeckBelow) return false;
            int side = munin ? 1 : 0;
            if (Time.time < NextOrderPeck[side]) return false;
            NextOrderPeck[side] = Time.time + OrderPeckGap;
            if (p.GetHealth() <= StarvePeckDamage) return false;
            p.SetHealth(p.GetHealth() - StarvePeckDamage);
            PlayerReact.Ear(p, munin);
            if (DamageText.instance != null)
                DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), StarvePeckDamage, true);
            ScreamFx.CawAll(p, munin, munin ? 0.85f : 1.3f, 0.5f);
            string line = Satiety.Say(p, munin, "starve_peck", new string[0]);
            if (string.IsNullOrEmpty(line))
            {
                string[] lines = munin ? MuninStarveLines : HuginStarveLines;
                line = lines[UnityEngine.Random.Range(0, lines.Length)];
            }
            RavenSkills.SayFromShoulder(p, munin, line);
            return true;
        }

        // Trust for a deed: the side's own raven gets the larger share, the other one the smaller.
        internal static void Deed(bool sideMunin, float amount)
        {
            Deed(sideMunin, amount, null);
        }
        /// <summary>
        /// Both ravens go through DeedFor in turn, each with its own checks and cap. A null why
        /// gets the default note.
        /// </summary>
        internal static void Deed(bool sideMunin, float amount, string why)
        {
            if (amount <= 0f) return;
            foreach (bool munin in new[] { false, true })
                DeedFor(munin, amount * (munin == sideMunin ? DeedOwnShare : DeedOtherShare), why ?? Lang.T("спільна справа"));
        }

        const string FoodWorldKey = "RavenWatch_foodWorld";
        const string FoodDayKey = "RavenWatch_foodDay";
        const string FoodKey = "RavenWatch_foodToday";

        internal static float FoodDailyCap = 24f;

        /// <summary>
        /// World id as text, or null before the network object exists. FoodLeftToday and FoodTaken
        /// use it to restart the food tally in another world.
        /// </summary>
        static string FoodWorld()
        {
            return ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : null;
        }

        /// <summary>
        /// Returns the full cap when the stored world or day differs from the current one, so the
        /// tally restarts without being cleared. Example: 18 recorded today leaves 6 of 24.
        /// </summary>
        internal static float FoodLeftToday(ItemDrop.ItemData item)
        {
            string world = FoodWorld();
            if (item == null || string.IsNullOrEmpty(world) || Read(item, FoodWorldKey) != world) return FoodDailyCap;
            int day;
            if (!int.TryParse(Read(item, FoodDayKey), out day) || day != Day()) return FoodDailyCap;
            float done;
            float.TryParse(Read(item, FoodKey), NumberStyles.Float, CultureInfo.InvariantCulture, out done);
            return Mathf.Max(0f, FoodDailyCap - done);
        }

        /// <summary>
        /// done is read before the world and day are rewritten, so on a new day it is 0 and the
        /// tally restarts at amount.
        /// </summary>
        static void FoodTaken(ItemDrop.ItemData item, float amount)
        {
            string world = FoodWorld();
            if (item == null || amount <= 0f || string.IsNullOrEmpty(world)) return;
            float done = FoodDailyCap - FoodLeftToday(item);
            Write(item, FoodWorldKey, world);
            Write(item, FoodDayKey, Day().ToString());
            Write(item, FoodKey, (done + amount).ToString("0.##", CultureInfo.InvariantCulture));
        }

        // Talk, orders, play and riding on the arm: small amounts with their own daily caps.
        const string TalkDayKey = "RavenWatch_talkDay";
        const string TalkKey = "RavenWatch_talkToday";
        const string OrderDayKey = "RavenWatch_orderDay";
        const string OrderKey = "RavenWatch_orderToday";
        const string PlayDayKey = "RavenWatch_playDay";
        const string PlayKey = "RavenWatch_playToday";
        const string ArmDayKey = "RavenWatch_armDay";
        const string ArmKey = "RavenWatch_armToday";
        internal static float TalkTrust = 1f;
        internal static float TalkDailyCap = 10f;
        internal static float OrderTrust = 1f;
        internal static float OrderDailyCap = 8f;
        internal static float PlayTrust = 1.5f;
        internal static float PlayDailyCap = 6f;
        internal static float ArmTrust = 1f;
        internal static float ArmDailyCap = 10f;

        /// <summary>
        /// Only Talked returns the landed amount; the other activity wrappers discard it.
        /// </summary>
        internal static float Talked(bool munin)
        {
            return Together(munin, TalkTrust, TalkDailyCap, TalkDayKey, TalkKey, Lang.T("розмова"));
        }

        internal static void Ordered(bool munin)
        {
            Together(munin, OrderTrust, OrderDailyCap, OrderDayKey, OrderKey, Lang.T("наказ"));
        }

        internal static void Played(bool munin, string why)
        {
            Played(munin, why, 1f);
        }

        internal static void Played(bool munin, string why, float mul)
        {
            Together(munin, PlayTrust * mul, PlayDailyCap, PlayDayKey, PlayKey, why);
        }

        internal static void OnArm(bool munin)
        {
            Together(munin, ArmTrust, ArmDailyCap, ArmDayKey, ArmKey, Lang.T("на руці"));
        }

        /// <summary>
        /// Per-activity cap on top of DeedFor's deed cap. The stored tally counts only when its day
        /// is today or later; otherwise it starts at 0. Once the cap is spent, cap − done is 0 or
        /// less and DeedFor returns 0. Example: talk cap 10 with 9.5 done and amount 1 offers 0.5,
        /// and the tally grows by the base amount DeedFor reports.
        /// </summary>
        static float Together(bool munin, float amount, float cap, string dayKey, string key, string why)
        {
            ItemDrop.ItemData item = Worn(munin);
            if (item == null || amount <= 0f) return 0f;
            int day = Day();
            int d;
            float done = 0f;
            // d is 0 when parsing fails, so Max(d, day) below writes today.
            if (int.TryParse(Read(item, dayKey), out d) && d >= day)
                float.TryParse(Read(item, key), NumberStyles.Float, CultureInfo.InvariantCulture, out done);
            float gained = DeedFor(munin, Mathf.Min(amount, cap - done), why);
            if (gained <= 0f) return 0f;
            Write(item, dayKey, Mathf.Max(d, day).ToString());
            Write(item, key, (done + gained).ToString("0.##", CultureInfo.InvariantCulture));
            return gained;
        }

        // Worn raven's trust under the daily deed cap; the cap counts only what actually landed.
        static float DeedFor(bool munin, float amount, string why)
        {
            // Skips strangers' ravens, sleeping or top-level ravens, full ravens and absent
            // ravens.
            ItemDrop.ItemData item = Worn(munin);
            if (item == null || amount <= 0f || Stranger(item, Player.m_localPlayer) || Need(item) <= 0f || Full(item)) return 0f;
            if (Away(item)) return 0f;
            int day = Day();
            float done = 0f;
            int d;
            if (int.TryParse(Read(item, DeedDayKey), out d) && d >= day)
                float.TryParse(Read(item, DeedKey), NumberStyles.Float, CultureInfo.InvariantCulture, out done);
            // Example: with 35 of 40 counted, a deed of 10 offers 5. With GainMul 2, Add is asked
            // for 10; if only 6 fit before Need it returns 6, so 3 is counted and the stored tally
            // becomes 38.
            float clean = Mathf.Min(amount, DeedDailyCap - done);
            if (clean <= 0f) return 0f;
            float mul = GainMul(item);
            clean = Add(item, munin, clean * mul, true, why) / mul;
            if (clean <= 0f) return 0f;
            Write(item, DeedDayKey, day.ToString());
            Write(item, DeedKey, (done + clean).ToString("0.##", CultureInfo.InvariantCulture));
            return clean;
        }

        /// <summary>
        /// Per-side cache of Foods(), rebuilt when the source string or ObjectDB instance changes.
        /// </summary>
        static readonly List<Food>[] _foods = new List<Food>[2];
        static readonly string[] _foodsFrom = new string[2];
        static readonly ObjectDB[] _foodsDb = new ObjectDB[2];

        internal static List<Food> Foods(bool munin)
        {
            int side = munin ? 1 : 0;
            string from = munin ? MuninFoods : HuginFoods;
            // Without an ObjectDB the cache is not reused, and a rebuild finds no prefabs, so the
            // list is empty.
            if (_foods[side] != null && _foodsFrom[side] == from && _foodsDb[side] == ObjectDB.instance && ObjectDB.instance != null) return _foods[side];
            List<Food> list = new List<Food>();
            foreach (string part in from.Split(','))
            {
                string[] kv = part.Split(':');
                int points;
                // Entries with fewer than two or more than three parts, or a bad point count, are
                // skipped. A bad class number leaves cls at 0.
                if (kv.Length < 2 || kv.Length > 3 || !int.TryParse(kv[1].Trim(), out points)) continue;
                int cls = 0;
                if (kv.Length == 3) int.TryParse(kv[2].Trim(), out cls);
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv[0].Trim()) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                Food f = new Food();
                f.Prefab = kv[0].Trim();
                f.Points = points;
                f.Class = Satiety.ClassOf(f.Prefab, points, cls);
                f.Fill = Satiety.FillOfClass(f.Class);
                f.Name = Localization.instance != null ? Lang.Game(drop.m_itemData.m_shared.m_name) : drop.m_itemData.m_shared.m_name;
                list.Add(f);
            }
            _foods[side] = list;
            _foodsFrom[side] = from;
            _foodsDb[side] = ObjectDB.instance;
            return list;
        }

        /// <summary>
        /// Sleeping ravens eat nothing. From level 3 on, foods of class 0 or 1 are refused.
        /// Otherwise the food's land from Satiety must be at most level + 1, so level 2 takes land
        /// 3 but not land 4.
        /// </summary>
        internal static bool CanEat(ItemDrop.ItemData item, Food food)
        {
            if (item == null || food == null || Level(item) < 1) return false;
            int level = Level(item);
            if (level >= 3 && food.Class < 2) return false;
            return Satiety.LandOf(food.Prefab, food.Class) <= level + 1;
        }

        /// <summary>
        /// Adds the raven's dislikes from Quirks on top of CanEat.
        /// </summary>
        internal static List<Food> EdibleFoods(bool munin, ItemDrop.ItemData item)
        {
            List<Food> list = new List<Food>();
            foreach (Food f in Foods(munin))
                if (CanEat(item, f) && !Quirks.Dislikes(item, f.Prefab)) list.Add(f);
            return list;
        }

        /// <summary>
        /// Any level not listed, including 0 and 1, gets the level 1 text.
        /// </summary>
        internal static string FoodRuleText(int level)
        {
            switch (level)
            {
                case 2: return Lang.T("довіра 2: їжа з Лук, Чорнолісся й Болота");
                case 3: return Lang.T("довіра 3: їжа від Чорнолісся до Гір");
                case 4: return Lang.T("довіра 4: їжа від Чорнолісся до Рівнин");
                case 5: return Lang.T("довіра 5: їжа від Чорнолісся до Туману");
                case 6: return Lang.T("довіра 6: їжа від Чорнолісся до Попелястих земель");
                case 7: return Lang.T("довіра 7: їжа від Чорнолісся до Далекої півночі");
                default: return Lang.T("довіра 1: їжа з Лук і Чорнолісся");
            }
        }

        /// <summary>
        /// Hungry and FedToday share the threshold 40: a satiety of exactly 40 counts as hungry,
        /// and anything above counts as fed.
        /// </summary>
        internal static bool Hungry(ItemDrop.ItemData item, Player p)
        {
            return item != null && Active(item) && !Stranger(item, p) && !Away(item) && Satiety.Value(item) <= 40f;
        }

        internal static bool FedToday(ItemDrop.ItemData item)
        {
            return Satiety.Value(item) > 40f;
        }

        /// <summary>
        /// Counts across all stacks whose drop prefab name matches.
        /// </summary>
        internal static int Have(Player p, string prefab)
        {
            int count = 0;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefab) count += item.m_stack;
            return count;
        }

        /// <summary>
        /// The three entry points differ only in flags. Pouch feeding takes nothing from the
        /// inventory and returns null silently when the food is not acceptable. Nest feeding
        /// accepts a perched raven and skips the shoulder check.
        /// </summary>
        internal static string Feed(Player p, bool munin, Food food)
        {
            bool ate;
            return Feed(p, munin, food, false, false, out ate);
        }

        internal static string FeedInNest(Player p, bool munin, Food food)
        {
            bool ate;
            return Feed(p, munin, food, false, true, out ate);
        }

        internal static string FeedFromPouch(Player p, bool munin, Food food, out bool ate)
        {
            return Feed(p, munin, food, true, false, out ate);
        }

        /// <summary>
        /// Checks run in order: worn, awake, owned, present, not sulking, on the shoulder, known
        /// food, then diet, picky and habit refusals and a full belly. Only after all of them pass
        /// is one item removed (except from the pouch) and the side effects run. Trust from
        /// Satiety.TrustOf is multiplied by GainMul for Add and divided back, and that base amount
        /// goes into the food tally.
        /// </summary>
        static string Feed(Player p, bool munin, Food food, bool pouch, bool nest, out bool ate)
        {
            ate = false;
            ItemDrop.ItemData item = Worn(munin);
            if (item == null) return Lang.F("{0} зараз не на тобі.", Plugin.RavenName(munin));
            if (!Active(item)) return Lang.F("{0} ще спить: спершу ритуал.", Plugin.RavenName(munin));
            if (Stranger(item, p)) return Lang.F("{0} не твій — з твоїх рук не їсть.\nЙого господар: {1}.", Plugin.RavenName(munin), OwnerName(item));
            // In the nest the raven is perched, which Away counts as absence, so only a running
            // away timer blocks nest feeding.
            if (nest ? AwayLeft(item) > 0f : Away(item)) return AwayAction(munin, item, Lang.T("нема кого годувати"));
            string sulk = pouch ? null : Quirks.Sulk(p, munin);
            if (sulk != null) return Lang.F("{0}: навіть їсти з твоїх рук не хоче.", sulk);
            string perch;
            if (!nest && RavenSkills.OffShoulder(p, munin, out perch)) return Lang.F("{0} зараз {1}.\nНагодуєш, коли повернеться на плече.", Plugin.RavenName(munin), perch);
            if (food == null) return Lang.F("{0} не розуміє, що ти йому пропонуєш.", Plugin.RavenName(munin));
            // Refused, disliked or full cases end quietly for the pouch so no message is shown.
            // The full threshold matches the later 99.5 check.
            if (pouch && (!CanEat(item, food) || Quirks.Dislikes(item, food.Prefab) || Satiety.Value(item) >= 99.5f)) return null;
            if (!CanEat(item, food))
            {
                string refused = Satiety.Say(p, munin, "food_refused", new string[0]);
                RavenSkills.SayFromShoulder(p, munin, !string.IsNullOrEmpty(refused) ? refused : (munin ? Lang.T("Не тицяй мені це. Ще не доріс до такого харчу.") : Lang.T("Дякую, але це поки не моя їжа. Доведеться тобі її з'їсти.")));
                return Lang.F("{0} відмовився від {1}: {2}.", Plugin.RavenName(munin), food.Name, FoodRuleText(Level(item)));
            }
            string picky = Quirks.PickyRefuses(p, munin, item, food);
            if (picky != null)
            {
                Quirks.Act(p, munin, Lang.T("Воротить дзьоб"));
                return picky;
            }
            string habit = pouch ? null : Habits.Refuses(p, munin, item, food);
            if (habit != null)
            {
                Quirks.Act(p, munin, Lang.T("Воротить дзьоб"));
                return habit;
            }
            float before = Satiety.Value(item);
            if (before >= 99.5f) return Lang.F("{0} більше не влізе: ситий по самий дзьоб.", Plugin.RavenName(munin));
            if (!pouch)
            {
                if (Have(p, food.Prefab) <= 0) return Lang.F("У тебе нема: {0}.", food.Name);
                // The item is removed by the shared name FindName returns.
                p.GetInventory().RemoveItem(FindName(p, food.Prefab), 1, -1, false);
            }
            ate = true;
            if (nest) Nest.FedHere(p, munin, food);
            Nicks.OnFed(item);
            Requests.OnFed(p, munin, item, food.Prefab);
            Words.OnFed(p, munin);
            bool fav = Satiety.IsFav(item, food.Prefab);
            Habits.Fed(item, fav);
            bool reveal = fav && !Satiety.FavKnown(item);
            // TrustOf is called before Satiety.Change, so any satiety it reads is the value from
            // before this meal.
            float trust = Satiety.TrustOf(item, food, fav);
            Satiety.Change(item, Satiety.FillOf(food, fav, item));
            float after = Satiety.Value(item);
            Strike.Fed(item, fav ? Satiety.FavFedMul : 1f);
            float mul = GainMul(item);
            float gained = trust > 0f ? Add(item, munin, trust * mul, true, null) / mul : 0f;
            if (gained > 0f) FoodTaken(item, gained); // food fills the daily food cap
            // Marks a meal that gave no trust because today's food allowance is used up, on a
            // raven that was hungry and still has points to earn. It only selects the message.
            bool capped = trust <= 0f && FoodLeftToday(item) <= 0f && Need(item) > 0f && !Full(item) && before <= 40f;
            if (reveal) Satiety.Reveal(item);
            RavenTalk.Fed(munin, food.Name);
            if (!pouch) Quirks.Fed(p, munin);
            // Example: a gain of 2.35 shows as +2.4. Below 0.05 the text explains why no trust
            // came, and it is empty at level 0, at the top level or when the raven is full.
            string trustText = gained >= 0.05f
                ? Lang.F(", довіра +{0}", Lang.Num(gained, "0.#"))
                : Need(item) <= 0f || Full(item) ? ""
                : capped ? Lang.F(", довіри — ні (на сьогодні з їжі вже {0})", RavenAbilities.R(FoodDailyCap))
                : Lang.T(", довіри — ні (не був голодний)");
            if (pouch)
            {
                if (UnityEngine.Random.value < RavenPouch.SayChance)
                {
                    string said = reveal ? Satiety.FavLineSaid(p, munin, true, food.Name) : Satiety.Say(p, munin, "pouch_ate", new string[] { "food", food.Name });
                    if (!string.IsNullOrEmpty(said)) RavenSkills.SayFromShoulder(p, munin, said);
                }
                return Lang.F("{0} сам поїв із торби: {1}{2}. Ситість {3} → {4}{5}.{6}", Plugin.RavenName(munin), food.Name, fav && !reveal ? " ★" : "", Mathf.RoundToInt(before), Mathf.RoundToInt(after), trustText, reveal ? Lang.T("\nЦе його улюблена їжа!") : "");
            }
            if (!nest) BodyClips.Gesture(p, munin, "feed_");
            // Prefers a favourite line, then a stuffed line when satiety crosses 90 (e.g. 85 →
            // 95), then a fed-full line when the raven was not hungry. Otherwise it uses a
            // composed line or a fixed fallback.
            string line = fav ? Satiety.FavLineSaid(p, munin, reveal, food.Name)
                : before <= 90f && after > 90f ? Satiety.StuffedSaid(p, munin)
                : before > 40f ? Satiety.Say(p, munin, "fed_full", new string[0])
                : null;
            if (string.IsNullOrEmpty(line) && Plugin.Instance != null) line = Plugin.Instance.ComposeTagged(p, munin, "fed");
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(line) ? (munin ? Lang.T("Ням. Більше давай, скупердяю.") : Lang.T("Дякую. Смачно.")) : line);
            return Lang.F("{0} з'їв: {1}{2}. Ситість {3} → {4}{5}.{6}", Plugin.RavenName(munin), food.Name, fav ? " ★" : "", Mathf.RoundToInt(before), Mathf.RoundToInt(after), trustText, reveal ? Lang.T("\nЦе його улюблена їжа!") : "");
        }

        /// <summary>
        /// Returns the shared item name that Feed and Ritual pass to RemoveItem. When no stack
        /// matches, the prefab name is returned.
        /// </summary>
        internal static string FindName(Player p, string prefab)
        {
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefab) return item.m_shared.m_name;
            return prefab;
        }

        /// <summary>
        /// Only "prefab:count" pairs with a positive count are kept. The prefab need not exist; if
        /// it does not, its name is the prefab string. The list length is MaxLevel.
        /// </summary>
        internal static List<Step> Steps()
        {
            if (_steps != null && _stepsFrom == Heads && _stepsDb == ObjectDB.instance) return _steps;
            List<Step> list = new List<Step>();
            foreach (string part in Heads.Split(','))
            {
                string[] kv = part.Split(':');
                int count;
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out count) || count <= 0) continue;
                Step s = new Step();
                s.Prefab = kv[0].Trim();
                s.Count = count;
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(s.Prefab) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                s.Name = drop != null && Localization.instance != null ? Lang.Game(drop.m_itemData.m_shared.m_name) : s.Prefab;
                list.Add(s);
            }
            _steps = list;
            _stepsFrom = Heads;
            _stepsDb = ObjectDB.instance;
            return list;
        }

        /// <summary>The next head the ritual needs, or null when trust is already complete.</summary>
        internal static Step NextStep(ItemDrop.ItemData item)
        {
            // Level n maps to entry n, so a sleeping raven at 0 needs the first head, and at the
            // top level there is none.
            List<Step> list = Steps();
            int level = Level(item);
            return level < 0 || level >= list.Count ? null : list[level];
        }

        /// <summary>
        /// Earliest time WatchStones may scan again; it runs at most every 3 s.
        /// </summary>
        static float _watchAt;

        /// <summary>
        /// Called from the BossStone Start postfix; duplicates are ignored.
        /// </summary>
        internal static void NoteStone(BossStone s)
        {
            if (s != null && !KnownStones.Contains(s)) { KnownStones.Add(s); _stonesNew = true; }
        }

        // The boss stones that have started in this session. Rebuilt only when the set actually changed.
        internal static BossStone[] Stones()
        {
            // Destroyed stones compare equal to null under Unity's object equality. That triggers
            // a rebuild, which also drops them from KnownStones.
            bool dead = false;
            for (int i = 0; i < _stones.Length; i++) if (_stones[i] == null) { dead = true; break; }
            if (dead || _stonesNew) { KnownStones.RemoveAll(delegate(BossStone s) { return s == null; }); _stones = KnownStones.ToArray(); _stonesNew = false; }
            return _stones;
        }

        /// <summary>The nearest stone whose stand takes the trophy; otherwise the nearest stone at all.</summary>
        internal static BossStone StoneFor(Player p, string trophy)
        {
            // Both searches start at RitualRange + 5, so stones further away are ignored. A stone
            // is taken for the trophy only if it is nearer than the best trophy stone so far and
            // one of its stand's supported items has the trophy's prefab name. Otherwise the
            // nearest stone of any kind is returned, or null.
            BossStone withTrophy = null, any = null;
            float bestWithTrophy = RitualRange + 5f, bestAny = RitualRange + 5f;
            foreach (BossStone s in Stones())
            {
                if (s == null) continue;
                float d = Vector3.Distance(s.transform.position, p.transform.position);
                if (d < bestAny) { bestAny = d; any = s; }
                if (d >= bestWithTrophy || trophy == null || s.m_itemStand == null || s.m_itemStand.m_supportedItems == null) continue;
                foreach (ItemDrop it in s.m_itemStand.m_supportedItems)
                    if (it != null && it.gameObject.name == trophy) { bestWithTrophy = d; withTrophy = s; break; }
            }
            return withTrophy != null ? withTrophy : any;
        }

        /// <summary>The stone within range whose stand takes that trophy.</summary>
        internal static BossStone ExactStone(Player p, string trophy)
        {
            // Returns the first matching stone within RitualRange, not necessarily the nearest.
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

        /// <summary>True when that trophy hangs on its stand up close; null when no stone is within range.</summary>
        internal static bool? TrophyHung(Player p, string trophy)
        {
            // Returns false when stones are near but none of them takes this trophy or its stand
            // is empty.
            if (!AtStones(p)) return null;
            BossStone at = ExactStone(p, trophy);
            return at != null && at.m_itemStand.HaveAttachment();
        }

        /// <summary>
        /// Every 3 s near stones, writes "1" or "0" under HungPrefix plus each supported trophy
        /// name of every in-range stone whose stand has a valid network view. TrophyHungKnown can
        /// then answer after the player walks away.
        /// </summary>
        internal static void WatchStones(Player p)
        {
            if (p == null || Time.time < _watchAt) return;
            _watchAt = Time.time + 3f;
            if (!AtStones(p)) return;
            foreach (BossStone s in Stones())
            {
                if (s == null || s.m_itemStand == null || s.m_itemStand.m_supportedItems == null) continue;
                if (Vector3.Distance(s.transform.position, p.transform.position) > RitualRange) continue;
                ZNetView nv = s.m_itemStand.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                string v = s.m_itemStand.HaveAttachment() ? "1" : "0";
                foreach (ItemDrop it in s.m_itemStand.m_supportedItems)
                    if (it != null) p.m_customData[HungPrefix + it.gameObject.name] = v;
            }
        }

        const string HungPrefix = "RavenWatch_Hung_";

        /// <summary>TrophyHung that remembers the last real reading and falls back on it once the player has walked off.</summary>
        internal static bool? TrophyHungKnown(Player p, string trophy, out bool live)
        {
            // Stores any live reading and returns it. Otherwise it falls back to the last stored
            // reading, or null when there is none. live tells the caller which case applied.
            bool? now = TrophyHung(p, trophy);
            live = now != null;
            if (p == null || trophy == null) return now;
            if (now != null) p.m_customData[HungPrefix + trophy] = now.Value ? "1" : "0";
            string seen;
            return now != null ? now : p.m_customData.TryGetValue(HungPrefix + trophy, out seen) ? seen == "1" : (bool?)null;
        }

        internal static bool AtStones(Player p)
        {
            foreach (BossStone s in Stones())
                if (s != null && Vector3.Distance(s.transform.position, p.transform.position) <= RitualRange) return true;
            return false;
        }

        /// <summary>
        /// World time at which a raven that just finished a ritual should fly off. Wander removes
        /// it when the flight starts.
        /// </summary>
        const string LeaveKey = "RavenWatch_leaveAt";

        /// <summary>
        /// Checks run in a fixed order, so the reply names the first obstacle. Once the next head
        /// hangs on its stone and the player carries enough, the heads are removed and the level
        /// rises with points reset to 0. LeaveKey is then set so Wander sends the raven to Odin
        /// RitualLeaveDelay seconds later.
        /// </summary>
        internal static string Ritual(Player p, bool munin)
        {
            ItemDrop.ItemData item = Worn(munin);
            if (item == null) return Lang.F("{0} зараз не на тобі.", Plugin.RavenName(munin));
            if (Away(item)) return AwayAction(munin, item, Lang.T("ритуал без нього не проведеш"));
            string perch;
            if (RavenSkills.OffShoulder(p, munin, out perch)) return Lang.F("{0} зараз {1}.\nРитуал — коли повернеться на плече.", Plugin.RavenName(munin), perch);
            string sulk = Quirks.Sulk(p, munin);
            if (sulk != null) return Lang.F("{0}.\nРитуал — коли відійде.", sulk);
            if (Stranger(item, p)) return Lang.F("{0} не твій — обряд з ним проведе лише {1}.", Plugin.RavenName(munin), OwnerName(item));
            Step step = NextStep(item);
            if (step == null) return Lang.F("{0} уже довіряє тобі цілком.", Plugin.RavenName(munin));
            // Points are floored and Need rounded for the message, so 199.6 of 200 shows as
            // 199/200.
            if (!Full(item)) return Lang.F("{0} ще не готовий: довіра {1}/{2}.", Plugin.RavenName(munin), Mathf.FloorToInt(Points(item)), Mathf.RoundToInt(Need(item)));
            if (!AtStones(p))
                return munin ? Lang.T("Тут Мунін обряду не прийме, йолопе.\nДо Жертовних каменів!") : Lang.T("Хугін чекатиме біля Жертовних каменів.\nТут обряду не буде.");
            bool? exact = TrophyHung(p, step.Prefab);
            if (exact != true)
                return munin
                    ? Lang.F("Мунін на голі камені не клює.\nСпершу повісь {0} на камінь цього боса, тоді й поговоримо.", step.Name)
                    : Lang.F("Хугін дивиться на порожній камінь.\nСпершу повісь {0} на камінь цього боса — тоді обряд.", step.Name);
            // The count comes from Heads, e.g. 2 for the first head.
            if (Have(p, step.Prefab) < step.Count) return Lang.F("Потрібно: {0} ×{1} (є {2}).", step.Name, step.Count, Have(p, step.Prefab));
            p.GetInventory().RemoveItem(FindName(p, step.Prefab), step.Count, -1, false);
            // Only the waking ritual binds, and it uses Bind, so the local player is also marked
            // bonded.
            bool firstBond = Level(item) == 0; // waking is the one that makes him mine
            if (firstBond) Bind(item, p);
            SetLevel(item, Level(item) + 1, 0f);
            StoryBus.Raise("trust", munin ? "munin" : "hugin", Level(item));
            Vector3 at = p.transform.position + Vector3.up * 1.2f;
            RitualFx.Play(p, munin, step.Prefab);
            LastChance.Flash(p, at, munin ? new Color(1f, 0.3f, 0.2f) : new Color(0.6f, 0.8f, 1f));
            LastChance.Ring(at, new Color(1f, 0.9f, 0.6f, 1f), munin ? new Color(0.7f, 0.1f, 0.1f, 1f) : new Color(0.3f, 0.5f, 0.9f, 1f));
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, firstBond ? "awake" : "levelup") : null;
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(line) ? Lang.T("Тепер я з тобою по-справжньому.") : line);
            // The "R" format keeps the full double, so the stored time parses back exactly.
            Write(item, LeaveKey, (WorldNow + RitualLeaveDelay).ToString("R", CultureInfo.InvariantCulture));
            Backup.Save(p, item);
            return firstBond
                ? (munin ? Lang.T("Мунін прокинувся й вилаявся!") : Lang.T("Хугін розплющив очі й упізнав тебе!"))
                : Lang.F("{0} із {1}.", (munin ? Lang.T("Мунін, бля, визнав тебе: довіра ") : Lang.T("Хугін довіряє тобі більше: ")) + Level(item), MaxLevel);
        }

        /// <summary>
        /// Returns the points actually removed after clamping at 0. A full raven keeps its points,
        /// so one ready for its ritual loses nothing. Absent ravens and strangers' ravens are also
        /// spared.
        /// </summary>
        static float Lose(ItemDrop.ItemData item, float points)
        {
            if (item == null || Full(item) || points <= 0f) return 0f;
            if (Away(item) || Stranger(item, Player.m_localPlayer)) return 0f;
            float before = Points(item);
            SetPoints(item, before - points);
            return before - Points(item);
        }

        /// <summary>
        /// Unlike Lose, this does not check absence and returns nothing.
        /// </summary>
        internal static void Melt(ItemDrop.ItemData item, float points)
        {
            if (item == null || points <= 0f || Full(item) || !Active(item) || Stranger(item, Player.m_localPlayer)) return;
            SetPoints(item, Points(item) - points);
        }

        const string GraveBackKey = "RavenWatch_graveBack";

        internal static float GraveBackShare = 0.5f;     // half comes back when the grave is reached in time
        internal static float GraveBackMinutes = 10f;
        internal static int DeathEarlyLevels = 2;        // up to this level a death costs DeathLossEarly
        internal static float DeathLossEarly = 10f;

        /// <summary>
        /// For each worn raven, the loss is DeathLossEarly at level 2 or below and DeathLoss above,
        /// times three multipliers; level 4 with all multipliers at 1 loses 20. The amount actually
        /// lost is stored with the death time as "time|lost" for BackFromGrave, and a death that
        /// cost nothing removes any older record.
        /// </summary>
        internal static void OnDeath()
        {
            if (!RavenBook.Given(Player.m_localPlayer)) return; // no book, no penalty
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                if (item == null) continue;
                float loss = (Level(item) > DeathEarlyLevels ? DeathLoss : DeathLossEarly) * GearFx.DeathMul(item) * Omen.DeathMul() * BreedTraits.DeathMulOf(item);
                float lost = Lose(item, loss);
                if (lost > 0f)
                    Write(item, GraveBackKey, WorldNow.ToString("R", CultureInfo.InvariantCulture) + "|" + lost.ToString("0.##", CultureInfo.InvariantCulture));
                else if (item.m_customData != null)
                    item.m_customData.Remove(GraveBackKey); // nothing was lost, so there is nothing to give back
            }
        }

        /// <summary>
        /// The record is removed before any check, so each death gives one chance. A well-formed
        /// record within GraveBackMinutes of the death returns GraveBackShare of the loss through
        /// Add without GainMul: 20 lost gives 10 back, still clamped by Need.
        /// </summary>
        internal static void BackFromGrave(Player p, ItemDrop.ItemData item, bool munin)
        {
            string raw = Read(item, GraveBackKey);
            if (raw == null) return;
            item.m_customData.Remove(GraveBackKey);
            if (p == null || !Active(item) || Stranger(item, p)) return;
            string[] arr = raw.Split('|');
            double when;
            float lost;
            if (arr.Length != 2
                || !double.TryParse(arr[0], NumberStyles.Float, CultureInfo.InvariantCulture, out when)
                || !float.TryParse(arr[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lost)) return;
            // A negative gap, with world time behind the record, is also rejected.
            double since = WorldNow - when;
            if (since < 0d || since > GraveBackMinutes * 60d) return;
            Add(item, munin, lost * GraveBackShare, false, Lang.T("вчасно забрали з могили"));
        }

        /// <summary>
        /// Read-only counterpart of BackFromGrave. It returns the stored loss, and graveDue is what
        /// BackFromGrave would still give: 20 lost 4 minutes ago gives 10, while 11 minutes ago
        /// gives 0.
        /// </summary>
        internal static float DeathLost(ItemDrop.ItemData item, out float graveDue)
        {
            graveDue = 0f;
            string raw = Read(item, GraveBackKey);
            if (raw == null) return 0f;
            string[] arr = raw.Split('|');
            double when;
            float lost;
            if (arr.Length != 2
                || !double.TryParse(arr[0], NumberStyles.Float, CultureInfo.InvariantCulture, out when)
                || !float.TryParse(arr[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lost)) return 0f;
            double now = WorldNow;
            if (now - when >= 0d && now - when <= GraveBackMinutes * 60d)
                graveDue = lost * GraveBackShare;
            return lost;
        }

        /// <summary>
        /// Clears the grave record so BackFromGrave cannot add a second refund, then adds points as
        /// given, without GainMul.
        /// </summary>
        internal static void GiveBackDeath(ItemDrop.ItemData item, bool munin, float points)
        {
            if (item == null) return;
            if (item.m_customData != null) item.m_customData.Remove(GraveBackKey);
            if (points > 0f) Add(item, munin, points, false, Lang.T("кровна помста"));
        }

        /// <summary>
        /// Returns the points removed. Active excludes level 0, so Need is 0 here only at the top
        /// level.
        /// </summary>
        internal static float Offend(ItemDrop.ItemData item, float points, out bool top)
        {
            top = false;
            if (item == null || points <= 0f || !Active(item) || Away(item) || Stranger(item, Player.m_localPlayer)) return 0f;
            if (Need(item) <= 0f)
            {
                // At the top level there are no points to lose; the envoy flag is cleared instead.
                string forgive = Read(item, "RavenWatch_n_envoy");
                top = !string.IsNullOrEmpty(forgive) && forgive != "0";
                if (top) Write(item, "RavenWatch_n_envoy", "0");
                return 0f;
            }
            float before = Points(item);
            SetPoints(item, before - points);
            return before - Points(item);
        }

        /// <summary>
        /// Example: at level 3 Need is 300, so taking the raven off costs 90, unless it is full,
        /// away or a stranger's.
        /// </summary>
        internal static void OnTakenOff(ItemDrop.ItemData item)
        {
            if (item != null) Lose(item, Need(item) * TakeOffLoss);
        }

        internal static void OnRenamed(ItemDrop.ItemData item, int points)
        {
            if (item != null && points > 0) Lose(item, points);
        }

        internal static void ResetFeeding()
        {
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                if (item != null) Satiety.Set(item, 30f);
            }
        }

        static double WorldNow { get { return WorldTime.Now; } }

        /// <summary>
        /// Seconds left on the away timer, or 0 when none is stored or it has passed.
        /// </summary>
        internal static float AwayLeft(ItemDrop.ItemData item)
        {
            double until;
            return item != null && double.TryParse(Read(item, AwayKey), NumberStyles.Float, CultureInfo.InvariantCulture, out until) ? Mathf.Max(0f, (float)WorldTime.Sane(until - WorldNow)) : 0f;
        }

        /// <summary>
        /// At least one second, so the raven counts as away right after the call. Wander reads why
        /// on return.
        /// </summary>
        internal static void SendAway(ItemDrop.ItemData item, float seconds, string why)
        {
            if (item == null) return;
            Write(item, AwayKey, (WorldNow + Mathf.Max(1f, seconds)).ToString("R", CultureInfo.InvariantCulture));
            Write(item, AwayWhyKey, why);
        }

        /// <summary>
        /// Returns "" for a null item but null when no reason is stored.
        /// </summary>
        internal static string AwayWhy(ItemDrop.ItemData item)
        {
            return item == null ? "" : Read(item, AwayWhyKey);
        }

        // Set after a ritual until he actually flies off to Odin.
        internal static bool Leaving(ItemDrop.ItemData item)
        {
            return !string.IsNullOrEmpty(Read(item, LeaveKey));
        }

        /// <summary>
        /// A perched raven counts as away even with no timer running.
        /// </summary>
        internal static bool Away(ItemDrop.ItemData item)
        {
            return AwayLeft(item) > 0f || Perches.On(item);
        }

        /// <summary>
        /// A perched raven with no timer is described by its perch. Otherwise the stored reason
        /// picks the word, and unknown reasons fall back to the generic one.
        /// </summary>
        internal static string AwayWord(bool munin, ItemDrop.ItemData item)
        {
            if (item == null) return Lang.T("відлетів");
            if (Perches.On(item) && AwayLeft(item) <= 0f)
            {
                if (!Perches.OnSpot(item)) return Perches.OnWord(item);
                return WorldVisit.Active(munin) ? Lang.T("роздивляється") : Lang.T("сидить окремо");
            }
            string why = Read(item, AwayWhyKey);
            if (why == "ritual" || why == "errand" || why == "odincall") return Lang.T("у Одіна");
            if (why == "post") return Post.AwayWord(Player.m_localPlayer, munin);
            return Lang.T("відлетів");
        }

        internal static string BackIn(ItemDrop.ItemData item)
        {
            if (Perches.On(item) && AwayLeft(item) <= 0f)
                return !Perches.OnSpot(item) ? (Perches.InNest(item) ? Lang.T("сидить у гнізді") : Lang.T("сидить на жердині")) : Lang.T("сидить не на тобі");
            return Lang.F("повернеться за {0}", RavenAbilities.Span(AwayLeft(item)));
        }

        /// <summary>
        /// Post absences leave out the return time.
        /// </summary>
        internal static string AwayAction(bool munin, ItemDrop.ItemData item, string what)
        {
            if (Perches.On(item) && AwayLeft(item) <= 0f)
                return Perches.Text(munin, item) + ": " + what + ".\n" + Perches.CallHint(item);
            return Read(item, AwayWhyKey) == "post"
                ? Lang.F("{0} {1}: {2}.", Plugin.RavenName(munin), AwayWord(munin, item), what)
                : Lang.F("{0} {1}: {2}.\nПовернеться за {3}.", Plugin.RavenName(munin), AwayWord(munin, item), what, RavenAbilities.Span(AwayLeft(item)));
        }

        /// <summary>
        /// While a departure is pending or the raven is away for a ritual, its level has already
        /// been raised, so one is taken off to give the level it has settled into. ShownLevel looks
        /// only at the pending departure.
        /// </summary>
        internal static int SettledLevel(ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            int level = Level(item);
            bool going = !string.IsNullOrEmpty(Read(item, LeaveKey)) || Read(item, AwayWhyKey) == "ritual";
            return going ? Mathf.Max(0, level - 1) : level;
        }

        internal static int ShownLevel(bool munin, ItemDrop.ItemData item)
        {
            int level = Level(item);
            return string.IsNullOrEmpty(Read(item, LeaveKey)) ? level : Mathf.Max(0, level - 1);
        }

        static string RitualLeaveText(bool munin)
        {
            return munin ? Lang.T("Мунін полетів до Одіна хизуватися.") : Lang.T("Хугін полетів до Одіна з новиною.");
        }

        /// <summary>
        /// Reasons other than ritual, odincall, errand and post, such as shy, get a line chosen by
        /// level; level 1 or less gets the shy line.
        /// </summary>
        internal static string AwayText(bool munin, ItemDrop.ItemData item)
        {
            if (Perches.On(item) && AwayLeft(item) <= 0f)
                return Perches.Text(munin, item) + ".\n" + Perches.CallHint(item);
            string why = Read(item, AwayWhyKey);
            if (why == "ritual" || why == "odincall")
                return Lang.F("{0} в Одіна, ще {1}.", Plugin.RavenName(munin), RavenAbilities.Span(AwayLeft(item)));
            if (why == "errand")
                return Lang.F("{0} полетів до Одіна по доручення. Повернеться за {1}.", Plugin.RavenName(munin), RavenAbilities.Span(AwayLeft(item)));
            if (why == "post")
                return Post.AwayText(Player.m_localPlayer, munin, item);
            string line = Level(item) <= 1 ? (munin ? Lang.T("Мунін ще тебе не терпить і відлетів.") : Lang.T("Хугін ще тебе соромиться й відлетів.")) : (munin ? Lang.T("Мунін полетів кудись у своїх справах.") : Lang.T("Хугін полетів провітритися."));
            return Lang.F("{0}\nПовернеться за {1}.", line, RavenAbilities.Span(AwayLeft(item)));
        }

        // A raven on a perch may always leave; one on the shoulder needs open sky, no fight and no cave.
        internal static bool FreeToLeave(Player p, bool perched)
        {
            if (perched) return true;
            if (p == null || !Senses.Ready || p.IsDead() || p.IsTeleporting()) return false;
            if (Senses.Underground || Senses.Indoors || Senses.Fight) return false;
            return EnvMan.instance == null || !EnvMan.instance.IsEnvironment("Caves");
        }
        /// <summary>
        /// Per side, when and why the last wait message was shown. The same reason repeats at most
        /// once a minute, and a different reason shows at once.
        /// </summary>
        static readonly float[] WaitToldAt = new float[] { -999f, -999f };
        static readonly string[] WaitToldWhy = new string[2];
        static void TellWait(Player p, bool munin)
        {
            // Speaks only for a fight or a missing sky. Other reasons FreeToLeave refuses, such as
            // teleporting, give no message.
            if (!Senses.Ready || p.IsDead() || p.IsTeleporting()) return;
            string why = Senses.Fight ? "fight" : (Senses.Underground || Senses.Indoors || (EnvMan.instance != null && EnvMan.instance.IsEnvironment("Caves"))) ? "sky" : null;
            if (why == null) return;
            int side = munin ? 1 : 0;
            if (why == WaitToldWhy[side] && Time.time - WaitToldAt[side] < 60f) return;
            WaitToldWhy[side] = why;
            WaitToldAt[side] = Time.time;
            RavenMsg.Center(p, why == "fight" ? (munin ? Lang.T("Мунін не полетить до Одіна, поки тут б'ються.") : Lang.T("Хугін не полетить до Одіна, поки тут б'ються.")) : (munin ? Lang.T("Мунін чекає неба, щоб злетіти до Одіна.\nВийди з-під даху.") : Lang.T("Хугін чекає неба, щоб злетіти до Одіна.\nВийди з-під даху.")), 2);
        }

        /// <summary>
        /// Per-tick flight logic for one side in three stages. A pending ritual departure becomes
        /// an away timer once the raven is free. A finished absence whose reason is still stored is
        /// handled as a return. A level 1 or 2 raven may then randomly fly off for a while.
        /// </summary>
        static void Wander(Player p, bool munin, ItemDrop.ItemData item)
        {
            bool away = Away(item);
            bool perched = Perches.On(item);
            bool pending = AwayLeft(item) > 0f;
            bool free = FreeToLeave(p, perched);
            double leaveAt; bool leaving = double.TryParse(Read(item, LeaveKey), NumberStyles.Float, CultureInfo.InvariantCulture, out leaveAt);
            // Only a raven on the shoulder can be busy talking.
            bool busy = !perched && RavenVoice.Busy(p, munin);
            if (leaving && !pending)
            {
                if (free && !busy)
                {
                    // A leave time more than four hours ahead is treated as due rather than waited
                    // for.
                    if (WorldNow >= leaveAt || leaveAt - WorldNow > 4 * 3600)
                    {
                        item.m_customData.Remove(LeaveKey);
                        // The first flight after waking, at level 1, lasts WakeAwaySeconds; later
                        // flights last RitualAwaySeconds.
                        Write(item, AwayKey, (WorldNow + Mathf.Max(1f, Level(item) <= 1 ? WakeAwaySeconds : RitualAwaySeconds)).ToString("R", CultureInfo.InvariantCulture));
                        Write(item, AwayWhyKey, "ritual");
                        Outfits.OdinGift(munin, item);
                        if (perched) Perches.ToOdin(p, item, munin, RitualLeaveText(munin));
                        else if (p != null) RavenMsg.Center(p, RitualLeaveText(munin), 2);
                        return;
                    }
                }
                else if (!free && !busy && p != null && WorldNow >= leaveAt + 5) TellWait(p, munin);
            }
            // The reason outlives the timer. Once Away is false, a stored reason means the raven
            // has just come back, and removing it makes the return run once.
            string why = Read(item, AwayWhyKey);
            if (!away && !string.IsNullOrEmpty(why))
            {
                item.m_customData.Remove(AwayWhyKey);
                string gift = why == "ritual" || why == "odincall" ? Outfits.TakeNewGift(item) : null;
                if (why == "ritual" || why == "odincall") RavenAura.BackFromOdin(p, munin);
                if (p != null && why == "ritual" && Level(item) == 1) Guide.Queue(p, 2, 20f);
                if (why == "errand") Nest.Back(p, munin, item);
                else if (why == "post") Post.Back(p, munin, item);
                else if (why == "odincall") OdinCall.Back(p, munin, gift);
                else if (BackFrom.ContainsKey(why)) BackFrom[why](p, munin, item);
                else if (p != null) RavenMsg.Center(p, why == "ritual" ? (Plugin.RavenName(munin) + (Level(item) > 1 ? Lang.T(" повернувся і підріс.") : Lang.T(" повернувся.")) + (gift != null ? Lang.F("\nОдін передав йому: {0}.", gift) : "")) : Lang.F("{0} повернувся на плече.", Plugin.RavenName(munin)), 1);
            }
            int level = Level(item);
            // No wandering while an absence or departure is pending, for a sleeping raven, or
            // above the levels covered by WanderChance.
            if (pending || leaving || level < 1 || level > WanderChance.Length) return;
            int band = level - 1;

            double now = WorldNow, until;
            if (!double.TryParse(Read(item, WanderKey), NumberStyles.Float, CultureInfo.InvariantCulture, out until)) until = 0;
            // The same four-hour rule as for the leave stamp: a check time too far ahead is
            // treated as due.
            if (now < until && until - now <= 4 * 3600) return;
            // When the check is due but the raven may not leave, the next check is moved only
            // FreeRetrySeconds ahead.
            if (until > 0 && !free) { Write(item, WanderKey, (now + FreeRetrySeconds).ToString("R", CultureInfo.InvariantCulture)); return; }
            Write(item, WanderKey, (now + WanderCheckMinutes * 60f).ToString("R", CultureInfo.InvariantCulture));
            // Example at level 1: every 10 minutes, a roll below 0.45 sends the raven off for 3 to
            // 6 minutes with reason "shy".
            if (until <= 0 || UnityEngine.Random.value >= WanderChance[band]) return; // the first check only starts the timer
            float minutes = UnityEngine.Random.Range(Mathf.Min(WanderMinMinutes[band], WanderMaxMinutes[band]), Mathf.Max(WanderMinMinutes[band], WanderMaxMinutes[band]));
            Write(item, AwayKey, (now + minutes * 60f).ToString("R", CultureInfo.InvariantCulture));
            Write(item, AwayWhyKey, "shy");
            string shy = level == 1 ? (munin ? Lang.T("Мунін ще тебе не терпить і відлетів.") : Lang.T("Хугін ще тебе соромиться й відлетів.")) : (munin ? Lang.T("Мунін полетів кудись у своїх справах.") : Lang.T("Хугін полетів провітритися."));
            if (perched) Perches.ToOdin(p, item, munin, Lang.F("{0}\nЗгодом повернеться на плече.", shy));
            else if (p != null) RavenMsg.Center(p, Lang.F("{0}\nЗгодом повернеться.", shy), 3);
        }

        /// <summary>
        /// Clears away and leave stamps on both worn ravens without running a return, since the
        /// reason is removed too.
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

        /// <summary>Per-frame upkeep: ownership, Odin's call, wander, pecks, starvation, pouch and satiety.</summary>
        internal static void Tick(Player p)
        {
            // Wander runs before Peck and Starve, so a raven that has just left is skipped by both
            // in the same tick. An empty side clears its starve flag and tracking.
            RavenPouch.Guard();
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = Worn(munin);
                if (item == null) { NetFlag.Set(p, munin ? StarveKeyM : StarveKeyH, false); StarveItem[munin ? 1 : 0] = null; continue; }
                // An awake raven with no owner is bound to the player passed in.
                if (Active(item) && string.IsNullOrEmpty(Read(item, OwnerKey))) Bind(item, p);
                OdinCall.Tick(p, munin, item);
                Wander(p, munin, item);
                Peck(p, munin, item);
                RavenAura.Hungry(p, munin, item);
                Starve(p, munin, item);
                Outfits.SeenStart(item);
                RavenPouch.Tick(p, munin, item);
                Satiety.Tick(p, munin, item);
            }
        }

        /// <summary>
        /// Harmony postfix on BossStone.Start that registers every stone that starts for the range
        /// checks.
        /// </summary>
        [HarmonyPatch(typeof(BossStone), "Start")]
        static class StoneStartPatch
        {
            static void Postfix(BossStone __instance)
            {
                NoteStone(__instance);
            }
        }
    }
}
