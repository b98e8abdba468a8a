/*
 * Flies one raven model through a list of pecks and back to its owner, one frame at a time from
 * LateUpdate. Fly takes the shoulder bird, or a spawned copy when that bird is busy or missing.
 * TestHome takes only the shoulder bird. Either way the bird is taken from AnimDirector, unpinned,
 * launched through RavenMotor and registered in Flying under its owner and raven. Step then moves
 * between phase 0 (stooping at the current mark), phase 1 (a turn-out before a repeated mark) and
 * phase 2 (the return), reporting each landed peck to onImpact. Land and OnDestroy undo the
 * registration, pin, hook and trail, and call onHome once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // One strike flight: the bird leaves the shoulder, flies to each mark of the plan
    // and pecks on arrival. It banks into a turn-out when the same mark comes up again,
    // and comes home when the plan is done.
    internal class StrikeFlight : MonoBehaviour, IRavenUser
    {
        /// <summary>
        /// One table per raven, index 1 for Munin and 0 otherwise, mapping each owner to the flight
        /// in progress. A new flight overwrites the owner's entry, and Land and OnDestroy remove an
        /// entry only while it still points at their own component.
        /// </summary>
        private static readonly Dictionary<Player, StrikeFlight>[] Flying =
            { new Dictionary<Player, StrikeFlight>(), new Dictionary<Player, StrikeFlight>() };

        /// <summary>
        /// Set by Yield so that OnDestroy leaves the pin disabled and skips releasing the animator.
        /// </summary>
        private bool _yielded;
        private Player _owner;
        private bool _munin;
        /// <summary>
        /// The ordered pecks; _step indexes it and equals its Count once the plan is done.
        /// </summary>
        private List<Strike.Peck> _plan;
        /// <summary>
        /// Aim point for an empty plan. Step moves it once to a turn-out point after the dive
        /// window, and TestHome stores the start position here.
        /// </summary>
        private Vector3 _miss;
        private Action<int, Vector3> _onImpact;
        private Action _onHome;
        /// <summary>
        /// The pin is disabled for the trip and re-enabled on landing; _life is applied each
        /// LateUpdate while the pin is not placing the bird.
        /// </summary>
        private ShoulderPin _pin;
        private ShoulderLife _life;
        /// <summary>
        /// True for a spawned copy, which Land destroys whole instead of handing it back to the
        /// pin.
        /// </summary>
        private bool _clone;
        /// <summary>
        /// Set only for the real shoulder bird; Back in Land or OnDestroy undoes Unhooked.From.
        /// </summary>
        private Unhooked _hook;

        // The approach offset fades out between StoopNear + StoopSpan and StoopNear from the mark.
        internal static float StoopNear = 2.5f;
        /// <summary>
        /// Approach divides by at least 0.5, so a StoopSpan of zero or less still gives a finite
        /// fade.
        /// </summary>
        internal static float StoopSpan = 4f;

        // How long the bird has to reach a mark before it goes at the next one.
        internal static float ReachSeconds = 12f;

        /// <summary>
        /// When set, Peck writes one log line per peck or skip, and only for the local player's
        /// birds.
        /// </summary>
        internal static bool LogPecks = false;

        /// <summary>
        /// Gives the bird up at once. It runs onHome, clearing it first so it cannot run twice and
        /// logging any exception instead of throwing it. It then calls DestroyImmediate, so
        /// OnDestroy cleans up within this call with _yielded already true.
        /// </summary>
        public void Yield()
        {
            _yielded = true;
            if (_onHome != null)
            {
                Action home = _onHome;
                _onHome = null;
                try
                {
                    home();
                }
                catch (Exception e)
                {
                    if (Plugin.Instance != null)
                    {
                        Plugin.Instance.Log("Strike report failed: " + e.Message);
                    }
                }
            }
            DestroyImmediate(this);
        }

        /// <summary>
        /// Returns the flying GameObject, or null. The f != null test is Unity's destroyed-object
        /// check, so an entry whose component is gone reads as not flying.
        /// </summary>
        internal static GameObject FlyerOf(Player p, bool munin)
        {
            StrikeFlight f;
            return p != null && Flying[munin ? 1 : 0].TryGetValue(p, out f) && f != null
                ? f.gameObject : null;
        }

        /// <summary>
        /// Same lookup as FlyerOf, answering only whether a live flight is registered.
        /// </summary>
        internal static bool Out(Player p, bool munin)
        {
            if (p != null)
            {
                StrikeFlight f;
                if (Flying[munin ? 1 : 0].TryGetValue(p, out f))
                {
                    return f != null;
                }
            }
            return false;
        }

        /// <summary>
        /// Overload with no home callback.
        /// </summary>
        internal static void Fly(Player owner, bool munin, List<Strike.Peck> plan, Vector3 miss,
            Action<int, Vector3> onImpact)
        {
            Fly(owner, munin, plan, miss, onImpact, null);
        }

        /// <summary>
        /// Starts a strike. Plan order is peck order, and onImpact receives each peck's index and
        /// the point that leg started from.
        /// </summary>
        internal static void Fly(Player owner, bool munin, List<Strike.Peck> plan, Vector3 miss,
            Action<int, Vector3> onImpact, Action onHome)
        {
            if (owner == null)
            {
                return;
            }
            GameObject model = Shoulder.ModelOf(owner, munin);
            if (model != null && !AnimDirector.CanTake(model, RavenAct.Strike))
            {
                model = null; // busy: go with a stand-in
            }
            bool clone = false;
            // A copy is tried only when there is no free shoulder bird.
            if (model == null)
            {
                model = Stand_in(owner, munin);
                clone = true;
                if (model == null)
                {
                    // nothing to fly: land every peck at once
                    if (onImpact != null)
                    {
                        // With no model even for a copy, the plan is settled at once: every peck's
                        // onImpact fires at the owner's eye point, then onHome runs. An empty plan
                        // fires only onHome.
                        for (int i = 0; i < plan.Count; i++)
                        {
                            onImpact(i, owner.GetEyePoint());
                        }
                    }
                    if (onHome != null)
                    {
                        onHome();
                    }
                    return;
                }
            }
            // Destroyed immediately so the old flight's OnDestroy, which re-enables the pin and
            // releases the animator, runs before this flight disables the pin and takes the bird,
            // not after.
            StrikeFlight old = model.GetComponent<StrikeFlight>();
            if (old != null)
            {
                DestroyImmediate(old);
            }
            StrikeFlight f = model.AddComponent<StrikeFlight>();
            f._owner = owner;
            f._munin = munin;
            f._plan = plan;
            f._miss = miss;
            f._onImpact = onImpact;
            f._onHome = onHome;
            f._clone = clone;
            f._pin = model.GetComponent<ShoulderPin>();
            f._life = model.GetComponent<ShoulderLife>();
            f._motor = RavenMotor.Of(model, munin, owner);
            AnimDirector.Take(model, RavenAct.Strike, f, clone ? "strike, a stand-in" : "strike");
            if (f._pin != null)
            {
                f._pin.enabled = false;
            }
            if (!clone)
            {
                f._hook = Unhooked.From(model.transform); // off the shoulder for the trip
            }
            f._born = Time.time;
            // Only an empty plan gets a dive time, 0.45 s after launch. With marks it stays 0, and
            // Step's dive branches never run because they require an empty plan.
            f._missDiveAt = plan.Count == 0 ? f._born + 0.45f : 0f;
            // Records the launch spot as the first leg's origin; it must run before Target, which
            // reads _phase and _step.
            f.Begin(0, 0);
            Vector3 toward = f.Target() - model.transform.position;
            // Within 0.1 m of the target (squared length 0.01) there is no usable direction, so
            // the owner's facing is used.
            Vector3 dir = toward.sqrMagnitude > 0.01f ? toward.normalized : owner.transform.forward;
            // Launch velocity is 3 along the aim plus 2.5 up; aimed level, this is about 3.9 m/s,
            // rising.
            f._motor.Launch(dir * 3f + Vector3.up * 2.5f, "удар", 0.7f);
            f._body = f._motor.Body;
            // Registered only after the motor and body are set, overwriting any earlier entry for
            // this owner.
            Flying[munin ? 1 : 0][owner] = f;
            // The trail is made for the local player's birds, and for other owners only when
            // Shadow.Flagged is false.
            if (owner == Player.m_localPlayer || !Shadow.Flagged(owner))
            {
                f._trail = Feathers.Trail(model.transform, munin);
            }
            RavenFx.Play("sfx_raven_flap", model.transform.position, Quaternion.identity);
        }

        /// <summary>
        /// Sends the shoulder bird straight home from a given point, with no pecks or callbacks. It
        /// returns false and changes nothing when there is no bird, the bird already carries a
        /// flight, or AnimDirector won't hand it over.
        /// </summary>
        internal static bool TestHome(Player owner, bool munin, Vector3 from)
        {
            if (owner == null)
            {
                return false;
            }
            GameObject model = Shoulder.ModelOf(owner, munin);
            if (model == null || model.GetComponent<StrikeFlight>() != null
                || !AnimDirector.CanTake(model, RavenAct.Strike))
            {
                return false;
            }
            StrikeFlight f = model.AddComponent<StrikeFlight>();
            f._owner = owner;
            f._munin = munin;
            f._plan = new List<Strike.Peck>();
            f._miss = from;
            f._pin = model.GetComponent<ShoulderPin>();
            f._life = model.GetComponent<ShoulderLife>();
            f._motor = RavenMotor.Of(model, munin, owner);
            bool mid = f._motor.Airborne;
            AnimDirector.Take(model, RavenAct.Strike, f, "test landing");
            if (f._pin != null)
            {
                f._pin.enabled = false;
            }
            f._hook = Unhooked.From(model.transform);
            f._born = Time.time;
            // A bird already in the air keeps its position; only a seated one is moved to the
            // start point.
            if (!mid)
            {
                model.transform.position = from;
            }
            Vector3 toward = owner.GetEyePoint() - from;
            // Home-bound launch at 4 m/s toward the owner's eyes, or along world forward if the
            // two points coincide.
            if (f._motor.Launch((toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward) * 4f,
                    "додому", 1f))
            {
                f._motor.Body.Airborne(); // a seated bird's wings restart
            }
            f._body = f._motor.Body;
            // Phase 2 from the start, so Target always returns Home and the empty plan never
            // triggers the dive.
            f.Begin(0, 2);
            Flying[munin ? 1 : 0][owner] = f;
            return true;
        }

        // No shoulder bird to take: a copy of the template's visual, set beside the
        // owner's eyes and flown the same way.
        private static GameObject Stand_in(Player owner, bool munin)
        {
            Raven t = Shoulder.Template(munin);
            if (t == null || t.m_visual == null)
            {
                return null;
            }
            // Placed at eye height, 0.3 m to the owner's right for Hugin and to the left for
            // Munin.
            GameObject v = Instantiate(t.m_visual, owner.GetEyePoint()
                + owner.transform.right * (munin ? -0.3f : 0.3f), owner.transform.rotation);
            v.SetActive(true);
            AppearMute.Quiet(v);
            // Every collider, inactive ones included, is removed; Destroy takes them away at the
            // end of the frame.
            foreach (Collider c in v.GetComponentsInChildren<Collider>(true))
            {
                Destroy(c);
            }
            Shared.RemoveExclamation(t, v);
            // Scale is the template's world scale times Shoulder.Scale times the size for the worn
            // level, counted as at least 1.
            v.transform.localScale = t.m_visual.transform.lossyScale * Shoulder.Scale * Shoulder.SizeFor(Mathf.Max(1, Trust.LevelWorn(munin)));
            Shoulder.Perch(v.GetComponentInChildren<Animator>());
            ShoulderLife li = v.AddComponent<ShoulderLife>();
            // Fly picks this ShoulderLife up as _life, and LateUpdate applies it each frame
            // because a copy has no pin.
            li.Init(owner, munin, Mathf.Max(1, Trust.LevelWorn(munin)));
            return v;
        }

        private int _step;
        private int _phase; // 0 stooping onto the path, 1 banking into a turn-out, 2 back home
        private Vector3 _from;
        /// <summary>
        /// Start time of the current leg; the turn-out limit, ReachSeconds, the 15 s aimless limit
        /// and the homing speed all measure from it.
        /// </summary>
        private float _t0;
        /// <summary>
        /// Launch time; the 90 s cap and the first peck's logged interval count from it.
        /// </summary>
        private float _born;
        private float _missDiveAt;
        /// <summary>
        /// End of the 2 s dive window, or 0 until the window opens.
        /// </summary>
        private float _missDiveUntil;
        private bool _missTurnoutSet;
        private RavenMotor _motor;
        private FlightBody _body;

        private ParticleSystem _trail;

        /// <summary>
        /// Turn-out point relative to the mark, set by Impact: up by ReUp and back against the
        /// flight by ReBack.
        /// </summary>
        private Vector3 _reOffset;
        private float _lastPeck;
        private float _lastNear = float.MaxValue; // the nearest yet over the live run, per start

        /// <summary>
        /// Starts a leg. It takes the current position as the leg's origin and resets the
        /// closest-approach record and the leg timer, which the pass-by test and every timeout rely
        /// on.
        /// </summary>
        private void Begin(int step, int phase)
        {
            _step = step;
            _phase = phase;
            _from = transform.position;
            _lastNear = float.MaxValue;
            _t0 = Time.time;
        }

        private Character Current()
        {
            // Null once _step reaches Count, that is, in the home phase after the last peck.
            return _step < _plan.Count ? _plan[_step].Target : null;
        }

        private Vector3 Home()
        {
            // The seat is 0.1 m above the pin's bone. Without a pin bone it is the owner's eyes,
            // and without an owner, wherever the bird already is.
            if (_pin != null && _pin.Bone != null)
            {
                return _pin.Bone.position + Vector3.up * 0.1f;
            }
            return _owner != null ? _owner.GetEyePoint() : transform.position;
        }

        /// <summary>
        /// Picks the aim point by phase: home in phase 2, _miss for an empty plan, the mark plus
        /// _reOffset in a turn-out, and otherwise the mark's centre plus the approach offset. A
        /// null mark gives the bird's own position.
        /// </summary>
        private Vector3 Target()
        {
            if (_phase == 2)
            {
                return Home();
            }
            if (_plan.Count == 0)
            {
                return _miss; // the aimless dive
            }
            Character c = Current();
            Vector3 at = c != null ? c.GetCenterPoint() : transform.position;
            if (_phase == 1)
            {
                return at + _reOffset;
            }
            return c != null ? at + Approach(at) : at;
        }

        // An offset above the mark and to the outboard side, fading to none
        // within StoopNear of it.
        private Vector3 Approach(Vector3 aim)
        {
            FlightCharacter ch = _motor.Char();
            if (ch.StoopUp <= 0.01f && ch.ArcSide <= 0.01f)
            {
                return Vector3.zero;
            }
            Vector3 toPos = aim - transform.position;
            // u runs from 0 at StoopNear to 1 at StoopNear + StoopSpan; with the defaults it is
            // 0.5 at 4.5 m and 1 from 6.5 m out.
            float u = Mathf.Clamp01((toPos.magnitude - StoopNear) / Mathf.Max(0.5f, StoopSpan));
            if (u <= 0f)
            {
                return Vector3.zero;
            }
            // Smoothstep of u: at u = 0.5 the weight is 0.5 × 0.5 × 2 = 0.5, and the curve eases
            // flat at both ends.
            float w = u * u * (3f - 2f * u);
            Vector3 flat = Vector3.ProjectOnPlane(toPos, Vector3.up);
            // In Unity's left-handed axes, Cross(up, heading) points right of the flat heading.
            // Hugin swings out to the right of its line and Munin, flipped, to the left. Straight
            // above or below the mark there is no side.
            Vector3 side = flat.sqrMagnitude > 0.01f
                ? Vector3.Cross(Vector3.up, flat.normalized) * (_munin ? -1f : 1f)
                : Vector3.zero;
            return Vector3.up * (ch.StoopUp * w) + side * (ch.ArcSide * w);
        }

        /// <summary>
        /// One frame of the flight. The motor's Finish runs only at the end of a phase 0 or 1 frame
        /// that keeps its mark. Phase 2 and every jump to the next mark return before it.
        /// </summary>
        private void Step()
        {
            float dt = Time.deltaTime;
            // Whatever the phase, the flight lands when the owner is gone or dead, or 90 s after
            // launch.
            if (_owner == null || _owner.IsDead() || Time.time - _born > 90f)
            {
                Land();
                return;
            }
            // For an empty plan, 0.45 s after launch the motor switches to the dive plan for 2 s.
            // The next branch restores the launch plan only if nothing else changed the plan in
            // between.
            if (_phase == 0 && _plan.Count == 0 && _missDiveUntil <= 0f && Time.time >= _missDiveAt)
            {
                _missDiveUntil = Time.time + 2f;
                _motor.SetPlan("пікірування");
            }
            else if (_phase == 0 && _plan.Count == 0 && _missDiveUntil > 0f
                && Time.time >= _missDiveUntil && _motor.Plan == "пікірування")
            {
                _motor.SetPlan("удар");
            }
            if (_phase == 0 && _plan.Count > 0 && (Current() == null || Current().IsDead()))
            {
                Next(); // already down: next mark
                return;
            }
            Vector3 target = Target();
            float distTo = Vector3.Distance(transform.position, target);
            // Home returns true once the bird is seated, and only then does Land run. The homing
            // speed comes from the body, given the return speed, the owner's velocity and the time
            // since the leg began.
            if (_phase == 2)
            {
                Vector3 ownerVel = _owner.GetVelocity();
                if (_motor.Home(target, _owner, _body.HomeSpeed(Strike.ReturnSpeed, ownerVel,
                        Time.time - _t0), dt, true, _born, false, Vector3.zero))
                {
                    if (ShoulderLife.LogLandings && ReferenceEquals(_owner, Player.m_localPlayer)
                        && Plugin.Instance != null)
                    {
                        Plugin.Instance.Log("Landing (strike): facing "
                            + Mathf.RoundToInt(_body.YawOff(_owner.transform.forward))
                            + "° off the owner's way, "
                            + Mathf.RoundToInt(Vector3.Distance(transform.position, target) * 100f)
                            + " cm from the seat, speed " + _body.Speed.ToString("0.0"));
                    }
                    Land();
                }
                return;
            }
            if (_phase == 1)
            {
                if (Current() == null || Current().IsDead())
                {
                    Next();
                    return;
                }
                // The turn speed is 6 scaled by TurnCap/175, held to 0.75..1.3. TurnCap 175 gives
                // 6; anything at or below 131.25 gives 4.5.
                float reTurn = 6f * Mathf.Clamp(_motor.Char().TurnCap / 175f, 0.75f, 1.3f);
                float d = _motor.Steer(target, reTurn, true, 2f, dt, Vector3.zero, 1f, true);
                // The turn-out ends when Steer's result drops under 0.5 or time runs out, and the
                // same mark is then stooped at again. The limit is the largest of 0.6 s, 2.5
                // series gaps, and the offset length over the turn speed plus 0.4 s; a 3 m offset
                // at speed 6 gives 0.9 s.
                if (d < 0.5f || Time.time - _t0 > Mathf.Max(0.6f, Strike.SeriesGap * 2.5f, _reOffset.magnitude / reTurn + 0.4f))
                {
                    Begin(_step, 0);
                }
            }
            else
            {
                float stoopSpeed = Strike.Speed * 1.1f; // the stoop: a touch faster than the cruise
                if (_plan.Count > 0 && distTo < 4f)
                {
                    // Within 4 m of a real mark the speed eases toward 6 at contact; with a stoop
                    // speed of 16 it is 11 at 2 m.
                    stoopSpeed = Mathf.Lerp(6f, stoopSpeed, distTo / 4f);
                }
                bool aimless = _plan.Count == 0;
                // True once the 2 s dive window has ended; from then on the aimless flight heads
                // for its turn-out point.
                bool diving = aimless && _missDiveUntil > 0f && Time.time >= _missDiveUntil;
                if (diving && !_missTurnoutSet)
                {
                    // Runs once. The new _miss is 4 m ahead along the flat heading (toward the old
                    // _miss when barely moving), 0.5 m up, and no lower than MissClear above
                    // Strike.Floor there. Target and distance are then recomputed for this frame.
                    Vector3 fly = Vector3.ProjectOnPlane(_body.Vel, Vector3.up);
                    if (fly.sqrMagnitude < 0.01f)
                    {
                        fly = Vector3.ProjectOnPlane(_miss - transform.position, Vector3.up);
                    }
                    if (fly.sqrMagnitude > 0.01f)
                    {
                        _miss = transform.position + fly.normalized * 4f + Vector3.up * 0.5f;
                        _miss.y = Mathf.Max(_miss.y, Strike.Floor(_miss) + Strike.MissClear);
                        _lastNear = float.MaxValue;
                    }
                    _missTurnoutSet = true;
                    target = Target();
                    distTo = Vector3.Distance(transform.position, target);
                }
                // Steering softness is 0.3, except within 6 m of a real mark, where the flight
                // character's StrikeSharp is used.
                float soften = aimless ? 0.3f
                    : distTo < 6f ? _motor.Char().StrikeSharp : 0.3f;
                // The target is nudged by the body's Wave; the last factor fades from 1 at 7 m to
                // 0 at 3 m, and is 0.5 at 5 m.
                float near = _motor.Steer(target + _body.Wave(distTo, _born), stoopSpeed, false, soften, dt, Vector3.zero,
                    Mathf.Clamp01((distTo - 3f) / 4f), true);
                // A pass-by means being inside 2 m and more than 5 cm farther than the closest so
                // far this leg. A bird that overshoots without getting inside Contact still counts
                // as having arrived.
                bool passed = near < 2f && near > _lastNear + 0.05f;
                _lastNear = Mathf.Min(_lastNear, near);
                if (aimless)
                {
                    // The aimless flight turns home within 1.5 m of its turn-out point, on a
                    // pass-by, or after 15 s in the leg.
                    if (diving && (near < 1.5f || passed || Time.time - _t0 > 15f))
                    {
                        Begin(_plan.Count, 2);
                    }
                }
                else if (near < Contact() || passed)
                {
                    // A real mark is struck inside Contact or on a pass-by.
                    Impact();
                }
                else if (Time.time - _t0 > ReachSeconds)
                {
                    // After ReachSeconds in one leg the peck is dropped without onImpact or
                    // effects.
                    Skip();
                }
            }
            if (this == null)
            {
                return; // destroyed meanwhile
            }
            _motor.Finish(dt, 0f);
        }

        // How close the bird has to get before the peck counts: at a small mark the
        // beak is nearer the middle than the skin.
        private float Contact()
        {
            Character c = Current();
            // 0.8 m plus 70% of the mark's radius, with that share capped at 2 m. Radius 0.5 gives
            // 1.15, radius 4 gives 2.8, and no mark gives 0.8.
            return 0.8f + (c != null ? Mathf.Min(c.GetRadius() * 0.7f, 2f) : 0f);
        }

        /// <summary>
        /// Lands the current peck: sets the turn-out offset from the flat heading, logs, plays the
        /// call and the wing flap, and reports to onImpact with exceptions logged. It then pushes
        /// the body away and moves to the next mark.
        /// </summary>
        private void Impact()
        {
            Character c = Current();
            FlightCharacter fl = _motor.Char();
            Vector3 fly = Vector3.ProjectOnPlane(_body.Vel, Vector3.up);
            _reOffset = Vector3.up * fl.ReUp
                - (fly.sqrMagnitude > 0.01f ? fly.normalized : Vector3.zero) * fl.ReBack;
            Vector3 at = c != null ? c.GetCenterPoint() : transform.position;
            Peck("blow", c, at);
            Raven t = Shoulder.Template(_munin);
            if (t != null && t.m_despawnEffect != null)
            {
                t.m_despawnEffect.Create(at, Quaternion.identity, null, 0.35f, -1, default(ZDOID)); // the puff at the mark
            }
            RavenFx.Play("sfx_raven_kaw", at, Quaternion.identity);
            if (_life != null)
            {
                _life.Flap(0.35f);
            }
            if (_onImpact != null)
            {
                try
                {
                    // Receives the peck's index and _from, the point this leg started from.
                    _onImpact(_step, _from);
                }
                catch (Exception e)
                {
                    if (Plugin.Instance != null)
                    {
                        Plugin.Instance.Log("Strike blow failed: " + e.Message);
                    }
                }
            }
            // Decided before Next moves on. A repeated mark, or no further mark, bounces back and
            // up; a different mark keeps 75% of the velocity plus 1.5 upward.
            Character next = NextTarget();
            if (next == null || next == c)
            {
                _body.Bounce(fl.BounceBack, fl.BounceUp); // no other mark: away and up
            }
            else
            {
                _body.Kick(_body.Vel * 0.75f + Vector3.up * 1.5f);
            }
            Next();
        }

        /// <summary>
        /// Moves on silently; only the optional log records the skip.
        /// </summary>
        private void Skip()
        {
            Peck("skipped, not reached", Current(), transform.position);
            Next();
        }

        private void Peck(string what, Character c, Vector3 at)
        {
            if (!LogPecks || Plugin.Instance == null || !ReferenceEquals(_owner, Player.m_localPlayer))
            {
                return;
            }
            // Seconds since the previous logged peck, or since launch for the first one.
            float since = _lastPeck > 0f ? Time.time - _lastPeck : Time.time - _born;
            _lastPeck = Time.time;
            Plugin.Instance.Log("Strike " + (_munin ? "Munin" : "Hugin") + " peck " + (_step + 1) + "/" + _plan.Count
                + " " + what + ": " + (c != null ? Utils.GetPrefabName(c.gameObject) : "-")
                + (_step < _plan.Count && _plan[_step].Crit ? " crit" : "") + ", "
                + since.ToString("0.00") + " s after the last, "
                + Vector3.Distance(transform.position, at).ToString("0.0") + " m off, speed "
                + _body.Speed.ToString("0.0"));
        }

        // The next peck's target that is not already down, skipping the dead ones as it goes.
        private int NextIndex()
        {
            // Returns Count when no living mark is left.
            int s = _step + 1;
            while (s < _plan.Count && (_plan[s].Target == null || _plan[s].Target.IsDead()))
            {
                s++;
            }
            return s;
        }

        private Character NextTarget()
        {
            int s = NextIndex();
            return s < _plan.Count ? _plan[s].Target : null;
        }

        /// <summary>
        /// Moves to the next living mark, or to phase 2 with _step at Count when none remains.
        /// </summary>
        private void Next()
        {
            int step = NextIndex();
            if (step >= _plan.Count)
            {
                _step = _plan.Count;
                Begin(_plan.Count, 2);
                return;
            }
            // Compared before _step changes, so Current() is still the mark just pecked. A repeat
            // of a living mark goes through a phase 1 turn-out first.
            bool sameSpot = _plan[step].Target == Current() && Current() != null && !Current().IsDead();
            _step = step;
            Begin(step, sameSpot ? 1 : 0); // the same mark again: bank into a turn-out first
        }

        /// <summary>
        /// Ends the flight normally. The registry entry is removed and onHome runs before the
        /// animator is released and the bird is destroyed or handed back.
        /// </summary>
        private void Land()
        {
            if (ReferenceEquals(_owner, Player.m_localPlayer))
            {
                // Clears the local player's flight note with the same arguments OnDestroy uses.
                RavenFlight.Note(_munin, -1f, 0f, false);
            }
            StrikeFlight f;
            if (Flying[_munin ? 1 : 0].TryGetValue(_owner, out f) && ReferenceEquals(f, this))
            {
                Flying[_munin ? 1 : 0].Remove(_owner);
            }
            if (_onHome != null)
            {
                Action home = _onHome;
                _onHome = null;
                try
                {
                    home();
                }
                catch (Exception e)
                {
                    if (Plugin.Instance != null)
                    {
                        Plugin.Instance.Log("Strike report failed: " + e.Message);
                    }
                }
            }
            AnimDirector.Release(gameObject, this);
            Feathers.EndTrail(_trail);
            _trail = null;
            // A copy is destroyed whole; OnDestroy still runs for this component.
            if (_clone)
            {
                Destroy(gameObject);
                return;
            }
            if (_pin != null)
            {
                // The hook is undone first, then the pin takes the bird back from the position and
                // rotation it ended with.
                Vector3 at = transform.position;
                if (_hook != null)
                {
                    _hook.Back();
                    _hook = null;
                }
                _pin.enabled = true;
                _pin.ComeBack(at, transform.rotation);
            }
            // OnDestroy then runs as well and finds the registry entry, hook and trail already
            // cleared.
            Destroy(this);
        }

        // After the animator's pass.
        private void LateUpdate()
        {
            // Step may have destroyed this component immediately, so _life is applied only if it
            // survives and no enabled pin is placing the bird.
            Step();
            if (this != null && _life != null && (_pin == null || !_pin.enabled))
            {
                _life.Apply();
            }
        }

        /// <summary>
        /// Runs however the flight ends: after Land, after Yield's DestroyImmediate, when Fly
        /// replaces this flight, or when the object is destroyed. It removes the registry entry if
        /// it is still ours, undoes the hook and ends the trail. It restores the pin unless this
        /// was a copy or yielded, and releases the animator unless yielded.
        /// </summary>
        private void OnDestroy()
        {
            if (_owner != null)
            {
                StrikeFlight f;
                if (Flying[_munin ? 1 : 0].TryGetValue(_owner, out f) && ReferenceEquals(f, this))
                {
                    Flying[_munin ? 1 : 0].Remove(_owner);
                }
            }
            if (_hook != null)
            {
                _hook.Back();
                _hook = null;
            }
            if (_pin != null && !_clone && !_yielded)
            {
                _pin.enabled = true;
            }
            Feathers.EndTrail(_trail);
            _trail = null;
            if (ReferenceEquals(_owner, Player.m_localPlayer))
            {
                RavenFlight.Note(_munin, -1f, 0f, false);
            }
            if (!_yielded)
            {
                AnimDirector.Release(gameObject, this);
            }
        }
    }
}
