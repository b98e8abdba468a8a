/*
 * Answers what each piece of raven gear does. Has looks for a paid gear key in a raven item's
 * slots 1 to 3. On applies Has to the currently worn raven unless Trust marks it away or a
 * stranger to the local player. The multiplier methods turn those answers into factors for
 * strikes, guards, steals and deaths. Tick runs the bell: every half second it finds monsters
 * within BellRadius that target the local player and warns about a newly seen one, at most once
 * per BellRest. GearCoverPatch cuts damage taken while a Vanguard raven is covering.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

internal static class GearFx
{
    internal const int HighLevel = 5;
    /// <summary>
    /// Gear ids that raise WearLevel to HighLevel. Every other id, and any key without the "gear_"
    /// prefix, gives 3.
    /// </summary>
    private static readonly string[] High =
        { "kaptur_avanhardu", "kihti_komara", "kholodnyi_medalion", "spiral_zakhystu" };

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
    private static float _next;

    internal static float CoverMul(Player p)
    {
        if (p == null) return 1f;
        // Both ravens are checked. The first one that wears Vanguard while covering gives 1 −
        // 20/100 = 0.8 at the default CoverPct, so the bonus never stacks.
        foreach (bool munin in new[] { false, true })
            if (On(munin, Vanguard) && Covering(p, munin))
                return 1f - CoverPct / 100f;
        return 1f;
    }

    private static bool Covering(Player p, bool munin)
    {
        if (Strike.Busy(p, munin)) return true;
        // A busy strike or order 3 counts for either raven. For the non-Munin raven only, Scouting
        // or Dome.Mine also counts.
        if (Orders.Of(p, munin) == 3) return true;
        return !munin && (RavenSkills.Scouting() || Dome.Mine());
    }

    internal const string Collar = "zakhysnyi_osheinyk", Bell = "dzvinkyi_oshyinyk";
    internal const string Vanguard = "kaptur_avanhardu";
    internal const string ClawNecklace = "kihtiaste_namysto";
    internal const string Coin = "moneta_na_udachu";
    internal const string Frost = "kholodnyi_medalion";
    internal const string Mosquito = "kihti_komara";
    internal const string Spiral = "spiral_zakhystu";

    internal static int WearLevel(string key)
    {
        string id = IdOf(key);
        return id == null || System.Array.IndexOf(High, id) < 0 ? 3 : HighLevel;
    }

    private static string IdOf(string key)
        => key == null || !key.StartsWith("gear_", System.StringComparison.Ordinal) ? null : key.Substring("gear_".Length);

    internal static string WhyLine(ItemDrop.ItemData raven)
    {
        float dmg = DamagePct(raven);
        // A value above ClawDamagePct means the low-health bonus applied, so the line gets the
        // extra note.
        return dmg > 0f ? Lang.F("+ «Кігтясте намисто»: +{0}%{1}\n", Mathf.RoundToInt(dmg),
            dmg > ClawDamagePct ? Lang.T(" (ти ледь живий)") : "") : "";
    }

    internal static bool Has(ItemDrop.ItemData raven, string id)
    {
        if (raven == null) return false;
        string key = "gear_" + id;
        // Slots 1 to 3 are searched, and gear counts only when its slot is also paid.
        for (int g = 1; g < 4; g++)
            if (Outfits.WornOpen(raven, g) == key && Outfits.Paid(raven, g)) return true;
        return false;
    }

    internal static bool On(bool munin, string id)
    {
        ItemDrop.ItemData raven = Trust.Worn(munin);
        if (raven == null || Trust.Away(raven)) return false;
        Player p = Player.m_localPlayer;
        // With no local player the stranger check is skipped. With one, a raven that Trust calls a
        // stranger gets no gear effect.
        return p == null || !Trust.Stranger(raven, p) ? Has(raven, id) : false;
    }

    internal static float DeathMul(ItemDrop.ItemData raven) =>
        Has(raven, Collar) ? CollarDeathMul : 1f;

    /// <summary>
    /// Adds CollarLoyalPts as percentage points and caps the result at 1: 0.9 becomes 1.0 and 0.5
    /// becomes 0.7.
    /// </summary>
    internal static float LoyalChance(ItemDrop.ItemData raven, float chance) =>
        Has(raven, Collar) ? Mathf.Clamp01(chance + CollarLoyalPts / 100f) : chance;

    internal static float ScreamMul() => On(true, Bell) ? BellScreamMul : 1f;

    internal static float DamagePct(ItemDrop.ItemData raven)
    {
        if (!Has(raven, ClawNecklace)) return 0f;
        Player p = Player.m_localPlayer;
        // The max-health check avoids dividing by zero. Below 30 % health the default bonus is 10
        // + 15 = 25 %.
        bool low = p != null && p.GetMaxHealth() > 0f && p.GetHealth() / p.GetMaxHealth() < ClawLowHp;
        return ClawDamagePct + (low ? ClawLowHpPct : 0f);
    }

    internal static float FuryMul() => On(true, ClawNecklace) ? ClawFuryMul : 1f;

    internal static float CritPts(ItemDrop.ItemData raven) => Has(raven, Coin) ? CoinCritPts : 0f;

    internal static float StealWaitMul(ItemDrop.ItemData raven) => Has(raven, Coin) ? CoinStealMul : 1f;

    internal static float FrostShareOf(ItemDrop.ItemData raven) => Has(raven, Frost) ? FrostShare : 0f;

    internal static bool ColdProof(ItemDrop.ItemData raven) => Has(raven, Frost);

    internal static float StrikeCooldownMul(ItemDrop.ItemData raven) =>
        Has(raven, Mosquito) ? MosquitoCooldownMul : 1f;

    internal static float RangeMul(ItemDrop.ItemData raven) =>
        Has(raven, Mosquito) ? 1f + MosquitoRangePct / 100f : 1f;

    internal static float GuardMul(bool munin) => On(munin, Spiral) ? SpiralMul : 1f;

    internal static float GuardCooldownMul(bool munin) => On(munin, Spiral) ? SpiralCooldownMul : 1f;

    // Trust gain, hunger and strength gain also multiply by the raven's gear (Trust, Satiety,
    // Perches); none of the gear above changes them, so each stays 1.
    internal static float TrustMul(ItemDrop.ItemData raven) => 1f;
    internal static float HungerMul(ItemDrop.ItemData raven) => 1f;
    internal static float StrengthMul(ItemDrop.ItemData raven) => 1f;

    /// <summary>
    /// Texts are built from the current tunables; for example, Coin shows (1 − 1/1.25) × 100 = 20 %
    /// fewer steals. Unknown ids return null.
    /// </summary>
    internal static string Text(string id) => id switch
    {
        Collar => Lang.F("Коли ти гинеш, ворон утрачає вдвічі менше довіри, а шанс, що він лишиться на плечі («Вірність»), на {0}% більший.", Mathf.RoundToInt(CollarLoyalPts)),
        Bell => Lang.F("Ворон дзенькає й каркає, коли ворог ближче {0} м починає на тебе полювати. На Муніні його крик дістає на {1}% далі.", Mathf.RoundToInt(BellRadius), Mathf.RoundToInt((BellScreamMul - 1f) * 100f)),
        ClawNecklace => Lang.F("Удар ворона +{0}%, а коли в тебе менше {1}% здоров'я — ще +{2}%. На Муніні Лють і Кривава лють тривають на {3}% довше.", Mathf.RoundToInt(ClawDamagePct), Mathf.RoundToInt(ClawLowHp * 100f), Mathf.RoundToInt(ClawLowHpPct), Mathf.RoundToInt((ClawFuryMul - 1f) * 100f)),
        Coin => Lang.F("Шанс криту удару ворона +{0}%. Ворон краде на {1}% рідше.", Mathf.RoundToInt(CoinCritPts), Mathf.RoundToInt((1f - 1f / CoinStealMul) * 100f)),
        Frost => Lang.F("Ворон не мерзне й не мокне (примхи «Мерзляк» і «Мокрий» не діють). {0}% його удару — мороз, що сповільнює ціль.", Mathf.RoundToInt(FrostShare * 100f)),
        Mosquito => Lang.F("Удар ворона перезаряджається на {0}% швидше і дістає на {1}% далі.", Mathf.RoundToInt((1f - MosquitoCooldownMul) * 100f), Mathf.RoundToInt(MosquitoRangePct)),
        Vanguard => Lang.F("«Прикриття»: поки ворон у короткому вильоті на твоє діло (удар, «Облетіти», розвідка Хугіна, купол), удари ворогів по тобі на {0}% слабші. «Поруч», «Кружляй», трюки й догонялки не рахуються.", Mathf.RoundToInt(CoverPct)),
        Spiral => Lang.F("Захисні дари цього ворона сильніші: у Хугіна Купол і Останній шанс тривають на {0}% довше, у Муніна Зцілення лікує на {1}% швидше; їхня перезарядка на {2}% коротша.", Mathf.RoundToInt((SpiralMul - 1f) * 100f), Mathf.RoundToInt((SpiralMul - 1f) * 100f), Mathf.RoundToInt((1f - SpiralCooldownMul) * 100f)),
        _ => null
    };

    internal static void Tick()
    {
        // Scans at most twice a second.
        if (Time.time < _next) return;
        _next = Time.time + 0.5f;

        Player p = Player.m_localPlayer;
        // The non-Munin raven is checked first, so when both ravens wear a bell and are on the
        // shoulder, that raven rings.
        int who = p == null || p.IsDead() ? -1 : Ringer(p, false) ? 0 : Ringer(p, true) ? 1 : -1;
        // Clearing Hunting means every hunter found after a bell is back counts as new.
        if (who < 0) { Hunting.Clear(); return; }   // нема кого попереджати
        bool munin = who == 1;

        var now = new HashSet<ZDOID>();
        Character hunter = null;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == p || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
            // Squared distances avoid a square root; 30 m compares against 900.
            if ((c.transform.position - p.transform.position).sqrMagnitude > BellRadius * BellRadius) continue;
            if (!(c.GetBaseAI() is MonsterAI ai) || ai.GetTargetCreature() != p) continue;
            var id = c.GetZDOID();
            now.Add(id);
            // Only the first newly targeting monster in this pass becomes the one to announce.
            if (!Hunting.Contains(id) && hunter == null) hunter = c;
        }
        // Hunting is replaced by this pass's set, so a monster that drops the player and targets
        // again later counts as new. One first seen during BellRest is absorbed and not announced
        // afterwards.
        Hunting.Clear();
        foreach (ZDOID id in now) Hunting.Add(id);

        if (hunter == null || Time.time - _warnedAt < BellRest) return;
        _warnedAt = Time.time;
        ScreamFx.Caw(p, munin, munin ? 0.85f : 1.3f, 1f);
        string name = Localization.instance != null ? Lang.Game(hunter.m_name) : hunter.m_name;
        p.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} дзенькнув: {1} полює на тебе", Plugin.RavenName(munin), name), 0, RavenItem.Icon(munin));
    }

    private static bool Ringer(Player p, bool munin)
        => On(munin, Bell) && !RavenSkills.OffShoulder(p, munin, out _);

    private static readonly HashSet<ZDOID> Hunting = new HashSet<ZDOID>();
    /// <summary>
    /// Starts at -100 so BellRest does not hold back the first warning.
    /// </summary>
    private static float _warnedAt = -100f;

    internal static float SayChance = 0.5f;

    internal static void PutOnSay(Player p, bool munin, string key)
    {
        string id = IdOf(key);
        // A line goes through only when Random.value is below SayChance, about half the time at
        // 0.5.
        if (p == null || id == null || Random.value >= SayChance) return;
        string line = Satiety.Say(p, munin, "gear_on_" + id);
        if (!string.IsNullOrEmpty(line)) RavenSkills.SayFromShoulder(p, munin, line);
    }
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class GearCoverPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        try
        {
            // Only hits on the local player from a non-player attacker other than itself are
            // reduced. For example, 100 damage under cover at 0.8 becomes 80.
            if (hit == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            var a = hit.GetAttacker();
            if (a == null || a == __instance || a.IsPlayer()) return;
            float mul = GearFx.CoverMul((Player)(object)__instance);
            if (mul < 1f) hit.m_damage.Modify(mul);
        }
        catch (System.Exception ex) { PatchGuard.Fail("GearCoverPatch", ex); }
    }
}
