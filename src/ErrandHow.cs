using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

// Some errands ask for kills made a certain way: with a bow, with magic, with
// fire or frost, on a staggered target, or starting with a sneak attack. Recent
// hits are recorded per creature so a kill can be checked against the way asked.
internal static class ErrandHow
{
    private const int Bow = 1, Magic = 2, Stagger = 4, Fire = 8, Frost = 16, Sneak = 32;
    private const float Keep = 8f; // a recorded hit counts for this many seconds

    internal static readonly string[] All = { "bow", "magic", "sneak", "stagger", "fire", "frost" };
    internal static bool Is(string w) => Array.IndexOf(All, w) >= 0;

    // the multiplier each way applies
    internal static float Factor(string how) => how switch
    {
        "sneak" => 0.3f,
        "stagger" => 0.4f,
        "fire" or "frost" => 0.5f,
        "bow" or "magic" => 0.6f,
        _ => 1f,
    };

    // magic and frost are only offered once the boss that opens them is beaten
    internal static bool Open(Player p, string how) => how switch
    {
        "magic" => Stage.Has(p, "defeated_goblinking"),
        "frost" => Stage.Has(p, "defeated_bonemass"),
        _ => Is(how),
    };

    private static bool Wanted()
    {
        var r = Errands.Of(Player.m_localPlayer);
        // Hits are recorded only while the current step asks for a way; at other times the list
        // goes stale and expires.
        return r != null && r.Def != null && r.Current != null && r.Current.How.Length > 0;
    }

    internal static void OnHit(Character c, HitData hit)
    {
        if (c == null || hit == null || !Wanted()) return;
        var bits = 0;
        switch (hit.m_skill)
        {
            // Crossbows count as bow and blood magic counts as magic.
            case Skills.SkillType.Bows or Skills.SkillType.Crossbows: bits |= Bow; break;
            case Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic: bits |= Magic; break;
        }
        if (hit.m_damage.m_fire > 0f) bits |= Fire;
        if (hit.m_damage.m_frost > 0f) bits |= Frost;
        if (c.IsStaggering()) bits |= Stagger; // checked before the hit adds to it, so this is how it was met
        var ai = c.GetBaseAI();
        // A sneak hit is a backstab on a creature that was not yet alerted.
        if (ai != null && !ai.IsAlerted() && hit.m_backstabBonus > 1f) bits |= Sneak;
        var id = c.GetZDOID();
        Hit m = null;
        var now = Time.time;
        for (var i = Hits.Count - 1; i >= 0; i--)
            if (Hits[i].Id == id) m = Hits[i]; // keep looking past it, so expired entries elsewhere are still dropped
            else if (now - Hits[i].At > Keep) Hits.RemoveAt(i);
        if (m == null)
        {
            m = new Hit { Id = id, Prefab = Utils.GetPrefabName(c.gameObject) };
            Hits.Add(m);
            // At most 24 creatures are tracked; the oldest entry is dropped first.
            if (Hits.Count > 24) Hits.RemoveAt(0);
        }
        if (now - m.At > Keep) m.Ever = 0; // this entry outlived its keep — a target met a lifetime ago is not one met now
        m.At = now;
        m.Last = bits;
        // Last holds only the latest hit; Ever collects every way since the entry was fresh, which
        // sneak needs because it only opens a fight.
        m.Ever |= bits;
    }

    // Whether the latest recent hit on the dying creature (or, when none is set,
    // on a creature of that prefab) was made the way asked.
    internal static bool Fits(string how, string prefab)
    {
        if (how.Length == 0) return true;
        var now = Time.time;
        Hit best = null;
        foreach (var h in Hits)
        {
            if (now - h.At > Keep) continue;
            // With Dying set, only that exact creature counts; otherwise any recent hit on a
            // creature of the same prefab, ignoring case.
            if (Dying != ZDOID.None ? h.Id != Dying : !string.Equals(h.Prefab, prefab, StringComparison.OrdinalIgnoreCase)) continue;
            if (best == null || h.At > best.At) best = h;
        }
        // No recent matching hit means the kill was not made the way asked.
        if (best == null) return false;
        return how switch
        {
            "bow" => (best.Last & Bow) != 0,
            "magic" => (best.Last & Magic) != 0,
            "fire" => (best.Last & Fire) != 0,
            "frost" => (best.Last & Frost) != 0,
            "stagger" => (best.Last & Stagger) != 0,
            "sneak" => (best.Ever & Sneak) != 0,
            _ => false,
        };
    }

    internal static string Note(string how) => how switch
    {
        "bow" => Lang.T(" (останній удар — з лука чи арбалета)"),
        "magic" => Lang.T(" (останній удар — чарами з палиці)"),
        "fire" => Lang.T(" (останній удар — вогнем)"),
        "frost" => Lang.T(" (останній удар — морозом)"),
        "stagger" => Lang.T(" (добий, поки хитається: після відбиття чи важкого удару)"),
        "sneak" => Lang.T(" (почни бій зненацька, поки не помітив)"),
        _ => "",
    };

    // the raven's line asking for the way
    internal static string Line(string how, bool munin) => how switch
    {
        "bow" => munin ? Lang.T("Мунін хоче стрілами. Каже, так красивіше падають.") : Lang.T("Хугін просить здалеку. Хай не бачать, звідки летить."),
        "magic" => munin ? Lang.T("Мунін хоче чарами. Щоб іскри летіли.") : Lang.T("І чарами, каже Хугін. Хай знають, що палиця не для краси."),
        "fire" => munin ? Lang.T("Мунін хоче, щоб пахло смаленим.") : Lang.T("Хугін каже: вогнем. Він любить, як воно горить."),
        "frost" => munin ? Lang.T("Мунін хоче льоду. Каже, мерзлі гарно тріщать.") : Lang.T("Хугін каже: морозом. Хай застигнуть."),
        "stagger" => munin ? Lang.T("Мунін хоче, щоб ти спершу зби{в|ла} їх з ніг, а тоді доби{в|ла}. Без поспіху.")
                           : Lang.T("Хугін хоче бачити голову, а не самі м'язи: спершу хай захитаються."),
        "sneak" => munin ? Lang.T("Ззаду, — каже Мунін. — Хай навіть злякатися не встигнуть.")
                         : Lang.T("Тихо, — каже Хугін. — Хто тебе помітив, той не рахується."),
        _ => "",
    };

    // ---- recent hits, per creature ----

    private static readonly List<Hit> Hits = new();
    /// <summary>
    /// Set to the creature being killed while its kill is checked, so Fits compares that creature's
    /// own hits.
    /// </summary>
    internal static ZDOID Dying = ZDOID.None;

    private sealed class Hit
    {
        public ZDOID Id;
        public string Prefab;
        public float At;
        public int Last;
        public int Ever;
    }
}
