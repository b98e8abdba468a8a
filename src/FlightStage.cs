using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A small private room where the flight is shown. It holds only a copy of the chosen
    /// raven and flies that copy, so nothing here is pushed into the real birds.
    ///
    /// The room keeps its own camera, lamps and texture on a layer of its own, and draws the
    /// picture into that texture every frame while the room is open.
    /// </summary>
    internal static class FlightStage
    {
        /// <summary>Fixed, since the texture is what gets displayed.</summary>
        internal const int Size = 360;

        /// <summary>
        /// Hover and Straight are steered directly in Step; the other three go through At, whose
        /// default case is the Circle shape.
        /// </summary>
        internal enum Route { Circle, Eight, Waves, Hover, Straight }
        internal enum View { Behind, Orbit, Wide }

        /// <summary>
        /// Indexed by the enum's values, so the order must match Route.
        /// </summary>
        internal static readonly string[] RouteNames = { "Коло", "Вісімка", "Хвилі", "Зависання", "Прямо" };
        /// <summary>
        /// Indexed by View's values, so the order must match that enum.
        /// </summary>
        internal static readonly string[] ViewNames = { "За вороном", "Навколо", "Загальний" };

        internal static Route Path = Route.Straight;
        internal static View Camera_ = View.Behind;
        /// <summary>
        /// Yaw and Pitch are in degrees and are added on top of the camera's own heading.
        /// </summary>
        internal static float Yaw, Pitch = 12f;
        internal static float Zoom = 1f;
        internal static float RouteSize = 7f;
        /// <summary>
        /// Multiplies game time for the preview; 0 pauses it, and only StepOnce then moves it on.
        /// </summary>
        internal static float Slow = 1f;
        /// <summary>Whether the wings keep beating instead of gliding.</summary>
        internal static bool Beating = true;
        /// <summary>Set to advance a single frame at Slow 0.</summary>
        internal static float StepOnce;
        /// <summary>
        /// Holds the raven at a chosen phase of the takeoff instead of flying it.
        /// </summary>
        internal static bool TakeoffPreview;
        internal static float TakeoffPreviewPhase;
        internal static string Problem = "";

        /// <summary>
        /// Preview time scaled by Slow; drives the hover's drift and turning.
        /// </summary>
        private static float _clock;
        /// <summary>
        /// Camera distance scale for Aim, reset in Show from the raven's size.
        /// </summary>
        private static float _radius = 0.5f;
        /// <summary>
        /// Far above the world so the room never sits in view of the game's own scene.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(0f, 9400f, 0f);
        private static GameObject _stage, _model;
        private static bool _munin;
        private static Camera _cam;
        private static Animator _anim;
        private static RenderTexture _rt;
        private static ShoulderLife _life;
        private static RavenMotor _motor;
        /// <summary>
        /// Last time Show was called; Step closes the room once this is a second old.
        /// </summary>
        private static float _drawnAt;
        private static float _camYaw;
        /// <summary>What the replay is rerunning; null when the room flies live.</summary>
        internal static BlackBox.Track Replay;
        internal static float ReplayT;
        internal static float ReplaySpeed = 1f;
        internal static bool ReplayPlay = true;
        private static GameObject _seat;
        /// <summary>Bones by name in the preview, for writing a recorded pose back onto it.</summary>
        private static Transform[] _repBones;
        private static BlackBox.Track _repFor;
        /// <summary>The model those bones were looked up on. They die with it when the room closes.</summary>
        private static GameObject _repModel;

        internal static RenderTexture Texture { get { return _rt; } }
        internal static RavenMotor Motor { get { return _model != null ? _motor : null; } }
        /// <summary>
        /// The recorded frame at the replay's playhead. Null outside a replay.
        /// </summary>
        internal static BlackBox.Frame ReplayFrame
        {
            get
            {
                if (Replay == null) { return null; }
                int i = Replay.IndexAt(ReplayT);
                return i >= 0 ? Replay.Frames[i] : null;
            }
        }

        /// <summary>Stepping the playhead moves the raven's body itself, so the model is posed
        /// rather than flown.</summary>
        private static void PoseReplay()
        {
            // A zero-length track leaves the playhead pinned at 0 after the clamp below.
            float len = Replay.Length;
            if (ReplayPlay)
            {
                ReplayT += Time.unscaledDeltaTime * ReplaySpeed;
                // Wraps to the start on passing the end, so a playing replay loops.
                if (ReplayT > len) { ReplayT = 0f; }
            }
            // Also keeps a playhead set by hand inside the track.
            ReplayT = Mathf.Clamp(ReplayT, 0f, len);
            BlackBox.Frame f = ReplayFrame;
            if (f == null) { return; }
            // The bone lookup is rebuilt only when the track or the model changes, since walking
            // the hierarchy every frame is costly.
            if (!ReferenceEquals(_repFor, Replay) || _repModel != _model)
            {
                _repFor = Replay;
                _repModel = _model;
                var found = new Dictionary<string, Transform>();
                foreach (Transform t in _model.GetComponentsInChildren<Transform>(true))
                {
                    // The first transform with a name wins, so later duplicates deeper in the
                    // hierarchy are never posed.
                    if (!found.ContainsKey(t.name)) { found[t.name] = t; }
                }
                _repBones = new Transform[Replay.Bones.Length];
                for (int i = 0; i < _repBones.Length; i++)
                {
                    Transform t;
                    // A recorded bone with no match stays null and is skipped when posing.
                    if (found.TryGetValue(Replay.Bones[i], out t)) { _repBones[i] = t; }
                }
            }
            Vector3 anchor = Origin + Vector3.up * 2f;
            if (_seat != null) { _seat.SetActive(true); _seat.transform.position = anchor; }
            // Recorded positions are relative to the anchor, so the replay plays in place above
            // the room's origin.
            _model.transform.position = anchor + f.Pos;
            _model.transform.rotation = f.Rot;
            for (int i = 0; i < _repBones.Length; i++)
            {
                if (_repBones[i] == null) { continue; }
                // Assumes BoneRot and BonePos have at least as many entries as the track's bone
                // names.
                _repBones[i].localRotation = f.BoneRot[i];
                _repBones[i].localPosition = f.BonePos[i];
            }
        }
        /// <summary>The room's own lifecycle object, for building the findings rows on it.</summary>
        internal static ShoulderLife Life { get { return _model != null ? _life : null; } }

        /// <summary>
        /// Builds the room for the chosen raven. Returns false, with <see cref="Problem"/>
        /// saying why, rather than throwing: this must not be able to stop the settings window.
        /// </summary>
        internal static bool Show(bool munin)
        {
            _drawnAt = Time.unscaledTime;
            // Called every frame by the window; an open room for the same raven is only kept
            // alive.
            if (_stage != null && _model != null && _munin == munin) { return true; }
            // Closing rebuilds the room from nothing, so a choice taken before that has to be
            // set again afterwards.
            bool preview = TakeoffPreview;
            Close();
            TakeoffPreview = preview;

            Player player = Player.m_localPlayer;
            Raven template = Shoulder.Template(munin);
            if (player == null || template == null || template.m_visual == null)
            {
                Problem = "Не знайдено модель ворона.";
                return false;
            }
            int layer = RavenFx.FreeLayer();
            // Without a layer of its own, the camera and lamps would also show and light the game
            // world.
            if (layer < 0) { Problem = "Немає вільного шару для картинки."; return false; }
            Problem = "";
            _munin = munin;

            _stage = new GameObject("RavenWatch_FlightStage");
            _stage.transform.position = Origin;
            _stage.AddComponent<FlightStageRun>();

            // The raven keeps the size of the level it wears.
            ShoulderLife live = Shoulder.LifeOf(player, munin);
            // Falls back to the worn level when the player has no live raven of this kind; never
            // below 1.
            int level = live != null ? Mathf.Max(1, live.Level) : Mathf.Max(1, Trust.LevelWorn(munin));
            _model = Object.Instantiate(template.m_visual, Origin + Vector3.up * 2f, Quaternion.identity);
            AppearMute.Quiet(_model);
            _model.name = "RavenWatch_FlightStageRaven";
            _model.SetActive(true);
            Shared.RemoveExclamation(template, _model);
            // Scaled from the world scale of the template so the copy matches the size the bird
            // has in game.
            _model.transform.localScale = template.m_visual.transform.lossyScale * Shoulder.Scale * Shoulder.SizeFor(level);

            // Removed so the copy cannot touch anything in the world through physics.
            foreach (Collider col in _model.GetComponentsInChildren<Collider>(true)) { Object.Destroy(col); }

            // The first looping idle clip is sampled at its start, so the first drawn frame
            // shows that pose rather than the rest pose handed over by Instantiate.
            Animator anim = _model.GetComponentInChildren<Animator>(true);
            if (anim != null && anim.runtimeAnimatorController != null)
            {
                foreach (AnimationClip clip in anim.runtimeAnimatorController.animationClips)
                {
                    // Only a looping clip with "idle" in its name is taken; if none matches, the
                    // rest pose stays.
                    if (clip == null || !clip.name.ToLowerInvariant().Contains("idle") || !clip.isLooping) { continue; }
                    clip.SampleAnimation(anim.gameObject, 0f);
                    break;
                }
            }
            _anim = anim;
            // The takeoff preview writes the pose by hand, so the animator stays off for it.
            if (TakeoffPreview && anim != null) { anim.enabled = false; }
            foreach (Renderer r in _model.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) { continue; }
                r.enabled = true;
                // Reactivates hidden parents up to the model's root, since an enabled renderer
                // under an inactive parent still draws nothing.
                for (Transform t = r.transform; t != null && t != _model.transform; t = t.parent)
                {
                    if (!t.gameObject.activeSelf) { t.gameObject.SetActive(true); }
                }
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    // Keeps the bones and bounds updating even when the mesh is judged off-screen.
                    skinned.updateWhenOffscreen = true;
                    // No motion vectors are needed for a plain texture preview.
                    skinned.skinnedMotionVectors = false;
                }
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }

            _life = _model.AddComponent<ShoulderLife>();
            _life.Init(player, munin, level);
            // The layer is set on every child, so the camera's mask picks up the whole model and
            // nothing else.
            foreach (Transform t in _model.GetComponentsInChildren<Transform>(true)) { t.gameObject.layer = layer; }
            // Kept airborne for the whole time it is open.
            _life.Soaring = true;
            // These three flags are set right after Init, so they override whatever Init chose.
            _life.Still = true;
            _life.VanillaFly = true;
            // Left on, the animator would write the wings again over the takeoff pose.
            if (TakeoffPreview && _anim != null) { _anim.enabled = false; }
            _motor = RavenMotor.Of(_model, munin, player);
            // Launched with forward speed so the first frame starts in flight rather than from
            // rest.
            _motor.Launch(Vector3.forward * 6f, "перегляд", 1f);
            _motor.Body.Airborne();

            // According to this raven's own size.
            _radius = Mathf.Clamp(0.55f * Shoulder.SizeFor(level) / 0.6f, 0.25f, 2f);

            _cam = new GameObject("Cam").AddComponent<Camera>();
            _cam.transform.SetParent(_stage.transform, false);
            _cam.cullingMask = 1 << layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // A plain backdrop, so the raven is not drawn against the window's own grey.
            _cam.backgroundColor = new Color(0.36f, 0.45f, 0.56f, 1f);
            _cam.fieldOfView = 40f;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 200f;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            // Low depth, so it renders ahead of the game's main camera; it draws only into its own
            // texture.
            _cam.depth = -50f;

            // The room's own lamps, lighting only its layer.
            Lamp("Key", 1.2f, Color.white, Quaternion.Euler(50f, 150f, 0f), layer);
            Lamp("Fill", 0.6f, new Color(0.8f, 0.85f, 1f), Quaternion.Euler(20f, -40f, 0f), layer);
            Lamp("Back", 0.4f, Color.white, Quaternion.Euler(-30f, 0f, 0f), layer);

            // Square and fixed in size; the 24 is the depth buffer's bit count.
            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _rt.Create();
            _cam.targetTexture = _rt;

            // A small marker at the replay's anchor, shown only while replaying.
            _seat = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _seat.name = "Seat";
            Object.Destroy(_seat.GetComponent<Collider>());
            _seat.transform.SetParent(_stage.transform, false);
            _seat.transform.localScale = Vector3.one * 0.07f;
            _seat.layer = layer;
            Renderer seatR = _seat.GetComponent<Renderer>();
            if (seatR != null)
            {
                seatR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                seatR.receiveShadows = false;
            }
            _seat.SetActive(false);
            // Forces PoseReplay to look the bones up again on the new model.
            _repModel = null;

            return true;
        }

        private static void Lamp(string name, float power, Color c, Quaternion turn, int layer)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_stage.transform, false);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = power;
            l.color = c;
            l.cullingMask = 1 << layer;
            l.shadows = LightShadows.None;
            go.transform.rotation = turn;
        }

        internal static void Close()
        {
            // The camera is detached from the texture before the texture is released below.
            if (_cam != null) { _cam.enabled = false; _cam.targetTexture = null; }
            if (_model != null) { Object.Destroy(_model); }
            if (_stage != null) { Object.Destroy(_stage); }
            _model = null;
            _stage = null;
            _cam = null;
            _anim = null;
            _life = null;
            _motor = null;
            _seat = null;
            _repModel = null;
            _repFor = null;
            _repBones = null;
            // Cleared on every close; Show restores it around its own Close.
            TakeoffPreview = false;
            if (_rt != null)
            {
                // Releases the GPU memory at once, rather than waiting for the destroy.
                _rt.Release();
                Object.Destroy(_rt);
                _rt = null;
            }
        }

        /// <summary>A point on the path at parameter u in [0,1).</summary>
        private static Vector3 At(float u)
        {
            float a = u * Mathf.PI * 2f;
            float s = RouteSize;
            switch (Path)
            {
                case Route.Eight:
                    // A figure eight lying flat, which crosses itself at the centre twice per
                    // cycle.
                    return Origin + new Vector3(Mathf.Sin(a) * s, 2f + Mathf.Sin(a * 2f) * 0.6f, Mathf.Sin(a) * Mathf.Cos(a) * s);
                case Route.Waves:
                    // Stretched sideways with three climbs and dips per lap, whose height scales
                    // with the route.
                    return Origin + new Vector3(Mathf.Sin(a) * s * 1.4f, 2f + Mathf.Sin(a * 3f) * s * 0.45f, Mathf.Cos(a) * s * 0.8f);
                default:
                    return Origin + new Vector3(Mathf.Sin(a) * s, 2f + Mathf.Sin(a * 2f) * 0.8f, Mathf.Cos(a) * s);
            }
        }

        /// <summary>
        /// Finds the closest of 64 samples along the route, so the answer is only as fine as 1/64.
        /// </summary>
        private static float Nearest(Vector3 p)
        {
            float best = 0f, bestD = float.MaxValue;
            for (int i = 0; i < 64; i++)
            {
                float u = i / 64f;
                float d = (At(u) - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = u; }
            }
            return best;
        }

        /// <summary>Advances the room. Called from its own LateUpdate, which runs after the
        /// game's Update.</summary>
        internal static void Step()
        {
            if (_model == null || _motor == null || _motor.Body == null) { return; }
            // The menu asking for the picture is the signal that this is still being looked at;
            // a second without it closes the room. Logging out counts as the same: the raven
            // belongs to a character that is gone.
            if (Time.unscaledTime - _drawnAt > 1f
                || Player.m_localPlayer == null
                || _life == null || !ReferenceEquals(_life.Player, Player.m_localPlayer))
            { Close(); return; }
            // The marker is hidden every frame; PoseReplay turns it back on while replaying.
            if (_seat != null && _seat.activeSelf) { _seat.SetActive(false); }
            if (TakeoffPreview)
            {
                if (_anim != null && _anim.enabled) { _anim.enabled = false; }
                // The model is posed for the phase rather than flown.
                _model.transform.position = Origin + Vector3.up * 2f;
                _model.transform.rotation = Quaternion.identity;
                // Runs before the live flight code and returns early, so the motor does not move
                // the raven while the pose is held.
                _life.ApplyTakeoffPose(TakeoffPreviewPhase, true, 1f, true);
                Aim();
                return;
            }
            if (Replay != null)
            {
                PoseReplay();
                Aim();
                return;
            }
            // Scaled game time, so the game's own pause also stops the preview.
            float dt = Time.deltaTime * Slow;
            // A frame step happens only while paused, and is used up in one frame.
            if (Slow <= 0f && StepOnce > 0f)
            {
                // While paused, a single step of game time.
                dt = StepOnce;
                StepOnce = 0f;
            }
            // Lets the raven's own timers slow down with the picture.
            _life.TimeScale = Time.deltaTime > 0f ? dt / Time.deltaTime : 0f;
            _clock += dt;
            _motor.Body.NoGlide = Beating;

            Transform t = _model.transform;
            // 2500 is 50 squared, so this fires beyond 50 units from the origin.
            if ((t.position - Origin).sqrMagnitude > 2500f)
            {
                // Carried too far off; put back at the start.
                t.position = Origin + Vector3.up * 2f;
                _motor.Body.Vel = Vector3.forward * 4f;
            }
            var style = _motor.Body.Style;
            if (Path == Route.Straight)
            {
                // A flat target well ahead keeps it going the same way every run; past a point
                // it is moved back to the start of the run.
                Vector3 cur = t.position;
                // Jumps back 70 units, from 40 ahead to 30 behind the origin, keeping the height.
                if (cur.z - Origin.z > 40f) { t.position = new Vector3(Origin.x, cur.y, Origin.z - 30f); }
                // Aims 12 units ahead along z, at flight height.
                Vector3 ahead = new Vector3(Origin.x, Origin.y + 2f, t.position.z + 12f);
                _motor.Steer(ahead, style.Cruise, false, 0f, dt, Vector3.zero, 0f, false);
                _motor.Finish(dt, 0f);
            }
            else if (Path == Route.Hover)
            {
                // About the spot it set off from, slowly turning in place.
                Vector3 spot = Origin + Vector3.up * 2f + new Vector3(Mathf.Sin(_clock * 0.4f) * 0.4f, Mathf.Sin(_clock * 0.7f) * 0.25f, 0f);
                _motor.Steer(spot, 3f, true, 0f, dt, Vector3.zero, 0f, false);
                _motor.Body.FaceHint(Quaternion.Euler(0f, _clock * 20f, 0f) * Vector3.forward, 1f);
                _motor.Finish(dt, 0.7f);
            }
            else
            {
                float u = Nearest(t.position);
                // Looks ahead by about 0.45 s of cruising, as a share of the lap (2π·RouteSize ≈
                // 6.3·RouteSize); kept between 3% and 20% of it.
                float lead = Mathf.Clamp(style.Cruise * 0.45f / (RouteSize * 6.3f), 0.03f, 0.2f);
                // Values of u past 1 are fine, since At works in sine and cosine and wraps.
                _motor.Steer(At(u + lead), style.Cruise, false, 0f, dt, Vector3.zero, 0f, false);
                _motor.Finish(dt, 0f);
            }
            _life.Apply();
            Aim();
        }

        /// <summary>The camera follows the model; behind it, it eases round to the direction
        /// of flight rather than snapping to it.</summary>
        private static void Aim()
        {
            if (_cam == null || _model == null) { return; }
            Vector3 pos = _model.transform.position;
            if (Camera_ == View.Wide)
            {
                // Watches the whole route from its centre, at least 20 degrees from above.
                Quaternion wide = Quaternion.Euler(Mathf.Max(Pitch, 20f), Yaw, 0f);
                Vector3 at = Origin + Vector3.up * 2f;
                // The distance grows with the route's size and shrinks as Zoom rises.
                _cam.transform.position = at - wide * Vector3.forward * (RouteSize * 3.2f / Zoom);
                _cam.transform.rotation = wide;
                return;
            }
            // Hang behind the flight direction rather than the body's own nose.
            float drift = Yaw;
            if (Camera_ == View.Behind && Replay == null)
            {
                Vector3 v = _motor.Body.Vel;
                v.y = 0f;
                // Below 0.5 m/s across the ground the heading is unreliable, so the last one is
                // kept.
                if (v.sqrMagnitude > 0.25f)
                {
                    // Eases about 2.5 per second of game time, so it holds still while the game is
                    // paused.
                    _camYaw = Mathf.LerpAngle(_camYaw, Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg, Mathf.Clamp01(Time.deltaTime * 2.5f));
                }
                drift = _camYaw + Yaw;
            }
            Quaternion look = Quaternion.Euler(Pitch, drift, 0f);
            _cam.transform.position = pos - look * Vector3.forward * (_radius * 6f / Zoom);
            _cam.transform.rotation = look;
        }

        /// <summary>Slow motion, together with play, a single-frame step and the wing toggle.</summary>
        internal static void SpeedRow()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Швидкість перегляду", GUILayout.Width(140f));
            float set = GUILayout.HorizontalSlider(Slow, 0f, 1f, GUILayout.Width(120f));
            // Snaps to steps of 0.05, and only on a real change, so a value set by a button is not
            // rounded again.
            if (Mathf.Abs(set - Slow) > 0.0001f) { Slow = Mathf.Round(set * 20f) / 20f; }
            GUILayout.Label(Slow <= 0f ? "стоп" : "×" + Slow.ToString("0.00"), GUILayout.Width(48f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Slow <= 0f ? "▶ Грати" : "Пауза", GUILayout.Width(70f)))
            {
                Slow = Slow <= 0f ? 1f : 0f;
            }
            GUI.enabled = Slow <= 0f;
            // One step is 1/30 s of game time.
            if (GUILayout.Button("кадр ▶", GUILayout.Width(64f))) { StepOnce = 1f / 30f; }
            GUI.enabled = true;
            if (GUILayout.Button("×0.1")) { Slow = 0.1f; }
            if (GUILayout.Button("×0.25")) { Slow = 0.25f; }
            if (GUILayout.Button("×0.5")) { Slow = 0.5f; }
            if (GUILayout.Button("×1")) { Slow = 1f; }
            GUILayout.EndHorizontal();
            Beating = GUILayout.Toggle(Beating, Beating ? " Змахи без зупинок (лише перегляд)" : " Змахи як у грі (з планеруванням)", "Button");
        }

        internal static string Status()
        {
            if (_motor == null || _motor.Body == null || _life == null) { return ""; }
            FlightBody b = _motor.Body;
            return b.Speed.ToString("0.0") + " м/с · змахи ×" + _life.FlapRate.ToString("0.00") + (_life.FlapRate < 0.05f ? " (планерує)" : "")
                + " · крен " + _life.Flight.Bank.ToString("0") + "° · зусилля " + _life.Flight.Effort.ToString("0.00");
        }
    }

    /// <summary>Drives the room on LateUpdate, which is after the game's own Update.</summary>
    internal sealed class FlightStageRun : MonoBehaviour
    {
        private void LateUpdate()
        {
            try { FlightStage.Step(); }
            catch (System.Exception e)
            {
                // Closing on a failure: stepping on from a half-updated room would repeat the
                // same exception every frame.
                if (Plugin.Instance != null) { Plugin.Instance.Log("Flight picture failed: " + e.Message); }
                FlightStage.Close();
            }
        }
    }
}
