using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

/// How a style and the moods over it are put on the bones, after the animation has posed them each frame.
internal sealed partial class BodyGait
{
    private readonly MonoBehaviour _me;
    private readonly Humanoid _h;

    private Animator _anim;
    private bool _looked;
    private Transform _hips, _spine1, _spine2, _neck, _head;
    private Transform _lArm, _lFore, _lHand, _rArm, _rFore, _rHand;
    private Transform _lSh, _rSh;
    private Transform _lUp, _rUp;
    private bool _avg, _wrote;
    private bool _wasSet;
    private Quaternion _lAvg = Quaternion.identity, _rAvg = Quaternion.identity, _mine;
    private Vector3 _was;
    private float _speed;
    private float _back, _strolling, _on;
    private bool _near;
    private float _idle;
    private float _animOwn = 1f; // the animator speed this gait set last

    internal float HeadDown; // how far the head is bent down by the pose, in degrees

    internal BodyGait(MonoBehaviour me, Character c) { _me = me; _h = c as Humanoid; }

    /// The bones, looked up once under the animator, and again when they are lost.
    private void Bones()
    {
        _looked = true;
        var root = _anim.transform;
        _hips = B(root, "Hips");     _spine1 = B(root, "Spine1"); _spine2 = B(root, "Spine2"); _neck = B(root, "Neck");
        _head = B(root, "Head");
        _lArm = B(root, "LeftArm");  _lFore = B(root, "LeftForeArm"); _lHand = B(root, "LeftHand");
        _rArm = B(root, "RightArm"); _rFore = B(root, "RightForeArm"); _rHand = B(root, "RightHand");
        _lSh = B(root, "LeftShoulder"); _rSh = B(root, "RightShoulder");
        _lUp = B(root, "LeftUpLeg"); _rUp = B(root, "RightUpLeg");
        _wrote = false;
    }

    /// The bone by its name (BodyClips.SkeletonBone) — a body of another shape has none of these names, and then
    /// nothing is touched.
    private Transform B(Transform v, string name) => BodyClips.SkeletonBone(_me, v, name);

    /// Whether the bones looked up before are destroyed or no longer under the animator.
    internal static bool Stale(Transform hips, Animator anim) =>
        hips is not null && (hips == null || !hips.IsChildOf(anim.transform));

    /// Ready to be posed: an animator and its bones, and the camera near enough.
    internal bool Ready()
    {
        if (_anim == null) _anim = _me.GetComponentInChildren<Animator>();
        if (_anim == null) return false;
        if (!_looked || Stale(_hips, _anim)) Bones();
        var near = Camera.main;
        float d2 = near != null ? (near.transform.position - _me.transform.position).sqrMagnitude : 0f;
        // far from the camera nothing is posed
        if (d2 > 70f * 70f) { Rest(); return false; }
        _near = d2 < IdleNear * IdleNear;
        return true;
    }

