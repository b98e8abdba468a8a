/*
 * Routes questions about the mod's two boxes, the raven pouch and the parcel, to whichever one
 * owns a given container or inventory, and uses Harmony patches to keep them out of another mod's
 * world-chest test and out of the game's container saving.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace WeldaVex
{
    // The mod's own boxes — the raven's pouch and the parcel — asked as one.
    internal static class Boxes
    {
        internal static bool Is(Container c)
        {
            return c != null && (c == RavenPouch.Box || c == PostParcel.Box);
        }

        internal static bool Is(Inventory inv)
        {
            return RavenPouch.Is(inv) || PostParcel.Is(inv);
        }

        internal static bool Loading(Inventory inv)
        {
            // Any inventory that is not the parcel's is answered by the pouch, even one that
            // belongs to neither box.
            return PostParcel.Is(inv) ? PostParcel.Loading : RavenPouch.Loading;
        }

        internal static int Room(Inventory inv, ItemDrop.ItemData item)
        {
            return PostParcel.Is(inv) ? PostParcel.Room(item) : RavenPouch.Room(item);
        }

        internal static bool Accepts(Inventory inv, ItemDrop.ItemData item)
        {
            return PostParcel.Is(inv) ? PostParcel.Accepts(item) : RavenPouch.Accepts(item);
        }
    }

    // Another mod's world-chest test must not count these boxes.
    [HarmonyPatch]
    internal static class BoxesNotWorldChests
    {
        static MethodBase _target;

        static bool Prepare()
        {
            // Returning false from Prepare makes Harmony skip this patch when the other mod's type
            // or its IsWorld(Container) overload is not loaded.
            Type t = AccessTools.TypeByName("PassiveTree.WorldChests");
            _target = t != null ? AccessTools.Method(t, "IsWorld", new[] { typeof(Container) }) : null;
            return _target != null;
        }

        static MethodBase TargetMethod() => _target;

        static void Postfix(Container __0, ref bool __result)
        {
            // `__0` is the tested container; only a true answer for one of our boxes is turned
            // false.
            if (__result && Boxes.Is(__0)) __result = false;
        }
    }

    // These boxes live only in memory; the game never saves them.
    [HarmonyPatch(typeof(Container), "Save")]
    internal static class BoxesNoSave
    {
        /// <summary>
        /// A false prefix result skips the game's Save, so only these two boxes go unsaved.
        /// </summary>
        static bool Prefix(Container __instance) => !Boxes.Is(__instance);
    }
}
