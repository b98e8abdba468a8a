/*
 * Records, for each blueprint name, the world position and yaw where that blueprint stands, in a
 * small tab-separated file. Get reads the file through a cache that also remembers misses, and the
 * cache is emptied when the world changes. Set writes the file and drops both this cache and the
 * wear patch's per-piece memory. Find fits the saved blueprint parts against the pieces standing
 * around a point. It pairs prefabs that occur exactly once on each side, proposes a yaw and anchor
 * from every two pairs, and scores each proposal on a hashed 0.1 m grid; Refine then sharpens the
 * winner before it is saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Where a blueprint was standing in the world: a position and a yaw per name,
    // stored in a <name>.frame file next to the blueprint.
    static class BlueprintFrame
    {
        const float Near = 0.05f;   // how close a part and a piece must be to be the same one
        const float Agree = 0.5f;   // and how many of the parts have to be it
        const int Sample = 200;     // the parts compared in the quick first check

        // A frame per name, remembered for the world it was read in.
        readonly static Dictionary<string, KeyValuePair<Vector3, float>> _known = new Dictionary<string, KeyValuePair<Vector3, float>>();
        /// <summary>
        /// Names whose frame file was missing or unusable, so the disk is not read again for them
        /// until Set or a world change.
        /// </summary>
        readonly static HashSet<string> _none = new HashSet<string>();
        /// <summary>
        /// Starts null, so the first Get always differs from World and clears both caches.
        /// </summary>
        static string _knownWorld;

        /// <summary>
        /// The frame lives beside the blueprint; "tower" maps to Root/tower.frame.
        /// </summary>
        static string FileOf(string name) { return Path.Combine(Blueprint.Root, name + ".frame"); }

        // A frame is only ever a position in one world, so every read checks the world
        // the frame was made in against the one being played.
        static string World { get { return ZNet.instance != null ? ZNet.instance.GetWorldName() : ""; } }

        public static bool Get(string name, out Vector3 c, out Quaternion rot)
        {
            // Every cached frame and every cached miss belonged to the old world, so both are
            // dropped together.
            if (_knownWorld != World) { _knownWorld = World; _known.Clear(); _none.Clear(); }

            KeyValuePair<Vector3, float> memo;
            // Only the yaw is cached, so the rotation is rebuilt as a pure turn about the vertical
            // axis.
            if (_known.TryGetValue(name, out memo)) { c = memo.Key; rot = Quaternion.Euler(0, memo.Value, 0); return true; }
            c = Vector3.zero; rot = Quaternion.identity;
            // A known miss returns false with zero and identity outputs, without touching the
            // disk.
            if (_none.Contains(name)) return false;

            bool ok = Read(name, out c, out rot);
            // A failed read is remembered until Set is called for this name or the world changes.
            if (ok) _known[name] = new KeyValuePair<Vector3, float>(c, rot.eulerAngles.y);
            else _none.Add(name);
            return ok;
        }

        static bool Read(string name, out Vector3 c, out Quaternion rot)
        {
            c = Vector3.zero; rot = Quaternion.identity;
            string file = FileOf(name);
            if (!Blueprint.On || !File.Exists(file)) return false;

            // One line holds world, x, y, z and yaw, separated by tabs; any fields after the fifth
            // are ignored.
            string[] f = File.ReadAllText(file, Encoding.UTF8).Trim().Split('\t');
            float x, y, z, yaw;
            // A frame cut in another world counts as absent, and any number that fails to parse in
            // invariant culture rejects the whole frame.
            if (f.Length < 5 || f[0] != World
                || !TryF(f[1], out x) || !TryF(f[2], out y) || !TryF(f[3], out z) || !TryF(f[4], out yaw)) return false;
            c = new Vector3(x, y, z); rot = Quaternion.Euler(0, yaw, 0);
            return true;
        }

        // The world a frame was cut in, without reading the whole frame.  Empty when there
        // is none or the line has fewer than five fields.
        public static string WorldOf(string name)
        {
            string file = FileOf(name);
            if (!Blueprint.On || !File.Exists(file)) return "";
            // The numbers are not parsed, so this can name a world for a frame that Read would
            // reject.
            string[] f = File.ReadAllText(file, Encoding.UTF8).Trim().Split('\t');
            return f.Length < 5 ? "" : f[0];
        }

        public static void Set(string name, Vector3 c, float yaw)
        {
            // The frame is stamped with the current world and its yaw is wrapped into [0, 360), so
            // -90 is stored as 270; the text is written without a byte-order mark.
            File.WriteAllText(FileOf(name), World + "\t" + Stg(c.x) + "\t" + Stg(c.y) + "\t" + Stg(c.z) + "\t" + Stg(Mathf.Repeat(yaw, 360f)), new UTF8Encoding(false));
            // Both cache entries go, so the next Get reads the new file.
            _known.Remove(name);
            _none.Remove(name);

            // What was remembered about marked pieces is no longer true.
            BlueprintWearPatch.ForgetAll();
        }

        // Where a piece sits in the frame's own coordinates.
        public static Vector3 Local(Vector3 c, Quaternion rot, Vector3 world) { return Quaternion.Inverse(rot) * (world - c); }

        // From what is standing, against the file: find where the shape stood and save
        // that frame.  Returns null on success, or a message saying why it failed.
        public static string Find(string name, Vector3 around, float radius)
        {
            string file = Blueprint.FileOf(name);
            if (!File.Exists(file)) return "креслення «" + name + "» ще нема";

            // The spot list is a throwaway; only the parts are used.
            List<Blueprint.Part> parts = Blueprint.Parse(File.ReadAllLines(file, Encoding.UTF8), new List<Blueprint.Spot>());
            if (parts.Count == 0) return "креслення порожнє";

            // Only the prefabs present once on each side say where a build is anchored.
            Dictionary<string, List<Vector3>> stand = new Dictionary<string, List<Vector3>>();
            // stand maps a prefab to world positions, shape maps a prefab to blueprint positions,
            // and here holds packed grid keys taken relative to around.
            Dictionary<string, List<Vector3>> shape = new Dictionary<string, List<Vector3>>();
            var here = new HashSet<long>();
            foreach (Piece p in Blueprint.Around(around, radius))
            {
                string k = Utils.GetPrefabName(p.gameObject);
                Add(stand, k, p.transform.position);
                // Every standing piece is also kept by prefab and grid cell, relative to
                // the search centre, for scoring.
                here.Add(Key(k, p.transform.position - around));
            }
            foreach (Blueprint.Part p in parts) Add(shape, p.Prefab, p.Pos);

            // Each entry is {blueprint position, world position} for one prefab.
            List<Vector3[]> pairs = new List<Vector3[]>();
            foreach (KeyValuePair<string, List<Vector3>> e in shape)
            {
                List<Vector3> hit;
                // A prefab counts only if it appears exactly once in the blueprint and exactly
                // once nearby.
                if (e.Value.Count == 1 && stand.TryGetValue(e.Key, out hit) && hit.Count == 1)
                    pairs.Add(new Vector3[] { e.Value[0], hit[0] });
            }
            if (pairs.Count < 2) return "замало деталей, які є по одній (" + pairs.Count + "): стань ближче до середини будівлі";

            // Every two pairs give a candidate rotation and anchor; the best overall count wins.
            int bestW = -1;
            // Only pairs that pass the span and height filters count toward the cap, which bounds
            // how many times Score runs.
            int tries = 0;
            const int MaxTries = 600;
            Vector3 bestC = Vector3.zero; float bestYaw = 0;
            for (int a = 0; a < pairs.Count && tries < MaxTries; a++)
            for (int b = a + 1; b < pairs.Count && tries < MaxTries; b++)
            {
                Vector3 p = pairs[a][0], q = pairs[b][0];
                // v is the horizontal span between the two parts in the blueprint, and w is the
                // same span in the world.
                Vector2 v = new Vector2(q.x - p.x, q.z - p.z);
                Vector2 w = new Vector2(pairs[b][1].x - pairs[a][1].x, pairs[b][1].z - pairs[a][1].z);
                // Two pieces standing close together give no usable rotation.
                if (v.magnitude < 2f) continue;
                // The spans and heights must agree between shape and world.
                if (Mathf.Abs(v.magnitude - w.magnitude) > Near) continue;
                if (Mathf.Abs((pairs[b][1].y - pairs[a][1].y) - (q.y - p.y)) > Near) continue;
                tries++;

                // The heading of each span is measured from +z toward +x. For example, v=(0,1) has
                // heading 0 and w=(1,0) has heading 90, giving yaw 90, and Euler(0,90,0) turns +z
                // onto +x.
                float yaw = (Mathf.Atan2(w.x, w.y) - Mathf.Atan2(v.x, v.y)) * Mathf.Rad2Deg;
                Quaternion rot = Quaternion.Euler(0, yaw, 0);
                // The anchor is chosen so that part a lands exactly on its world partner.
                Vector3 c = pairs[a][1] - rot * p;
                // A quick check on up to Sample evenly spread parts must hit half of them with
                // integer division, so 7 parts need 3 hits; only then is the full, costlier score
                // taken.
                if (Score(parts, here, c, rot, around, Sample) < Mathf.Min(Sample, parts.Count) / 2) continue;

                int w2 = Score(parts, here, c, rot, around, parts.Count);
                // Strict comparison keeps the earliest candidate on ties.
                if (w2 > bestW) { bestW = w2; bestC = c; bestYaw = yaw; }
            }
            // Half of all parts must match, so 40 parts need 20. bestW stays -1 when no candidate
            // reached scoring and is shown as 0.
            if (bestW < parts.Count * Agree) return "будівля тут не схожа на збережене креслення (збіглося " + Mathf.Max(bestW, 0) + " з " + parts.Count + ")";

            Refine(parts, stand, ref bestC, ref bestYaw);
            Set(name, bestC, bestYaw);
            return null;
        }

        // One refinement by closed-form rotation about the centroids: for the parts that
        // have a standing piece of the same prefab within reach, the angle that best maps
        // shape onto world, and the anchor that goes with it.
        static void Refine(List<Blueprint.Part> parts, Dictionary<string, List<Vector3>> stand, ref Vector3 c, ref float yaw)
        {
            // The found rotation is used only to predict where each part lands.
            Quaternion first = Quaternion.Euler(0, yaw, 0);
            var frame = new List<Vector3>();
            var on = new List<Vector3>();
            foreach (Blueprint.Part part in parts)
            {
                List<Vector3> near;
                if (!stand.TryGetValue(part.Prefab, out near)) continue;
                Vector3 w = c + first * part.Pos;
                // Only a standing piece within 0.2 m of the prediction can match (distances are
                // compared squared, against 0.04), and the nearest one wins.
                Vector3 best = Vector3.zero; float bestd = 0.2f * 0.2f;
                bool found = false;
                foreach (Vector3 s in near)
                {
                    float d = (s - w).sqrMagnitude;
                    if (d >= bestd) continue;
                    bestd = d; best = s; found = true;
                }
                if (found) { frame.Add(part.Pos); on.Add(best); }
            }
            // With fewer than three matches, c and yaw are left as Find chose them.
            if (frame.Count < 3) return;

            Vector3 fc = Vector3.zero, wc = Vector3.zero;
            for (int i = 0; i < frame.Count; i++) { fc += frame[i]; wc += on[i]; }
            fc /= frame.Count; wc /= frame.Count;

            // Unity's yaw θ sends (x, z) to (x cosθ + z sinθ, −x sinθ + z cosθ). The summed
            // alignment is therefore cosθ·sum + sinθ·sin, which is largest at θ = Atan2(sin, sum):
            // the yaw that best overlays the centred horizontal offsets.
            double sum = 0, sin = 0;
            for (int i = 0; i < frame.Count; i++)
            {
                Vector3 f = frame[i] - fc, s = on[i] - wc;
                sum += s.x * f.x + s.z * f.z;
                sin += s.x * f.z - s.z * f.x;
            }
            yaw = (float)(Math.Atan2(sin, sum) * 180.0 / Math.PI);
            // The anchor puts the centroid of the matched parts onto the centroid of their pieces.
            // The yaw may fall outside [0, 360), which Set wraps.
            c = wc - Quaternion.Euler(0, yaw, 0) * fc;
        }

        // How many of up to `n` evenly spaced parts, dropped here like this, sit on a
        // standing piece of the same prefab.
        static int Score(List<Blueprint.Part> parts, HashSet<long> here, Vector3 c, Quaternion rot, Vector3 around, int n)
        {
            int hits = 0;
            // The step spreads the samples: 1000 parts with n=200 give step 5, so parts 0, 5, …,
            // 995 are scored. When n is at least the part count, the step is 1.
            int step = Mathf.Max(1, parts.Count / Mathf.Max(1, n));
            for (int i = 0, taken = 0; i < parts.Count && taken < n; taken++, i += step)
                if (Near3(here, parts[i].Prefab, c + rot * parts[i].Pos - around)) hits++;
            return hits;
        }

        // A prefab name plus a 0.1 m grid: the part and the standing piece of the same name
        // almost always share a cell, and neighbouring cells close the rest.
        static bool Near3(HashSet<long> here, string prefab, Vector3 w)
        {
            // The position is rounded to 0.1 m cells. Checking all 27 neighbouring cells catches a
            // piece rounded across a cell edge.
            int x = Mathf.RoundToInt(w.x * 10), y = Mathf.RoundToInt(w.y * 10), z = Mathf.RoundToInt(w.z * 10);
            int h = prefab.GetStableHashCode();
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
                if (here.Contains(Pack(h, x + dx, y + dy, z + dz))) return true;
            return false;
        }

        // (prefab hash, 0.1 m grid cell) packed into one id, so no string key is allocated.
        static long Key(string prefab, Vector3 w) { return Pack(prefab.GetStableHashCode(), Mathf.RoundToInt(w.x * 10), Mathf.RoundToInt(w.y * 10), Mathf.RoundToInt(w.z * 10)); }
        /// <summary>
        /// The hash and each cell coordinate are masked to 16 non-negative bits and placed in
        /// separate quarters of the long, so the fields never overlap.
        /// </summary>
        static long Pack(int h, int x, int y, int z) { return ((long)(h & 0xFFFF) << 48) | ((long)(x & 0xFFFF) << 32) | ((long)(y & 0xFFFF) << 16) | (uint)(z & 0xFFFF); }

        static void Add(Dictionary<string, List<Vector3>> d, string k, Vector3 v)
        {
            List<Vector3> list;
            // The list is created the first time a key is seen.
            if (!d.TryGetValue(k, out list)) d[k] = list = new List<Vector3>();
            list.Add(v);
        }

        /// <summary>
        /// Three decimals in invariant culture, so 12.34567 is written as "12.346" and TryF reads
        /// it back in any locale.
        /// </summary>
        static string Stg(float v) { return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }
        static bool TryF(string s, out float v) { return float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v); }
    }
}
