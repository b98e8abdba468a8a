using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeldaVex
{
    /// <summary>
    /// Two glowing eyes set on the local player's head while in beast form,
    /// with a small point light in front of them. They fade in on creation and
    /// fade out after Close().
    /// </summary>
    // Older copy; 006_WeldaVex/src/BeastEyes.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal class BeastEyes : MonoBehaviour
    {
        private const float FadeIn = 0.8f;
        private const float FadeOut = 0.5f;
        private const float Sunk = -0.002f;

        internal static float Up = 0.115f;
        internal static float Ahead = 0.12f;
        internal static float Apart = 0.04f;
        internal static float Depth = 0f;
        internal static float Power = 1f;

        private static readonly Color Glow = new Color(3.2f, 0.45f, 0.22f);
        private static readonly Color LightColor = new Color(1f, 0.14f, 0.07f);
        private static readonly Vector3 EyeSize = new Vector3(0.024f, 0.013f, 0.01f);

        private static Mesh _mesh;
        private static Material _mat;
        private static MaterialPropertyBlock _block;
        private static bool _logged;

        private Player _p;
        private Transform _head;
        private Light _light;
        private readonly Renderer[] _r = new Renderer[2];
        private float _born;
        private float _seed;
        private float _closing = -1f;

        internal static BeastEyes Make(Player p)
        {
            if (p == null || Mat() == null || EyeMesh() == null)
            {
                return null;
            }

            Animator animator = p.GetComponentInChildren<Animator>();
            Transform head = animator != null
                ? Utils.FindChild(animator.transform, "Head", Utils.IterativeSearchType.DepthFirst)
                : null;
            if (head == null)
            {
                return null;
            }

            Transform body = p.transform;
            float scale = body.localScale.x;
            float[] ahead = { Ahead, Ahead };
            FaceFront(p, head, scale, ahead);

            GameObject root = new GameObject("RavenWatch_BeastEyes");
            root.transform.SetParent(head, false);
            BeastEyes eyes = root.AddComponent<BeastEyes>();
            eyes._p = p;
            eyes._head = head;
            eyes._born = Time.time;
            eyes._seed = UnityEngine.Random.Range(0f, 10f);

            Quaternion facing = Quaternion.LookRotation(body.forward, body.up);
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                GameObject eye = new GameObject(i == 0 ? "left" : "right");
                eye.transform.SetParent(root.transform, false);
                eye.transform.position = head.position
                    + (body.up * Up + body.forward * (ahead[i] - Depth - Sunk) + body.right * (side * Apart)) * scale;
                eye.transform.rotation = facing;

                Vector3 parentScale = head.lossyScale;
                Vector3 size = EyeSize * scale;
                // Local scale is divided by the head's world scale so the eye keeps its intended
                // world size under any bone scaling; the 1e-05 floor avoids division by zero on a
                // collapsed axis.
                eye.transform.localScale = new Vector3(
                    size.x / Mathf.Max(1e-05f, Mathf.Abs(parentScale.x)),
                    size.y / Mathf.Max(1e-05f, Mathf.Abs(parentScale.y)),
                    size.z / Mathf.Max(1e-05f, Mathf.Abs(parentScale.z)));

                eye.AddComponent<MeshFilter>().sharedMesh = _mesh;
                MeshRenderer renderer = eye.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _mat;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // Renderers start hidden; LateUpdate shows them once the fade passes 0.01.
                renderer.enabled = false;
                eyes._r[i] = renderer;
            }

            GameObject lightObject = new GameObject("light");
            lightObject.transform.SetParent(root.transform, false);
            lightObject.transform.position = head.position
                + (body.up * Up + body.forward * (Mathf.Max(ahead[0], ahead[1]) + 0.1f)) * scale;
            eyes._light = lightObject.AddComponent<Light>();
            eyes._light.type = LightType.Point;
            eyes._light.color = LightColor;
            eyes._light.shadows = LightShadows.None;
            eyes._light.intensity = 0f;
            return eyes;
        }

        /// <summary>
        /// Measures how far the face surface sits in front of the head bone at
        /// eye height, so the eyes are placed on the skin rather than inside it.
        /// </summary>
        private static void FaceFront(Player p, Transform head, float s, float[] ahead)
        {
            SkinnedMeshRenderer bodyRenderer = null;
            foreach (SkinnedMeshRenderer candidate in p.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (candidate == null || candidate.sharedMesh == null)
                {
                    continue;
                }
                if (candidate.name == "body")
                {
                    bodyRenderer = candidate;
                    break;
                }
                // A renderer named "body" wins straight away; if none exists, the one with the
                // most vertices is taken.
                if (bodyRenderer == null || candidate.sharedMesh.vertexCount > bodyRenderer.sharedMesh.vertexCount)
                {
                    bodyRenderer = candidate;
                }
            }
            if (bodyRenderer == null)
            {
                return;
            }

            Mesh baked = new Mesh();
            try
            {
                bodyRenderer.BakeMesh(baked);
                Vector3[] vertices = baked.vertices;
                if (vertices.Length == 0)
                {
                    return;
                }

                Matrix4x4 scaled = bodyRenderer.transform.localToWorldMatrix;
                Matrix4x4 unscaled = Matrix4x4.TRS(bodyRenderer.transform.position, bodyRenderer.transform.rotation, Vector3.one);
                // Picks whichever transform, scaled or unscaled, gives baked vertices whose spread
                // best matches the renderer's world bounds, since the baked mesh may or may not
                // already include the renderer's scale.
                Matrix4x4 toWorld = Fit(vertices, scaled, bodyRenderer.bounds) <= Fit(vertices, unscaled, bodyRenderer.bounds)
                    ? scaled
                    : unscaled;

                Transform body = p.transform;
                Vector3 headPos = head.position;
                float[] front = { -1f, -1f };
                int[] points = new int[2];
                float nose = -1f;
                float[] byHeight = new float[23];
                for (int i = 0; i < byHeight.Length; i++)
                {
                    byHeight[i] = -1f;
                }

                for (int v = 0; v < vertices.Length; v++)
                {
                    Vector3 offset = toWorld.MultiplyPoint3x4(vertices[v]) - headPos;
                    // Offsets are divided by the body scale so the window tests below, and the
                    // values written to ahead, use the unscaled units that Make multiplies by
                    // scale again.
                    float right = Vector3.Dot(offset, body.right) / s;
                    float up = Vector3.Dot(offset, body.up) / s;
                    float forward = Vector3.Dot(offset, body.forward) / s;
                    // Only points from 5 cm behind to 35 cm in front of the head bone count, which
                    // keeps the back of the head and distant parts from being read as the face.
                    if (forward < -0.05f || forward > 0.35f)
                    {
                        continue;
                    }

                    if (Mathf.Abs(right) < 0.01f && up > Up - 0.06f && up < Up + 0.02f && forward > nose)
                    {
                        nose = forward;
                    }

                    if (Mathf.Abs(Mathf.Abs(right) - Apart) < 0.014f)
                    {
                        // Buckets are 1 cm tall starting at 2 cm below the bone: up = 0.115 maps
                        // to bucket 13.5 rounded to 14; the 23 buckets cover -0.02 to 0.20. nose
                        // and byHeight are used only for the log.
                        int bucket = Mathf.RoundToInt((up + 0.02f) / 0.01f);
                        if (bucket >= 0 && bucket < byHeight.Length && forward > byHeight[bucket])
                        {
                            byHeight[bucket] = forward;
                        }
                    }

                    // From here on, only points within 2 cm of eye height and within 1.4 cm
                    // sideways of each eye position set that eye's front.
                    if (Mathf.Abs(up - Up) > 0.02f)
                    {
                        continue;
                    }

                    for (int eye = 0; eye < 2; eye++)
                    {
                        float side = eye == 0 ? -1f : 1f;
                        if (Mathf.Abs(right - side * Apart) > 0.014f)
                        {
                            continue;
                        }
                        points[eye]++;
                        if (forward > front[eye])
                        {
                            front[eye] = forward;
                        }
                    }
                }

                for (int eye = 0; eye < 2; eye++)
                {
                    // An eye with no matching points keeps the default Ahead already stored by the
                    // caller.
                    if (points[eye] > 0)
                    {
                        ahead[eye] = front[eye];
                    }
                }

                // The measurement is logged only for the first set of eyes made in a session.
                if (!_logged && Plugin.Instance != null)
                {
                    _logged = true;
                    Plugin.Instance.Log("Beast eyes: face front " + front[0].ToString("0.000") + "/" + front[1].ToString("0.000")
                        + " m (points " + points[0] + "/" + points[1] + "), nose " + nose.ToString("0.000")
                        + " m, from body '" + bodyRenderer.name + "' " + vertices.Length + " points");
                    StringBuilder heights = new StringBuilder("Beast eyes: face front over the eyes by height (up: ahead):");
                    for (int i = 0; i < byHeight.Length; i++)
                    {
                        if (byHeight[i] > -1f)
                        {
                            heights.Append(" ").Append((i * 0.01f - 0.02f).ToString("0.00")).Append(":").Append(byHeight[i].ToString("0.000"));
                        }
                    }
                    Plugin.Instance.Log(heights.ToString());
                }
            }
            catch (System.Exception ex)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Beast eyes: face not measured: " + ex.Message);
                }
            }
            finally
            {
                // The baked mesh is destroyed on every path, including the early return on an
                // empty mesh and after an exception.
                UnityEngine.Object.Destroy(baked);
            }
        }

        private static float Fit(Vector3[] v, Matrix4x4 m, Bounds want)
        {
            Vector3 min = Vector3.one * float.MaxValue;
            Vector3 max = Vector3.one * float.MinValue;
            // Every seventh vertex is enough to estimate the extent; the result is the squared
            // difference between that extent and the wanted bounds size, where lower means a
            // better fit.
            for (int i = 0; i < v.Length; i += 7)
            {
                Vector3 point = m.MultiplyPoint3x4(v[i]);
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
            return (max - min - want.size).sqrMagnitude;
        }

        private static Material Mat()
        {
            if (_mat != null)
            {
                return _mat;
            }
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                return null;
            }
            _mat = new Material(shader);
            _mat.hideFlags = HideFlags.HideAndDontSave;
            // A render queue of 2460 is just below the transparent range, so the eyes draw after
            // opaque geometry.
            _mat.renderQueue = 2460;
            return _mat;
        }

        private static Mesh EyeMesh()
        {
            if (_mesh != null)
            {
                return _mesh;
            }
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Mesh source = sphere.GetComponent<MeshFilter>().sharedMesh;
            _mesh = UnityEngine.Object.Instantiate(source);
            UnityEngine.Object.DestroyImmediate(sphere);
            // The material's shader tints by vertex color, so every vertex is set to white to let
            // _Color alone set the tint.
            Color[] colors = new Color[_mesh.vertexCount];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = Color.white;
            }
            _mesh.colors = colors;
            _mesh.hideFlags = HideFlags.HideAndDontSave;
            return _mesh;
        }

        internal void Close()
        {
            // Only the first call records a time, so repeated Close calls do not restart the
            // fade-out.
            if (_closing < 0f)
            {
                _closing = Time.time;
            }
        }

        private void LateUpdate()
        {
            // Eyes remove themselves once the player or head bone is gone, so no orphan object
            // survives the character.
            if (_p == null || _head == null)
            {
                Destroy(gameObject);
                return;
            }

            float fade = Mathf.Clamp01((Time.time - _born) / FadeIn);
            if (_closing >= 0f)
            {
                // The fade-out multiplies the fade-in, so closing before the fade-in ends starts
                // from the current, partial brightness.
                fade *= 1f - Mathf.Clamp01((Time.time - _closing) / FadeOut);
                if (Time.time - _closing >= FadeOut)
                {
                    Destroy(gameObject);
                    return;
                }
            }

            // Two sine waves, one slow and one fast, keep flicker between 0.76 and 1.0; the
            // per-instance seed keeps separate eyes out of step.
            float flicker = 0.88f + 0.08f * Mathf.Sin(Time.time * 1.9f + _seed) + 0.04f * Mathf.Sin(Time.time * 13f + _seed * 3f);
            float strength = fade * flicker * Power;
            if (_block == null)
            {
                _block = new MaterialPropertyBlock();
            }
            // Strength 0 gives a dark red, and 1 gives the HDR Glow color, whose channels can go
            // above 1.
            Color color = Color.Lerp(new Color(0.25f, 0.02f, 0.02f), Glow, strength);
            color.a = 1f;
            for (int i = 0; i < 2; i++)
            {
                Renderer renderer = _r[i];
                if (renderer == null)
                {
                    continue;
                }
                _block.Clear();
                _block.SetColor("_Color", color);
                renderer.SetPropertyBlock(_block);
                renderer.enabled = fade > 0.01f;
            }

            if (_light != null)
            {
                // Range follows the current body scale each frame, so the light still fits if the
                // size changes after creation.
                _light.range = 1.2f * _p.transform.localScale.x;
                _light.intensity = 0.8f * strength;
            }
        }
    }
