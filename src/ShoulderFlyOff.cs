using UnityEngine;

namespace WeldaVex;

internal class ShoulderFlyOff : MonoBehaviour
{
    internal static float   Delay = 0.05f;
    internal ShoulderPin    Pin;
    internal ShoulderLife   Life;
    internal Animator       Anim;
    internal Vector3        Side, Fwd;
    internal bool           Munin;
    internal Player         Owner;
    float                   _perchLook;
    bool                    _off;
    float                   _t;
    internal float          Flight = 1.5f, Wait = Delay;
    Vector3                 _dir = Vector3.up, _goal;
    internal RavenMotor     Motor;
    ParticleSystem          _trail;                      // tail of plume

    void Update()
    {
        _t += Time.deltaTime;
        if (_t < Wait) return;

        if (!_off)
        {
            // the moment it comes off, kill the pin first
            _off = true;
            // Runs once on the first frame past Wait; _off stops it repeating. The pin is disabled
            // and destroyed before unparenting, which keeps it from holding the bird on the
            // shoulder during takeoff.
            if (Pin != null) { Pin.enabled = false; Destroy(Pin); }
            // worldPositionStays true keeps the current world pose when the bird leaves the
            // player's hierarchy.
            transform.SetParent(null, true);
            // Mostly forward, some up, a little sideways; normalized so only the direction counts.
            _dir = (Fwd * 1.5f + Vector3.up * 0.9f + Side * 0.25f).normalized;
            if (Motor == null) Motor = RavenMotor.Of(gameObject, Munin);
            Motor.Launch(_dir * 2f + Vector3.up * 1.5f, "відлітає");
            if (Life != null) { Life.VanillaFly = true; Life.Still = true; }
            // Fixed target 40 units along the launch direction and 8 higher, taken once at
            // takeoff.
            _goal = transform.position + _dir * 40f + Vector3.up * 8f;
            _trail = Feathers.Trail(transform, Munin);                         // he streaks off
        }
        // Seconds of flight since takeoff; the bird is removed once this reaches Flight (1.5 by
        // default).
        float a = _t - Wait;

        // He's in the sky: every quarter second, see whether he can be
        // redirected to a perch instead.
        if (Owner != null && Time.time >= _perchLook)
        {
            _perchLook = Time.time + 0.25f;
            // A redirect drops only this component; the bird's object lives on at the new perch.
            if (Perches.Redirect(this, Owner, Munin, Life, Motor)) { Destroy(this); return; }
        }

        // the motor steers him toward the goal
        Motor.Steer(_goal, Motor.Body.Style.Top, false, 0, Time.deltaTime);
        Motor.Finish(Time.deltaTime, 0f);
        if (a < Flight) return;

        // gone over the horizon
        Raven T = Shoulder.Template(Munin);
        if (T != null && T.m_despawnEffect != null)
            RavenFx.Own(T.m_despawnEffect, transform.position, transform.rotation);
        Shoulder.PuffNote(Owner, Munin, "flew off the shoulder and vanished");
        Destroy(gameObject);
    }

    // after everything, apply the life state once he is off the shoulder
    void LateUpdate() { if (_off && Life != null) Life.Apply(); }

    /// <summary>
    /// Runs on either exit path, so the trail is always ended with the component.
    /// </summary>
    void OnDestroy() { Feathers.EndTrail(_trail); _trail = null; }
}

// Takes a piece off its parent while keeping its world pose, and can put it
// back under the same parent with its original local scale.
internal sealed class Unhooked
{
    readonly Transform  _t;
    readonly Transform  _parent;
    readonly Vector3    _scale;

    Unhooked(Transform t) { _t = t; _parent = t.parent; _scale = t.localScale; }

    internal static Unhooked From(Transform t)
    {
        if (t == null || t.parent == null) return null;
        SkinGuard.Fix(t.GetComponentInParent<VisEquipment>());
        Unhooked u = new Unhooked(t);
        t.SetParent(null, true);
        return u;
    }

    internal void Back()
    {
        // Nothing is done if the piece or its old parent has since been destroyed.
        if (_t == null || _parent == null) return;
        Vector3 p = _t.position; Quaternion r = _t.rotation;
        // Pose is saved beforehand and written back after the reparent, so only the parent and
        // scale change.
        _t.SetParent(_parent, false);
        _t.localScale = _scale;
        _t.position = p; _t.rotation = r;
    }
}
