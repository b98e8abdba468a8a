/*
 * Rolls, stores, reads and applies the bonus and burden perks of the two ravens, and builds the
 * text shown for them. Four static perk pools hold each perk's stat group, its value range and a
 * delegate that writes the value into an SE_Stats. Roll, Mend and SetExact write a choice into the
 * item's m_customData as "id=value" strings, and Read parses them back against a pool. Sync, run
 * for a player, rolls or mends every raven item carried or shelved. Apply then turns each worn
 * raven's record into a RavenPassive status effect, OnTop moves those effects to the front and
 * Label stamps their away time. Applied caches what each raven last produced, so an unchanged
 * record is not re-added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Each raven carries one bonus and one burden, never on the same stat.
    internal static class Perks
    {
        /// <summary>
        /// One entry of a pool. Stat, not Id, is what a bonus and a burden must not share: "weak"
        /// counts as stat "damage" and "hpregen-" as "hpregen". With Percent set, Min and Max are
        /// fractions (0.05 is 5%); otherwise they are whole units. Apply writes a rolled value into
        /// a status effect.
        /// </summary>
        private sealed class Perk
        {
            public string Id;
            public string Stat;
            public string Text;
            public float Min;
            public float Max;
            public bool Percent;
            public Action<SE_Stats, float> Apply;

            public Perk(string id, string stat, string text, float min, float max,
                bool percent, Action<SE_Stats, float> apply)
            {
                Id = id; Stat = stat; Text = text; Min = min; Max = max;
                Percent = percent; Apply = apply;
            }
        }

        /// <summary>
        /// Hugin's bonus pool. None of its stats appears in HuginMinus, so excluding the bonus stat
        /// never narrows a Hugin burden pick. Multiplicative perks scale their field by 1 + v; the
        /// others add or subtract v.
        /// </summary>
        private static readonly Perk[] HuginBonus =
        {
            new Perk("skill", "skill",
                Lang.K("+{0}% до прокачки всіх навичок"), 0.05f, 0.15f, true,
                (s, v) => { s.m_raiseSkill = Skills.SkillType.All; s.m_raiseSkillModifier += v; }),
            new Perk("stealth", "stealth",
                Lang.K("+{0}% до скритності"), 0.10f, 0.25f, true,
                (s, v) => { s.m_stealthModifier += v; }),
            new Perk("runstam", "runstam",
                Lang.K("−{0}% витривалості на біг"), 0.05f, 0.15f, true,
                (s, v) => { s.m_runStaminaDrainModifier -= v; }),
            new Perk("carry", "carry",
                Lang.K("+{0} до вантажопідйомності"), 25f, 75f, false,
                (s, v) => { s.m_addMaxCarryWeight += v; }),
            new Perk("fall", "fall",
                Lang.K("−{0}% шкоди від падіння"), 0.20f, 0.50f, true,
                (s, v) => { s.m_fallDamageModifier -= v; }),
            new Perk("swim", "swim",
                Lang.K("+{0}% до швидкості плавання"), 0.10f, 0.20f, true,
                (s, v) => { s.m_swimSpeedModifier += v; }),
            new Perk("jumpstam", "jumpstam",
                Lang.K("−{0}% витривалості на стрибки"), 0.10f, 0.20f, true,
                (s, v) => { s.m_jumpStaminaUseModifier -= v; }),
            new Perk("dodgestam", "dodgestam",
                Lang.K("−{0}% витривалості на перекат"), 0.10f, 0.20f, true,
                (s, v) => { s.m_dodgeStaminaUseModifier -= v; }),
            new Perk("eitr", "eitr",
                Lang.K("+{0}% до відновлення ейтру"), 0.05f, 0.15f, true,
                (s, v) => { s.m_eitrRegenMultiplier *= 1f + v; })
        };
        /// <summary>
        /// Hugin's burden pool. With "noise" excluded for a loud raven, three entries still remain
        /// for Pick.
        /// </summary>
        private static readonly Perk[] HuginMinus =
        {
            new Perk("noise", "noise",
                Lang.K("+{0}% шуму: вороги чують тебе далі"), 0.10f, 0.25f, true,
                (s, v) => { s.m_noiseModifier += v; }),
            new Perk("stamregen", "stamregen",
                Lang.K("−{0}% відновлення витривалості"), 0.05f, 0.10f, true,
                (s, v) => { s.m_staminaRegenMultiplier *= 1f - v; }),
            new Perk("weak", "damage",
                Lang.K("−{0}% шкоди"), 0.03f, 0.08f, true,
                (s, v) => { s.m_modifyAttackSkill = Skills.SkillType.All; s.m_damageModifier *= 1f - v; }),
            new Perk("slow", "speed",
                Lang.K("−{0}% швидкості"), 0.02f, 0.05f, true,
                (s, v) => { s.m_speedModifier -= v; })
        };
        /// <summary>
        /// Munin's bonus pool. "hpregen" is also a stat in MuninMinus, so a burden pick must
        /// exclude it when it is the bonus.
        /// </summary>
        private static readonly Perk[] MuninBonus =
        {
            new Perk("damage", "damage",
                Lang.K("+{0}% шкоди"), 0.03f, 0.08f, true,
                (s, v) => { s.m_modifyAttackSkill = Skills.SkillType.All; s.m_damageModifier *= 1f + v; }),
            new Perk("attackstam", "attackstam",
                Lang.K("−{0}% витривалості на удари"), 0.05f, 0.15f, true,
                (s, v) => { s.m_attackStaminaUseModifier -= v; }),
            new Perk("blockstam", "blockstam",
                Lang.K("−{0}% витривалості на блок"), 0.05f, 0.15f, true,
                (s, v) => { s.m_blockStaminaUseModifier -= v; }),
            new Perk("dodgestam", "dodgestam",
                Lang.K("−{0}% витривалості на ривок"), 0.10f, 0.20f, true,
                (s, v) => { s.m_dodgeStaminaUseModifier -= v; }),
            new Perk("hpregen", "hpregen",
                Lang.K("+{0}% до відновлення здоров'я"), 0.05f, 0.15f, true,
                (s, v) => { s.m_healthRegenMultiplier *= 1f + v; })
        };
        /// <summary>
        /// Munin's burden pool. Excluding the bonus stat and "noise" together still leaves "carry",
        /// so Pick always has a candidate here.
        /// </summary>
        private static readonly Perk[] MuninMinus =
        {
            new Perk("hpregen-", "hpregen",
                Lang.K("−{0}% відновлення здоров'я: Мунін виїдає нерви"), 0.05f, 0.15f, true,
                (s, v) => { s.m_healthRegenMultiplier *= 1f - v; }),
            new Perk("noise", "noise",
                Lang.K("+{0}% шуму: Мунін лається на весь ліс"), 0.10f, 0.25f, true,
                (s, v) => { s.m_noiseModifier += v; }),
            new Perk("carry-", "carry",
                Lang.K("−{0} вантажопідйомності"), 25f, 50f, false,
                (s, v) => { s.m_addMaxCarryWeight -= v; })
        };

        /// <summary>
        /// Renders one pool as bullet lines, each with the perk's text and its range in place of
        /// {0}. Percent bounds are scaled by 100, so 0.05 and 0.15 show as 5–15, while carry's 25
        /// and 75 stay as they are.
        /// </summary>
        private static string Ranges(Perk[] pool)
        {
            var lines = new List<string>();
            foreach (Perk p in pool)
            {
                string a = p.Percent ? Mathf.RoundToInt(p.Min * 100).ToString() : Mathf.RoundToInt(p.Min).ToString();
                string b = p.Percent ? Mathf.RoundToInt(p.Max * 100).ToString() : Mathf.RoundToInt(p.Max).ToString();
                lines.Add("• " + string.Format(Lang.T(p.Text), a + "–" + b));
            }
            return string.Join("\n", lines.ToArray());
        }

        internal static string Catalog()
        {
            // Shows both ravens' pools, bonus lines in green and burden lines in red, in the same
            // order as the arrays.
            return Lang.F("<b>Хугін</b>\n<color=#7CFC7C>{0}</color>\n<color=#FF6B6B>{1}</color>\n\n<b>Мунін</b>\n<color=#7CFC7C>{2}</color>\n<color=#FF6B6B>{3}</color>",
                Ranges(HuginBonus), Ranges(HuginMinus), Ranges(MuninBonus), Ranges(MuninMinus));
        }

        /// <summary>
        /// Lists the ids that SetExact accepts, grouped by raven and side.
        /// </summary>
        internal static string ListIds()
        {
            return Lang.F("Хугін, блага: {0}\nХугін, тягарі: {1}\nМунін, блага: {2}\nМунін, тягарі: {3}",
                Ids(HuginBonus), Ids(HuginMinus), Ids(MuninBonus), Ids(MuninMinus));
        }

        private static string Ids(Perk[] pool)
        {
            var ids = new List<string>();
            foreach (Perk p in pool) ids.Add(p.Id);
            return string.Join(", ", ids.ToArray());
        }

        /// <summary>
        /// One shared generator for both the picks and the rolled values.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Last signature Apply built for each raven: index 0 is Hugin, 1 is Munin, and null means
        /// nothing is applied. Forget clears both.
        /// </summary>
        private static readonly string[] Applied = new string[2];
        /// <summary>
        /// Item instances that Sync has already tested for Mend in this process. HashSet.Add
        /// returns false after the first time, so each instance is tested once.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> Checked = new HashSet<ItemDrop.ItemData>();
        private const string BonusKey = "RavenWatch_bonus";
        private const string MinusKey = "RavenWatch_minus";

        /// <summary>
        /// True only when both keys exist. Their content is not parsed here; that is Mend's job. An
        /// item with just one key counts as unrolled, and Sync re-rolls both sides.
        /// </summary>
        internal static bool Rolled(ItemDrop.ItemData item)
        {
            return item.m_customData != null
                && item.m_customData.ContainsKey(BonusKey)
                && item.m_customData.ContainsKey(MinusKey);
        }

        /// <summary>
        /// The bonus is drawn from the whole pool first. The burden then avoids the bonus stat and,
        /// for an item with the "loud" quirk, the noise stat. Values use the "R" round-trip format
        /// with the invariant culture, so Read's parse returns the same float whatever the locale.
        /// </summary>
        internal static void Roll(ItemDrop.ItemData item, bool munin)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            Perk bon = Pick(munin ? MuninBonus : HuginBonus, null, null);
            Perk mn = Pick(munin ? MuninMinus : HuginMinus, bon.Stat, NoMinusStat(item));
            item.m_customData[BonusKey] = bon.Id + "="
                + RollValue(bon).ToString("R", CultureInfo.InvariantCulture);
            item.m_customData[MinusKey] = mn.Id + "="
                + RollValue(mn).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uniform choice among the perks whose Stat matches neither argument. A null argument
        /// excludes nothing, since no pool has a null Stat. The candidate list must not be empty;
        /// with the pools shown here it never is.
        /// </summary>
        private static Perk Pick(Perk[] pool, string notStat, string notStat2)
        {
            var ok = new List<Perk>();
            foreach (Perk p in pool) if (p.Stat != notStat && p.Stat != notStat2) ok.Add(p);
            return ok[Rng.Next(ok.Count)];
        }

        /// <summary>
        /// Stat to keep out of burden picks: "noise" when Norov reports the "loud" quirk, otherwise
        /// null.
        /// </summary>
        private static string NoMinusStat(ItemDrop.ItemData item)
        {
            return Norov.HasQuirk(item, "loud") ? "noise" : null;
        }

        /// <summary>
        /// Checks the raw stored burden by its prefix. Both pools' noise burden has the id "noise",
        /// so "noise=0.2" matches. A null item or null data gives false.
        /// </summary>
        internal static bool NoiseBurden(ItemDrop.ItemData item)
        {
            string v;
            return item != null && item.m_customData != null
                && item.m_customData.TryGetValue(MinusKey, out v) && v.StartsWith("noise=");
        }

        // Mend records predating the catalog redo. Readable pair kept,
        // or one fresh side, or replaced if it reads from the removed
        // perks. Returns true when it wrote.
        private static bool Mend(ItemDrop.ItemData item, bool munin)
        {
            Perk b, m;
            float bv, mv;
            // Called from Sync after Roll, so m_customData is non-null. A record fails to read
            // when its key is missing, its value does not parse, or its id is not in this raven's
            // pool.
            bool bok = Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out b, out bv);
            bool mok = Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out m, out mv);
            // Nothing is written when both sides read, and Sync then skips Backup.Save.
            if (bok && mok) return false;
            if (!bok)
            {
                // A new bonus avoids the stat of a burden that still reads. When the burden is
                // unreadable too, it is picked fresh below.
                b = Pick(munin ? MuninBonus : HuginBonus, mok ? m.Stat : null, null);
                item.m_customData[BonusKey] = b.Id + "=" + RollValue(b).ToString("R", CultureInfo.InvariantCulture);
            }
            if (!mok)
            {
                // By this point b is set on every path, either read or just picked, so the new
                // burden avoids its stat as well as the loud quirk's noise.
                m = Pick(munin ? MuninMinus : HuginMinus, b.Stat, NoMinusStat(item));
                item.m_customData[MinusKey] = m.Id + "=" + RollValue(m).ToString("R", CultureInfo.InvariantCulture);
            }
            return true;
        }

        /// <summary>
        /// Gives a uniform value between Min and Max. Percent values are rounded to two decimals,
        /// which is a whole percent; other values are rounded to an integer. For stealth
        /// (0.10–0.25), a draw of 0.4 gives 0.16, or 16%; for carry (25–75), a draw of 0.3 gives
        /// 40.
        /// </summary>
        private static float RollValue(Perk p)
        {
            float v = p.Min + (float)Rng.NextDouble() * (p.Max - p.Min);
            return p.Percent ? Mathf.Round(v * 100f) / 100f : Mathf.Round(v);
        }

        private static bool Read(ItemDrop.ItemData item, string key, Perk[] pool,
            out Perk perk, out float value)
        {
            // Both outputs are reset first, so callers see null and 0 on any failure. Parsing
            // splits at the first '=': "hpregen-=0.1" gives id "hpregen-" and value 0.1. The eq <=
            // 0 test rejects a missing '=' or an empty id. The id must match a perk in the given
            // pool, so an id from the other raven's pool fails.
            perk = null; value = 0f;
            string s;
            if (item.m_customData == null || !item.m_customData.TryGetValue(key, out s)) return false;
            int eq = s.IndexOf('=');
            if (eq <= 0 || !float.TryParse(s.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return false;
            string id = s.Substring(0, eq);
            foreach (Perk p in pool) if (p.Id == id) { perk = p; return true; }
            return false;
        }

        /// <summary>
        /// Formats a stored value for display: a percent value of 0.16 shows as 16, and whole
        /// values show as they are.
        /// </summary>
        private static string Line(Perk p, float v)
        {
            return string.Format(Lang.T(p.Text), p.Percent ? Mathf.RoundToInt(v * 100f) : Mathf.RoundToInt(v));
        }

        /// <summary>
        /// Stores the named pair with freshly rolled values. Returns an error text for an unknown
        /// id or for two perks on one stat, and null on success.
        /// </summary>
        internal static string SetExact(ItemDrop.ItemData item, bool munin,
            string bonusId, string minusId)
        {
            Perk b = Array.Find(munin ? MuninBonus : HuginBonus, x => x.Id == bonusId);
            Perk m = Array.Find(munin ? MuninMinus : HuginMinus, x => x.Id == minusId);
            if (b == null || m == null) return Lang.T("Немає такого блага чи тягаря. Список: raven perks");
            if (b.Stat == m.Stat) return Lang.T("Благо й тягар на одну характеристику — так не можна.");
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[BonusKey] = b.Id + "=" + RollValue(b)
                .ToString("R", CultureInfo.InvariantCulture);
            item.m_customData[MinusKey] = m.Id + "=" + RollValue(m)
                .ToString("R", CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>
        /// Tooltip body. When both records read, it shows the bonus and burden lines plus
        /// Power.Describe with true; otherwise it shows the note that they appear after purchase.
        /// The single &amp; evaluates both reads.
        /// </summary>
        internal static string Describe(ItemDrop.ItemData item)
        {
            bool munin;
            RavenItem.IsRaven(item, out munin);
            Perk b, m;
            float bv, mv;
            bool ok = Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out b, out bv)
                & Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out m, out mv);
            return ok
                ? Lang.F("<color=#7CFC7C>Благо: {0}</color>\n<color=#FF6B6B>Тягар: {1}</color>\n\n{2}",
                    Line(b, bv), Line(m, mv), Power.Describe(item, munin, true))
                : Lang.F("<color=#9a9a9a>Благо й тягар цього ворона відкриються після покупки.</color>\n\n{0}",
                    Power.Describe(item, munin, false));
        }

        /// <summary>
        /// Outputs stay null and the result is false for a null, non-raven or unreadable item.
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
        /// One-line summary, or an empty string when either record is unreadable. Only IsRaven's
        /// munin output is used, not its result.
        /// </summary>
        internal static string Short(ItemDrop.ItemData item)
        {
            bool munin;
            RavenItem.IsRaven(item, out munin);
            Perk b, m;
            float bv, mv;
            return Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out b, out bv)
                && Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out m, out mv)
                ? Lang.F("благо {0}, тягар {1}", Line(b, bv), Line(m, mv))
                : "";
        }

        /// <summary>
        /// The raven's name plus FlightWord for the local player. Apply uses this as the effect's
        /// initial name.
        /// </summary>
        internal static string ShoulderLine(bool munin)
        {
            return (munin ? Lang.T("Мунін") : Lang.T("Хугін"))
                + " " + FlightWord(Player.m_localPlayer, munin);
        }

        /// <summary>
        /// Returns the first matching state in a fixed priority: strike, Hugin's decoy, any
        /// non-zero order, a world visit, an outing, Hugin's scouting and dome, and otherwise the
        /// shoulder. Orders 1, 2, 3 and 14 have their own words and other non-zero codes share one;
        /// outing 7 has its own word and the other outings share one.
        /// </summary>
        internal static string FlightWord(Player p, bool munin)
        {
            if (Strike.Busy(p, munin)) return Lang.T("в атаці");
            if (!munin && Decoy.Mine()) return Lang.T("дражнить ворога");
            int o = Orders.Of(p, munin);
            if (o == 1) return Lang.T("летить поруч");
            if (o == 2) return Lang.T("кружляє");
            if (o == 3) return Lang.T("облітає");
            if (o == 14) return Lang.T("у догонялках");
            if (o != 0) return Lang.T("в польоті");
            if (WorldVisit.Active(munin)) return Lang.T("роздивляється");
            int out0 = Outing.Of(p, munin);
            if (out0 == 7) return Lang.T("полює");
            if (out0 != 0) return Lang.T("гуляє");
            if (!munin && RavenSkills.Scouting()) return Lang.T("на розвідці");
            if (!munin && Dome.Mine()) return Lang.T("над куполом");
            return Lang.T("на плечі");
        }

        /// <summary>
        /// Refreshes the display name of each raven effect that is present. An away raven shows
        /// Trust.AwayWord instead of its flight state. A raven that is home, active and not a
        /// stranger's, with a satiety zone other than 3, gets the zone word appended in that zone's
        /// colour. The name is only written when it differs.
        /// </summary>
        internal static void ShoulderName(Player p)
        {
            if (p == null) return;
            RavenItem.Worn(p, out ItemDrop.ItemData ht, out ItemDrop.ItemData mn);
            foreach (bool munin in new[] { false, true })
            {
                StatusEffect se = p.GetSEMan().GetStatusEffect(EffectName(munin).GetStableHashCode());
                if (se == null) continue;
                ItemDrop.ItemData ri = munin ? mn : ht;
                string want = ri != null && Trust.Away(ri)
                    ? (munin ? Lang.T("Мунін") : Lang.T("Хугін")) + " " + Trust.AwayWord(munin, ri)
                    : ShoulderLine(munin);
                if (ri != null && !Trust.Away(ri) && Trust.Active(ri)
                    && !Trust.Stranger(ri, p) && Satiety.Zone(ri) != 3)
                    want += " <color=" + Satiety.ZoneHexOf(ri) + ">(" + Satiety.ZoneWord(ri) + ")</color>";
                if (se.m_name != want) se.m_name = want;
            }
        }

        /// <summary>
        /// Empty for a null or inactive raven. Otherwise it is a satiety line from Satiety.Scale,
        /// with a note for zones 4, 2, 1 and 0; any other zone adds no note.
        /// </summary>
        internal static string Fullness(ItemDrop.ItemData item)
        {
            if (item == null || !Trust.Active(item)) return "";
            int z = Satiety.Zone(item);
            return Lang.F("\nСитість: {0}{1}", Satiety.Scale(item),
                z == 4 ? Lang.T(" — лінивий, удар слабший") :
                z == 2 ? Lang.T(" — нагодуй (J → «Погодувати» чи книга)") :
                z == 1 ? Lang.T(" — дари дорожчі, сила не йде, краде") :
                z == 0 ? Lang.T(" — дари дорожчі, довіра тане, краде") : "");
        }

        /// <summary>
        /// Scratch list reused by Sync and cleared on each call.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> _all = new List<ItemDrop.ItemData>(8);

        internal static void Sync(Player p)
        {
            _all.Clear();
            // A shelved item that is also in the inventory is added only once.
            _all.AddRange(p.GetInventory().GetAllItems());
            foreach (ItemDrop.ItemData shelved in RavenSeat.Shelved(p))
                if (!_all.Contains(shelved)) _all.Add(shelved);
            foreach (ItemDrop.ItemData item in _all)
            {
                bool munin;
                if (!RavenItem.IsRaven(item, out munin)) continue;
                // Marks the player once any raven that is not a stranger's is seen; nothing here
                // removes the mark.
                if (!Trust.Stranger(item, p) && !p.m_customData.ContainsKey("RavenWatch_hadRaven"))
                    p.m_customData["RavenWatch_hadRaven"] = "1";
                // A new or half-recorded raven gets a full roll and trust setup, and a guide entry
                // is queued when it starts inactive.
                if (!Rolled(item))
                {
                    Roll(item, munin);
                    Trust.InitNew(item);
                    if (!Trust.Active(item)) Guide.Queue(p, 1, 15f);
                }
                // Checked.Add comes first, so each instance is tested once per process, even a
                // stranger's item that is then skipped. A Mend that wrote is followed by a backup.
                if (Checked.Add(item) && !Trust.Stranger(item, p) && Mend(item, munin)) Backup.Save(p, item);
                if (!Norov.Rolled(item)) Norov.Ensure(p, item, munin);
            }
            // Label runs after Apply because Apply may replace the RavenPassive instance, which
            // would drop an AwayUntil set earlier. OnTop follows both Apply calls, so newly added
            // effects are moved too.
            RavenItem.Worn(p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin2);
            Apply(p, false, hugin);
            Apply(p, true, munin2);
            OnTop(p);
            Label(p, false, hugin);
            Label(p, true, munin2);
        }

        /// <summary>
        /// Turns Trust.AwayLeft into an absolute Time.time deadline for the icon clock; it is 0
        /// when the raven is home or no item is worn. Nothing happens when the effect is absent.
        /// </summary>
        private static void Label(Player p, bool munin, ItemDrop.ItemData item)
        {
            RavenPassive se = p.GetSEMan().GetStatusEffect(EffectName(munin).GetStableHashCode()) as RavenPassive;
            if (se == null) return;
            bool away = item != null && Trust.Away(item);
            se.AwayUntil = away ? Time.time + Trust.AwayLeft(item) : 0f;
        }

        /// <summary>
        /// Moves the Hugin effect to index 0 and the Munin effect right after it, in place in the
        /// list SEMan returns. A missing effect leaves its slot to the other: with no Hugin and
        /// Munin at index 5, Munin moves to 0.
        /// </summary>
        private static void OnTop(Player p)
        {
            List<StatusEffect> ses = p.GetSEMan().GetStatusEffects();
            int next = 0;
            foreach (bool munin in new[] { false, true })
            {
                int hash = EffectName(munin).GetStableHashCode();
                int at = ses.FindIndex(se => se != null && se.NameHash() == hash);
                if (at < 0) continue;
                if (at != next)
                {
                    StatusEffect se = ses[at];
                    ses.RemoveAt(at);
                    ses.Insert(next, se);
                }
                next++;
            }
        }

        /// <summary>
        /// Clearing both signatures makes the next Apply remove and rebuild each effect, even when
        /// the record is unchanged.
        /// </summary>
        internal static void Forget()
        {
            Applied[0] = null;
            Applied[1] = null;
        }

        // Re-add only when the values change, so tick refreshes
        // don't reset the tooltip display.
        private static void Apply(Player p, bool munin, ItemDrop.ItemData item)
        {
            int k = munin ? 1 : 0;
            string bonus = null, minus = null;
            if (item != null && item.m_customData != null)
            {
                item.m_customData.TryGetValue(BonusKey, out bonus);
                item.m_customData.TryGetValue(MinusKey, out minus);
            }
            // The signature is made of the raw stored strings plus the awake state. An unreadable
            // record still yields a stable signature, so it is not retried on every tick.
            string sig = item != null ? bonus + "|" + minus + "|" + (Trust.Active(item) ? "awake" : "asleep")
                : null;
            SEMan sm = p.GetSEMan();
            int hash = EffectName(munin).GetStableHashCode();
            // Skips when the signature is unchanged, unless an effect was expected but is gone;
            // then it is rebuilt. A null signature means no worn item, which needs no effect.
            if (sig == Applied[k] && (sig == null || sm.HaveStatusEffect(hash))) return;
            // Any old effect is removed before the new signature is stored, so a raven that is
            // asleep or taken off loses its effect.
            if (sm.HaveStatusEffect(hash)) sm.RemoveStatusEffect(hash, true);
            Applied[k] = sig;
            if (item == null || !Trust.Active(item)) return;
            Perk b, m;
            float bv, mv;
            if (!Read(item, BonusKey, munin ? MuninBonus : HuginBonus, out b, out bv)
                || !Read(item, MinusKey, munin ? MuninMinus : HuginMinus, out m, out mv)) return;
            // A fresh RavenPassive is made for each change. Its name matches EffectName, so hash
            // lookups elsewhere find it.
            var se = ScriptableObject.CreateInstance<RavenPassive>();
            se.name = EffectName(munin);
            se.m_name = ShoulderLine(munin);
            se.m_icon = RavenItem.Icon(munin);
            se.m_ttl = 0f;
            // The bonus and the burden both write into this one SE_Stats instance.
            b.Apply(se, bv);
            m.Apply(se, mv);
            se.Munin = munin;
            se.Text = Lang.F("<color=#7CFC7C>Благо: {0}</color>\n<color=#FF6B6B>Тягар: {1}</color>",
                Line(b, bv), Line(m, mv));
            sm.AddStatusEffect(se, true, 0, 0f, 0);
        }

        /// <summary>
        /// Appends a block for each passive ability of this raven, skipping any whose switch is
        /// off: LastChance, BloodFury, WeakPassive for anger and lightstep, and Loyal. Loyal
        /// abilities list no cost or cooldown; the others show cost, the satiety note and the
        /// cooldown span. When onShoulder is false, a note says the effect works only while the
        /// raven is on the shoulder.
        /// </summary>
        internal static string Passives(bool munin, bool onShoulder)
        {
            string s = "";
            foreach (RavenAbility ab in RavenAbilities.All)
                if (ab.Passive && ab.Munin == munin)
                {
                    if (ab.Id == "lastchance" && !LastChance.Enabled) continue;
                    if (ab.Id == "bloodfury" && !BloodFury.Enabled) continue;
                    if ((ab.Id == "anger" || ab.Id == "lightstep")
                        && !WeakPassive.Enabled) continue;
                    if (Loyal.Is(ab) && !Loyal.Enabled) continue;
                    s += Lang.F("\n\n<color=orange><b>{0}</b></color> (пасивний ефект) — {1} <color=#9a9a9a>{2}{3},</color> {4}.",
                        ab.Plain, ab.Short,
                        Loyal.Is(ab) ? Lang.T("без сили й перезарядки") : Lang.F("{0} сили{1}, раз на {2}",
                        Mathf.RoundToInt(ab.Cost()), Satiety.CostNote(munin), RavenAbilities.Span(ab.Cooldown())),
                        onShoulder ? "" : Lang.T(", лише поки ворон на плечі"),
                        RavenAbilities.PassiveReady(ab));
                }
            return s;
        }

        /// <summary>
        /// Fixed status effect names for each raven; lookups use their GetStableHashCode.
        /// </summary>
        private static string EffectName(bool munin)
        {
            return munin ? "RavenWatch_MuninPassive" : "RavenWatch_HuginPassive";
        }
    }
}
