/*
 * Drives a raven through one fishing dive as a phase machine stepped by Step each frame: fly to a
 * point Hang above the water, hover on a damped spring with random sway, wind up, dive in, stay
 * under, surface and hover again. The spot, hover time, water height and dive direction are
 * fetched once on the first step after Begin and reused by every later phase. Position is kept in
 * _p and velocity in _v, so the spring in Hold and the banking in Fly share the same motion state
 * across phases.
 */
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Риболовля: летить до води, зависає над нею, гойдаючись, тоді пірнає,
    /// виринає, повертається на висоту й висить там.
    /// </summary>
    internal sealed class FishPlan : FlightPlan
    {
        internal static float Hang = 1.1f;    // висота зависання над водою
        internal static float Sway = 0.3f;    // гойдання вбік
        internal static float SwayUp = 0.12f; // гойдання вгору-вниз
        internal static float Spring = 7f;
        internal static float Damp = 3.2f;
        internal static float Gust = 1.4f;
        internal static float Wind = 0.35f;   // замах перед пірнанням
        internal static float Fall = 0.4f;    // падіння у воду
        internal static float Under = 0.5f;   // скільки під водою
        internal static float Rise = 0.8f;    // виринання
        internal static float Raise = 0.15f;  // на скільки підіймається перед пірнанням
        internal static float Ahead = 0.3f;   // пірнає трохи попереду

        private int _phase;
        private float _at;
        private float _hangFor;
        private float _water;
        private float _nextAim;
        private Vector3 _spot;
        private Vector3 _p;
        private Vector3 _v;
        private Vector3 _off;
        private Vector3 _from;
        private Vector3 _dir;
        private bool _told;

        internal override string Name => "риболовля";

        internal override void Begin()
        {
            _phase = 0;
            _told = false;
        }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            // With no fishing spot, takeoff falls back to the base plan's aim; otherwise it heads
            // straight for the hover point above the water.
            if (!Outing.FishSpot(pin.Player, pin.Munin, out var spot, out _))
                return base.TakeoffAim(pin, facing);
            return spot + Vector3.up * Hang;
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            // _told makes this lookup happen only once per run, and Begin clears it. Without a
            // spot, the raven uses a point 6 m ahead of the player's facing and hovers for 3 s.
            if (_phase == 0 && !_told)
            {
                _told = true;
                if (!Outing.FishSpot(pin.Player, pin.Munin, out _spot, out _hangFor))
                {
                    _spot = pin.Player.transform.position + facing * Vector3.forward * 6f;
                    _hangFor = 3f;
                }
                _water = WaterFx.SurfaceAt(_spot);
                _spot.y = _water;
                var flat = Vector3.ProjectOnPlane(_spot - pin.Player.transform.position, Vector3.up);
                // The dive direction is the horizontal line from player to spot. If the spot is
                // within 0.1 m of straight above or below the player, the player's facing is used
                // so normalizing never divides by near zero.
                _dir = flat.sqrMagnitude > 0.01f ? flat.normalized : facing * Vector3.forward;
            }

            var above = _spot + Vector3.up * Hang;
            var here = pin.transform.position;
            float now = Time.time;

            switch (_phase)
            {
                case 0: // підліт до місця
                    // Hovering starts once Steer's returned value drops below 0.8 or the body is
                    // older than 8 s, so a steer that never settles cannot stall the approach.
                    if (m.Steer(above, m.Body != null ? m.Body.Style.Top * 0.7f : 8f, true, 0f, dt, carry, 1f, false) < 0.8f
                        || (m.Body != null && m.Body.Age > 8f))
                    {
                        _phase = 1;
                        _at = now;
                        _p = here;
                        // Seeding the spring with the current position and body velocity lets the
                        // hover carry on from the flight instead of snapping to rest.
                        _v = m.Body != null ? m.Body.Vel : Vector3.zero;
                        _off = Vector3.zero;
                        _nextAim = now;
                        return;
                    }
                    m.Finish(dt, 0f);
                    return;

                case 1: // висить над водою, гойдається
                    if (now >= _nextAim)
                    {
                        // A new sway target is drawn every 0.6 to 1.4 s: up to Sway sideways and
                        // ±SwayUp vertically, which the spring then chases.
                        _nextAim = now + Random.Range(0.6f, 1.4f);
                        var r = Random.insideUnitCircle * Sway;
                        _off = new Vector3(r.x, Random.Range(-SwayUp, SwayUp), r.y);
                    }
                    Hold(above + _off, dt, Gust);
                    Fly(m, _p, _dir, 18f, dt, 2);
                    if (now - _at >= _hangFor)
                    {
                        _phase = 2;
                        _at = now;
                        _from = _p;
                    }
                    return;

                case 2: // замах
                {
                    float t = (now - _at) / Wind;
                    _p = Vector3.Lerp(_from, _from + Vector3.up * Raise, S(t));
                    Fly(m, _p, _dir, Mathf.Lerp(18f, -12f, S(t)), dt, 2);
                    if (t >= 1f)
                    {
                        _phase = 3;
                        _at = now;
                        _from = _p;
                    }
                    return;
                }

                case 3: // пірнає
                {
                    // t is squared so the fall speeds up toward the water. The pitch reaches 65°
                    // once t passes 1/1.8 ≈ 0.56, so the nose is fully down before impact. The
                    // entry point is shifted Ahead along the dive direction.
                    float t = Mathf.Clamp01((now - _at) / Fall);
                    var into = new Vector3(_spot.x, _water, _spot.z) + _dir * Ahead;
                    _p = Vector3.Lerp(_from, into, t * t);
                    Fly(m, _p, _dir, Mathf.Lerp(-12f, 65f, Mathf.Min(1f, t * 1.8f)), dt, 1);
                    if (t >= 1f)
                    {
                        _phase = 4;
                        _at = now;
                        Splash(pin, true);
                    }
                    return;
                }

                case 4: // під водою
                    // _p is not updated here, so the raven stays at the entry point for Under
                    // seconds, pitched 40° down.
                    Fly(m, _p, _dir, 40f, dt, 2);
                    if (now - _at >= Under)
                    {
                        _phase = 5;
                        _at = now;
                        _from = _p;
                        Splash(pin, false);
                    }
                    return;

                case 5: // виринає
                {
                    float t = (now - _at) / Rise;
                    _p = Vector3.Lerp(_from, above, S(t));
                    Fly(m, _p, _dir, Mathf.Lerp(40f, -15f, S(t)), dt, 2);
                    if (t >= 1f)
                    {
                        _phase = 6;
                        // The outing is told the catch is done only after surfacing, not at the
                        // splash.
                        Outing.FishDone(pin.Player, pin.Munin);
                    }
                    return;
                }

                default: // висить, поки не покличуть
                    // Nothing in this plan leaves this phase. It keeps hovering at the hover point
                    // with half the gusts.
                    Hold(above, dt, Gust * 0.5f);
                    Fly(m, _p, _dir, 5f, dt, 2);
                    return;
            }
        }

        // пружина з поривами вітру
        private void Hold(Vector3 want, float dt, float gust)
        {
            // This is a damped spring. With Spring 7 and Damp 3.2 the damping ratio is about 0.6,
            // so it overshoots slightly and sways. A 0.3 m offset gives an initial pull of 2.1
            // m/s² before gusts.
            var acc = (want - _p) * Spring - _v * Damp + Random.insideUnitSphere * gust;
            _v += acc * dt;
            _p += _v * dt;
        }

        // нахиляється в бік руху
        private void Fly(RavenMotor m, Vector3 at, Vector3 dir, float pitch, float dt, int wings)
        {
            var side = Vector3.Cross(Vector3.up, dir);
            // Sideways velocity banks the body: 0.5 m/s to the side gives -15° roll, capped at
            // ±25°. Forward velocity adds up to ±12° of pitch.
            float roll = Mathf.Clamp(-Vector3.Dot(_v, side) * 30f, -25f, 25f);
            float lean = Mathf.Clamp(Vector3.Dot(_v, dir) * 15f, -12f, 12f);
            m.Drive(at, Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(pitch + lean, 0f, roll), dt, wings);
        }

        // бризки — лише коли гравець ближче ста метрів
        private void Splash(ShoulderPin pin, bool into)
        {
            var at = new Vector3(_p.x, _water, _p.z);
            var me = Player.m_localPlayer;
            // A squared distance of 10000 is 100 m, so a local player farther away sees no
            // effects.
            if (me == null || (me.transform.position - at).sqrMagnitude > 10000f) return;
            if (into)
            {
                WorldVisit.SplashSmall(at, true, true);
                WaterFx.Ring(at, 1.6f);
                WaterFx.Ring(at, 1.2f);
                WaterFx.Spray(at, 14, 1.3f);
                return;
            }
            WaterFx.Spray(at, 8, 0.9f);
        }
    }
}
