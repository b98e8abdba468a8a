/*
 * Rolls, stores and applies a random bonus and burden for each raven item, then shows them as a
 * status effect on the player. Each raven keeps both rolls in its custom data as "id=value"
 * strings. Sync walks the player's inventory and shelved ravens, rolls anything missing, then
 * rebuilds the Hugin and Munin passive effects from those strings. Tooltip, catalog and HUD text
 * all parse the same strings back through Read and format them with Line. Applied caches a
 * fingerprint of what each slot last applied, so an effect is rebuilt only when its rolls or the
 * raven's active state change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    internal static class Perks
    {
        /// <summary>
        /// Custom-data keys that hold each rolled perk as "id=value", for example "carry=50" or
        /// "skill=0.09".
        /// </summary>
        const string BonusKey = "RavenWatch_bonus";
        const string MinusKey = "RavenWatch_minus";

        /// <summary>
        /// One possible perk. Id is what gets stored on the item and must be unique inside its
        /// pool. Stat groups perks that touch the same characteristic, so a bonus and a burden
        /// never share one. Text is a format string with one {0} slot. Min and Max bound the rolled
        /// value, which is a fraction when Percent is set and a whole amount otherwise.
        /// </summary>
        sealed class Perk
        {
            public string Id, Stat, Text;
            public float Min, Max;
            public bool Percent;
            public Action<SE_Stats, float> Apply;
            public Perk(string id, string stat, string text, float min, float max, bool percent, Action<SE_Stats, float> apply)
            { Id = id; Stat = stat; Text = text; Min = min; Max = max; Percent = percent; Apply = apply; }
        }

        /// <summary>
        /// Hugin's bonus pool. Each Apply delegate adds its value to a fresh RavenPassive, either
        /// as an additive modifier or as a factor of (1 + v) or (1 - v).
        /// </summary>
        static readonly Perk[] HuginBonus =
        {
            new Perk("skill", "skill", "+{0}% до прокачки всіх навичок", .05f, .15f, true, delegate (SE_Stats s, float v) { s.m_raiseSkill = (Skills.SkillType)999; s.m_raiseSkillModifier += v; }),
            new Perk("stealth", "stealth", "+{0}% до скритності", .10f, .25f, true, delegate (SE_Stats s, float v) { s.m_stealthModifier += v; }),
            new Perk("runstam", "runstam", "−{0}% витривалості на біг", .05f, .15f, true, delegate (SE_Stats s, float v) { s.m_runStaminaDrainModifier -= v; }),
            new Perk("carry", "carry", "+{0} до вантажопідйомності", 25f, 75f, false, delegate (SE_Stats s, float v) { s.m_addMaxCarryWeight += v; }),
            new Perk("fall", "fall", "−{0}% шкоди від падіння", .20f, .50f, true, delegate (SE_Stats s, float v) { s.m_fallDamageModifier -= v; }),
            new Perk("swim", "swim", "+{0}% до швидкості плавання", .10f, .20f, true, delegate (SE_Stats s, float v) { s.m_swimSpeedModifier += v; }),
            new Perk("jumpstam", "jumpstam", "−{0}% витривалості на стрибки", .10f, .20f, true, delegate (SE_Stats s, float v) { s.m_jumpStaminaUseModifier -= v; }),
            new Perk("dodgestam", "dodgestam", "−{0}% витривалості на перекат", .10f, .20f, true, delegate (SE_Stats s, float v) { s.m_dodgeStaminaUseModifier -= v; }),
            new Perk("eitr", "eitr", "+{0}% до відновлення ейтру", .05f, .15f, true, delegate (SE_Stats s, float v) { s.m_eitrRegenMultiplier *= 1f + v; }),
        };

        /// <summary>
        /// Hugin's burden pool. "weak" shares Stat "damage" with Munin's damage bonus, but the
        /// pools are never mixed, so the clash only matters inside each raven's own pair.
        /// </summary>
        static readonly Perk[] HuginMinus =
        {
            new Perk("noise", "noise", "+{0}% шуму: вороги чують тебе далі", .10f, .25f, true, delegate (SE_Stats s, float v) { s.m_noiseModifier += v; }),
            new Perk("stamregen", "stamregen", "−{0}% відновлення витривалості", .05f, .10f, true, delegate (SE_Stats s, float v) { s.m_staminaRegenMultiplier *= 1f - v; }),
            new Perk("weak", "damage", "−{0}% шкоди", .03f, .08f, true, delegate (SE_Stats s, float v) { s.m_modifyAttackSkill = (Skills.SkillType)999; s.m_damageModifier *= 1f - v; }),
            new Perk("slow", "speed", "−{0}% швидкості", .02f, .05f, true, delegate (SE_Stats s, float v) { s.m_speedModifier -= v; }),
        };

        /// <summary>
        /// Munin's bonus pool. Its "hpregen" shares a Stat with the "hpregen-" burden, so Pick
        /// never pairs them.
        /// </summary>
        static readonly Perk[] MuninBonus =
        {
            new Perk("damage", "damage", "+{0}% шкоди", .03f, .08f, true, delegate (SE_Stats s, float v) { s.m_modifyAttackSkill = (Skills.SkillType)999; s.m_damageModifier *= 1f + v; }),
            new Perk("attackstam", "attackstam", "−{0}% витривалості на удари", .05f, .15f, true, delegate (SE_Stats s, float v) { s.m_attackStaminaUseModifier -= v; }),
            new Perk("blockstam", "blockstam", "−{0}% витривалості на блок", .05f, .15f, true, delegate (SE_Stats s, float v) { s.m_blockStaminaUseModifier -= v; }),
            new Perk("dodgestam", "dodgestam", "−{0}% витривалості на ривок", .10f, .20f, true, delegate (SE_Stats s, float v) { s.m_dodgeStaminaUseModifier -= v; }),
            new Perk("hpregen", "hpregen", "+{0}% до відновлення здоров'я", .05f, .15f, true, delegate (SE_Stats s, float v) { s.m_healthRegenMultiplier *= 1f + v; }),
        };

        /// <summary>
        /// Munin's burden pool. The Ids carry a trailing "-" so they stay distinct from the bonus
        /// Ids with the same Stat.
        /// </summary>
        static readonly Perk[] MuninMinus =
        {
            new Perk("hpregen-", "hpregen", "−{0}% відновлення здоров'я: Мунін виїдає нерви", .05f, .15f, true, delegate (SE_Stats s, float v) { s.m_healthRegenMultiplier *= 1f - v; }),
            new Perk("noise", "noise", "+{0}% шуму: Мунін лається на весь ліс", .10f, .25f, true, delegate (SE_Stats s, float v) { s.m_noiseModifier += v; }),
            new Perk("carry-", "carry", "−{0} вантажопідйомності", 25f, 50f, false, delegate (SE_Stats s, float v) { s.m_addMaxCarryWeight -= v; }),
        };

        /// <summary>
        /// Last applied fingerprint per slot: index 0 is Hugin, index 1 is Munin. Apply compares
        /// against it to skip rebuilding the effect, and Forget clears it to force the next
        /// rebuild.
        /// </summary>
        static readonly string[] Applied = new string[2];
        /// <summary>
        /// Items already passed through Mend. HashSet.Add returns false on later calls, so each
        /// item instance is mended at most once while this set lives.
        /// </summary>
        static readonly HashSet<ItemDrop.ItemData> Checked = new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// Buffer reused by every Sync call. It is cleared at the start of each call and holds
        /// inventory items plus shelved ravens.
        /// </summary>
        static readonly List<ItemDrop.ItemData> _all = new List<ItemDrop.ItemData>(8);

        internal static bool Rolled(ItemDrop.ItemData item)
        {
            // Only checks that both keys exist. A value that does not parse or names an unknown id
            // still counts as rolled; Mend is what repairs such entries.
            return item.m_customData != null && item.m_customData.ContainsKey(BonusKey) && item.m_customData.ContainsKey(MinusKey);
        }

        /// <summary>
        /// Rolls the bonus first so its Stat can be excluded from the burden draw. For a loud
        /// raven, "noise" is excluded too. Existing values under both keys are overwritten.
        /// </summary>
        internal static void Roll(ItemDrop.ItemData item, bool munin)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            Perk bonus = Pick(munin ? MuninBonus : HuginBonus, null, null);
            Perk minus = Pick(munin ? MuninMinus : HuginMinus, bonus.Stat, NoMinusStat(item));
            item.m_customData[BonusKey] = bonus.Id + "=" + RollValue(bonus).ToString("R", CultureInfo.InvariantCulture);
            item.m_customData[MinusKey] = minus.Id + "=" + RollValue(minus).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uniform draw from the perks whose Stat differs from both exclusions; a null exclusion
        /// filters nothing. Example: Munin bonus "hpregen" on a loud raven leaves only "carry-" in
        /// MuninMinus.
        /// </summary>
        static Perk Pick(Perk[] pool, string notStat, string notStat2)
        {
            List<Perk> ok = new List<Perk>();
            foreach (Perk p in pool) if (p.Stat != notStat && p.Stat != notStat2) ok.Add(p);
            return ok[Rng.Next(ok.Count)];
        }

        // A var whose quirk is already loud never draws the noise burden.
        static string NoMinusStat(ItemDrop.ItemData item)
        {
            return Norov.HasQuirk(item, "loud") ? "noise" : null;
        }

        /// <summary>
        /// Reads the raw stored burden string and matches only the "noise" Id, so it is true only
        /// for Hugin's noise burden and Munin's noise burden, never for other perks.
        /// </summary>
        internal static bool NoiseBurden(ItemDrop.ItemData item)
        {
            string v;
            return item != null && item.m_customData != null
                && item.m_customData.TryGetValue(MinusKey, out v) && v.StartsWith("noise=");
        }

        // A var who has not got BOTH rolls gets what is missing. A complete var is never
        // rerolled. Returns true when something was written.
        static bool Mend(ItemDrop.ItemData item, bool munin)
        {
            Perk bonus, minus;
            float bv, mv;
            // Read fails when the key is missing, when the value has no usable "=", when the
            // number does not parse, or when the id is not in this raven's pool. Each of those
            // cases is treated as missing and rerolled.
            bool hasBonus = Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out bonus, out bv);
            bool hasMinus = Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out minus, out mv);
            // Both rolls parsed, so nothing is written and the caller skips the backup.
            if (hasBonus) { if (hasMinus) return false; }
            if (!hasBonus)
            {
                // When only the bonus is missing, the surviving burden's Stat is excluded, which
                // keeps the pair on different characteristics.
                bonus = Pick(munin ? MuninBonus : HuginBonus, hasMinus ? minus.Stat : null, null);
                item.m_customData[BonusKey] = bonus.Id + "=" + RollValue(bonus).ToString("R", CultureInfo.InvariantCulture);
            }
            if (!hasMinus)
            {
                // bonus here is either the one just read or the one just rolled, so the Stat
                // exclusion always uses the final bonus.
                minus = Pick(munin ? MuninMinus : HuginMinus, bonus.Stat, NoMinusStat(item));
                item.m_customData[MinusKey] = minus.Id + "=" + RollValue(minus).ToString("R", CultureInfo.InvariantCulture);
            }
            return true;
        }

        static float RollValue(Perk p)
        {
            // Uniform in [Min, Max). Example: for carry (25 to 75) a draw of 0.5 gives 50, and for
            // skill (0.05 to 0.15) a draw of 0.37 gives 0.087.
            float raw = p.Min + (float)Rng.NextDouble() * (p.Max - p.Min);
            // Percent values keep two decimals, so 0.087 becomes 0.09, which is shown as 9%. Whole
            // amounts round to an integer, for example 49.6 becomes 50.
            return p.Percent ? Mathf.Round(raw * 100f) / 100f : Mathf.Round(raw);
        }

        /// <summary>
        /// Parses "id=value" from the given key and resolves id only against the supplied pool. The
        /// outputs are null and 0 whenever it returns false.
        /// </summary>
        static bool Read(ItemDrop.ItemData item, string key, Perk[] pool, out Perk perk, out float value)
        {
            perk = null; value = 0f;
            string v;
            if (item.m_customData == null || !item.m_customData.TryGetValue(key, out v)) return false;
            int eq = v.IndexOf('=');
            // eq <= 0 rejects both a missing "=" and an empty id. The number is parsed with the
            // invariant culture to match how it was written with "R".
            if (eq <= 0 || !float.TryParse(v.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
            string id = v.Substring(0, eq);
            foreach (Perk p in pool) if (p.Id == id) { perk = p; return true; }
            return false;
        }

        static string Line(Perk p, float v)
        {
            // Percent values are scaled back to whole percents, for example 0.09 becomes 9 and
            // "+{0}%" reads "+9%". Whole amounts are rounded as they stand.
            return string.Format(p.Text, p.Percent ? Mathf.RoundToInt(v * 100f) : Mathf.RoundToInt(v));
        }

        /// <summary>
        /// Every perk's range for both ravens, with bonuses in green and burdens in red.
        /// </summary>
        internal static string Catalog()
        {
            return "<b>Хугін</b>\n<color=#7CFC7C>" + Ranges(HuginBonus) + "</color>\n<color=#FF6B6B>" + Ranges(HuginMinus)
                + "</color>\n\n<b>Мунін</b>\n<color=#7CFC7C>" + Ranges(MuninBonus) + "</color>\n<color=#FF6B6B>" + Ranges(MuninMinus) + "</color>";
        }

        /// <summary>
        /// Fills each Text's {0} slot with "min–max". Example: skill 0.05 to 0.15 becomes "5–15",
        /// and carry 25 to 75 stays "25–75".
        /// </summary>
        static string Ranges(Perk[] pool)
        {
            List<string> lines = new List<string>();
            foreach (Perk p in pool)
            {
                string a = p.Percent ? Mathf.RoundToInt(p.Min * 100f).ToString() : Mathf.RoundToInt(p.Min).ToString();
                string b = p.Percent ? Mathf.RoundToInt(p.Max * 100f).ToString() : Mathf.RoundToInt(p.Max).ToString();
                lines.Add("• " + string.Format(p.Text, a + "–" + b));
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// The Ids accepted by SetExact, grouped per raven and per pool.
        /// </summary>
        internal static string ListIds()
        {
            return "Хугін, блага: " + Ids(HuginBonus) + "\nХугін, тягарі: " + Ids(HuginMinus)
                + "\nМунін, блага: " + Ids(MuninBonus) + "\nМунін, тягарі: " + Ids(MuninMinus);
        }

        static string Ids(Perk[] pool)
        {
            List<string> ids = new List<string>();
            foreach (Perk p in pool) ids.Add(p.Id);
            return string.Join(", ", ids.ToArray());
        }

        /// <summary>
        /// Returns null on success or a message on failure. The chosen perks get freshly rolled
        /// values rather than fixed ones, and the same-Stat pairing that Pick avoids is refused
        /// here as well.
        /// </summary>
        internal static string SetExact(ItemDrop.ItemData item, bool munin, string bonusId, string minusId)
        {
            Perk bonus = Array.Find(munin ? MuninBonus : HuginBonus, x => x.Id == bonusId);
            Perk minus = Array.Find(munin ? MuninMinus : HuginMinus, x => x.Id == minusId);
            if (bonus == null || minus == null) return "Немає такого блага чи тягаря. Список: raven perks";
            if (bonus.Stat == minus.Stat) return "Благо й тягар на одну характеристику — так не можна.";
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[BonusKey] = bonus.Id + "=" + RollValue(bonus).ToString("R", CultureInfo.InvariantCulture);
            item.m_customData[MinusKey] = minus.Id + "=" + RollValue(minus).ToString("R", CultureInfo.InvariantCulture);
            return null;
        }

        internal static string Describe(ItemDrop.ItemData item)
        {
            bool munin;
            // The bool result is ignored; only the Hugin/Munin flag is used to choose the pools.
            RavenItem.IsRaven(item, out munin);
            Perk bonus, minus;
            float bv, mv;
            bool gotBonus = Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out bonus, out bv);
            bool gotMinus = Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out minus, out mv);
            // A raven without two readable rolls shows a placeholder, and Power.Describe is told
            // the perks are not yet known.
            if (!gotBonus || !gotMinus)
                return "<color=#9a9a9a>Благо й тягар цього ворона відкриються після покупки.</color>\n\n"
                    + Power.Describe(item, munin, false);
            return "<color=#7CFC7C>Благо: " + Line(bonus, bv) + "</color>\n<color=#FF6B6B>Тягар: " + Line(minus, mv) + "</color>\n\n"
                + Power.Describe(item, munin, true);
        }

        /// <summary>
        /// Returns false, with both outputs null, for a null item, a non-raven, or when either roll
        /// fails to parse.
        /// </summary>
        internal static bool Lines(ItemDrop.ItemData item, out string bonus, out string minus)
        {
            bonus = minus = null;
            bool munin;
            if (item == null || !RavenItem.IsRaven(item, out munin)) return false;
            Perk b, m;
            float bv, mv;
            if (!Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out b, out bv)
                || !Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out m, out mv)) return false;
            bonus = Line(b, bv);
            minus = Line(m, mv);
            return true;
        }

        /// <summary>
        /// Returns "" unless both rolls read, so callers can use the empty string as "nothing to
        /// show".
        /// </summary>
        internal static string Short(ItemDrop.ItemData item)
        {
            bool munin;
            RavenItem.IsRaven(item, out munin);
            Perk bonus, minus;
            float bv, mv;
            if (!Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out bonus, out bv)) return "";
            if (!Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out minus, out mv)) return "";
            return "благо " + Line(bonus, bv) + ", тягар " + Line(minus, mv);
        }

        /// <summary>
        /// Checked in priority order: an active strike for that raven wins, Munin otherwise always
        /// reads as on the shoulder, and Hugin falls back from scouting to the dome to the
        /// shoulder.
        /// </summary>
        internal static string ShoulderLine(bool munin)
        {
            if (Strike.Busy(Player.m_localPlayer, munin)) return munin ? "Мунін в атаці" : "Хугін в атаці";
            if (munin) return "Мунін на плечі";
            if (RavenSkills.Scouting()) return "Хугін на розвідці";
            if (Dome.Mine()) return "Хугін над куполом";
            return "Хугін на плечі";
        }

        /// <summary>
        /// Renames each existing raven effect to match where that raven is right now. Slots without
        /// an effect are skipped.
        /// </summary>
        internal static void ShoulderName(Player p)
        {
            if (p == null) return;
            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(p, out hugin, out munin);
            foreach (bool m in new bool[] { false, true })
            {
                StatusEffect se = p.GetSEMan().GetStatusEffect(EffectName(m).GetStableHashCode());
                if (se == null) continue;
                ItemDrop.ItemData item = m ? munin : hugin;
                // Perched wins only once AwayLeft has run out. While time remains, Trust.Away
                // decides between "flew away" and the ShoulderLine text.
                string line = item != null && Perches.On(item) && Trust.AwayLeft(item) <= 0f
                    ? (m ? "Мунін на жердині" : "Хугін на жердині")
                    : item != null && Trust.Away(item) ? (m ? "Мунін відлетів" : "Хугін відлетів") : ShoulderLine(m);
                // The satiety word is appended only for an active, present raven owned by this
                // player, and never for zone 3, which Fullness also leaves without a note.
                if (item != null && !Trust.Away(item) && Trust.Active(item) && !Trust.Stranger(item, p)
                    && Satiety.Zone(item) != 3)
                    line += " <color=" + Satiety.ZoneHexOf(item) + ">(" + Satiety.ZoneWord(item) + ")</color>";
                // Writing only on change avoids touching the name on every call. The colour tags
                // rely on the HUD patch below turning on rich text.
                if (se.m_name != line) se.m_name = line;
            }
        }

        internal static string Fullness(ItemDrop.ItemData item)
        {
            // An empty string keeps the tooltip unchanged for a missing or inactive raven.
            if (item == null || !Trust.Active(item)) return "";
            int zone = Satiety.Zone(item);
            return "\nСитість: " + Satiety.Scale(item)
                + (zone == 4 ? " — лінивий, удар слабший"
                : zone == 2 ? " — нагодуй (J → «Погодувати» чи книга)"
                : zone == 1 ? " — дари дорожчі, сила не йде, краде"
                : zone == 0 ? " — дари дорожчі, довіра тане, краде"
                : "");
        }

        /// <summary>
        /// The order matters. Items are rolled and mended before Apply reads them, Apply may add or
        /// remove effects before OnTop reorders them, and Label needs the effects to exist.
        /// </summary>
        internal static void Sync(Player p)
        {
            _all.Clear();
            _all.AddRange(p.GetInventory().GetAllItems());
            foreach (ItemDrop.ItemData perched in RavenSeat.Shelved(p))
                if (!_all.Contains(perched)) _all.Add(perched);
            bool munin;
            foreach (ItemDrop.ItemData i in _all)
            {
                if (!RavenItem.IsRaven(i, out munin)) continue;
                if (!Rolled(i))
                {
                    Roll(i, munin);
                    Trust.InitNew(i);
                    // A newly rolled raven that InitNew leaves inactive queues a guide step for
                    // the player.
                    if (!Trust.Active(i)) Guide.Queue(p, 1, 15f);
                }
                // Strangers' ravens are never mended. The backup is saved only when Mend actually
                // wrote something.
                if (Checked.Add(i) && !Trust.Stranger(i, p) && Mend(i, munin)) Backup.Save(p, i);
                if (!Norov.Rolled(i)) Norov.Ensure(p, i, munin);
            }
            ItemDrop.ItemData hugin, muninItem;
            RavenItem.Worn(p, out hugin, out muninItem);
            Apply(p, false, hugin);
            Apply(p, true, muninItem);
            OnTop(p);
            Label(p, false, hugin);
            Label(p, true, muninItem);
        }

        /// <summary>
        /// Stores the absolute time the away state ends, or 0 when the raven is present, so
        /// GetIconText can count down without calling Trust.
        /// </summary>
        static void Label(Player p, bool munin, ItemDrop.ItemData item)
        {
            RavenPassive e = p.GetSEMan().GetStatusEffect(EffectName(munin).GetStableHashCode()) as RavenPassive;
            if (e == null) return;
            bool away = item != null && Trust.Away(item);
            e.AwayUntil = away ? Time.time + Trust.AwayLeft(item) : 0f;
        }

        // Raven effects move to the very front of the status list on every refresh.
        static void OnTop(Player p)
        {
            List<StatusEffect> list = p.GetSEMan().GetStatusEffects();
            int w = 0;
            foreach (bool m in new bool[] { false, true })
            {
                int hash = EffectName(m).GetStableHashCode();
                int i = list.FindIndex(se => se != null && se.NameHash() == hash);
                if (i < 0) continue;
                if (i != w) { StatusEffect a = list[i]; list.RemoveAt(i); list.Insert(w, a); }
                w++;
            }
        }

        /// <summary>
        /// Clears both fingerprints so the next Apply rebuilds each effect even when nothing
        /// changed.
        /// </summary>
        internal static void Forget() { Applied[0] = null; Applied[1] = null; }

        private static void Apply(Player p, bool munin, ItemDrop.ItemData item)
        {
            int k = munin ? 1 : 0;
            string b = null, m = null;
            if (item != null && item.m_customData != null)
            {
                item.m_customData.TryGetValue(BonusKey, out b);
                item.m_customData.TryGetValue(MinusKey, out m);
            }
            // Fingerprint of the raw stored strings plus the active state. Example:
            // "carry=50|noise=0.12|awake". An empty slot gives null.
            string fp = item != null ? b + "|" + m + "|" + (Trust.Active(item) ? "awake" : "asleep") : null;
            SEMan se = p.GetSEMan();
            int hash = EffectName(munin).GetStableHashCode();
            // Skip when nothing changed and the effect is still present, or when the slot was and
            // still is empty. An effect removed by other code makes HaveStatusEffect false, which
            // forces a rebuild.
            if (fp == Applied[k] && (fp == null || se.HaveStatusEffect(hash))) return;
            if (se.HaveStatusEffect(hash)) se.RemoveStatusEffect(hash, true);
            // The fingerprint is stored before the early returns below, so an inactive raven or
            // unreadable rolls are cached as "applied with no effect" until something changes.
            Applied[k] = fp;
            if (item == null || !Trust.Active(item)) return;
            Perk bonus, minus;
            float bv, mv;
            if (!Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out bonus, out bv)
                || !Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out minus, out mv)) return;

            // Built fresh each time, so the Apply delegates modify a clean effect and never stack
            // on an earlier one. A ttl of 0 makes the effect last until it is removed.
            RavenPassive e = ScriptableObject.CreateInstance<RavenPassive>();
            e.name = EffectName(munin);
            e.m_name = ShoulderLine(munin);
            e.m_icon = RavenItem.Icon(munin);
            e.m_ttl = 0f;
            bonus.Apply(e, bv);
            minus.Apply(e, mv);
            e.Munin = munin;
            e.Text = "<color=#7CFC7C>Благо: " + Line(bonus, bv) + "</color>\n<color=#FF6B6B>Тягар: " + Line(minus, mv) + "</color>";
            se.AddStatusEffect(e, true);
        }

        /// <summary>
        /// Lists the passive abilities of one raven, skipping any whose feature toggle is off.
        /// Loyal abilities show no cost or cooldown; the others show their rounded cost and the
        /// cooldown span.
        /// </summary>
        internal static string Passives(bool munin, bool onShoulder)
        {
            string s = "";
            foreach (RavenAbility a in RavenAbilities.All)
            {
                if (!a.Passive || a.Munin != munin) continue;
                if (a.Id == "lastchance" && !LastChance.Enabled) continue;
                if (a.Id == "bloodfury" && !BloodFury.Enabled) continue;
                if ((a.Id == "anger" || a.Id == "lightstep") && !WeakPassive.Enabled) continue;
                if (Loyal.Is(a) && !Loyal.Enabled) continue;
                s += "\n\n<color=orange><b>" + a.Name.Replace(" (пасивний ефект)", "") + "</b></color> (пасивний ефект) — " + a.Short
                    + " <color=#9a9a9a>" + (Loyal.Is(a) ? "без сили й перезарядки"
                        : Mathf.RoundToInt(a.Cost()) + " сили" + Satiety.CostNote(munin) + ", раз на " + RavenAbilities.Span(a.Cooldown()))
                    + (onShoulder ? "" : ", лише поки ворон на плечі") + ",</color> "
                    + RavenAbilities.PassiveReady(a) + ".";
            }
            return s;
        }

        private static string EffectName(bool munin) { return munin ? "RavenWatch_MuninPassive" : "RavenWatch_HuginPassive"; }

        static readonly System.Random Rng = new System.Random();
    }

    /// <summary>
    /// Status effect that carries one raven's perk stats. It also holds the tooltip text and the
    /// away deadline that Perks writes into it.
    /// </summary>
    internal class RavenPassive : SE_Stats
    {
        public string Text = "";
        public bool Munin;
        private int _shown = int.MinValue;
        private string _text = "";
        public float AwayUntil;
        public override string GetTooltipString()
        {
            // Power, satiety and passive details are read live each time the tooltip is built;
            // only the perk lines are fixed when the effect is created.
            return Text + "\nСила: " + Power.Current(Munin) + "/" + Mathf.RoundToInt(Power.MaxWorn(Munin))
                + Perks.Fullness(Trust.Worn(Munin))
                + Perks.Passives(Munin, true);
        }
        public override string GetIconText()
        {
            // Negative numbers encode the away countdown. Example: 4.2 s left rounds up to 5,
            // which gives -6, and -1 - (-6) turns back into 5 for Clock. Power values are zero or
            // positive, so the two ranges never overlap.
            int now = AwayUntil > Time.time ? -1 - Mathf.CeilToInt(AwayUntil - Time.time)
                : Power.Current(Munin);
            // The markup string is rebuilt only when the shown number changes. _shown starts at
            // int.MinValue so the first call always builds it.
            if (now == _shown) return _text;
            _shown = now;
            _text = now < 0 ? "<size=150%><b><color=#FF5A5A>" + RavenAbilities.Clock(-1 - now) + "</color></b></size>"
                : "<size=150%><b><color=" + (Munin ? "#FF6A4D" : "#7FD0FF") + ">" + now + "</color></b></size>";
            return _text;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Skills), "RaiseSkill")]
    [HarmonyLib.HarmonyBefore(new string[] { "treextr.pathofvalheiman" })]
    internal static class RavenSkillGainPatch
    {
        private static System.Reflection.FieldInfo _flag;
        private static bool _looked;
        // Looks up the other plugin's setting by reflection once and caches the field. The type
        // name and setting name are the strings used in the lookup below. A missing type or field
        // leaves _flag null, which means false from then on.
        private static bool PovTakesOver()
        {
            if (!_looked)
            {
                _looked = true;
                System.Type t = HarmonyLib.AccessTools.TypeByName("PassiveTree.Plugin");
                _flag = t != null ? HarmonyLib.AccessTools.Field(t, "DisableVanillaSkills") : null;
            }
            var e = _flag != null ? _flag.GetValue(null) as BepInEx.Configuration.ConfigEntry<bool> : null;
            return e != null && e.Value;
        }
        // Acts only on the local player's own Skills and only while that setting is on. It
        // multiplies the gain factor by every RavenPassive's skill-raise modifier, starting from
        // 1.
        private static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            Player p = Player.m_localPlayer;
            if (__instance == null || p == null || !ReferenceEquals(__instance, p.GetSkills()) || !PovTakesOver()) return;
            float mult = 1f;
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
                if (se is RavenPassive) se.ModifyRaiseSkill(skillType, ref mult);
            factor *= mult;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
    internal static class RavenEffectNameColourPatch
    {
        static readonly System.Reflection.FieldInfo List = HarmonyLib.AccessTools.Field(typeof(Hud), "m_statusEffects");
        /// <summary>
        /// Turns on rich text for every HUD status-effect label so the colour tags in the raven
        /// effect names render instead of showing as raw text.
        /// </summary>
        static void Postfix(Hud __instance)
        {
            var list = List != null ? List.GetValue(__instance) as System.Collections.Generic.List<RectTransform> : null;
            if (list == null) return;
            foreach (RectTransform r in list)
            {
                if (r == null) continue;
                TMPro.TMP_Text t = r.GetComponentInChildren<TMPro.TMP_Text>();
                if (t != null && !t.richText) t.richText = true;
            }
        }
    }
}
