/*
 * A Harmony postfix on the six-argument ItemData.GetTooltip overload leaves non-raven items
 * untouched. For a raven it builds one extra string from Trust, Perks, Nicks and Power, and
 * Sleeping chooses among three endings by whether the perks are rolled and the raven is active.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WeldaVex;

/// <summary>
/// The raven's tooltip: rank, owner, nickname, strength, whether it sleeps, and its perks.
/// Appended after the game's own tooltip text.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class RavenTooltipPatch
{
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        if (!RavenItem.IsRaven(item, out bool munin)) return;

        // The rank line appears only once the perks are rolled, and its leading blank line keeps
        // it apart from the game's text.
        string extra = Perks.Rolled(item) ? "\n\n" + Trust.RankLine(munin, item) : "";
        string owner = Trust.OwnerName(item);
        if (!string.IsNullOrEmpty(owner)) extra += Lang.F("\nВірний: {0}", owner);
        var nk = Perks.Rolled(item) ? Nicks.Current(item) : null;
        if (nk != null) extra += Lang.F("\nПрізвисько: <color={0}>{1}</color>", Nicks.Hex(nk.K), nk.Name);
        // The current power is floored over the rounded strength, so 7.9 and 12.4 print as 7/12.
        if (Perks.Rolled(item)) extra += Lang.F("\nСила: <color=orange>{0}/{1}</color>",
            Mathf.FloorToInt(Power.Get(item)), Mathf.RoundToInt(Trust.Strength(item)));

        __result += extra + Sleeping(item) + Perks.Describe(item);
    }

    /// <summary>Whether the raven still sleeps, and how to wake it by the rite.</summary>
    private static string Sleeping(ItemDrop.ItemData item)
    {
        // Only the first rite step is named; with no steps the bracketed hint is empty.
        var step = Trust.Steps().Count > 0 ? Trust.Steps()[0] : null;
        string how = step != null ? Lang.F(" ({0} ×{1} біля Жертовних каменів)", step.Name, step.Count) : "";

        if (!Perks.Rolled(item))
            return Lang.F("\n\n<color=#9a9a9a>Спить — розбуди ритуалом{0}, тоді відкриються благо й тягар.</color>", how)
                 + "\n\n<color=#b8a27a><i>" + Lang.T("Уламок чиєїсь пам'яті: ворони тих, хто продав себе Хель, блукають без господаря, а Хальдор їх ловить.") + "</i></color>";
        // An active raven adds nothing here; a rolled but inactive one gets the red sleep line.
        if (Trust.Active(item)) return "";
        return Lang.F("\n\n<color=#FF5A5A><b>Спить</b></color> — розбуди ритуалом{0}.", how);
    }
}