#endif

    /// <summary>No knockback on the local player while in beast form.</summary>
    [HarmonyPatch(typeof(Character), "ApplyPushback", new System.Type[] { typeof(Vector3), typeof(float) })]
    internal static class BeastPushbackPatch
    {
        private static bool Prefix(Character __instance)
        {
            // Returning false skips the original method, so pushback is blocked only for the local
            // player and only while beast form is on.
            return !Beast.On() || __instance != Player.m_localPlayer;
        }
    }

    /// <summary>Melee reach of the local player grows with their body scale.</summary>
    // Older copy; 006_WeldaVex/src/BeastPatch.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class BeastReachPatch
    {
        private static void Prefix(Attack __instance, Humanoid ___m_character, ref float __state)
        {
            // A state of -1 tells the postfix nothing was changed; a real stored range is never
            // negative, so it will be restored.
            __state = -1f;
            if (___m_character == null || ___m_character != Player.m_localPlayer)
            {
                return;
            }
            float scale = ___m_character.transform.localScale.x;
            // Scales up to 1.01 are treated as normal size and leave the range alone; smaller
            // bodies never have their reach reduced.
            if (scale <= 1.01f)
            {
                return;
            }
            __state = __instance.m_attackRange;
            // The range is raised only for the length of the original call and put back in the
            // postfix, so the stored attack value never builds up over many swings.
            __instance.m_attackRange *= scale;
        }

        private static void Postfix(Attack __instance, float __state)
        {
            if (__state >= 0f)
            {
                __instance.m_attackRange = __state;
            }
        }
    }
