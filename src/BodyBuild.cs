using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// How much the trunk's and limbs' bones are swollen or pinched.
    ///
    /// Each bone that swells gets a child covering it, a proxy, and the
    /// meshes are skinned to the proxies instead of to the bones. A child
    /// inherits its bone's motion unchanged, so the skin still follows the
    /// bone it is bound to; only the proxy's scale adds the girth.
    /// </summary>
    internal sealed class BodyBuild : MonoBehaviour
    {
        /// <summary>
        /// Real recognises proxies by this name alone, so no bone of the body may carry it.
        /// </summary>
        internal const string ProxyName = "rw_build";

        /// <summary>
        /// How much girth one unit of build adds to each part: the belly 0.55
        /// to the front and 0.35 to the side, the waist 0.4 and 0.28, the
        /// chest 0.18, the neck 0.25, the shoulders 0.12, the arms 0.28 and
        /// 0.18, the hips 0.24, the thighs 0.3, the shins 0.15.
        /// </summary>
        internal static float Hips = 0.24f,
                              Belly = 0.55f, BellySide = 0.35f,
                              Waist = 0.4f, WaistSide = 0.28f,
                              Chest = 0.18f, Neck = 0.25f,
                              Shoulder = 0.12f,
                              Arm = 0.28f, ForeArm = 0.18f,
                              Thigh = 0.3f, Shin = 0.15f;

        /// <summary>
        /// Each bone that swells and the bone its length runs to. Only the
        /// left side is listed; the right side is found by mirroring.
        /// </summary>
        private static readonly string[,] Bones =
        {
            { "Hips", "Spine" },
            { "Spine", "Spine1" }, { "Spine1", "Spine2" }, { "Spine2", "Neck" },
            { "Neck", "Head" },
            { "LeftShoulder", "LeftArm" }, { "LeftArm", "LeftForeArm" },
            { "LeftForeArm", "LeftHand" },
            { "LeftUpLeg", "LeftLeg" }, { "LeftLeg", "LeftFoot" },
        };

        /// <summary>
        /// The gains for a given bone key ("Hips", "Spine1", ...): x to the
        /// front, y to the side.
        /// </summary>
        private static Vector2 Gain(string bone)
        {
            switch (bone)
            {
                case "Hips":      return new Vector2(Hips, Hips * 0.9f);
                case "Spine":     return new Vector2(Belly, BellySide);
                case "Spine1":    return new Vector2(Waist, WaistSide);
                case "Spine2":    return new Vector2(Chest, Chest);
                case "Neck":      return new Vector2(Neck, Neck);
                case "LeftShoulder": return new Vector2(Shoulder, Shoulder);
                case "LeftArm":   return new Vector2(Arm, Arm);
                case "LeftForeArm":return new Vector2(ForeArm, ForeArm);
                case "LeftUpLeg": return new Vector2(Thigh, Thigh);
                case "LeftLeg":   return new Vector2(Shin, Shin);
                default:          return Vector2.zero;
            }
        }


        /// <summary>
        /// How long a change of build takes to ease in, in seconds.
        /// </summary>
        internal static float EaseFor = 1.5f;

        private readonly List<Part> _parts = new List<Part>();
        private readonly Dictionary<Transform, Transform> _proxyOf = new Dictionary<Transform, Transform>();
        private float _build = float.NaN;
        private float _stamp;
        private float _shown;
        private float _from;
        private float _since;
        private SkinnedMeshRenderer _madeOn;
        private bool _cannot;


        /// <summary>
        /// A checksum of the gains, so that a change to any of them is
        /// applied again even when the build itself stays the same.
        /// </summary>
        private static float Stamp()
        {
            // The factors are distinct primes, so moving a change from one gain to another still
            // alters the sum. For example, raising Neck by 0.1 adds 1.7, but raising Arm by 0.1
            // adds 2.3.
            return Hips + Belly * 3 + BellySide * 5 + Waist * 7 + WaistSide * 11 +
                   Chest * 13 + Neck * 17 + Shoulder * 19 + Arm * 23 + ForeArm * 29 +
                   Thigh * 31 + Shin * 37;
        }


        /// <summary>
        /// Put a build on a character's body, from -1 to 1: 0 is the body the
        /// game made, above it thicker, below it thinner.
        /// </summary>
        internal static void Set(VisEquipment vis, float build)
        {
            if (vis == null || vis.m_bodyModel == null || vis.m_bodyModel.sharedMesh == null)
            {
                return;
            }
            build = Mathf.Clamp(build, -1f, 1f);

            var b = vis.GetComponent<BodyBuild>();
            if (b == null)
            {
                // No component is added for a build that would show nothing, so untouched
                // characters stay free of proxies.
                if (Mathf.Abs(build) < 0.01f)
                {
                    return;
                }
                b = vis.gameObject.AddComponent<BodyBuild>();
                // The component stays disabled until an ease is started, so Update never runs for
                // a body at rest.
                b.enabled = false;
            }
            if (b._cannot)
            {
                return;
            }

            // The proxies are made again when the body mesh was replaced or
            // the proxies were destroyed.
            if (b._madeOn != vis.m_bodyModel || b._parts.Count > 0 && b._parts[0].Proxy == null)
            {
                foreach (var p in b._parts)
                {
                    if (p.Proxy != null)
                    {
                        UnityEngine.Object.Destroy(p.Proxy.gameObject);
                    }
                }
                b._parts.Clear();
                b._proxyOf.Clear();
                // NaN marks the proxies as fresh, so the check further down applies the build at
                // once instead of easing into it.
                b._build = float.NaN;
                b._madeOn = vis.m_bodyModel;
                if (!b.Make(vis))
                {
                    // A body that failed once is never tried again, which keeps the log from
                    // repeating on every call.
                    b._cannot = true;
                    return;
                }
            }

            // Nothing to do when neither the build nor the gains changed.
            if (Mathf.Abs(b._build - build) < 0.01f && b._stamp == Stamp())
            {
                return;
            }
            b._stamp = Stamp();

            if (float.IsNaN(b._build))
            {
                // Freshly made proxies take the build at once.
                b._build = b._shown = build;
                b.Apply(build);
                return;
            }
            if (Mathf.Abs(b._build - build) < 0.01f)
            {
                // Only the gains changed here. The current easing value is reapplied with them,
                // and a running ease carries on untouched.
                b.Apply(b._shown);
                return;
            }

            // From where the body is now, not where the last command left it.
            b._from = b._shown;
            b._build = build;
            b._since = Time.time;
            b.enabled = true;
        }


        private void Update()
        {
            // The clamp holds progress at 1 once EaseFor has elapsed, so the body never overshoots
            // the target.
            float go = Mathf.Clamp01((Time.time - _since) / EaseFor);
            // This is smoothstep: it starts and ends with zero speed. For example, go 0.25 gives t
            // 0.156, and go 0.5 gives t 0.5.
            float t = go * go * (3f - 2f * go);
            _shown = Mathf.Lerp(_from, _build, t);
            Apply(_shown);
            if (t >= 1f)
            {
                enabled = false;
            }
        }


        private void Apply(float build)
        {
            foreach (Part p in _parts)
            {
                if (p.Proxy == null)
                {
                    continue;
                }
                Vector2 gain = Gain(p.Key);
                var s = Vector3.one;
                // The floor of 0.5 keeps thin builds from collapsing a part. With build -1 and
                // Belly 0.55 the raw value is 0.45, which becomes 0.5.
                s[p.Front] = Mathf.Max(0.5f, 1f + build * gain.x);
                s[p.Side] = Mathf.Max(0.5f, 1f + build * gain.y);
                p.Proxy.localScale = s;
            }
        }


        private bool Make(VisEquipment vis)
        {
            SkinnedMeshRenderer body = vis.m_bodyModel;
            Transform[] bones = body.bones;
            Matrix4x4[] poses = body.sharedMesh.bindposes;
            if (bones == null || poses == null || poses.Length != bones.Length)
            {
                Plugin.Instance.Log("BodyBuild: " + vis.name + " has no bind poses to read (" +
                                    (poses != null ? poses.Length : 0) + " for " +
                                    (bones != null ? bones.Length : 0) + " bones): left as it is");
                return false;
            }

            var byName = new Dictionary<string, int>();
            for (int i = 0; i < bones.Length; i++)
            {
                // If the renderer is already skinned to proxies, they are mapped back to their
                // bones, so names and indices refer to the real skeleton.
                bones[i] = Real(bones[i]);
                // When a name repeats, the first index wins.
                if (bones[i] != null && !byName.ContainsKey(bones[i].name))
                {
                    byName[bones[i].name] = i;
                }
            }

            Vector3 fwd = body.transform.InverseTransformDirection(vis.transform.forward);
            for (int k = 0; k < Bones.GetLength(0); k++)
            {
                string top = Bones[k, 0];
                string bottom = Bones[k, 1];
                // The second name is the mirrored one. For trunk bones, Mirror can give null, and
                // that entry is skipped.
                foreach (string s in new[] { top, BodyClips.Mirror(top) })
                {
                    if (s == null)
                    {
                        continue;
                    }
                    // If the lower bone has no mirror, the unmirrored name is used as the end.
                    string o = s == top ? bottom : (BodyClips.Mirror(bottom) ?? bottom);
                    if (!byName.TryGetValue(s, out int i) || !byName.TryGetValue(o, out int j))
                    {
                        continue;
                    }

                    // The child's bind origin is taken into this bone's local space. Its largest
                    // axis is the one the bone's length runs along, and that axis is never scaled.
                    Vector3 end = poses[i].MultiplyPoint3x4(poses[j].inverse.MultiplyPoint3x4(Vector3.zero));
                    // The character's forward direction in the bone's local space picks the first
                    // girth axis.
                    Vector3 across = poses[i].MultiplyVector(fwd);
                    int front = Biggest(end, -1);
                    int side = Biggest(across, front);
                    // The axes are 0, 1 and 2, which sum to 3, so this is the one axis still left
                    // over.
                    int sideOf = 3 - front - side;

                    var proxy = new GameObject(ProxyName);
                    // With worldPositionStays false, the proxy sits at the bone's origin with an
                    // identity local transform, so until it is scaled it moves exactly as the bone
                    // does.
                    proxy.transform.SetParent(bones[i], false);
                    _parts.Add(new Part { Proxy = proxy.transform, Front = side, Side = sideOf, Key = top });
                    // The key is the real bone, because Bind looks it up through Real.
                    _proxyOf[bones[i]] = proxy.transform;
                }
            }
            if (_parts.Count == 0)
            {
                Plugin.Instance.Log("BodyBuild: " + vis.name + " has none of the trunk's and limbs' bones: left as it is");
                return false;
            }

            // Bind reads the component's _proxyOf, which is filled just above, so Make must finish
            // building it first.
            Bind(vis);
            return true;
        }


        private static int Biggest(Vector3 v, int not)
        {
            int best = -1;
            for (int i = 0; i < 3; i++)
            {
                if (i != not && (best < 0 || Mathf.Abs(v[i]) > Mathf.Abs(v[best])))
                {
                    best = i;
                }
            }
            return best;
        }


        /// <summary>
        /// Skin every mesh of the character to the proxies in place of the
        /// bones they cover.
        /// </summary>
        internal static void Bind(VisEquipment vis)
        {
            BodyBuild b = vis != null ? vis.GetComponent<BodyBuild>() : null;
            if (b == null || b._proxyOf.Count == 0)
            {
                return;
            }

            // Inactive children are included, so meshes that are hidden now are bound as well.
            foreach (SkinnedMeshRenderer r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Transform[] used = r != null ? r.bones : null;
                if (used == null)
                {
                    continue;
                }
                bool changed = false;
                for (int i = 0; i < used.Length; i++)
                {
                    // An entry already bound to its proxy does not count as a change, so repeated
                    // calls leave the renderer's bones alone.
                    if (used[i] != null && b._proxyOf.TryGetValue(Real(used[i]), out Transform p) && used[i] != p)
                    {
                        used[i] = p;
                        changed = true;
                    }
                }
                if (changed)
                {
                    // The bones are assigned again as a whole array, because editing the returned
                    // array alone does not reach the renderer.
                    r.bones = used;
                }
            }
        }


        internal static Transform Real(Transform t)
        {
            // A proxy maps to the bone it covers. Anything else, including null, is returned as it
            // is.
            return t != null && t.parent != null && t.name == ProxyName ? t.parent : t;
        }


        internal static string Report(Component c)
        {
            BodyBuild b = c != null ? c.GetComponent<BodyBuild>() : null;
            if (b == null)
            {
                return "build: none";
            }
            if (b._cannot)
            {
                return "build: cannot (see the log)";
            }
            var inv = CultureInfo.InvariantCulture;
            string belly = "";
            foreach (Part p in b._parts)
            {
                if (p.Key == "Spine" && p.Proxy != null)
                {
                    belly = ", belly front ×" + p.Proxy.localScale[p.Front].ToString("0.##", inv) +
                            " side ×" + p.Proxy.localScale[p.Side].ToString("0.##", inv);
                    break;
                }
            }
            // _build is the target of the ease, not the value shown right now. Right after the
            // proxies are remade, it is NaN.
            return "build: " + b._build.ToString("0.##", inv) + " on " + b._parts.Count + " bones" + belly;
        }


        /// <summary>This man's build, 0 when he has been made no other way.</summary>
        internal static float Of(Component c)
        {
            BodyBuild b = c != null ? c.GetComponent<BodyBuild>() : null;
            // NaN means no build has been applied yet.
            return b != null && !float.IsNaN(b._build) ? b._build : 0f;
        }


        private sealed class Part
        {
            public Transform Proxy;
            public int Front, Side;    // axes, 0..2
            public string Key;         // "Hips", "Spine1", ... unmirrored
        }
    }


    /// <summary>
    /// A ragdoll gets the build of the character it was made from.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
    internal static class BodyBuildRagdollPatch
    {
        private static void Postfix(Humanoid __instance, Ragdoll ragdoll)
        {
            try
            {
                float b = BodyBuild.Of(__instance);
                // A zero build would do nothing on the ragdoll, so no component is added to it.
                if (b != 0f && ragdoll != null)
                {
                    BodyBuild.Set(ragdoll.GetComponent<VisEquipment>(), b);
                }
            }
            catch (Exception e)
            {
                // Exceptions are caught here, so a failure in this postfix does not interrupt the
                // game's own ragdoll creation.
                PatchGuard.Fail("BodyBuildRagdollPatch", e);
            }
        }
    }
}