    /// Lays the style and the moods over the pose the animation has made this frame.
    internal void Pose(Style s, float legs, Mix now, bool off, bool upper = false, bool arms = false)
    {
        HeadDown = 0;
        if (now == null) now = Mix.None;
        float stoop = now.Stoop, head = now.Head, swing = now.Swing,
              bob = now.Bob, shrug = now.Shrug, shout = now.Out;
        float dt = Time.deltaTime;
        _on = Mathf.MoveTowards(_on, off ? 0f : 1f, dt * OnRate);
        if (_on <= 0f) { Rest(); return; }
        // the animation has not written the bones since the last pose: nothing to lay on again
        if (_spine1 != null && _wrote && _spine1.localRotation == _mine) return;
        float speed = Speed(dt);
        // Between 0.2 and 2.6 m/s counts as a stroll, so running and turning on the spot get no
        // walking style.
        bool stroll = !off && !upper && speed > .2f && speed < 2.6f;
        _strolling = Mathf.MoveTowards(_strolling, stroll ? 1f : 0f, dt * 3f);
        var body = _me.transform.rotation;
        float phase = Phase();
        float stride = Mathf.Sin(phase * 2 * Mathf.PI);
        if (legs > 0)
        {
            // Only 80% of the leg factor goes to the animator, held within 0.7–1.3: legs=1.5 gives
            // 1.4, which is cut to 1.3.
            float want = Mathf.Clamp(1f + (legs - 1f) * .8f, .7f, 1.3f);
            // The limp slows the animation only on the half of the stride where the sine is
            // positive, so one step is longer in time.
            if (s.Limp > 0) want *= 1f - s.Limp * .4f * Mathf.Max(0f, stride) * _strolling;
            float final = Mathf.Lerp(1f, want, _strolling);
            // The speed is written only while this gait is changing it, or was changing it last
            // frame, so a speed set by others is otherwise left alone.
            if (Mathf.Abs(final - 1f) > .002f || Mathf.Abs(_animOwn - 1f) > .002f)
                if (Mathf.Abs(_anim.speed - final) > .002f) _anim.speed = final;
            _animOwn = final;
        }
        float spin = (s.Stoop + stoop) * _on;
        Turn(_spine1, body, spin * 14f, 0, 0);
        Turn(_spine2, body, spin * 10f, 0, 0);
        Turn(_neck, body, -spin * 9f, 0, 0);
        Turn(_head, body, (s.Head + head + s.Nod * Mathf.Cos(phase * 4 * Mathf.PI) * _strolling) * _on, 0, 0);
        // HeadDown adds the spine and neck bend (14+10−9 = 15 degrees per stoop) to the head hang.
        HeadDown = spin * 15f + (s.Head + head) * _on;

        // at rest near the camera, a body with its own dice breathes and shifts its weight
        _idle = Mathf.MoveTowards(_idle, s.Seed != 0 && _near ? 1f - _strolling : 0f, dt * 1.5f);
        float quiet = _idle * _on;
        float breath = 0f;
        if (quiet > .001f)
            breath = Mathf.Max(0f, s.Breath + now.Breath) * Breathe(s.Seed) * quiet;

        float aside = s.Shrug + shrug + breath * .6f; // the breath lifts the shoulders too
        float heaves = s.Shoulders + now.Shoulders;
        if (!arms && (Mathf.Abs(heaves) > .01f || Mathf.Abs(aside) > .01f))
        {
            Turn(_lSh, body, 0, heaves * _on, -aside * _on);
            Turn(_rSh, body, 0, -heaves * _on, aside * _on);
        }

        // Both arms
        if (!arms && Mathf.Abs(aside) > .01f) { Turn(_lArm, body, 0, 0, aside * _on); Turn(_rArm, body, 0, 0, -aside * _on); }
        // the legs turned out while walking
        if (Mathf.Abs(s.Toes) > .01f && _strolling > .01f)
        { Turn(_lUp, body, 0, -s.Toes * _strolling * _on, 0); Turn(_rUp, body, 0, s.Toes * _strolling * _on, 0); }

        // the legs kept in while walking
        if (Mathf.Abs(s.Narrow) > .01f && _strolling > .01f)
        { float nr = s.Narrow * _strolling * _on; Turn(_lUp, body, 0, 0, nr); Turn(_rUp, body, 0, 0, -nr); }

        if (_strolling > .01f)
        {
            float roll = (s.Sway * stride + s.Limp * 6 * Mathf.Max(0f, stride)) * _strolling;
            if (Mathf.Abs(roll) > .01f) { Turn(_hips, body, 0, 0, roll); Turn(_spine1, body, 0, 0, -roll * .6f); }
            // the shoulders twist against the hips
            float torque = s.Twist * stride * _strolling;
            if (Mathf.Abs(torque) > .01f) Turn(_spine2, body, 0, torque, 0);
            float dip = (s.Bob + bob) * (.5f + .5f * Mathf.Cos(phase * 4 * Mathf.PI)) - s.Limp * .03f * Mathf.Max(0f, stride);
            // The hips are moved in world space after the turns, so the dip goes straight down
            // whatever the lean.
            if (_hips != null && Mathf.Abs(dip) > .0005f) _hips.position += Vector3.up * dip * _strolling;
        }
        // a rest on one side, the weight shifting now and then, slow and drifting
        if (quiet > .001f)
        {
            // Only a rest towards the side the weight is on counts: a negative sum of Rest is cut
            // to 0. Upper-body-only poses keep the hips still.
            float keep = upper ? 0 : Mathf.Max(0f, s.Rest + now.Rest) * Weight(s) * quiet;
            if (Mathf.Abs(keep) > .01f)
            {
                Turn(_hips, body, 0, 0, keep);
                Turn(_lUp, body, 0, 0, -keep); Turn(_rUp, body, 0, 0, -keep);
                Turn(_spine1, body, 0, 0, -keep * .6f);
                Turn(_spine2, body, 0, 0, -keep * .4f);
            }
            if (breath > .001f) Turn(_spine2, body, -breath, 0, 0);
            // the head wanders a little
            Turn(_head, body, 0, Drift * Wander(s.Seed) * quiet, 0);
        }
        if (Mathf.Abs(s.Tilt) > .01f) Turn(_head, body, 0, 0, s.Tilt * _on);

        // the arms go behind the back only while nothing but the bare hands is held
        bool barred = _h == null || _h.m_unarmedWeapon == null || _h.GetCurrentWeapon() == _h.m_unarmedWeapon.m_itemData;
        _back = Mathf.MoveTowards(_back, !upper && s.ArmsBack && barred && _strolling > .5f ? 1f : 0, dt * 1.5f);
        float bar = _back * _on;
        if (bar > .01f)
        {
            Aim(_lArm, _lFore, body, -62, -150, bar);
            Aim(_lFore, _lHand, body, -12, 105, bar);
            Aim(_rArm, _rFore, body, -62, 150, bar);
            Aim(_rFore, _rHand, body, -12, -105, bar);
            // Clearing _avg makes the swing average start again from the current arm once the arms
            // come back from behind.
            _avg = false;
        }
        else
        {
            float pump = s.Swing * swing;
            // the arm swing is only scaled while walking, and only where it differs from the animation's
            if (_strolling > .01f && Mathf.Abs(pump - 1f) > .02f)
            {
                SwingArm(_lArm, ref _lAvg, pump, dt);
                SwingArm(_rArm, ref _rAvg, pump, dt);
                _avg = true;
            }
            else _avg = false;
        }

        // the arms held out, less so while they are behind the back
        float wide = s.Out + shout;
        if (!upper && Mathf.Abs(wide) > .01f && bar < .99f)
        {
            // Spreading fades out as the arms go behind, and is dropped entirely once they are
            // there.
            float spread = wide * _on * (1f - bar);
            Turn(_lArm, body, 0, 0, -spread); Turn(_rArm, body, 0, 0, spread);
        }
        // what was written, so that a frame the animation has not posed again is not posed twice
        if (_spine1 != null) { _mine = _spine1.localRotation; _wrote = true; }
    }

