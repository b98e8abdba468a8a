/*
 * Works out, launches, lands and reports a raven's strike, and keeps the raven's strike record and
 * boss credit on the raven item's custom data. Level, tier, range, cost, blow and crit chances are
 * all worked out again from that data each time they are asked for, so nothing is cached between
 * calls. Targets picks the prey, Launch rolls the pecks and hands them to StrikeFlight, and Hit
 * deals each peck as it arrives. Home then records the strike, refunds a miss, reports and speaks,
 * while Send and OnStrike replay the flight for nearby players. Watch must run repeatedly to
 * follow boss fights, so that BossDied, OnBossDown and Credit can grant tiers to a raven that
 * stayed on the shoulder from the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class Strike
    {
        /// <summary>
        /// Range in metres at level 1; RangeOf interpolates from here to RangeTop over the nineteen
        /// level steps.
        /// </summary>
        internal static float Range = 30f;
        internal static float RangeTop = 100f;          // at level 20
        /// <summary>
        /// Half-angle of the aiming cone in degrees; Targets widens it for near or large targets
        /// but never narrows it below this.
        /// </summary>
        internal static float AimDegrees = 10f;
        internal static float HuginCost = 25f;
        internal static float MuninCost = 35f;
        internal static float HuginCooldown = 45f;
        internal static float MuninCooldown = 60f;

        /// <summary>
        /// Share of a boss's maximum health one flight may take, counted across every peck and
        /// bleed in that flight.
        /// </summary>
        internal static float BossCapHugin = 0.03f;
        internal static float BossCapMunin = 0.05f;
        /// <summary>
        /// Muninn's blow is this multiple of the tier base, so at tier 0 he starts from 20 × 1.2 =
        /// 24.
        /// </summary>
        internal static float MuninMul = 1.2f;

        internal static float TrainPct = 3f;     // per level gained
        internal static float TrustPct = 5f;     // per trust level above the first
        internal static float FedPct = 20f;      // while he is full after a feed
        internal static float FedMinutes = 10f;  // minutes of game time a feed lasts
        /// <summary>
        /// Custom-data key under which WorldTime stores when the feeding began, read back by
        /// FedLeft.
        /// </summary>
        private const string FedAtKey = "RavenWatch_fedAt";

        /// <summary>
        /// RPC names; both ends must use the same string or the routed calls are never matched.
        /// </summary>
        private const string Rpc = "RavenWatch_Strike";
        private const string RpcBoss = "RavenWatch_BossDown";
        internal const float Marker = -1f;

        /// <summary>
        /// Flat crit points added on top of the level-based chance, before the cap in CritChance.
        /// </summary>
        internal static float CritBonus = 20f;
        internal static float CritPerTrust = 5f;

        /// <summary>
        /// Level cannot pass this; Level stops counting once it is reached, and Need holds one
        /// entry fewer than this.
        /// </summary>
        internal const int MaxLevel = 20;
        /// <summary>
        /// Blow base for each tier, indexed by Tier: index 0 is a raven with no boss credited,
        /// index 3 is one that has seen the third boss on the ladder.
        /// </summary>
        internal static readonly float[] Base = { 20f, 45f, 70f, 95f, 120f, 145f, 180f, 210f };

        // The order of the ladder is the order of the tiers: the furthest boss beaten gives the tier.
        internal static readonly string[] Bosses = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };
        /// <summary>
        /// Display names that run in step with Bosses, so an index into one is valid in the other.
        /// </summary>
        internal static readonly string[] BossNames = { "Ейктюр", "Прадавній", "Кістянка", "Модер", "Яглут", "Королева", "Фейдер" };
        /// <summary>
        /// Key for the count of strikes that landed, which drives the level.
        /// </summary>
        const string XpKey = "RavenWatch_strikes";
        /// <summary>
        /// Key for the comma-separated boss prefabs credited to this raven.
        /// </summary>
        const string BossKey = "RavenWatch_bossesSeen";

        // strikes needed for each next level
        internal static readonly int[] Need = { 5, 8, 10, 13, 15, 18, 20, 23, 25, 28, 30, 33, 35, 38, 40, 43, 45, 48, 50 };
        // chance per hit, at level 1 and at level 20
        static readonly float[] HuginCrit = { 10f, 20f };
        /// <summary>
        /// Each pair is the chance in percent at level 1 and at level 20, read through Lerp;
        /// Huginn's triple pair is zero, so he never gets three shots.
        /// </summary>
        static readonly float[] HuginDouble = { 10f, 25f };
        static readonly float[] HuginTriple = { 0f, 0f };
        static readonly float[] MuninCrit = { 20f, 40f };
        static readonly float[] MuninDouble = { 25f, 35f };
        static readonly float[] MuninTriple = { 5f, 15f };

        // a blow that found nothing gives part of itself back
        internal static float MissRefund = 0.5f;

        /// <summary>
        /// One shared generator for every roll in Launch, seeded once when the class is first used.
        /// </summary>
        static readonly System.Random Rng = new System.Random();

        // whether a strike is answered with a line
        internal static float SayChance = 0.7f;

        // the hit point, thrown back off whatever stopped the bolt - never within a wall, never under one
        internal static float MissClear = 1.5f;

        // Muninn's chain takes prey within this of the one already hit
        internal static float MuninReach = 8f;

        /// <summary>
        /// Flight speeds and the pause between pecks, kept here for the flight code to read.
        /// </summary>
        internal static float Speed = 12f;
        internal static float ReturnSpeed = 10f;
        internal static float SeriesGap = 0.45f;

        /// <summary>
        /// Extra metres past the range within which an aimed-at target is still noted as out of
        /// reach rather than ignored.
        /// </summary>
        internal static float AimBeyond = 60f;

        /// <summary>
        /// Cached layer mask; zero means it has not been built yet.
        /// </summary>
        static int _sight;
        static int Sight
        {
            get
            {
                // Built on first use rather than in a static initialiser, so the layers are looked
                // up only once they are needed.
                if (_sight == 0)
                    _sight = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
                return _sight;
            }
        }

        /// <summary>
        /// Has to run once ZRoutedRpc.instance exists, since it is dereferenced without a check;
        /// both handlers receive a ZPackage.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnStrike);
            ZRoutedRpc.instance.Register<ZPackage>(RpcBoss, OnBossDown);
        }

        /// <summary>
        /// Returns null when the item, its data or the key is missing, so callers parse or split a
        /// null and fall back to their defaults.
        /// </summary>
        static string Get(ItemDrop.ItemData item, string key)
        {
            string v;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(key, out v)) return null;
            return v;
        }

        static void Put(ItemDrop.ItemData item, string key, string v)
        {
            if (item != null) item.m_customData[key] = v;
        }

        /// <summary>
        /// Number of strikes that landed; unreadable or missing data counts as 0 and a negative
        /// stored value is raised to 0.
        /// </summary>
        internal static int Flights(ItemDrop.ItemData item)
        {
            int n;
            if (!int.TryParse(Get(item, XpKey), out n)) return 0;
            return Mathf.Max(0, n);
        }

        internal static int Level(ItemDrop.ItemData item)
        {
            int have, need;
            return Level(item, out have, out need);
        }

        /// <summary>
        /// Spends the landed strikes level by level against Need: 14 strikes pay 5 for level 2 and
        /// 8 for level 3, leaving 1 toward the next 10, so it returns 3 with have 1 and need 10. At
        /// MaxLevel both outs are 0.
        /// </summary>
        internal static int Level(ItemDrop.ItemData item, out int have, out int need)
        {
            int left = Flights(item);
            int level = 1;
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
        /// Splits the stored list, dropping empty pieces and duplicates; an empty or missing entry
        /// gives an empty list.
        /// </summary>
        internal static List<string> BossesSeen(ItemDrop.ItemData item)
        {
            var seen = new List<string>();
            string raw = Get(item, BossKey);
            if (string.IsNullOrEmpty(raw)) return seen;
            foreach (string s in raw.Split(','))
                if (s.Length > 0 && !seen.Contains(s)) seen.Add(s);
            return seen;
        }

        /// <summary>
        /// The furthest boss on the ladder decides the tier, whatever order they were beaten in:
        /// Eikthyr and Bonemass give 3, not 2. A name not in Bosses has index -1 and adds nothing.
        /// </summary>
        internal static int Tier(ItemDrop.ItemData item)
        {
            int tier = 0;
            foreach (string b in BossesSeen(item))
            {
                int i = Array.IndexOf(Bosses, b);
                if (i + 1 > tier) tier = i + 1;
            }
            return Mathf.Clamp(tier, 0, Base.Length - 1);
        }

        // Level 1 reaches Range, level 20 RangeTop; his knack and his gear multiply it.
        internal static float RangeOf(ItemDrop.ItemData item)
        {
            // Level 11 gives 30 + 70 × 10/19 ≈ 66.8 m before the knack and gear multipliers; the
            // product is rounded to whole metres.
            return Mathf.Round(Mathf.Lerp(Range, RangeTop, (Level(item) - 1) / 19f) * Norov.RangeMul(item) * GearFx.RangeMul(item));
        }

        internal static float CostOf(bool munin, ItemDrop.ItemData item)
        {
            // Base cost scaled by the knack; the gear is not involved here.
            return (munin ? MuninCost : HuginCost) * Norov.CostMul(item);
        }

        /// <summary>
        /// Same formula as Blow, but with the tier given, so Credit can compare the blow before and
        /// after a new boss without writing anything first.
        /// </summary>
        internal static float BlowWithTier(bool munin, ItemDrop.ItemData item, int tier)
        {
            return Base[Mathf.Clamp(tier, 0, Base.Length - 1)] * (munin ? MuninMul : 1f)
                * (1f + (TrainBonus(item) + TrustBonus(item) + FedBonus(item) + KnackBonus(item) + GearFx.DamagePct(item)) / 100f)
                * StarveMul(item);
        }

        /// <summary>
        /// Builds the player-facing breakdown of the blow, line by line, from the same parts Blow
        /// uses, ending with the crit line, the frost share and the boss cap.
        /// </summary>
        internal static string Why(bool munin, ItemDrop.ItemData item)
        {
            int tier = Tier(item);
            float baseBlow = BaseOf(munin, item);
            float train = TrainBonus(item);
            float trust = TrustBonus(item);
            float fed = FedBonus(item);
            float knack = KnackBonus(item);
            float pct = train + trust + fed + knack + GearFx.DamagePct(item);
            float blow = Blow(munin, item);
            float starve = StarveMul(item);

            // Tier 0 has no boss to name; otherwise BossNames[tier - 1] is the furthest boss,
            // since tier is that boss's index plus one.
            string boss = tier == 0 ? "ще жодного боса з ним на плечі" : "найдальший бос, переможений з ним: " + BossNames[tier - 1];

            return "Основа: " + R(baseBlow) + " (" + boss
                + (munin ? "; Мунін б'є на " + R((MuninMul - 1f) * 100f) + "% сильніше" : "") + ")\n"
                + "+ вишкіл " + Level(item) + "-го рівня: +" + R(train) + "%\n"
                + "+ довіра " + Trust.Level(item) + "-го рівня: +" + R(trust) + "%\n"
                + "+ ситий: " + (fed > 0f
                    ? "+" + R(fed) + "% (ще " + RavenAbilities.Clock(FedLeft(item)) + ")"
                    : "0% (нагодуй — " + R(FedMinutes) + " хв по +" + R(FedPct) + "%)") + "\n"
                + (knack > 0f ? "+ хист «" + Norov.KnackOf(item).Name(munin) + "»: +" + R(knack) + "%\n" : "")
                + GearFx.WhyLine(item)
                + (starve < 1f
                    ? (Trust.Starving(item)
                        ? "<color=#FF6B6B>× голод: −" + R(Trust.StarveStrikePct) + "% (ситість 0 — нагодуй)</color>\n"
                        : "<color=#B48CE6>× об'ївся: −" + R(Satiety.StuffedStrikePct) + "% (лінується, поки ситість понад " + R(90f) + ")</color>\n")
                    : "")
                + "= " + R(baseBlow) + " × " + (1f + pct / 100f).ToString("0.00")
                + (starve < 1f ? " × " + starve.ToString("0.00") : "") + " = " + R(blow) + "\n\n"
                + "Крит — удар ×2 = " + R(blow * 2f) + ".\n"
                + CritLine(munin, item) + "\n"
                + (GearFx.FrostShareOf(item) > 0f
                    ? "«Холодний медальйон»: " + R(GearFx.FrostShareOf(item) * 100f) + "% удару — мороз, він сповільнює ціль.\n"
                    : "")
                + "Хто не помітив ворона, отримує перший удар критом (крім як у Тіні).\n\n"
                + "Удар не залежить від твоєї зброї. Боса один виліт ранить не більше ніж на "
                + R((munin ? BossCapMunin : BossCapHugin) * 100f) + "% здоров'я.";
        }

        /// <summary>
        /// Spells out each part of CritChance; the sum shown can be above the total, because
        /// CritChance clamps to the knack's cap.
        /// </summary>
        internal static string CritLine(bool munin, ItemDrop.ItemData item)
        {
            return "Шанс криту " + R(CritChance(munin, item)) + "%: від вишколу "
                + R(Lerp(munin ? MuninCrit : HuginCrit, Level(item))) + "% + " + R(CritBonus) + "% + довіра "
                + R(Mathf.Max(0, Trust.Level(item) - 1) * CritPerTrust) + "%"
                + (Norov.CritPts(item) > 0f ? " + хист «Влучний» " + R(Norov.CritPts(item)) + "% (межа " + R(Norov.CritCap(item)) + "%)" : "")
                + (GearFx.CritPts(item) > 0f ? " + «Монета на удачу» " + R(GearFx.CritPts(item)) + "%" : "")
                + ".";
        }

        /// <summary>
        /// Splits the range into the trained distance and the percentage added by knack and gear,
        /// showing a part only when it adds more than half a percent.
        /// </summary>
        internal static string RangeWhy(bool munin, ItemDrop.ItemData item)
        {
            float trained = Mathf.Lerp(Range, RangeTop, (Level(item) - 1) / 19f);
            float knackPct = (Norov.RangeMul(item) - 1f) * 100f;
            float gearPct = (GearFx.RangeMul(item) - 1f) * 100f;
            Norov.Knack knack = Norov.KnackOf(item);
            return "Від вишколу " + Level(item) + "-го рівня: " + R(trained) + " м (від " + R(Range) + " м на 1-му до "
                + R(RangeTop) + " м на " + MaxLevel + "-му)\n"
                + (knackPct > 0.5f ? "+ хист «" + (knack != null ? knack.Name(munin) : "") + "»: +" + R(knackPct) + "%\n" : "")
                + (gearPct > 0.5f ? "+ «Кігті комара»: +" + R(gearPct) + "%\n" : "")
                + (knackPct > 0.5f || gearPct > 0.5f
                    ? "= " + R(trained) + " × " + (Norov.RangeMul(item) * GearFx.RangeMul(item)).ToString("0.00") + " = " + R(RangeOf(item)) + " м"
                    : "= " + R(RangeOf(item)) + " м");
        }

        /// <summary>
        /// Mathf.RoundToInt sends a halfway value to the even neighbour, so 2.5 shows as 2 and 3.5
        /// as 4.
        /// </summary>
        static string R(float v)
        {
            return Mathf.RoundToInt(v).ToString();
        }

        /// <summary>
        /// Seconds of feeding left by game time, as WorldTime reads it from the stored start; 0
        /// with no item.
        /// </summary>
        internal static float FedLeft(ItemDrop.ItemData item)
        {
            if (item == null) return 0f;
            return WorldTime.Left(item.m_customData, FedAtKey);
        }

        internal static void Fed(ItemDrop.ItemData item)
        {
            Fed(item, 1f);
        }

        /// <summary>
        /// Starts or restarts the fed period: FedMinutes × 60 seconds scaled by mul, with mul
        /// floored at 0.1, so 0.5 gives 300 s. A FedMinutes of 0 or less leaves feeding with no
        /// effect.
        /// </summary>
        internal static void Fed(ItemDrop.ItemData item, float mul)
        {
            if (item != null && FedMinutes > 0f)
                WorldTime.Set(item.m_customData, FedAtKey, FedMinutes * 60f * Mathf.Max(0.1f, mul));
        }

        /// <summary>
        /// 3% per level gained: level 1 adds nothing, level 20 adds 57%.
        /// </summary>
        internal static float TrainBonus(ItemDrop.ItemData item)
        {
            return (Level(item) - 1) * TrainPct;
        }

        internal static float TrustBonus(ItemDrop.ItemData item)
        {
            // Trust level 1 adds nothing; each level above it adds TrustPct.
            return Mathf.Max(0, Trust.Level(item) - 1) * TrustPct;
        }

        internal static float FedBonus(ItemDrop.ItemData item)
        {
            // All or nothing: any time left gives the full FedPct.
            return FedLeft(item) > 0f ? FedPct : 0f;
        }

        internal static float KnackBonus(ItemDrop.ItemData item)
        {
            return Norov.DamagePct(item);
        }

        /// <summary>
        /// Starving is checked first and wins over being stuffed; each case turns its percentage
        /// into a factor held between 0 and 1.
        /// </summary>
        internal static float StarveMul(ItemDrop.ItemData item)
        {
            if (Trust.Starving(item)) return Mathf.Clamp01(1f - Trust.StarveStrikePct / 100f);
            if (!Satiety.IsStuffed(item)) return 1f;
            return Mathf.Clamp01(1f - Satiety.StuffedStrikePct / 100f);
        }

        /// <summary>
        /// Tier base with Muninn's multiplier; the tier is already clamped by Tier.
        /// </summary>
        internal static float BaseOf(bool munin, ItemDrop.ItemData item)
        {
            return Base[Tier(item)] * (munin ? MuninMul : 1f);
        }

        /// <summary>
        /// The percentage bonuses add together before multiplying. Tier 2, Muninn, level 5, trust 3
        /// and fed, with no knack or gear: 70 × 1.2 = 84, then 12 + 10 + 20 = 42%, so 84 × 1.42 ≈
        /// 119.3, then × StarveMul.
        /// </summary>
        internal static float Blow(bool munin, ItemDrop.ItemData item)
        {
            return BaseOf(munin, item)
                * (1f + (TrainBonus(item) + TrustBonus(item) + FedBonus(item) + KnackBonus(item) + GearFx.DamagePct(item)) / 100f)
                * StarveMul(item);
        }

        /// <summary>
        /// Straight line between the pair's two ends: level 1 gives range[0], level 20 gives
        /// range[1], level 11 sits just past the middle.
        /// </summary>
        static float Lerp(float[] range, int level)
        {
            return Mathf.Lerp(range[0], range[1], (level - 1) / 19f);
        }

        /// <summary>
        /// Huginn at level 1 with trust 1 and no knack or gear: 10 + 20 = 30%. The sum is clamped
        /// to 0 and to the knack's cap.
        /// </summary>
        internal static float CritChance(bool munin, ItemDrop.ItemData item)
        {
            float chance = Lerp(munin ? MuninCrit : HuginCrit, Level(item)) + CritBonus
                + Mathf.Max(0, Trust.Level(item) - 1) * CritPerTrust + Norov.CritPts(item) + GearFx.CritPts(item);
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
        /// A message explains the refusal; null means the strike may go ahead.
        /// </summary>
        internal static string Refused(Player p)
        {
            if (Dome.Inside(p.transform.position)) return "Під куполом ніхто не б'ється — і ворон теж";
            return null;
        }

        /// <summary>
        /// True while this raven's previous flight is still out.
        /// </summary>
        internal static bool Busy(Player p, bool munin)
        {
            return StrikeFlight.Out(p, munin);
        }

        /// <summary>
        /// One planned peck: the target, its network id for other clients, and whether this peck
        /// crits.
        /// </summary>
        internal sealed class Peck { public Character Target; public ZDOID Id; public bool Crit; }

        /// <summary>
        /// Rolls every peck before anything flies, so the plan sent to other players matches what
        /// lands here. Hit runs per peck as it arrives, and Home runs once when the raven returns.
        /// </summary>
        internal static void Launch(Player p, bool munin, ItemDrop.ItemData item, float paid, List<Character> targets)
        {
            var plan = new List<Peck>();
            float crit = CritChance(munin, item);
            float dbl  = DoubleChance(munin, item);
            float tri  = TripleChance(munin, item);
            foreach (var target in targets)
            {
                // One roll decides the extra shots. Muninn at level 1 has triple 5 and double 25,
                // so a roll under 5 gives 3 shots, from 5 up to 30 gives 2, and above that 1.
                int shots = 1;
                double roll = Rng.NextDouble() * 100.0;
                // only the first target can take a double or a triple
                if (target == targets[0])
                {
                    if      (roll < tri)       shots = 3;
                    else if (roll < tri + dbl) shots = 2;
                }
                // a target that has not noticed him takes the first shot as a crit
                bool free = Unaware(target) && !Shadow.On(p);
                for (int k = 0; k < shots; k++)
                {
                    // Only the first shot on a target can be the free crit; every shot after that
                    // rolls its own crit.
                    bool c = (k == 0 && free) || Rng.NextDouble() * 100.0 < crit;
                    if (k == 0 && Quirks.BraveCrit(p, munin, target)) c = true;
                    plan.Add(new Peck { Target = target, Id = target.GetZDOID(), Crit = c });
                }
            }

            // Where the bolt ends if it finds nothing, using the camera aim and the current range.
            Vector3 miss = MissPoint(p, RangeOf(item));

            float blow = Blow(munin, item);
            // Shared by every peck of this flight and by the bleed, so a boss's cap covers the
            // whole flight rather than each peck.
            var capLeft = new Dictionary<Character, float>();   // a boss is worth a share of itself per flight
            var tally = new Tally();

            float range = RangeOf(item);
            // How far a miss actually flew, so the report can say an obstacle cut it short.
            float flown = Vector3.Distance(p.GetEyePoint(), miss);

            StrikeFlight.Fly(p, munin, plan, miss,
                (k, at) => Hit(p, munin, plan[k], blow, capLeft, at, tally),
                () => Home(p, munin, item, paid, tally, range, flown));

            // Sent after the local flight has started; other clients only replay it.
            Send(p, munin, plan, miss);
        }

        /// <summary>
        /// Runs when the raven comes back: it records a landed strike, refunds a miss, reports, and
        /// then speaks if the player is alive.
        /// </summary>
        static void Home(Player p, bool munin, ItemDrop.ItemData item, float paid, Tally tally, float range, float flown)
        {
            // A strike counts as landed only if at least one peck got through Hit, not merely
            // because targets were picked.
            bool landed = tally.Order.Count > 0;
            int before = Level(item);

            // One landed flight adds one strike however many pecks hit, so before and after around
            // it show a level gained.
            if (landed) Put(item, XpKey, (Flights(item) + 1).ToString());

            int after = Level(item);

            float back = 0f;
            if (!landed && MissRefund > 0f)
            {
                // Gives back MissRefund of what was paid; the amount actually returned comes back
                // from Power.Refund and goes into the report.
                back = Power.Refund(item, paid * MissRefund);
                RavenSkills.LetOff(munin ? "mstrike" : "hstrike", MissRefund);
            }

            bool crit = false;
            // A combo is Muninn reaching more than one target, or any target taking more than one
            // peck.
            bool combo = munin && tally.Order.Count > 1;
            foreach (var t in tally.Order)
            {
                if (tally.Crits[t] > 0) crit = true;
                if (tally.Hits[t] > 1) combo = true;
            }

            // Reported even if the player has died; the early return after it only skips the
            // level-up notice and the spoken line.
            ReportWhenBled(p, munin, tally, range, flown, back);

            if (p == null || p.IsDead()) return;

            if (after > before)
            {
                RavenMsg.Center(p, Plugin.RavenName(munin) + ": вишкіл " + after + "-го рівня! Удар сильніший.", 1);
                RavenFx.Play("sfx_levelup", p.transform.position, Quaternion.identity);
            }
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(SayHome(p, munin, tally, landed, crit, combo, after > before));
        }

        /// <summary>
        /// Waits before the raven speaks so that the kill check sees the outcome of Muninn's bleed.
        /// After this wait, the line is picked by priority: level-up first, then miss, then hit
        /// without a kill, then the kill variants.
        /// </summary>
        static IEnumerator SayHome(Player p, bool munin, Tally tally, bool landed, bool crit, bool combo, bool levelUp)
        {
            // a bleed that is still running gets its time to finish before he speaks
            float until = Time.time + Marks.WoundSeconds + 2f;
            yield return new WaitForSeconds(0.6f);
            while (munin && landed && Time.time < until && Marks.Bleeding(p, tally.Order))
                yield return null;

            if (p == null || p.IsDead()) yield break;

            // A target that is gone or dead counts as killed.
            bool kill = false;
            foreach (var t in tally.Order)
                if (t == null || t.IsDead()) kill = true;

            string line = munin ? "mstrike" : "hstrike";
            string tag = levelUp ? line + "_level"
                       : !landed ? line + "_miss"
                       : !kill ? ((crit || combo) && UnityEngine.Random.value < 0.7f ? line + (crit ? "_crit" : "_combo") : line + "_alive")
                       : crit ? line + "_crit_kill"
                       : combo ? line + "_combo_kill"
                       : line + "_kill";

            // A level-up is always announced; any other outcome is spoken with probability
            // SayChance.
            if (levelUp || UnityEngine.Random.value < SayChance)
            {
                // Composer.Extra is shared, so it is cleared before and after to keep this
                // target's name out of other lines.
                Composer.Extra.Clear();
                if (landed)
                {
                    Character first = tally.Order[0];
                    Composer.Extra["target"] = tally.Names[first];
                    if (Plugin.Instance != null && Plugin.Instance.PhraseDir != null)
                        Composer.CreatureForms(Plugin.Instance.PhraseDir, Composer.Extra, "target", tally.Tokens[first]);
                }
                RavenSkills.StrikeSay(munin, tag);
                Composer.Extra.Clear();
            }

            Quirks.StrikeHome(p, munin, crit, kill);
        }

        // The crosshair, and not the player's model: the strike is aimed from the camera.
        static Transform Aim()
        {
            Camera cam = Utils.GetMainCamera();
            // Falls back to the local player's transform when no main camera is found.
            return cam != null ? cam.transform : Player.m_localPlayer.transform;
        }

        // Shot at nothing, the bolt ends where the crosshair ends on whatever is there,
        // pulled back out of walls and never below the ground or the water.
        static Vector3 MissPoint(Player p, float range)
        {
            Transform aim = Aim();
            Vector3 eye = p.GetEyePoint();
            Vector3 dir = aim.forward;

            // With the camera behind the player, the eye lies forward along the aim by this dot
            // product, so adding it makes the range count roughly from the eye rather than from
            // the camera.
            float far = range + Mathf.Max(0f, Vector3.Dot(eye - aim.position, dir));
            Vector3 at = aim.position + dir * far;

            RaycastHit hit;
            // Stops MissClear short of the first surface along the aim so the end point does not
            // sit inside it.
            if (Physics.Raycast(aim.position, dir, out hit, far, Sight, QueryTriggerInteraction.Ignore))
                at = hit.point - dir * MissClear;

            // a shot aimed past a wall stops at the wall
            Vector3 from = at - eye;
            // A second, thicker sweep from the eye itself catches walls between the player and the
            // point the camera saw; the result is kept at least 1 m from the eye.
            if (from.sqrMagnitude > 0.01f && Physics.SphereCast(eye, 0.3f, from.normalized,
                                                                out hit, from.magnitude, Sight, QueryTriggerInteraction.Ignore))
                at = eye + from.normalized * Mathf.Max(1f, hit.distance - MissClear);

            // Lifted to MissClear above the highest of ground, surface below and water.
            float floor = Floor(at) + MissClear;
            if (at.y < floor) at.y = floor;
            return at;
        }

        /// <summary>
        /// Shared buffer for Clear, reused on each call.
        /// </summary>
        static readonly RaycastHit[] _seenHits = new RaycastHit[16];

        /// <summary>
        /// Highest of terrain height, the first surface up to 50 m below a point half a metre
        /// above, and water level. With no ZoneSystem and nothing below, it returns float.MinValue
        /// and nothing is lifted.
        /// </summary>
        internal static float Floor(Vector3 at)
        {
            float y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : float.MinValue;
            RaycastHit hit;
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out hit, 50f, Sight, QueryTriggerInteraction.Ignore))
                y = Mathf.Max(y, hit.point.y);
            if (ZoneSystem.instance != null)
                y = Mathf.Max(y, ZoneSystem.instance.m_waterLevel);
            return y;
        }

        /// <summary>
        /// Line of sight from an arbitrary point to the target's centre, with no self to ignore;
        /// Muninn's chain uses it from the first target.
        /// </summary>
        internal static bool SeenFrom(Vector3 from, Character c)
        {
            return Clear(from, c, null, c.GetCenterPoint());
        }

        // Seen when either the middle or the head of the target is in clear sight from his eye.
        internal static bool Seen(Player p, Character c)
        {
            Vector3 from = p.GetEyePoint();
            return Clear(from, c, p, c.GetCenterPoint()) || Clear(from, c, p, HeadOf(c));
        }

        internal static Vector3 HeadOf(Character c)
        {
            // Falls back to half a metre above the centre when the head point cannot be read.
            try { return c.GetHeadPoint(); }
            catch (Exception) { return c.GetCenterPoint() + Vector3.up * 0.5f; }
        }

        /// <summary>
        /// A clear Linecast answers at once. When it is blocked, every hit along the line is
        /// checked, and colliders belonging to the target or to the viewer do not count; any other
        /// collider blocks the sight.
        /// </summary>
        static bool Clear(Vector3 from, Character c, Character self, Vector3 to)
        {
            if (!Physics.Linecast(from, to, Sight, QueryTriggerInteraction.Ignore)) return true;
            Vector3 d = to - from;
            float dist = d.magnitude;
            // Endpoints almost on top of each other count as visible.
            if (dist < 0.01f) return true;
            int count = Physics.RaycastNonAlloc(from, d / dist, _seenHits, dist, Sight, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var col = _seenHits[i].collider;
                if (col == null) continue;
                Transform t = col.transform;
                if (t.IsChildOf(c.transform)) continue;
                if (self != null && t.IsChildOf(self.transform)) continue;
                return false;
            }
            return true;
        }

        // Whatever is in the sights beats the nearest ahead, which beats the nearest.
        // Beyond the range nothing counts; a target aimed at but out of reach or hidden
        // is only named in the note.
        internal static List<Character> Targets(Player p, bool munin, float range, out string note)
        {
            note = null;
            var picked = new List<Character>();
            Transform aim = Aim();
            Vector3 eye = aim.position;
            Vector3 dir = aim.forward;

            Character inSights = null, ahead = null, closest = null, aimedOnly = null;
            float bestSights = float.MaxValue, bestAhead = float.MaxValue, bestClose = float.MaxValue,
                  bestAim = float.MaxValue;
            float aimedAt = 0f;
            bool aimedBeyond = false;

            foreach (Character c in Character.GetAllCharacters())
            {
                // Distance is measured from the player's body while the angle is taken from the
                // camera.
                if (!Prey(p, c)) continue;
                float dist = Vector3.Distance(p.transform.position, c.transform.position);
                if (dist > range + AimBeyond) continue;

                Vector3 off = c.GetCenterPoint() - eye;
                float angle = Vector3.Angle(dir, off);
                // The cone widens for near or large targets: radius 1.4 at 2 m gives atan2(2, 2) =
                // 45°, well over the default.
                float allow = Mathf.Max(AimDegrees, Mathf.Atan2(c.GetRadius() + 0.6f, Mathf.Max(0.5f, off.magnitude)) * Mathf.Rad2Deg);
                float score = angle + dist * 0.15f;

                bool beyond = dist > range;
                // Targets beyond the range or out of sight can never be picked; they only compete
                // to be named in the note.
                if (beyond || !Seen(p, c))
                {
                    if (angle <= allow && score < bestAim)
                    {
                        bestAim = score;
                        aimedOnly = c;
                        aimedBeyond = beyond;
                        aimedAt = dist;
                    }
                }
                else
                {
                    if (angle <= allow && score < bestSights)  { bestSights = score; inSights = c; }
                    // Seen targets can also qualify as nearest ahead, within 70°, or as nearest at
                    // any angle; distance alone decides the nearest.
                    if (angle <= 70f      && score < bestAhead)     { bestAhead = score; ahead = c; }
                    if (dist < bestClose)                            { bestClose = dist; closest = c; }
                }
            }

            // The note is written only when nothing visible was in the sights, even if a fallback
            // target is still chosen below.
            if (inSights == null && aimedOnly != null)
            {
                string who = Localization.instance != null ? Localization.instance.Localize(aimedOnly.m_name) : aimedOnly.m_name;
                note = aimedBeyond
                    ? who + " задалеко — " + R(aimedAt) + " м, долітає на " + R(range)
                    : who + " за перешкодою — не бачить";

                if (AnimDirector.LogOn && Plugin.Instance != null)
                    Plugin.Instance.Log("Strike aim: " + Utils.GetPrefabName(aimedOnly.gameObject)
                        + " in the sights, " + R(aimedAt) + " m, " + (aimedBeyond ? "beyond the range " + R(range) : "hidden") + ": passed over");
            }

            // Falls back from in the sights, to nearest ahead, to nearest.
            Character best = inSights != null ? inSights : ahead != null ? ahead : closest;
            if (best == null)
            {
                WhyNone(p, range);
                return picked;
            }

            if (AnimDirector.LogOn && Plugin.Instance != null)
                Plugin.Instance.Log("Strike aim: " + Utils.GetPrefabName(best.gameObject) + " ("
                    + (best == inSights ? "in the sights" : best == ahead ? "nearest ahead" : "nearest") + ")");

            picked.Add(best);

            // Huginn strikes one target; only Muninn goes on to the chain.
            if (!munin) return picked;

            // Muninn's chain: the nearest prey around the first one, up to three in all
            var around = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Chain targets are measured from the first target, not from the player, so they
                // may lie outside the player's range; each must be visible from the first target's
                // centre.
                if (c != best && Prey(p, c)
                    && Vector3.Distance(c.transform.position, best.transform.position) < MuninReach
                    && SeenFrom(best.GetCenterPoint(), c))
                    around.Add(c);
            }
            around.Sort((a, b) => Vector3.Distance(a.transform.position, best.transform.position)
                .CompareTo(Vector3.Distance(b.transform.position, best.transform.position)));
            // Nearest first, up to two more, so three targets at most.
            for (int i = 0; i < around.Count && picked.Count < 3; i++)
                picked.Add(around[i]);

            return picked;
        }

        // When nothing is found, the log records what was near and why each was passed over.
        static void WhyNone(Player p, float range)
        {
            // Only logs; nothing is collected if there is no plugin to log to.
            if (Plugin.Instance == null) return;
            var near = new List<string>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || c is Player) continue;
                float dist = Vector3.Distance(p.transform.position, c.transform.position);
                // Looks 10 m past the range, so targets just out of reach are listed as far.
                if (dist > range + 10f) continue;

                string why = dist > range ? "far"
                    : !Prey(p, c) ? "not prey (" + c.GetFaction() + (c.IsTamed() ? ", tamed" : "") + (c is Humanoid ? ", humanoid" : "") + ")"
                    : !Seen(p, c) ? "not seen"
                    : "?";
                near.Add(Utils.GetPrefabName(c.gameObject) + " " + Mathf.RoundToInt(dist) + " m: " + why);
                // The list stops at eight entries to keep the log line short.
                if (near.Count >= 8) break;
            }
            if (near.Count > 0)
                Plugin.Instance.Log("Strike found nobody within " + Mathf.RoundToInt(range) + " m. Near: " + string.Join("; ", near.ToArray()));
        }

        /// <summary>
        /// Excludes players, the tamed and those being tamed, humanoids that are not enemies, and
        /// the player and Dverger factions, and requires a valid network view so the target can be
        /// damaged and sent by id.
        /// </summary>
        internal static bool Prey(Player p, Character c)
        {
            if (c == null || c == p || c.IsDead()) return false;
            if (c is Player || c.IsTamed()) return false;
            if (BeingTamed(c)) return false;          // an egg, or one with food in its head
            // humanoids that are not enemies are spared
            if (c is Humanoid && !BaseAI.IsEnemy(p, c))
                return false;
            switch (c.GetFaction())
            {
                case Character.Faction.Players:
                case Character.Faction.PlayerSpawned:
                case Character.Faction.Dverger:
                    return false;
            }
            ZNetView nv = c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid();
        }

        // Being tamed: the taming clock has started, or it has been fed and is not hungry yet.
        internal static bool BeingTamed(Character c)
        {
            Tameable t = c.GetComponent<Tameable>();
            ZNetView nv = c.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (t == null || zdo == null) return false;

            // The taming timer has started once it is more than a second below its full length.
            if (zdo.GetFloat(ZDOVars.s_tameTimeLeft, t.m_tamingTime) < t.m_tamingTime - 1f)
                return true;

            // A non-zero last feeding time with the animal not yet hungry also counts as being
            // tamed.
            return zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) != 0 && !t.IsHungry();
        }

        // Whether the target has not noticed him. On a non-owner the alert flag is read from the ZDO.
        internal static bool Unaware(Character c)
        {
            // A character with no BaseAI never counts as unaware, so it gives no free crit.
            BaseAI ai = c != null ? c.GetComponent<BaseAI>() : null;
            if (ai == null) return false;

            ZNetView nv = c.GetComponent<ZNetView>();
            // On a copy this client does not own, the alert flag stored in the ZDO is read rather
            // than the local AI state.
            if (nv != null && nv.IsValid() && !nv.IsOwner())
                return !nv.GetZDO().GetBool(ZDOVars.s_alert, false);

            return !ai.IsAlerted();
        }

        /// <summary>
        /// Top-left summary: either why nothing was hit, or for each target the damage dealt and
        /// its hit, crit, bleed and kill or blind notes.
        /// </summary>
        static void Report(Player p, bool munin, Tally t, float range, float flown, float back)
        {
            if (p == null || p.IsDead()) return;
            string line = munin ? "Кігті" : "Удар в очі";

            string parts;
            if (t.Order.Count == 0)
            {
                parts = "нікого в межах " + R(range) + " м"
                    + (flown < range - 3f ? " · пролетів " + R(flown) + " м, далі перешкода" : "")
                    + (back >= 0.5f ? " · повернулось " + R(back) + " сили" : "");
            }
            else
            {
                var what = new List<string>();
                foreach (Character c in t.Order)
                {
                    int hits = t.Hits[c], crits = t.Crits[c];
                    var bits = new List<string>();
                    // The word form changes from five hits upward.
                    if (hits > 1) bits.Add(hits + (hits < 5 ? " удари" : " ударів"));
                    if (crits > 0) bits.Add(crits > 1 ? "крит ×" + crits : "крит");
                    // Bleed is listed only for Muninn and only once it reaches half a point.
                    if (munin && t.Bled.TryGetValue(c, out float b0) && b0 >= 0.5f) bits.Add("кровотеча −" + R(b0));
                    if (c == null || c.IsDead()) bits.Add("вбито");
                    else if (!munin) bits.Add("осліплено");

                    what.Add(t.Names[c] + " −" + R(t.Dealt[c])
                        + (bits.Count > 0 ? " (" + string.Join(", ", bits.ToArray()) + ")" : ""));
                }
                parts = string.Join(" · ", what.ToArray());
            }

            p.Message(MessageHud.MessageType.TopLeft, line + ": " + parts, 0, AbilityIcons.For(munin ? "mstrike" : "hstrike", munin), false);
        }

        // A strike that bleeds is reported once the bleed is over, so the report includes it.
        static void ReportWhenBled(Player p, bool munin, Tally t, float range, float flown, float back)
        {
            // Reports at once unless Muninn hit something that is still bleeding and a plugin
            // exists to run the wait.
            if (!munin || t.Order.Count == 0 || Plugin.Instance == null || !Marks.Bleeding(p, t.Order))
            {
                Report(p, munin, t, range, flown, back);
                return;
            }
            Plugin.Instance.StartCoroutine(ReportLater(p, munin, t, range, flown, back));
        }

        static IEnumerator ReportLater(Player p, bool munin, Tally t, float range, float flown, float back)
        {
            // Waits for the bleed to end, or for the wound time plus 2 s at most, so the bleed
            // total is in the report.
            float until = Time.time + Marks.WoundSeconds + 2f;
            while (Time.time < until && Marks.Bleeding(p, t.Order)) yield return null;
            Report(p, munin, t, range, flown, back);
        }

        /// <summary>
        /// Deals one peck. Crits double it, bosses are capped per flight, and part of it is frost
        /// from worn gear. The first peck on a target marks it, and Muninn's first peck also starts
        /// the bleed.
        /// </summary>
        static void Hit(Player p, bool munin, Peck peck, float blow, Dictionary<Character, float> capLeft, Vector3 from, Tally tally)
        {
            Character target = peck.Target;
            if (target == null || target.IsDead() || p == null) return;

            float dmg = blow * (peck.Crit ? 2f : 1f);

            // a boss takes at most a share of its health per flight
            if (target.IsBoss())
            {
                // The first peck on a boss in this flight opens its allowance: a boss of 2500
                // health takes at most 75 from Huginn. A 120 blow is cut to 75, the allowance
                // drops to 0, and later pecks of the flight return here.
                if (!capLeft.TryGetValue(target, out float left))
                    left = target.GetMaxHealth() * (munin ? BossCapMunin : BossCapHugin);
                dmg = Mathf.Min(dmg, left);
                capLeft[target] = left - dmg;
                // A peck trimmed to half a point or less deals nothing and is not tallied.
                if (dmg <= 0.5f) return;
            }

            HitData hit = new HitData();
            // Frost share comes from the gear on the raven being worn; the rest is slash for
            // Muninn and pierce for Huginn.
            float frost = dmg * GearFx.FrostShareOf(Trust.Worn(munin));
            if (munin)
                hit.m_damage.m_slash = dmg - frost;
            else
                hit.m_damage.m_pierce = dmg - frost;
            hit.m_damage.m_frost = frost;

            hit.m_point = target.GetCenterPoint();
            Vector3 push = target.GetCenterPoint() - from;
            hit.m_dir = push.sqrMagnitude > 0.001f ? push.normalized : target.transform.forward;
            hit.m_pushForce = munin ? 12f : 4f;
            hit.m_staggerMultiplier = munin ? 1.2f : 0.4f;

            hit.m_backstabBonus = 1f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_ranged = true;
            hit.m_skill = Skills.SkillType.None;
            // Encodes the blow as -1 - dmg, so 84 is stored as -85; Cut and BossDied recognise a
            // strike by a value of -1 or below.
            hit.m_skillRaiseAmount = -1f - dmg;                 // carries the blow for Cut()
            hit.SetAttacker(p);

            target.Damage(hit);

            // Checked before tally.Add so that only the first peck on a target marks it and starts
            // a bleed.
            bool firstSight = tally == null || !tally.Dealt.ContainsKey(target);
            if (tally != null) tally.Add(target, dmg, peck.Crit);

            if (firstSight) Marks.Put(target, munin);

            // Muninn opens what he tears with a wound
            if (firstSight && munin) Marks.StartBleed(p, target, blow, capLeft, tally != null ? new Action<Character, float>(tally.AddBleed) : null);

            if (peck.Crit && DamageText.instance != null)
                DamageText.instance.ShowText(DamageText.TextType.Weak, hit.m_point + Vector3.up * 0.6f, "КРИТ ×2", false);

            if (peck.Crit) Nicks.OnCrit(p, munin);
        }

        // Trims a strike's damage back to the blow it carried, whatever was added on top of it.
        internal static void Cut(HitData hit)
        {
            if (hit == null || hit.m_skillRaiseAmount > -1f) return;
            float wanted = -1f - hit.m_skillRaiseAmount;
            float total = hit.GetTotalDamage();
            if (total > wanted && total > 0f) hit.m_damage.Modify(wanted / total);
        }

        // ---- The strike as other players see it ----

        static void Send(Player p, bool munin, List<Peck> plan, Vector3 miss)
        {
            if (ZRoutedRpc.instance == null) return;

            // The write order here must match the reads in OnStrike exactly: attacker, raven, miss
            // point, count, then id and crit for each peck.
            var pkg = new ZPackage();
            pkg.Write(p.GetZDOID());
            pkg.Write(munin);
            pkg.Write(miss);
            pkg.Write(plan.Count);
            foreach (var t in plan)
            {
                pkg.Write(t.Id);
                pkg.Write(t.Crit);
            }
            // 0L routes the call to everyone.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        /// <summary>
        /// Replays another player's strike for show. This path never calls Hit, so no damage comes
        /// from this copy, and any failure to read the package is logged instead of thrown.
        /// </summary>
        static void OnStrike(long sender, ZPackage pkg)
        {
            try
            {
                // The sender skips its own message, since it already flew the strike locally.
                if (sender == ZDOMan.GetSessionID()) return;

                ZDOID who = pkg.ReadZDOID();
                bool munin = pkg.ReadBool();
                Vector3 miss = pkg.ReadVector3();

                int n = pkg.ReadInt();
                var plan = new List<Peck>();
                for (int i = 0; i < n; i++)
                {
                    ZDOID id = pkg.ReadZDOID();
                    bool crit = pkg.ReadBool();
                    GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                    Character c = go != null ? go.GetComponent<Character>() : null;
                    // Targets not present on this client are dropped from the replay.
                    if (c != null)
                        plan.Add(new Peck { Target = c, Id = id, Crit = crit });
                }

                Player local = Player.m_localPlayer;
                foreach (var candidate in Player.GetAllPlayers())
                {
                    if (candidate == null || candidate.GetZDOID() != who) continue;

                    // a strike far away is not shown
                    if (local != null && Vector3.Distance(local.transform.position, candidate.transform.position) > 120f)
                        return;

                    StrikeFlight.Fly(candidate, munin, plan, miss, null);
                    return;
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Strike message unreadable: " + e.Message);
            }
        }

        // ---- Bosses fought with a raven on the shoulder ----

        // bosses near him, with the ravens that were with him from the start of the fight
        static readonly Dictionary<Character, Fight> Fights = new Dictionary<Character, Fight>();

        /// <summary>
        /// Distance at which a new fight is picked up; it is doubled for dropping a living boss and
        /// multiplied by 1.5 for crediting a kill.
        /// </summary>
        internal static float WatchRange = 50f;

        /// <summary>
        /// Per-flight record, keyed by target, of damage, bleed, hits, crits and names, with Order
        /// keeping the order of first hits for reports and lines.
        /// </summary>
        sealed class Tally
        {
            public readonly List<Character> Order = new List<Character>();
            public readonly Dictionary<Character, float> Dealt = new Dictionary<Character, float>();
            public readonly Dictionary<Character, float> Bled = new Dictionary<Character, float>();
            public readonly Dictionary<Character, int> Hits = new Dictionary<Character, int>();
            public readonly Dictionary<Character, int> Crits = new Dictionary<Character, int>();
            public readonly Dictionary<Character, string> Names = new Dictionary<Character, string>();
            public readonly Dictionary<Character, string> Tokens = new Dictionary<Character, string>();

            /// <summary>
            /// The first sight of a target sets up all its entries, so the other dictionaries
            /// always hold a key that Dealt holds.
            /// </summary>
            public void Add(Character c, float v, bool crit)
            {
                if (!Dealt.ContainsKey(c))
                {
                    Order.Add(c);
                    Dealt[c] = 0f;
                    Hits[c] = 0;
                    Crits[c] = 0;
                    Names[c] = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
                    Tokens[c] = c.m_name;
                }
                Dealt[c] += v;
                Hits[c]++;
                if (crit) Crits[c]++;
            }

            /// <summary>
            /// Bleed for a target that no peck reached is ignored.
            /// </summary>
            public void AddBleed(Character c, float v)
            {
                if (c == null || !Dealt.ContainsKey(c)) return;
                float had;
                Bled.TryGetValue(c, out had);
                Bled[c] = had + v;
            }
        }

        /// <summary>
        /// One watched boss: the ravens present when the fight began, the last position seen, and
        /// when its object vanished.
        /// </summary>
        sealed class Fight
        {
            public string Prefab;
            public ItemDrop.ItemData Hugin, Munin;
            public Vector3 Last;
            public float GoneAt;
        }

        // a line said a few seconds after a boss has fallen
        sealed class News
        {
            public float At;
            public bool Munin;
            public string Tag;                            // his line for the occasion
            public string Corner;
        }
        /// <summary>
        /// Pending boss news, said by TellLater once its time has come.
        /// </summary>
        static readonly List<News> Later = new List<News>();

        /// <summary>
        /// Follows nearby boss fights and notes which ravens were present from the start; TellLater
        /// runs first so pending news is not held back.
        /// </summary>
        internal static void Watch(Player p)
        {
            if (p == null) return;
            if (Later.Count > 0) TellLater(p);

            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(p, out hugin, out munin);
            // Huginn does not count while away, while inactive, or when Dome.Mine() is true;
            // Muninn only skips the first two.
            if (hugin != null && (Trust.Away(hugin) || !Trust.Active(hugin) || Dome.Mine())) hugin = null;
            if (munin != null && (Trust.Away(munin) || !Trust.Active(munin))) munin = null;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || !c.IsBoss() || c.IsDead()) continue;
                string prefab = Utils.GetPrefabName(c.gameObject);
                if (Array.IndexOf(Bosses, prefab) < 0) continue;

                Fight f;
                if (!Fights.TryGetValue(c, out f))
                {
                    if (Vector3.Distance(p.transform.position, c.transform.position) > WatchRange) continue;
                    // a raven takes part only in a fight he was there for from the start
                    bool fresh = c.GetHealthPercentage() >= 0.98f;
                    f = new Fight { Prefab = prefab, Hugin = fresh ? hugin : null, Munin = fresh ? munin : null };
                    Fights[c] = f;
                }
                f.Last = c.transform.position;
                // Swapping or removing a raven during the fight drops it for good, since a null
                // entry is never set again.
                if (f.Hugin != null && !ReferenceEquals(f.Hugin, hugin)) f.Hugin = null;
                if (f.Munin != null && !ReferenceEquals(f.Munin, munin)) f.Munin = null;
            }

            List<Character> drop = null;
            foreach (var kv in Fights)
            {
                bool gone;
                if (kv.Key == null)
                {
                    // The first tick a boss object is gone starts a 15 s grace period before its
                    // entry is dropped, so its death message can still find it.
                    if (kv.Value.GoneAt <= 0f) kv.Value.GoneAt = Time.time;
                    gone = Time.time - kv.Value.GoneAt > 15f;
                }
                else
                    gone = !kv.Key.IsDead() && Vector3.Distance(p.transform.position, kv.Key.transform.position) > WatchRange * 2f;

                if (gone)
                {
                    if (drop == null) drop = new List<Character>();
                    drop.Add(kv.Key);
                }
            }
            if (drop != null)
                foreach (Character c in drop) Fights.Remove(c);
        }

        /// <summary>
        /// Clears watched fights and any news not yet told.
        /// </summary>
        internal static void ResetFights()
        {
            Fights.Clear();
            Later.Clear();
        }

        /// <summary>
        /// Announces the death of a ladder boss to everyone, with the killer included only when the
        /// last hit carried the strike encoding.
        /// </summary>
        internal static void BossDied(Character c)
        {
            if (c == null || !c.IsBoss() || ZRoutedRpc.instance == null) return;
            string prefab = Utils.GetPrefabName(c.gameObject);
            if (Array.IndexOf(Bosses, prefab) < 0) return;

            var pkg = new ZPackage();
            pkg.Write(prefab);
            pkg.Write(c.transform.position);
            // the killer rides along, only when the last hit was a raven's strike
            HitData last = HitInfo.LastHit(c);
            Player killer = last != null && last.m_skillRaiseAmount <= -1f ? last.GetAttacker() as Player : null;
            pkg.Write(killer != null ? killer.GetPlayerID() : 0L);                    // the player's id, not a ZDO id
            // Slash damage marks Muninn's strike, since Huginn's deals pierce.
            pkg.Write(killer != null && last.m_damage.m_slash > 0f);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcBoss, pkg);
        }

        static void OnBossDown(long sender, ZPackage pkg)
        {
            try
            {
                string prefab = pkg.ReadString();
                Vector3 at = pkg.ReadVector3();
                long killer = 0;
                bool melee = false;
                // The killer fields are read only if bytes remain, so a shorter package with just
                // prefab and position is still accepted.
                if (pkg.GetPos() < pkg.Size())
                {
                    killer = pkg.ReadLong();
                    melee = pkg.ReadBool();
                }

                Player local = Player.m_localPlayer;
                if (local == null) return;

                Character key = null;
                Fight f = null;
                // The death is matched to a fight by prefab and by a last known position within 40
                // m of where the boss fell.
                foreach (var kv in Fights)
                    if (kv.Value.Prefab == prefab && Vector3.Distance(kv.Value.Last, at) < 40f)
                    { key = kv.Key; f = kv.Value; break; }
                if (f == null) return;

                // The fight is removed even when the local player is too far away to be credited.
                Fights.Remove(key);
                if (Vector3.Distance(local.transform.position, at) > WatchRange * 1.5f) return;

                Memory.OnBoss(local, prefab);

                // only a raven that was there for the whole fight is credited
                {
                    ItemDrop.ItemData s, u;
                    RavenItem.Worn(local, out s, out u);
                    // Nicks for the boss need the same raven instance as at the start; the felled
                    // credit goes to Muninn when the killing strike was slash, otherwise Huginn.
                    if (f.Hugin != null && ReferenceEquals(f.Hugin, s)) Nicks.OnBoss(local, s, prefab);
                    if (f.Munin != null && ReferenceEquals(f.Munin, u)) Nicks.OnBoss(local, u, prefab);
                    if (killer != 0 && killer == local.GetPlayerID()) Nicks.OnFelled(local, melee ? u : s, prefab);

                    Credit(local, false, f.Hugin, s, prefab);
                    Credit(local, true, f.Munin, u, prefab);
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Boss message unreadable: " + e.Message);
            }
        }

        // A boss beaten with this raven is written down on him; if it raises his tier, he says so.
        static void Credit(Player p, bool munin, ItemDrop.ItemData atStart, ItemDrop.ItemData now, string prefab)
        {
            // Credit needs the very same item object from the start of the fight to now; a boss
            // already recorded changes nothing.
            if (atStart == null || !ReferenceEquals(atStart, now)) return;

            var seen = BossesSeen(now);
            if (seen.Contains(prefab)) return;

            int before = Tier(now);

            seen.Add(prefab);
            Put(now, BossKey, string.Join(",", seen.ToArray()));

            // With Eikthyr and gd_king already seen, adding Bonemass raises the tier from 2 to 3,
            // so the base goes from 70 to 95 and the news quotes both blows.
            int after = Tier(now);
            int prev = Array.IndexOf(Bosses, prefab);
            bool stronger = after > before;

            float oldBlow = BlowWithTier(munin, now, before);
            float newBlow = BlowWithTier(munin, now, after);

            // Muninn speaks a few seconds after Hugin
            float due = Time.time + 6f + (munin ? 3f : 0f);
            string tag = stronger ? "strike_stronger" : "strike_boss";

            Later.Add(new News { At = due, Munin = munin, Tag = tag,
                Corner = Plugin.RavenName(munin) + (stronger
                    ? ": удар сильнішає — " + R(oldBlow) + " → " + R(newBlow)
                    : " бачив, як упав " + BossNames[prev]) });
        }

        static void TellLater(Player p)
        {
            // Walks backwards so RemoveAt does not skip the next entry; due news is removed even
            // when the player cannot hear it.
            for (int i = Later.Count - 1; i >= 0; i--)
            {
                News n = Later[i];
                if (Time.time < n.At) continue;

                Later.RemoveAt(i);
                if (p == null || p.IsDead()) continue;

                p.Message(MessageHud.MessageType.TopLeft, n.Corner, 0, null, false);
                ScreamFx.Caw(p, n.Munin, n.Munin ? 0.85f : 1.1f, 0.8f);
                RavenSkills.StrikeSay(n.Munin, n.Tag);
            }
        }
    }
}
