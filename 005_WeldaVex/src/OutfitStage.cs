/*
 * Renders one raven, in a chosen outfit and pose, into a 512×512 texture for a preview: Show
 * clones the raven template onto a stage far from the world, on a free layer with its own camera
 * and two lights, and Tick dresses, poses, frames and renders it. A Harmony prefix runs
 * Outfits.Snapshot before the body of ObjectDB.Awake. All state is static and shared. Build
 * records each bone's settled transform so Restore can undo sitting and flying, Measure sets
 * _center and _radius, and Frame places the camera from those plus _angle, Pitch and Zoom. Show
 * must build the stage before Tick does anything, and Close destroys the stage and releases the
 * texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

[HarmonyLib.HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class OutfitVanillaPatch
{
    /// <summary>
    /// VeryHigh priority orders this prefix ahead of lower-priority prefixes on the same method.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.VeryHigh)]
    private static void Prefix(ObjectDB __instance) => Outfits.Snapshot(__instance);
}

internal static class OutfitStage
{
    private const int Size = 512;
    /// <summary>
    /// Pose treats Flying as Standing when the model has no animator or no fly clip.
    /// </summary>
    internal const int Standing = 0;
    internal const int Sitting = 1;
    internal const int Flying = 2;
    private static GameObject _stage;
    private static GameObject _model;
    private static Camera _cam;
    private static Light[] _lamps;
    private static RenderTexture _rt;
    private static bool _munin;
    /// <summary>
    /// Tick re-dresses when the code or Outfits.Version differs from these; Build sets _code to
    /// null so the first Tick always dresses.
    /// </summary>
    private static string _code;
    private static int _version;
    /// <summary>
    /// Turn sets this 3 seconds ahead, pausing the automatic spin so it does not fight a manual
    /// turn.
    /// </summary>
    private static float _heldUntil;
    /// <summary>
    /// A frame is due once unscaled time reaches this; Tick sets it 1/30 s after each render.
    /// </summary>
    private static float _nextShot;
    private static float _angle = 135f;
    internal static bool Spin = true;
    internal static float Pitch = 0.25f;
    internal static float Zoom = 2f;

    internal static RenderTexture Texture => _rt;

    internal static void Turn(float degrees)
    {
        _angle += degrees;
        _heldUntil = Time.unscaledTime + 3f;
    }

    internal static void View(float angle, float pitch)
    {
        _angle = angle;
        Pitch = pitch;
        Spin = false;
    }

    /// <summary>
    /// Frame divides the camera distance by Zoom, so larger values move closer; for example 2 × 1.1
    /// gives 2.2, and the result stays within 0.8 to 10.
    /// </summary>
    internal static void ZoomBy(float k) => Zoom = Mathf.Clamp(Zoom * k, 0.8f, 10f);

    internal static void ZoomReset() => Zoom = 2f;

    /// <summary>
    /// Mode is the pose asked for; _modeWas is the one Pose last applied, after the flying
    /// fallback.
    /// </summary>
    internal static int Mode;
    private static int _modeWas;
    private static PerchPose _sit;
    /// <summary>
    /// Counts the re-measures made after sitting starts; Pose stops at 3.
    /// </summary>
    private static int _sitShots;
    internal static bool Still;
    /// <summary>
    /// Parallel arrays holding each bone's local position, scale and rotation as Build left them,
    /// for Restore.
    /// </summary>
    private static Transform[] _bones;
    private static Vector3[] _bp;
    private static Vector3[] _bs;
    private static Quaternion[] _br;
    private static Animator _anim;
    private static AnimationClip _fly;
    /// <summary>
    /// Transforms named armature, hip, hips, root or body, with their rest local positions; flight
    /// sampling puts them back so the clip only bends the model and does not move it.
    /// </summary>
    private static Transform[] _roots;
    private static Vector3[] _rootPos;
    private static Transform _hip;
    private static bool _wasFlying;
    private static float _flyT;
    private static int _level;
    private static Vector3 _center;
    private static float _radius = 0.3f;

    /// <summary>
    /// Freezes into a sitting pose at 135° yaw and low pitch; resetting _sitShots makes Pose
    /// re-measure even if Mode was already sitting.
    /// </summary>
    internal static void Stop()
    {
        Still = true;
        Spin = false;
        Mode = 1;
        _angle = 135f;
        Pitch = 0.15f;
        _sitShots = 0;
    }

    internal static void Go()
    {
        Still = false;
        Spin = true;
    }

    /// <summary>
    /// Indexed by the Mode constants.
    /// </summary>
    internal static readonly string[] ModeNames = { "Стоїть", "Сидить", "Летить" };

    /// <summary>
    /// Rebuilds only when the raven, the level, the stage or the model changed; the result is false
    /// when there is no template or Build found no free layer.
    /// </summary>
    internal static bool Show(bool munin, int level)
    {
        Raven src = Shoulder.Template(munin);
        if (src == null || src.m_visual == null)
        {
            Close();
            return false;
        }
        if (_stage == null || _munin != munin || _level != level || _model == null)
        {
            Build(src, munin, level);
        }
        return _stage != null;
    }


    /// <summary>
    /// The camera, lights and model are children of _stage, so destroying it removes them all; the
    /// texture is separate and released here.
    /// </summary>
    internal static void Close()
    {
        if (_stage != null)
        {
            UnityEngine.Object.Destroy(_stage);
        }
        _stage = null;
        _model = null;
        _cam = null;
        if (_rt != null)
        {
            _rt.Release();
            UnityEngine.Object.Destroy(_rt);
            _rt = null;
        }
    }

    private static void Build(Raven src, bool munin, int level)
    {
        Close();
        // A negative layer means none is free; the stage stays null and Show returns false.
        int layer = RavenFx.FreeLayer();
        if (layer < 0)
        {
            return;
        }
        _munin = munin;
        _level = level;
        _stage = new GameObject("RavenWatch_OutfitStage");
        _stage.transform.position = new Vector3(0f, 9100f, 0f);
        // Parenting with worldPositionStays false places the clone at the stage origin, 9100 units
        // up.
        _model = UnityEngine.Object.Instantiate(src.m_visual, _stage.transform, false);
        AppearMute.Quiet(_model);
        _model.SetActive(true);
        Shared.RemoveExclamation(src, _model);
        _model.transform.localPosition = Vector3.zero;
        _model.transform.localRotation = Quaternion.identity;
        _model.transform.localScale = src.m_visual.transform.localScale;
        foreach (var c in _model.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.Destroy(c);
        }
        // Each animator is rebound, sent the "teleportin" trigger, advanced 60 × 0.1 s = 6 s so it
        // settles, then disabled so only Pose moves bones afterwards.
        foreach (Animator a in _model.GetComponentsInChildren<Animator>(true))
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
        // Bones with near-zero scale (squared length under 1e-6) are set back to scale one so
        // their parts render.
        foreach (Transform t in _model.GetComponentsInChildren<Transform>(true))
        {
            if (t == _model.transform) continue;
            if (t.localScale.sqrMagnitude < 1e-6f) t.localScale = Vector3.one;
        }
        EyeGlow.Apply(_model, level);
        // Particles are hidden; skinned meshes keep updating offscreen so their bounds follow the
        // pose for Measure.
        foreach (Renderer r in _model.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer)
            {
                r.enabled = false;
                continue;
            }
            if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
        }
        // Only the root gets the layer here; Tick copies it to every child after dressing.
        _model.layer = layer;
        List<Transform> all = new List<Transform>();
        List<Transform> armature = new List<Transform>();
        _hip = null;
        // Collected after the animators settled, so Restore returns to this settled pose rather
        // than the import pose.
        foreach (Transform t in _model.GetComponentsInChildren<Transform>(true))
        {
            if (t == _model.transform)
            {
                continue;
            }
            all.Add(t);
            string n = t.name.ToLowerInvariant();
            if (n == "armature" || n == "hip" || n == "hips" || n == "root" || n == "body")
            {
                armature.Add(t);
            }
            if (n == "hip" || n == "hips")
            {
                _hip = t;
            }
        }
        _bones = all.ToArray();
        _bp = new Vector3[_bones.Length];
        _bs = new Vector3[_bones.Length];
        _br = new Quaternion[_bones.Length];
        for (int i = 0; i < _bones.Length; i++)
        {
            _bp[i] = _bones[i].localPosition;
            _br[i] = _bones[i].localRotation;
            _bs[i] = _bones[i].localScale;
        }
        _roots = armature.ToArray();
        _rootPos = new Vector3[_roots.Length];
        for (int i = 0; i < _roots.Length; i++) _rootPos[i] = _roots[i].localPosition;
        _anim = _model.GetComponentInChildren<Animator>(true);
        _fly = _anim != null ? ShoulderLife.FlyClipOf(_anim) : null;
        _wasFlying = false;
        _modeWas = 0;
        _sit = null;
        // The camera stays disabled and renders only when Tick calls Render; its mask and the
        // lights' masks keep it to the stage layer.
        _cam = new GameObject("Cam").AddComponent<Camera>();
        _cam.transform.SetParent(_stage.transform, false);
        _cam.enabled = false;
        _cam.cullingMask = 1 << layer;
        _cam.clearFlags = CameraClearFlags.SolidColor;
        _cam.backgroundColor = new Color(0.082f, 0.090f, 0.106f, 1f);
        _cam.fieldOfView = 25f;
        _cam.renderingPath = RenderingPath.Forward;
        _cam.allowHDR = false;
        _cam.allowMSAA = false;
        Light key = new GameObject("Key").AddComponent<Light>();
        key.transform.SetParent(_stage.transform, false);
        key.type = LightType.Directional;
        key.intensity = 1.2f;
        key.color = new Color(1f, 0.96f, 0.9f);
        key.cullingMask = 1 << layer;
        key.transform.rotation = Quaternion.Euler(40f, 150f, 0f);
        Light fill = new GameObject("Fill").AddComponent<Light>();
        fill.transform.SetParent(_stage.transform, false);
        fill.type = LightType.Directional;
        fill.intensity = 0.5f;
        fill.color = new Color(0.8f, 0.85f, 1f);
        fill.cullingMask = 1 << layer;
        fill.transform.rotation = Quaternion.Euler(20f, -60f, 0f);
        // Lights are switched on only around the Render call in Tick.
        key.enabled = fill.enabled = false;
        _lamps = new[] { key, fill };
        _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
        _rt.Create();
        _cam.targetTexture = _rt;
        _code = null;
    }

    /// <summary>
    /// Each frame: re-dress on change, spin 25° per second unless held, then at most about 30
    /// renders per second.
    /// </summary>
    internal static void Tick(string code)
    {
        if (_stage == null || _model == null || _cam == null)
        {
            return;
        }
        bool dressed = false;
        if (code != _code || _version != Outfits.Version)
        {
            dressed = true;
            _code = code;
            _version = Outfits.Version;
            Outfits.Dress(_model, code);
            // Dressing can add children, which must share the camera's layer to be drawn.
            foreach (Transform t in _model.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = _model.layer;
            }
            Measure();
        }
        if (Spin && Time.unscaledTime >= _heldUntil)
        {
            _angle += Time.unscaledDeltaTime * 25f;
        }
        // Skips while inside the 1/30 s window; for example, a render at 10.00 sets _nextShot to
        // 10.033, so 10.02 skips and 10.04 renders. A fresh dressing always renders.
        if (!dressed && Time.unscaledTime < _nextShot && Time.unscaledTime >= _nextShot - 1f)
        {
            return;
        }
        _nextShot = Time.unscaledTime + 1f / 30f;
        Pose();
        Frame();
        if (_lamps != null)
            foreach (Light l in _lamps) if (l != null) l.enabled = true;
        // The finally block switches the lights off again even if Render throws.
        try { _cam.Render(); }
        finally
        {
            if (_lamps != null)
                foreach (Light l in _lamps) if (l != null) l.enabled = false;
        }
    }

    /// <summary>
    /// Tries enabled skinned meshes first, then other enabled non-particle renderers, then a 0.6
    /// cube raised 0.3; a union counts only with a diagonal between 0.05 and 10. Radius is half the
    /// diagonal, at least 0.05: size (0.4, 0.6, 0.3) gives diagonal 0.78 and radius 0.39.
    /// </summary>
    private static void Measure()
    {
        Bounds union = new Bounds(_model.transform.position, Vector3.zero);
        bool any = false;
        foreach (SkinnedMeshRenderer r in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Outfit pieces are left out, so the costume does not change the framing.
            if (!r.enabled || r.GetComponentInParent<Outfits.Piece>() != null) continue;
            if (any) union.Encapsulate(r.bounds); else { union = r.bounds; any = true; }
        }
        if (any && union.size.magnitude > 0.05f && union.size.magnitude < 10f)
        {
            _center = union.center;
            _radius = Mathf.Max(0.05f, union.extents.magnitude);
            return;
        }
        // Clearing any lets the first renderer replace the rejected skinned union.
        any = false;
        foreach (Renderer r in _model.GetComponentsInChildren<Renderer>(true))
        {
            if (r.enabled && !(r is ParticleSystemRenderer) && r.GetComponentInParent<Outfits.Piece>() == null)
            {
                if (any) union.Encapsulate(r.bounds); else { union = r.bounds; any = true; }
            }
        }
        if (!any || union.size.magnitude < 0.05f || union.size.magnitude > 10f)
        {
            union = new Bounds(_model.transform.position + Vector3.up * 0.3f, Vector3.one * 0.6f);
        }
        _center = union.center;
        _radius = Mathf.Max(0.05f, union.extents.magnitude);
    }

    private static void Pose()
    {
        int flyMode = Mode == 2 && (_fly == null || _anim == null) ? 0 : Mode;
        // On a change, the sit component is removed, leaving sitting or flying restores the rest
        // pose, and entering sitting adds a new PerchPose.
        if (flyMode != _modeWas)
        {
            if (_sit != null)
            {
                // DestroyImmediate removes it before Restore writes the rest pose in this same
                // call.
                UnityEngine.Object.DestroyImmediate(_sit);
                _sit = null;
            }
            if (_modeWas != 0)
            {
                Restore();
            }
            if (flyMode == 1)
            {
                _sit = _model.AddComponent<PerchPose>();
                _sit.Init(PerchPose.Squat);
                _sitShots = 0;
            }
            _modeWas = flyMode;
        }
        if (_sit != null) _sit.Neutral = Still;
        // The first three sitting frames measure again, so framing follows the squat and not the
        // standing bounds.
        if (flyMode == 1 && _sitShots < 3)
        {
            _sitShots++;
            Measure();
        }
        bool flying = flyMode == 2;
        if (flying)
        {
            _flyT += Time.unscaledDeltaTime;
            float len = ShoulderLife.BeatKnown ? ShoulderLife.LoopLength : _fly.length;
            // With len 1.2, start 0.3 and _flyT 2.5, Repeat gives 0.1 and the clip is sampled at
            // 0.4; len is at least 0.1.
            float at = (ShoulderLife.BeatKnown ? ShoulderLife.BeatStart : 0f) + Mathf.Repeat(_flyT, Mathf.Max(0.1f, len));
            // The animator's own transform and the root bones are saved or reset around sampling,
            // so the clip cannot move or rescale the model.
            Transform m = _anim.transform;
            Vector3 p0 = m.localPosition;
            Quaternion r0 = m.localRotation;
            Vector3 s0 = m.localScale;
            _fly.SampleAnimation(_anim.gameObject, at);
            m.localPosition = p0;
            m.localRotation = r0;
            m.localScale = s0;
            for (int i = 0; i < _roots.Length; i++)
            {
                if (_roots[i] != null) _roots[i].localPosition = _rootPos[i];
            }
            // Renderer objects left inactive are switched on while flying.
            foreach (Renderer a in _model.GetComponentsInChildren<Renderer>(true))
            {
                if (a is ParticleSystemRenderer) continue;
                if (!a.gameObject.activeSelf) a.gameObject.SetActive(true);
            }
            _model.transform.localRotation = ShoulderLife.LevelFix;
            // In flight the camera centres on the hip.
            if (_hip != null) _center = _hip.position;
        }
        // Frame widens the bound by 1.6 while flying.
        _wasFlying = flying;
    }

    private static void Restore()
    {
        for (int i = 0; i < _bones.Length; i++)
        {
            if (_bones[i] != null)
            {
                _bones[i].localPosition = _bp[i];
                _bones[i].localRotation = _br[i];
                _bones[i].localScale = _bs[i];
            }
        }
        _model.transform.localPosition = Vector3.zero;
        _model.transform.localRotation = Quaternion.identity;
        Measure();
    }

    /// <summary>
    /// The distance fits a sphere of radius bound into the vertical field of view: radius 0.39
    /// standing at Zoom 2 gives 0.39 / sin 12.5° × 1.05 / 2 ≈ 0.95, with near 0.17 and far 1.73.
    /// Pitch 0.25 sets the camera about 14° above the centre.
    /// </summary>
    private static void Frame()
    {
        float bound = _radius * (_wasFlying ? 1.6f : 1f);
        float dist = bound / Mathf.Sin(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f / Zoom;
        Vector3 dir = Quaternion.Euler(0f, _angle, 0f) * new Vector3(0f, Pitch, 1f).normalized;
        _cam.nearClipPlane = Mathf.Max(0.01f, dist - bound * 2f);
        _cam.farClipPlane = dist + bound * 2f;
        _cam.transform.position = _center + dir * dist;
        _cam.transform.LookAt(_center);
    }
}
