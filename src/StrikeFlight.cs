using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using TMPro;
using Splatform;
using SoftReferenceableAssets;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace WeldaVex
{
    internal class StrikeFlight : MonoBehaviour, IRavenUser
    {
        /// <summary>
        /// Out flies at the current target. Again swings to an offset and strikes the same target
        /// once more. Home returns to the owner. Orbit circles the owner until the whirl source
        /// yields a target.
        /// </summary>
        private const int PhaseOut = 0;
        private const int PhaseAgain = 1;
        private const int PhaseHome = 2;
        private const int PhaseOrbit = 3;

        /// <summary>
        /// Index 0 holds Hugin flights and index 1 holds Munin flights, chosen by munin. An owner
        /// therefore has at most one registered flight per raven, and a newer Fly overwrites the
        /// entry.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Player, StrikeFlight>[] Flying
            = new System.Collections.Generic.Dictionary<Player, StrikeFlight>[]
              { new System.Collections.Generic.Dictionary<Player, StrikeFlight>(), new System.Collections.Generic.Dictionary<Player, StrikeFlight>() };
        /// <summary>
        /// Approach scales its arc by distance. At StoopNear or closer there is no arc, and the arc
        /// is full at StoopNear plus StoopSpan, which is 6.5 m with these values.
        /// </summary>
        internal static float StoopNear = 2.5f;
        internal static float StoopSpan = 4f;
        /// <summary>
        /// Time budget for one outbound leg before the peck is skipped. It is divided by the body
        /// pace, floored at 0.5, so a pace of 2 gives 6 s.
        /// </summary>
        internal static float ReachSeconds = 12f;
        internal static bool LogPecks = false;
        /// <summary>
        /// While whirling, an outbound target farther than this from the owner is dropped.
        /// </summary>
        internal static float WhirlLeash = 13f;
        /// <summary>
        /// Orbit radius and height above the owner's feet; OrbitTurn is radians per second before
        /// pace.
        /// </summary>
        internal static float OrbitR = 2.6f;
        internal static float OrbitUp = 2.2f;
        internal static float OrbitTurn = 1.6f;
        /// <summary>
        /// Retargets caps the replacement targets per flight; RetargetReach is the farthest a
        /// replacement may be from the raven.
        /// </summary>
        internal static int Retargets = 3;
        internal static float RetargetReach = 15f;

        /// <summary>
        /// Set by Yield so that OnDestroy leaves the pin and the animation claim to the new user.
        /// </summary>
        private bool _yielded;
        private Player _owner;
        private bool _munin;
        private List<Strike.Peck> _plan;
        private Vector3 _miss;
        private Action<int, Vector3> _onImpact;
        private Action _onHome;
        private ShoulderPin _pin;
        private ShoulderLife _life;
        private bool _clone;
        private Unhooked _hook;
        private int _step;
        private int _phase;
        /// <summary>
        /// Set by Begin to the position at the start of the current leg; it is passed to the impact
        /// callback.
        /// </summary>
        private Vector3 _from;
        private float _t0;
        private float _born;
        /// <summary>
        /// For an empty plan, these hold the time the dive starts and the time it ends and the
        /// turn-out begins.
        /// </summary>
        private float _missDiveAt;
        private float _missDiveUntil;
        private bool _missTurnoutSet;
        private RavenMotor _motor;
        private FlightBody _body;
        private ParticleSystem _trail;
        /// <summary>
        /// Point relative to the target's centre that the Again phase steers to; Impact computes
        /// it.
        /// </summary>
        private Vector3 _reOffset;
        private Func<Character, Strike.Peck> _repick;
        private int _retargets;
        private Func<Character> _whirl;
        private float _orbitA;
        private float _nextLook;
        private bool _whistled;
        private float _lastPeck;
        /// <summary>
        /// Smallest distance left seen on this leg; Begin resets it, and pass detection compares
        /// against it.
        /// </summary>
        private float _lastNear = float.MaxValue;
        /// <summary>
        /// Characters this flight has hit. They are never retargeted, and a dead struck target does
        /// not count as lost.
        /// </summary>
        private readonly HashSet<Character> _struck = new HashSet<Character>();
        private float _pace = 1f;

        /// <summary>
        /// Another user is taking the model, so this marks the flight yielded, reports home and
        /// removes the component at once.
        /// </summary>
        public void Yield()
        {
            _yielded = true;
            ReportHome();
            DestroyImmediate(this);
        }

        /// <summary>
        /// Starts an orbiting flight with an empty plan, aimed above the owner's eyes. If Fly finds
        /// no model and registers nothing, the lookup fails and this returns false. The orbit angle
        /// starts at the raven's current bearing around the owner, so circling begins where the
        /// bird is.
        /// </summary>
        internal static bool Whirl(Player owner, bool munin, Func<Character> next, Func<Character, Strike.Peck> pick, Action<int, Vector3> onImpact, float pace)
        {
            if (owner == null)
                return false;
            Fly(owner, munin, new List<Strike.Peck>(), owner.GetEyePoint() + Vector3.up * OrbitUp, onImpact, null, pick);
            StrikeFlight flight;
            if (!Flying[munin ? 1 : 0].TryGetValue(owner, out flight) || flight == null)
                return false;
            flight._whirl = next;
            flight._pace = pace;
            flight._missDiveAt = 0f;
            flight._orbitA = Mathf.Atan2(flight.transform.position.z - owner.transform.position.z,
                                         flight.transform.position.x - owner.transform.position.x);
            flight.Begin(0, PhaseOrbit);
            return true;
        }

        /// <summary>
        /// Returns peck k of the active flight, or null when there is no flight or k is outside the
        /// plan.
        /// </summary>
        internal static Strike.Peck PeckOf(Player owner, bool munin, int k)
        {
            StrikeFlight flight;
            if (owner == null || !Flying[munin ? 1 : 0].TryGetValue(owner, out flight) || flight == null || k < 0 || k >= flight._plan.Count)
                return null;
            return flight._plan[k];
        }

        internal static bool Whirling(Player owner, bool munin)
        {
            StrikeFlight flight;
            return owner != null && Flying[munin ? 1 : 0].TryGetValue(owner, out flight) && flight != null && flight._whirl != null;
        }

        /// <summary>
        /// Stops the whirl. Unless the raven is already homing, it skips any queued pecks by moving
        /// the step past the end and heads home.
        /// </summary>
        internal static void WhirlEnd(Player owner, bool munin)
        {
            StrikeFlight flight;
            if (owner == null || !Flying[munin ? 1 : 0].TryGetValue(owner, out flight) || flight == null || flight._whirl == null)
                return;
            flight._whirl = null;
            if (flight._phase != PhaseHome)
            {
                flight._step = flight._plan.Count;
                flight.Begin(flight._plan.Count, PhaseHome);
            }
        }

        /// <summary>
        /// Every 0.2 s this asks the whirl source for a target. A found target becomes a new peck
        /// through _repick and starts an outbound leg at once. Otherwise the angle advances, in the
        /// opposite direction for Munin, and the raven steers to that point on the circle, 0.5 m
        /// higher for Munin. For example, OrbitTurn 1.6, pace 1 and dt 0.02 give 0.032 rad per
        /// frame.
        /// </summary>
        private void Orbit(float dt)
        {
            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + 0.2f;
                Character found = _whirl();
                if (found != null && _repick != null)
                {
                    _plan.Add(_repick(found));
                    Begin(_plan.Count - 1, PhaseOut);
                    _motor.Finish(dt, 0f);
                    return;
                }
            }
            _orbitA += dt * OrbitTurn * _pace * (_munin ? -1f : 1f);
            Vector3 spot = _owner.transform.position + Vector3.up * (OrbitUp + (_munin ? 0.5f : 0f))
                         + new Vector3(Mathf.Cos(_orbitA), 0f, Mathf.Sin(_orbitA)) * OrbitR;
            _motor.Steer(spot, Strike.Speed * 0.8f * _pace, false, 0.3f, dt, Vector3.zero, 1f, true);
            _motor.Finish(dt, 0f);
        }

        internal static GameObject FlyerOf(Player p, bool munin)
        {
            StrikeFlight flight;
            if (p == null || !Flying[munin ? 1 : 0].TryGetValue(p, out flight) || flight == null)
                return null;
            return flight.gameObject;
        }

        internal static bool Out(Player p, bool munin)
        {
            StrikeFlight flight;
            return p != null && Flying[munin ? 1 : 0].TryGetValue(p, out flight) && flight != null;
        }

        /// <summary>
        /// Same as the full overload, with no home callback and no repick.
        /// </summary>
        internal static void Fly(Player owner, bool munin, List<Strike.Peck> plan, Vector3 miss, Action<int, Vector3> onImpact)
        {
            Fly(owner, munin, plan, miss, onImpact, null, null);
        }

        internal static void Fly(Player owner, bool munin, List<Strike.Peck> plan, Vector3 miss, Action<int, Vector3> onImpact, Action onHome, Func<Character, Strike.Peck> repick = null)
        {
            if (owner == null)
                return;
            GameObject model = Shoulder.ModelOf(owner, munin);
            if (model != null && !AnimDirector.CanTake(model, RavenAct.Strike))
                model = null;
            bool standIn = false;
            if (model == null)
            {
                model = StandIn(owner, munin);
                standIn = true;
                if (model == null)
                {
                    if (onImpact != null)
                    {
                        for (int i = 0; i < plan.Count; i++)
                            onImpact(i, owner.GetEyePoint());
                    }
                    if (onHome != null)
                        onHome();
                    return;
                }
            }
            StrikeFlight old = model.GetComponent<StrikeFlight>();
            if (old != null)
                DestroyImmediate(old);
            StrikeFlight flight = model.AddComponent<StrikeFlight>();
            flight._owner = owner;
            flight._munin = munin;
            flight._plan = plan;
            flight._miss = miss;
            flight._onImpact = onImpact;
            flight._onHome = onHome;
            flight._clone = standIn;
            flight._repick = repick;
            flight._pin = model.GetComponent<ShoulderPin>();
            flight._life = model.GetComponent<ShoulderLife>();
            flight._motor = RavenMotor.Of(model, munin, owner);
            AnimDirector.Take(model, RavenAct.Strike, flight, standIn ? "strike, a stand-in" : "strike");
            if (flight._pin != null)
                flight._pin.enabled = false;
            if (!standIn)
                flight._hook = Unhooked.From(model.transform);
            flight._born = Time.time;
            // With an empty plan the dive starts 0.45 s after launch; zero turns the dive timer
            // off.
            flight._missDiveAt = plan.Count == 0 ? flight._born + 0.45f : 0f;
            flight.Begin(0, PhaseOut);
            // Launch velocity is 3 toward the first target plus 2.5 upward. The owner's forward is
            // used when the target is within 0.1 m.
            Vector3 toward = flight.Target() - model.transform.position;
            Vector3 heading = toward.sqrMagnitude > 0.01f ? toward.normalized : owner.transform.forward;
            flight._motor.Launch(heading * 3f + Vector3.up * 2.5f, "удар", 0.7f);
            flight._body = flight._motor.Body;
            Flying[munin ? 1 : 0][owner] = flight;
            // The trail is shown only for the local player or for owners that Shadow has not
            // flagged.
            if (owner == Player.m_localPlayer || !Shadow.Flagged(owner))
                flight._trail = Feathers.Trail(model.transform, munin);
            RavenFx.Play("sfx_raven_flap", model.transform.position, Quaternion.identity);
        }

        /// <summary>
        /// Starts a home-only flight from a given point, with no plan and no callbacks. It refuses
        /// when the model is missing, is already flying, or cannot take a strike. A grounded model
        /// is moved to the point first; the body is marked airborne when Launch returns true.
        /// </summary>
        internal static bool TestHome(Player owner, bool munin, Vector3 from)
        {
            if (owner == null)
                return false;
            GameObject model = Shoulder.ModelOf(owner, munin);
            if (model == null || model.GetComponent<StrikeFlight>() != null || !AnimDirector.CanTake(model, RavenAct.Strike))
                return false;
            StrikeFlight flight = model.AddComponent<StrikeFlight>();
            flight._owner = owner;
            flight._munin = munin;
            flight._plan = new List<Strike.Peck>();
            flight._miss = from;
            flight._pin = model.GetComponent<ShoulderPin>();
            flight._life = model.GetComponent<ShoulderLife>();
            flight._motor = RavenMotor.Of(model, munin, owner);
            bool airborne = flight._motor.Airborne;
            AnimDirector.Take(model, RavenAct.Strike, flight, "test landing");
            if (flight._pin != null)
                flight._pin.enabled = false;
            flight._hook = Unhooked.From(model.transform);
            flight._born = Time.time;
            if (!airborne)
                model.transform.position = from;
            Vector3 toEye = owner.GetEyePoint() - from;
            if (flight._motor.Launch((toEye.sqrMagnitude > 0.01f ? toEye.normalized : Vector3.forward) * 4f, "додому", 1f))
                flight._motor.Body.Airborne();
            flight._body = flight._motor.Body;
            flight.Begin(0, PhaseHome);
            Flying[munin ? 1 : 0][owner] = flight;
            return true;
        }

        /// <summary>
        /// Builds a temporary raven from the template's visual, 0.3 m to the right of the eye point
        /// for Hugin and to the left for Munin. Its colliders are removed. It is scaled by the
        /// template scale, the shoulder scale and the size for the worn trust level (at least 1),
        /// then given shoulder life and the owner's gear. It returns null when there is no template
        /// or visual.
        /// </summary>
        internal static GameObject StandIn(Player owner, bool munin)
        {
            Raven template = Shoulder.Template(munin);
            if (template == null || template.m_visual == null)
                return null;
            GameObject bird = Instantiate(template.m_visual,
                owner.GetEyePoint() + owner.transform.right * (munin ? -0.3f : 0.3f), owner.transform.rotation);
            bird.SetActive(true);
            AppearMute.Quiet(bird);
            foreach (Collider collider in bird.GetComponentsInChildren<Collider>(true))
                Destroy(collider);
            Shared.RemoveExclamation(template, bird);
            bird.transform.localScale = template.m_visual.transform.lossyScale * Shoulder.Scale * Shoulder.SizeFor(Mathf.Max(1, Trust.LevelWorn(munin)));
            Shoulder.Perch(bird.GetComponentInChildren<Animator>());
            ShoulderLife life = bird.AddComponent<ShoulderLife>();
            life.Init(owner, munin, Mathf.Max(1, Trust.LevelWorn(munin)));
            RavenWear.Dress(bird, munin, RavenWear.OnPlayer(owner, munin));
            return bird;
        }

        /// <summary>
        /// Every phase change goes through here, so the leg timer, the pass detection and the
        /// whistle all restart together.
        /// </summary>
        private void Begin(int step, int phase)
        {
            _step = step;
            _phase = phase;
            _whistled = false;
            _from = transform.position;
            _lastNear = float.MaxValue;
            _t0 = Time.time;
        }

        private Character Current()
        {
            if (_step >= _plan.Count)
                return null;
            return _plan[_step].Target;
        }

        /// <summary>
        /// Aims 0.1 m above the pin bone, or else the owner's eyes. With no owner it returns the
        /// raven's own position, which gives a distance of zero.
        /// </summary>
        private Vector3 Home()
        {
            if (_pin != null && _pin.Bone != null)
                return _pin.Bone.position + Vector3.up * 0.1f;
            if (_owner == null)
                return transform.position;
            return _owner.GetEyePoint();
        }

        /// <summary>
        /// The order is: home point, then the miss point for an empty plan, then the target centre.
        /// Again adds the re-strike offset and Out adds the approach arc. With no live target, Out
        /// aims at the raven's own position.
        /// </summary>
        private Vector3 Target()
        {
            if (_phase == PhaseHome)
                return Home();
            if (_plan.Count == 0)
                return _miss;
            Character current = Current();
            Vector3 aim = current != null ? Body.Center(current) : transform.position;
            if (_phase == PhaseAgain)
                return aim + _reOffset;
            if (current == null)
                return aim;
            return aim + Approach(aim);
        }

        /// <summary>
        /// Adds a rise and a sideways arc that fade to nothing near the target, using a smoothstep.
        /// At 4.5 m, far = (4.5−2.5)/4 = 0.5 and smooth = 0.5, so half of StoopUp and ArcSide
        /// apply. The side direction is mirrored for Munin, so the two ravens arc to opposite
        /// sides.
        /// </summary>
        private Vector3 Approach(Vector3 aim)
        {
            FlightCharacter character = _motor.Char();
            if (character.StoopUp <= 0.01f && character.ArcSide <= 0.01f)
                return Vector3.zero;
            Vector3 toAim = aim - transform.position;
            float far = Mathf.Clamp01((toAim.magnitude - StoopNear) / Mathf.Max(0.5f, StoopSpan));
            if (far <= 0f)
                return Vector3.zero;
            float smooth = far * far * (3f - 2f * far);
            Vector3 flat = Vector3.ProjectOnPlane(toAim, Vector3.up);
            Vector3 side = flat.sqrMagnitude > 0.01f ? Vector3.Cross(Vector3.up, flat.normalized) * (_munin ? -1f : 1f) : Vector3.zero;
            return Vector3.up * (character.StoopUp * smooth) + side * (character.ArcSide * smooth);
        }

        /// <summary>
        /// The flight lands at once if the owner is gone or dead, or if a non-whirling flight is
        /// older than 90 s.
        /// </summary>
        private void Step()
        {
            float dt = Time.deltaTime;
            if (_owner == null || _owner.IsDead() || (_whirl == null && Time.time - _born > 90f))
            {
                Land();
                return;
            }
            if (_phase == PhaseOrbit)
            {
                Orbit(dt);
                return;
            }
            // While whirling, a target that ran past the leash is abandoned for the next one.
            if (_whirl != null && _phase == PhaseOut && Current() != null
                && Vector3.Distance(_owner.transform.position, Current().transform.position) > WhirlLeash)
            {
                Next();
                return;
            }
            // Whistles once per leg on closing within 6 m of a whirl target.
            if (_whirl != null && _phase == PhaseOut && !_whistled && Current() != null
                && Vector3.Distance(transform.position, Body.Center(Current())) < 6f)
            {
                _whistled = true;
                PairFx.Whistle(transform.position);
            }
            // An empty plan switches the motor to its dive plan at _missDiveAt, then back after 2
            // s.
            if (_phase == PhaseOut && _plan.Count == 0 && _missDiveUntil <= 0f && Time.time >= _missDiveAt)
            {
                _missDiveUntil = Time.time + 2f;
                _motor.SetPlan("пікірування");
            }
            else if (_phase == PhaseOut && _plan.Count == 0 && _missDiveUntil > 0f && Time.time >= _missDiveUntil && _motor.Plan == "пікірування")
            {
                _motor.SetPlan("удар");
            }
            // A dead or missing target on an outbound leg moves on without an impact.
            if (_phase == PhaseOut && _plan.Count > 0 && (Current() == null || Current().IsDead()))
            {
                Next();
                return;
            }

            Vector3 target = Target();
            float dist = Vector3.Distance(transform.position, target);

            // The flight lands when the motor reports arrival or is stuck. The home speed grows
            // with elapsed time and accounts for the owner's velocity.
            if (_phase == PhaseHome)
            {
                Vector3 ownerVel = _owner.GetVelocity();
                if (_motor.Home(target, _owner, _body.HomeSpeed(Strike.ReturnSpeed, ownerVel, Time.time - _t0), dt, true, _born, false, Vector3.zero) || _motor.Stuck)
                {
                    if (ShoulderLife.LogLandings && object.ReferenceEquals(_owner, Player.m_localPlayer) && Plugin.Instance != null)
                    {
                        Plugin.Instance.Log("Landing (strike): facing " + Mathf.RoundToInt(_body.YawOff(_owner.transform.forward))
                            + "° off the owner's way, " + Mathf.RoundToInt(Vector3.Distance(transform.position, target) * 100f)
                            + " cm from the seat, speed " + _body.Speed.ToString("0.0"));
                    }
                    Land();
                }
                return;
            }

            if (_phase == PhaseAgain)
            {
                if (Current() == null || Current().IsDead())
                {
                    Next();
                    return;
                }
                // Base speed 6 is scaled by TurnCap/175, clamped to 0.75–1.3, and by pace; TurnCap
                // 210 gives 7.2. The leg returns to Out on the same step once within 0.5 m or
                // after a timeout.
                float speed = 6f * Mathf.Clamp(_motor.Char().TurnCap / 175f, 0.75f, 1.3f) * _pace;
                float left = _motor.Steer(target, speed, true, 2f, dt, Vector3.zero, 1f, true);
                if (left < 0.5f || Time.time - _t0 > Mathf.Max(0.6f, Strike.SeriesGap * 2.5f, _reOffset.magnitude / speed + 0.4f))
                    Begin(_step, PhaseOut);
            }
            else
            {
                // Outbound speed drops toward 6×pace inside 4 m of a real target; at 2 m it is
                // halfway between the two.
                float speed = Strike.Speed * 1.1f * _pace;
                if (_plan.Count > 0 && dist < 4f)
                    speed = Mathf.Lerp(6f * _pace, speed, dist / 4f);
                bool missing = _plan.Count == 0;
                bool turningOut = missing && _missDiveUntil > 0f && Time.time >= _missDiveUntil;
                // Once the dive ends, the miss point moves 4 m ahead along horizontal travel (or
                // toward the old miss point) and 0.5 m up. It is kept at least MissClear above the
                // floor, then the target is recomputed.
                if (turningOut && !_missTurnoutSet)
                {
                    Vector3 flat = Vector3.ProjectOnPlane(_body.Vel, Vector3.up);
                    if (flat.sqrMagnitude < 0.01f)
                        flat = Vector3.ProjectOnPlane(_miss - transform.position, Vector3.up);
                    if (flat.sqrMagnitude > 0.01f)
                    {
                        _miss = transform.position + flat.normalized * 4f + Vector3.up * 0.5f;
                        _miss.y = Mathf.Max(_miss.y, Strike.Floor(_miss) + Strike.MissClear);
                        _lastNear = float.MaxValue;
                    }
                    _missTurnoutSet = true;
                    target = Target();
                    dist = Vector3.Distance(transform.position, target);
                }
                // Sharp steering applies only within 6 m of a real target.
                float sharp = missing ? 0.3f : dist < 6f ? _motor.Char().StrikeSharp : 0.3f;
                float left = _motor.Steer(target + _body.Wave(dist, _born), speed, false, sharp, dt, Vector3.zero, Mathf.Clamp01((dist - 3f) / 4f), true);
                // Within 2 m but now more than 5 cm farther than the closest point seen, the raven
                // has overshot, and that counts as contact.
                bool passed = left < 2f && left > _lastNear + 0.05f;
                _lastNear = Mathf.Min(_lastNear, left);
                if (missing)
                {
                    // An empty plan heads home after the turn-out, once close, past the point, or
                    // 15 s into the leg.
                    if (turningOut && (left < 1.5f || passed || Time.time - _t0 > 15f))
                        Begin(_plan.Count, PhaseHome);
                }
                else if (left < Contact() || passed)
                {
                    Impact();
                }
                else if (Time.time - _t0 > ReachSeconds / Mathf.Max(0.5f, _body.Pace))
                {
                    Skip();
                }
            }
            // The impact callback runs other code. This Unity null check stops the step if the
            // component was destroyed immediately in the meantime.
            if (this == null)
                return;
            _motor.Finish(dt, 0f);
        }

        /// <summary>
        /// Contact distance is 0.8 m plus 70% of the target's radius, capped at 2: radius 1 gives
        /// 1.5 m, radius 5 gives 2.8 m.
        /// </summary>
        private float Contact()
        {
            Character current = Current();
            return 0.8f + (current != null ? Mathf.Min(Body.Radius(current) * 0.7f, 2f) : 0f);
        }

        /// <summary>
        /// The re-strike offset rises by ReUp and pulls back by ReBack against horizontal travel,
        /// and is set before Next picks the phase. A callback exception is logged so the flight
        /// continues. The raven bounces off if no different target follows, or carries 75% of its
        /// velocity plus 1.5 up onward.
        /// </summary>
        private void Impact()
        {
            Character current = Current();
            FlightCharacter character = _motor.Char();
            Vector3 flat = Vector3.ProjectOnPlane(_body.Vel, Vector3.up);
            _reOffset = Vector3.up * character.ReUp - (flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.zero) * character.ReBack;
            Vector3 at = current != null ? Body.Center(current) : transform.position;
            if (current != null)
                _struck.Add(current);
            Peck("blow", current, at);
            Raven template = Shoulder.Template(_munin);
            if (template != null && template.m_despawnEffect != null)
                RavenFx.Own(template.m_despawnEffect, at, Quaternion.identity, null, 0.35f, -1);
            RavenFx.Play("sfx_raven_kaw", at, Quaternion.identity);
            if (_life != null)
                _life.Flap(0.35f);
            if (_onImpact != null)
            {
                try
                {
                    _onImpact(_step, _from);
                }
                catch (Exception e)
                {
                    if (Plugin.Instance != null)
                        Plugin.Instance.Log("Strike blow failed: " + e.Message);
                }
            }
            Character next = NextTarget();
            if (next == null || next == current)
                _body.Bounce(character.BounceBack, character.BounceUp);
            else
                _body.Kick(_body.Vel * 0.75f + Vector3.up * 1.5f);
            Next();
        }

        /// <summary>
        /// Advances without calling the impact callback for this step.
        /// </summary>
        private void Skip()
        {
            Peck("skipped, not reached", Current(), transform.position);
            Next();
        }

        /// <summary>
        /// Logs only when LogPecks is on for the local player's raven. The interval is measured
        /// from the previous log, or from launch for the first one.
        /// </summary>
        private void Peck(string what, Character c, Vector3 at)
        {
            if (!LogPecks || Plugin.Instance == null || !object.ReferenceEquals(_owner, Player.m_localPlayer))
                return;
            float since = _lastPeck > 0f ? Time.time - _lastPeck : Time.time - _born;
            _lastPeck = Time.time;
            Plugin.Instance.Log("Strike " + (_munin ? "Munin" : "Hugin") + " peck " + (_step + 1) + "/" + _plan.Count + " " + what + ": "
                + (c != null ? Utils.GetPrefabName(c.gameObject) : "-")
                + (_step < _plan.Count && _plan[_step].Crit ? " crit" : "")
                + ", " + since.ToString("0.00") + " s after the last, "
                + Vector3.Distance(transform.position, at).ToString("0.0") + " m off, speed " + _body.Speed.ToString("0.0"));
        }

        /// <summary>
        /// Returns the first later index with a live target, or the plan count when none remains.
        /// </summary>
        private int NextIndex()
        {
            int index = _step + 1;
            while (index < _plan.Count && (_plan[index].Target == null || _plan[index].Target.IsDead()))
                index++;
            return index;
        }

        private Character NextTarget()
        {
            int index = NextIndex();
            if (index >= _plan.Count)
                return null;
            return _plan[index].Target;
        }

        /// <summary>
        /// Works only below the cap, and only when some planned target vanished or died without
        /// this flight hitting it. It picks the nearest prey within RetargetReach of the raven and
        /// RangeMaster of the owner, visible and neither struck nor already planned. The pick is
        /// appended through repick, or as a bare peck.
        /// </summary>
        private bool Retarget()
        {
            if (_retargets >= Retargets || _owner == null || _plan.Count == 0)
                return false;
            bool lostOne = false;
            foreach (Strike.Peck peck in _plan)
            {
                if ((peck.Target == null || peck.Target.IsDead()) && !_struck.Contains(peck.Target))
                {
                    lostOne = true;
                    break;
                }
            }
            if (!lostOne)
                return false;

            Character best = null;
            float bestDist = RetargetReach;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (!Strike.Prey(_owner, candidate) || _struck.Contains(candidate))
                    continue;
                bool planned = false;
                foreach (Strike.Peck peck in _plan)
                {
                    if (peck.Target == candidate)
                    {
                        planned = true;
                        break;
                    }
                }
                if (planned)
                    continue;
                float dist = Vector3.Distance(transform.position, Body.Center(candidate));
                if (dist < bestDist
                    && Vector3.Distance(_owner.transform.position, candidate.transform.position) <= Strike.RangeMaster
                    && Strike.SeenFrom(transform.position, candidate))
                {
                    bestDist = dist;
                    best = candidate;
                }
            }
            if (best == null)
                return false;
            _retargets++;
            _plan.Add(_repick != null ? _repick(best) : new Strike.Peck { Target = best, Id = best.GetZDOID() });
            Peck("retarget", best, Body.Center(best));
            return true;
        }

        /// <summary>
        /// The order of choices is: the whirl source when the plan is used up (orbit if it finds
        /// nothing), then a retarget, then home. The same live target gives Again; otherwise the
        /// flight goes Out.
        /// </summary>
        private void Next()
        {
            int index = NextIndex();
            if (_whirl != null && index >= _plan.Count)
            {
                Character found = _whirl();
                if (found == null || _repick == null)
                {
                    _step = _plan.Count;
                    Begin(_plan.Count, PhaseOrbit);
                    return;
                }
                _plan.Add(_repick(found));
                index = _plan.Count - 1;
            }
            if (index >= _plan.Count && Retarget())
                index = NextIndex();
            if (index >= _plan.Count)
            {
                _step = _plan.Count;
                Begin(_plan.Count, PhaseHome);
                return;
            }
            bool same = _plan[index].Target == Current() && Current() != null && !Current().IsDead();
            _step = index;
            Begin(index, same ? PhaseAgain : PhaseOut);
        }

        /// <summary>
        /// The field is cleared before the call, so the callback runs at most once across Yield,
        /// Land and OnDestroy, even if it throws.
        /// </summary>
        private void ReportHome()
        {
            if (_onHome == null)
                return;
            Action onHome = _onHome;
            _onHome = null;
            try
            {
                onHome();
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Strike report failed: " + e.Message);
            }
        }

        private void Land()
        {
            if (object.ReferenceEquals(_owner, Player.m_localPlayer))
                RavenFlight.Note(_munin, -1f, 0f, false);
            Unlist();
            ReportHome();
            AnimDirector.Release(gameObject, this);
            Feathers.EndTrail(_trail);
            _trail = null;
            if (_clone)
            {
                Destroy(gameObject);
                return;
            }
            if (_pin != null)
            {
                Vector3 at = transform.position;
                if (_hook != null)
                {
                    _hook.Back();
                    _hook = null;
                }
                _pin.enabled = true;
                _pin.ComeBack(at, transform.rotation);
            }
            Destroy(this);
        }

        /// <summary>
        /// The life component is applied only while the pin is not driving the model, and after
        /// Step, which may have destroyed this component.
        /// </summary>
        private void LateUpdate()
        {
            Step();
            if (this != null && _life != null && (_pin == null || !_pin.enabled))
                _life.Apply();
        }

        /// <summary>
        /// Removes the entry only when it is this flight, so a newer flight that replaced it stays
        /// registered.
        /// </summary>
        private void Unlist()
        {
            StrikeFlight flight;
            if (Flying[_munin ? 1 : 0].TryGetValue(_owner, out flight) && flight == this)
                Flying[_munin ? 1 : 0].Remove(_owner);
        }

        /// <summary>
        /// Covers destruction by any route. A yielded flight leaves the pin and the animation claim
        /// to the new user.
        /// </summary>
        private void OnDestroy()
        {
            if (_owner != null)
                Unlist();
            if (_hook != null)
            {
                _hook.Back();
                _hook = null;
            }
            if (_pin != null && !_clone && !_yielded)
                _pin.enabled = true;
            Feathers.EndTrail(_trail);
            _trail = null;
            ReportHome();
            if (object.ReferenceEquals(_owner, Player.m_localPlayer))
                RavenFlight.Note(_munin, -1f, 0f, false);
            if (!_yielded)
                AnimDirector.Release(gameObject, this);
        }
    }
}
