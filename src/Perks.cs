/*
 * Gives each raven item one bonus and one burden perk, stored as id=value strings in the item's
 * custom data, and turns them into player effects and text. Roll, Mend, Reroll and SetExact write
 * those entries by picking from fixed pools for each raven. Read parses them back against the same
 * pools, so Luck, Describe, Lines, Short and BonusLine all need the stored ids to stay in those
 * arrays. Sync runs the per-player pass: it rolls or repairs every raven it finds, then Apply
 * rebuilds one passive status effect per worn raven and Refresh rebuilds the Live table that Of
 * and Has expose. The Applied cache links Apply and Refresh, and Forget clears it to force both to
 * rebuild.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace WeldaVex
{
    internal static class Perks
    {
        /// <summary>
        /// Custom-data key for the bonus half; its value has the form id=value, for example
        /// carry=45.
        /// </summary>
        private const string BonusKey = "RavenWatch_bonus";
        /// <summary>
        /// Custom-data key for the burden half, in the same id=value form.
        /// </summary>
        private const string MinusKey = "RavenWatch_minus";

        /// <summary>
        /// Each stat applier takes the status effect being built and the rolled value. Additive
        /// ones shift a modifier by v; multiplicative ones scale a multiplier by 1+v or 1−v. Apply
        /// runs the bonus applier and then the burden applier on one instance, so both can touch
        /// the same effect.
        /// </summary>
        static void RaiseAllSkills(SE_Stats s, float v)
        {
            // Targets every skill, then adds v to the existing raise modifier, so a 0.09 roll adds
            // 0.09 to whatever is already there.
            s.m_raiseSkill = Skills.SkillType.All;
            s.m_raiseSkillModifier = s.m_raiseSkillModifier + v;
        }
        static void MoreStealth(SE_Stats s, float v) { s.m_stealthModifier = s.m_stealthModifier + v; }
        static void LessRunStamina(SE_Stats s, float v) { s.m_runStaminaDrainModifier = s.m_runStaminaDrainModifier - v; }
        static void MoreCarry(SE_Stats s, float v) { s.m_addMaxCarryWeight = s.m_addMaxCarryWeight + v; }
        static void LessFallDamage(SE_Stats s, float v) { s.m_fallDamageModifier = s.m_fallDamageModifier - v; }
        static void FasterSwim(SE_Stats s, float v) { s.m_swimSpeedModifier = s.m_swimSpeedModifier + v; }
        static void LessJumpStamina(SE_Stats s, float v) { s.m_jumpStaminaUseModifier = s.m_jumpStaminaUseModifier - v; }
        static void LessDodgeStamina(SE_Stats s, float v) { s.m_dodgeStaminaUseModifier = s.m_dodgeStaminaUseModifier - v; }
        /// <summary>
        /// Multiplies rather than adds: a 0.15 roll turns the current multiplier into ×1.15 of
        /// itself.
        /// </summary>
        static void MoreEitrRegen(SE_Stats s, float v) { s.m_eitrRegenMultiplier = s.m_eitrRegenMultiplier * (1f + v); }
        static void MoreNoise(SE_Stats s, float v) { s.m_noiseModifier = s.m_noiseModifier + v; }
        /// <summary>
        /// A 0.10 roll leaves stamina regeneration at ×0.9 of its current multiplier.
        /// </summary>
        static void LessStaminaRegen(SE_Stats s, float v) { s.m_staminaRegenMultiplier = s.m_staminaRegenMultiplier * (1f - v); }
        static void LessDamage(SE_Stats s, float v)
        {
            // Damage is scaled for all attack skills; a 0.05 roll multiplies the damage modifier
            // by 0.95.
            s.m_modifyAttackSkill = Skills.SkillType.All;
            s.m_damageModifier = s.m_damageModifier * (1f - v);
        }
        static void LessSpeed(SE_Stats s, float v) { s.m_speedModifier = s.m_speedModifier - v; }
        static void MoreDamage(SE_Stats s, float v)
        {
            s.m_modifyAttackSkill = Skills.SkillType.All;
            s.m_damageModifier = s.m_damageModifier * (1f + v);
        }
        static void LessAttackStamina(SE_Stats s, float v) { s.m_attackStaminaUseModifier = s.m_attackStaminaUseModifier - v; }
        static void LessBlockStamina(SE_Stats s, float v) { s.m_blockStaminaUseModifier = s.m_blockStaminaUseModifier - v; }
        /// <summary>
        /// Writes the same dodge stamina field as LessDodgeStamina; Munin's dodgestam perk uses
        /// this one, Hugin's uses the other.
        /// </summary>
        static void LessDashStamina(SE_Stats s, float v) { s.m_dodgeStaminaUseModifier = s.m_dodgeStaminaUseModifier - v; }
        static void MoreHealthRegen(SE_Stats s, float v) { s.m_healthRegenMultiplier = s.m_healthRegenMultiplier * (1f + v); }
        static void LessHealthRegen(SE_Stats s, float v) { s.m_healthRegenMultiplier = s.m_healthRegenMultiplier * (1f - v); }
        static void LessCarry(SE_Stats s, float v) { s.m_addMaxCarryWeight = s.m_addMaxCarryWeight - v; }
        static void MuninNoise(SE_Stats s, float v) { s.m_noiseModifier = s.m_noiseModifier + v; }

        /// <summary>
        /// One pool entry. Id is what gets stored and matched, and Stat is the clash key that keeps
        /// a bonus and a burden off the same stat. Text is a format string with one {0}, and
        /// Min..Max is the roll range. Percent means the value is a fraction shown ×100. Apply may
        /// be null when the perk acts only through Of and Has.
        /// </summary>
        sealed class Perk
        {
            public string Id, Stat, Text; public float Min, Max; public bool Percent, Gold;
            public Action<SE_Stats, float> Apply;

            public Perk(string id, string stat, string text, float min, float max, bool percent, Action<SE_Stats, float> apply)
            { Id = id; Stat = stat; Text = text; Min = min; Max = max; Percent = percent; Apply = apply; }
        }

        /// <summary>
        /// Builds a perk with no stat applier; its effect can only be read by id from the Live
        /// table through Of and Has.
        /// </summary>
        private static Perk Own(string id, string stat, string text, float min, float max, bool percent)
        { return new Perk(id, stat, text, min, max, percent, null); }

        /// <summary>
        /// Gold perks use their id as their stat, so they never clash with a burden. Their range is
        /// fixed at 1..1, so the rolled value is always 1.
        /// </summary>
        private static Perk Gold(string id, string text, Action<SE_Stats, float> apply)
        { return new Perk(id, id, text, 1f, 1f, false, apply) { Gold = true }; }

        /// <summary>
        /// Chance on each Roll that the bonus comes from the gold pool instead of the ordinary one;
        /// 0.10 means about one roll in ten.
        /// </summary>
        internal static float GoldChance = 0.10f;
        /// <summary>
        /// Hugin's ordinary bonuses. Percent entries hold fractions, so 0.05..0.15 is shown as
        /// 5–15, while carry rolls whole units from 25 to 75.
        /// </summary>
        private static readonly Perk[] HuginBonus = new Perk[]
        {
            new Perk("skill","skill",Lang.K("+{0}% до прокачки всіх навичок"),0.05f,0.15f,true, RaiseAllSkills),
            new Perk("stealth","stealth",Lang.K("+{0}% до скритності"),0.10f,0.25f,true, MoreStealth),
            new Perk("runstam","runstam",Lang.K("−{0}% витривалості на біг"),0.05f,0.15f,true, LessRunStamina),
            new Perk("carry","carry",Lang.K("+{0} до вантажопідйомності"),25f,75f,false, MoreCarry),
            new Perk("fall","fall",Lang.K("−{0}% шкоди від падіння"),0.20f,0.50f,true, LessFallDamage),
            new Perk("swim","swim",Lang.K("+{0}% до швидкості плавання"),0.10f,0.20f,true, FasterSwim),
            new Perk("jumpstam","jumpstam",Lang.K("−{0}% витривалості на стрибки"),0.10f,0.20f,true, LessJumpStamina),
            new Perk("dodgestam","dodgestam",Lang.K("−{0}% витривалості на перекат"),0.10f,0.20f,true, LessDodgeStamina),
            new Perk("eitr","eitr",Lang.K("+{0}% до відновлення ейтру"),0.05f,0.15f,true, MoreEitrRegen),
            Own("farsight","explore",Lang.K("Зіркий: карта відкривається на {0}% ширше"),0.30f,0.60f,true),
            Own("wander","rested",Lang.K("Мандрівник: «Відпочинок» триває на {0}% довше"),0.10f,0.20f,true),
            Own("picker","pickup",Lang.K("Підбирач: автопідбір на {0}% ширший"),0.50f,1.00f,true),
            Own("sweet","food",Lang.K("Ласун: їжа діє на {0}% довше"),0.05f,0.10f,true),
            Own("sniff","sniff",Lang.K("Нюх на скарби: чує нерозкриті скрині до {0} м"),15f,25f,false),
            Own("whisper","raid",Lang.K("Шепіт вітру: під час набігу показує на мапі нападників до {0} м"),50f,70f,false),
            Own("tongue","trade",Lang.K("Язикатий: у торговців на {0}% дешевше"),0.05f,0.10f,true),
            Own("sailor","sail",Lang.K("Мореплавець: під вітрилом корабель на {0}% швидший"),0.05f,0.10f,true),
        };
        /// <summary>
        /// Hugin's burdens. noise and chatter share the noise stat, so NoMinusStat excludes both of
        /// them together.
        /// </summary>
        private static readonly Perk[] HuginMinus = new Perk[]
        {
            new Perk("noise","noise",Lang.K("+{0}% шуму: вороги чують тебе далі"),0.10f,0.25f,true, MoreNoise),
            new Perk("stamregen","stamregen",Lang.K("−{0}% відновлення витривалості"),0.05f,0.10f,true, LessStaminaRegen),
            new Perk("weak","damage",Lang.K("−{0}% шкоди"),0.03f,0.08f,true, LessDamage),
            new Perk("slow","speed",Lang.K("−{0}% швидкості"),0.02f,0.05f,true, LessSpeed),
            Own("chatter","noise",Lang.K("Балакун: раз на 20–30 хв бовкне вголос, і вороги до {0} м тебе помітять"),15f,25f,false),
            Own("sleepy","rested",Lang.K("Сонливий: «Відпочинок» на {0}% коротший"),0.10f,0.15f,true),
            Own("seasick","seasick",Lang.K("Морська хвороба: на кораблі витривалість відновлюється на {0}% повільніше"),0.20f,0.30f,true),
        };
        /// <summary>
        /// Hugin's gold bonuses. Only g_eye has an applier, and it adds a flat 0.30 stealth
        /// whatever the rolled value.
        /// </summary>
        private static readonly Perk[] HuginGold = new Perk[]
        {
            Gold("g_eye",Lang.K("Око Одіна: +30% до скритності, а карта відкривається вдвічі ширше"),
                delegate(SE_Stats s,float v){ s.m_stealthModifier = s.m_stealthModifier + 0.30f; }),
            Gold("g_trail",Lang.K("Слід Хугіна: «Відпочинок» триває на 30% довше, автопідбір удвічі ширший"),null),
            Gold("g_whisper",Lang.K("Шепіт Одіна: під час набігу всі нападники до 150 м — на мапі, а Хугін каже, звідки вони йдуть"),null),
        };
        /// <summary>
        /// Munin's ordinary bonuses. hpregen and revenge share their stats with the burdens
        /// hpregen- and gloat, so Pick never pairs them.
        /// </summary>
        private static readonly Perk[] MuninBonus = new Perk[]
        {
            new Perk("damage","damage",Lang.K("+{0}% шкоди"),0.03f,0.08f,true, MoreDamage),
            new Perk("attackstam","attackstam",Lang.K("−{0}% витривалості на удари"),0.05f,0.15f,true, LessAttackStamina),
            new Perk("blockstam","blockstam",Lang.K("−{0}% витривалості на блок"),0.05f,0.15f,true, LessBlockStamina),
            new Perk("dodgestam","dodgestam",Lang.K("−{0}% витривалості на ривок"),0.10f,0.20f,true, LessDashStamina),
            new Perk("hpregen","hpregen",Lang.K("+{0}% до відновлення здоров'я"),0.05f,0.15f,true, MoreHealthRegen),
            Own("grudge","grudge",Lang.K("Злопам'ятний: +{0}% шкоди тим, хто вбив тебе останнім"),0.10f,0.15f,true),
            Own("hunter","trophy",Lang.K("Мисливець: трофеї з твоїх убитих падають на {0}% частіше"),0.10f,0.20f,true),
            Own("bloodthirst","killheal",Lang.K("Кровожер: кожне вбивство лікує на {0} здоров'я (бос — на 25)"),2f,4f,false),
            Own("scav","loot",Lang.K("Стерв'ятник: {0}% шанс на зайву здобич з твого вбитого"),0.08f,0.12f,true),
            Own("revenge","deathdmg",Lang.K("Месник: 10 хв після смерті +{0}% шкоди"),0.10f,0.15f,true),
            Own("finisher","finisher",Lang.K("Добивайло: +{0}% шкоди по ворогах, у яких лишилось ≤30% здоров'я"),0.08f,0.12f,true),
            Own("bodymem","skillloss",Lang.K("Пам'ять тіла: після смерті навички падають на {0}% менше"),0.25f,0.50f,true),
            Own("grave","corpserun",Lang.K("До могили: після смерті бігаєш на {0}% швидше, поки не забереш речі"),0.08f,0.12f,true),
        };
        /// <summary>
        /// Munin's burdens. The ids hpregen- and carry- differ from their stat names. bored has Min
        /// equal to Max, so it always rolls 0.05 and Ranges prints a single 5.
        /// </summary>
        private static readonly Perk[] MuninMinus = new Perk[]
        {
            new Perk("hpregen-","hpregen",Lang.K("−{0}% відновлення здоров'я: Мунін виїдає нерви"),0.05f,0.15f,true, LessHealthRegen),
            new Perk("noise","noise",Lang.K("+{0}% шуму: Мунін лається на весь ліс"),0.10f,0.25f,true, MuninNoise),
            new Perk("carry-","carry",Lang.K("−{0} вантажопідйомності"),25f,50f,false, LessCarry),
            Own("gloat","deathdmg",Lang.K("Зловтішний: 5 хв після смерті −{0}% шкоди"),0.05f,0.08f,true),
            Own("bored","bored",Lang.K("Занудьгував: пів години без убивств — −{0}% шкоди, поки когось не вб'єш"),0.05f,0.05f,true),
            Own("glutton","food",Lang.K("Ненажера: їжа діє на {0}% коротше"),0.05f,0.10f,true),
            Own("boor","trade",Lang.K("Хамло: у торговців на {0}% дорожче"),0.05f,0.10f,true),
        };
        /// <summary>
        /// Munin's gold bonuses. None has a stat applier, so their effects come only from code that
        /// checks Of or Has.
        /// </summary>
        private static readonly Perk[] MuninGold = new Perk[]
        {
            Gold("g_memory",Lang.K("Пам'ять Одіна: +25% шкоди трьом останнім видам, що тебе вбили"),null),
            Gold("g_feast",Lang.K("Кривава учта: кожне вбивство — +10 здоров'я і +10 витривалості"),null),
            Gold("g_deathless",Lang.K("Безсмертна пам'ять: після смерті навички падають на 75% менше"),null),
        };

        /// <summary>
        /// Selects a pool by raven: true picks Munin, false picks Hugin.
        /// </summary>
        private static Perk[] Bonuses(bool munin) { return munin ? MuninBonus : HuginBonus; }
        private static Perk[] Minuses(bool munin) { return munin ? MuninMinus : HuginMinus; }
        private static Perk[] Golds(bool munin) { return munin ? MuninGold : HuginGold; }

        /// <summary>
        /// Lazily built arrays holding the ordinary bonuses followed by the golds, slot 0 for Hugin
        /// and 1 for Munin. Reads must use these because a stored bonus may be gold.
        /// </summary>
        private static readonly Perk[][] AllB = new Perk[2][];
        private static Perk[] AllBonuses(bool munin)
        {
            // The first call for each raven copies the ordinary bonuses and then the golds into
            // one array and caches it. Later calls return the cached array, so the pools must not
            // change after that.
            int k = munin ? 1 : 0;
            if (AllB[k] != null) return AllB[k];
            Perk[] b = Bonuses(munin), g = Golds(munin);
            Perk[] a = new Perk[b.Length + g.Length];
            b.CopyTo(a, 0); g.CopyTo(a, b.Length);
            return AllB[k] = a;
        }

        /// <summary>
        /// One shared generator for Pick, Roll's gold check and RollValue.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// True only when both keys exist, whatever their contents; Mend deals with entries that
        /// exist but do not parse.
        /// </summary>
        internal static bool Rolled(ItemDrop.ItemData item)
        {
            return item.m_customData != null && item.m_customData.ContainsKey("RavenWatch_bonus")
                && item.m_customData.ContainsKey("RavenWatch_minus");
        }

        /// <summary>
        /// The gold check comes first. The burden is then picked excluding the bonus stat and, for
        /// a loud character, the noise stat, so a stat never ends up both boosted and burdened.
        /// Norov.EnsureChar supplies the character whose known perk ids weigh double. Both keys are
        /// overwritten, so calling this again replaces an earlier roll.
        /// </summary>
        internal static void Roll(ItemDrop.ItemData item, bool munin)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();

            Norov.Character nv = Norov.EnsureChar(item, munin);
            Perk bonus = Pick(Rng.NextDouble() < GoldChance ? Golds(munin) : Bonuses(munin), null, null, nv);
            Perk minus = Pick(Minuses(munin), bonus.Stat, NoMinusStat(item), nv);

            // Values use the round-trip format with invariant culture, so Read can parse them
            // under any locale.
            item.m_customData["RavenWatch_bonus"] = bonus.Id + "=" +
                RollValue(bonus).ToString("R", CultureInfo.InvariantCulture);
            item.m_customData["RavenWatch_minus"] = minus.Id + "=" +
                RollValue(minus).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks only at the stored bonus id; a missing key yields an empty id and so false.
        /// </summary>
        internal static bool Golden(ItemDrop.ItemData item)
        {
            string id = Id(item, "RavenWatch_bonus");
            return id.StartsWith("g_");
        }
        /// <summary>
        /// Scores a roll as the bonus's position in its range minus the burden's position in its
        /// range, which gives −1 to 1; gold returns 2. Example: carry 50 in 25..75 gives 0.5 and
        /// noise 0.25 in 0.10..0.25 gives 1, so Luck is −0.5. If either half can't be read, the
        /// result is 0.
        /// </summary>
        internal static float Luck(ItemDrop.ItemData item)
        {
            if (Golden(item)) return 2f;
            bool munin;
            // The return value is ignored; only the munin out value is used, to choose the pools.
            RavenItem.IsRaven(item, out munin);
            Perk bonus, minus; float bv, mv;
            if (!Read(item, "RavenWatch_bonus", AllBonuses(munin), out bonus, out bv)) return 0f;
            if (!Read(item, "RavenWatch_minus", Minuses(munin), out minus, out mv)) return 0f;
            return Share(bonus, bv) - Share(minus, mv);
        }
        private static float Share(Perk p, float v)
        {
            // A perk with a fixed range has no position, so it counts as the middle, 0.5. The
            // clamp keeps any value outside Min..Max within 0..1.
            return p.Max - p.Min > 1e-5f ? Mathf.Clamp01((v - p.Min) / (p.Max - p.Min)) : 0.5f;
        }

        /// <summary>
        /// Rolls up to 12 times until both the bonus id and the burden id differ from the ones that
        /// were there; if that never happens, the twelfth roll stays. A missing old half counts as
        /// an empty id, so any roll differs from it.
        /// </summary>
        internal static void Reroll(ItemDrop.ItemData item, bool munin)
        {
            string b = Id(item, "RavenWatch_bonus"), m = Id(item, "RavenWatch_minus");
            for (int i = 0; i < 12; i++)
            {
                Roll(item, munin);
                if (Id(item, "RavenWatch_bonus") != b && Id(item, "RavenWatch_minus") != m) break;
            }
        }

        /// <summary>
        /// Returns the text before the first '=', or the whole value if it has none. Returns an
        /// empty string when the item, its data or the key is missing.
        /// </summary>
        private static string Id(ItemDrop.ItemData item, string key)
        {
            string v;
            if (item == null || item.m_customData == null
                || !item.m_customData.TryGetValue(key, out v)) return "";
            int eq = v.IndexOf('=');
            return eq < 0 ? v : v.Substring(0, eq);
        }

        /// <summary>
        /// Weighted draw. Entries on either excluded stat are skipped, each remaining entry weighs
        /// 1 or 2, and r falls in [0,total). Example: three candidates weighing 1, 2 and 1 give a
        /// total of 4. With r = 2.5 the first leaves 1.5 and the second leaves −0.5, so the second
        /// is chosen. A null exclusion matches no pool stat.
        /// </summary>
        private static Perk Pick(Perk[] pool, string notStat, string notStat2, Norov.Character c)
        {
            List<Perk> cands = new List<Perk>(); float total = 0f;
            foreach (Perk p in pool)
            {
                if (p.Stat == notStat || p.Stat == notStat2) continue;
                cands.Add(p); total += Weight(p, c);
            }
            float r = (float)Rng.NextDouble() * total;
            foreach (Perk p in cands)
            {
                r -= Weight(p, c);
                if (r <= 0f) return p;
            }
            // Reached only when float rounding leaves r slightly above zero after the last
            // subtraction; the last candidate is returned then.
            return cands[cands.Count - 1];
        }

        // Звички: уже звичне — вдвічі частіше.
        private static float Weight(Perk p, Norov.Character c)
        {
            // A null character leaves every weight at 1. Ids are matched against c.Perks by exact
            // string.
            return c != null && Array.IndexOf(c.Perks, p.Id) >= 0 ? 2f : 1f;
        }

        /// <summary>
        /// Returns the extra stat to keep off burdens: noise when the item's character has the loud
        /// quirk, otherwise null, which excludes nothing.
        /// </summary>
        private static string NoMinusStat(ItemDrop.ItemData item)
        {
            if (!Norov.HasQuirk(item, "loud")) return null;
            return "noise";
        }

        /// <summary>
        /// Tests the raw stored text instead of parsing it, so a burden written as noise= or
        /// chatter= counts even if its value would not parse.
        /// </summary>
        internal static bool NoiseBurden(ItemDrop.ItemData item)
        {
            string m;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue("RavenWatch_minus", out m)
                && (m.StartsWith("noise=") || m.StartsWith("chatter="));
        }

        /// <summary>
        /// Repairs an item whose bonus or burden is missing or can't be read by rolling only the
        /// broken half. The readable half is kept, and the stat clash rule still holds. Returns
        /// true when it wrote something, which tells Sync to save a backup. A repaired bonus comes
        /// from the ordinary pool only, never gold.
        /// </summary>
        private static bool Mend(ItemDrop.ItemData item, bool munin)
        {
            Perk bonus, minus; float bv, mv;
            bool hasB = Read(item, "RavenWatch_bonus", AllBonuses(munin), out bonus, out bv);
            bool hasM = Read(item, "RavenWatch_minus", Minuses(munin), out minus, out mv);
            if (hasB && hasM) return false;
            Norov.Character nv = Norov.CharOf(item);
            if (!hasB)
            {
                bonus = Pick(Bonuses(munin), hasM ? minus.Stat : null, null, nv);
                item.m_customData["RavenWatch_bonus"] = bonus.Id + "=" +
                    RollValue(bonus).ToString("R", CultureInfo.InvariantCulture);
            }
            if (!hasM)
            {
                // When both halves were broken, bonus here is the one just picked above, so the
                // new burden still avoids its stat.
                minus = Pick(Minuses(munin), bonus.Stat, NoMinusStat(item), nv);
                item.m_customData["RavenWatch_minus"] = minus.Id + "=" +
                    RollValue(minus).ToString("R", CultureInfo.InvariantCulture);
            }
            return true;
        }

        /// <summary>
        /// Picks a uniform value in Min..Max and rounds it: percent perks to hundredths, others to
        /// whole numbers. Example: 0.05..0.15 with a draw of 0.37 gives 0.087, stored as 0.09;
        /// carry 25..75 with a draw of 0.4 gives 45.
        /// </summary>
        private static float RollValue(Perk p)
        {
            float v = p.Min + (float)Rng.NextDouble() * (p.Max - p.Min);
            return p.Percent ? Mathf.Round(v * 100f) / 100f : Mathf.Round(v);
        }

        /// <summary>
        /// Parses one id=value entry and finds the id in the given pool. It fails on a missing key,
        /// an empty id, a value that does not parse, or an id not in the pool, such as a gold id
        /// read against an ordinary pool. The outputs are reset first, so a failed call leaves null
        /// and 0.
        /// </summary>
        private static bool Read(ItemDrop.ItemData item, string key, Perk[] pool, out Perk perk, out float value)
        {
            perk = null; value = 0f;
            string s;
            if (item.m_customData == null || !item.m_customData.TryGetValue(key, out s)) return false;
            int eq = s.IndexOf('=');
            if (eq <= 0 || !float.TryParse(s.Substring(eq + 1), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value)) return false;
            string id = s.Substring(0, eq);
            foreach (Perk p in pool)
                if (p.Id == id) { perk = p; return true; }
            return false;
        }

        /// <summary>
        /// Fills the perk text with a whole number: percent values are shown ×100, so 0.09 prints
        /// 9, and other values are rounded as they are.
        /// </summary>
        private static string Line(Perk p, float v)
        {
            return string.Format(Lang.T(p.Text), p.Percent ? Mathf.RoundToInt(v * 100f) : Mathf.RoundToInt(v));
        }

        /// <summary>
        /// Lists every pool for both ravens, with bonuses, golds and burdens in separate colours.
        /// </summary>
        internal static string Catalog()
        {
            return Lang.F(
                "<b>Хугін</b>\n<color=#7CFC7C>{0}</color>\n<color=#E6C77C>{1}</color>\n<color=#FF6B6B>{2}</color>" +
                "\n\n<b>Мунін</b>\n<color=#7CFC7C>{3}</color>\n<color=#E6C77C>{4}</color>\n<color=#FF6B6B>{5}</color>",
                Ranges(HuginBonus), Ranges(HuginGold), Ranges(HuginMinus),
                Ranges(MuninBonus), Ranges(MuninGold), Ranges(MuninMinus));
        }
        /// <summary>
        /// Gold entries show their text with a star and no range. Others show Min–Max, or a single
        /// number when both ends round to the same value, as bored does with 5.
        /// </summary>
        private static string Ranges(Perk[] pool)
        {
            List<string> lines = new List<string>();
            foreach (Perk p in pool)
            {
                if (p.Gold) { lines.Add("★ " + Lang.T(p.Text)); continue; }
                string a = p.Percent ? Mathf.RoundToInt(p.Min * 100f).ToString() : Mathf.RoundToInt(p.Min).ToString();
                string b = p.Percent ? Mathf.RoundToInt(p.Max * 100f).ToString() : Mathf.RoundToInt(p.Max).ToString();
                lines.Add("• " + string.Format(Lang.T(p.Text), a == b ? a : a + "–" + b));
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Lists the ids that SetExact accepts, grouped the same way as Catalog.
        /// </summary>
        internal static string ListIds()
        {
            return Lang.F("Хугін, блага: {0}\nХугін, золоті: {1}\nХугін, тягарі: {2}\nМунін, блага: {3}\nМунін, золоті: {4}\nМунін, тягарі: {5}",
                Ids(HuginBonus), Ids(HuginGold), Ids(HuginMinus), Ids(MuninBonus), Ids(MuninGold), Ids(MuninMinus));
        }
        private static string Ids(Perk[] pool)
        {
            List<string> ids = new List<string>();
            foreach (Perk p in pool) ids.Add(p.Id);
            return string.Join(", ", ids.ToArray());
        }

        /// <summary>
        /// Sets a chosen pair and rolls fresh values within their ranges; gold bonuses are allowed
        /// here. Returns a localized message for an unknown id or a same-stat pair, leaving the
        /// item untouched, and returns null on success.
        /// </summary>
        internal static string SetExact(ItemDrop.ItemData item, bool munin, string bonusId, string minusId)
        {
            Perk bonus = Array.Find(AllBonuses(munin), delegate(Perk x) { return x.Id == bonusId; });
            Perk minus = Array.Find(Minuses(munin), delegate(Perk x) { return x.Id == minusId; });
            if (bonus == null || minus == null)
                return Lang.T("Немає такого блага чи тягаря. Список: raven perks");
            if (bonus.Stat == minus.Stat)
                return Lang.T("Благо й тягар на одну характеристику — так не можна.");
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData["RavenWatch_bonus"] = bonus.Id + "=" +
                RollValue(bonus).ToString("R", CultureInfo.InvariantCulture);
            item.m_customData["RavenWatch_minus"] = minus.Id + "=" +
                RollValue(minus).ToString("R", CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>
        /// Tooltip text for both halves, or an empty string when either half can't be read.
        /// </summary>
        internal static string Describe(ItemDrop.ItemData item)
        {
            bool munin;
            RavenItem.IsRaven(item, out munin);
            Perk bonus, minus; float bv, mv;
            bool hb = Read(item, "RavenWatch_bonus", AllBonuses(munin), out bonus, out bv);
            bool hm = Read(item, "RavenWatch_minus", Minuses(munin), out minus, out mv);
            if (!hb || !hm) return "";
            return Lang.F("\n\n<color=#7CFC7C>Благо: {0}</color>\n<color=#FF6B6B>Тягар: {1}</color>",
                Line(bonus, bv), Line(minus, mv));
        }

        /// <summary>
        /// Succeeds only for a raven item with both halves readable; on failure both outputs stay
        /// null.
        /// </summary>
        internal static bool Lines(ItemDrop.ItemData item, out string bonus, out string minus)
        {
            bonus = minus = null;
            bool munin;
            if (item == null || !RavenItem.IsRaven(item, out munin)) return false;
            Perk b, m; float bv, mv;
            if (!Read(item, "RavenWatch_bonus", AllBonuses(munin), out b, out bv)) return false;
            if (!Read(item, "RavenWatch_minus", Minuses(munin), out m, out mv)) return false;
            bonus = Line(b, bv); minus = Line(m, mv); return true;
        }

        /// <summary>
        /// One-line summary of both halves; empty when either one fails to read.
        /// </summary>
        internal static string Short(ItemDrop.ItemData item)
        {
            bool munin;
            RavenItem.IsRaven(item, out munin);
            Perk bonus, minus; float bv, mv;
            if (!Read(item, "RavenWatch_bonus", AllBonuses(munin), out bonus, out bv)) return "";
            if (!Read(item, "RavenWatch_minus", Minuses(munin), out minus, out mv)) return "";
            return Lang.F("благо {0}, тягар {1}", Line(bonus, bv), Line(minus, mv));
        }

        /// <summary>
        /// The raven's name followed by its current whereabouts word for the local player.
        /// </summary>
        internal static string ShoulderLine(bool munin)
        { return (munin ? Lang.T("Мунін") : Lang.T("Хугін")) + " " + FlightWord(Player.m_localPlayer, munin); }

        /// <summary>
        /// Falls back to the on-shoulder word when OffWord returns null.
        /// </summary>
        internal static string FlightWord(Player p, bool munin)
        {
            string wildOff = OffWord(p, munin);
            if (wildOff != null) return wildOff;
            return Lang.T("на плечі");
        }

        /// <summary>
        /// Checks states in a fixed priority order and returns the first match, so an attack hides
        /// an active order and an order hides a world visit. Some checks apply to only one raven,
        /// as the munin tests show. Order and outing codes are matched by value, and any other
        /// nonzero code gets a general flight or walk word. Shoulder.AirWord has the last say.
        /// </summary>
        internal static string OffWord(Player p, bool munin)
        {
            if (Strike.Busy(p, munin)) return Lang.T("в атаці");
            if (!munin && Decoy.Mine()) return Lang.T("дражнить ворога");
            int ob0 = Orders.Of(p, munin);
            if (ob0 == 1) return Lang.T("летить поруч");
            if (ob0 == 2) return Lang.T("кружляє");
            if (ob0 == 3) return Lang.T("облітає");
            if (ob0 == 14) return Lang.T("у догонялках");
            if (ob0 != 0) return Lang.T("в польоті");
            string roam = WorldVisit.Word(munin);
            if (roam != null) return roam;
            int ob1 = Outing.Of(p, munin);
            if (ob1 == 7) return Lang.T("полює");
            if (ob1 == 8) return Lang.T("пірнає по рибу");
            if (ob1 != 0) return Lang.T("гуляє");
            if (!munin && RavenSkills.Scouting()) return Lang.T("на розвідці");
            if (!munin && Dome.Mine()) return Lang.T("над куполом");
            if (munin && Tame.Mine()) return Lang.T("приборкує звіра");
            if (Whirl.On()) return Lang.T("у вихорі");
            if (Load.On()) return Lang.T("несе ношу");
            if (ClearSky.Mine()) return Lang.T("розганяє хмари");
            return Shoulder.AirWord(p, munin);
        }

        /// <summary>
        /// Rewrites the display name of each raven's passive effect. The name starts with the away
        /// word or the shoulder line, then adds the satiety zone in its colour, then a mood note.
        /// The mood reason is handed to the effect, and the name is assigned only when it changed.
        /// </summary>
        internal static void ShoulderName(Player p)
        {
            if (p == null) return;
            ItemDrop.ItemData wh, wm; RavenItem.Worn(p, out wh, out wm);
            foreach (bool munin in new bool[] { false, true })
            {
                StatusEffect se = p.GetSEMan().GetStatusEffect(EffectName(munin).GetStableHashCode());
                if (se == null) continue;
                ItemDrop.ItemData w = munin ? wm : wh;
                string left = w != null && Trust.Away(w) ? (munin ? Lang.T("Мунін") : Lang.T("Хугін")) + " " + Trust.AwayWord(munin, w) : ShoulderLine(munin);
                string disp = left;
                // The zone tag appears only for a raven that is present, active and not a stranger
                // to this player, and never in zone 3.
                if (w != null && !Trust.Away(w) && Trust.Active(w) && !Trust.Stranger(w, p) && Satiety.Zone(w) != 3)
                    disp = left + " <color=" + Satiety.ZoneHexOf(w) + ">(" + Satiety.ZoneWord(w) + ")</color>";
                string why;
                string mood = Quirks.Mood(p, munin, out why);
                if (mood != null) disp = disp + " <color=#FF8A65>· " + mood + "</color>";
                RavenPassive pa = se as RavenPassive;
                if (pa != null) pa.MoodWhy = why;
                if (se.m_name != disp) se.m_name = disp;
            }
        }

        /// <summary>
        /// Satiety line with a suffix chosen by zone: 4, 2, 1 and 0 each add one, and any other
        /// zone, 3 included, adds none. A null or inactive item gives an empty string.
        /// </summary>
        internal static string Fullness(ItemDrop.ItemData item)
        {
            if (item == null || !Trust.Active(item)) return "";
            int z = Satiety.Zone(item);
            string price = z == 4 ? Lang.T(" — лінивий, удар слабший") : z == 2 ? Lang.T(" — нагодуй (J → «Погодувати» чи книга)") : z == 1 ? Lang.T(" — дари дорожчі, сила не йде, краде") : z == 0 ? Lang.T(" — дари дорожчі, довіра тане, краде") : "";
            return Lang.F("\nСитість: {0}{1}", Satiety.Scale(item), price);
        }

        /// <summary>
        /// Items already passed to Mend. The set is emptied once it holds more than 32, after which
        /// items can be mended again.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> Checked = new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// Scratch list, cleared and refilled at the start of each Sync.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> _all = new List<ItemDrop.ItemData>(8);
        /// <summary>
        /// The last state string applied for each raven, slot 0 Hugin and 1 Munin; Apply compares
        /// against it to skip rebuilding the effect.
        /// </summary>
        private static readonly string[] Applied = new string[2];

        /// <summary>
        /// Perk id to rolled value for the active worn ravens; Refresh fills it through Take, and
        /// Of and Has read it.
        /// </summary>
        private static readonly Dictionary<string, float> Live = new Dictionary<string, float>();
        /// <summary>
        /// The Applied values seen at the last Refresh. The starting value "?" differs from any
        /// Applied value, so the first Refresh always rebuilds Live.
        /// </summary>
        private static string _live0 = "?";
        private static string _live1 = "?";
        /// <summary>
        /// Returns 0 for a perk that is not active; callers that must tell absence from a value of
        /// 0 use Has.
        /// </summary>
        internal static float Of(string id) { float v; return Live.TryGetValue(id, out v) ? v : 0f; }
        internal static bool Has(string id) { return Live.ContainsKey(id); }

        /// <summary>
        /// Per-player pass over the inventory items plus the shelved ones, without duplicates. For
        /// each raven it records first ownership, rolls and sets up new items, mends a broken roll
        /// once, and makes sure a character exists. It then rebuilds the worn ravens' effects, the
        /// Live table and the display order. Apply must run before Refresh, because Refresh keys
        /// off the Applied strings that Apply sets.
        /// </summary>
        internal static void Sync(Player p)
        {
            _all.Clear();
            _all.AddRange(p.GetInventory().GetAllItems());
            foreach (ItemDrop.ItemData sh in RavenSeat.Shelved(p))
                if (!_all.Contains(sh)) _all.Add(sh);
            foreach (ItemDrop.ItemData item in _all)
            {
                bool munin;
                if (!RavenItem.IsRaven(item, out munin)) continue;
                if (!Trust.Stranger(item, p))
                {
                    // These player flags are only ever added, never removed, and only for ravens
                    // that are not strangers to this player.
                    if (!p.m_customData.ContainsKey("RavenWatch_hadRaven"))
                        p.m_customData["RavenWatch_hadRaven"] = "1";
                    string one = munin ? "RavenWatch_hadMunin" : "RavenWatch_hadHugin";
                    if (!p.m_customData.ContainsKey(one)) p.m_customData[one] = "1";
                }

                bool needRoll = !Rolled(item);
                // Wing.Ensure runs for every raven. A backup is saved only when it reports a
                // change on an item that was already rolled and is not a stranger's; new items are
                // handled below.
                if (Wing.Ensure(item, needRoll) && !needRoll && !Trust.Stranger(item, p)) Backup.Save(p, item);
                if (needRoll)
                {
                    Roll(item, munin);
                    if (Golden(item)) PerkFx.GoldRolled(p, munin, item);
                    Trust.InitNew(item);
                    if (!Trust.Active(item)) Guide.Queue(p, 1, 15f);
                    // Guide entry 1 is queued for any inactive new raven. Entry 33 is queued only
                    // when, in addition, the item has no own marker and the book has not been
                    // given yet.
                    if (!Trust.Active(item) && !item.m_customData.ContainsKey("RavenWatch_own") && !RavenBook.Given(p)) Guide.Queue(p, 33, 15f);
                }
                if (Checked.Count > 32) Checked.Clear();
                // Add returns false for an item already checked, so Mend and its backup run once
                // per item until the set is cleared.
                if (Checked.Add(item) && !Trust.Stranger(item, p) && Mend(item, munin)) Backup.Save(p, item);
                // Ще трапиться рідний — набере вдачу сам, без ходу-ритуалу
                if (!Norov.Rolled(item)) Norov.Ensure(p, item, munin);
            }
            ItemDrop.ItemData hugin, muninItem;
            RavenItem.Worn(p, out hugin, out muninItem);
            // Hugin is applied before Munin. Refresh then writes Munin's perks into Live after
            // Hugin's, so an id both share, such as noise, keeps Munin's value.
            Apply(p, false, hugin);
            Apply(p, true, muninItem);
            Refresh(hugin, muninItem);
            Wing.Publish(p, hugin, muninItem);
            // Спочатку — той, що на плечі, щоб обидва нагоди були на виду
            OnTop(p);
            Label(p, false, hugin);
            Label(p, true, muninItem);
        }

        /// <summary>
        /// Stores on the passive effect, if there is one, the absolute time the raven comes back,
        /// or 0 when it is not away.
        /// </summary>
        private static void Label(Player p, bool munin, ItemDrop.ItemData item)
        {
            RavenPassive se = p.GetSEMan().GetStatusEffect(EffectName(munin).GetStableHashCode()) as RavenPassive;
            if (se == null) return;
            bool away = item != null && Trust.Away(item);
            se.AwayUntil = away ? Time.time + Trust.AwayLeft(item) : 0f;
        }

        /// <summary>
        /// Moves Hugin's effect to index 0 and Munin's right after it in the live status effect
        /// list. An absent raven is skipped, so Munin takes index 0 when Hugin has no effect.
        /// </summary>
        private static void OnTop(Player p)
        {
            List<StatusEffect> list = p.GetSEMan().GetStatusEffects();
            int at = 0;
            foreach (bool munin in new bool[] { false, true })
            {
                int hash = EffectName(munin).GetStableHashCode();
                int i = list.FindIndex(delegate (StatusEffect se) { return se != null && se.NameHash() == hash; });
                if (i < 0) continue;
                if (i != at) { StatusEffect se = list[i]; list.RemoveAt(i); list.Insert(at, se); }
                at++;
            }
        }

        /// <summary>
        /// Clearing the cache makes the next Apply rebuild both effects, and through that the next
        /// Refresh rebuild Live.
        /// </summary>
        internal static void Forget()
        {
            Applied[0] = null;
            Applied[1] = null;
        }

        /// <summary>
        /// Rebuilds one raven's passive effect when its state changed or the effect went missing.
        /// The state joins both raw entries and the awake flag, so a new roll or a change in
        /// activity triggers a rebuild. An absent raven has a null state and only removes the
        /// effect. The cache is updated before the activity and read checks, so an inactive or
        /// unreadable raven isn't retried until its state changes.
        /// </summary>
        private static void Apply(Player p, bool munin, ItemDrop.ItemData item)
        {
            int k = munin ? 1 : 0;
            string bonus = null, minus = null;
            if (item != null && item.m_customData != null)
            {
                item.m_customData.TryGetValue("RavenWatch_bonus", out bonus);
                item.m_customData.TryGetValue("RavenWatch_minus", out minus);
            }
            // Заснулий — ні чара: ні благо, ні тягар
            string state = item != null ? bonus + "|" + minus + "|" + (Trust.Active(item) ? "awake" : "asleep") : null;

            SEMan se = p.GetSEMan();
            int hash = EffectName(munin).GetStableHashCode();
            // Example: an unchanged state with the effect still present returns here; an unchanged
            // state with the effect gone falls through and adds it again.
            if (state == Applied[k] && (state == null || se.HaveStatusEffect(hash))) return;
            if (se.HaveStatusEffect(hash)) se.RemoveStatusEffect(hash, true);
            Applied[k] = state;
            if (item == null || !Trust.Active(item)) return;

            Perk b, m; float bv, mv;
            if (!Read(item, "RavenWatch_bonus", AllBonuses(munin), out b, out bv)) return;
            if (!Read(item, "RavenWatch_minus", Minuses(munin), out m, out mv)) return;

            // The effect has no time limit (ttl 0), and the bonus applier runs before the burden
            // applier on the same instance.
            RavenPassive ef = ScriptableObject.CreateInstance<RavenPassive>();
            ef.name = EffectName(munin);
            ef.m_name = Perks.ShoulderLine(munin);
            ef.m_icon = RavenItem.Icon(munin);
            ef.m_ttl = 0f;
            if (b.Apply != null) b.Apply(ef, bv);
            if (m.Apply != null) m.Apply(ef, mv);
            ef.Munin = munin;
            // A gold bonus uses the gold colour in the effect text; others use green.
            ef.Text = Lang.F("<color={0}>Благо: {1}</color>\n<color=#FF6B6B>Тягар: {2}</color>",
                b.Gold ? "#E6C77C" : "#7CFC7C", Line(b, bv), Line(m, mv));
            se.AddStatusEffect(ef, true);
        }

        /// <summary>
        /// Returns early unless an Applied entry changed since the last call; otherwise it clears
        /// Live and refills it from the worn ravens.
        /// </summary>
        private static void Refresh(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            if (Applied[0] == _live0 && Applied[1] == _live1) return;
            _live0 = Applied[0]; _live1 = Applied[1];
            Live.Clear();
            Take(hugin, false);
            Take(munin, true);
        }

        /// <summary>
        /// Only active ravens contribute. Each readable half adds its id and value, so an
        /// unreadable half still leaves the other half in place.
        /// </summary>
        private static void Take(ItemDrop.ItemData item, bool munin)
        {
            if (item == null || !Trust.Active(item)) return;
            Perk b; float bv;
            if (Read(item, "RavenWatch_bonus", AllBonuses(munin), out b, out bv)) Live[b.Id] = bv;
            Perk m; float mv;
            if (Read(item, "RavenWatch_minus", Minuses(munin), out m, out mv)) Live[m.Id] = mv;
        }

        /// <summary>
        /// The bonus text alone, or an empty string for a non-raven item or a bonus that can't be
        /// read.
        /// </summary>
        internal static string BonusLine(ItemDrop.ItemData item)
        {
            bool munin;
            Perk b; float bv;
            if (item == null || !RavenItem.IsRaven(item, out munin) ||
                !Read(item, "RavenWatch_bonus", AllBonuses(munin), out b, out bv)) return "";
            return Line(b, bv);
        }

        /// <summary>
        /// Builds a bullet list of one raven's passive abilities, skipping those whose feature
        /// switch is off. Each line shows the name, the short text without its final period, the
        /// cost or a free note, and readiness. Returns an empty string when none qualify; the
        /// heading depends on whether the raven is on the shoulder.
        /// </summary>
        internal static string Passives(bool munin, bool onShoulder)
        {
            string s = ""; int n = 0;
            foreach (RavenAbility a in RavenAbilities.All)
            {
                if (!a.Passive || a.Munin != munin) continue;
                if (a.Id == "lastchance" && !LastChance.Enabled) continue;
                if (a.Id == "bloodfury" && !BloodFury.Enabled) continue;
                if ((a.Id == "anger" || a.Id == "lightstep") && !WeakPassive.Enabled) continue;
                if (Loyal.Is(a) && !Loyal.Enabled) continue;
                if (BloodRevenge.Is(a) && !BloodRevenge.Enabled) continue;
                if (Omen.Is(a) && !Omen.Enabled) continue;
                s += Lang.F("\n• <color=orange><b>{0}</b></color> — {1} <color=#9a9a9a>{2} · {3}</color>",
                    a.Plain, a.Short.TrimEnd('.'),
                    RavenAbilities.Free(a) ? Lang.T("без сили") : Lang.F("{0} сили{1}, раз на {2}", Mathf.RoundToInt(a.Cost()), Satiety.CostNote(munin), RavenAbilities.Span(a.Cooldown())),
                    RavenAbilities.PassiveReady(a));
                n++;
            }
            if (n == 0) return "";
            return "\n\n" + (onShoulder ? Lang.T("Діють самі") : Lang.T("Діють самі, поки ворон на плечі")) + s;
        }

        /// <summary>
        /// Effect names. Their stable hashes are how Apply, Label, OnTop and ShoulderName find,
        /// remove and order the passive effects.
        /// </summary>
        private static string EffectName(bool munin)
        {
            return munin ? "RavenWatch_MuninPassive" : "RavenWatch_HuginPassive";
        }
    }
}
