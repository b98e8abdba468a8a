/*
 * Harmony patches keep blueprint objects as placed. Marked carts are held still, far blueprint
 * pieces start as distant, marked pieces skip wear and all damage paths, copied item stands lose
 * their hover text and use, and hammer removal is refused for anyone who is not a story author.
 * The wear and damage patches share BlueprintWearPatch's per-instance cache; BlueprintFrame.Set
 * clears it and Forget trims it one piece at a time. The mod's no-build areas are also merged into
 * the game's check.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // A cart that belongs to a blueprint is held still as soon as it wakes.
    [HarmonyPatch(typeof(Vagon), "Awake")]
    static class BlueprintCartPatch
    {
        static void Postfix(Vagon __instance)
        {
            // Failures are handed to PatchGuard.Fail so the cart's own Awake result stands.
            try
            {
                var nv = __instance.GetComponent<ZNetView>();
                if (Blueprint.Marked(nv)) Blueprint.Still(__instance);
            }
            catch (Exception e) { PatchGuard.Fail("BlueprintCartPatch", e); }
        }
    }

    // A blueprint piece that is far away starts as a distant object.
    [HarmonyPatch(typeof(ZNetView), "Awake")]
    static class BlueprintFarPatch
    {
        static void Prefix(ZNetView __instance)
        {
            try
            {
                // As a prefix, this reads the ZDO the view is being created with and sets
                // m_distant before Awake uses it.
                if (ZNetView.m_initZDO != null && Blueprint.IsFar(ZNetView.m_initZDO))
                    __instance.m_distant = true;
            }
            catch (Exception e) { PatchGuard.Fail("BlueprintFarPatch", e); }
        }
    }

    // A blueprint part is never worn down.
    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    static class BlueprintWearPatch
    {
        // Keyed by instance id: whether a piece is marked is remembered per piece.
        readonly static Dictionary<int, bool> Known = new Dictionary<int, bool>();

        // Forget a piece the moment it is destroyed instead of letting it live until the cap.
        internal static void Forget(GameObject g)
        {
            WearNTear w = g != null ? g.GetComponent<WearNTear>() : null;
            // The key is the WearNTear component's instance id, matching what IsMarked stores.
            if (w != null) Known.Remove(w.GetInstanceID());
        }

        // Called when a blueprint frame changes while the game runs.
        internal static void ForgetAll()
        {
            Known.Clear();
        }

        static bool Prefix(WearNTear __instance)
        {
            // Returning false skips the game's UpdateWear for marked pieces.
            return !IsMarked(__instance);
        }

        internal static bool IsMarked(WearNTear w)
        {
            // Once per piece, not every frame.  An invalid view is never kept.
            int id = w.GetInstanceID();
            bool was;
            if (!Known.TryGetValue(id, out was))
            {
                var nv = w.GetComponent<ZNetView>();
                // An invalid view is answered without caching, so the piece is checked again once
                // its view is valid.
                if (nv == null || !nv.IsValid()) return false;

                // Reference is consulted only when the piece carries no blueprint mark.
                was = Blueprint.Marked(nv) || Reference(w, nv);

                // A wipe is safe here: a piece that is asked about again simply walks
                // the chain once more, and the answer is the same.
                if (Known.Count > 50000) Known.Clear();
                Known[id] = was;
            }
            return was;
        }

        // A piece without a blueprint link still counts when it stands inside an author frame.
        static bool Reference(WearNTear w, ZNetView nv)
        {
            // A piece with a link already has its blueprint, and this
            // serves only the ones without one.
            if (nv.GetZDO().GetString("RavenWatch_bpOf", "").Length != 0) return false;

            Vector3 c;
            Quaternion rot;
            string name;
            // The name and frame are discarded; only whether the position falls inside an author
            // frame matters.
            return LocParts.AuthorFrame(w.transform.position, out name, out c, out rot);
        }
    }

    // A marked piece takes no damage over the network either.
    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    static class BlueprintDamagePatch
    {
        static bool Prefix(WearNTear __instance)
        {
            // Skipping RPC_Damage drops the hit entirely for marked pieces.
            return !BlueprintWearPatch.IsMarked(__instance);
        }
    }

    // ApplyDamage can be reached without going through RPC_Damage at all, so it needs the
    // same rule, and it reports that no damage was applied.
    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    static class BlueprintApplyDamagePatch
    {
        static bool Prefix(WearNTear __instance, ref bool __result)
        {
            if (!BlueprintWearPatch.IsMarked(__instance)) return true;
            // A false result tells callers that no damage was applied.
            __result = false;
            return false;
        }
    }

    // The mod's own no-build areas are added to the game's.
    [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
    static class LocNoBuildPatch
    {
        static void Postfix(Vector3 point, ref bool __result)
        {
            // This only ever turns false into true, so the game's own no-build areas still apply.
            if (!__result && Locs.InNoBuild(point)) __result = true;
        }
    }

    // A trophy stand copied from a blueprint is scenery: its hover text is empty unless
    // a touch script answers for it.  Runs last so nothing else overrides the answer.
    [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
    [HarmonyPriority(Priority.Last)]
    static class BlueprintStandHoverPatch
    {
        static void Postfix(ItemStand __instance, ref string __result)
        {
            var touch = __instance.GetComponent<LocTouch>();
            // An active touch script supplies its own text before the copy check can empty it.
            if (touch != null && touch.On) { __result = touch.GetHoverText(); return; }
            if (Blueprint.Copy(__instance.GetComponent<ZNetView>())) __result = "";
        }
    }
    // The stand's name is a separate method from its text, and both have to go.
    [HarmonyPatch(typeof(ItemStand), "GetHoverName"), HarmonyPriority(Priority.Last)]
    static class BlueprintStandNamePatch
    {
        static void Postfix(ItemStand __instance, ref string __result)
        {
            var touch = __instance.GetComponent<LocTouch>();
            if (touch != null && touch.On) { __result = touch.GetHoverName(); return; }
            if (Blueprint.Copy(__instance.GetComponent<ZNetView>())) __result = "";
        }
    }
    /// <summary>
    /// Use on a copied stand reports as handled without running the original, so nothing is placed
    /// on or taken from it.
    /// </summary>
    [HarmonyPatch(typeof(ItemStand), "UseItem")]
    static class BlueprintStandUsePatch
    {
        static bool Prefix(ItemStand __instance, Humanoid user, ref bool __result)
        {
            if (!Blueprint.Copy(__instance.GetComponent<ZNetView>())) return true;
            __result = true;
            return false;
        }
    }

    // Picking a marked piece up with the hammer is refused, with a message.
    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    static class BlueprintHammerPatch
    {
        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // A null piece is left to the game's own check.
            if (piece == null) return true;
            // Story authors, and pieces without a blueprint mark, pass through to the normal
            // check.
            if (Perches.StoryAuthor || !Blueprint.Marked(piece.GetComponent<ZNetView>())) return true;

            __instance.Message(MessageHud.MessageType.Center, Lang.T("Цього не розібрати: воно належить цьому місцю."));
            // The refusal is returned as false after the message is shown.
            __result = false;
            return false;
        }
    }
}
