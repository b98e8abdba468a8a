/*
 * Builds a separate copy of a raven model high above the map and renders it on demand into a
 * square texture for a wing window. Show builds the copy once and retries at most once per second
 * after a failure. It records the root bones, the hip and a framing box, then adds a camera and
 * three lamps that see only the copy's layer. PoseKey and PoseLoop turn a loop position into clip
 * time and call Pose. Pose samples the flight clip, puts the roots back, adjusts wings and body,
 * aims the camera and renders a single frame. Close tears the stage down, and nothing is drawn
 * until Show has succeeded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeldaVex
{
    /// <summary>
    /// Вікно крил: копія моделі ворона на окремій сцені далеко за картою.
    ///
    /// У копії свій шар і своя камера, яка рендерить лише її в текстуру вікна. Поза береться
    /// за часом циклу польоту, виміряним на вороні на плечі.
    /// </summary>
    internal static class WingStage
    {
        /// <summary>
        /// Width and height of the render texture in pixels.
        /// </summary>
        private const int Size = 420;
        /// <summary>
        /// Vertical field of view in degrees, which Aim also uses to work out how far back the
        /// camera must sit.
        /// </summary>
        private const float Fov = 30f;
        private static readonly Color Back = new Color(0.2f, 0.22f, 0.26f, 1f);
        /// <summary>
        /// Game objects of every non-particle renderer, switched back on after each clip sample.
        /// </summary>
        private static readonly List<GameObject> _meshes = new List<GameObject>();
        // Півширини коробки ворона в метрах — рахується один раз при вході
        private static float _radius = 0.5f;
        private static readonly List<Light> _lamps = new List<Light>();
        /// <summary>
        /// Holds four values from WingKeys.BodyAt, refilled on every adaptive frame.
        /// </summary>
        private static readonly Vector3[] _bodyAdd = new Vector3[4];

        private static GameObject _stage;
        private static GameObject _model;
        private static Camera _cam;
        private static RenderTexture _rt;
        private static Transform[] _l;
        private static Transform[] _r;
        private static Transform[] _body;          // проти крена тіла

        private static Animator _anim;
        private static AnimationClip _clip;
        private static Transform[] _roots;         // корені — тримаємо їх на місці
        /// <summary>
        /// Root local positions taken after the idle sample, which Pose writes back after every
        /// clip sample.
        /// </summary>
        private static Vector3[] _rootPos;
        private static Vector3 _center;            // центр коробки ворона від опори
        private static Transform _hip;

        /// <summary>
        /// Unscaled time before which Show will not try to build the stage again.
        /// </summary>
        private static float _retryAt;

        /// <summary>
        /// Values 2 to 6 change the demonstration state in PreviewState, while 1 uses the default
        /// state.
        /// </summary>
        internal static int Preview;               // 0 — без адаптиву; далі PreviewNames
        internal static readonly string[] PreviewNames =
            { "Без адаптиву", "Звичайний", "Підйом", "Ковзання вниз", "Віраж вправо", "Віраж вліво", "Ниряння" };
        // Памʼять режимів: перемкнули режим — починаємо спочатку
        private static readonly WingMods.Runner _mods = new WingMods.Runner();
        /// <summary>
        /// Output buffers that _mods.Step fills and WingKeys.Apply reads.
        /// </summary>
        private static readonly Vector3[] _addL = new Vector3[3];
        private static readonly Vector3[] _addR = new Vector3[3];
        /// <summary>
        /// Starts at -1, so the first adaptive frame always resets the runner.
        /// </summary>
        private static int _previewWas = -1;
        private static float _u;                   // час у циклі кадру (для пам'яті режимів)

        /// <summary>
        /// Orbit angles in degrees and a distance divisor, which Aim reads each time it runs, so
        /// changes show at the next Pose.
        /// </summary>
        internal static float Yaw = 180f, Pitch = 10f, Zoom = 1.3f;
        internal static string Problem = "";

        internal static RenderTexture Texture => _rt;

        /// <summary>
        /// Write-only pass-through to the modes runner's Settled flag.
        /// </summary>
        internal static bool Still { set => _mods.Settled = value; }

        /// <summary>
        /// Returns true at once if a stage already exists, and false with Problem set when a check
        /// fails.
        /// </summary>
        internal static bool Show(bool munin)
        {
            if (_stage != null && _model != null) return true;
            if (Time.unscaledTime < _retryAt) return false;
            // The next attempt is booked before any check, so every failure, including the one
            // that calls Close, waits a second.
            _retryAt = Time.unscaledTime + 1f;

            // Цикл запису крил міряється на вороні на плечі
            if (!ShoulderLife.BeatKnown)
            {
                var p = Player.m_localPlayer;
                // Looks for the shoulder model with false first, then true, and EnsureLoop on it
                // may make the beat known, so BeatKnown is checked again.
                var mine = p != null ? Shoulder.ModelOf(p, false) ?? Shoulder.ModelOf(p, true) : null;
                if (mine != null && mine.GetComponent<ShoulderLife>() is var held && held != null)
                    held.EnsureLoop();
                if (!ShoulderLife.BeatKnown)
                {
                    Problem = "Потрібен ворон на плечі: з нього міряється змах гри.";
                    return false;
                }
            }

            Raven src = Shoulder.Template(munin);
            if (src == null || src.m_visual == null) { Problem = "Не знайдено модель ворона."; return false; }

            int layer = RavenFx.FreeLayer();
            // A negative layer from FreeLayer means no layer is available.
            if (layer < 0) { Problem = "Немає вільного шару для картинки."; return false; }
            Problem = "";

            // Далеко за картою, щоб ніщо зі сцени не потрапляло в кадр
            _stage = new GameObject("RavenWatch_WingStage");
            _stage.transform.position = new Vector3(0f, 9200f, 0f);

            // The copy is parented to the stage without keeping world position, so it sits at the
            // stage origin.
            _model = UnityEngine.Object.Instantiate(src.m_visual, _stage.transform, false);
            AppearMute.Quiet(_model);
            _model.SetActive(true);
            Shared.RemoveExclamation(src, _model);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = ShoulderLife.LevelFix;

            // Жодних зіткнень у декорації
            foreach (var col in _model.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(col);

            // Аніматори вимикаємо — позу ставимо самі з кліпу польоту
            _anim = null;
            // The first animator found becomes _anim, and every animator is disabled so only
            // manual sampling moves the bones.
            foreach (var anim in _model.GetComponentsInChildren<Animator>(true))
            {
                anim.enabled = false;
                if (_anim == null) _anim = anim;
            }
            _clip = ShoulderLife.FlyClipOf(_anim);
            // Close destroys the half-built stage, so the next Show starts again from nothing.
            if (_anim == null || _clip == null) { Problem = "У моделі немає кліпу польоту."; Close(); return false; }

            var roots = new List<Transform>();
            // Every transform moves to the private layer, and a transform whose name matches one
            // of the five root names becomes a root.
            foreach (var t in _model.GetComponentsInChildren<Transform>(true))
            {
                // Нульовий масштаб повертаємо до одиниці
                if (t != _model.transform && t.localScale.sqrMagnitude < 1e-6f)
                    t.localScale = Vector3.one;
                t.gameObject.layer = layer;
                string n = t.name.ToLowerInvariant();
                if (n == "armature" || n == "hip" || n == "hips" || n == "root" || n == "body")
                    roots.Add(t);
            }
            _meshes.Clear();
            foreach (var re in _model.GetComponentsInChildren<Renderer>(true))
            {
                // Частинки на картинці вікна не потрібні
                if (re is ParticleSystemRenderer) { re.enabled = false; continue; }
                re.enabled = true;
                _meshes.Add(re.gameObject);
                // Вмикаємо всіх батьків сітки
                for (var par = re.transform; par != null && par != _model.transform; par = par.parent)
                    if (!par.gameObject.activeSelf) par.gameObject.SetActive(true);
                if (re is SkinnedMeshRenderer smr)
                {
                    // Keeps the skinned mesh updating even when Unity considers it off-screen.
                    smr.updateWhenOffscreen = true;
                    smr.skinnedMotionVectors = false;
                }
                re.shadowCastingMode = ShadowCastingMode.Off;
                re.receiveShadows = false;
            }

            WingKeys.Find(_model.transform, out _l, out _r);
            _body = WingKeys.FindBody(_model.transform);

            // Базова поза — з петлі Idle, якщо вона є
            AnimationClip idle = null;
            if (_anim.runtimeAnimatorController != null)
                foreach (var c in _anim.runtimeAnimatorController.animationClips)
                    if (c != null && c.name.ToLowerInvariant().Contains("idle") && c.isLooping) { idle = c; break; }
            // The idle frame at time 0 sets the base pose whose root positions are stored below.
            if (idle != null) idle.SampleAnimation(_anim.gameObject, 0f);
            _hip = null;
            foreach (var t in roots)
            {
                string a = t.name.ToLowerInvariant();
                if ((a == "hip" || a == "hips")) _hip = t;
            }
            // Uses the last root named hip or hips, otherwise the first root, otherwise none, in
            // which case framing and Aim use the model position.
            _hip ??= roots.Count > 0 ? roots[0] : null;

            _roots = roots.ToArray();
            _rootPos = new Vector3[_roots.Length];
            for (int i = 0; i < _roots.Length; i++) _rootPos[i] = _roots[i].localPosition;

            // Рамка кадру — за позою, яку фільмуємо
            PoseKey(0, 2f);
            var hipPos = _hip != null ? _hip.position : _model.transform.position;
            var box = new Bounds(hipPos, Vector3.one * 0.1f);
            foreach (var t in _model.GetComponentsInChildren<Transform>(true))
                if (t != _model.transform) box.Encapsulate(t.position);
            _center = box.center - hipPos;
            // For box extents of (0.3, 0.2, 0.4) the magnitude is about 0.54, and with 15% margin
            // the radius is about 0.62, kept within 0.2 to 6.
            _radius = Mathf.Clamp(box.extents.magnitude * 1.15f, 0.2f, 6f);
            if (Plugin.Instance != null)
                Plugin.Instance.Log($"Wing panel: raven at {_model.transform.position}, hip {hipPos} (idle clip {(idle != null ? idle.name : "none")}), framed +{_center} r {_radius:0.00}, loop {ShoulderLife.BeatStart:0.00}+{ShoulderLife.LoopLength:0.00} s, {ShoulderLife.StrokeCount} strokes of {_clip.name}, layer {layer}, wing bones {_l[0] != null}/{_r[0] != null}");

            var camGo = new GameObject("Cam");
            camGo.transform.SetParent(_stage.transform, false);
            _cam = camGo.AddComponent<Camera>();
            // The camera sees only the copy's layer, and the lamps below light only that layer.
            _cam.cullingMask = 1 << layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = Back;
            _cam.fieldOfView = Fov;
            _cam.nearClipPlane = 0.02f;
            _cam.farClipPlane = 50f;
            _cam.enabled = false;                      // рендерить лише Pose
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;

            // Власне світло, увімкнене лише на час свого кадру
            _lamps.Clear();
            Lamp("Key", 1.2f, Color.white, Quaternion.Euler(40f, 150f, 0f), layer);
            Lamp("Fill", 0.6f, new Color(0.8f, 0.85f, 1f), Quaternion.Euler(20f, -40f, 0f), layer);
            Lamp("Back", 0.4f, Color.white, Quaternion.Euler(-30f, 0f, 0f), layer);

            // Square colour texture with a 24-bit depth buffer.
            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _rt.Create();
            _cam.targetTexture = _rt;
            Aim();
            return true;
        }

        /// <summary>
        /// Adds a disabled directional lamp under the stage, limited to the copy's layer and
        /// casting no shadows.
        /// </summary>
        private static void Lamp(string name, float power, Color c, Quaternion turn, int layer)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_stage.transform, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = power;
            l.color = c;
            l.cullingMask = 1 << layer;
            l.shadows = LightShadows.None;
            go.transform.rotation = turn;
            l.enabled = false;                         // вмикає Pose на час свого кадру
            _lamps.Add(l);
        }

        internal static void Close()
        {
            // Destroy happens later, but the fields are cleared at once so the next Show rebuilds
            // everything.
            if (_stage != null) UnityEngine.Object.Destroy(_stage);
            _stage = null; _model = null; _cam = null; _anim = null;
            // The texture is released and then destroyed.
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); _rt = null; }
        }

        internal static void PoseKey(int s, float x)
        {
            // The loop fraction comes from WingKeys.LoopU, and x is wrapped into 0 to 10, so 12.5
            // becomes 2.5.
            PoseAt(WingKeys.LoopU(s, x), Mathf.Repeat(x, 10f));
        }

        /// <summary>Поза за часом циклу: u — частка циклу, дробова частина.</summary>
        internal static void PoseLoop(float u)
        {
            // Keeps only the fractional part, so 1.25 becomes 0.25 and -0.25 becomes 0.75.
            u -= Mathf.Floor(u);
            PoseAt(u, WingKeys.KeyX(u));
        }

        private static WingMods.State PreviewState()
        {
            // Default effort is 0.3. Preview 2 climbs at full effort, 3 glides down, 4 and 5 bank
            // fully to opposite sides, and 6 dives.
            var st = new WingMods.State { MaxBank = RavenFlight.Hugin.Bank, Effort = 0.3f };
            if (Preview == 2) { st.Effort = 1f; st.Climb = 1f; }
            else if (Preview == 3) { st.Effort = 0f; st.Climb = -1f; }
            else if (Preview == 4) st.Bank = st.MaxBank;
            else if (Preview == 5) st.Bank = -st.MaxBank;
            else if (Preview == 6) { st.Effort = 0f; st.Climb = -1f; st.Dive = 1f; }
            return st;
        }

        private static void PoseAt(float u, float x)
        {
            _u = u;
            // Maps the fraction onto the measured loop: with BeatStart 0.5 s and LoopLength 0.8 s,
            // u = 0.25 samples 0.7 s.
            Pose(ShoulderLife.BeatStart + u * ShoulderLife.LoopLength, x);
        }

        private static void Pose(float time, float phase)
        {
            if (_model == null || _anim == null || _clip == null) return;
            // Кліп не повинен рухати корінь аніматора
            var rt = _anim.transform;
            // Saves the animator object's transform so the clip sample cannot move, turn or scale
            // the whole bird.
            var bp = rt.localPosition; var br = rt.localRotation; var bs = rt.localScale;
            _clip.SampleAnimation(_anim.gameObject, time);
            rt.localPosition = bp; rt.localRotation = br; rt.localScale = bs;
            for (int i = 0; i < _roots.Length; i++) if (_roots[i] != null) _roots[i].localPosition = _rootPos[i];
            // Сітки, які кліп вимкнув, знову вмикаємо
            foreach (var go in _meshes) if (go != null && !go.activeSelf) go.SetActive(true);

            // Stage rotation combined with the inverse of the shoulder rotation, passed to the
            // wing and body adjustments.
            var fix = _stage.transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));

            // Адаптив: показовий стан вибраного режиму
            if (Preview > 0 && WingMods.On)
            {
                // A change of preview clears the runner's memory, so the new mode starts from the
                // beginning.
                if (Preview != _previewWas) { _mods.Reset(); _previewWas = Preview; }
                var req = PreviewState();
                // The two bank previews step with a delta of 1 instead of the frame's unscaled
                // delta.
                if (Preview == 4 || Preview == 5)
                    _mods.Step(_u, phase, req, false, 1f, _addL, _addR);
                else
                    _mods.Step(_u, phase, req, false, Time.unscaledDeltaTime, _addL, _addR);
                WingKeys.Apply(_l, _r, fix, phase, _addL, _addR, Preview == 6 ? req.Dive : 0f);
            }
            else
                WingKeys.Apply(_l, _r, fix, phase, null, null, Preview == 6 ? 1f : 0f);

            // Тіло — проти крена
            if (WingKeys.Active)
            {
                // Body additions are computed and applied only while WingKeys.Active is true.
                for (int i = 0; i < 4; i++) _bodyAdd[i] = WingKeys.BodyAt(phase, i);
                WingKeys.ApplyBody(_body, fix, _bodyAdd);
            }

            Aim();
            if (_cam == null) return;
            // Власне світло — лише на час свого кадру
            foreach (var l in _lamps) if (l != null) l.enabled = true;
            // The finally block turns the lamps off even if Render throws, so they light only this
            // frame.
            try { _cam.Render(); }
            finally { foreach (var l in _lamps) if (l != null) l.enabled = false; }
        }

        private static void Aim()
        {
            if (_cam == null) return;
            var rot = Quaternion.Euler(Pitch, Yaw, 0f);
            var target = (_hip != null ? _hip.position : _model.transform.position) + _center;
            // The camera backs off radius / tan(15°) / Zoom: 0.62 / 0.268 ≈ 2.31 m, divided by 1.3
            // gives about 1.78 m from the target.
            _cam.transform.position = target - rot * Vector3.forward * (_radius / Mathf.Tan(Fov * 0.5f * Mathf.Deg2Rad)) / Zoom;
            _cam.transform.rotation = rot;
        }
    }
}
