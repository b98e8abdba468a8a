/*
 * Renders a private copy of a raven model offscreen into a 512-pixel square RenderTexture, for
 * preview and PNG export. Ready builds the stage on demand. Build clones the visual and puts it,
 * plus its own camera, two directional lamps and a reflection probe, on one free layer. It also
 * records the local pose of every descendant transform. Each Render call restores that pose,
 * optionally samples a fly clip and moves the model on a circle, then frames the camera from
 * bounds. It swaps global lighting only for the duration of the draw. Show swaps skin materials,
 * Save writes the target to disk, and Close tears the stage down.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeldaVex
{
    // ЧОРНЕ ПОЛОТНО ПІД ОГЛЯДОМ.
    // Ворона малюється в \"приват\": власний слой, і камера бачить лише його.
    // У RenderTexture, яку складають у Texture2D і пишуть у PNG.
    // Нічого на екран camera.Render() не малює - camera.targetTexture спрямовує все в RenderTexture.
    internal static class LookStage
    {
        /// <summary>
        /// Side in pixels of both the render target and the PNG, so Save always reads the whole
        /// square.
        /// </summary>
        private const int Size = 512;
        private static GameObject _stage;
        private static GameObject _model;
        private static Camera _cam;
        private static Light[] _lamps;
        private static RenderTexture _rt;
        private static SkinnedMeshRenderer _skin;
        private static Material[] _orig;
        private static Animator _anim;
        private static AnimationClip _fly;
        /// <summary>
        /// Index-aligned with _bp, _bs and _br, which hold the local position, scale and rotation
        /// captured in Build; Render writes them back every frame.
        /// </summary>
        private static Transform[] _bones;
        private static Vector3[] _bp;
        private static Vector3[] _bs;
        private static Quaternion[] _br;
        /// <summary>
        /// _built records that a build was attempted for the _builtMunin variant, even a failed
        /// one; Ready combines it with _failedAt to throttle retries.
        /// </summary>
        private static bool _built;
        private static bool _builtMunin;
        /// <summary>
        /// Accumulated unscaled time for the fly clip and the circle path; Close leaves both
        /// untouched, so motion continues across rebuilds.
        /// </summary>
        private static float _flyT;
        private static float _circleT;
        internal static bool NoLamps;
        private static ReflectionProbe _probe;
        private static Cubemap _cube;
        internal static bool Munin;
        internal static bool Spin;
        /// <summary>
        /// 0 keeps the rest pose, 1 or more samples the fly clip, and exactly 2 also moves the
        /// model around a circle.
        /// </summary>
        internal static int Pose;
        /// <summary>
        /// Starts far in the past so the first Ready call is never throttled.
        /// </summary>
        private static float _failedAt = -100f;
        /// <summary>
        /// Radius of the skin bounds at build time, at least 0.05; scales the circle path and its
        /// framing.
        /// </summary>
        private static float _rest = 0.5f;
        internal static float CircleRadius = 2.2f;
        internal static float CircleSpeed = 1.1f;
        internal static bool Studio = true;
        internal static int Layer = -1;
        internal static float Yaw = 60f;
        internal static float Pitch = 10f;
        internal static float Zoom = 1f;
        /// <summary>
        /// Empty after a successful build, otherwise the last failure message.
        /// </summary>
        internal static string Problem = "";
        /// <summary>
        /// Shader globals that Render overrides in Studio mode and restores afterwards.
        /// </summary>
        private static readonly int WetId = Shader.PropertyToID("_Wet");
        private static readonly int AmbId = Shader.PropertyToID("_AmbientColor");
        private static readonly int SunColId = Shader.PropertyToID("_SunColor");
        private static readonly int SunDirId = Shader.PropertyToID("_SunDir");

        /// <summary>
        /// Copies the current render target to the CPU as RGB without alpha and writes PNG bytes;
        /// the previous active target is restored and the temporary texture destroyed even if
        /// writing throws.
        /// </summary>
        internal static void Save(string path)
        {
            if (_rt == null) return;
            var prev = RenderTexture.active;
            var png = new Texture2D(Size, Size, TextureFormat.RGB24, false);
            try
            {
                RenderTexture.active = _rt;   // ReadPixels бере саме з того, що active
                png.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                png.Apply();
                System.IO.File.WriteAllBytes(path, png.EncodeToPNG());
            }
            finally
            {
                RenderTexture.active = prev;
                Object.Destroy(png);
            }
        }

        internal static GameObject Model => _model;

        internal static RenderTexture Texture => _rt;

        internal static Material[] Originals => _orig;

        // ------------------------------------------------------------------ побудова

        internal static bool Ready(bool munin)
        {
            // Reuse only a build for the same variant whose model has not been destroyed
            // elsewhere.
            if (_built && _builtMunin == munin && _model != null) return true;
            // Same variant failed under 3 s ago: return false without rebuilding. A failure at
            // t=10 blocks calls until t=13; switching variant bypasses this.
            if (_builtMunin == munin && Time.unscaledTime - _failedAt < 3f) return false;
            Build(munin);
            // Only failures stamp the time; a success leaves _failedAt as it was.
            if (_model == null) _failedAt = Time.unscaledTime;
            return _model != null;
        }

        /// <summary>
        /// For each animator, inactive ones included, it rebinds, fires the "teleportin" trigger
        /// and advances 60 steps of 0.1 s (6 simulated seconds). It then disables the animator so
        /// it no longer drives the pose that Render sets by hand.
        /// </summary>
        internal static void Settle(GameObject model)
        {
            foreach (var a in model.GetComponentsInChildren<Animator>(true))
            {
                a.enabled = true;
                a.applyRootMotion = false;
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                a.Rebind();
                a.Update(0f);
                a.SetTrigger("teleportin");
                for (int i = 0; i < 60; i++) a.Update(0.1f);
                a.enabled = false;
            }
        }

        private static void Build(bool munin)
        {
            // Clears any previous stage first, so switching variant never leaves two stages alive.
            Close();
            // Set before any early return, so a failed attempt still records which variant was
            // tried.
            _built = true;
            _builtMunin = munin;

            var raven = Shoulder.Template(munin);
            if (raven == null || raven.m_visual == null) { Problem = "ворона ще нема"; return; }

            // A dedicated layer lets the camera and lamps cull everything except this model.
            int layer = RavenFx.FreeLayer();
            if (layer < 0) { Problem = "нема вільного шару"; return; }
            Layer = layer;

            _stage = new GameObject("RavenWatch_LookStage");
            // The stage origin is also the circle centre and the framing centre for the circling
            // pose in Render.
            _stage.transform.position = new Vector3(0f, 9500f, 0f);

            _model = Object.Instantiate(raven.m_visual, _stage.transform);
            AppearMute.Quiet(_model);
            Shared.RemoveExclamation(raven, _model);
            _model.SetActive(true);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;
            _model.transform.localScale = Vector3.one;
            // Colliders are destroyed so the copy has no physical presence.
            foreach (var col in _model.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
            Settle(_model);

            foreach (var t in _model.GetComponentsInChildren<Transform>(true))
            {
                // Any non-root transform scaled to almost nothing (length below 0.001) is reset to
                // unit scale, so collapsed parts become visible.
                if (t != _model.transform && t.localScale.sqrMagnitude < 1e-06f) t.localScale = Vector3.one;
                t.gameObject.layer = layer;
            }

            _skin = null;
            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) { r.enabled = false; continue; }  // свічення вона в приваті виключить
                // The main skin is the skinned renderer with the most vertices; on a tie the first
                // one found stays.
                if (r is SkinnedMeshRenderer skin && skin.sharedMesh != null && (_skin == null || skin.sharedMesh.vertexCount > _skin.sharedMesh.vertexCount))
                    _skin = skin;
            }
            // Close wipes everything, then _built is set again so the attempt still counts; _model
            // is null, so Ready stamps the failure time.
            if (_skin == null) { Problem = "нема скіну"; Close(); _built = true; return; }
            _skin.updateWhenOffscreen = true;                           // позу ставимо самі

            const float floor = 0.05f;
            // Extents of (0.3, 0.4, 0) give 0.5; a tiny mesh is clamped up to 0.05.
            _rest = Mathf.Max(floor, _skin.bounds.extents.magnitude);
            // Kept as the fallback that Show restores when given null.
            _orig = _skin.sharedMaterials;

            _anim = _model.GetComponentInChildren<Animator>(true);
            _fly = _anim != null ? ShoulderLife.FlyClipOf(_anim) : null;
            var bones = new List<Transform>();
            // Every descendant except the root is recorded, not only skeleton bones.
            foreach (var t in _model.GetComponentsInChildren<Transform>(true))
                if (t != _model.transform) bones.Add(t);
            _bones = bones.ToArray();
            _bp = new Vector3[_bones.Length];
            _bs = new Vector3[_bones.Length];
            _br = new Quaternion[_bones.Length];
            for (int i = 0; i < _bones.Length; i++)
            {
                _bp[i] = _bones[i].localPosition;
                _br[i] = _bones[i].localRotation;
                _bs[i] = _bones[i].localScale;
            }

            // Disabled, so it draws only when Render calls it explicitly.
            _cam = new GameObject("Cam").AddComponent<Camera>();
            _cam.transform.SetParent(_stage.transform, false);
            _cam.enabled = false;
            _cam.cullingMask = 1 << layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.16f, 0.16f, 0.18f, 1f);
            _cam.fieldOfView = 25f;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;

            var key = new GameObject("Key").AddComponent<Light>();
            key.transform.SetParent(_stage.transform, false);
            key.type = LightType.Directional;
            key.intensity = 1.15f;
            key.color = new Color(1f, 0.96f, 0.9f);
            key.cullingMask = 1 << layer;
            key.transform.rotation = Quaternion.Euler(40f, 150f, 0f);

            var fill = new GameObject("Fill").AddComponent<Light>();
            fill.transform.SetParent(_stage.transform, false);
            fill.type = LightType.Directional;
            fill.intensity = 0.55f;
            fill.color = new Color(0.8f, 0.85f, 1f);
            fill.cullingMask = 1 << layer;
            fill.transform.rotation = Quaternion.Euler(20f, -60f, 0f);

            // Off between renders; Render turns them on only for its own draw, and not at all when
            // NoLamps is set.
            key.enabled = fill.enabled = false;
            _lamps = new[] { key, fill };

            _probe = new GameObject("Probe").AddComponent<ReflectionProbe>();
            _probe.transform.SetParent(_stage.transform, false);
            // A custom probe with a generated grey gradient cubemap, covering a 40-unit box around
            // the stage; Render enables it only in Studio mode.
            _probe.mode = ReflectionProbeMode.Custom;
            _probe.customBakedTexture = StudioSky();
            _probe.size = Vector3.one * 40f;
            _probe.importance = 100;

            // 24-bit depth with 2x MSAA.
            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _rt.antiAliasing = 2;
            _rt.Create();
            _cam.targetTexture = _rt;
            // Cleared only when every step above has succeeded.
            Problem = "";
        }

        /// <summary>
        /// Null restores the originals. Materials are compared by reference element by element, and
        /// sharedMaterials is assigned only when they differ.
        /// </summary>
        internal static void Show(Material[] mats)
        {
            if (_skin == null || _orig == null) return;
            var target = mats ?? _orig;
            var cur = _skin.sharedMaterials;
            bool same = cur.Length == target.Length;
            for (int i = 0; same && i < cur.Length; i++) same = cur[i] == target[i];
            if (!same) _skin.sharedMaterials = target;
        }

        internal static void Render()
        {
            if (_cam == null || _model == null) return;

            // Every recorded transform returns to its rest pose, so clip sampling and circling
            // start from the same base each frame instead of accumulating; destroyed children are
            // skipped.
            for (int i = 0; i < _bones.Length; i++)
            {
                if (_bones[i] == null) continue;
                _bones[i].localPosition = _bp[i];
                _bones[i].localRotation = _br[i];
                _bones[i].localScale = _bs[i];
            }

            var center = _stage.transform.position;
            // With _rest 0.5 and CircleRadius 2.2 the radius is 1.1, never below 0.3. At angle
            // pi/2 the offset is (0, 0, 1.1). The vertical bob goes up and down twice per lap at
            // 8% of the radius. The model turns against the tangent direction and rolls 18 degrees
            // about its own z axis.
            if (Pose == 2)
            {
                _circleT += Time.unscaledDeltaTime;
                float radius = Mathf.Max(0.3f, _rest * CircleRadius);
                float angle = _circleT * CircleSpeed;
                var offset = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle * 2f) * radius * 0.08f, Mathf.Sin(angle) * radius);
                var heading = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                _model.transform.position = center + offset;
                _model.transform.rotation = Quaternion.LookRotation(-heading, Vector3.up) * Quaternion.Euler(0f, 0f, 18f);
            }
            else
            {
                _model.transform.localPosition = Vector3.zero;
                _model.transform.localRotation = Quaternion.identity;
            }

            if (Pose >= 1 && _fly != null && _anim != null)
            {
                _flyT += Time.unscaledDeltaTime;
                // The animator root's local transform is saved around sampling and put back, so
                // the clip cannot pull the model off the stage or the circle.
                var root = _anim.transform;
                var pos = root.localPosition;
                var rot = root.localRotation;
                var scale = root.localScale;
                // Time loops over the clip length, floored at 0.1 s: a 0.8 s clip at _flyT 2.0
                // samples 0.4.
                _fly.SampleAnimation(_anim.gameObject, Mathf.Repeat(_flyT, Mathf.Max(0.1f, _fly.length)));
                root.localPosition = pos;
                root.localRotation = rot;
                root.localScale = scale;
                // Non-particle renderers whose own object is inactive are reactivated, except
                // items under a LookThings.Tag, which keep their state.
                foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer) && !r.gameObject.activeSelf && r.GetComponentInParent<LookThings.Tag>() == null)
                        r.gameObject.SetActive(true);
            }

            // 25 degrees per unscaled second.
            if (Spin) Yaw += Time.unscaledDeltaTime * 25f;

            var bounds = _skin.bounds;
            // When circling, framing covers the whole path rather than the moving skin: _rest 0.5
            // and CircleRadius 2.2 give a 1.92-unit cube.
            if (Pose == 2) bounds = new Bounds(center, Vector3.one * (_rest * (CircleRadius + 1f) * 1.2f));
            // The distance fits a sphere of the bounds' extent radius inside the 25-degree view,
            // pulled in by 0.85. Radius 1 gives 1 / sin 12.5° × 0.85 ≈ 3.93 at Zoom 1, and about
            // half that at Zoom 2.
            float dist = bounds.extents.magnitude / Mathf.Sin(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.85f / Zoom;
            var look = Quaternion.Euler(Pitch, Yaw + 90f, 0f);
            _cam.transform.position = bounds.center - look * Vector3.forward * dist;
            _cam.transform.rotation = look;
            // The near plane is 5% of the distance (at least 0.01) and the far plane four times
            // it, keeping the model well inside both.
            _cam.nearClipPlane = Mathf.Max(0.01f, dist * 0.05f);
            _cam.farClipPlane = dist * 4f;

            var prev = RenderTexture.active;
            foreach (var lamp in _lamps) lamp.enabled = !NoLamps;
            if (_probe != null) _probe.enabled = Studio;

            // The global settings are captured every time but written and restored only in Studio
            // mode, so the flat studio lighting never leaks into the main view.
            bool fog = RenderSettings.fog;
            AmbientMode ambientMode = RenderSettings.ambientMode;
            Color ambientLight = RenderSettings.ambientLight;
            SphericalHarmonicsL2 ambientProbe = RenderSettings.ambientProbe;
            float wet = Shader.GetGlobalFloat(WetId);
            Color amb = Shader.GetGlobalColor(AmbId);
            Color sunCol = Shader.GetGlobalColor(SunColId);
            Vector4 sunDir = Shader.GetGlobalVector(SunDirId);
            try
            {
                if (Studio)
                {
                    var studioAmb = new Color(0.32f, 0.32f, 0.34f);
                    RenderSettings.fog = false;
                    RenderSettings.ambientMode = AmbientMode.Flat;
                    RenderSettings.ambientLight = studioAmb;
                    Shader.SetGlobalFloat(WetId, 0f);
                    Shader.SetGlobalColor(AmbId, studioAmb);
                    var key = _lamps[0];
                    // The sun globals follow the key lamp: colour times 1.15 intensity, with the
                    // direction pointing towards the light.
                    Shader.SetGlobalColor(SunColId, key.color * key.intensity);
                    Shader.SetGlobalVector(SunDirId, -key.transform.forward);
                }
                _cam.Render();
            }
            finally
            {
                // Runs even if rendering throws, so the lamps and the active target never stay
                // changed.
                foreach (var lamp in _lamps) lamp.enabled = false;
                RenderTexture.active = prev;
                if (Studio)
                {
                    RenderSettings.fog = fog;
                    RenderSettings.ambientMode = ambientMode;
                    RenderSettings.ambientLight = ambientLight;
                    RenderSettings.ambientProbe = ambientProbe;
                    Shader.SetGlobalFloat(WetId, wet);
                    Shader.SetGlobalColor(AmbId, amb);
                    Shader.SetGlobalColor(SunColId, sunCol);
                    Shader.SetGlobalVector(SunDirId, sunDir);
                }
            }
        }

        /// <summary>
        /// Built once and cached with HideAndDontSave; Close does not destroy it, so every rebuild
        /// reuses it. The bottom face is 0.08 and the top 0.42. Side rows fade from about 0.409 at
        /// row 0 to 0.091 at row 15, with blue raised 4%.
        /// </summary>
        private static Cubemap StudioSky()
        {
            if (_cube != null) return _cube;
            _cube = new Cubemap(16, TextureFormat.RGBA32, false);
            _cube.hideFlags = HideFlags.HideAndDontSave;
            var faces = new[]
            {
                CubemapFace.PositiveX, CubemapFace.NegativeX, CubemapFace.PositiveY,
                CubemapFace.NegativeY, CubemapFace.PositiveZ, CubemapFace.NegativeZ
            };
            foreach (var face in faces)
            {
                var px = new Color[16 * 16];
                for (int y = 0; y < 16; y++)
                {
                    for (int x = 0; x < 16; x++)
                    {
                        float up = face == CubemapFace.NegativeY ? 0f
                                 : face == CubemapFace.PositiveY ? 1f
                                 : 1f - (y + 0.5f) / 16f;
                        float v = Mathf.Lerp(0.08f, 0.42f, up);
                        px[y * 16 + x] = new Color(v, v, v * 1.04f, 1f);
                    }
                }
                _cube.SetPixels(px, face);
            }
            _cube.Apply();
            return _cube;
        }

        internal static void Close()
        {
            // Destroying the stage also removes the model, camera, lamps and probe beneath it.
            if (_stage != null) Object.Destroy(_stage);
            if (_rt != null)
            {
                _rt.Release();
                Object.Destroy(_rt);
            }
            _stage = null;
            _model = null;
            _cam = null;
            _lamps = null;
            _rt = null;
            _skin = null;
            _orig = null;
            _anim = null;
            _fly = null;
            _probe = null;
            // The bone arrays, timers, Layer and Problem survive; Render's guard on _cam and
            // _model keeps stale bone arrays unused.
            _built = false;
        }
    }
}
