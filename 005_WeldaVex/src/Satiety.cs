using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // The raven's belly. One scale, 0 to 100: starving, hungry, asking to be fed,
    // fed, stuffed. What you feed the raven fills it; game time, flying and the
    // gifts it gives empty it. The value is kept on the item with the game time
    // it was stored at, so it can be worked out at any moment.
    internal static class Satiety
    {
        const string Key = "RavenWatch_sat";
        const string AtKey = "RavenWatch_satAt";
        const string FavKey = "RavenWatch_fav";
        const string FavKnownKey = "RavenWatch_favKnown";
        const string FavHintKey = "RavenWatch_favHints";   // hints already given
        const string OldFedKey = "RavenWatch_fedDay";

        internal const float HungryAt = 15f;   // up to 15: hungry
        internal const float AskAt = 40f;   // up to 40: asks to be fed
        internal const float StuffedAt = 90f;   // 41-90 fed; above 90 stuffed

        // Points lost per game day.
        internal static float PerDay = 30f;

        // Share of a gift's cost that comes out of the belly.
        internal static float GiftShare = 0.3f;
        internal const int Starving = 0, Hungry = 1, Empty = 2, Fed = 3, Stuffed = 4;

        // Hungry and starving: gifts cost more.
        internal static float HungryCostMul = 1.5f;
        internal static float StarveCostMul = 2f;

        // Fed: power builds up faster.
        internal static float FedGainMul = 1.25f;

        internal static float StuffedStrikePct = 25f;   // strike chance lost while stuffed

        // What a favourite food does.
        internal static float FavFillMul = 1.5f;        // a favourite fills half again as much
        internal static float FavTrustMul = 2f;         // and gives twice the trust
        internal static float FavFedMul = 2f;

        // Theft while hungry: every StealMinutes minutes it takes food from the
        // player's bag, and sometimes coins.
        internal static float StealMinutes = 5f;
        internal static float CoinChance = 25f;         // percent per theft
        internal static int CoinTake = 100;             // at most; never more than there is

        // Munin pecking at a kill.
        internal static float CorpseFill = 8f;
        internal static float CorpseChance = 50f;
        internal static float StartValue = 60f;

        /// <summary>
        /// Frame stamps for the zone cache, index 0 for Hugin and 1 for Munin; -1 forces a fresh
        /// read.
        /// </summary>
        static readonly int[] _zoneFrame = { -1, -1 };
        static readonly int[] _zoneWorn = { 3, 3 };

        // The word and colour for each zone.
        internal static readonly string[] ZoneWords = { "голодує", "голодний", "просить їсти", "ситий", "об'ївся" };
        internal static readonly string[] ZoneHex = { "#FF5A5A", "#E8843C", "#FFD54F", "#9FD49F", "#B48CE6" };

        // Class of a food, 1 to 5. Foods not listed here get one from their points.
        static readonly Dictionary<string, int> Classes = new Dictionary<string, int>
        {
            { "Raspberry", 1 }, { "Honey", 1 }, { "Mushroom", 1 }, { "Fish1", 1 },
            { "Blueberries", 2 }, { "MushroomYellow", 2 }, { "Fish2", 2 },
            { "MushroomBlue", 3 }, { "Fish5", 3 }, { "Fish4_cave", 3 }, { "Fish6", 3 },
            { "Cloudberry", 4 }, { "MushroomJotunPuffs", 4 }, { "MushroomMagecap", 4 },
            { "Fish7", 4 }, { "Fish8", 4 }, { "Fish9", 4 },
            { "Fish10", 5 }, { "Fish11", 5 }, { "Fish12", 5 },
            { "RawMeat", 1 }, { "DeerMeat", 1 }, { "NeckTail", 1 },
            { "WolfMeat", 3 }, { "SerpentMeat", 3 }, { "LoxMeat", 4 },
            { "HareMeat", 4 }, { "ChickenMeat", 4 }, { "BugMeat", 4 },
            { "AsksvinMeat", 5 }, { "VoltureMeat", 5 }, { "BoneMawSerpentMeat", 5 },
        };

        // Where a food of each class is found, as a hint.
        static readonly string[] ClassWords = { "", "щось просте, з початку шляху", "щось із темного лісу", "щось із холодних чи мокрих країв", "щось із далеких земель", "щось із самого краю світу" };

        internal static string Num(float v)
        {
            // The invariant format then a comma, so 1.25 shows as 1,25 whatever the system
            // culture.
            return v.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        internal static int ClassOf(string prefab, int points, int given)
        {
            // A class given explicitly wins over the table and the point ranges; it is clamped
            // into 1 to 5.
            if (given >= 1) return Mathf.Clamp(given, 1, 5);
            int fixedClass;
            if (prefab != null && Classes.TryGetValue(prefab, out fixedClass)) return fixedClass;
            // Unlisted foods: the more points, the higher the class.
            if (points <= 6) return 1;
            if (points <= 9) return 2;
            if (points <= 11) return 3;
            if (points <= 14) return 4;
            return 5;
        }

        /// <summary>
        /// -1 means no theft is scheduled for that raven; the first hungry tick then sets the
        /// half-wait timer.
        /// </summary>
        static readonly float[] NextSteal = { -1f, -1f };   // Time.time
        static readonly bool[] Warned = { false, false };

        // --- The store --------------------------------------------------------

        static string Read(ItemDrop.ItemData item, string key)
        {
            string v;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(key, out v)) return null;
            return v;
        }

        static void Write(ItemDrop.ItemData item, string key, string v)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[key] = v;
        }

        internal static float Value(ItemDrop.ItemData item)
        {
            if (item == null) return StartValue;
            float stored;
            double at;
            if (!Stored(item, out stored, out at)) return Initial(item);
            // A raven that is not draining reads its stored value unchanged, however long ago it
            // was stored.
            if (!Draining(item)) return Mathf.Clamp(stored, 0f, 100f);
            return Mathf.Clamp(stored - Rate(item) * Since(at), 0f, 100f);
        }

        static float Since(double at)
        {
            double s = WorldTime.Now - at;
            if (s <= 0) return 0f;
            // Capped at MaxDays game days, so a very old stamp does not count in full.
            return (float)Math.Min(s, MaxDays * Power.GameDaySeconds());
        }

        const float MaxDays = 3f;

        static void Store(ItemDrop.ItemData item, float v)
        {
            // Clamped on write, so a stored value is always within 0 to 100 even when Change
            // overshoots; Value clamps again after draining.
            Write(item, Key, Mathf.Clamp(v, 0f, 100f).ToString("0.####", CultureInfo.InvariantCulture));
            // The round-trip format keeps the full double, so the stamp read back equals
            // WorldTime.Now exactly.
            Write(item, AtKey, WorldTime.Now.ToString("R", CultureInfo.InvariantCulture));
        }

        static bool Stored(ItemDrop.ItemData item, out float v, out double at)
        {
            at = 0;
            return Single.TryParse(Read(item, Key), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && Double.TryParse(Read(item, AtKey), NumberStyles.Float, CultureInfo.InvariantCulture, out at);
        }

        // No stored value yet: a raven with the old fed-day stamp starts at 70 if it
        // was fed today, else at 30; any other starts at StartValue.
        static float Initial(ItemDrop.ItemData item)
        {
            int day;
            if (!Int32.TryParse(Read(item, OldFedKey), out day)) return StartValue;
            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            // A stamp from the current day or later counts as fed today; an unreadable stamp falls
            // back to StartValue instead.
            return day >= today ? 70f : 30f;
        }

        // Works out what the belly reads right now: the value stored at the last
        // change minus what has drained since at PerDay, and stores it.
        static float Sync(ItemDrop.ItemData item)
        {
            float stored;
            double at;
            // With no valid stamp the initial value is stored but 0 is returned, so no hunger time
            // is counted on the first sync.
            if (!Stored(item, out stored, out at)) { Store(item, Initial(item)); return 0f; }

            // Not draining: restamp, so this time does not count later.
            if (!Draining(item)) { Store(item, stored); return 0f; }
            float since = Since(at);
            // The floor on the rate keeps the division below from dividing by zero when PerDay or
            // the temper multiplier is zero.
            float rate = Mathf.Max(0.000001f, Rate(item));          // points per game second
            float value = stored - rate * since;
            Store(item, value);
            // How long the belly has been empty since the last sync.
            return value < 0f ? Mathf.Min(since, -value / rate) : 0f;
        }

        internal static void Change(ItemDrop.ItemData item, float by)
        {
            if (item == null) return;
            // Settle what drained since the last change first, so adding to the store
            // never makes that time count twice.
            Sync(item);
            Store(item, Value(item) + by);
            // Dropping the per-frame zone cache makes cost and gain multipliers see the new value
            // within the same frame.
            _zoneFrame[0] = _zoneFrame[1] = -1;
        }

        // Sets the belly to a value, settling what drained first.
        internal static void Set(ItemDrop.ItemData item, float v)
        {
            if (item == null) return;
            Sync(item);
            Store(item, v);
        }

        // Starts the belly over at StartValue.
        internal static void Fresh(ItemDrop.ItemData item)
        {
            if (item != null) Store(item, StartValue);
        }

        // --- What the number means --------------------------------------------

        // How many game minutes until the raven is no longer stuffed, for the tooltip.
        internal static float StuffedMinutes(ItemDrop.ItemData item)
        {
            float over = Value(item) - StuffedAt;
            if (over <= 0f || PerDay <= 0f) return 0f;
            // Rate is per game second, so dividing by 60 gives game minutes. Zero is returned when
            // PerDay is zero, avoiding a division by zero.
            return (over / Rate(item)) / 60f;
        }

        // Where the belly sits.
        internal static int Zone(float v)
        {
            // Zone 0 is only exact zero, because Starving is 0. Boundaries are inclusive: 15 is
            // hungry, 40 asks, 90 is still fed.
            if (v <= Starving) return 0;
            if (v <= HungryAt) return 1;
            if (v <= AskAt) return 2;
            return v <= StuffedAt ? 3 : 4;
        }
        internal static int Zone(ItemDrop.ItemData item)
        {
            return Zone(Value(item));
        }

        static int ZoneWorn(bool munin)
        {
            int idx = munin ? 1 : 0;
            // Cached once per frame per raven, since cost, note and gain multipliers all ask for
            // the zone repeatedly in a frame.
            if (_zoneFrame[idx] == Time.frameCount) return _zoneWorn[idx];
            ItemDrop.ItemData item = Trust.Worn(munin);
            // A worn raven that does not drain counts as fed, so its zone never adds cost or stops
            // gain.
            _zoneWorn[idx] = Draining(item) ? Zone(item) : 3;
            _zoneFrame[idx] = Time.frameCount;
            return _zoneWorn[idx];
        }

        internal static bool IsStarving(ItemDrop.ItemData item)
        {
            return Draining(item) && Value(item) <= Starving;
        }

        internal static bool IsStuffed(ItemDrop.ItemData item)
        {
            return Draining(item) && Value(item) > StuffedAt;
        }

        internal static bool StuffedWorn(bool munin)
        {
            return ZoneWorn(munin) == 4;
        }

        internal static string ZoneWord(ItemDrop.ItemData item)
        {
            return ZoneWords[Zone(item)];
        }

        internal static string ZoneHexOf(ItemDrop.ItemData item)
        {
            return ZoneHex[Zone(item)];
        }

        internal static float CostMul(bool munin)
        {
            switch (ZoneWorn(munin))
            {
                case 0: return StarveCostMul;
                case 1: return HungryCostMul;
                default: return 1f;
            }
        }

        internal static string CostNote(bool munin)
        {
            switch (ZoneWorn(munin))
            {
                case 0: return " <color=#FF5A5A>(×" + Num(StarveCostMul) + " — голодує)</color>";
                case 1: return " <color=#E8843C>(×" + Num(HungryCostMul) + " — голодний)</color>";
                default: return "";
            }
        }

        internal static float GainMul(bool munin)
        {
            int z = ZoneWorn(munin);
            // Zones 0 and 1 give a multiplier of 0; fed gives FedGainMul; asking and stuffed give
            // 1.
            if (z <= 1) return 0f;   // starving and hungry: no energy accumulates
            return z == 3 ? FedGainMul : 1f;
        }

        internal static void Flew(bool munin, float amount)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (!Draining(item) || amount <= 0f) return;
            Change(item, -amount * Norov.SatietyMul(item));
        }

        // A gift costs the belly GiftShare of what it cost.
        internal static void UsedGift(bool munin, float cost)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (!Draining(item) || cost <= 0f) return;
            Change(item, -cost * GiftShare);
        }

        // Only an active raven that is not a stranger's gets hungry, and only while
        // it is here or on a perch.
        static bool Draining(ItemDrop.ItemData item)
        {
            // A raven away counts only while on a perch, so one away elsewhere neither drains nor
            // steals.
            return item != null && Trust.Active(item) && !Trust.Stranger(item, Player.m_localPlayer)
                && (!Trust.Away(item) || Perches.On(item));
        }

        // Points lost per game second.
        static float Rate(ItemDrop.ItemData item)
        {
            // Example: 30 points per day over the length of a game day, times the temper
            // multiplier.
            return PerDay * Norov.SatietyMul(item) / Power.GameDaySeconds();
        }

        // --- Theft ------------------------------------------------------------

        static void Steal(Player p, bool munin, ItemDrop.ItemData item)
        {
            int idx = munin ? 1 : 0;
            // Any raven that is not hungry, or that cannot steal, resets the timer and the
            // warning, so the next hunger spell starts the wait from scratch.
            if (Zone(item) > 1 || !Trust.Active(item) || Trust.Stranger(item, p) || Trust.Away(item))
            {
                NextSteal[idx] = -1f;
                Warned[idx] = false;
                return;
            }

            if (NextSteal[idx] < 0f)
            {
                // The first theft comes after half the usual wait.
                NextSteal[idx] = Time.time + StealMinutes * 30f * GearFx.StealWaitMul(item);
                return;
            }

            if (Time.time < NextSteal[idx]) return;

            string away;
            // Off the shoulder, the theft is deferred without moving the timer, so it happens as
            // soon as the raven returns.
            if (RavenSkills.OffShoulder(p, munin, out away)) return;

            // Hushed: no theft, try again shortly.
            if (RavenSkills.Hushed(p))
            {
                NextSteal[idx] = Time.time + 15f;
                return;
            }

            int tier = Tone.TierOf(Trust.Level(item));

            // At a high tier it warns once, a minute ahead.
            if (tier >= 3 && !Warned[idx])
            {
                Warned[idx] = true;
                // The warning pushes the theft a minute out; Warned stays set until the theft, so
                // it warns only once per theft.
                NextSteal[idx] = Time.time + 60f;
                string msgWarn = Say(p, munin, "steal_warn");
                RavenSkills.SayFromShoulder(p, munin, !string.IsNullOrEmpty(msgWarn) ? msgWarn
                    : (munin ? "Даю тобі хвилину. Потім сам полізу в сумку." : "Я дуже голодний. Ще хвилина — і я візьму сам, вибач наперед."));
                return;
            }

            // The floor of one minute keeps a zero or negative StealMinutes from making it steal
            // every tick.
            NextSteal[idx] = Time.time + Mathf.Max(1f, StealMinutes) * 60f * GearFx.StealWaitMul(item);
            Warned[idx] = false;

            string raven = Plugin.RavenName(munin);
            Trust.Food fedOn = StealPick(p, munin, tier);
            string chat = null;
            if (fedOn != null)
            {
                bool fav = IsFav(item, fedOn.Prefab);
                // Fill is worked out from the first food only; the two or three pieces taken fill
                // as much as one.
                float addFill = FillOf(fedOn, fav);
                // Range with int bounds excludes the upper bound, so 2 or 3 pieces are taken.
                int take = UnityEngine.Random.Range(2, 4);
                List<string> names = new List<string>();
                Dictionary<string, int> counts = new Dictionary<string, int>();
                for (Trust.Food next = fedOn; next != null && take > 0; take--)
                {
                    p.GetInventory().RemoveItem(Trust.FindName(p, next.Prefab), 1, -1, false);
                    int c;
                    if (!counts.TryGetValue(next.Name, out c)) names.Add(next.Name);
                    counts[next.Name] = c + 1;
                    // Each next piece is picked again from what is still held, so an emptied stack
                    // is skipped and the loop stops when nothing is left.
                    next = take <= 1 ? null : StealPick(p, munin, tier);   // another only if one remains
                }
                List<string> tagged = new List<string>();
                foreach (string n in names) tagged.Add(counts[n] > 1 ? n + " ×" + counts[n] : n);
                string gained = string.Join(", ", tagged.ToArray());
                Change(item, addFill);
                p.Message(MessageHud.MessageType.TopLeft, raven + " поцупив із сумки: " + gained + " (ситість +" + Mathf.RoundToInt(addFill) + ", довіри — ні)", 0, null, false);
                chat = Say(p, munin, "steal_food", "food", gained);
                if (string.IsNullOrEmpty(chat))
                    chat = munin
                        ? Pick("Сам узяв. Чекати на тебе — здохнеш.", "Не дивись так. Ти мене не годува{в|ла} — я сам себе нагодував.")
                        : Pick("Пробач, я взяв трохи. Ти, здається, забу{в|ла} про мене.", "Я позичив у тебе з сумки. Неповернення гарантую.");
            }

            // Coins are rolled even when no food was found, so a raven with an empty food bag can
            // still take coins.
            int coins = UnityEngine.Random.value * 100f < CoinChance ? TakeCoins(p) : 0;
            if (fedOn != null || coins > 0) Nicks.OnTheft(p, munin);
            if (coins > 0)
            {
                // Checked after the coins are removed: zero left means all of them were taken.
                bool all = Trust.Have(p, "Coins") == 0;
                p.Message(MessageHud.MessageType.TopLeft, raven + " забрав " + Coins(coins), 0, null, false);
                chat = Say(p, munin, all ? "steal_coins_all" : "steal_coins", "coins", Coins(coins));
                if (string.IsNullOrEmpty(chat))
                    chat = all ? (munin ? "Забрав усе, що було: " + Coins(coins) + ". Злидар. Куплю собі м'яса, раз ти не годуєш."
                                        : "Узяв " + Coins(coins) + ". Усі, що були. Куплю собі поїсти, раз ти не годуєш.")
                               : (munin ? Coins(coins) + " — мої. На жратву. Бо від тебе не дочекаєшся."
                                        : "Забрав собі " + Coins(coins) + ". Куплю на них їжі в торговця. Ну, колись.");
            }
            if (chat == null) return;   // nothing to take, nothing to say
            ScreamFx.Caw(p, munin, munin ? 0.85f : 1.3f, 0.5f);
            RavenSkills.SayFromShoulder(p, munin, chat);
        }

        // Something the raven eats that the player holds: a low tier takes the most
        // filling, a high tier the cheapest, the middle tier any.
        static Trust.Food StealPick(Player p, bool munin, int tier)
        {
            List<Trust.Food> held = new List<Trust.Food>();
            foreach (Trust.Food f in Trust.EdibleFoods(munin, Trust.Worn(munin)))
                if (Trust.Have(p, f.Prefab) > 0) held.Add(f);
            if (held.Count == 0) return null;
            // Cheapest first.
            held.Sort(delegate(Trust.Food a, Trust.Food b) { return a.Points.CompareTo(b.Points); });
            // Sorted by ascending points, so the last entry is the most filling and the first the
            // cheapest; ties keep no fixed order.
            if (tier <= 1) return held[held.Count - 1];       // most filling
            if (tier >= 3) return held[0];                    // cheapest
            return held[UnityEngine.Random.Range(0, held.Count)];
        }

        // Takes up to CoinTake coins, never more than there are.
        static int TakeCoins(Player p)
        {
            int n = Mathf.Min(CoinTake, Trust.Have(p, "Coins"));
            if (n <= 0) return 0;
            p.GetInventory().RemoveItem(Trust.FindName(p, "Coins"), n, -1, false);
            return n;
        }
        static float _corpseAt = -999f;

        internal static void OnKill()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData munin = Trust.Worn(true);
            // Only Munin pecks, only near it, and only when at most asking to be fed.
            if (p == null || !Draining(munin) || Trust.Away(munin) || Zone(munin) > 2) return;
            // At most one peck per 60 seconds of real time, whether or not the chance roll
            // succeeds; the stamp is set only on a peck.
            if (Time.time - _corpseAt < 60f) return;
            if (UnityEngine.Random.value * 100f >= CorpseChance) return;
            string gone;
            if (RavenSkills.OffShoulder(p, true, out gone)) return;
            _corpseAt = Time.time;
            Change(munin, CorpseFill);
            p.Message(MessageHud.MessageType.TopLeft, "Мунін поклював здобич: ситість +" + Mathf.RoundToInt(CorpseFill), 0, null, false);
            string msg = Say(p, true, "corpse");
            RavenSkills.SayFromShoulder(p, true, !string.IsNullOrEmpty(msg) ? msg : Pick(
                "Поклював трохи. Свіженьке. Не дякуй.",
                "Ням. Хоч хтось тут мене годує — ці трупи."));
        }

        // Each raven syncs separately.
        static readonly float[] NextSync = { 0f, 0f };
        static readonly ItemDrop.ItemData[] SyncItem = { null, null };
        const float SyncSeconds = 5f;
        internal static void Tick(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (item == null) return;
            int idx = munin ? 1 : 0;
            bool drains = Draining(item);
            if (drains) RollFav(item, munin);
            // Syncs on a change of item, on the five-second mark, or when Time.time has gone back
            // past the window so that the timer cannot stall.
            if (!ReferenceEquals(SyncItem[idx], item) || Time.time >= NextSync[idx]
                || Time.time < NextSync[idx] - SyncSeconds)
            {
                SyncItem[idx] = item;
                NextSync[idx] = Time.time + SyncSeconds;
                // Time spent with an empty belly since the last sync melts trust.
                float hungerSec = Sync(item);
                if (hungerSec > 0f && drains)
                    Trust.Melt(item, Trust.HungryLossPerDay * hungerSec / Power.GameDaySeconds());
            }
            if (p != null) Steal(p, munin, item);
        }

        // Clears the timers and caches.
        internal static void Reset()
        {
            NextSteal[0] = NextSteal[1] = -1f;
            Warned[0] = Warned[1] = false;
            _corpseAt = -999f;
            NextSync[0] = NextSync[1] = 0f;
            SyncItem[0] = SyncItem[1] = null;
            _zoneFrame[0] = _zoneFrame[1] = -1;
        }

        // A bar of ten marks, the number and the word for what they mean.
        internal static string Scale(ItemDrop.ItemData item)
        {
            float v = Value(item);
            // Example: value 67 rounds to 7 marks, shown as 14 coloured bars and 6 grey.
            int marks = Mathf.Clamp(Mathf.RoundToInt(v / 10f), 0, 10);
            return "<b><color=" + ZoneHexOf(item) + ">" + new string('|', marks * 2)
                + "</color><color=#555555>" + new string('|', (10 - marks) * 2) + "</color></b> "
                + Mathf.RoundToInt(v) + " · <color=" + ZoneHexOf(item) + ">" + ZoneWord(item) + "</color>";
        }

        // The five zones, each with what it does.
        internal static string ZoneText(int z)
        {
            switch (z)
            {
                case 0: return "Голодує (0): дари коштують ×" + Num(StarveCostMul) + " сили, сила не набирається, сидить понурий, удар −" + RavenAbilities.R(Trust.StarveStrikePct) + "%, раз на " + RavenAbilities.R(Trust.StarvePeckMinutes) + " хв клює тебе на " + RavenAbilities.R(Trust.StarvePeckDamage) + " здоров'я, довіра тане на " + RavenAbilities.R(Trust.HungryLossPerDay) + " за добу, краде їжу й монети.";
                case 1: return "Голодний (1–" + RavenAbilities.R(HungryAt) + "): дари коштують ×" + Num(HungryCostMul) + " сили, сила не набирається, раз на " + RavenAbilities.R(StealMinutes) + " хв краде 2–3 шматки їжі із сумки (а наїдається, як з одного), іноді й монети (до " + CoinTake + ").";
                case 2: return "Просить їсти (" + RavenAbilities.R(HungryAt + 1) + "–" + RavenAbilities.R(AskAt) + "): усе як завжди, але нагадує про себе. Їжа зараз дає найбільше довіри.";
                case 3: return "Ситий (" + RavenAbilities.R(AskAt + 1) + "–" + RavenAbilities.R(StuffedAt) + "): сила набирається на " + RavenAbilities.R((FedGainMul - 1f) * 100f) + "% швидше. Найкращий стан.";
                default: return "Об'ївся (" + RavenAbilities.R(StuffedAt + 1) + "–100): лінивий — не відлітає погуляти, удар −" + RavenAbilities.R(StuffedStrikePct) + "%.";
            }
        }

        // Class 1-5 -> filling 15/20/25/30/35.
        internal static float FillOfClass(int c)
        {
            // Class 1 to 5 gives 15 to 35; classes out of range are clamped first.
            return 10f + 5f * Mathf.Clamp(c, 1, 5);
        }

        internal static float FillOf(Trust.Food f, bool fav)
        {
            return f == null ? 0f : f.Fill * (fav ? FavFillMul : 1f);
        }

        // Trust from a meal: only the satiety it adds below the ask mark counts,
        // scaled by the food's points and the favourite bonus, and capped by what
        // is left for today.
        internal static float TrustOf(ItemDrop.ItemData item, Trust.Food f, bool fav)
        {
            if (item == null || f == null) return 0f;
            if (Trust.Need(item) <= 0f || Trust.Full(item)) return 0f;
            float v = Value(item);
            float fill = FillOf(f, fav);                 // a favourite fills half again as much
            // Only the part of the fill that lands at or below AskAt counts. Example: v 30, fill
            // 20 adds 10, so the trust is points × 10 / 40.
            float added = Mathf.Clamp(Mathf.Min(v + fill, AskAt) - v, 0f, fill);
            return Mathf.Min(f.Points * added / AskAt * (fav ? FavTrustMul : 1f), Trust.FoodLeftToday(item));
        }

        // Favourite only counts once known.
        internal static bool KnownFav(ItemDrop.ItemData item, string prefab)
        {
            return FavKnown(item) && IsFav(item, prefab);
        }

        // The best food in the bag: one that does not overfeed first, then the most
        // trust, then the most filling.
        internal static Trust.Food Best(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (p == null) return null;
            Trust.Food pick = null;
            float best = float.MinValue;
            float v = Value(item);
            foreach (Trust.Food f in Trust.EdibleFoods(munin, item))
            {
                if (Trust.Have(p, f.Prefab) <= 0) continue;
                bool fav = KnownFav(item, f.Prefab);
                float fill = FillOf(f, fav);
                // 90.01 rather than StuffedAt allows for float rounding, so a meal landing at
                // exactly 90 still fits.
                bool fits = v + fill <= 90.01f;
                // The large bonus makes any food that fits beat any that overfeeds; among those
                // that overfeed, the smaller fill wins.
                float score = (fits ? 100000f : 0f)
                    + TrustOf(item, f, fav) * 100f
                    + (fits ? fill : -fill);
                if (score > best) { best = score; pick = f; }
            }
            return pick;
        }

        // What a meal would do to satiety and trust, for the button.
        internal static string Preview(ItemDrop.ItemData item, Trust.Food f)
        {
            if (item == null || f == null) return "";
            bool fav = KnownFav(item, f.Prefab);
            float v = Value(item);
            // The preview caps at 100, matching the clamp when the value is stored.
            float after = Mathf.Min(100f, v + FillOf(f, fav));
            float trust = TrustOf(item, f, fav);
            return "ситість " + Mathf.RoundToInt(v) + " → " + Mathf.RoundToInt(after)
                + (trust >= 0.05f ? " · довіра +" + trust.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') : "");
        }

        // The prefab name, kept in the item's own data.
        internal static string FavOf(ItemDrop.ItemData item)
        {
            return Read(item, FavKey);
        }

        internal static bool IsFav(ItemDrop.ItemData item, string prefab)
        {
            string f = FavOf(item);
            // An empty or missing favourite never matches, even an empty prefab.
            return !string.IsNullOrEmpty(f) && f == prefab;
        }

        internal static bool FavKnown(ItemDrop.ItemData item)
        {
            return Read(item, FavKnownKey) == "1";
        }

        // Marks the favourite as known.
        internal static void Reveal(ItemDrop.ItemData item)
        {
            if (item != null) Write(item, FavKnownKey, "1");
        }

        static void RollFav(ItemDrop.ItemData item, bool munin)
        {
            if (item == null || ObjectDB.instance == null) return;
            List<Trust.Food> options = Trust.EdibleFoods(munin, item);
            // With no edible food the favourite stays as it is, even one the raven can no longer
            // eat.
            if (options.Count == 0) return;   // nothing to like yet
            // A favourite the raven can no longer eat is rolled again, and what was
            // learned about it is forgotten.
            string had = FavOf(item);
            if (!string.IsNullOrEmpty(had))
            {
                foreach (Trust.Food f in options)
                    if (f.Prefab == had) return;
                // The old favourite is no longer edible, so its known flag and hint count are
                // cleared before a new roll.
                Write(item, FavKnownKey, "0");
                Write(item, FavHintKey, "0");
            }
            // Also runs when no favourite is set yet; a favourite still edible returns above and
            // is never rerolled.
            Write(item, FavKey, options[UnityEngine.Random.Range(0, options.Count)].Prefab);
        }

        internal static Trust.Food FavFood(ItemDrop.ItemData item, bool munin)
        {
            RollFav(item, munin);
            string prefab = FavOf(item);
            if (string.IsNullOrEmpty(prefab)) return null;
            foreach (Trust.Food f in Trust.EdibleFoods(munin, item))
                if (f.Prefab == prefab) return f;
            return null;
        }

        // A favourite is earned, not listed -- until it is known only the hints
        // already given are shown.
        internal static string FavLine(ItemDrop.ItemData item, bool munin)
        {
            Trust.Food f = FavFood(item, munin);
            if (f == null) return "";
            if (FavKnown(item)) return "Улюблена їжа: <color=#FFD54F>★ " + f.Name + "</color>";
            int h = Hints(item);
            List<string> bits = new List<string>();
            // Hugin's first hint is the kind, so his place and letter hints come one step later
            // than Munin's.
            if (!munin && h >= 1) bits.Add(KindOf(f.Prefab));
            if (h >= (munin ? 1 : 2)) bits.Add(ClassWords[Mathf.Clamp(f.Class, 1, 5)]);
            if (h >= (munin ? 2 : 3)) bits.Add("на «" + First(f.Name) + "»");
            return "Улюблена їжа: <color=#FFD54F>???</color>" + (bits.Count > 0 ? " <color=#9a9a9a>(" + string.Join(", ", bits.ToArray()) + ")</color>" : "");
        }

        static int Hints(ItemDrop.ItemData item)
        {
            int h;
            return Int32.TryParse(Read(item, FavHintKey), out h) ? h : 0;
        }

        // What kind of food a favourite is, in words a hint can use.
        static string KindOf(string prefab)
        {
            if (prefab == null) return "щось";
            if (prefab.StartsWith("Fish")) return "рибне";
            if (prefab.StartsWith("Mushroom")) return "грибне";
            if (prefab == "Honey") return "солодке";
            if (prefab.EndsWith("berry") || prefab.EndsWith("berries") || prefab.EndsWith("Berries"))
                return "ягідне";
            return "м'ясне";
        }

        static string First(string name)
        {
            return string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
        }

        // A composed line for the tag, with the given name/value pairs; null when
        // nothing could be composed.
        internal static string Say(Player p, bool munin, string tag, params string[] values)
        {
            if (Plugin.Instance == null) return null;
            Composer.Extra.Clear();
            // Values are read as name/value pairs; an odd trailing value is ignored.
            for (int i = 0; i + 1 < values.Length; i += 2)
                Composer.Extra[values[i]] = values[i + 1];
            try
            {
                return Plugin.Instance.ComposeTagged(p, munin, tag);
            }
            finally
            {
                // Cleared in finally, so values from one line never carry into the next compose,
                // even if composing throws.
                Composer.Extra.Clear();
            }
        }

        static string Coins(int n)
        {
            return n + " " + Memory.Plural(n, "монету", "монети", "монет");
        }

        // The next hint about the favourite, said by the raven. Hugin gives three
        // (kind, place, first letter), Munin two (place, first letter); after the
        // last one the last is repeated.
        internal static string Hint(Player p, ItemDrop.ItemData item, bool munin)
        {
            Trust.Food f = FavFood(item, munin);
            if (f == null || FavKnown(item)) return null;
            int h = Hints(item);
            int max = munin ? 2 : 3;
            // Past the last hint the count stays at max and the last hint is repeated with no
            // further write.
            if (h >= max) h = max - 1;
            else Write(item, FavHintKey, (h + 1).ToString());
            string place = ClassWords[Mathf.Clamp(f.Class, 1, 5)];
            string tag;
            if (munin) tag = h == 0 ? "fav_hint_place" : "fav_hint_letter";
            else if (h == 0) tag = "fav_hint_kind";
            else if (h == 1) tag = "fav_hint_place";
            else tag = "fav_hint_letter";
            string said = Say(p, munin, tag, "kind", Gen(KindOf(f.Prefab)), "place", place, "letter", First(f.Name));
            if (!string.IsNullOrEmpty(said)) return said;
            if (!munin)
            {
                if (h == 0)
                    return Pick("Знаєш, чого мені хочеться? Чогось " + Gen(KindOf(f.Prefab)) + ". Це підказка, якщо що.",
                                "Не те щоб я натякав, але зараз би щось " + KindOf(f.Prefab) + ". Отак.");
                if (h == 1)
                    return Pick("Моя улюблена їжа — " + place + ". Більше не скажу. Ну, може, згодом.",
                                "Підказка друга: шукай " + place + ". Я ж не можу все за тебе.");
                return Pick("Гаразд, востаннє: назва на «" + First(f.Name) + "». Далі сам{|а}.",
                            "Усе, здаюся: на «" + First(f.Name) + "». Принесеш — побачиш, яким я буваю вдячним.");
            }
            if (h == 0)
                return Pick("Є одне м'ясо, за яке я б тебе навіть похвалив. Шукай " + place + ".",
                            "Хочеш знати, що я люблю? М'ясо. А саме — " + place + ". Шукай, ледащо.");
            return Pick("Добре, тупице, підкажу: на «" + First(f.Name) + "». Тепер навіть ти знайдеш.",
                        "На «" + First(f.Name) + "». Принесеш — я, може, навіть не клюну тебе тиждень.");
        }

        // The kind word in the genitive.
        static string Gen(string kind)
        {
            switch (kind)
            {
                case "рибне": return "рибного";
                case "грибне": return "грибного";
                case "солодке": return "солодкого";
                case "ягідне": return "ягідного";
                default: return "м'ясного";
            }
        }

        static string Pick(string a, string b)
        {
            return UnityEngine.Random.value < 0.5f ? a : b;
        }

        // What the raven says when given its favourite, the first time or again.
        internal static string FavLineSaid(Player p, bool munin, bool first, string food)
        {
            string msg = Say(p, munin, first ? "fav_first" : "fav_again", "food", food);
            if (!string.IsNullOrEmpty(msg)) return msg;
            if (first)
                return munin
                    ? Pick("О! ОЦЕ інша справа. Запам'ятай, що ти мені да{в|ла}, бо вдруге підказувати не буду.", "Нарешті щось путнє! Ось це я люблю. Не кажи нікому, що я радів.")
                    : Pick("Це ж моя улюблена! Ти вгада{в|ла}... чи підслуха{в|ла}? Байдуже. Дякую!", "Ох. Оце смак. Тепер ти знаєш мою таємницю — бережи її.");
            return munin
                ? Pick("Моє улюблене. Цього разу не клюну. Мабуть.", "Ось це я поважаю. Давай ще колись.")
                : Pick("Улюблене! Ти мене розбещуєш. Продовжуй.", "Знову моє улюблене. Ти найкращ{ий|а} з людей. Ну, з тих, кого я знаю.");
        }

        // What the raven says when it is stuffed.
        internal static string StuffedSaid(Player p, bool munin)
        {
            string msg = Say(p, munin, "stuffed");
            if (!string.IsNullOrEmpty(msg)) return msg;
            return munin
                ? Pick("Уф. Більше не лізе. Я тепер не ворон, а бочка.", "Нажерся. Нікуди не полечу, не проси.")
                : Pick("Ох, я об'ївся. Літати сьогодні буду хіба що в думках.", "Досить. Ще ложку — і я впаду з твого плеча.");
        }
    }
}
