/*
 * Tags items gathered for the current errand with a stamp in their custom data and keeps the
 * inventory from mixing them with ordinary items of the same kind. Stamp is read from the local
 * player's run and cached per frame. Live compares an item's stored value with it, so stamps from
 * an earlier run stop counting without being removed. The AddItem and CanAddItem patches record
 * the incoming item in Adding, and the two stack-lookup patches read it to pick or count only
 * stacks whose mark matches. Take spends marked items before others, and Clear strips the key when
 * the run ends.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex;

// An item belongs to the current errand when it carries the errand's stamp — the
// run's id and the day it was given — as custom data. Marked and unmarked items
// of the same kind are kept in separate stacks.
internal static class ErrandMark
{
    /// <summary>
    /// Custom-data key that holds the stamp; Clear removes only this key and leaves other custom
    /// data on the item.
    /// </summary>
    internal const string Key = "RavenWatch_errandItem";

    // the item being added right now, so the stack lookups can tell marked from unmarked
    [System.ThreadStatic] internal static ItemDrop.ItemData Adding;

    // The current stamp, rebuilt at most once per frame.
    private static string _stamp = "";
    /// <summary>
    /// -1 never equals a frame count, so the first read builds the stamp; Clear sets it back to
    /// force a rebuild.
    /// </summary>
    private static int _frame = -1;

    internal static string Stamp
    {
        get
        {
            if (_frame == Time.frameCount) return _stamp;
            _frame = Time.frameCount;
            var r = Player.m_localPlayer != null ? Errands.Of(Player.m_localPlayer) : null;
            // With no local player, run or definition the stamp is empty, which makes Any false
            // and every item read as unmarked.
            _stamp = r != null && r.Def != null ? Of(r) : "";
            return _stamp;
        }
    }

    internal static bool Any => Stamp.Length > 0;

    /// <summary>
    /// The day is formatted in invariant culture, so a run with id "r1" given on day 12 stamps
    /// "r1@12" whatever the player's locale.
    /// </summary>
    internal static string Of(ErrandRun r) => r.Id + "@" + r.Given.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Marked only when the stored value equals the current stamp; a value from another run or day
    /// fails the comparison, and an empty stamp gives false.
    /// </summary>
    internal static bool Live(ItemDrop.ItemData it)
        => it != null && it.m_customData != null && it.m_customData.Count > 0
           && Stamp is { Length: > 0 } s && it.m_customData.TryGetValue(Key, out var t) && t == s;

    internal static void Put(ItemDrop.ItemData it)
    {
        var s = Stamp;
        // Nothing is written without a current stamp, so Put outside a run leaves the item
        // unchanged.
        if (it != null && s.Length > 0) it.m_customData[Key] = s;
    }

    // When the run ends, the marks come off everything in the bag.
    internal static void Clear(Player p)
    {
        if (p == null || p.GetInventory() == null) return;
        var any = false;
        foreach (var it in p.GetInventory().GetAllItems())
            if (it.m_customData != null && it.m_customData.Remove(Key)) any = true;
        // Resetting the frame makes the next Stamp read rebuild instead of returning the value
        // cached earlier this frame.
        _frame = -1;
        if (any) Errands.Log("errand marks taken off the bag's things");
    }

    // Marked items of the kind are taken first, then any others of that kind.
    internal static void Take(Player p, string prefab, int n)
    {
        var inv = p.GetInventory();
        var nm = Trust.FindName(p, prefab);
        // Loops over a copy because RemoveItem changes the inventory's list.
        foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
        {
            if (n <= 0) break;
            if (it.m_shared.m_name != nm || !Live(it)) continue;
            // Asked for 5 with a marked stack of 3, all 3 go here and 2 are left for the removal
            // by name below.
            var k = Mathf.Min(n, it.m_stack);
            inv.RemoveItem(it, k);
            n -= k;
        }
        // The rest is removed by item name, which can take unmarked items of that kind.
        if (n > 0) inv.RemoveItem(nm, n, -1, false);
    }
}

// A marked and an unmarked item are not the same type, so they don't merge.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsSameType))]
internal static class ErrandMarkSameType
{
    private static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData other, ref bool __result)
    {
        // Only turns a match into a mismatch, never the reverse; with no stamp the game's own
        // answer stands.
        if (__result && ErrandMark.Any && ErrandMark.Live(__instance) != ErrandMark.Live(other)) __result = false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
internal static class ErrandMarkAdd
{
    // The previous Adding is saved in state and restored by the finalizer even when AddItem
    // throws, so a nested add gives back the outer item.
    private static void Prefix(ItemDrop.ItemData item, out ItemDrop.ItemData __state) { __state = ErrandMark.Adding; ErrandMark.Adding = item; }
    private static System.Exception Finalizer(System.Exception __exception, ItemDrop.ItemData __state) { ErrandMark.Adding = __state; return __exception; }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
internal static class ErrandMarkAddAt
{
    private static void Prefix(ItemDrop.ItemData item, out ItemDrop.ItemData __state) { __state = ErrandMark.Adding; ErrandMark.Adding = item; }
    private static System.Exception Finalizer(System.Exception __exception, ItemDrop.ItemData __state) { ErrandMark.Adding = __state; return __exception; }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
internal static class ErrandMarkCanAdd
{
    private static void Prefix(ItemDrop.ItemData item, out ItemDrop.ItemData __state) { __state = ErrandMark.Adding; ErrandMark.Adding = item; }
    private static System.Exception Finalizer(System.Exception __exception, ItemDrop.ItemData __state) { ErrandMark.Adding = __state; return __exception; }
}

[HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
internal static class ErrandMarkFreeStack
{
    /// <summary>
    /// Replaces the game's lookup while a stamp exists: the first stack with the same name, quality
    /// and world level, room left, and the same mark as the item being added.
    /// </summary>
    private static bool Prefix(List<ItemDrop.ItemData> ___m_inventory, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
    {
        if (!ErrandMark.Any) return true;
        // With no item being added, Adding is null and Live gives false, so only unmarked stacks
        // match.
        var mark = ErrandMark.Live(ErrandMark.Adding);
        __result = null;
        foreach (var i in ___m_inventory)
            if (i.m_shared.m_name == name && i.m_quality == quality && i.m_stack < i.m_shared.m_maxStackSize
                && i.m_worldLevel == worldLevel && ErrandMark.Live(i) == mark) { __result = i; break; }
        // Returning false skips the original method, leaving null when no stack fits.
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), "FindFreeStackSpace")]
internal static class ErrandMarkFreeSpace
{
    /// <summary>
    /// Sums room only in stacks whose mark matches the incoming item: with max 50, a marked stack
    /// of 40 and an unmarked one of 45, adding a marked item gives 10.
    /// </summary>
    private static bool Prefix(List<ItemDrop.ItemData> ___m_inventory, string name, float worldLevel, ref int __result)
    {
        if (!ErrandMark.Any) return true;
        var mark = ErrandMark.Live(ErrandMark.Adding);
        var n = 0;
        foreach (var i in ___m_inventory)
            if (i.m_shared.m_name == name && i.m_stack < i.m_shared.m_maxStackSize && i.m_worldLevel == worldLevel
                && ErrandMark.Live(i) == mark) n += i.m_shared.m_maxStackSize - i.m_stack;
        __result = n;
        return false;
    }
}

// A marked item's tooltip names the errand it was gathered for.
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class ErrandMarkTooltip
{
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        // A failure goes to PatchGuard.Fail, so the tooltip still shows without the errand line.
        try
        {
            if (!ErrandMark.Live(item)) return;
            var r = Errands.Of(Player.m_localPlayer);
            if (r == null || r.Def == null) return;
            __result = __result + "\n\n<color=#E8C04A>" + Lang.F("Добуто для доручення Одіна «{0}»", Lang.T(r.Def.Name)) + "</color>";
        }
        catch (System.Exception e) { PatchGuard.Fail("ErrandMarkTooltip", e); }
    }
}
