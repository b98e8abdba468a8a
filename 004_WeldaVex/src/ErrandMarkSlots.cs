using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex;

// A small picture laid on the slot of each item that still belongs to the
// running errand. It is an overlay child of the slot, not the item itself, and
// is shown or hidden every time the inventory grid is redrawn.
[HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
internal static class ErrandMarkSlots {
    private const string Name = "RavenWatch_ErrandMark";
    private static readonly Dictionary<InventoryGrid, int> Shown = new();
    private static readonly List<bool> Want = new();

    private static void Postfix(InventoryGrid __instance, Inventory ___m_inventory,
                                List<InventoryElement> ___m_elements) {
        try {
            bool any = ErrandMark.Any;
            Shown.TryGetValue(__instance, out int had);
            // Grids that showed no marks last time and have no errand now are skipped, so redraws
            // cost nothing while no errand is running.
            if (!any && had == 0) return;
            if (___m_inventory == null || ___m_elements == null) return;
            int width = ___m_inventory.GetWidth();
            Want.Clear();
            for (int i = 0; i < ___m_elements.Count; i++) Want.Add(false);
            if (any) {
                foreach (var it in ___m_inventory.GetAllItems()) {
                    // Slots are laid out row by row, so an item at x 3, y 2 on an 8-wide grid sits
                    // in element 19; positions past the element list are ignored.
                    int idx = it.m_gridPos.y * width + it.m_gridPos.x;
                    if (idx >= 0 && idx < Want.Count && ErrandMark.Live(it)) Want[idx] = true;
                }
            }
            int on = 0;
            // Every mark shows the current errand's picture; a null picture still leaves the
            // overlay shown.
            ErrandRun active = any ? Errands.Of(Player.m_localPlayer) : null;
            Sprite pic = active != null ? RavenItem.Icon(active.Munin) : null;
            for (int i = 0; i < ___m_elements.Count; i++) {
                var el = ___m_elements[i];
                if (el == null) continue;
                Transform mine = el.transform.Find(Name);
                // Slots that no longer hold an errand item only have their overlay hidden, so it
                // can be reused on the next redraw.
                if (!Want[i]) {
                    if (mine != null && mine.gameObject.activeSelf) mine.gameObject.SetActive(false);
                    continue;
                }
                if (mine == null) mine = Make(el);
                Image picture = mine.GetComponent<Image>();
                // Sprite and active state are set only when they differ, since this runs on every
                // redraw.
                if (picture.sprite != pic) picture.sprite = pic;
                if (!mine.gameObject.activeSelf) mine.gameObject.SetActive(true);
                on++;
            }
            // Only grids that show marks stay in the dictionary, which is what lets the early
            // return above skip the rest.
            if (on > 0) Shown[__instance] = on;
            else Shown.Remove(__instance);
            // A grid that is never drawn again still sits in the dictionary;
            // these are tiny, so a full one is simply thrown away.
            if (Shown.Count > 16) Shown.Clear();
        } catch (System.Exception e) {
            PatchGuard.Fail("ErrandMarkSlots", e);
        }
    }

    private static Transform Make(InventoryElement el) {
        var go = new GameObject(Name, typeof(RectTransform), typeof(Image));
        RectTransform r = (RectTransform)go.transform;
        // Parented without keeping world position, so the anchors below are relative to the slot.
        r.SetParent(el.transform, false);
        // Pinned to the slot's top-left corner, 2 pixels in, 22 by 22.
        r.anchorMin = r.anchorMax = new Vector2(0, 1);
        r.pivot = new Vector2(0, 1);
        r.anchoredPosition = new Vector2(2, -2);
        r.sizeDelta = new Vector2(22, 22);
        Image img = go.GetComponent<Image>();
        // The overlay must not catch clicks meant for the slot beneath it.
        img.raycastTarget = false;
        img.preserveAspect = true;
        img.color = Color.white;
        return r;
    }
}
