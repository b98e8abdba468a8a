/*
 * Plans, resolves and reports the ravens' strike, and keeps each raven item's training and boss
 * progress in its custom data. Targets picks one target, plus up to two neighbours for Munin, and
 * Launch rolls pecks and crits into a plan. Launch then hands the plan to StrikeFlight.Fly, with a
 * per-peck Hit callback and a Home callback, and broadcasts it so other clients replay the flight
 * without damage. Watch records which ravens were worn when a listed boss fight began. BossDied
 * broadcasts the kill, and OnBossDown credits those items and queues News that TellLater shows on
 * a later Watch call. Register must run before either RPC can arrive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The ravens' strike: one flight to the enemy in the sights, with
    /// criticals, double and triple pecks, training levels and boss tiers.
    /// </summary>
    internal static partial class Strike
    {
        /// <summary>
        /// Need holds 29 steps, one per level from 1 to 30, so reaching MaxLevel takes 1167 landed
        /// flights in total.
        /// </summary>
        internal const int MaxLevel = 30;
        /// <summary>
        /// Custom-data keys on the raven item: XpKey holds the landed-flight count as an integer
        /// string, BossKey a comma-separated list of boss prefab names, and FedAtKey is read and
        /// written only through WorldTime.
        /// </summary>
        private const string XpKey = "RavenWatch_strikes";
        private const string BossKey = "RavenWatch_bossesSeen";
        private const string FedAtKey = "RavenWatch_fedAt";
        /// <summary>
        /// RPC names registered in Register; every client must use the same strings or the packets
        /// are not routed to OnStrike and OnBossDown.
        /// </summary>
        private const string Rpc = "RavenWatch_Strike";
        private const string RpcBoss = "RavenWatch_BossDown";
        internal const float Marker = -1f;

        /// <summary>
        /// Cached layer mask for all sight and floor casts; 0 means it has not been built yet, see
        /// Sight.
        /// </summary>
        private static int _sight;

        /// <summary>
        /// RangeWhy presents Range as the trained range at level 1.
        /// </summary>
        internal static float Range = 30f;
        internal static float RangeTop = 100f;
        /// <summary>
        /// Smallest half-angle, in degrees, of the aiming cone in Targets; the cone widens for
        /// large or close bodies.
        /// </summary>
        internal static float AimDegrees = 10f;
        /// <summary>
        /// Base power costs, scaled per item by Norov.CostMul in CostOf; half is refunded on a
        /// miss, per MissRefund.
        /// </summary>
        internal static float HuginCost = 25f;
        internal static float MuninCost = 35f;
        internal static float HuginCooldown = 45f;
        internal static float MuninCooldown = 60f;
        /// <summary>
        /// Fraction of a boss's max health that one launch may take, shared by all its pecks and
        /// its bleed through capLeft; Hugin 3% and Munin 5%.
        /// </summary>
        internal static float BossCapHugin = 0.03f;
        internal static float BossCapMunin = 0.05f;
        /// <summary>
        /// Munin's base blow is Base times this, so tier 0 gives 20 × 1.2 = 24.
        /// </summary>
        internal static float MuninMul = 1.2f;
        /// <summary>
        /// Percent added per training level up to level 20; TrainBonus uses TrainPctHigh for each
        /// level above 20.
        /// </summary>
        internal static float TrainPct = 3f;
        /// <summary>
        /// Percent added per trust level above the first.
        /// </summary>
        internal static float TrustPct = 5f;
        /// <summary>
        /// Flat percent added while the fed timer runs; FedMinutes is that timer's length.
        /// </summary>
        internal static float FedPct = 20f;
        internal static float FedMinutes = 10f;
        /// <summary>
        /// CritBonus is flat crit points every raven gets; CritPerTrust adds points for each trust
        /// level above 1.
        /// </summary>
        internal static float CritBonus = 20f;
        internal static float CritPerTrust = 5f;
        internal static float Speed = 12f;
        internal static float ReturnSpeed = 10f;
        internal static float SeriesGap = 0.45f;

        /// <summary>The blow per boss tier.</summary>
        internal static readonly float[] Base = { 20f, 45f, 70f, 95f, 120f, 145f, 180f, 210f };
        /// <summary>
        /// Order sets the tier: a boss at index i gives tier i + 1, and Base's 8 entries cover tier
        /// 0, no boss seen, through tier 7.
        /// </summary>
        internal static readonly string[] Bosses = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };
        /// <summary>
        /// Display names, one per entry of Bosses and in the same order, so BossNames[tier - 1]
        /// names the furthest boss.
        /// </summary>
        private static readonly string[] BossNamesSrc = Lang.Keys(new string[] { "Ейктюр", "Прадавній", "Кістянка", "Модер", "Яглут", "Королева", "Фейдер" });
        /// <summary>Flights needed for each next training level.</summary>
        internal static readonly int[] Need = { 5, 8, 10, 13, 15, 18, 20, 23, 25, 28, 30, 33, 35, 38, 40, 43, 45, 48, 50, 53, 55, 58, 60, 63, 65, 68, 70, 73, 75 };

        /// <summary>Chances at level 1 and at the top level.</summary>
        private static readonly float[] HuginCrit = { 10f, 20f };
        /// <summary>
        /// Each pair is read by Lerp: entry 0 at level 1, entry 1 from level 20 upward.
        /// </summary>
        private static readonly float[] HuginDouble = { 10f, 25f };
        /// <summary>
        /// All zeros, so TripleChance is 0 for Hugin, and a roll, never below 0, can't give Hugin
        /// three pecks.
        /// </summary>
        private static readonly float[] HuginTriple = new float[2];
        private static readonly float[] MuninCrit = { 20f, 40f };
        private static readonly float[] MuninDouble = { 25f, 35f };
        private static readonly float[] MuninTriple = { 5f, 15f };

        /// <summary>Share of the paid cost returned when the flight hits nobody.</summary>
        internal static float MissRefund = 0.5f;
        /// <summary>
        /// One shared generator for peck and crit rolls in Launch.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Chance that a return without a level-up triggers a spoken line in SayHome; a level-up
        /// always speaks.
        /// </summary>
        internal static float SayChance = 0.7f;
        /// <summary>
        /// Metres kept between the miss point and any obstacle or floor in MissPoint.
        /// </summary>
        internal static float MissClear = 1.5f;
        /// <summary>
        /// Radius around Munin's main target within which extra targets are taken.
        /// </summary>
        internal static float MuninReach = 8f;
        /// <summary>
        /// Creatures up to this far beyond range are still scored in Targets, so one that is too
        /// far can be named in the note.
        /// </summary>
        internal static float AimBeyond = 60f;
        /// <summary>
        /// Shared 16-slot buffer for Clear; hits beyond 16 along one ray are not returned.
        /// </summary>
        private static readonly RaycastHit[] _seenHits = new RaycastHit[16];
        /// <summary>
        /// Boss fights keyed by the boss Character; a destroyed boss compares equal to null, and
        /// Watch then times it out.
        /// </summary>
        private static readonly Dictionary<Character, Fight> Fights = new Dictionary<Character, Fight>();
        /// <summary>
        /// A fight is tracked from within this distance, dropped past twice it, and credited only
        /// within 1.5 times it.
        /// </summary>
        internal static float WatchRange = 50f;
        /// <summary>
        /// Queued boss news, removed by TellLater once its At time has passed.
        /// </summary>
        private static readonly List<News> Later = new List<News>();

        /// <summary>
        /// Built anew on each read through Lang.Arr, so it follows the current language.
        /// </summary>
        internal static string[] BossNames
        {
            get { return Lang.Arr(BossNamesSrc); }
        }

        /// <summary>
        /// Needs ZRoutedRpc.instance to exist; called earlier, it would throw on the null instance.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnStrike);
            ZRoutedRpc.instance.Register<ZPackage>(RpcBoss, OnBossDown);
        }

        /// <summary>
        /// Returns null for a null item, no custom data or an absent key; callers treat null as
        /// nothing stored.
        /// </summary>
        private static string Get(ItemDrop.ItemData item, string key)
        {
            string value;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(key, out value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Writes only for a non-null item and expects m_customData to be non-null.
        /// </summary>
        private static void Put(ItemDrop.ItemData item, string key, string v)
        {
            if (item != null)
            {
                item.m_customData[key] = v;
            }
        }

        /// <summary>
        /// A missing or unparsable value counts as 0 flights, and a negative stored value is raised
        /// to 0.
        /// </summary>
        internal static int Flights(ItemDrop.ItemData item)
        {
            int count;
            if (!int.TryParse(Get(item, XpKey), out count))
            {
                return 0;
            }
            return Mathf.Max(0, count);
        }

        internal static int Level(ItemDrop.ItemData item)
        {
            int have, need;
            return Level(item, out have, out need);
        }

        /// <summary>
        /// Walks Need from level 1, subtracting each step while the remainder covers it. For 20
        /// flights: 20 − 5 = 15 gives level 2, 15 − 8 = 7 gives level 3, and 7 &lt; 10 stops, so
        /// the result is level 3 with have 7 and need 10. At MaxLevel both outs are 0.
        /// </summary>
        internal static int Level(ItemDrop.ItemData item, out int have, out int need)
        {
            int left = Flights(item);
            int level = 1;
            // The level < MaxLevel guard keeps Need[level - 1] within its 29 entries.
            while (level < MaxLevel && left >= Need[level - 1])
            {
                left -= Need[level - 1];
                level++;
            }
            have = level < MaxLevel ? left : 0;
            need = level < MaxLevel ? Need[level - 1] : 0;
            return level;
        }

        /// <summary>
        /// Splits the stored list, skipping empty pieces and repeats while keeping the first-seen
        /// order; returns an empty list when nothing is stored.
        /// </summary>
        internal static List<string> BossesSeen(ItemDrop.ItemData item)
        {
            List<string> seen = new List<string>();
            string raw = Get(item, BossKey);
            if (string.IsNullOrEmpty(raw))
            {
                return seen;
            }
            foreach (string name in raw.Split(','))
            {
                if (name.Length > 0 && !seen.Contains(name))
                {
                    seen.Add(name);
                }
            }
            return seen;
        }

        /// <summary>
        /// Takes the highest index + 1 among seen names, so order of kills doesn't matter. An
        /// unknown name gives IndexOf −1 and adds nothing. Having seen "Bonemass", at index 2,
        /// gives tier 3 and Base[3] = 95.
        /// </summary>
        internal static int Tier(ItemDrop.ItemData item)
        {
            int tier = 0;
            foreach (string name in BossesSeen(item))
            {
                int index = Array.IndexOf(Bosses, name);
                if (index + 1 > tier)
                {
                    tier = index + 1;
                }
            }
            // Clamp keeps the tier a valid Base index even if Bosses grows past Base.
            return Mathf.Clamp(tier, 0, Base.Length - 1);
        }

        /// <summary>
        /// Trained range for the level times the knack and gear multipliers, rounded to whole
        /// metres.
        /// </summary>
        internal static float RangeOf(ItemDrop.ItemData item)
        {
            return Mathf.Round(RangeAt(Level(item)) * Norov.RangeMul(item) * GearFx.RangeMul(item));
        }

        internal static float CostOf(bool munin, ItemDrop.ItemData item)
        {
            return (munin ? MuninCost : HuginCost) * Norov.CostMul(item);
        }

        /// <summary>
        /// Same formula as Blow but with a caller-given tier, which lets Credit show the blow
        /// before and after a new boss. Example: Munin at tier 3 with 30% total bonus gives 95 ×
        /// 1.2 × 1.3 = 148.2, then times StarveMul and GiftUp.PowerOf.
        /// </summary>
        internal static float BlowWithTier(bool munin, ItemDrop.ItemData item, int tier)
        {
            return Base[Mathf.Clamp(tier, 0, Base.Length - 1)] * (munin ? MuninMul : 1f)
                * (1f + (TrainBonus(item) + TrustBonus(item) + FedBonus(item) + KnackBonus(item) + GearFx.DamagePct(item)) / 100f)
                * StarveMul(item) * GiftUp.PowerOf(item, munin ? "mstrike" : "hstrike");
        }

        /// <summary>
        /// Builds the player-facing breakdown of the blow. The format arguments follow placeholders
        /// 0 to 18 in order, and parts that don't apply become empty strings, so each array entry
        /// must stay in its slot.
        /// </summary>
        internal static string Why(bool munin, ItemDrop.ItemData item)
        {
            int tier = Tier(item);
            float baseBlow = BaseOf(munin, item);
            float train = TrainBonus(item);
            float trust = TrustBonus(item);
            float fed = FedBonus(item);
            float knack = KnackBonus(item);
            float total = train + trust + fed + knack + GearFx.DamagePct(item);
            float blow = Blow(munin, item);
            float starve = StarveMul(item);
            // Tier 0 means no boss yet, and tiers count from 1, hence BossNames[tier - 1].
            string bossPart = tier == 0
                ? Lang.T("ще жодного боса з ним на плечі")
                : Lang.F("найдальший бос, переможений з ним: {0}", new object[] { BossNames[tier - 1] });
            return Lang.F("Основа: {0} ({1}{2})\n+ вишкіл {3}-го рівня: +{4}%\n+ довіра {5}-го рівня: +{6}%\n+ ситий: {7}\n{8}{9}{10}= {11} × {12}{13} = {14}\n\nКрит — удар ×2 = {15}.\n{16}\n{17}Хто не помітив ворона, отримує перший удар критом (крім як у Тіні).\n\nУдар не залежить від твоєї зброї. Боса один виліт ранить не більше ніж на {18}% здоров'я.", new object[]
            {
                R(baseBlow),
                bossPart,
                munin ? Lang.F("; Мунін б'є на {0}% сильніше", new object[] { R((MuninMul - 1f) * 100f) }) : "",
                Level(item),
                R(train),
                Trust.Level(item),
                R(trust),
                fed > 0f
                    ? Lang.F("+{0}% (ще {1})", new object[] { R(fed), RavenAbilities.Clock(FedLeft(item)) })
                    : Lang.F("0% (нагодуй — {0} хв по +{1}%)", new object[] { R(FedMinutes), R(FedPct) }),
                knack > 0f ? Lang.F("+ хист «{0}»: +{1}%\n", new object[] { Norov.KnackOf(item).Name(munin), R(knack) }) : "",
                GearFx.WhyLine(item),
                starve < 1f
                    ? (Trust.Starving(item)
                        ? Lang.F("<color=#FF6B6B>× голод: −{0}% (ситість 0 — нагодуй)</color>\n", new object[] { R(Trust.StarveStrikePct) })
                        : Lang.F("<color=#B48CE6>× об'ївся: −{0}% (лінується, поки ситість понад {1})</color>\n", new object[] { R(Satiety.StuffedStrikePct), R(90f) }))
                    : "",
                R(baseBlow),
                (1f + total / 100f).ToString("0.00"),
                starve < 1f ? " × " + starve.ToString("0.00") : "",
                R(blow),
                R(blow * 2f),
                CritLine(munin, item),
                GearFx.FrostShareOf(item) > 0f
                    ? Lang.F("«Холодний медальйон»: {0}% удару — мороз, він сповільнює ціль.\n", new object[] { R(GearFx.FrostShareOf(item) * 100f) })
                    : "",
                R((munin ? BossCapMunin : BossCapHugin) * 100f)
            });
        }

        /// <summary>
        /// Lists the parts of CritChance; the total shown is the clamped CritChance, so the parts
        /// can add up to more than the total.
        /// </summary>
        internal static string CritLine(bool munin, ItemDrop.ItemData item)
        {
            return Lang.F("Шанс криту {0}%: основа {1}% (у кожного ворона) + вишкіл {2}% + довіра {3}%{4}{5}.", new object[]
            {
                R(CritChance(munin, item)),
                R(CritBonus),
                R(Lerp(munin ? MuninCrit : HuginCrit, Level(item))),
                R(Mathf.Max(0, Trust.Level(item) - 1) * CritPerTrust),
                Norov.CritPts(item) > 0f
                    ? Lang.F(" + хист «Влучний» {0}% (межа {1}%)", new object[] { R(Norov.CritPts(item)), R(Norov.CritCap(item)) })
                    : "",
                GearFx.CritPts(item) > 0f
                    ? Lang.F(" + «Монета на удачу» {0}%", new object[] { R(GearFx.CritPts(item)) })
                    : ""
            });
        }

        /// <summary>
        /// Knack and gear lines appear only above 0.5%, and the product line only when either does;
        /// otherwise only the final range is shown.
        /// </summary>
        internal static string RangeWhy(bool munin, ItemDrop.ItemData item)
        {
            float trained = RangeAt(Level(item));
            float knackPct = (Norov.RangeMul(item) - 1f) * 100f;
            float gearPct = (GearFx.RangeMul(item) - 1f) * 100f;
            Norov.Knack knack = Norov.KnackOf(item);
            return Lang.F("Від вишколу {0}-го рівня: {1} м (від {2} м на 1-му до {3} м на {4}-му)\n{5}{6}{7}", new object[]
            {
                Level(item),
                R(trained),
                R(Range),
                R(RangeMaster),
                MaxLevel,
                knackPct > 0.5f ? Lang.F("+ хист «{0}»: +{1}%\n", new object[] { knack != null ? knack.Name(munin) : "", R(knackPct) }) : "",
                gearPct > 0.5f ? Lang.F("+ «Кігті комара»: +{0}%\n", new object[] { R(gearPct) }) : "",
                knackPct > 0.5f || gearPct > 0.5f
                    ? Lang.F("= {0} × {1} = {2} м", new object[] { R(trained), (Norov.RangeMul(item) * GearFx.RangeMul(item)).ToString("0.00"), R(RangeOf(item)) })
                    : Lang.F("= {0} м", new object[] { R(RangeOf(item)) })
            });
        }

        /// <summary>
        /// Mathf.RoundToInt sends halves to the even integer, so 2.5 shows as 2 and 3.5 as 4.
        /// </summary>
        private static string R(float v)
        {
            return Mathf.RoundToInt(v).ToString();
        }

        internal static float FedLeft(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return 0f;
            }
            return WorldTime.Left(item.m_customData, FedAtKey);
        }

        internal static void Fed(ItemDrop.ItemData item)
        {
            Fed(item, 1f);
        }

        /// <summary>
        /// Starts the fed timer at FedMinutes × 60 × mul seconds, mul floored at 0.1; with 10
        /// minutes and mul 1 that is 600 seconds. FedMinutes of 0 or less turns feeding off.
        /// </summary>
        internal static void Fed(ItemDrop.ItemData item, float mul)
        {
            if (item != null && FedMinutes > 0f)
            {
                WorldTime.Set(item.m_customData, FedAtKey, FedMinutes * 60f * Mathf.Max(0.1f, mul));
            }
        }

        /// <summary>
        /// Levels 2 to 20 add TrainPct each and higher levels TrainPctHigh each. Level 25 gives (20
        /// − 1) × 3 = 57 plus 5 × TrainPctHigh; level 1 gives 0.
        /// </summary>
        internal static float TrainBonus(ItemDrop.ItemData item)
        {
            return (Mathf.Min(Level(item), 20) - 1) * TrainPct + Mathf.Max(0, Level(item) - 20) * TrainPctHigh;
        }

        /// <summary>
        /// Trust level 3 gives (3 − 1) × 5 = 10%.
        /// </summary>
        internal static float TrustBonus(ItemDrop.ItemData item)
        {
            return Mathf.Max(0, Trust.Level(item) - 1) * TrustPct;
        }

        internal static float FedBonus(ItemDrop.ItemData item)
        {
            return FedLeft(item) > 0f ? FedPct : 0f;
        }

        internal static float KnackBonus(ItemDrop.ItemData item)
        {
            return Norov.DamagePct(item);
        }

        /// <summary>
        /// Starving is checked first, so a starving raven never gets the stuffed penalty as well;
        /// Clamp01 keeps the multiplier within 0 to 1 even for a penalty above 100%.
        /// </summary>
        internal static float StarveMul(ItemDrop.ItemData item)
        {
            if (Trust.Starving(item))
            {
                return Mathf.Clamp01(1f - Trust.StarveStrikePct / 100f);
            }
            if (!Satiety.IsStuffed(item))
            {
                return 1f;
            }
            return Mathf.Clamp01(1f - Satiety.StuffedStrikePct / 100f);
        }

        internal static float BaseOf(bool munin, ItemDrop.ItemData item)
        {
            return Base[Tier(item)] * (munin ? MuninMul : 1f);
        }

        /// <summary>
        /// Base blow times one plus the summed percent bonuses, then the starve multiplier and the
        /// GiftUp power. Hugin at tier 0, level 1, trust 1, unfed and with no knack or gear: 20 × 1
        /// × StarveMul × PowerOf.
        /// </summary>
        internal static float Blow(bool munin, ItemDrop.ItemData item)
        {
            return BaseOf(munin, item)
                * (1f + (TrainBonus(item) + TrustBonus(item) + FedBonus(item) + KnackBonus(item) + GearFx.DamagePct(item)) / 100f)
                * StarveMul(item) * GiftUp.PowerOf(item, munin ? "mstrike" : "hstrike");
        }

        /// <summary>
        /// Maps level 1 to range[0] and level 20 to range[1]; Mathf.Lerp clamps t, so levels 21 to
        /// 30 equal level 20. For HuginCrit at level 11, t = 10/19 ≈ 0.53, giving about 15.3%.
        /// </summary>
        private static float Lerp(float[] range, int level)
        {
            return Mathf.Lerp(range[0], range[1], (level - 1) / 19f);
        }

        /// <summary>
        /// Hugin at level 1 and trust 1 with no extras: 10 + 20 = 30%. The sum is clamped to 0 up
        /// to Norov.CritCap.
        /// </summary>
        internal static float CritChance(bool munin, ItemDrop.ItemData item)
        {
            float chance = Lerp(munin ? MuninCrit : HuginCrit, Level(item)) + CritBonus
                + Mathf.Max(0, Trust.Level(item) - 1) * CritPerTrust
                + Norov.CritPts(item) + GearFx.CritPts(item);
            return Mathf.Clamp(chance, 0f, Norov.CritCap(item));
        }

        internal static float DoubleChance(bool munin, ItemDrop.ItemData item)
        {
            return Lerp(munin ? MuninDouble : HuginDouble, Level(item));
        }

        internal static float TripleChance(bool munin, ItemDrop.ItemData item)
        {
            return Lerp(munin ? MuninTriple : HuginTriple, Level(item));
        }

        /// <summary>
        /// Returns a refusal message, or null when the strike may go ahead.
        /// </summary>
        internal static string Refused(Player p)
        {
            if (Dome.Inside(p.transform.position))
            {
                return Lang.T("Під куполом ніхто не б'ється — і ворон теж");
            }
            return null;
        }

        /// <summary>
        /// Hugin also counts as busy while a decoy flight is out.
        /// </summary>
        internal static bool Busy(Player p, bool munin)
        {
            return StrikeFlight.Out(p, munin) || (!munin && DecoyFlight.Out(p));
        }

        // debt: damage owed (Munin's blood debt) added to the first blow.
        internal static void Launch(Player p, bool munin, ItemDrop.ItemData item, float paid, List<Character> targets, float debt = 0f)
        {
            // Pecks are laid out target by target in targets' order, each target's pecks in a row;
            // the index k passed to the Hit callback is a position in this list.
            List<Peck> plan = new List<Peck>();
            // Chances are fixed once per launch and shared by every peck.
            float crit = CritChance(munin, item);
            float twice = DoubleChance(munin, item);
            float thrice = TripleChance(munin, item);
            foreach (Character target in targets)
            {
                int pecks = 1;
                // A roll is drawn for each target but decides only the first target's count; extra
                // targets always take one peck. Munin at level 1 has thrice 5 and twice 25: a roll
                // below 5 gives three pecks, 5 to 30 gives two, and above that one.
                double roll = Rng.NextDouble() * 100d;
                if (target == targets[0])
                {
                    if (roll < thrice)
                    {
                        pecks = 3;
                    }
                    else if (roll < thrice + twice)
                    {
                        pecks = 2;
                    }
                }
                // Outside the Shadow, an unaware target's first peck is always a crit.
                bool surprised = Unaware(target) && !Shadow.On(p);
                for (int n = 0; n < pecks; n++)
                {
                    // Later pecks, and the first peck on an aware target, roll crit each on their
                    // own.
                    bool isCrit = (n == 0 && surprised) || Rng.NextDouble() * 100d < crit;
                    if (n == 0 && Quirks.BraveCrit(p, munin, target))
                    {
                        isCrit = true;
                    }
                    // The ZDOID travels in the RPC, since other clients find the target by it.
                    plan.Add(new Peck { Target = target, Id = target.GetZDOID(), Crit = isCrit });
                }
            }
            // The miss point is fixed at launch; it is passed to the flight and sent to other
            // clients.
            Vector3 miss = MissPoint(p, RangeOf(item));
            // The blow is fixed at launch, so a fed timer ending mid-flight doesn't change pecks
            // already planned.
            float blow = Blow(munin, item);
            float frost = GearFx.FrostShareOf(item);
            // One cap table for the whole launch, shared by Hit and the bleed, so the boss cap
            // limits the launch as a whole rather than each peck.
            Dictionary<Character, float> capLeft = new Dictionary<Character, float>();
            Tally tally = new Tally();
            float range = RangeOf(item);
            // Eye-to-miss distance; Report uses it to say an obstacle cut the flight when it is
            // more than 3 m short of range.
            float flown = Vector3.Distance(p.GetEyePoint(), miss);
            // Debt is added to the first peck only; Hit doubles the blow it receives on a crit, so
            // a first-peck crit doubles the debt as well.
            StrikeFlight.Fly(p, munin, plan, miss,
                (k, at) => Hit(p, munin, plan[k], k == 0 ? blow + debt : blow, frost, capLeft, at, tally),
                () => Home(p, munin, item, paid, tally, range, flown));
            // Broadcast after Fly starts; the replay on other clients carries no hit callback, so
            // only this client deals damage.
            Send(p, munin, plan, miss);
        }

        /// <summary>
        /// A flight lands when Hit put anything in the tally. Only landed flights add training, and
        /// level is read before and after to catch a level-up. A miss refunds MissRefund of the
        /// paid cost.
        /// </summary>
        private static void Home(Player p, bool munin, ItemDrop.ItemData item, float paid, Tally tally, float range, float flown)
        {
            bool landed = tally.Order.Count > 0;
            int before = Level(item);
            if (landed)
            {
                Put(item, XpKey, (Flights(item) + 1).ToString());
            }
            int after = Level(item);
            float back = 0f;
            if (!landed && MissRefund > 0f)
            {
                // Refund returns the amount actually given back; Report mentions it from 0.5
                // upward.
                back = Power.Refund(item, paid * MissRefund);
                RavenSkills.LetOff(munin ? "mstrike" : "hstrike", MissRefund);
            }
            bool crit = false;
            // Combo means Munin struck more than one target, or any target took more than one
            // peck.
            bool combo = munin && tally.Order.Count > 1;
            foreach (Character c in tally.Order)
            {
                if (tally.Crits[c] > 0)
                {
                    crit = true;
                }
                if (tally.Hits[c] > 1)
                {
                    combo = true;
                }
            }
            // Runs before the death check; Report checks for a dead player itself, and Munin's
            // report may wait for the bleed.
            ReportWhenBled(p, munin, tally, range, flown, back);
            if (p == null || p.IsDead())
            {
                return;
            }
            if (after > before)
            {
                RavenMsg.Center(p, Lang.F("{0}: вишкіл {1}-го рівня! Удар сильніший.", new object[] { Plugin.RavenName(munin), after }), 1);
                RavenFx.Play("sfx_levelup", p.transform.position, Quaternion.identity);
            }
            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(SayHome(p, munin, tally, landed, crit, combo, after > before));
            }
        }

        /// <summary>
        /// Waits 0.6 s, and for a landed Munin strike also while any target bleeds, up to
        /// WoundSeconds + 2 s, so a kill by bleeding picks the kill line.
        /// </summary>
        private static IEnumerator SayHome(Player p, bool munin, Tally tally, bool landed, bool crit, bool combo, bool levelUp)
        {
            float until = Time.time + Marks.WoundSeconds + 2f;
            yield return new WaitForSeconds(0.6f);
            while (munin && landed && Time.time < until && Marks.Bleeding(p, tally.Order))
            {
                yield return null;
            }
            if (p == null || p.IsDead())
            {
                yield break;
            }
            // A target counts as killed when it is dead or its object is gone.
            bool killed = false;
            foreach (Character c in tally.Order)
            {
                if (c == null || c.IsDead())
                {
                    killed = true;
                }
            }
            string ability = munin ? "mstrike" : "hstrike";
            string key;
            if (levelUp)
            {
                key = ability + "_level";
            }
            else if (!landed)
            {
                key = ability + "_miss";
            }
            else if (!killed)
            {
                key = (crit || combo) && UnityEngine.Random.value < 0.7f
                    ? ability + (crit ? "_crit" : "_combo")
                    : ability + "_alive";
            }
            else
            {
                key = crit ? ability + "_crit_kill" : combo ? ability + "_combo_kill" : ability + "_kill";
            }
            if (levelUp || UnityEngine.Random.value < SayChance)
            {
                // Composer.Extra is shared, so it is cleared before filling the target name and
                // again after speaking.
                Composer.Extra.Clear();
                if (landed)
                {
                    Character first = tally.Order[0];
                    Composer.Extra["target"] = tally.Names[first];
                    if (Plugin.Instance != null && Plugin.Instance.PhraseDir != null)
                    {
                        Composer.CreatureForms(Plugin.Instance.PhraseDir, Composer.Extra, "target", tally.Tokens[first]);
                    }
                }
                RavenSkills.StrikeSay(munin, key);
                Composer.Extra.Clear();
            }
            Quirks.StrikeHome(p, munin, crit, killed);
        }

        /// <summary>
        /// Falls back to the local player's transform when there is no main camera; the local
        /// player must exist then.
        /// </summary>
        private static Transform Aim()
        {
            Camera camera = Utils.GetMainCamera();
            if (camera == null)
            {
                return Player.m_localPlayer.transform;
            }
            return camera.transform;
        }

        /// <summary>
        /// Aims from the camera but measures range from the eye: reach adds the eye's offset along
        /// the view. With the eye 4 m ahead of the camera, reach is range + 4. The ray stops
        /// MissClear short of a hit, a 0.3 m sphere cast from the eye shortens the path again, to
        /// no less than 1 m, and the point is lifted to at least MissClear above the floor.
        /// </summary>
        private static Vector3 MissPoint(Player p, float range)
        {
            Transform aim = Aim();
            Vector3 eye = p.GetEyePoint();
            Vector3 forward = aim.forward;
            float reach = range + Mathf.Max(0f, Vector3.Dot(eye - aim.position, forward));
            RaycastHit hit;
            Vector3 point = aim.position + forward * reach;
            if (Physics.Raycast(aim.position, forward, out hit, reach, Sight, QueryTriggerInteraction.Ignore))
            {
                point = hit.point - forward * MissClear;
            }
            Vector3 path = point - eye;
            if (path.sqrMagnitude > 0.01f && Physics.SphereCast(eye, 0.3f, path.normalized, out hit, path.magnitude, Sight, QueryTriggerInteraction.Ignore))
            {
                point = eye + path.normalized * Mathf.Max(1f, hit.distance - MissClear);
            }
            float floor = Floor(point) + MissClear;
            if (point.y < floor)
            {
                point.y = floor;
            }
            return point;
        }

        /// <summary>
        /// Takes the highest of the terrain height, any collider up to 50 m below a point 0.5 m
        /// above, and the water level; float.MinValue when there is no zone system and the ray hits
        /// nothing.
        /// </summary>
        internal static float Floor(Vector3 at)
        {
            RaycastHit hit;
            float height = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : float.MinValue;
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out hit, 50f, Sight, QueryTriggerInteraction.Ignore))
            {
                height = Mathf.Max(height, hit.point.y);
            }
            if (ZoneSystem.instance != null)
            {
                height = Mathf.Max(height, ZoneSystem.instance.m_waterLevel);
            }
            return height;
        }

        /// <summary>
        /// Built once on first use, since GetMask resolves layers by name.
        /// </summary>
        private static int Sight
        {
            get
            {
                if (_sight == 0)
                {
                    _sight = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
                }
                return _sight;
            }
        }

        internal static bool SeenFrom(Vector3 from, Character c)
        {
            return Clear(from, c, null, Body.Center(c));
        }

        /// <summary>
        /// A target is seen if its centre or its head is clear from the eye, with the player's own
        /// colliders ignored.
        /// </summary>
        internal static bool Seen(Player p, Character c)
        {
            Vector3 eye = p.GetEyePoint();
            return Clear(eye, c, p, Body.Center(c)) || Clear(eye, c, p, Body.Head(c));
        }

        /// <summary>
        /// Falls back to 0.5 m above the centre when the head point throws.
        /// </summary>
        internal static Vector3 HeadOf(Character c)
        {
            try { return c.GetHeadPoint(); }
            catch (Exception) { return c.GetCenterPoint() + Vector3.up * 0.5f; }
        }

        /// <summary>
        /// A free Linecast means clear. Otherwise the ray is cast again to list its hits, and
        /// colliders on the target or on self are skipped; any other hit blocks the view, so hit
        /// order doesn't matter.
        /// </summary>
        private static bool Clear(Vector3 from, Character c, Character self, Vector3 to)
        {
            if (!Physics.Linecast(from, to, Sight, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            Vector3 dir = to - from;
            float dist = dir.magnitude;
            if (dist < 0.01f)
            {
                return true;
            }
            int count = Physics.RaycastNonAlloc(from, dir / dist, _seenHits, dist, Sight, QueryTriggerInteraction.Ignore);
            for (int n = 0; n < count; n++)
            {
                Collider col = _seenHits[n].collider;
                if (col == null)
                {
                    continue;
                }
                Transform t = col.transform;
                if (t.IsChildOf(c.transform))
                {
                    continue;
                }
                if (self != null && t.IsChildOf(self.transform))
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Scores each prey as angle + 0.15 × distance, so 5° at 20 m scores 8. Far or unseen prey
        /// inside the cone only feed the note. Visible prey compete for in the sights (inside the
        /// cone), ahead (within 70°) and nearest, chosen in that order. Munin then adds up to two
        /// neighbours of the chosen one.
        /// </summary>
        internal static List<Character> Targets(Player p, bool munin, float range, out string note)
        {
            note = null;
            List<Character> result = new List<Character>();
            Transform aim = Aim();
            Vector3 origin = aim.position;
            Vector3 forward = aim.forward;
            Character inSights = null;
            Character ahead = null;
            Character nearest = null;
            Character blocked = null;
            float sightsScore = float.MaxValue;
            float aheadScore = float.MaxValue;
            float nearestDist = float.MaxValue;
            float blockedScore = float.MaxValue;
            float blockedDist = 0f;
            bool blockedFar = false;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Prey(p, c))
                {
                    continue;
                }
                float dist = Vector3.Distance(p.transform.position, c.transform.position);
                // Kept out to range + AimBeyond so a target just too far can be named in the note.
                if (dist > range + AimBeyond)
                {
                    continue;
                }
                Vector3 toBody = Body.Center(c) - origin;
                float angle = Vector3.Angle(forward, toBody);
                // The cone is at least AimDegrees and grows to the angle of the body radius plus
                // 0.6 m: radius 1.4 at 4 m gives atan2(2, 4) ≈ 26.6°.
                float cone = Mathf.Max(AimDegrees, Mathf.Atan2(Body.Radius(c) + 0.6f, Mathf.Max(0.5f, toBody.magnitude)) * Mathf.Rad2Deg);
                float score = angle + dist * 0.15f;
                bool far = dist > range;
                // Too far or hidden prey count only as blocked.
                if (far || !Seen(p, c))
                {
                    if (angle <= cone && score < blockedScore)
                    {
                        blockedScore = score;
                        blocked = c;
                        blockedFar = far;
                        blockedDist = dist;
                    }
                }
                else
                {
                    if (angle <= cone && score < sightsScore)
                    {
                        sightsScore = score;
                        inSights = c;
                    }
                    if (angle <= 70f && score < aheadScore)
                    {
                        aheadScore = score;
                        ahead = c;
                    }
                    if (dist < nearestDist)
                    {
                        nearestDist = dist;
                        nearest = c;
                    }
                }
            }
            // The note is set only when nothing visible is in the sights, and a target ahead or
            // nearest can still be returned with it.
            if (inSights == null && blocked != null)
            {
                string name = Localization.instance != null ? Lang.Game(blocked.m_name) : blocked.m_name;
                note = blockedFar
                    ? Lang.F("{0} задалеко — {1} м, долітає на {2}", new object[] { name, R(blockedDist), R(range) })
                    : Lang.F("{0} за перешкодою — не бачить", new object[] { name });
                if (AnimDirector.LogOn && Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Strike aim: " + Utils.GetPrefabName(blocked.gameObject) + " in the sights, " + R(blockedDist) + " m, "
                        + (blockedFar ? "beyond the range " + R(range) : "hidden") + ": passed over");
                }
            }
            Character best = inSights != null ? inSights : ahead != null ? ahead : nearest;
            // With no target, WhyNone logs nearby creatures and the list comes back empty.
            if (best == null)
            {
                WhyNone(p, range);
                return result;
            }
            if (AnimDirector.LogOn && Plugin.Instance != null)
            {
                Plugin.Instance.Log("Strike aim: " + Utils.GetPrefabName(best.gameObject) + " ("
                    + (best == inSights ? "in the sights" : best == ahead ? "nearest ahead" : "nearest") + ")");
            }
            result.Add(best);
            // Hugin strikes one target.
            if (!munin)
            {
                return result;
            }
            List<Character> around = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Neighbours must be prey within MuninReach of the chosen one and visible from its
                // centre.
                if (c != best && Prey(p, c)
                    && Vector3.Distance(c.transform.position, best.transform.position) < MuninReach
                    && SeenFrom(Body.Center(best), c))
                {
                    around.Add(c);
                }
            }
            around.Sort((x, y) => Vector3.Distance(x.transform.position, best.transform.position)
                .CompareTo(Vector3.Distance(y.transform.position, best.transform.position)));
            // result.Count < 3 caps Munin at the main target plus two neighbours, nearest first.
            for (int n = 0; n < around.Count && result.Count < 3; n++)
            {
                result.Add(around[n]);
            }
            return result;
        }

        /// <summary>
        /// Logs at most 8 non-player creatures within range + 10 m, each with the first reason it
        /// was rejected: too far, not prey, or not seen.
        /// </summary>
        private static void WhyNone(Player p, float range)
        {
            if (Plugin.Instance == null)
            {
                return;
            }
            List<string> near = new List<string>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || c is Player)
                {
                    continue;
                }
                float dist = Vector3.Distance(p.transform.position, c.transform.position);
                if (dist > range + 10f)
                {
                    continue;
                }
                string reason = dist > range
                    ? "far"
                    : !Prey(p, c)
                        ? "not prey (" + c.GetFaction() + (c.IsTamed() ? ", tamed" : "") + (c is Humanoid ? ", humanoid" : "") + ")"
                        : !Seen(p, c) ? "not seen" : "?";
                near.Add(Utils.GetPrefabName(c.gameObject) + " " + Mathf.RoundToInt(dist) + " m: " + reason);
                if (near.Count >= 8)
                {
                    break;
                }
            }
            if (near.Count > 0)
            {
                Plugin.Instance.Log("Strike found nobody within " + Mathf.RoundToInt(range) + " m. Near: " + string.Join("; ", near.ToArray()));
            }
        }

        /// <summary>
        /// Rejects players, the tamed, those being tamed, non-enemy humanoids and the player,
        /// player-spawned and Dverger factions; a target also needs a valid network view.
        /// </summary>
        internal static bool Prey(Player p, Character c)
        {
            if (c == null || c == p || c.IsDead() || c is Player || c.IsTamed())
            {
                return false;
            }
            if (BeingTamed(c))
            {
                return false;
            }
            if (c is Humanoid && !BaseAI.IsEnemy(p, c))
            {
                return false;
            }
            Character.Faction faction = c.GetFaction();
            if (faction == Character.Faction.Players || faction == Character.Faction.PlayerSpawned || faction == Character.Faction.Dverger)
            {
                return false;
            }
            ZNetView view = c.GetComponent<ZNetView>();
            return view != null && view.IsValid();
        }

        /// <summary>
        /// Counts as being tamed once the taming timer has run more than 1 s below its full length,
        /// or once it has been fed and is not hungry.
        /// </summary>
        internal static bool BeingTamed(Character c)
        {
            Tameable tame = c.GetComponent<Tameable>();
            ZNetView view = c.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (tame == null || zdo == null)
            {
                return false;
            }
            if (zdo.GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime) < tame.m_tamingTime - 1f)
            {
                return true;
            }
            return zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) != 0L && !tame.IsHungry();
        }

        /// <summary>
        /// On a client that doesn't own the creature, the alert flag comes from the synced ZDO; the
        /// owner asks the AI directly. A creature without AI never counts as unaware.
        /// </summary>
        internal static bool Unaware(Character c)
        {
            BaseAI ai = c != null ? c.GetComponent<BaseAI>() : null;
            if (ai == null)
            {
                return false;
            }
            ZNetView view = c.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                return !view.GetZDO().GetBool(ZDOVars.s_alert, false);
            }
            return !ai.IsAlerted();
        }

        /// <summary>
        /// One top-left line: nobody found, with range, a shortened flight and refund notes, or per
        /// target the damage dealt, peck count, crits, bleed and whether it died or, for Hugin, was
        /// blinded.
        /// </summary>
        private static void Report(Player p, bool munin, Tally t, float range, float flown, float back)
        {
            if (p == null || p.IsDead())
            {
                return;
            }
            string title = munin ? Lang.T("Кігті") : Lang.T("Удар в очі");
            string body;
            if (t.Order.Count == 0)
            {
                body = Lang.F("нікого в межах {0} м{1}{2}", new object[]
                {
                    R(range),
                    flown < range - 3f ? Lang.F(" · пролетів {0} м, далі перешкода", new object[] { R(flown) }) : "",
                    back >= 0.5f ? Lang.F(" · повернулось {0} сили", new object[] { R(back) }) : ""
                });
            }
            else
            {
                List<string> lines = new List<string>();
                foreach (Character c in t.Order)
                {
                    int hits = t.Hits[c];
                    int crits = t.Crits[c];
                    List<string> notes = new List<string>();
                    if (hits > 1)
                    {
                        notes.Add(Lang.N(hits, ""));
                    }
                    if (crits > 0)
                    {
                        notes.Add(crits > 1 ? Lang.F("крит ×{0}", new object[] { crits }) : Lang.T("крит"));
                    }
                    float bled;
                    // Bleed shows only for Munin and only from 0.5 damage up.
                    if (munin && t.Bled.TryGetValue(c, out bled) && bled >= 0.5f)
                    {
                        notes.Add(Lang.F("кровотеча −{0}", new object[] { R(bled) }));
                    }
                    if (c == null || c.IsDead())
                    {
                        notes.Add(Lang.T("вбито"));
                    }
                    else if (!munin)
                    {
                        notes.Add(Lang.T("осліплено"));
                    }
                    lines.Add(t.Names[c] + " −" + R(t.Dealt[c]) + (notes.Count > 0 ? " (" + string.Join(", ", notes.ToArray()) + ")" : ""));
                }
                body = string.Join(" · ", lines.ToArray());
            }
            p.Message(MessageHud.MessageType.TopLeft, title + ": " + body, 0, AbilityIcons.For(munin ? "mstrike" : "hstrike", munin), false);
        }

        /// <summary>
        /// A Munin report with bleeding targets waits in ReportLater so the bleed totals are
        /// counted; every other case reports at once.
        /// </summary>
        private static void ReportWhenBled(Player p, bool munin, Tally t, float range, float flown, float back)
        {
            if (!munin || t.Order.Count == 0 || Plugin.Instance == null || !Marks.Bleeding(p, t.Order))
            {
                Report(p, munin, t, range, flown, back);
                return;
            }
            Plugin.Instance.StartCoroutine(ReportLater(p, munin, t, range, flown, back));
        }

        private static IEnumerator ReportLater(Player p, bool munin, Tally t, float range, float flown, float back)
        {
            float until = Time.time + Marks.WoundSeconds + 2f;
            while (Time.time < until && Marks.Bleeding(p, t.Order))
            {
                yield return null;
            }
            Report(p, munin, t, range, flown, back);
        }

        /// <summary>
        /// Deals one peck. Against a boss the damage is clamped to what is left of the launch cap:
        /// with 5000 max health Hugin's cap is 150; a crit of 2 × 45 = 90 leaves 60, the next 90 is
        /// cut to 60, and a further peck finds 0 and returns.
        /// </summary>
        private static void Hit(Player p, bool munin, Peck peck, float blow, float frostShare, Dictionary<Character, float> capLeft, Vector3 from, Tally tally)
        {
            Character target = peck.Target;
            if (target == null || target.IsDead() || p == null)
            {
                return;
            }
            float damage = blow * (peck.Crit ? 2f : 1f);
            if (target.IsBoss())
            {
                float cap;
                if (!capLeft.TryGetValue(target, out cap))
                {
                    cap = target.GetMaxHealth() * (munin ? BossCapMunin : BossCapHugin);
                }
                damage = Mathf.Min(damage, cap);
                capLeft[target] = cap - damage;
                // A capped-out peck at 0.5 or below does nothing at all: no damage, mark, tally or
                // crit text.
                if (damage <= 0.5f)
                {
                    return;
                }
            }
            HitData hit = new HitData();
            // The frost share is split off the total; the rest is slash for Munin and pierce for
            // Hugin.
            float frost = damage * frostShare;
            if (munin)
            {
                hit.m_damage.m_slash = damage - frost;
            }
            else
            {
                hit.m_damage.m_pierce = damage - frost;
            }
            hit.m_damage.m_frost = frost;
            hit.m_point = Body.Center(target);
            Vector3 dir = Body.Center(target) - from;
            hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : target.transform.forward;
            hit.m_pushForce = munin ? 12f : 4f;
            hit.m_staggerMultiplier = munin ? 1.2f : 0.4f;
            // Backstab bonus 1 leaves the damage unchanged on a backstab.
            hit.m_backstabBonus = 1f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_ranged = true;
            hit.m_skill = Skills.SkillType.None;
            // Stores the damage as −1 − damage, so 45 becomes −46; Cut reads it back as the
            // allowed damage, and BossDied reads any value of −1 or below as a raven's hit.
            hit.m_skillRaiseAmount = -1f - damage;
            hit.SetAttacker(p);
            target.Damage(hit);
            Pack.OwnHit(p, munin, target, damage, from);
            // Read before tally.Add, so marks and bleed start only on a target's first peck of the
            // launch.
            bool first = tally == null || !tally.Dealt.ContainsKey(target);
            if (tally != null)
            {
                tally.Add(target, damage, peck.Crit);
            }
            if (first)
            {
                Marks.Put(target, munin);
                if (munin)
                {
                    // The bleed starts from the plain blow, not the crit-doubled damage, and draws
                    // on the same boss cap.
                    Marks.StartBleed(p, target, blow, capLeft, tally != null ? new Action<Character, float>(tally.AddBleed) : null);
                }
            }
            if (peck.Crit && DamageText.instance != null)
            {
                DamageText.instance.ShowText(DamageText.TextType.Weak, hit.m_point + Vector3.up * 0.6f, Lang.T("КРИТ ×2"), false);
            }
            if (peck.Crit)
            {
                Nicks.OnCrit(p, munin);
            }
        }

        /// <summary>Holds a raven's hit to the damage it was sent with.</summary>
        internal static void Cut(HitData hit)
        {
            // Only hits marked by Hit, with −1 or below, are held. Example: allowed 45 and total
            // 90 scales every damage type by 0.5.
            if (hit == null || hit.m_skillRaiseAmount > -1f)
            {
                return;
            }
            float allowed = -1f - hit.m_skillRaiseAmount;
            float total = hit.GetTotalDamage();
            if (total > allowed && total > 0f)
            {
                hit.m_damage.Modify(allowed / total);
            }
        }

        /// <summary>
        /// Packet layout: owner ZDOID, munin flag, miss point, peck count, then one ZDOID and crit
        /// flag per peck; OnStrike must read it in the same order.
        /// </summary>
        private static void Send(Player p, bool munin, List<Peck> plan, Vector3 miss)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetZDOID());
            pkg.Write(munin);
            pkg.Write(miss);
            pkg.Write(plan.Count);
            foreach (Peck peck in plan)
            {
                pkg.Write(peck.Id);
                pkg.Write(peck.Crit);
            }
            // Sent to everyone; OnStrike drops the copy that comes back to the sender.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { pkg });
        }

        /// <summary>
        /// Rebuilds the plan, dropping pecks whose target isn't loaded here, and replays the flight
        /// for the matching player only when the local player is within 120 m. No hit callback is
        /// passed, so nothing is damaged here; an unreadable packet is logged.
        /// </summary>
        private static void OnStrike(long sender, ZPackage pkg)
        {
            try
            {
                if (sender == ZDOMan.GetSessionID())
                {
                    return;
                }
                ZDOID owner = pkg.ReadZDOID();
                bool munin = pkg.ReadBool();
                Vector3 miss = pkg.ReadVector3();
                int count = pkg.ReadInt();
                List<Peck> plan = new List<Peck>();
                for (int n = 0; n < count; n++)
                {
                    ZDOID id = pkg.ReadZDOID();
                    bool crit = pkg.ReadBool();
                    GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                    Character target = go != null ? go.GetComponent<Character>() : null;
                    if (target != null)
                    {
                        plan.Add(new Peck { Target = target, Id = id, Crit = crit });
                    }
                }
                Player local = Player.m_localPlayer;
                foreach (Player other in Player.GetAllPlayers())
                {
                    if (other == null || other.GetZDOID() != owner)
                    {
                        continue;
                    }
                    if (local != null && Vector3.Distance(local.transform.position, other.transform.position) > 120f)
                    {
                        return;
                    }
                    StrikeFlight.Fly(other, munin, plan, miss, null);
                    return;
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Strike message unreadable: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Shows due news, then gets the worn ravens that may take part: Hugin is left out when
        /// away, inactive or when Dome.Mine, Munin when away or inactive. A listed boss within
        /// WatchRange starts a Fight, and the ravens are recorded only if its health is still at
        /// least 98%.
        /// </summary>
        internal static void Watch(Player p)
        {
            if (p == null)
            {
                return;
            }
            if (Later.Count > 0)
            {
                TellLater(p);
            }
            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(p, out hugin, out munin);
            if (hugin != null && (Trust.Away(hugin) || !Trust.Active(hugin) || Dome.Mine()))
            {
                hugin = null;
            }
            if (munin != null && (Trust.Away(munin) || !Trust.Active(munin)))
            {
                munin = null;
            }
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || !c.IsBoss() || c.IsDead())
                {
                    continue;
                }
                string prefab = Utils.GetPrefabName(c.gameObject);
                if (Array.IndexOf(Bosses, prefab) < 0)
                {
                    continue;
                }
                Fight fight;
                if (!Fights.TryGetValue(c, out fight))
                {
                    if (Vector3.Distance(p.transform.position, c.transform.position) > WatchRange)
                    {
                        continue;
                    }
                    bool fresh = c.GetHealthPercentage() >= 0.98f;
                    fight = new Fight { Prefab = prefab, Hugin = fresh ? hugin : null, Munin = fresh ? munin : null };
                    Fights[c] = fight;
                }
                fight.Last = c.transform.position;
                // Item identity is compared by reference; once a slot's raven is changed or left
                // out, that slot stays empty for this fight.
                if (fight.Hugin != null && !ReferenceEquals(fight.Hugin, hugin))
                {
                    fight.Hugin = null;
                }
                if (fight.Munin != null && !ReferenceEquals(fight.Munin, munin))
                {
                    fight.Munin = null;
                }
            }
            List<Character> gone = null;
            foreach (KeyValuePair<Character, Fight> pair in Fights)
            {
                bool drop;
                // A destroyed boss is kept for 15 s after it is first noticed, so a late boss-down
                // message can still find it.
                if (pair.Key == null)
                {
                    if (pair.Value.GoneAt <= 0f)
                    {
                        pair.Value.GoneAt = Time.time;
                    }
                    drop = Time.time - pair.Value.GoneAt > 15f;
                }
                else
                {
                    // Dead bosses are never dropped by distance, which leaves them for OnBossDown
                    // to find and remove.
                    drop = !pair.Key.IsDead() && Vector3.Distance(p.transform.position, pair.Key.transform.position) > WatchRange * 2f;
                }
                if (drop)
                {
                    if (gone == null)
                    {
                        gone = new List<Character>();
                    }
                    gone.Add(pair.Key);
                }
            }
            if (gone != null)
            {
                foreach (Character c in gone)
                {
                    Fights.Remove(c);
                }
            }
        }

        internal static void ResetFights()
        {
            Fights.Clear();
            Later.Clear();
        }

        /// <summary>
        /// Broadcasts the prefab and position of a listed boss's death, plus the killer's player ID
        /// when the last hit was a raven's, or 0 otherwise; slash damage marks Munin, since only
        /// Munin's hits use slash.
        /// </summary>
        internal static void BossDied(Character c)
        {
            if (c == null || !c.IsBoss() || ZRoutedRpc.instance == null)
            {
                return;
            }
            string prefab = Utils.GetPrefabName(c.gameObject);
            if (Array.IndexOf(Bosses, prefab) < 0)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(prefab);
            pkg.Write(c.transform.position);
            HitData last = HitInfo.LastHit(c);
            Player killer = last != null && last.m_skillRaiseAmount <= -1f ? last.GetAttacker() as Player : null;
            pkg.Write(killer != null ? killer.GetPlayerID() : 0L);
            pkg.Write(killer != null && last.m_damage.m_slash > 0f);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcBoss, new object[] { pkg });
        }

        /// <summary>
        /// The killer fields are read only if bytes remain, so a packet without them still works.
        /// The fight is matched by prefab and last position within 40 m and removed even when the
        /// local player is too far to be credited.
        /// </summary>
        private static void OnBossDown(long sender, ZPackage pkg)
        {
            try
            {
                string prefab = pkg.ReadString();
                Vector3 at = pkg.ReadVector3();
                long killerId = 0L;
                bool byMunin = false;
                if (pkg.GetPos() < pkg.Size())
                {
                    killerId = pkg.ReadLong();
                    byMunin = pkg.ReadBool();
                }
                Player local = Player.m_localPlayer;
                if (local == null)
                {
                    return;
                }
                Character boss = null;
                Fight fight = null;
                foreach (KeyValuePair<Character, Fight> pair in Fights)
                {
                    if (pair.Value.Prefab == prefab && Vector3.Distance(pair.Value.Last, at) < 40f)
                    {
                        boss = pair.Key;
                        fight = pair.Value;
                        break;
                    }
                }
                if (fight == null)
                {
                    return;
                }
                Fights.Remove(boss);
                if (Vector3.Distance(local.transform.position, at) > WatchRange * 1.5f)
                {
                    return;
                }
                Memory.OnBoss(local, prefab);
                ItemDrop.ItemData hugin, munin;
                RavenItem.Worn(local, out hugin, out munin);
                if (fight.Hugin != null && ReferenceEquals(fight.Hugin, hugin))
                {
                    Nicks.OnBoss(local, hugin, prefab);
                }
                if (fight.Munin != null && ReferenceEquals(fight.Munin, munin))
                {
                    Nicks.OnBoss(local, munin, prefab);
                }
                // Only the killing player's raven is credited with the felling, picked by the
                // Munin flag.
                if (killerId != 0L && killerId == local.GetPlayerID())
                {
                    Nicks.OnFelled(local, byMunin ? munin : hugin, prefab);
                }
                Credit(local, false, fight.Hugin, hugin, prefab);
                Credit(local, true, fight.Munin, munin, prefab);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Boss message unreadable: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Credits only when the same item was worn at the fight's start and now, and the boss is
        /// new to it. Tier rises only for a boss later in Bosses than the furthest seen: with
        /// Eikthyr and Bonemass already seen, gd_king keeps tier 3 and gives "strike_boss". News
        /// goes out 6 s later, Munin's 3 s after Hugin's.
        /// </summary>
        private static void Credit(Player p, bool munin, ItemDrop.ItemData atStart, ItemDrop.ItemData now, string prefab)
        {
            if (atStart == null || !ReferenceEquals(atStart, now))
            {
                return;
            }
            List<string> seen = BossesSeen(now);
            if (seen.Contains(prefab))
            {
                return;
            }
            int before = Tier(now);
            seen.Add(prefab);
            Put(now, BossKey, string.Join(",", seen.ToArray()));
            int after = Tier(now);
            int index = Array.IndexOf(Bosses, prefab);
            bool stronger = after > before;
            float oldBlow = BlowWithTier(munin, now, before);
            float newBlow = BlowWithTier(munin, now, after);
            Later.Add(new News
            {
                At = Time.time + 6f + (munin ? 3f : 0f),
                Munin = munin,
                Tag = stronger ? "strike_stronger" : "strike_boss",
                Corner = Plugin.RavenName(munin) + (stronger
                    ? Lang.F(": удар сильнішає — {0} → {1}", new object[] { R(oldBlow), R(newBlow) })
                    : Lang.F(" бачив, як упав {0}", new object[] { BossNames[index] }))
            });
        }

        /// <summary>
        /// Walks backwards so RemoveAt doesn't skip entries; due news is removed even when the
        /// player is dead, and then it is not shown.
        /// </summary>
        private static void TellLater(Player p)
        {
            for (int n = Later.Count - 1; n >= 0; n--)
            {
                News news = Later[n];
                if (Time.time < news.At)
                {
                    continue;
                }
                Later.RemoveAt(n);
                if (p != null && !p.IsDead())
                {
                    p.Message(MessageHud.MessageType.TopLeft, news.Corner, 0, null, false);
                    ScreamFx.Caw(p, news.Munin, news.Munin ? 0.85f : 1.1f, 0.8f);
                    RavenSkills.StrikeSay(news.Munin, news.Tag);
                }
            }
        }

        /// <summary>
        /// One planned peck; Id is what OnStrike uses to find the target on other clients.
        /// </summary>
        internal sealed class Peck
        {
            public Character Target;
            public ZDOID Id;
            public bool Crit;
        }

        /// <summary>
        /// Per-launch results by target: Order keeps first-hit order, Names are localised at first
        /// hit, and Tokens keep the raw name for Composer.
        /// </summary>
        private sealed class Tally
        {
            public readonly List<Character> Order = new List<Character>();
            public readonly Dictionary<Character, float> Dealt = new Dictionary<Character, float>();
            public readonly Dictionary<Character, float> Bled = new Dictionary<Character, float>();
            public readonly Dictionary<Character, int> Hits = new Dictionary<Character, int>();
            public readonly Dictionary<Character, int> Crits = new Dictionary<Character, int>();
            public readonly Dictionary<Character, string> Names = new Dictionary<Character, string>();
            public readonly Dictionary<Character, string> Tokens = new Dictionary<Character, string>();

            /// <summary>
            /// Creates a target's entries on its first hit, then adds damage, one hit and, on a
            /// crit, one crit.
            /// </summary>
            public void Add(Character c, float v, bool crit)
            {
                if (!Dealt.ContainsKey(c))
                {
                    Order.Add(c);
                    Dealt[c] = 0f;
                    Hits[c] = 0;
                    Crits[c] = 0;
                    Names[c] = Localization.instance != null ? Lang.Game(c.m_name) : c.m_name;
                    Tokens[c] = c.m_name;
                }
                Dealt[c] += v;
                Hits[c]++;
                if (crit)
                {
                    Crits[c]++;
                }
            }

            /// <summary>
            /// Bleed is kept only for targets already struck directly.
            /// </summary>
            public void AddBleed(Character c, float v)
            {
                if (c == null || !Dealt.ContainsKey(c))
                {
                    return;
                }
                float sum;
                Bled.TryGetValue(c, out sum);
                Bled[c] = sum + v;
            }
        }

        /// <summary>
        /// Hugin and Munin hold the items worn when the fight was first seen at full health, and
        /// null means no credit. Last is the boss's last seen position, and GoneAt the time its
        /// object was first found destroyed.
        /// </summary>
        private sealed class Fight
        {
            public string Prefab;
            public ItemDrop.ItemData Hugin;
            public ItemDrop.ItemData Munin;
            public Vector3 Last;
            public float GoneAt;
        }

        /// <summary>
        /// At is when TellLater may show it; Tag picks the spoken line and Corner is the top-left
        /// text.
        /// </summary>
        private sealed class News
        {
            public float At;
            public bool Munin;
            public string Tag;
            public string Corner;
        }
    }
}
