/*
 * Builds display copies of item models and shapes head motion for this mod's characters. Make
 * either clones an item prefab's "attach" child as it is wielded, or, when a size is given or no
 * such child exists, rebuilds the item's visible meshes under a fresh root, shrunk to fit and
 * centred. Saccade turns a wanted head rotation into steady holds broken by short eased glances,
 * first capping its yaw through RavenHead.Limit. HeadLookPatch fades the game's look-at weight
 * while a body's HeadFree is raised and restores it after the game's update.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace WeldaVex
{
    internal static class HandLook
    {
        internal static GameObject Make(string item, float size)
        {
            // size 0: the item exactly as wielded.
            GameObject grip = size <= 0f ? Grip(item) : null;
            // size > 0, or no attach point: the mesh tree is rebuilt by hand.
            return grip ?? Copy(item, size);
        }

        // The game's own item model with its own attach point and rotation, straight off the prefab.
        // Owned copy so the prefab is untouched; colliders off, rigidbodies gone.
        internal static GameObject Grip(string item)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (prefab == null)
                return null;
            Transform attach = null;
            // Only direct children are searched, and the first one named "attach" wins.
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                Transform c = prefab.transform.GetChild(i);
                if (c.name == "attach")
                { attach = c; break; }
            }
            if (attach == null)
                return null;

            GameObject root = new GameObject("RavenWatch_handLook");
            // The clone has no parent, so the prefab asset is never changed; SetActive makes it
            // show even if the source child is stored inactive.
            GameObject model = Object.Instantiate(attach.gameObject);
            model.SetActive(true);
            foreach (Collider col in model.GetComponentsInChildren<Collider>(true))
                col.enabled = false;
            // Object.Destroy is deferred to the end of the frame, so the rigidbodies still exist
            // when Grip returns.
            foreach (Rigidbody rb in model.GetComponentsInChildren<Rigidbody>(true))
                Object.Destroy(rb);
            model.transform.SetParent(root.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            // equipoffset: the item's own wielding offset.
            Transform eq = prefab.transform.Find("equipoffset");
            if (eq != null)
            {
                // eq.position and eq.rotation are world-space values, which match the prefab's
                // local offset only when its root sits at the origin unrotated and unscaled; the
                // rotation is multiplied on the right, so it turns the model about its own axes.
                model.transform.localPosition += eq.position;
                model.transform.localRotation = model.transform.localRotation * eq.rotation;
            }
            return root;
        }

        internal static GameObject Copy(string item, float size, bool shadow = false)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (prefab == null)
                return null;
            // only the part rendered at gameplay distance
            List<Renderer> rs = new List<Renderer>();
            // LOD 0 is the most detailed level; null entries and renderers that are not
            // MeshRenderers drop out at the cast below, and the fallback also takes renderers on
            // inactive children.
            LODGroup lod = prefab.GetComponentInChildren<LODGroup>(true);
            if (lod != null && lod.enabled && lod.GetLODs().Length > 0)
                rs.AddRange(lod.GetLODs()[0].renderers);
            else
                rs.AddRange(prefab.GetComponentsInChildren<MeshRenderer>(true));

            GameObject lookGo = new GameObject("look");
            // inv times each renderer's localToWorld gives that mesh's placement relative to the
            // prefab root, wherever the prefab itself sits.
            Matrix4x4 inv = prefab.transform.worldToLocalMatrix;
            Bounds b = new Bounds();
            bool any = false;
            foreach (Renderer r in rs)
            {
                MeshRenderer m = r as MeshRenderer;
                MeshFilter mf = (m != null && m.enabled) ? m.GetComponent<MeshFilter>() : null; // skip hidden slots
                if (mf == null || mf.sharedMesh == null)
                    continue;
                var part = new GameObject("part");
                part.transform.SetParent(lookGo.transform, false);
                Matrix4x4 lk = inv * m.transform.localToWorldMatrix;
                // Column 3 is the translation, columns 2 and 1 the forward and up axes, and each
                // column's length the scale along that axis.
                part.transform.localPosition = lk.GetColumn(3);
                part.transform.localRotation = Quaternion.LookRotation(lk.GetColumn(2), lk.GetColumn(1));
                part.transform.localScale = new Vector3(lk.GetColumn(0).magnitude, lk.GetColumn(1).magnitude, lk.GetColumn(2).magnitude);
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                MeshRenderer mr = part.AddComponent<MeshRenderer>();
                mr.sharedMaterials = m.sharedMaterials;
                mr.shadowCastingMode = shadow ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                Bounds mb = mf.sharedMesh.bounds;
                // Extents are scaled per axis but not rotated: mesh extents (0.05,0.5,0.05) at
                // part scale 2 give a box of size (0.2,2,0.2) around the transformed centre.
                Vector3 c = lk.MultiplyPoint3x4(mb.center);
                Vector3 e = Vector3.Scale(mb.extents, part.transform.localScale);
                Bounds box = new Bounds(c, e * 2f);
                // The first box replaces the default Bounds, which sits at the origin with zero
                // size; encapsulating into it would drag the origin into the total.
                if (!any) { b = box; any = true; }
                else b.Encapsulate(box);
            }
            if (!any)
            {
                Object.Destroy(lookGo);
                return null;
            }
            // Example: total size (0.4,1.6,0.2) with size 0.8 gives len 1.6 and k 0.5; size 2
            // gives k 1, since k never enlarges, and a near-zero len keeps k at 1 instead of
            // dividing by it.
            float len = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            float k = (size > 0f && len > 0.001f) ? Mathf.Min(1f, size / len) : 1f;
            var root = new GameObject("RavenWatch_handLook");
            lookGo.transform.SetParent(root.transform, false);
            lookGo.transform.localScale = Vector3.one * k;
            // Shifting by the scaled centre puts the middle of the box on the root's origin:
            // centre (0,0.8,0) with k 0.5 gives localPosition (0,-0.4,0).
            lookGo.transform.localPosition = -b.center * k;
            return root;
        }
    }

    // Clamps how far a head may twist about a given axis; the rest of the turn is left as it is.
    internal static class RavenHead
    {
        internal static float YawMost = 85f; // degrees the head may turn about its own axis

        // the part of the turn about the bone's own axis, clamped
        internal static Quaternion Limit(Quaternion turn, Vector3 up)
        {
            // Projecting the vector part onto up while keeping w splits off the twist about that
            // axis; turn times the twist's inverse is the remaining swing.
            Vector3 wa = Vector3.Project(new Vector3(turn.x, turn.y, turn.z), up);
            Quaternion axial = new Quaternion(wa.x, wa.y, wa.z, turn.w);
            float m = Mathf.Sqrt(axial.x * axial.x + axial.y * axial.y + axial.z * axial.z + axial.w * axial.w);
            // A near-zero twist means a half-turn swing with no defined twist, so the turn passes
            // through unchanged.
            if (m < 0.0001f)
                return turn;
            axial = new Quaternion(axial.x / m, axial.y / m, axial.z / m, axial.w / m);
            axial.ToAngleAxis(out float angle, out Vector3 axis);
            // ToAngleAxis reports 0 to 360 degrees; folding makes a 300-degree twist read as -60.
            if (angle > 180f)
                angle -= 360f;
            if (Mathf.Abs(angle) <= YawMost)
                return turn;
            // Example: a pure 120-degree yaw about up is all twist, so the result is an 85-degree
            // yaw about the same axis; the swing part is kept.
            return turn * Quaternion.Inverse(axial) * Quaternion.AngleAxis(Mathf.Sign(angle) * YawMost, axis);
        }
    }

    // a head that glances: steady, then one short turn - then steady again
    internal sealed class Saccade
    {
        internal sealed class Style
        {
            /// <summary>
            /// MinJump is in degrees, Base, Hold and Drift in seconds, PerDeg in seconds per degree
            /// of glance; NervesMin and NervesMax bound the nerves argument.
            /// </summary>
            public float MinJump, Base, PerDeg, Overshoot, Hold, Drift, NervesMin, NervesMax;
        }
        // birds: dead steady between the glances; a glance either ignores a near scratch or snaps all the way
        internal static readonly Style Munin = new Style
        { MinJump = 7f, Base = 0.07f, PerDeg = 0.0011f, Overshoot = 0.9f, Hold = 0.22f, Drift = 0.6f, NervesMin = 0.8f, NervesMax = 1.35f };
        internal static readonly Style Hugin = new Style
        { MinJump = 12f, Base = 0.17f, PerDeg = 0.0024f, Overshoot = 0f, Hold = 0.45f, Drift = 0.9f, NervesMin = 0.9f, NervesMax = 1.05f };
        internal static float MuninPace = 1.5f; // munin's glances are quicker
        internal static float BigJump = 35f;    // a gaze further than this starts a new glance at once

        /// <summary>
        /// _from and _to are a glance's start and target and _now the pose returned; while holding,
        /// _to follows the wanted pose and _now equals it.
        /// </summary>
        private Quaternion _from = Quaternion.identity;
        private Quaternion _to = Quaternion.identity;
        private Quaternion _now = Quaternion.identity;
        private float _t = -1f; // -1: holding
        private float _holdUntil;
        private float _len = 0.1f;
        private float _over;

        internal Quaternion Now { get { return _now; } }

        internal Quaternion Step(Quaternion want, float dt, bool munin, float nerves, float pace = 1f)
        {
            want = RavenHead.Limit(want, Vector3.up);
            Style s = munin ? Munin : Hugin;
            // Example: Hugin with nerves 1 gives nerve 1, Munin with nerves 1 and pace 1 gives
            // 1.5; the 0.2 floor keeps the divisions below bounded.
            float nerve = Mathf.Max(0.2f, Mathf.Clamp(nerves, s.NervesMin, s.NervesMax)
                * (munin ? MuninPace : 1f) * pace);
            float jump = Quaternion.Angle(want, _to);
            bool fresh = _t < 0f && Time.time >= _holdUntil;
            // A glance starts once the hold has run out and the gaze moved more than MinJump from
            // _to, or at any moment, even mid-glance, past BigJump; it always begins from the
            // current pose.
            if ((fresh && jump > s.MinJump) || jump > BigJump)
            {
                _from = _now;
                _to = want;
                _t = 0f;
                _over = s.Overshoot;
                // Example: Hugin at nerve 1 turning 60 degrees takes 0.17 + 0.0024 × 60 = 0.314 s;
                // Munin at nerve 1.5 takes (0.07 + 0.066) / 1.5 ≈ 0.091 s.
                _len = (s.Base + s.PerDeg * Quaternion.Angle(_from, want)) / nerve;
            }
            if (_t >= 0f)
            {
                _t += dt;
                float u = Mathf.Clamp01(_t / Mathf.Max(0.01f, _len));
                float p;
                if (_over > 0.001f)
                {
                    float v = u - 1f; // ease-out with overshoot: clears the mark, comes home
                    // The curve is 0 at u=0 and 1 at u=1 but rises above 1 in between, which
                    // SlerpUnclamped needs to carry the head past the target.
                    p = 1f + (_over + 1f) * v * v * v + _over * v * v;
                }
                else
                    p = u * u * u * (u * (6f * u - 15f) + 10f);
                _now = Quaternion.SlerpUnclamped(_from, _to, p);
                if (u >= 1f)
                {
                    _t = -1f;
                    _now = _to;
                    // Example: Hugin at nerve 1 holds 0.27 to 0.63 s before a glance under BigJump
                    // can start.
                    _holdUntil = Time.time + s.Hold * Random.Range(0.6f, 1.4f) / nerve;
                }
            }
            else
            {
                // Exponential follow with time constant Drift, independent of frame rate: at dt
                // 0.02 and Drift 0.9 about 2.2% of the remaining angle is covered per frame.
                _to = Quaternion.Slerp(_to, want, 1f - Mathf.Exp(-dt / s.Drift));
                _now = _to;
            }
            return _now;
        }

        /// <summary>
        /// _holdUntil is left as it was, so if it has passed, the next Step can glance at once.
        /// </summary>
        internal void Reset(Quaternion q)
        {
            _from = _to = _now = q;
            _t = -1f;
        }

        internal static Quaternion FromAngles(float yaw, float pitch)
        {
            return Quaternion.Euler(pitch, yaw, 0f);
        }

        // the inverse of FromAngles, read off the forward direction
        internal static void ToAngles(Quaternion q, out float yaw, out float pitch)
        {
            Vector3 f = q * Vector3.forward;
            yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            // Example: yaw 90, pitch 0 gives forward (1,0,0) and reads back yaw 90; roll is lost,
            // and the clamp keeps rounding from pushing Asin past ±1.
            pitch = Mathf.Asin(Mathf.Clamp(-f.y, -1f, 1f)) * Mathf.Rad2Deg;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "UpdateLookat")]
    internal static class HeadLookPatch
    {
        // While a head is free, scale the look weight toward 0 (smoothstep of HeadFree) so the game's
        // own look-at fades out; the weight is restored afterwards.

        private static void Prefix(CharacterAnimEvent __instance, Character ___m_character, ref float __state)
        {
            // -1 marks the weight as unchanged, so Postfix leaves it alone.
            __state = -1f;
            try
            {
                BodyAnimator ba = BodyAnimator.Of(___m_character);
                if (ba == null || ba.HeadFree <= 0.001f)
                    return;
                __state = __instance.m_lookWeight;
                float k = ba.HeadFree;
                // For HeadFree 0.5 the weight is halved; at 1 it is zero.
                __instance.m_lookWeight = __state * (1f - k * k * (3f - 2f * k));
            }
            catch (System.Exception ex)
            {
                PatchGuard.Fail(nameof(HeadLookPatch), ex);
            }
        }

        private static void Postfix(CharacterAnimEvent __instance, float __state)
        {
            if (__state >= 0f)
                __instance.m_lookWeight = __state;
        }
    }
}
