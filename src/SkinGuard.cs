using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Stops the ravens from ending up on the player's body. A ShoulderPin is
    /// a real child of the player's body, so a worn skin whose bone names match
    /// a raven's can end up tied to the raven's bones instead of the body's.
    /// Every such bone is tied back to the body bone of the same name, and a
    /// root bone inside a raven goes back to the body's root bone.
    /// </summary>
    internal static class SkinGuard
    {
        /// <summary>
        /// Shared by every call and cleared at the start of Fix, so it only holds the ravens of the
        /// body being fixed.
        /// </summary>
        private static readonly List<Transform> Ravens = new List<Transform>();

        internal static void Fix(VisEquipment vis)
        {
            if (vis == null || vis.m_bodyModel == null) return;
            Transform root = vis.transform;
            Ravens.Clear();
            foreach (ShoulderPin pin in root.GetComponentsInChildren<ShoulderPin>(true)) Ravens.Add(pin.transform);
            // With no ravens on this body no bone can be tied to one, so nothing is scanned.
            if (Ravens.Count == 0) return;

            Dictionary<string, Transform> body = null;
            foreach (SkinnedMeshRenderer sm in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The body's own mesh and the ravens' own meshes are left as they are; only worn
                // skins outside a raven are looked at.
                if (sm == null || sm == vis.m_bodyModel || InRaven(sm.transform)) continue;
                // The bones array is a copy, so changes only take effect when it is assigned back
                // below.
                Transform[] bones = sm.bones;
                if (bones == null) continue;
                bool changed = false;
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == null || !InRaven(bones[i])) continue;
                    // The body's bone map is built at most once per call, and only when a raven
                    // bone is actually found.
                    if (body == null) body = BodyBones(vis.m_bodyModel);
                    // A raven bone with no body bone of the same name is left in place.
                    if (body.TryGetValue(bones[i].name, out Transform replacement))
                    {
                        bones[i] = replacement;
                        changed = true;
                    }
                }
                if (!changed) continue;
                sm.bones = bones;
                // The root bone is only moved when it lies inside a raven, and only for a skin
                // that had some bone replaced.
                if (sm.rootBone != null && InRaven(sm.rootBone)) sm.rootBone = vis.m_bodyModel.rootBone;
                Plugin.Instance.Log("Worn skin " + sm.name + " was tied to a raven's bones: set back on the body");
            }
        }

        private static bool InRaven(Transform t)
        {
            for (int i = 0; i < Ravens.Count; i++)
                if (Ravens[i] != null && t.IsChildOf(Ravens[i])) return true;
            return false;
        }

        private static Dictionary<string, Transform> BodyBones(SkinnedMeshRenderer body)
        {
            Dictionary<string, Transform> map = new Dictionary<string, Transform>();
            foreach (Transform t in body.bones)
            {
                Transform real = BodyBuild.Real(t);
                // The first bone of a given name wins; later duplicates are skipped, so a name
                // always maps to one body bone.
                if (real != null && !map.ContainsKey(real.name)) map[real.name] = real;
            }
            return map;
        }
    }

    /// <summary>
    /// Runs after the game's equipment setup on a body's VisEquipment, when its
    /// meshes have been rebuilt.
    /// </summary>
    [HarmonyPatch]
    internal static class SkinGuardPatch
    {
        // Asked by name, and quietly left alone if a Valheim update renames or removes one.
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            string[] names = { "SetShoulderEquipped", "SetUtilityEquipped", "SetChestEquipped", "SetLegEquipped", "SetHelmetEquipped", "SetTrinketEquipped" };
            foreach (string name in names)
            {
                System.Reflection.MethodInfo m = AccessTools.Method(typeof(VisEquipment), name);
                if (m != null) yield return m;
            }
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(VisEquipment __instance, bool __result)
        {
            // A false result from the setup means nothing was rebuilt, so there is nothing to fix.
            if (!__result) return;
            try
            {
                // The skin is fixed before BodyBuild.Bind runs, and an exception from either is
                // reported instead of passed on into the game's equipment code.
                SkinGuard.Fix(__instance);
                BodyBuild.Bind(__instance);
            }
            catch (System.Exception e) { PatchGuard.Fail("SkinGuardPatch", e); }
        }
    }
}
