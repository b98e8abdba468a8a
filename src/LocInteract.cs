/*
 * Harmony patches that stop the player from using parts of a blueprint copy. A prefix on
 * Player.Interact sends stand use to an enabled LocTouch. Without one, it blocks any stand of a
 * copy, beds that NpcResident gives a line, and chests of places that lock them. LocChestLock.Shut
 * holds the chest rule and is shared with the hover patches, which blank a shut chest's hover
 * text. A guide point postfix unregisters the guide text when the guide stands in a copy or in the
 * author's own place.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Interaction with a copy's stands, beds and chests.
    [HarmonyPatch(typeof(Player), "Interact")]
    [HarmonyPriority(Priority.First)]
    internal static class LocInteractPatch
    {
        /// <summary>
        /// Looked up once by reflection; if the lookup fails this is null and the interaction still
        /// runs, only without the animation.
        /// </summary>
        private static readonly MethodInfo Anim =
            AccessTools.Method(typeof(Humanoid), "DoInteractAnimation");

        /// <summary>
        /// Returning false skips the game's Interact and returning true lets it run, so every
        /// branch that does not claim the object returns true.
        /// </summary>
        private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
        {
            try
            {
                if (go == null || __instance.InAttack() || __instance.InDodge())
                    return true;
                ItemStand stand = go.GetComponentInParent<ItemStand>();
                if (stand != null)
                {
                    LocTouch touch = stand.GetComponent<LocTouch>();
                    if (touch != null && touch.On)
                    {
                        // The animation plays only when LocTouch reports that the interaction took
                        // effect.
                        if (touch.Interact(__instance, hold, alt) && Anim != null)
                            Anim.Invoke(__instance, new object[] { stand.gameObject });
                        // The game's Interact is skipped even when touch.Interact returned false,
                        // so an enabled LocTouch alone decides what the stand does.
                        return false;
                    }

                    // Any other stand that belongs to a copy stays shut.
                    return !Blueprint.Copy(stand.GetComponent<ZNetView>());
                }

                if (NpcResident.GivenLine(go.GetComponentInParent<Bed>()) != null)
                    return false;
                // Shut is false for a chest outside a locking copy, and then the game's Interact
                // runs.
                return !LocChestLock.Shut(go.GetComponentInParent<Container>());
            }
            catch (Exception e)
            {
                PatchGuard.Fail("LocInteractPatch", e);
                // On an exception the game's own Interact runs as if no patch were present.
                return true;
            }
        }
    }

    internal static class LocChestLock
    {
        /// <summary>
        /// True only when the container's network view belongs to a copy whose place, found through
        /// the KOf stamp, is known and has LockChests set.
        /// </summary>
        internal static bool Shut(Container c)
        {
            ZNetView nv = c != null ? c.GetComponentInParent<ZNetView>() : null;
            if (!Blueprint.Copy(nv))
                return false;
            Loc loc = Locs.Get(nv.GetZDO().GetString(LocParts.KOf, ""));
            return loc != null && loc.LockChests;
        }
    }

    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class LocChestHoverPatch
    {
        /// <summary>
        /// Priority.Last makes this postfix run after the others, so the emptied text is the one
        /// that stays.
        /// </summary>
        private static void Postfix(Container __instance, ref string __result)
        {
            if (LocChestLock.Shut(__instance))
                __result = "";
        }
    }

    [HarmonyPatch(typeof(GuidePoint), "Start")]
    internal static class LocGuidePatch
    {
        private static void Postfix(GuidePoint __instance)
        {
            try
            {
                // The position test covers the author's own place, whose pieces carry no copy
                // stamp.
                if (Blueprint.Copy(__instance.GetComponentInParent<ZNetView>())
                    || Locs.InAuthorCopy(__instance.transform.position))
                    Raven.UnregisterStaticText(__instance.m_text);
            }
            catch (Exception e)
            {
                PatchGuard.Fail("LocGuidePatch", e);
            }
        }
    }
}
