/*
 * Harmony prefixes on the inventory screen keep raven items from being selected or right-clicked
 * out of another player's grave container. A right-clicked raven in your own grave is sent to the
 * shoulder instead. GraveRavens.TakeAllBut decides whether Inventory.MoveAll runs. Each prefix
 * returns true on an exception, so the game's own method still runs.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // A raven in a stranger's grave cannot be taken; one in your own grave
    // goes back to the shoulder on right click.
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class GraveRavensClickPatch
    {
        /// <summary>
        /// If either reflected field is missing, no click is blocked.
        /// </summary>
        static readonly FieldInfo Grid = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
        static readonly FieldInfo Current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        /// <summary>
        /// Blocks only when the clicked grid is the container grid and the open container's
        /// inventory belongs to a foreign grave. In that case NoTaking is called.
        /// </summary>
        internal static bool Blocked(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
        {
            bool munin;
            if (gui == null || grid == null || item == null || !RavenItem.IsRaven(item, out munin)) return false;
            if (Grid == null || Current == null || !ReferenceEquals(Grid.GetValue(gui), grid)) return false;
            var container = Current.GetValue(gui) as Container;
            if (container == null || GraveRavens.ForeignGraveOf(container.GetInventory()) == null) return false;
            GraveRavens.NoTaking(munin);
            return true;
        }

        /// <summary>
        /// Returns true only when the grave is the player's own and RavenSeat.FromGrave succeeds.
        /// </summary>
        internal static bool ToShoulder(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
        {
            bool munin;
            if (gui == null || grid == null || item == null || !RavenItem.IsRaven(item, out munin)) return false;
            if (Grid == null || !ReferenceEquals(Grid.GetValue(gui), grid)) return false;
            Inventory inv = grid.GetInventory();
            return GraveRavens.OwnGrave(inv) && RavenSeat.FromGrave(Player.m_localPlayer, inv, item, false);
        }

        /// <summary>
        /// Returning false skips OnSelectedItem.
        /// </summary>
        static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            try { return !Blocked(__instance, grid, item); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class GraveRavensRightClickPatch
    {
        static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            try
            {
                // A blocked click stops before ToShoulder. A successful move to the shoulder also
                // skips the vanilla right-click.
                return !GraveRavensClickPatch.Blocked(__instance, grid, item)
                    && !GraveRavensClickPatch.ToShoulder(__instance, grid, item);
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Inventory), "MoveAll")]
    internal static class GraveRavensTakeAllPatch
    {
        static bool Prefix(Inventory __instance, Inventory fromInventory)
        {
            try { return GraveRavens.TakeAllBut(__instance, fromInventory); }
            catch { return true; }
        }
    }
}
