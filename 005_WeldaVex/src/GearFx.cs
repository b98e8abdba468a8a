/*
 * Works out what gear items worn by the ravens do, and adds a bell warning and a damage cut linked
 * to that gear. A gear item counts only when one of a raven's slots 1 to 3 holds "gear_" plus its
 * id and that slot is paid. Has tests a given raven item, and On tests whichever raven is worn
 * now, which must also be present and not a stranger to the local player. Each getter returns a
 * tunable value, or the neutral 1 or 0 when the item is absent. Tick polls nearby monsters for the
 * bell, and GearCoverPatch scales hits on the local player by CoverMul.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    static class GearFx
    {
        /// <summary>
        /// Tunable effect values; the *Pct and *Pts ones are percents and are divided by 100 where
        /// used, while the *Mul ones multiply directly.
        /// </summary>
        internal static float CollarDeathMul = 0.5f;
        internal static float CollarLoyalPts = 20f;
        internal static float BellRadius = 30f;
        internal static float BellRest = 20f;
        internal static float BellScreamMul = 1.25f;
        internal static float ClawDamagePct = 10f;
        internal static float ClawLowHpPct = 15f;
        internal static float ClawLowHp = 0.3f;
        internal static float ClawFuryMul = 1.2f;
        internal static float CoinCritPts = 5f;
        internal static float CoinStealMul = 1.25f;
        internal static float FrostShare = 0.2f;
        internal static float MosquitoCooldownMul = 0.85f;
        internal static float MosquitoRangePct = 10f;
        internal static float SpiralMul = 1.25f;
        internal static float SpiralCooldownMul = 0.85f;
        internal static float CoverPct = 20f;
        /// <summary>
        /// IDs of creatures that were targeting the player at the previous Tick; a creature not in
        /// this set counts as a new hunter.
        /// </summary>
        static readonly HashSet<ZDOID> Hunting = new HashSet<ZDOID>();
        /// <summary>
        /// Starts at -100 so the first warning is not held back by BellRest: Time.time + 100 is
        /// already at least 20.
        /// </summary>
        static float _warnedAt = -100f;
        internal static float SayChance = 0.5f;

        static readonly string[] High = {Vanguard, Mosquito, Frost, Spiral};

        /// <summary>
        /// Returns 5 for a key whose id is in High and 3 for any other key, including keys without
        /// the "gear_" prefix; "gear_" + Spiral gives 5.
        /// </summary>
        internal static int WearLevel(string key)
        {
            string id = IdOf(key);
            return id != null && Array.IndexOf(High, id) >= 0 ? 5 : 3;
        }

        /// <summary>
        /// Strips the five-character "gear_" prefix, using an ordinal match; any other key, or
        /// null, yields null.
        /// </summary>
        static string IdOf(string key)
        {
            return key != null && key.StartsWith("gear_", StringComparison.Ordinal) ? key.Substring(5) : null;
        }

        internal const string Collar = "zakhysnyi_osheinyk";
        internal const string Bell = "dzvinkyi_oshyinyk";
        internal const string Vanguard = "kaptur_avanhardu";
        internal const string ClawNecklace = "kihtiaste_namysto";
        internal const string Coin = "moneta_na_udachu";
        internal const string Frost = "kholodnyi_medalion";
        internal const string Mosquito = "kihti_komara";
        internal const string Spiral = "spiral_zakhystu";
        internal const int HighLevel = 5;

        /// <summary>
        /// Only slots 1, 2 and 3 are checked. The slot must hold exactly the prefixed id and must
        /// also be paid.
        /// </summary>
        internal static bool Has(ItemDrop.ItemData raven, string id)
        {
            if (raven == null) return false;
            string g = "gear_" + id;
            for (int i = 1; i < 4; i++)
                if (Outfits.WornOpen(raven, i) == g && Outfits.Paid(raven, i)) return true;
            return false;
        }

        /// <summary>
        /// Falls back to the raven alone when there is no local player, so the stranger check is
        /// skipped.
        /// </summary>
        internal static bool On(bool munin, string id)
        {
            ItemDrop.ItemData raven = Trust.Worn(munin);
            Player p = Player.m_localPlayer;
            return raven != null && !Trust.Away(raven) && (p == null || !Trust.Stranger(raven, p)) && Has(raven, id);
        }

        internal static float DeathMul(ItemDrop.ItemData raven)
            { return Has(raven, Collar) ? CollarDeathMul : 1f; }

        /// <summary>
        /// Adds percentage points and clamps the result: 0.7 becomes 0.9, while 0.9 would become
        /// 1.1 and is clamped to 1.
        /// </summary>
        internal static float LoyalChance(ItemDrop.ItemData raven, float chance)
            { return Has(raven, Collar) ? Mathf.Clamp01(chance + CollarLoyalPts / 100f) : chance; }

        /// <summary>
        /// Only Munin's bell is consulted.
        /// </summary>
        internal static float ScreamMul() { return On(true, Bell) ? BellScreamMul : 1f; }

        /// <summary>
        /// Takes the base percent and adds the low-health bonus below the health ratio; 25 of 100
        /// health gives 0.25 &lt; 0.3, so 10 + 15 = 25. The max-health check avoids dividing by
        /// zero.
        /// </summary>
        internal static float DamagePct(ItemDrop.ItemData raven)
        {
            if (!Has(raven, ClawNecklace)) return 0f;
            Player p = Player.m_localPlayer;
            bool low = p != null && p.GetMaxHealth() > 0f && p.GetHealth() / p.GetMaxHealth() < ClawLowHp;
            return ClawDamagePct + (low ? ClawLowHpPct : 0f);
        }

        internal static float FuryMul() { return On(true, ClawNecklace) ? ClawFuryMul : 1f; }

        internal static float CritPts(ItemDrop.ItemData raven) { return Has(raven, Coin) ? CoinCritPts : 0f; }

        internal static float StealWaitMul(ItemDrop.ItemData raven)
            { return Has(raven, Coin) ? CoinStealMul : 1f; }

        internal static float FrostShareOf(ItemDrop.ItemData raven) { return Has(raven, Frost) ? FrostShare : 0f; }

        internal static bool ColdProof(ItemDrop.ItemData raven) { return Has(raven, Frost); }

        internal static float StrikeCooldownMul(ItemDrop.ItemData raven)
            { return Has(raven, Mosquito) ? MosquitoCooldownMul : 1f; }

        internal static float RangeMul(ItemDrop.ItemData raven)
            { return Has(raven, Mosquito) ? 1f + MosquitoRangePct / 100f : 1f; }

        internal static float GuardMul(bool munin) { return On(munin, Spiral) ? SpiralMul : 1f; }

        internal static float GuardCooldownMul(bool munin) { return On(munin, Spiral) ? SpiralCooldownMul : 1f; }

        /// <summary>
        /// Builds the description from the current tunables, rounding each to a whole number; an
        /// unknown id gives null.
        /// </summary>
        internal static string Text(string id)
        {
            switch (id)
            {
                case Collar:
                    return "Коли ти гинеш, ворон утрачає вдвічі менше довіри, а шанс, що він лишиться на плечі («Вірність»), на " + Mathf.RoundToInt(CollarLoyalPts) + "% більший.";
                case Bell:
                    return "Ворон дзенькає й каркає, коли ворог ближче " + Mathf.RoundToInt(BellRadius) + " м починає на тебе полювати. На Муніні його крик дістає на " + Mathf.RoundToInt((BellScreamMul - 1f) * 100f) + "% далі.";
                case ClawNecklace:
                    return "Удар ворона +" + Mathf.RoundToInt(ClawDamagePct) + "%, а коли в тебе менше " + Mathf.RoundToInt(ClawLowHp * 100f) + "% здоров'я — ще +" + Mathf.RoundToInt(ClawLowHpPct) + "%. На Муніні Лють і Кривава лють тривають на " + Mathf.RoundToInt((ClawFuryMul - 1f) * 100f) + "% довше.";
                case Coin:
                    // The steal wait is multiplied, so it is shown as a rarer rate: 1 - 1/1.25 =
                    // 0.2, i.e. 20%.
                    return "Шанс криту удару ворона +" + Mathf.RoundToInt(CoinCritPts) + "%. Ворон краде на " + Mathf.RoundToInt((1f - 1f / CoinStealMul) * 100f) + "% рідше.";
                case Frost:
                    return "Ворон не мерзне й не мокне (примхи «Мерзляк» і «Мокрий» не діють). " + Mathf.RoundToInt(FrostShare * 100f) + "% його удару — мороз, що сповільнює ціль.";
                case Mosquito:
                    return "Удар ворона перезаряджається на " + Mathf.RoundToInt((1f - MosquitoCooldownMul) * 100f) + "% швидше і дістає на " + Mathf.RoundToInt(MosquitoRangePct) + "% далі.";
                case Vanguard:
                    return "«Прикриття»: поки ворон у короткому вильоті на твоє діло (удар, «Облетіти», розвідка Хугіна, купол), удари ворогів по тобі на " + Mathf.RoundToInt(CoverPct) + "% слабші. «Поруч», «Кружляй», трюки й догонялки не рахуються.";
                case Spiral:
                    return "Захисні дари цього ворона сильніші: у Хугіна Купол і Останній шанс тривають на " + Mathf.RoundToInt((SpiralMul - 1f) * 100f) + "% довше, у Муніна Зцілення лікує на " + Mathf.RoundToInt((SpiralMul - 1f) * 100f) + "% швидше; їхня перезарядка на " + Mathf.RoundToInt((1f - SpiralCooldownMul) * 100f) + "% коротша.";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Hugin is tried before Munin and the first covering raven wins, so two Vanguard items do
        /// not stack; 20% gives 0.8.
        /// </summary>
        internal static float CoverMul(Player p)
        {
            if (p == null) return 1f;
            foreach (bool munin in new[] {false, true})
                if (On(munin, Vanguard) && Covering(p, munin))
                    return 1f - CoverPct / 100f;
            return 1f;
        }

        /// <summary>
        /// Covering means a strike in progress or order 3 for either raven; scouting or owning the
        /// dome counts only for Hugin.
        /// </summary>
        static bool Covering(Player p, bool munin)
        {
            if (Strike.Busy(p, munin)) return true;
            if (Orders.Of(p, munin) == 3) return true;
            return !munin && (RavenSkills.Scouting() || Dome.Mine());
        }

        /// <summary>
        /// The suffix is added only when the low-health bonus pushed the percent above the base;
        /// without the necklace the result is an empty string.
        /// </summary>
        internal static string WhyLine(ItemDrop.ItemData raven)
        {
            float pct = DamagePct(raven);
            return pct > 0f ? "+ «Кігтясте намисто»: +" + Mathf.RoundToInt(pct) + "%" + (pct > ClawDamagePct ? " (ти ледь живий)" : "") + "\n" : "";
        }

        // Тригер — те, що бачить гравець: ворог ПОЧАВ переслідувати його.
        static float _next;

        /// <summary>
        /// Runs its scan at most every 0.5 s. Hugin's bell takes precedence when both ravens ring.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            Player p = Player.m_localPlayer;
            int w = p == null || p.IsDead() ? -1 : Ringer(p, false) ? 0 : Ringer(p, true) ? 1 : -1;
            // With no ringing raven, or no live player, the set is cleared, so any creature still
            // hunting counts as new once a bell works again.
            if (w < 0) { Hunting.Clear(); return; }
            bool munin = w == 1;
            HashSet<ZDOID> now = new HashSet<ZDOID>();
            Character warn = null;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                // Compares squared distances, so a radius of 30 m means a limit of 900.
                if ((c.transform.position - p.transform.position).sqrMagnitude > BellRadius * BellRadius) continue;
                MonsterAI ai = c.GetBaseAI() as MonsterAI;
                // Only creatures driven by MonsterAI whose current target is this player count.
                if (ai == null || ai.GetTargetCreature() != p) continue;
                ZDOID id = c.GetZDOID();
                now.Add(id);
                // Only the first new hunter found is named, even if several appear in one scan.
                if (!Hunting.Contains(id) && warn == null) warn = c; // новий ПРИЦІЛЬ
            }
            // The set is replaced even when the warning is later held back, so a hunter first seen
            // during the rest period never triggers a warning.
            Hunting.Clear();
            foreach (ZDOID id in now) Hunting.Add(id);
            // No more than one warning per BellRest seconds.
            if (warn == null || Time.time - _warnedAt < BellRest) return;
            _warnedAt = Time.time;
            ScreamFx.Caw(p, munin, munin ? 0.85f : 1.3f, 1f);
            // Uses the raw name when localization is not available.
            string name = Localization.instance != null ? Localization.instance.Localize(warn.m_name) : warn.m_name;
            p.Message(MessageHud.MessageType.TopLeft, Plugin.RavenName(munin) + " дзенькнув: " + name + " полює на тебе", 0,
                RavenItem.Icon(munin));
        }

        /// <summary>
        /// The bell rings only when it is worn and the raven is on the shoulder; the reason text
        /// from OffShoulder is discarded.
        /// </summary>
        static bool Ringer(Player p, bool munin)
        {
            string why;
            return On(munin, Bell) && !RavenSkills.OffShoulder(p, munin, out why);
        }

        /// <summary>
        /// Speaks with probability SayChance, since Random.value falls in [0,1). The line key is
        /// "gear_on_" plus the id, and nothing is said when no line is returned.
        /// </summary>
        internal static void PutOnSay(Player p, bool munin, string key)
        {
            string id = IdOf(key);
            if (p == null || id == null || UnityEngine.Random.value >= SayChance) return;
            string say = Satiety.Say(p, munin, "gear_on_" + id, new string[0]);
            if (!string.IsNullOrEmpty(say))
                RavenSkills.SayFromShoulder(p, munin, say);
        }
    }

    /// <summary>
    /// Prefix runs before ApplyDamage. It cuts only hits on the local player from an attacker that
    /// is not a player and not the player itself, and only when CoverMul is below 1.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class GearCoverPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            Character a = hit.GetAttacker();
            if (a == null || a == __instance || a.IsPlayer()) return;
            float m = GearFx.CoverMul((Player)__instance);
            if (m < 1f) hit.m_damage.Modify(m);
        }
    }
}
