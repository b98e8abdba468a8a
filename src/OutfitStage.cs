using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // The raven in its own livery, drawn into a render texture. The stage is an
    // instantiated copy of the template 9100 up, on its own render layer; the
    // camera renders that one layer into _rt.
    internal static class OutfitStage
    {
        private const int Size = 512;
        internal const int Standing = 0;
        internal const int Sitting = 1;
        internal const int Flying = 2;

        private static GameObject _stage;
        private static GameObject _model;
        private static Camera _cam;
        private static RenderTexture _rt;
        private static bool _munin;
        private static string _code;
        private static int _version;
        private static float _heldUntil;

        internal static RenderTexture Texture { get { return _rt; } }

        // Grab the bird by hand and turn it. A grab holds the spin still for a
        // while, and it only goes back to spinning after the hand lets go.
        internal static void Turn(float degrees)
        {
            _angle += degrees;
            // Time.unscaledTime keeps the hold running while the game is paused; three seconds
            // after the last turn the spin resumes.
            _heldUntil = Time.unscaledTime + 3.0f;
        }

        /// <summary>
        /// 135 degrees is the angle Stop goes back to, so a fresh stage and a stopped one share a
        /// front view.
        /// </summary>
        private static float _angle = 135f;
        internal static bool Spin = true;
        internal static float Pitch = 0.25f;

        // A fixed viewpoint, set from outside.
        internal static void View(float angle, float pitch)
        {
            _angle = angle;
            Pitch = pitch;
            Spin = false;
        }
        private static string _wear = "";
        private static int _wearStamp = -1;

        private static readonly string[] ModeNamesSrc = Lang.Keys(new string[] { "Стоїть", "Сидить", "Летить" });
        internal static string[] ModeNames { get { return Lang.Arr(ModeNamesSrc); } }

        // The camera orbits the bird. The distance the frame was derived from is
        // divided by Zoom, so 1.0 is the original shot and 2.0 is twice as close.
        private static float _radius = 0.3f;
        internal static float Zoom = 2f;
        /// <summary>
        /// Each call multiplies, so steps compose: two calls of 1.25 from 2.0 give 3.125. The
        /// result stays within 0.8 to 10.
        /// </summary>
        internal static void ZoomBy(float k) { Zoom = Mathf.Clamp(Zoom * k, 0.8f, 10f); }

        internal static int Mode;                   // Standing / Sitting / Flying
        private  static int _modeWas;
        private  static PerchPose _sit;
        private  static int _sitShots;               // samples taken under the current pose

        // Put the raven down: it stops spinning and sits, seen from the front.
        internal static void Stop() { Still = true; Spin = false; Mode = Sitting; _angle = 135f; Pitch = 0.15f; _sitShots = 0; }
        internal static void Go()   { Still = false; Spin = true; }
        internal static bool Still;

        // The bind pose, restored when a held pose ends.
        private static Transform[] _bones;
        private static Vector3[]   _bp;
        private static Vector3[]   _bs;
        private static Quaternion[] _br;

        private static Animator       _anim;
        private static AnimationClip  _fly;
        private static Transform[]    _roots;
        private static Vector3[]      _rootPos;
        private static Transform      _hip;
        private static bool           _wasFlying;
        private static float          _flyT;
        private static int            _level;

        // What the stage has already shot a pose for. It sleeps otherwise, rather
        // than rendering an unchanged picture every frame.
        private static bool   _shot;
        private static float  _shotAngle, _shotPitch, _shotZoom;

        private static Vector3 _center;

        internal static void Close()
        {
            if (_stage != null) { _stage.SetActive(false); Object.Destroy(_stage); }
            _stage = null; _model = null; _cam = null;
            if (_rt != null) { _rt.Release(); Object.Destroy(_rt); _rt = null; }
        }

        // Build the bird, or rebuild it when the raven or its level has changed.
        internal static bool Show(bool munin, int level)
        {
            Raven src = Shoulder.Template(munin);
            if (src == null || src.m_visual == null) { Close(); return false; }

            // A missing model forces a rebuild too, since Close can have cleared it while _stage
            // was reset.
            if (_stage == null || _munin != munin || _level != level || _model == null) Build(src, munin, level);
            return _stage != null;
        }

        private static void Build(Raven src, bool munin, int level)
        {
            // Close releases the old texture and stage first, so a rebuild never leaves two stages
            // or two render textures alive.
            Close();
            int layer = RavenFx.FreeLayer();
            // With no free layer nothing is built, and Show then reports false because _stage
            // stays null.
            if (layer < 0) return;
            _munin = munin; _level = level;

            _stage = new GameObject("RavenWatch_OutfitStage");
            // Placed far above the world so the stage is out of the way of the scene; its camera
            // only sees its own layer anyway.
            _stage.transform.position = new Vector3(0f, 9100f, 0f);

            _model = Object.Instantiate(src.m_visual, _stage.transform, false);
            AppearMute.Quiet(_model);
            _model.SetActive(true);
            Shared.RemoveExclamation(src, _model);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;
            _model.transform.localScale    = src.m_visual.transform.localScale;

            // The live one collides and flocks; the preview is a skin card.
            foreach (var c in _model.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);

            // Play the arrival through so the model is out of the flight pose.
            foreach (var anim in _model.GetComponentsInChildren<Animator>(true))
            {
                anim.enabled = true;
                anim.applyRootMotion = false;
                anim.cullingMode     = AnimatorCullingMode.AlwaysAnimate;
                anim.Rebind();
                anim.Update(0f);
                anim.SetTrigger("teleportin");
                // Sixty steps of 0.1 seconds run six seconds of the animator, long enough for the
                // arrival to finish before it is frozen.
                for (int i = 0; i < 60; i++) anim.Update(0.1f);
                // Disabled afterwards so the pose stays as sampled and is only changed by Pose.
                anim.enabled = false;
            }

            // A bone left at zero scale would hide whatever it carries.
            foreach (var t in RavenBones.Of(_model.transform, false))
                if (t != _model.transform && t.localScale.sqrMagnitude < 1e-6f) t.localScale = Vector3.one;
            EyeGlow.Apply(_model, level);

            // No particles in the picture; skinned meshes are never culled.
            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) { r.enabled = false; continue; }
                var sk = r as SkinnedMeshRenderer;
                if (sk != null) sk.updateWhenOffscreen = true;
            }

            // Only the root is set here; Tick puts every child on this layer after each dressing.
            _model.layer = layer;

            var list = new List<Transform>();
            var roots = new List<Transform>();
            _hip = null;
            foreach (var t in RavenBones.Of(_model.transform, false))
            {
                if (t == _model.transform) continue;
                list.Add(t);
                string lower = t.name.ToLowerInvariant();
                if (lower == "armature" || lower == "hip" || lower == "hips"
                        || lower == "root" || lower == "body") roots.Add(t);
                // The hip is also a root, and later gives the framing centre in flight.
                if (lower == "hip" || lower == "hips") _hip = t;
            }
            _bones = list.ToArray();
            _bp = new Vector3[_bones.Length];
            _bs = new Vector3[_bones.Length];
            _br = new Quaternion[_bones.Length];
            // The bind pose is recorded after the arrival played, so Restore goes back to this
            // settled pose, not the flight pose.
            for (int i = 0; i < _bones.Length; i++)
            {
                _bp[i] = _bones[i].localPosition; _br[i] = _bones[i].localRotation; _bs[i] = _bones[i].localScale;
            }

            // The bones the flight clip leaves unanimated, restored every frame a
            // flight clip is sampled below.
            _roots = roots.ToArray();
            _rootPos = new Vector3[_roots.Length];
            for (int i = 0; i < _roots.Length; i++) _rootPos[i] = _roots[i].localPosition;

            _anim = _model.GetComponentInChildren<Animator>(true);
            _fly = _anim != null ? ShoulderLife.FlyClipOf(_anim) : null;
            _wasFlying = false;
            _modeWas = Standing; _sit = null;

            _cam = new GameObject("Cam").AddComponent<Camera>();
            _cam.transform.SetParent(_stage.transform, false);
            _cam.enabled = false;
            // The camera sees only the stage's layer, so nothing else in the world appears in the
            // picture.
            _cam.cullingMask = 1 << layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.082f, 0.09f, 0.106f, 1f);
            _cam.fieldOfView = 25f;

            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;

            // Two lamps of the stage's own, key and fill: off at rest, lit around
            // each render.
            var key = new GameObject("Key").AddComponent<Light>();
            key.transform.SetParent(_stage.transform, false);
            key.type = LightType.Directional; key.intensity = 1.2f; key.color = new Color(1f, 0.96f, 0.9f);
            key.cullingMask = 1 << layer; key.transform.rotation = Quaternion.Euler(40f, 150f, 0f);

            var fill = new GameObject("Fill").AddComponent<Light>();
            fill.transform.SetParent(_stage.transform, false);
            fill.type = LightType.Directional; fill.intensity = 0.5f; fill.color = new Color(0.8f, 0.85f, 1f);
            fill.cullingMask = 1 << layer; fill.transform.rotation = Quaternion.Euler(20f, -60f, 0f);

            key.enabled = fill.enabled = false;
            _lamps = new[] { key, fill };

            // 512 square with a 24-bit depth buffer.
            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _rt.Create();
            _cam.targetTexture = _rt;

            _code = null;
            _shot = false;
        }

        private static Light[] _lamps;

        internal static void Tick(string code) { Tick(code, ""); }
        internal static void Tick(string code, string wear)
        {
            if (_stage == null || _model == null || _cam == null) return;
            if (wear == null) wear = "";

            // Redress on a new code, a new Outfits version, a new wear string or a changed wear
            // catalogue stamp.
            bool dress = code != _code || _version != Outfits.Version
                      || wear != _wear || _wearStamp != WearCatalog.Stamp;
            if (dress)
            {
                _code = code; _version = Outfits.Version; _wear = wear; _wearStamp = WearCatalog.Stamp;
                Outfits.Dress(_model, code);
                RavenWear.Dress(_model, _munin, wear);
                EyeGlow.Apply(_model, _level);
                // Newly dressed pieces arrive on their own layers; without this the camera, masked
                // to one layer, would not draw them.
                foreach (var t in _model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = _model.layer;
                Measure();
            }

            // The spin is 25 degrees per unscaled second, about 14 seconds a turn.
            if (Spin && Time.unscaledTime >= _heldUntil) _angle += Time.unscaledDeltaTime * 25f;

            // A held pose or a moving wear draws every frame; otherwise only a
            // change of view or dress does.
            bool posing = Mode != Standing || _angle != _shotAngle || Pitch != _shotPitch
                        || Zoom != _shotZoom || _modeWas != Mode || WearMoves();
            // Nothing changed and a picture exists, so the existing texture is kept.
            if (!dress && !posing && _shot) return;
            _shot = true; _shotAngle = _angle; _shotPitch = Pitch; _shotZoom = Zoom;

            Pose();
            Frame();

            // The lamps are on only for the render, so they light nothing else and are turned off
            // even if Render throws.
            if (_lamps != null) foreach (var l in _lamps) if (l != null) l.enabled = true;
            try { _cam.Render(); }
            finally { if (_lamps != null) foreach (var l in _lamps) if (l != null) l.enabled = false; }
        }

        // Whether a worn thing is still doing something, and so needs redrawing.
        private static bool WearMoves()
        {
            var state = _model != null ? _model.GetComponent<WearState>() : null;
            return state != null && state.Fx.Count > 0;
        }

        // Around everything that draws. Skip what is worn, or adding a piece
        // moves the camera onto it.
        private static void Measure()
        {
            // 1. The skinned meshes.
            var b = new Bounds(_model.transform.position, Vector3.zero);
            bool any = false;
            foreach (var r in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Pieces from Outfits are left out of the bounds, so the framing follows the bird
                // and not its gear.
                if (!r.enabled || r.GetComponentInParent<Outfits.Piece>() != null) continue;
                if (any) b.Encapsulate(r.bounds);
                else { b = r.bounds; any = true; }
            }
            // Bounds under 0.05 or over 10 in size are taken as broken and fall through to the
            // next way of measuring.
            if (any && b.size.magnitude > 0.05f && b.size.magnitude < 10f)
            {
                _center = b.center;
                _radius = Mathf.Max(0.05f, b.extents.magnitude);
                return;
            }

            // 2. Every renderer but the particles.
            any = false;
            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled || r is ParticleSystemRenderer || r.GetComponentInParent<Outfits.Piece>() != null) continue;
                if (any) b.Encapsulate(r.bounds);
                else { b = r.bounds; any = true; }
            }

            // 3. The size it stands at anyway.
            if (!any || b.size.magnitude < 0.05f || b.size.magnitude > 10f)
                b = new Bounds(_model.transform.position + Vector3.up * 0.3f, Vector3.one * 0.6f);

            _center = b.center;
            _radius = Mathf.Max(0.05f, b.extents.magnitude);
        }

        // Sit it down, or hold it in the flight pose using the SAME clip
        // ShoulderLife flies it with. Leaving a pose restores the bind pose.
        private static void Pose()
        {
            // Without a flight clip or animator the flying mode falls back to standing.
            int mode = Mode == Flying && (_fly == null || _anim == null) ? Standing : Mode;
            if (mode != _modeWas)
            {
                // DestroyImmediate so the perch pose stops touching bones before Restore resets
                // them in the same frame.
                if (_sit != null) { Object.DestroyImmediate(_sit); _sit = null; }
                // Standing is the bind pose itself, so only leaving another mode needs a restore.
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
            // The first three frames under the sitting pose re-measure, as the squat settles over
            // those frames and moves the bounds.
            if (mode == Sitting && _sitShots < 3) { _sitShots++; Measure(); }

            bool flying = mode == Flying;
            if (flying)
            {
                // A clock of its own that only advances while the stage draws.
                _flyT += Time.unscaledDeltaTime;
                // When ShoulderLife knows its beat, the preview loops the same stretch of the
                // clip; the period is kept at least 0.1 to avoid a zero-length repeat.
                float period = ShoulderLife.BeatKnown ? ShoulderLife.LoopLength : _fly.length;
                float t = (ShoulderLife.BeatKnown ? ShoulderLife.BeatStart : 0f)
                          + Mathf.Repeat(_flyT, Mathf.Max(0.1f, period));

                var track = _anim.transform;
                var p0 = track.localPosition; var r0 = track.localRotation; var s0 = track.localScale;
                _fly.SampleAnimation(_anim.gameObject, t);
                // Sampling can move the animator's own transform; putting it back keeps the model
                // where the stage placed it.
                track.localPosition = p0; track.localRotation = r0; track.localScale = s0;   // restore

                // Neither is on the clip: the root bones keep their bind positions.
                for (int i = 0; i < _roots.Length; i++) if (_roots[i] != null) _roots[i].localPosition = _rootPos[i];

                foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer) && !r.gameObject.activeSelf) r.gameObject.SetActive(true);

                // The same correction ShoulderLife applies to the live pose.
                _model.transform.localRotation = ShoulderLife.LevelFix;

                if (_hip != null) _center = _hip.position;
            }

            _wasFlying = flying;
        }

        private static void Restore()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                if (_bones[i] == null) continue;
                _bones[i].localPosition = _bp[i]; _bones[i].localRotation = _br[i]; _bones[i].localScale = _bs[i];
            }
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;
            Measure();
        }

        private static void Frame()
        {
            // Back far enough for the wings too, which are spread in flight.
            float fit = _radius * (_wasFlying ? 1.6f : 1f);
            // Distance at which a sphere of radius fit fills the vertical field of view, plus 5
            // percent. With fit 0.3 and 25 degrees: 0.3 / sin 12.5 degrees is about 1.39, times
            // 1.05 is 1.46, then divided by Zoom 2 gives about 0.73.
            float stage = fit / Mathf.Sin(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f
                        / Zoom;

            // Which side of the bird the camera is on, and how far above it.
            Vector3 dir = Quaternion.Euler(0f, _angle, 0f) * new Vector3(0f, Pitch, 1f).normalized;

            // The clip planes bracket the bird by twice its radius either side; near never goes
            // below 0.01.
            _cam.nearClipPlane = Mathf.Max(0.01f, stage - fit * 2f);
            _cam.farClipPlane  = stage + fit * 2f;
            _cam.transform.position = _center + dir * stage;
            _cam.transform.LookAt(_center);
        }
    }
}