#endif

    /// <summary>
    /// When the passive-tree mod scales run drain by speed bonus, the beast
    /// form's own speed bonus is left out of that scaling.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain")]
    [HarmonyAfter(new string[] { "treextr.pathofvalheiman" })]
    internal static class BeastRunStaminaPatch
    {
        private static MethodInfo _povTunable;
        private static bool _looked;

        private static void Postfix(SEMan __instance, Character ___m_character, float baseDrain, ref float drain)
        {
            if (!Beast.On() || baseDrain <= 0f || drain <= 0f)
            {
                return;
            }
            Player player = ___m_character as Player;
            if (player == null || player != Player.m_localPlayer || player.IsSwimming())
            {
                return;
            }
            // A k of zero or below means no speed-based drain scaling to undo, and is also what
            // PovK returns when the tunable cannot be found or read.
            float k = PovK();
            if (k <= 0f)
            {
                return;
            }
            float speed = 1f;
            // Starts from 1 so the result is the product of all status effect speed modifiers;
            // anything above 1 is counted as bonus.
            __instance.ApplyStatusEffectSpeedMods(ref speed, player.transform.forward);
            float bonus = Mathf.Max(0f, speed - 1f);
            // Clamped at zero so that a total bonus smaller than the beast percent never yields a
            // negative bonus; with speed 1.2 and SpeedPercent 30, both bonus and bonusWithoutBeast
            // end at 0.2 and 0, giving a factor of 1/1.2.
            float bonusWithoutBeast = Mathf.Max(0f, bonus - Beast.SpeedPercent / 100f);
            // Removes only the beast share of the speed scaling: drain is multiplied by (1 +
            // k*bonusWithoutBeast) / (1 + k*bonus). With k = 1, a total bonus of 0.5 and a 30%
            // beast bonus, drain becomes drain * 1.2 / 1.5 = 0.8 of its value.
            drain = drain * ((1f + k * bonusWithoutBeast) / (1f + k * bonus));
        }

        private static float PovK()
        {
            if (!_looked)
            {
                _looked = true;
                // The lookup runs once per session; _looked stays set even when the type is
                // absent, so later calls return 0 without searching again.
                System.Type tunables = AccessTools.TypeByName("PassiveTree.Tunables");
                _povTunable = tunables != null
                    ? AccessTools.Method(tunables, "Of", new System.Type[] { typeof(string) }, null)
                    : null;
            }
            if (_povTunable == null)
            {
                return 0f;
            }
            try
            {
                return Mathf.Max(0f, (float)_povTunable.Invoke(null, new object[] { "run.speed.drain" }));
            }
            catch
            {
                // After any failed call the method is dropped, so each later call returns 0 and no
                // further invocation is tried.
                _povTunable = null;
                return 0f;
            }
        }
    }
}