    /// How fast the body has been going over the ground, smoothed.
    private float Speed(float dt)
    {
        var pos = _me.transform.position;
        // The first frame and a paused frame give no speed; the last smoothed value is kept.
        if (!_wasSet || dt <= 0f) { _was = pos; _wasSet = true; return _speed; }
        float per = new Vector2(pos.x - _was.x, pos.z - _was.z).magnitude / dt;
        _was = pos;
        // More than 20 m/s is taken as a teleport; the position is still updated so that the next
        // frame measures from it.
        if (per > 20f) return _speed;                    // a jump in place, not a step
        // The smoothing takes about 6·dt of the gap, so at 60 fps each frame closes it by a tenth.
        _speed = Mathf.Lerp(_speed, per, Mathf.Clamp01(dt * 6f));
        return _speed;
    }

    /// Where the pose stands for the time being, for the probe.
    internal string Now(Style s, Mix now)
    {
        float w = s.Seed != 0 ? Weight(s) : 0f;
        float keep = Mathf.Max(0f, s.Rest + (now != null ? now.Rest : 0f)) * w * _idle * _on;
        return string.Format(CultureInfo.InvariantCulture, "увімкнено {0:0.00}, іде {1:0.00}, тихе життя {2:0.00} ({3}), вага {4} ({5:0.00}), таз {6:0.0}°",
            _on, _strolling, _idle, s.Seed == 0 ? "нема зерна" : _near ? "близько" : "далі " + IdleNear.ToString("0") + " м",
            w < -.3f ? "ліва" : w > .3f ? "права" : "обидві", w, keep);
    }

    /// Where the joints are at this moment, in the frame of the body.
    internal string Joints()
    {
        if (_anim == null) return "-";
        var body = _me.transform;
        var anim = _anim.transform;
        var s = new System.Text.StringBuilder();
        string[] names = { "Hips", "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg", "LeftFoot", "RightFoot",
            "LeftArm", "RightArm", "LeftHand", "RightHand" };
        for (int i = 0; i < names.Length; i++)
        {
            string name = names[i];
            var t = B(anim, name);
            if (t == null) continue;
            var local = body.InverseTransformPoint(t.position);
            s.Append(string.Format(CultureInfo.InvariantCulture, " {0} {1:0.00} {2:0.00} {3:0.00};", name, local.x, local.y, local.z));
        }
        return s.ToString();
    }

    internal string Trace() =>
        string.Format(CultureInfo.InvariantCulture, "gait on {0:0.00} stroll {1:0.00} back {2:0.00} swing-avg {3} anim {4:0.00} idle {5:0.00}",
            _on, _strolling, _back, _avg, _anim != null ? _anim.speed : 0f, _idle);

    /// Where no pose is made, so that a body never has a bent one left behind.
    internal void Rest()
    {
        _avg = false; _back = 0f; _strolling = 0f; _wrote = false; _on = 0f; _idle = 0f;
        // The speed is put back only if this gait moved it from 1, so a speed set elsewhere is
        // kept.
        if (_anim != null && Mathf.Abs(_animOwn - 1f) > .001f) { _anim.speed = 1f; _animOwn = 1f; } // only a speed this gait set
    }

