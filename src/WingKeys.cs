using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Ten-key wing-beat spline.
    // Keys 1–5: down sweep from the top; keys 6–10: up sweep from the bottom,
    // each key (shoulder, elbow, hand) × (sweep, lift, twist) in degrees, applied
    // ON TOP of the game's own beat. Sweep and lift turn about the facing's up and
    // forward axes; twist turns about the bone's own direction. Saved in
    // BepInEx/config/RavenWatch/wingkeys.txt.
    internal static class WingKeys
    {
        // Ten wing keys: down sweep (1–5, from the strike top) + up sweep (6–10,
        // from the strike bottom); each key (shoulder, elbow, hand) × (sweep, lift,
        // twist).
        internal const int Keys = 10, Bones = 3, Half = 5;
        /// <summary>
        /// Each row is one key; its nine columns are shoulder, elbow and hand, each as (sweep,
        /// lift, twist). BasePose reads the columns in groups of three, so this layout has to stay.
        /// </summary>
        static readonly float[,] Base = new float[,] {
            {0f,2f,-8f, -3f,-16f,-2f, -2f,47f,90f}, {7f,-15f,-11f, 7f,-5f,-3f, -7f,67f,90f},
            {1f,-17f,12f, 7f,-5f,-3f, -18f,53f,90f}, {1f,-17f,12f, 7f,-5f,-3f, -18f,53f,90f},
            {-2f,-17f,3f, 7f,-5f,-3f, -36f,33f,17f}, {12f,-25f,-21f, 7f,-5f,-3f, -36f,33f,17f},
            {-13f,0f,-30f, 10f,-16f,14f, -36f,-1f,5f}, {-13f,0f,-30f, 24f,-14f,22f, -36f,-1f,5f},
            {-13f,0f,-30f, 24f,-14f,27f, -3f,-7f,28f}, {-13f,-3f,-16f, 12f,-14f,15f, 3f,19f,40f}};
        /// <summary>
        /// This builds a fresh array each call, so ToBase can copy from it into the shared Pose
        /// without aliasing it.
        /// </summary>
        static Vector3[,] BasePose() { var b = new Vector3[Keys, 3]; for (int k = 0; k < Keys; k++) for (int j = 0; j < 3; j++) b[k, j] = new Vector3(Base[k, j * 3], Base[k, j * 3 + 1], Base[k, j * 3 + 2]); return b; }
        /// <summary>
        /// Static initializers run in text order, so Base must stay above this line or Pose would
        /// be built from a null table.
        /// </summary>
        internal static readonly Vector3[,] Pose = BasePose();
        // whether the wing keys are applied on top of the game's beat; saved as
        // the first line of the wingkeys file
        internal static bool Active = true;
        // body key corrections per key for the bones Spine, Neck, Tail, Spine1,
        // each (pitch, yaw, roll) in degrees.
        static readonly float[,] BodyBase = new float[,] {
            {-3f, 0f,0f, 15f, 0f,0f, 8f, 0f,0f, 1f, 0f,0f}, {-3f, 0f,0f, 15f, 0f,0f, 8f, 0f,0f, 1f, 0f,0f},
            {-3f, 0f,0f, 15f, 0f,0f, 8f, 0f,0f, 1f, 0f,0f}, {-3f, 0f,0f, 15f, 0f,0f, 8f, 0f,0f, 1f, 0f,0f},
            {-3f, 0f,0f, 15f, 0f,0f, 8f, 0f,0f, 1f, 0f,0f}, {-3f, 0f,0f, 15f, 0f,0f, 8f, 0f,0f, 1f, 0f,0f},
            {-3f, 0f,0f, 15f, 0f,0f, 8f, 0f,0f, 1f, 0f,0f}, {-3f, 0f,0f, 15f, 0f,0f, 8f, 0f,0f, 1f, 0f,0f},
            {-3f, 0f,0f, 15f, 0f,0f, 8f, 0f,0f, 1f, 0f,0f}, {-3f, 0f,0f, 15f, 0f,0f, 8f, 0f,0f, 1f, 0f,0f}};
        /// <summary>
        /// BodyBones is a const and is usable here, but BodyBase must stay declared above this
        /// line.
        /// </summary>
        internal static readonly Vector3[,] BodyPose = BodyBasePose();
        internal const int BodyBones = 4;
        static Vector3 BodyBaseAt(int k, int b) { return new Vector3(BodyBase[k, b * 3], BodyBase[k, b * 3 + 1], BodyBase[k, b * 3 + 2]); }
        static Vector3[,] BodyBasePose() { var p = new Vector3[Keys, BodyBones]; for (int k = 0; k < Keys; k++) for (int b = 0; b < BodyBones; b++) p[k, b] = BodyBaseAt(k, b); return p; }
        /// <summary>
        /// Copies values in place because Pose and BodyPose are readonly references that other code
        /// may hold.
        /// </summary>
        internal static void ToBase()
        {
            var a = BasePose();
            for (int k = 0; k < Keys; k++) for (int j = 0; j < 3; j++) Pose[k, j] = a[k, j];
            for (int k = 0; k < Keys; k++) for (int b = 0; b < BodyBones; b++) BodyPose[k, b] = BodyBaseAt(k, b);
        }
        /// <summary>
        /// This is also the order in which ApplyBody stacks its rotations, and the order changes
        /// the result.
        /// </summary>
        internal static readonly int[] BodyShown = { 0, 3, 1, 2 }; // display order: Spine, Spine1, Neck, Tail
        internal static readonly string[] BodyNames = { "Тулуб", "Голова", "Хвіст", "Шия" };
        internal static Vector3 BodyAt(float x, int bone)
        {
            // Wraps past the last key, so x = 9.5 blends key 10 into key 1.
            x = Mathf.Repeat(x, Keys);
            int k = Mathf.Clamp((int)x, 0, Keys - 1), n = (k + 1) % Keys;
            // Smoothstep eases the blend at each key. For example, a fraction of 0.25 becomes
            // 0.15625, and 0.5 stays 0.5.
            float f = Mathf.Clamp01(x - k); f = f * f * (3f - 2f * f);
            return Vector3.Lerp(BodyPose[k, bone], BodyPose[n, bone], f);
        }
        // the body bones by name: Spine, Neck, Tail, Spine1
        internal static Transform[] FindBody(Transform root)
        {
            var all = root.GetComponentsInChildren<Transform>(true); var out_ = new Transform[4];
            // Slots are Spine, Neck, Tail, Spine1. The first bone with each name wins, and a
            // missing bone leaves its slot null.
            foreach (var t in all) { if (out_[0] == null && t.name == "Spine") out_[0] = t; else if (out_[1] == null && t.name == "Neck") out_[1] = t; else if (out_[2] == null && t.name == "Tail") out_[2] = t; else if (out_[3] == null && t.name == "Spine1") out_[3] = t; }
            return out_;
        }
        // add the body corrections onto the game's own bone rotations, about the
        // facing's right, up and forward axes
        internal static void ApplyBody(Transform[] body, Quaternion facing, Vector3[] add)
        {
            if (body == null || add == null) return;
            var right = facing * Vector3.right; var up = facing * Vector3.up; var fwd = facing * Vector3.forward;
            // Near-zero corrections are skipped so bones the user did not adjust are left
            // untouched.
            foreach (int bi in BodyShown) { if (bi >= body.Length || bi >= add.Length || body[bi] == null) continue; var v = add[bi]; if (v.sqrMagnitude < 1e-6f) continue;
                // Pre-multiplying applies the turns about world-space facing axes. Roll is
                // negated, and the order pitch, yaw, roll is part of the result.
                body[bi].rotation = Quaternion.AngleAxis(v.x, right) * Quaternion.AngleAxis(v.y, up) * Quaternion.AngleAxis(-v.z, fwd) * body[bi].rotation; }
        }
        internal static string FilePath { get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "wingkeys.txt"); } }

        // The key axis x ∈ [0,10) for a cycle phase u ∈ [0,1): keys 0–5 span the
        // stroke from its top to its bottom, 5–10 from its bottom to the next top.
        // Without stroke data the cycle maps linearly onto the keys.
        internal static float KeyX(float u)
        {
            var tops = ShoulderLife.StrokeTops;
            // Without stroke data the mapping is linear, so u = 0.25 gives x = 2.5.
            if (tops == null || tops.Length == 0) return Mathf.Repeat(u, 1f) * 10f;
            u = Mathf.Repeat(u, 1f); int s = StrokeAt(u);
            float t0, bt, t1; Stroke(s, out t0, out bt, out t1);
            // A phase before the first top belongs to the last stroke, so it is moved one cycle on
            // to lie after that stroke's top.
            if (u < t0) u += 1f;
            // For a single stroke with top 0.1, bottom 0.4 and next top 1.1, u = 0.25 gives 5 ×
            // 0.15 / 0.3 = 2.5. The Max guards against a zero-length half stroke.
            return u < bt ? 5f * (u - t0) / Mathf.Max(1e-4f, bt - t0)
                          : 5f + 5f * (u - bt) / Mathf.Max(1e-4f, t1 - bt);
        }
        // The inverse within stroke s: x ∈ [0,10) back to the cycle phase u ∈ [0,1).
        internal static float LoopU(int s, float x)
        {
            var tops = ShoulderLife.StrokeTops;
            if (tops == null || tops.Length == 0) return Mathf.Repeat(x / 10f, 1f);
            float t0, bt, t1; Stroke(Mathf.Clamp(s, 0, tops.Length - 1), out t0, out bt, out t1);
            // Each half maps linearly back onto its span. For example, with top 0.1 and bottom
            // 0.4, x = 2.5 gives 0.25.
            x = Mathf.Repeat(x, 10f);
            return Mathf.Repeat(x < 5f ? t0 + (x / 5f) * (bt - t0)
                                       : bt + ((x - 5f) / 5f) * (t1 - bt), 1f);
        }
        // the stroke i (0-based) phase u belongs to: the last top ≤ u, or the
        // last stroke when u lies before the first top.
        internal static int StrokeAt(float u)
        {
            var tops = ShoulderLife.StrokeTops;
            if (tops == null || tops.Length == 0) return 0;
            // This relies on the tops being in ascending order. The default covers a phase before
            // the first top.
            u = Mathf.Repeat(u, 1f); int best = tops.Length - 1;
            for (int i = 0; i < tops.Length; i++) if (tops[i] <= u) best = i;
            return best;
        }
        static void Stroke(int i, out float t0, out float bt, out float t1)
        {
            var tops = ShoulderLife.StrokeTops; var bots = ShoulderLife.StrokeBottoms;
            t0 = tops[i];
            // The last stroke ends at the first top of the next cycle, so t1 can exceed 1.
            t1 = i + 1 < tops.Length ? tops[i + 1] : tops[0] + 1f;
            // StrokeBottoms must have an entry for every index of StrokeTops.
            bt = bots[i]; if (bt < t0) bt += 1f; // a stroke bottom past the wrap stays inside it
        }
        // the share of the cycle stroke s spans (top to next top); 1 without
        // stroke data.
        internal static float StrokeShare(int s)
        {
            var tops = ShoulderLife.StrokeTops;
            if (tops == null || tops.Length == 0) return 1f;
            float t0, bt, t1; Stroke(Mathf.Clamp(s, 0, tops.Length - 1), out t0, out bt, out t1);
            // With one stroke per cycle this is 1. With two equal strokes it is 0.5.
            return t1 - t0;
        }
        internal static Vector3 At(float x, int bone)
        {
            x = Mathf.Repeat(x, Keys);
            int k = Mathf.Clamp((int)x, 0, Keys - 1), n = (k + 1) % Keys;
            float f = Mathf.Clamp01(x - k); f = f * f * (3f - 2f * f);
            return Vector3.Lerp(Pose[k, bone], Pose[n, bone], f);
        }
        // applies the wing keys at the given phase plus the given corrections;
        // dive (0–1) trails the wings aft
        internal static void Apply(Transform[] l, Transform[] r, Quaternion facing, float phase, Vector3[] addL, Vector3[] addR, float dive = 0f)
        {
            var fwd = facing * Vector3.forward; var up = facing * Vector3.up;
            Wing(l, 1f, fwd, up, phase, addL, dive, true);
            Wing(r, -1f, fwd, up, phase, addR, dive, true);
        }

        // applies only the given corrections, without the wing keys
        internal static void ApplyAdds(Transform[] l, Transform[] r, Quaternion facing, Vector3[] addL, Vector3[] addR)
        {
            var fwd = facing * Vector3.forward; var up = facing * Vector3.up;
            Wing(l, 1f, fwd, up, 0f, addL, 0f, false);
            Wing(r, -1f, fwd, up, 0f, addR, 0f, false);
        }
        static void Wing(Transform[] t, float side, Vector3 fwd, Vector3 up, float phase, Vector3[] add, float dive, bool withBase)
        {
            if (t == null) return;
            // Dive is clamped, so values above 1 act as a full dive.
            dive = Mathf.Clamp01(dive);
            for (int i = 0; i < 3; i++)
            {
                if (t[i] == null) continue;
                var v = (withBase && Active ? At(phase, i) : Vector3.zero) + (add != null ? add[i] : Vector3.zero);
                if (dive > 0f)
                {
                    // At dive 0.5 the shoulder sweeps back 9°, the elbow 12.5° and the hand 8.5°.
                    float back = (i == 0 ? 18f : i == 1 ? 25f : 17f) * dive; // sweep aft: wings trail in the dive
                    float lift = (i == 0 ? 2f : i == 1 ? 1.5f : 1f) * dive;  // raised above their keys during the trail
                    v.x -= back;
                    // Keyed lift shrinks to 10% at full dive, and a slow sine wobble of at most
                    // 1.25° is added.
                    v.y = v.y * Mathf.Lerp(1f, 0.1f, dive) + lift + Mathf.Sin(phase * Mathf.PI * 2f / Keys) * 1.25f * dive;
                }
                if (v.sqrMagnitude < 1e-6f) continue;
                // The twist axis runs along the bone toward its child, or from the parent for the
                // last bone. This needs a parent when no child is found.
                var e = i + 1 < 3 && t[i + 1] != null ? t[i + 1].position - t[i].position : t[i].position - t[i].parent.position;
                // Side mirrors lift and sweep so both wings move symmetrically. Lift turns about
                // forward and sweep turns about up.
                var q = Quaternion.AngleAxis(-side * v.y, fwd) * Quaternion.AngleAxis(side * v.x, up);
                t[i].rotation = q * t[i].rotation;
                // The bone direction is taken after the sweep and lift, so twist turns about where
                // the bone now points. A zero-length bone gets no twist.
                if (e.sqrMagnitude > 1e-8f) t[i].rotation = Quaternion.AngleAxis(side * v.z, (q * e).normalized) * t[i].rotation;
            }
        }

        // the wing bones by name: wing1–wing3 with the suffix .l or .r
        internal static void Find(Transform root, out Transform[] l, out Transform[] r)
        {
            l = new Transform[3]; r = new Transform[3];
            var names = new[] { "wing1", "wing2", "wing3" };
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                var n = t.name.ToLowerInvariant();
                // Matching is case-insensitive. If names repeat, the last match wins.
                for (int j = 0; j < 3; j++) { if (n == names[j] + ".l") l[j] = t; else if (n == names[j] + ".r") r[j] = t; }
            }
        }

        // clears all wing and body keys
        internal static void Reset()
        {
            for (int k = 0; k < Keys; k++) for (int j = 0; j < 3; j++) Pose[k, j] = Vector3.zero;
            for (int k = 0; k < Keys; k++) for (int b = 0; b < BodyBones; b++) BodyPose[k, b] = Vector3.zero;
        }

        // file: active flag, ten wing key lines, "body n ..." lines, "mods ..." line
        internal static void Save()
        {
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("# RavenWatch wing beat corrections: 10 keys (1–5 down from the top, 6–10 up from the bottom) × (shoulder, elbow, hand) × (sweep, lift, twist) in degrees, on top of the game's beat; first line: on 1|0\n");
            sb.Append(Active ? "1" : "0").Append('\n');
            // "0.#" rounds to one decimal, so 12.34 is saved as 12.3 and finer values are lost on
            // reload.
            for (int k = 0; k < Keys; k++) { for (int j = 0; j < 3; j++) sb.Append(Pose[k, j].x.ToString("0.#", ci)).Append(' ').Append(Pose[k, j].y.ToString("0.#", ci)).Append(' ').Append(Pose[k, j].z.ToString("0.#", ci)).Append(j < 2 ? "  " : ""); sb.Append('\n'); }
            for (int k = 0; k < Keys; k++)
            {
                // Only keys with some non-zero body value are written.
                bool any = false; for (int b = 0; b < BodyBones; b++) if (BodyPose[k, b] != Vector3.zero) any = true;
                if (!any) continue;
                sb.Append("body ").Append(k + 1); for (int b = 0; b < BodyBones; b++) sb.Append("  ").Append(BodyPose[k, b].x.ToString("0.#", ci)).Append(' ').Append(BodyPose[k, b].y.ToString("0.#", ci)).Append(' ').Append(BodyPose[k, b].z.ToString("0.#", ci));
                sb.Append('\n');
            }
            // This line is always written so that Load sees a body section and clears the omitted
            // zero keys. Load then skips it, because 0 is out of range.
            sb.Append("body 0\n");
            sb.Append("mods ").Append(WingMods.On ? "1" : "0").Append(' ').Append(WingMods.Depth.ToString("0.##", ci)).Append(' ').Append(WingMods.Turn.ToString("0.##", ci)).Append(' ').Append(WingMods.Variety.ToString("0.##", ci)).Append(' ').Append(WingMods.Nature.ToString("0.##", ci)).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Writes UTF-8 without a byte order mark.
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            if (Plugin.Instance != null) Plugin.Instance.Log("Wing keys saved: " + FilePath + "\n" + sb);
        }
        internal static void Load()
        {
            // Any exception only logs. Values read before the failure stay applied.
            try
            {
                if (!File.Exists(FilePath)) return;
                var ci = CultureInfo.InvariantCulture;
                var lines = new List<string>();
                // Blank lines and lines starting with # are ignored.
                foreach (var raw in File.ReadAllLines(FilePath)) { var s = raw.Trim(); if (s.Length > 0 && !s.TrimStart().StartsWith("#")) lines.Add(s); }
                // the wing lines: all but the mods and body lines
                var wingLines = new List<string>();
                // The first remaining line is the active flag, and the following lines are the
                // wing keys.
                foreach (var s in lines) if (!s.StartsWith("mods ") && !s.StartsWith("body ")) wingLines.Add(s);
                // body lines: if there are any, clear the body keys, then read
                bool hasBody = false; foreach (var s in lines) if (s.StartsWith("body ")) { hasBody = true; break; }
                // Body keys not listed in the file stay zero rather than keeping their earlier
                // values.
                if (hasBody) for (int k = 0; k < Keys; k++) for (int b = 0; b < BodyBones; b++) BodyPose[k, b] = Vector3.zero;
                foreach (var s in lines)
                {
                    if (!s.StartsWith("body ")) continue; var p = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 2 || !int.TryParse(p[1], out int k) || k < 1 || k > Keys) continue;
                    for (int b = 0; b < BodyBones && 2 + b * 3 + 2 < p.Length; b++) { float.TryParse(p[2 + b * 3], NumberStyles.Float, ci, out float x); float.TryParse(p[3 + b * 3], NumberStyles.Float, ci, out float y); float.TryParse(p[4 + b * 3], NumberStyles.Float, ci, out float z); BodyPose[k - 1, b] = new Vector3(x, y, z); }
                }
                // 11 or more wing lines load 10 keys, and 6 to 10 lines load 5 keys. With fewer,
                // the method returns here: body keys are already loaded, but the active flag, wing
                // keys and mods are left as they were.
                int n = wingLines.Count - 1 >= Keys ? Keys : (wingLines.Count - 1 >= 5 ? 5 : 0);
                if (n == 0) return;
                var active = wingLines[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Active = active.Length > 0 && active[0] == "1";
                // With 5 lines, the values land on keys 1, 3, 5, 7 and 9 (indices 0, 2, 4, 6, 8).
                int step = Keys / n; // 1 = a line per key (10), 2 = every other key (5, interpolated)
                for (int i = 0; i < n; i++)
                {
                    var p = wingLines[i + 1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A short line sets only its leading bones. A number that fails to parse
                    // becomes 0.
                    for (int j = 0; j < Bones && j * 3 + 2 < p.Length; j++)
                    {
                        float.TryParse(p[j * 3], NumberStyles.Float, ci, out float x); float.TryParse(p[j * 3 + 1], NumberStyles.Float, ci, out float y); float.TryParse(p[j * 3 + 2], NumberStyles.Float, ci, out float z);
                        Pose[i * step, j] = new Vector3(x, y, z);
                    }
                }
                // If there are several mods lines, the last one wins.
                foreach (var s in lines)
                if (s.StartsWith("mods "))
                {
                    var p = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length > 1) WingMods.On = p[1] == "1";
                    if (p.Length > 2 && float.TryParse(p[2], NumberStyles.Float, ci, out float f)) WingMods.Depth = f;
                    if (p.Length > 3 && float.TryParse(p[3], NumberStyles.Float, ci, out f)) WingMods.Turn = f;
                    if (p.Length > 4 && float.TryParse(p[4], NumberStyles.Float, ci, out f)) WingMods.Variety = f;
                    if (p.Length > 5 && float.TryParse(p[5], NumberStyles.Float, ci, out f)) WingMods.Nature = f;
                }
                // This runs after all lines are read. Index 9 averages index 8 and index 0,
                // wrapping around the cycle.
                if (step == 2) // in-between keys start as the average of their neighbours
                    for (int i = 1; i < Keys; i += 2)
                        for (int j = 0; j < 3; j++)
                            Pose[i, j] = (Pose[i - 1, j] + Pose[(i + 1) % Keys, j]) * 0.5f;
            }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Log("Wing keys unreadable: " + ex.Message); }
        }
    }
}
