/*
 * Attaches a look's items to named points on a raven model and removes them again. Short ids map
 * by index to display names and to transform names. Hang strips old holders, then places one copy
 * of each item on its bone and, when paired, a mirrored copy on the opposite side. Each copy is
 * positioned from the item's stored transform, tagged with its index and filled from a saved model
 * or a single part. Loaded models are cached per file by write time, and scale guesses are cached
 * per source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    internal static class LookThings
    {
        internal const string HolderName = "RavenWatch_LookThing";
        internal const string ModelPrefix = "model:";

        /// <summary>
        /// BoneIds, BoneNames and Bones are parallel by index and must keep the same length and
        /// order: "wingl" at index 6 maps to "Ліве крило" and "Wing1.l".
        /// </summary>
        internal static readonly string[] BoneIds =
            { "head", "beak", "neck", "back", "hip", "tail", "wingl", "wingr", "tipl", "tipr", "legl", "legr" };

        internal static readonly string[] BoneNames =
            new[] { "Голова", "Дзьоб", "Шия", "Спина", "Таз", "Хвіст", "Ліве крило", "Праве крило", "Лівий кінчик", "Правий кінчик", "Ліва лапа", "Права лапа" };

        /// <summary>
        /// Unknown ids are shown as they are.
        /// </summary>
        internal static string NameOf(string id) { int i = System.Array.IndexOf(BoneIds, id); return i < 0 ? id : BoneNames[i]; }

        private static readonly string[] Bones =
            { "Neck", "Jaw", "Spine1", "Spine", "Hip", "Tail", "Wing1.l", "Wing1.r", "wing3.l", "wing3.r", "Leg3.l", "Leg3.r" };

        internal static string BoneOf(string id)
        {
            int i = Array.IndexOf(BoneIds, id);
            // Unknown ids give null, which One logs as a missing bone.
            return i < 0 ? null : Bones[i];
        }

        /// <summary>
        /// Swaps a trailing l or r only when the result is a known id. "wingl" gives "wingr", but
        /// "tail" gives null because "tair" is unknown.
        /// </summary>
        internal static string PairOf(string id)
        {
            if (id.EndsWith("l")) { string x = id.Substring(0, id.Length - 1) + "r"; if (Array.IndexOf(BoneIds, x) >= 0) return x; }
            if (id.EndsWith("r")) { string x = id.Substring(0, id.Length - 1) + "l"; if (Array.IndexOf(BoneIds, x) >= 0) return x; }
            return null;
        }

        /// <summary>
        /// Marks an item's root. Index points into the look's Things list, and Mirror marks the
        /// reflected copy.
        /// </summary>
        internal sealed class Tag : MonoBehaviour
        {
            internal int Index;
            internal bool Mirror;
        }

        internal static void Hang(GameObject raven, Look look, bool munin, int layer)
        {
            // Runs before the null check, so passing a null look simply clears the items.
            Unhang(raven);
            if (raven == null || look == null) return;
            for (int i = 0; i < look.Things.Count; i++)
            {
                var t = look.Things[i];
                One(raven, t, i, munin, layer, t.Bone, false);
                string pair = t.Pair ? PairOf(t.Bone) : null;
                if (pair != null) One(raven, t, i, munin, layer, pair, true);
            }
        }

        internal static void Unhang(GameObject raven)
        {
            if (raven == null) return;
            var holders = new List<GameObject>();
            foreach (var t in raven.GetComponentsInChildren<Transform>(true))
                if (t.name == HolderName) holders.Add(t.gameObject);
            // Detached first because Destroy takes effect only at frame end; this takes the old
            // holders out of the raven's hierarchy at once.
            foreach (var h in holders) { h.transform.SetParent(null, false); UnityEngine.Object.Destroy(h); }
        }

        private static void One(GameObject raven, Look.Thing t, int index, bool munin, int layer, string boneId, bool mirror)
        {
            string bone = BoneOf(boneId);
            var holder = bone != null ? RavenGear.Holder(raven, munin, bone, HolderName) : null;
            if (holder == null) { Perches.Log("look thing " + t.Src + ": no bone " + boneId); return; }

            Transform parent = holder;
            // The mirrored copy sits under a child with x scale -1, reflecting its placement
            // across the holder's local x axis.
            if (mirror)
            {
                var m = new GameObject("mirror");
                m.transform.SetParent(holder, false);
                m.transform.localScale = new Vector3(-1, 1, 1);
                parent = m.transform;
            }
            var gob = new GameObject("thing");
            gob.transform.SetParent(parent, false);
            Place(gob.transform, t);
            var tag = gob.AddComponent<Tag>();
            tag.Index = index;
            tag.Mirror = mirror;

            Build(gob.transform, t);

            // Applied to everything under the holder, including items placed there earlier; a
            // negative layer falls back to the raven's own layer.
            foreach (var tr in holder.GetComponentsInChildren<Transform>(true))
                tr.gameObject.layer = layer >= 0 ? layer : raven.layer;
            foreach (var r in holder.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
        }

        /// <summary>
        /// Rot is stored as Euler angles in degrees.
        /// </summary>
        internal static void Place(Transform inner, Look.Thing t)
        {
            inner.localPosition = t.Pos;
            inner.localRotation = Quaternion.Euler(t.Rot);
            inner.localScale = t.Scale;
        }

        private static void Build(Transform inner, Look.Thing t)
        {
            // "model:" names a saved model whose parts are added, except those WsFiles.Special
            // flags. Tint goes on a clone, so the cached model is never changed.
            if (t.Src.StartsWith(ModelPrefix, StringComparison.Ordinal))
            {
                var m = Model(t.Src.Substring(ModelPrefix.Length));
                if (m == null) { Perches.Log("look thing: no Workshop model " + t.Src); return; }
                foreach (var part in m.Parts)
                    if (!WsFiles.Special(part.Src))
                    {
                        var p = part;
                        if (t.Tinted) { p = part.Clone(); p.Tinted = true; p.Tint = t.Tint; }
                        Perches.Part(inner, p, false);
                    }
            }
            else
            {
                // Any other source becomes a single part carrying the item's tint and Fx.
                var part = new WsPart { Src = t.Src, Tinted = t.Tinted, Tint = t.Tint, Fx = t.Fx };
                Perches.Part(inner, part, false);
            }
        }

        /// <summary>
        /// Memoised per source string, including the fallback value 1.
        /// </summary>
        internal static float FirstScale(string src)
        {
            if (Firsts.TryGetValue(src, out var s)) return s;
            s = Measure(src);
            Firsts[src] = s;
            return s;
        }

        internal static WsModel Model(string name)
        {
            string path = WsFiles.FileFor(name);
            if (!File.Exists(path)) return null;
            var t = File.GetLastWriteTimeUtc(path);
            // Reused only while the file's write time matches, so an edited file is read again.
            if (Models.TryGetValue(path, out var hit) && hit.At == t) return hit.Model;
            var m = WsFiles.Load(path);
            Models[path] = new Read { At = t, Model = m };
            return m;
        }

        /// <summary>
        /// Target size for an item's largest side.
        /// </summary>
        internal static float HeadSize = 0.08f;

        private static readonly Dictionary<string, Read> Models = new Dictionary<string, Read>();
        private static readonly Dictionary<string, float> Firsts = new Dictionary<string, float>();

        private static float Measure(string src)
        {
            if (src.StartsWith(ModelPrefix, StringComparison.Ordinal)) return 1f;
            var gob = WsCatalog.Template(src);
            if (gob == null) return 1f;
            Bounds b = new Bounds();
            bool any = false;
            foreach (var mf in gob.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                // Each mesh's bounds move into the template root's space. Absolute matrix entries
                // give the box enclosing the rotated one: extents (1, 0.2, 0.2) turned 90° about z
                // become (0.2, 1, 0.2).
                var m = gob.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var c = m.MultiplyPoint3x4(mb.center);
                var e = mb.extents;
                var ext = new Vector3(
                    Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                    Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                    Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
                var w = new Bounds(c, ext * 2f);
                if (any) b.Encapsulate(w); else { b = w; any = true; }
            }
            float size = any ? Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) : 0f;
            // The negated test also turns NaN into 1. A largest side of 0.4 gives 0.08 / 0.4 =
            // 0.2, clamped to 0.005–20.
            if (!(size > 0.0001f)) return 1f;
            return Mathf.Clamp(HeadSize / size, 0.005f, 20f);
        }

        /// <summary>
        /// A cache entry pairing a file's write time with the model loaded from it.
        /// </summary>
        private sealed class Read
        {
            public DateTime At;
            public WsModel Model;
        }
    }
}
