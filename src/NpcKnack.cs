/*
 * Knacks live as one space-separated key=value string in the NPC's ZDO, such as "cook=1.4
 * bow=0.7". Of reads a stored value or falls back to the template's value scaled by the backstory.
 * Set rewrites the string through NpcLocker, Describe puts the values into words, and a Damage
 * prefix multiplies hits dealt by NPCs by their melee or bow knack.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// A worker's knack: how well they do each job, one number per job, from half
// to double.
internal static class NpcKnack
{
    /// <summary>
    /// Of and Set both clamp into this range, so a knack never leaves 0.5–2.
    /// </summary>
    internal const float Min = 0.5f, Max = 2f;

    internal static readonly int KKnack = "RavenWatch_npcKnack".GetStableHashCode();

    // The jobs, and melee and bow for fighting.
    internal static readonly string[] Keys = { "stoker", "smelter", "gatherer", "cleaner", "cook", "keeper", "guard", "melee", "bow" };

    internal static float Of(NpcActor a, string key)
    {
        if (a == null || string.IsNullOrEmpty(key)) return 1f;
        ZDO z = a.Zdo;
        string raw = z != null ? NpcLocker.Text(z, KKnack, "") : "";
        if (raw.Length > 0)
            foreach (string p in raw.Split(' '))
            {
                int e = p.IndexOf('=');
                // The first entry whose name matches and whose number parses wins. A matching
                // entry that fails to parse is passed over, and with none the default below is
                // used.
                if (e > 0 && p.Substring(0, e) == key
                    && float.TryParse(p.Substring(e + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v))
                    return Mathf.Clamp(v, Min, Max);
            }
        float lever;
        // Nothing stored: the template's knack, scaled by the backstory.
        float def = a.Def != null && a.Def.Knack.TryGetValue(key, out lever) ? lever : 1f;
        // For example, a template value of 1.5 and a backstory value of 0.5 give 1.5 × 1.5 = 2.25,
        // which is clamped to 2. A key the template lacks starts at 1.
        return Mathf.Clamp(def * (1f + NpcBackstory.Knack(a, key)), Min, Max);
    }

    // Sets a knack, or shifts it when the value has a sign; returns the reply.
    internal static string Set(NpcActor a, string key, string value)
    {
        if (System.Array.IndexOf(Keys, key) < 0) return "нема такого хисту: " + key + " (" + string.Join(", ", Keys) + ")";
        float before = Of(a, key);
        if (!float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v))
            return "хист: число";
        // A leading sign makes the value a shift from the current one: with before at 1.1, "+0.2"
        // gives 1.3 and "-2" gives -0.9, clamped to 0.5. TryParse has already rejected an empty
        // string, so value[0] exists.
        if (value[0] == '+' || value[0] == '-') v = before + v;
        v = Mathf.Clamp(v, Min, Max);
        var all = new System.Collections.Generic.Dictionary<string, string>();
        string raw = NpcLocker.Text(a.Zdo, KKnack, "");
        // Other stored knacks are kept. An entry with no name before '=' is dropped, and a
        // repeated name keeps its last value.
        foreach (string p in raw.Split(' '))
        {
            int e = p.IndexOf('=');
            if (e > 0) all[p.Substring(0, e)] = p.Substring(e + 1);
        }
        // Stored with at most two decimals, so 1.234 is kept as 1.23.
        all[key] = v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var parts = new System.Collections.Generic.List<string>();
        foreach (var kv in all) parts.Add(kv.Key + "=" + kv.Value);
        NpcLocker.Put(a.Zdo, KKnack, string.Join(" ", parts.ToArray()));
        return "хист " + key + " " + before.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " → " + v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static string Describe(NpcActor a)
    {
        var strong = new System.Collections.Generic.List<string>();
        var weak = new System.Collections.Generic.List<string>();
        foreach (string k in Keys)
        {
            float v = Of(a, k);
            string nm = k == "melee" ? Lang.T("ближній бій") : k == "bow" ? Lang.T("лук") : Jobs.Word(k);
            // A value of 1.15 or more counts as strong, 1.6 or more as master, and 0.85 or less as
            // weak. Values in between are left out.
            if (v >= 1.15f) strong.Add(nm + (v >= 1.6f ? Lang.T(" (майстер)") : ""));
            else if (v <= 0.85f) weak.Add(nm);
        }
        if (strong.Count == 0 && weak.Count == 0) return Lang.T("на всі руки, але без особливого хисту");
        string s = strong.Count > 0 ? Lang.T("вдається: ") + string.Join(", ", strong.ToArray()) : "";
        if (weak.Count > 0) s += (s.Length > 0 ? "; " : "") + Lang.T("не його: ") + string.Join(", ", weak.ToArray());
        return s;
    }
}

// Scales the damage an NPC deals by its melee or bow knack.
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class NpcKnackHitPatch
{
    private static void Prefix(HitData hit)
    {
        // Only when an NPC is the one hitting.
        if (hit == null || NpcActor.Live.Count == 0) return;
        try
        {
            var a = NpcActor.Of(hit.GetAttacker());
            if (a == null) return;
            float skill = NpcKnack.Of(a, hit.m_ranged ? "bow" : "melee");
            // Knacks within 0.01 of 1 leave the hit alone. Otherwise every damage type is scaled;
            // for example, a melee knack of 1.5 turns 20 damage into 30.
            if (Mathf.Abs(skill - 1f) > 0.01f) hit.m_damage.Modify(skill);
        }
        catch (Exception e) { PatchGuard.Fail(nameof(NpcKnackHitPatch), e); }
    }
}
