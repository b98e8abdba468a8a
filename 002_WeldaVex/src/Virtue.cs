/*
 * Defines RavenPassive, the status effect that Perks.Apply creates for each worn raven. Its
 * tooltip shows the perk text, power, satiety and passives, and its icon shows power or an away
 * clock. A Harmony prefix on Skills.RaiseSkill multiplies the local player's skill gain factor by
 * the raven effects' raise-skill modifiers, but only while a flag read by reflection from the type
 * "PassiveTree.Plugin" is on.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal class RavenPassive : SE_Stats
    {
        public string Text = "";
        public bool Munin;
        // Time the raven comes back; zero means home.
        public float AwayUntil;

        public override string GetTooltipString()
        {
            // Shows Power.Current over the rounded Power.MaxWorn, then the worn raven's satiety
            // line and its passives with onShoulder true.
            return Lang.F("{0}\nСила: {1}/{2}{3}{4}", Text, Power.Current(Munin), Mathf.RoundToInt(Power.MaxWorn(Munin)), Perks.Fullness(Trust.Worn(Munin)), Perks.Passives(Munin, true));
        }

        // Memo keyed on the shown value, so the text is only rebuilt
        // when the number changes.
        private int _shown = int.MinValue;
        private string _text = "";
        public override string GetIconText()
        {
            // Signed: power when home, negative away clock when away.
            int v = AwayUntil > Time.time ? -1 - Mathf.CeilToInt(AwayUntil - Time.time) : Power.Current(Munin);
            // With 4.2 s left, v is -1 - 5 = -6 and the clock shows 5. The -1 keeps a power
            // reading of zero apart from away values.
            if (v == _shown) return _text;
            _shown = v;
            _text = v < 0 ? "<size=150%><b><color=#FF5A5A>" + RavenAbilities.Clock(-1 - v) + "</color></b></size>"
                : "<size=150%><b><color=" + (Munin ? "#FF6A4D" : "#7FD0FF") + ">" + v + "</color></b></size>";
            return _text;
        }
    }

    /// <summary>
    /// HarmonyBefore places this prefix ahead of the patch with that Harmony id.
    /// </summary>
    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    [HarmonyBefore("treextr.pathofvalheiman")]
    static class RavenSkillGainPatch
    {
        // The raven passives' skill gain is applied here only while
        // Path of Valheim's DisableVanillaSkills is on.
        private static System.Reflection.FieldInfo _flag;
        private static bool _looked;
        private static bool PovTakesOver()
        {
            // The type and field are looked up only once; if either is absent, the field stays
            // null and every call returns false. The ConfigEntry's Value is read on each call, so
            // a change to it applies at once.
            if (!_looked)
            {
                _looked = true;
                Type t = AccessTools.TypeByName("PassiveTree.Plugin");
                _flag = t != null ? AccessTools.Field(t, "DisableVanillaSkills") : null;
            }
            BepInEx.Configuration.ConfigEntry<bool> cfg =
                _flag != null ? _flag.GetValue(null) as BepInEx.Configuration.ConfigEntry<bool> : null;
            return cfg != null && cfg.Value;
        }
        static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            Player p = Player.m_localPlayer;
            // Only the local player's own Skills instance is adjusted.
            if (__instance == null || p == null || !object.ReferenceEquals(__instance,
                p.GetSkills()) || !PovTakesOver()) return;
            // x starts at 1, and each RavenPassive's ModifyRaiseSkill adjusts it; the result then
            // scales factor.
            float x = 1f;
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
            {
                if (!(se is RavenPassive)) continue;
                se.ModifyRaiseSkill(skillType, ref x);
            }

            factor = factor * x;
        }
    }
}