    /// A number between 0 and 1 drawn from the body's dice and a counter.
    private static float H(uint seed, long i)
    {
        // XOR binds looser than *, so each half of the counter is multiplied before it is mixed
        // in.
        uint h = seed ^ (uint)i * 2654435761u ^ (uint)(i >> 32) * 40503u;
        h ^= h >> 15;
        h *= 739982445u;
        h ^= h >> 12;
        h *= 695872825u;
        h ^= h >> 15;
        // The low 24 bits over 2^24−1, so 0 and 1 can both be reached.
        return (h & 0xFFFFFFu) / 16777215f;
    }

    /// The side the weight rests on in one stretch of time: left, right or both.
    private static float Side(uint seed, long i)
    {
        float h = H(seed, i);
        // Left 40%, right 40%, both 20%.
        if (h < .4f) return -1f;
        if (h < .8f) return 1f;
        return 0f;
    }

    /// The weight now, from -1 (left) to 1 (right), shifting smoothly from one stretch to the next.
    private static float Weight(Style s)
    {
        // The seeded offset of up to 100 s keeps bodies sharing a span from shifting all at once.
        double t = NpcRescue.Now + H(s.Seed, 7) * 100f;
        // With the defaults a span is 6–14 s, shorter for faster kinds: speed 1.4 divides it by
        // 1.4.
        double span = (ShiftMin + (ShiftMax - ShiftMin) * H(s.Seed, 1)) / Mathf.Clamp(s.Speed, .6f, 1.4f);
        long n = (long)Math.Floor(t / span);
        float into = (float)(t - n * span);
        // The change to the new side fills the first ShiftFor (1.6 s) of each span, eased by
        // smoothstep.
        float k = Mathf.Clamp01(into / ShiftFor);
        return Mathf.Lerp(Side(s.Seed, n - 1), Side(s.Seed, n), k * k * (3f - 2f * k));
    }

    /// The breath, from -1 to 1, each body at its own pace.
    private static float Breathe(uint seed) =>
        (float)Math.Sin(NpcRescue.Now * (2 * Math.PI / (3.4 + 1.2 * H(seed, 2))) + H(seed, 3) * 6.283);

    /// A slow wandering of the head, from -1 to 1.
    private static float Wander(uint seed)
    {
        double t = NpcRescue.Now;
        return (float)(.6 * Math.Sin(t * (.17 + .1 * H(seed, 4)) + H(seed, 5) * 6.283)
                     + .4 * Math.Sin(t * (.05 + .04 * H(seed, 6)) + H(seed, 8) * 6.283));
    }

    /// Where the animation is in its cycle, from 0 to 1.
    private float Phase()
    {
        float t = _anim.GetCurrentAnimatorStateInfo(0).normalizedTime;
        // Only the fraction is kept, because normalizedTime counts whole loops.
        return t - Mathf.Floor(t);
    }

    /// Turns a bone by angles taken in the frame of the body.
    internal static void Turn(Transform bone, Quaternion body, float x, float y, float z)
    {
        if (bone == null || Mathf.Abs(x) < .01f && Mathf.Abs(y) < .01f && Mathf.Abs(z) < .01f) return;
        // The turn is made in the body's axes and put on in front of the bone's world rotation, so
        // it does not depend on how the bone itself is rolled.
        bone.rotation = body * Quaternion.Euler(x, y, z) * Quaternion.Inverse(body) * bone.rotation;
    }

    /// Points a bone, towards the next one along it, in a direction of the body's frame, by a share.
    private static void Aim(Transform bone, Transform next, Quaternion body, float up, float aside, float share)
    {
        if (bone == null || next == null) return;
        var along = next.position - bone.position;
        if (along.sqrMagnitude < 1e-6f) return;
        var to = body * BodyClips.Pointing(up, aside);
        var down = body * Vector3.down;
        // The bone is first brought to point down the body, then turned from down to the target.
        var aimed = Quaternion.FromToRotation(down, to) * Quaternion.FromToRotation(along, down) * bone.rotation;
        bone.rotation = Quaternion.Slerp(bone.rotation, aimed, share);
    }

    /// Scales an arm's swing about its slowly followed average.
    private void SwingArm(Transform arm, ref Quaternion avg, float swing, float dt)
    {
        if (arm == null) return;
        var now = arm.localRotation;
        // While _avg is false, the average is set back to the current pose, so the first frame
        // scales nothing.
        avg = _avg ? Quaternion.Slerp(avg, now, Mathf.Clamp01(dt * 1.6f)) : now;
        // Unclamped lets a pump above 1 push the arm past the animation's swing.
        arm.localRotation = Quaternion.SlerpUnclamped(avg, now, Mathf.Lerp(1f, swing, _strolling));
    }
}
