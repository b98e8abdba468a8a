/*
 * Shows a raven's power or away countdown on its HUD status icon. A skill-gain prefix lets every
 * RavenPassive scale the local player's skill gains, but only while an external config flag is
 * true. A HUD postfix turns on rich text for status rows so the coloured markup renders.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace WeldaVex;

internal class RavenPassive : SE_Stats
{
    public string Text = "";

    public bool Munin;
    public float AwayUntil;
    public string MoodWhy;

    int _shown = int.MinValue;
    string _text = "";

    public override string GetTooltipString() =>
        Lang.F("{0}\nСила: {1}/{2}{3}{4}", Text, Power.Current(Munin), Mathf.RoundToInt(Power.MaxWorn(Munin)),
            Perks.Fullness(Trust.Worn(Munin)), Perks.Passives(Munin, true))
        + (string.IsNullOrEmpty(MoodWhy) ? "" : "\n\n<color=#FF8A65>" + MoodWhy + "</color>");

    public override string GetIconText()
    {
        // Away time is encoded as a negative value, -1 - ceil(remaining). With 3.2 s left this
        // gives -5, and Clock receives 4, which keeps away values apart from power values.
        int show = AwayUntil > Time.time ? -1 - Mathf.CeilToInt(AwayUntil - Time.time) : Power.Current(Munin);
        // The markup string is rebuilt only when the shown number changes.
        if (show == _shown) return _text;
        _shown = show;
        _text = show < 0 ? "<size=150%><b><color=#FF5A5A>" + RavenAbilities.Clock(-1 - show) + "</color></b></size>"
                         : "<size=150%><b><color=" + (Munin ? "#FF6A4D" : "#7FD0FF") + ">" + show + "</color></b></size>";
        return _text;
    }
}

[HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
[HarmonyBefore("treextr.pathofvalheiman")]
internal static class RavenSkillGainPatch
{
    static bool PovTakesOver()
    {
        // The reflection lookup runs once, and _looked stops repeats even when the type is absent.
        if (!_looked) { _looked = true; _flag = AccessTools.TypeByName("PassiveTree.Plugin") is { } t ? AccessTools.Field(t, "DisableVanillaSkills") : null; }
        return _flag?.GetValue(null) is BepInEx.Configuration.ConfigEntry<bool> c && c.Value;
    }
    static System.Reflection.FieldInfo _flag; static bool _looked;

    static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
    {
        var p = Player.m_localPlayer;
        // Only the local player's own Skills instance is affected.
        if (__instance == null || p == null || !ReferenceEquals(__instance, p.GetSkills()) || !PovTakesOver()) return;
        float mul = 1f;
        // Each RavenPassive multiplies into mul, starting from 1.
        foreach (var se in p.GetSEMan().GetStatusEffects())
            if (se is RavenPassive) se.ModifyRaiseSkill(skillType, ref mul);
        factor *= mul;
    }
}

[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStatusEffects))]
internal static class RavenEffectNameColourPatch
{
    static readonly System.Reflection.FieldInfo List = AccessTools.Field(typeof(Hud), "m_statusEffects");
    /// <summary>
    /// Rows already given rich text are remembered so each row is handled once.
    /// </summary>
    static readonly HashSet<RectTransform> Done = new();
    static void Postfix(Hud __instance)
    {
        if (List?.GetValue(__instance) is not List<RectTransform> list) return;
        foreach (var row in list)
        {
            if (row == null || Done.Contains(row)) continue;
            var name = row.GetComponentInChildren<TMPro.TMP_Text>();
            if (name != null && !name.richText) name.richText = true;
            var time = row.Find("TimeText") is { } t ? t.GetComponent<TMPro.TMP_Text>() : null;
            if (time != null && !time.richText) time.richText = true;
            Done.Add(row);
        }
        // Destroyed rows compare equal to null under Unity and are pruned once more than 64 are
        // tracked.
        if (Done.Count > 64) Done.RemoveWhere(r => r == null);
    }
}
