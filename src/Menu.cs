using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Splatform;

namespace WeldaVex
{
    /// <summary>
    /// Dropped raven – when Hugin or Munin lie in the world as items.
    /// 
    /// The item's own renderers are hidden and the raven's visual is
    /// put in their place, kept upright on the drop and set into its
    /// perch pose.
    /// </summary>
    internal static class DropLook
    {
        private const string Name = "RavenWatch_DropRaven";
        private static readonly System.Collections.Generic.List<ItemDrop> Waiting
            = new System.Collections.Generic.List<ItemDrop>();
        private static float _next;

        /// <summary>
        /// The size of the dressed raven relative to its template
        /// visual (the drop's own scale is divided out).
        /// </summary>
        internal static float Scale = 0.3f;

        internal static void Dress(ItemDrop drop)
        {
            // A child with this name marks a drop as already dressed, so a second call adds no
            // second raven.
            if (drop == null || drop.transform.Find(Name) != null) return;
            bool munin;
            if (!RavenItem.IsRaven(drop.m_itemData, out munin))
            {
                // Item data of another kind – go by the object's name.
                string gob = drop.gameObject.name;
                if (gob.StartsWith("RavenWatch_Munin")) munin = true;
                else if (!gob.StartsWith("RavenWatch_Hugin")) return;
            }
            Raven tmpl = Shoulder.Template(munin);
            if (tmpl == null || tmpl.m_visual == null)
            {
                // The template is not ready yet – retry later.
                if (!Waiting.Contains(drop)) Waiting.Add(drop);
                return;
            }
            // Hide all renderers of the item.
            foreach (Renderer r in drop.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
            GameObject d = UnityEngine.Object.Instantiate(tmpl.m_visual, drop.transform, false);
            d.name = Name;
            d.SetActive(true);
            AppearMute.Quiet(d);
            // The copy keeps no colliders, so the visual adds no collision of its own to the drop.
            foreach (Collider c in d.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);
            Shared.RemoveExclamation(tmpl, d);
            // The drop's scale is divided out, so the raven's size on
            // the ground is its own, not the drop's.
            Vector3 sc = tmpl.m_visual.transform.lossyScale * Scale;
            Vector3 ps = drop.transform.lossyScale;
            // The world size is the template's times Scale. With a template scale of 1 and a drop
            // scale of 2, the local scale is 0.15, which gives 0.3 in the world. The 0.0001 floor
            // avoids division by zero, and Abs keeps a mirrored drop from flipping the raven.
            d.transform.localScale = new Vector3(sc.x / Mathf.Max(0.0001f, Mathf.Abs(ps.x)),
                sc.y / Mathf.Max(0.0001f, Mathf.Abs(ps.y)),
                sc.z / Mathf.Max(0.0001f, Mathf.Abs(ps.z)));
            // Only the drop's yaw is taken, so a tilted drop still gets an upright raven.
            d.transform.rotation = Quaternion.Euler(0f, drop.transform.eulerAngles.y, 0f);
            d.transform.position = drop.transform.position;
            d.AddComponent<RavenUpright>();
            Animator dan = d.GetComponentInChildren<Animator>();
            Shoulder.Perch(dan);
        }

        /// <summary>
        /// Retries the drops whose template was not ready yet, at
        /// most every two seconds.
        /// </summary>
        internal static void Tick()
        {
            // Between retries the queue is skipped. The first retry comes at most two seconds
            // after the first miss.
            if (Waiting.Count == 0 || Time.time < _next) return;
            _next = Time.time + 2f;
            // The loop walks backwards because Dress may append the same drop again. Appended
            // entries sit past i, so they wait for the next tick.
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                ItemDrop d = Waiting[i];
                Waiting.RemoveAt(i);
                if (d != null) Dress(d);
            }
        }
    }

    /// <summary>
    /// The item may land on a slope, and the raven must not.
    /// </summary>
    internal class RavenUpright : MonoBehaviour
    {
        void LateUpdate()
        {
            Transform p = transform.parent;
            if (p == null) return;
            // This runs every frame after the parent has moved or rolled, and again keeps only its
            // yaw and position.
            transform.rotation = Quaternion.Euler(0f, p.eulerAngles.y, 0f);
            transform.position = p.position;
        }
    }

    // Older copy; 003_WeldaVex/src/DropLookPatch.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    [HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class DropLookPatch
    {
        private static void Postfix(ItemDrop __instance)
        {
            if (!RavenItem.Enabled) return;
            // A failure here is logged, and the drop keeps its normal look.
            try { DropLook.Dress(__instance); }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Dropped raven look failed: " + e.Message);
            }
        }
    }
#endif
}
