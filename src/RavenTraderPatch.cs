/*
 * A Harmony postfix on Trader.GetAvailableItems extends only a trader whose object name or m_name
 * contains Haldor, ignoring case. It adds both ravens, the fate stone, the letter and whatever
 * WsItems.ForSale returns for the local player. Offer skips a missing prefab, a non-positive price
 * and any prefab name already in the list. It reuses one cached TradeItem per prefab name across
 * calls.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

/// <summary>
/// Adds the ravens and their goods to Haldor's trade list, appended to the list he offers.
/// </summary>
[HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
internal static class RavenTraderPatch
{
    private static void Postfix(Trader __instance, List<Trader.TradeItem> __result)
    {
        if (!RavenItem.Enabled || __result == null) return;
        bool isHaldor = __instance.gameObject.name.IndexOf("Haldor", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || (__instance.m_name != null && __instance.m_name.IndexOf("haldor", System.StringComparison.OrdinalIgnoreCase) >= 0);
        if (!isHaldor) return;

        Offer(__result, RavenItem.Hugin, RavenItem.HuginPrice);
        Offer(__result, RavenItem.Munin, RavenItem.MuninPrice);
        Offer(__result, RavenItem.Reroll, RavenItem.RerollPrice);
        Offer(__result, RavenItem.Letter, RavenItem.LetterPrice);
        foreach (var kv in WsItems.ForSale(Player.m_localPlayer)) Offer(__result, kv.Key, kv.Value);
    }

    // Own TradeItem copies, kept per prefab name and reused between calls.
    private static readonly Dictionary<string, Trader.TradeItem> Made = new();

    private static void Offer(List<Trader.TradeItem> list, GameObject prefab, int price)
    {
        if (prefab == null || price <= 0) return;
        // Matching is by prefab name, so an item already in the game's list, or one added earlier
        // in this call, is not doubled.
        foreach (var ti in list) if (ti.m_prefab != null && ti.m_prefab.name == prefab.name) return;
        var drop = prefab.GetComponent<ItemDrop>();

        // A cached entry is reused only while it still points at this prefab's ItemDrop; otherwise
        // a new entry replaces it in Made.
        if (Made.TryGetValue(prefab.name, out var old) && old.m_prefab == drop)
        {
            old.m_price = price; // the price may have changed since the copy was made
            list.Add(old);
            return;
        }
        var ti2 = new Trader.TradeItem();
        Made[prefab.name] = ti2;
        ti2.m_prefab = drop;
        ti2.m_stack = 1;
        ti2.m_price = price;
        ti2.m_requiredGlobalKey = "";
        ti2.m_buyKey = "";
        ti2.m_incrementKey = "";
        ti2.m_name = "";
        ti2.m_tooltip = "";
        ti2.m_buyPlayerEffects = new EffectList();
        list.Add(ti2);
    }
}
