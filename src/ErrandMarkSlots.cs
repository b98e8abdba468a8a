/*
 * Draws a raven icon on each inventory slot holding an item marked for the current errand, after
 * the grid's own UpdateGui has run. Each call builds the per-slot Want list from item grid
 * positions, then shows or creates the icon on wanted slots and hides it on the rest. Shown
 * remembers how many icons each grid has up, so a grid with none is skipped while no errand runs.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex;

// Slots holding a marked item show the raven's icon in their top-left corner.
[HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
internal static class ErrandMarkSlots
{
    /// <summary>
    /// Icons are created under this name and found again by it, so a slot holds at most one.
    /// </summary>
    private const string Name = "RavenWatch_ErrandMark";
    // grids that currently show marks, with how many
    private static readonly Dictionary<InventoryGrid, int> Shown = new();

    private static void Postfix(InventoryGrid __instance, Inventory ___m_inventory, List<InventoryElement> ___m_elements)
    {
        try
        {
            var on = ErrandMark.Any;
            Shown.TryGetValue(__instance, out var had);
            // With no stamp but icons still up, the pass runs anyway so they get hidden.
            if (!on && had == 0) return;
            if (___m_inventory == null || ___m_elements == null) return;
            var width = ___m_inventory.GetWidth();
            Want.Clear();
            for (var i = 0; i < ___m_elements.Count; i++) Want.Add(false);
            if (on)
                foreach (var it in ___m_inventory.GetAllItems())
                {
                    // Slots are counted row by row: width 8 and grid position (3, 2) give 2*8+3 =
                    // 19.
                    var slot = it.m_gridPos.y * width + it.m_gridPos.x;
                    if (slot >= 0 && slot < Want.Count && ErrandMark.Live(it)) Want[slot] = true;
                }
            var placed = 0;
            var r = on ? Errands.Of(Player.m_localPlayer) : null;
            var spr = r != null ? RavenItem.Icon(r.Munin) : null;
            for (var j = 0; j < ___m_elements.Count; j++)
            {
                var el = ___m_elements[j];
                if (el == null) continue;
                var mark = el.transform.Find(Name);
                if (!Want[j])
                {
                    if (mark != null && mark.gameObject.activeSelf) mark.gameObject.SetActive(false);
                    continue;
                }
                if (mark == null) mark = Make(el);
                var img = mark.GetComponent<Image>();
                // The sprite follows the run's Munin flag and is assigned only when it differs.
                if (img.sprite != spr) img.sprite = spr;
                if (!mark.gameObject.activeSelf) mark.gameObject.SetActive(true);
                placed++;
            }
            if (placed > 0) Shown[__instance] = placed; else Shown.Remove(__instance);
            if (Shown.Count > 16) Shown.Clear(); // grids no longer drawn are forgotten
        }
        catch (System.Exception e) { PatchGuard.Fail("ErrandMarkSlots", e); }
    }

    // a small icon pinned to the slot's top-left corner
    private static RectTransform Make(InventoryElement el)
    {
        var go = new GameObject(Name, typeof(RectTransform), typeof(Image));
        var rt = (RectTransform)go.transform;
        // false keeps the local layout values rather than the world position.
        rt.SetParent(el.transform, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); // a slot pivots at its middle; pin to its top-left
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(2f, -2f);
        rt.sizeDelta = new Vector2(22f, 22f);
        var img = go.GetComponent<Image>();
        // Not a raycast target, so clicks and hovers reach the slot beneath.
        img.raycastTarget = false;
        img.preserveAspect = true;
        img.color = Color.white;
        return rt;
    }

    // per slot: whether it holds a marked item
    private static readonly List<bool> Want = new();
}
