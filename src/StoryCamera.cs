/*
 * Takes over the game camera for story shots. A Harmony prefix on GameCamera.UpdateCamera calls
 * Drive every frame, and when Drive returns true the game's own camera update is skipped for that
 * frame. Shot notes the camera's current pose and stores a pose function. Drive then blends from
 * the noted pose to that function's pose, using a smoothstep over unscaled time, and adds walking
 * and breathing sway. Off notes the pose again and blends toward the pose the game itself would
 * use, fetched by reflection, then Reset hands the camera back. All of this state is static and
 * shared by every caller.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
// =====================================================================
//  THE SCENE CAMERA
//
//  A scene takes the game camera with a pose: the lens blends from where it
//  was to the pose, sways a little with the player's steps and breath, and on
//  leaving blends back to the game's own pose before handing the camera back.
// =====================================================================
internal static class StoryCamera
{
    internal struct Pose
    {
        public Vector3 At;
        public Quaternion Rot;
        public float Fov;
    }

    internal static float Fov = 65f;
    internal static float NearClip = 0.05f;
    internal static float HideWithin = 2.5f;
    internal static float SwaySide = 0.045f;
    internal static float SwayUp = 0.03f;
    internal static float SwayRoll = 0.9f;
    internal static float StrideM = 1.5f;
    internal static float BreathM = 0.008f;
    internal static float Live;                      // how much sway; 0 holds the lens still

    /// <summary>
    /// _on means a shot owns the camera; _leaving means it is blending back toward the game's pose.
    /// </summary>
    private static bool _on, _leaving;
    /// <summary>
    /// The pose function is called again every frame, so a shot follows targets that move.
    /// </summary>
    private static Func<Pose> _pose;
    private static float _blendFrom, _blendFor;
    private static Vector3 _wasPos;
    private static Quaternion _wasRot;
    private static float _wasFov;
    /// <summary>
    /// _phase advances with distance walked; _stepping is a smoothed 0..1 measure of how much the
    /// player is walking.
    /// </summary>
    private static float _phase, _stepping;

    private static readonly MethodInfo SetVisibleM = AccessTools.Method(typeof(Character), "SetVisible");
    private static readonly object[] VisibleArgs = new object[] { false };
    private static readonly FieldInfo CamF = AccessTools.Field(typeof(GameCamera), "m_camera");
    private static readonly MethodInfo GamePose = AccessTools.Method(typeof(GameCamera), "GetCameraPosition");
    /// <summary>
    /// Reused for every shake call, so the per-frame invoke allocates no new array.
    /// </summary>
    private static readonly object[] _shakeArgs = new object[1];
    /// <summary>
    /// Left writable so it can be set to null after one failure, which stops later calls and repeat
    /// logs.
    /// </summary>
    private static MethodInfo ShakeM = AccessTools.Method(typeof(GameCamera), "UpdateCameraShake");

    internal static bool Active => _on;
    internal static bool Leaving => _on && _leaving;
    // the character takes no input while a shot holds, the screen is held, or a watch holds
    internal static bool TakesPlayer => (_on && !_leaving) || StoryScreen.Held || StoryWatch.Holds;

    /// <summary>
    /// Side sway follows sin(phase) and bob follows |sin(phase)|, so the lens bobs twice per
    /// side-to-side cycle. Phase gains π for every StrideM metres walked. At 1.5 m/s with StrideM
    /// 1.5 it gains π per second. _stepping approaches clamp(speed/1.2) at an exponential rate of 4
    /// per second, so at 1.2 m/s and above the sway is full. Breath is Perlin noise centred on
    /// zero, within ±BreathM. Offsets are applied in the lens's own axes, and all of it is scaled
    /// by Live.
    /// </summary>
    private static void Sway(Player p, float dt, ref Vector3 pos, ref Quaternion rot)
    {
        if (Live <= 0f) return;
        float speed = p.GetVelocity().magnitude;
        _phase += speed * dt / StrideM * Mathf.PI;
        _stepping = Mathf.Lerp(_stepping, Mathf.Clamp01(speed / 1.2f), 1f - Mathf.Exp(-4f * dt));
        float t = Time.unscaledTime;
        float side = Mathf.Sin(_phase) * _stepping;
        float up = Mathf.Abs(Mathf.Sin(_phase)) * _stepping;
        Vector3 breath = new Vector3(Mathf.PerlinNoise(t * 0.5f, 3.1f) - 0.5f,
                                     Mathf.PerlinNoise(t * 0.4f, 7.7f) - 0.5f, 0f) * 2f * BreathM;
        pos += rot * (new Vector3(side * SwaySide, up * SwayUp, 0f) + breath) * Live;
        rot *= Quaternion.Euler(0f, 0f, -side * SwayRoll * Live);
    }

    // a lens at `from` looking at `look`, kept clear of walls between them
    internal static void Shot(Func<Vector3> from, Func<Vector3> look, float blend, float fov)
    {
        if (from == null || look == null) return;
        // Wraps the two positions into a pose function, so both are read again and the wall check
        // is redone every frame.
        Shot(() =>
        {
            GameCamera gc = GameCamera.instance;
            Vector3 target = look();
            Vector3 at = gc != null ? Clear(gc, target, from()) : from();
            Vector3 dir = target - at;
            return new Pose
            {
                At = at,
                Rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized, Vector3.up) : Quaternion.identity,
                Fov = fov
            };
        }, blend);
    }

    /// <summary>
    /// Note captures wherever the camera is now, even in the middle of another shot's blend. A new
    /// shot therefore starts smoothly, and calling it while leaving cancels the leave.
    /// </summary>
    internal static void Shot(Func<Pose> pose, float blend)
    {
        GameCamera gc = GameCamera.instance;
        if (gc == null || pose == null) return;
        Note(gc);
        _pose = pose;
        _blendFrom = Time.unscaledTime;
        _blendFor = Mathf.Max(0f, blend);
        _on = true;
        _leaving = false;
    }

    /// <summary>
    /// Lets a caller check that its own pose function is still the one in charge, and that no later
    /// Shot or Off has replaced it.
    /// </summary>
    internal static bool Driving(Func<Pose> pose)
    {
        return _on && !_leaving && _pose != null && pose != null && _pose.Equals(pose);
    }

    internal static Pose Now()
    {
        GameCamera gc = GameCamera.instance;
        // With no game camera, this falls back to an identity rotation at the origin with the
        // default Fov.
        if (gc == null) return new Pose { Rot = Quaternion.identity, Fov = Fov };
        Camera cam = CamF != null ? CamF.GetValue(gc) as Camera : null;
        return new Pose { At = gc.transform.position, Rot = gc.transform.rotation, Fov = cam != null ? cam.fieldOfView : Fov };
    }

    internal static void Off(float blend)
    {
        if (!_on) return;
        // With no blend time or no camera, control goes back at once and there is no fade back.
        if (blend <= 0f || GameCamera.instance == null) { Reset(); return; }
        Note(GameCamera.instance);
        _leaving = true;
        _blendFrom = Time.unscaledTime;
        _blendFor = blend;
    }

    /// <summary>
    /// Also zeroes Live, so the next shot starts still unless sway is set again.
    /// </summary>
    internal static void Reset()
    {
        _on = false;
        _leaving = false;
        _pose = null;
        Live = 0f;
    }

    private static void Note(GameCamera gc)
    {
        _wasPos = gc.transform.position;
        _wasRot = gc.transform.rotation;
        Camera cam = CamF != null ? CamF.GetValue(gc) as Camera : null;
        _wasFov = cam != null ? cam.fieldOfView : Fov;
    }

    // the wanted lens position, pulled in front of whatever blocks the view of the target
    private static Vector3 Clear(GameCamera gc, Vector3 target, Vector3 want)
    {
        // Sphere-casts from the target toward the wanted lens position, using the camera's own
        // width and block mask. On a hit the lens is placed 0.15 m short of the wall, but never
        // nearer than 0.6 m to the target. For a lens wanted 5 m away with a wall at 2 m, it lands
        // at 1.85 m; with a wall at 0.5 m, it lands at 0.6 m. Under 0.3 m apart, no cast is made.
        Vector3 off = want - target;
        float dist = off.magnitude;
        if (dist < 0.3f) return want;
        RaycastHit hit;
        if (Physics.SphereCast(target, gc.m_raycastWidth, off / dist, out hit, dist, gc.m_blockCameraMask, QueryTriggerInteraction.Ignore))
            return target + off / dist * Mathf.Max(0.6f, hit.distance - 0.15f);
        return want;
    }

    internal static bool Sees(Vector3 target, Vector3 lens)
    {
        GameCamera gc = GameCamera.instance;
        // True with no camera, or when the wall check leaves the lens where it is; Unity's Vector3
        // equality tolerates tiny differences.
        return gc == null || Clear(gc, target, lens) == lens;
    }

    // true when this frame's camera is ours
    internal static bool Drive(GameCamera gc, float dt)
    {
        if (!_on) return false;
        Player p = Player.m_localPlayer;
        // With no living local player the shot ends at once and this frame's update goes to the
        // game.
        if (p == null || p.IsDead()) { Reset(); return false; }

        Vector3 pos;
        Quaternion rot;
        float fov;
        // Smoothstep of the elapsed share of the blend: at a quarter of the time k is 0.156, and
        // at half it is 0.5.
        float k = _blendFor <= 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - _blendFrom) / _blendFor);
        k = k * k * (3f - 2f * k);
        if (_leaving)
        {
            // GetCameraPosition fills its out parameters into this array, at indexes 1 and 2,
            // which are read back after the invoke.
            object[] args = new object[] { dt, Vector3.zero, Quaternion.identity };
            try { GamePose.Invoke(gc, args); }
            catch (Exception e)
            {
                Story.Log("camera: the game's own pose failed, the camera given back: " + e.Message);
                Reset();
                return false;
            }
            pos = Vector3.Lerp(_wasPos, (Vector3)args[1], k);
            rot = Quaternion.Slerp(_wasRot, (Quaternion)args[2], k);
            fov = Mathf.Lerp(_wasFov, gc.m_fov, k);
            // The last leaving frame is still driven here; from the next frame on, the game has
            // the camera.
            if (k >= 1f) Reset();
        }
        else
        {
            Pose want = _pose();
            pos = Vector3.Lerp(_wasPos, want.At, k);
            rot = Quaternion.Slerp(_wasRot, want.Rot, k);
            // A pose Fov of 1 or below means "use the default Fov".
            fov = Mathf.Lerp(_wasFov, want.Fov > 1f ? want.Fov : Fov, k);
            Sway(p, dt, ref pos, ref rot);
        }

        gc.transform.position = pos;
        gc.transform.rotation = rot;
        Camera cam = CamF != null ? CamF.GetValue(gc) as Camera : null;
        if (cam != null) { cam.fieldOfView = fov; cam.nearClipPlane = NearClip; }
        if (gc.m_skyCamera != null) gc.m_skyCamera.fieldOfView = fov;
        // This passes false to SetVisible when the lens is within HideWithin of the player.
        if (SetVisibleM != null && Vector3.Distance(pos, p.transform.position) < HideWithin)
            SetVisibleM.Invoke(p, VisibleArgs);
        try
        {
            // The prefix skipped the game's whole update, so its camera shake is called here to
            // keep shakes in shots.
            if (ShakeM != null) { _shakeArgs[0] = dt; ShakeM.Invoke(gc, _shakeArgs); }
        }
        catch (Exception e)
        {
            ShakeM = null;
            Story.Log("camera: the game's shake failed, off for this session: " + e.Message);
        }
        return true;
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
internal static class StoryCameraPatch
{
    /// <summary>
    /// If Drive throws, the failure is reported, the shot is dropped, and true lets the game run
    /// its own camera update.
    /// </summary>
    private static bool Prefix(GameCamera __instance, float dt)
    {
        try { return !StoryCamera.Drive(__instance, dt); }     // false: the game's position is skipped
        catch (Exception e) { PatchGuard.Fail("StoryCameraPatch", e); StoryCamera.Reset(); return true; }
    }
}
}
