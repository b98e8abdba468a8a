/*
 * Renders a preview of a raven copy into a 512×512 render texture. Show builds a stage with a copy
 * of the raven's visual, a camera and two lights, all on one free layer, and Close tears it down.
 * Tick is then called repeatedly: it re-dresses the copy when the outfit or wear inputs change,
 * and renders a new frame only when dressing, pose or view changed. Pose applies the standing,
 * sitting or flying pose, Measure finds the bounds to frame, and Frame places the camera around
 * them. The camera stays disabled and renders only from Tick, with the lights switched on just for
 * that call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class OutfitStage
    {
        /// <summary>
        /// Width and height in pixels of the render texture made in Build.
        /// </summary>
        const int Size = 512;
        internal const int Standing = 0;
        internal const int Sitting = 1;
        internal const int Flying = 2;

        /// <summary>
        /// Keys are in Standing, Sitting, Flying order, so an index equals the mode constant.
        /// </summary>
        static readonly string[] ModeNamesSrc = Lang.Keys("Стоїть", "Сидить", "Летить");
        static GameObject _stage, _model;
        static Camera _cam;
        static Light[] _lamps;
        static RenderTexture _rt;
        /// <summary>
        /// Variant the stage was built for; Show rebuilds when it or the level differs.
        /// </summary>
        static bool _munin;
        /// <summary>
        /// Outfit code last dressed; null makes the next Tick dress the copy, which Build relies
        /// on.
        /// </summary>
        static string _code = null;
        static int _version;
        static string _wear = "";
        static int _wearStamp = -1;
        /// <summary>
        /// Unscaled time until which automatic spin stays paused after Turn.
        /// </summary>
        static float _heldUntil;
        /// <summary>
        /// Whether a frame exists yet, plus the view values it used; Tick compares against them to
        /// skip redundant renders.
        /// </summary>
        static bool _shot = false;
        static float _shotAngle, _shotPitch, _shotZoom;

        /// <summary>
        /// Camera yaw around the model in degrees; it keeps growing without wrapping while
        /// spinning.
        /// </summary>
        static float _angle = 135;
        internal static bool Spin = true;
        internal static int Mode = Standing;
        /// <summary>
        /// Height part of the camera direction before normalising, so 0.25 lifts the camera about
        /// 14 degrees above the centre.
        /// </summary>
        internal static float Pitch = 0.25f;
        static float _radius = 0.3f;
        internal static float Zoom = 2f;

        internal static RenderTexture Texture { get { return _rt; } }

        /// <summary>
        /// Manual turns pause automatic spin for three seconds of unscaled time, so spin does not
        /// fight the turn.
        /// </summary>
        internal static void Turn(float degrees) { _angle += degrees; _heldUntil = Time.unscaledTime + 3f; }

        internal static string[] ModeNames { get { return Lang.Arr(ModeNamesSrc); } }

        internal static void View(float angle, float pitch) { _angle = angle; Pitch = pitch; Spin = false; }

        /// <summary>
        /// For example, zoom 9 scaled by 1.25 gives 11.25 and is held at 10.
        /// </summary>
        internal static void ZoomBy(float k) { Zoom = Mathf.Clamp(Zoom * k, 0.8f, 10f); }

        /// <summary>
        /// Still is passed to the sit pose as Neutral; resetting _sitShots lets the sitting bounds
        /// be measured again.
        /// </summary>
        internal static void Stop()
        {
            Still = true;
            Spin = false;
            Mode = Sitting;
            _angle = 135;
            Pitch = 0.15f;
            _sitShots = 0;
        }

        /// <summary>
        /// Keeps the current mode; only stillness and spin change.
        /// </summary>
        internal static void Go() { Still = false; Spin = true; }

        static int _modeWas = Standing;
        static PerchPose _sit;
        static int _sitShots;
        internal static bool Still;

        /// <summary>
        /// Tears down and returns false when there is no template with a visual; otherwise rebuilds
        /// only when needed, and still returns false when Build finds no free layer.
        /// </summary>
        internal static bool Show(bool munin, int level)
        {
            var src = Shoulder.Template(munin);
            if (src == null || src.m_visual == null) { Close(); return false; }
            if (_stage == null || _munin != munin || _level != level || _model == null) Build(src, munin, level);
            return _stage != null;
        }

        internal static void Close()
        {
            // Deactivated first because Destroy takes effect only at the end of the frame.
            if (_stage != null) { _stage.SetActive(false); Object.Destroy(_stage); }
            _stage = null;
            _model = null;
            _cam = null;
            if (_rt != null) { _rt.Release(); Object.Destroy(_rt); _rt = null; }
        }

        static int _level;
        static void Build(Raven src, bool munin, int level)
        {
            // Build always starts from an empty stage; a negative layer means none is free, and
            // the stage stays null.
            Close();
            int layer = RavenFx.FreeLayer();
            if (layer < 0) return;
            _munin = munin;
            _level = level;
            _stage = new GameObject("RavenWatch_OutfitStage");
            // Kept far from the scene origin; the camera and lights are culled to the stage layer.
            _stage.transform.position = new Vector3(0f, 9100f, 0f);
            _model = Object.Instantiate(src.m_visual, _stage.transform, false);
            AppearMute.Quiet(_model);
            _model.SetActive(true);
            Shared.RemoveExclamation(src, _model);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;
            // The source's scale is kept even though position and rotation are reset.
            _model.transform.localScale = src.m_visual.transform.localScale;
            foreach (var c in _model.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            // Each animator is rebound, triggered with "teleportin" and stepped 60 times by 0.1 s,
            // which is 6 simulated seconds, then disabled so the pose stays frozen and only Pose
            // changes it. Root motion is off so the stepping cannot move the copy.
            foreach (var a in _model.GetComponentsInChildren<Animator>(true))
            {
                a.enabled = true;
                a.applyRootMotion = false;
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                a.Rebind(); a.Update(0f);
                a.SetTrigger("teleportin");
                for (int i = 0; i < 60; i++) a.Update(0.1f);
                a.enabled = false;
            }

            // Bones scaled almost to nothing (squared scale below 1e-6, a length under 0.001) are
            // reset to one so they show in the preview.
            foreach (var t in _model.GetComponentsInChildren<Transform>(true))
                if (t != _model.transform && t.localScale.sqrMagnitude < 1e-6f)
                    t.localScale = Vector3.one;

            EyeGlow.Apply(_model, level);
            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
            {
                // Skinned meshes keep updating bounds offscreen so Measure reads bounds that
                // follow the pose.
                if (r is ParticleSystemRenderer) r.enabled = false;
                else if (r is SkinnedMeshRenderer sm) sm.updateWhenOffscreen = true;
            }

            // Only the root is layered here; Tick re-layers every child after dressing.
            _model.layer = layer;

            // Every bone's local pose is recorded so Restore can undo sitting and flying.
            // Transforms named armature, hip, hips, root or body become roots whose position
            // flying holds, and the hip becomes the flying centre.
            var bones = new List<Transform>();
            var roots = new List<Transform>();
            _hip = null;
            foreach (var t in _model.GetComponentsInChildren<Transform>(true))
            {
                if (t == _model.transform) continue;
                bones.Add(t);
                string n = t.name.ToLowerInvariant();
                if (n == "armature" || n == "hip" || n == "hips" || n == "root" || n == "body") roots.Add(t);
                if (n == "hip" || n == "hips") _hip = t;
            }
            _bones = bones.ToArray();
            _bp = new Vector3[_bones.Length];
            _bs = new Vector3[_bones.Length];
            _br = new Quaternion[_bones.Length];
            for (int i = 0; i < _bones.Length; i++) { _bp[i] = _bones[i].localPosition; _br[i] = _bones[i].localRotation; _bs[i] = _bones[i].localScale; }

            _roots = roots.ToArray();
            _rootPos = new Vector3[_roots.Length];
            for (int i = 0; i < _roots.Length; i++) _rootPos[i] = _roots[i].localPosition;

            _anim = _model.GetComponentInChildren<Animator>(true);
            // Without an animator or a fly clip, Pose treats Flying as Standing.
            _fly = _anim != null ? ShoulderLife.FlyClipOf(_anim) : null;
            _wasFlying = false;
            _modeWas = Standing;
            _sit = null;

            _cam = new GameObject("Cam").AddComponent<Camera>();
            _cam.transform.SetParent(_stage.transform, false);
            // Disabled so it renders only on Tick's explicit Render call.
            _cam.enabled = false;
            _cam.cullingMask = 1 << layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.082f, 0.090f, 0.106f, 1f);
            _cam.fieldOfView = 25f;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;

            var key = new GameObject("Key").AddComponent<Light>();
            key.transform.SetParent(_stage.transform, false);
            key.type = LightType.Directional;
            key.intensity = 1.2f;
            key.color = new Color(1f, 0.96f, 0.9f);
            key.cullingMask = 1 << layer;
            key.transform.rotation = Quaternion.Euler(40f, 150f, 0f);

            var fill = new GameObject("Fill").AddComponent<Light>();
            fill.transform.SetParent(_stage.transform, false);
            fill.type = LightType.Directional;
            fill.intensity = 0.5f;
            fill.color = new Color(0.8f, 0.85f, 1f);
            fill.cullingMask = 1 << layer;
            fill.transform.rotation = Quaternion.Euler(20f, -60f, 0f);

            // Both lights start off; Tick enables them only around each render.
            key.enabled = fill.enabled = false;
            _lamps = new[] { key, fill };

            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _rt.Create();
            _cam.targetTexture = _rt;
            // Clearing the code and the shot flag makes the next Tick dress the copy and render.
            _code = null;
            _shot = false;
        }

        /// <summary>Оновлює зовнішність і знімок, якщо щось змінилося.</summary>
        internal static void Tick(string code) { Tick(code, ""); }

        internal static void Tick(string code, string wear)
        {
            // Nothing to do until Show has built a stage.
            if (_stage == null || _model == null || _cam == null) return;
            bool dressed = false;
            if (wear == null) wear = "";
            // Any change in outfit code, outfit version, wear string or wear catalog stamp dresses
            // the copy again, then re-measures its bounds.
            if (code != _code || _version != Outfits.Version || wear != _wear || _wearStamp != WearCatalog.Stamp)
            {
                _code = code;
                _version = Outfits.Version;
                _wear = wear;
                _wearStamp = WearCatalog.Stamp;
                Outfits.Dress(_model, code);
                RavenWear.Dress(_model, _munin, wear);
                // щойно з'явлений дресм — шар кожної нової дитини, не лише кореня
                foreach (var t in _model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = _model.layer;
                dressed = true;
                Measure();
            }

            // Spin adds 25 degrees per unscaled second (10 degrees over 0.4 s) unless a hold from
            // Turn is still running.
            if (Spin && Time.unscaledTime >= _heldUntil) _angle += Time.unscaledDeltaTime * 25f;

            bool wearMoves = WearMoves();
            // Sitting and flying always count as changed, as does wear with active effects, so
            // those render on every call; a standing copy renders only when the view moved.
            bool changed = Mode != Standing || _angle != _shotAngle || Pitch != _shotPitch || Zoom != _shotZoom || _modeWas != Mode || wearMoves;
            // The first call after Build always renders, because _shot is false.
            if (!dressed && !changed && _shot) return;
            _shot = true;
            _shotAngle = _angle; _shotPitch = Pitch; _shotZoom = Zoom;
            Pose();
            Frame();
            if (_lamps != null) foreach (var l in _lamps) if (l != null) l.enabled = true;
            // The finally block turns the lights off even if rendering throws.
            try { _cam.Render(); }
            finally { if (_lamps != null) foreach (var l in _lamps) if (l != null) l.enabled = false; }
        }

        /// <summary>
        /// True when the copy carries a WearState with effect entries, which need a redraw each
        /// call.
        /// </summary>
        static bool WearMoves()
        {
            var w = _model != null ? _model.GetComponent<WearState>() : null;
            return w != null && w.Fx.Count > 0;
        }

        /// <summary>
        /// Fits bounds first to enabled skinned meshes outside any Outfits.Piece, accepting them
        /// only when the size is between 0.05 and 10. It then tries all enabled non-particle
        /// renderers outside pieces, and finally falls back to a 0.6 cube centred 0.3 above the
        /// copy. The radius is half the diagonal, at least 0.05; the fallback cube gives about
        /// 0.52.
        /// </summary>
        static void Measure()
        {
            var b = new Bounds(_model.transform.position, Vector3.zero);
            bool any = false;
            foreach (var r in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.enabled && r.GetComponentInParent<Outfits.Piece>() == null)
                    { if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; } }
            if (any && b.size.magnitude > 0.05f && b.size.magnitude < 10f) { _center = b.center; _radius = Mathf.Max(0.05f, b.extents.magnitude); return; }
            any = false;
            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
                if (r.enabled && !(r is ParticleSystemRenderer) && r.GetComponentInParent<Outfits.Piece>() == null)
                    { if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; } }
            if (!any || b.size.magnitude < 0.05f || b.size.magnitude > 10f)
                b = new Bounds(_model.transform.position + Vector3.up * 0.3f, Vector3.one * 0.6f);
            _center = b.center;
            _radius = Mathf.Max(0.05f, b.extents.magnitude);
        }

        static Transform[] _bones;
        static Vector3[] _bp, _bs;
        static Quaternion[] _br;
        static Animator _anim;
        static AnimationClip _fly;
        static Transform[] _roots;
        static Vector3[] _rootPos;
        static Transform _hip;
        static bool _wasFlying = false;
        static float _flyT = 0f;
        static Vector3 _center;

        static void Pose()
        {
            int mode = (Mode == Flying && (_fly == null || _anim == null)) ? Standing : Mode;
            if (mode != _modeWas)
            {
                // DestroyImmediate removes the old sit pose before this frame's render; leaving a
                // non-standing mode restores the recorded bones first.
                if (_sit != null) { Object.DestroyImmediate(_sit); _sit = null; }
                if (_modeWas != Standing) Restore();
                if (mode == Sitting)
                {
                    _sit = _model.AddComponent<PerchPose>();
                    _sit.Init(PerchPose.Squat);
                    _sitShots = 0;
                }
                _modeWas = mode;
            }
            if (_sit != null) _sit.Neutral = Still;

            // Re-measures on the first three renders after entering Sitting, so the framing
            // follows the bones as the sit pose moves them.
            if (mode == Sitting && _sitShots < 3) { _sitShots++; Measure(); }

            bool flying = mode == Flying;
            if (flying)
            {
                _flyT += Time.unscaledDeltaTime;
                float dur = ShoulderLife.BeatKnown ? ShoulderLife.LoopLength : _fly.length;
                // With a known beat, time starts at BeatStart and wraps at LoopLength; otherwise
                // it wraps at the clip length. The period is at least 0.1 s, so a 1.2 s loop with
                // 2.5 s elapsed samples at 0.1 s.
                float t = (ShoulderLife.BeatKnown ? ShoulderLife.BeatStart : 0f) + Mathf.Repeat(_flyT, Mathf.Max(0.1f, dur));
                var tr = _anim.transform;
                var lp = tr.localPosition;
                var lr = tr.localRotation;
                var sc = tr.localScale;
                // Sampling can move the animator's own transform and the root bones, so both are
                // put back and the bird stays in place.
                _fly.SampleAnimation(_anim.gameObject, t);
                tr.localPosition = lp;
                tr.localRotation = lr;
                tr.localScale = sc;
                for (int i = 0; i < _roots.Length; i++)
                    if (_roots[i] != null) _roots[i].localPosition = _rootPos[i];
                // Renderer objects that the clip switched off are switched back on.
                foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer) && !r.gameObject.activeSelf) r.gameObject.SetActive(true);
                _model.transform.localRotation = ShoulderLife.LevelFix;
                // While flying, the framing centres on the hip instead of the measured bounds.
                if (_hip != null) _center = _hip.position;
            }
            _wasFlying = flying;
        }

        /// <summary>
        /// Puts back every recorded bone, resets the model root and re-measures, undoing sitting or
        /// flying.
        /// </summary>
        static void Restore()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                if (_bones[i] != null) { _bones[i].localPosition = _bp[i]; _bones[i].localRotation = _br[i]; _bones[i].localScale = _bs[i]; }
            }
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;
            Measure();
        }

        static void Frame()
        {
            // The radius grows by 1.6 while flying to leave more room around the pose.
            float r = _radius * (_wasFlying ? 1.6f : 1f);
            // Fits the sphere into the vertical field of view with a 5% margin, then divides by
            // zoom. With radius 0.3, FOV 25 and zoom 2: 0.3 / sin 12.5° ≈ 1.386, ×1.05 ≈ 1.456, /2
            // ≈ 0.728, giving near max(0.01, 0.728 − 0.6) = 0.128 and far 1.328.
            float dist = r / Mathf.Sin(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f / Zoom;
            // Yaw turns around the up axis, so at angle 0 the camera sits on the +Z side of the
            // centre.
            var dir = Quaternion.Euler(0f, _angle, 0f) * new Vector3(0f, Pitch, 1f).normalized;
            _cam.nearClipPlane = Mathf.Max(0.01f, dist - r * 2f);
            _cam.farClipPlane = dist + r * 2f;
            _cam.transform.position = _center + dir * dist;
            _cam.transform.LookAt(_center);
        }
    }
}
