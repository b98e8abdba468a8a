using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
	// ============================================== FLYING TO A PERCH

	/// <summary>
	/// Takes a bird off the shoulder and onto its seat on a perch: a short hop when the seat is
	/// close, otherwise a flight round behind the seat and in onto it, then the landing.
	/// </summary>
	internal class PerchFlight : MonoBehaviour, IRavenUser
	{
		internal PerchView View;
		internal int Seat;
		internal bool Munin;
		internal Player Owner;
		internal ShoulderPin Pin;
		internal ShoulderLife Life;
		internal RavenMotor Motor;
		internal float Wait;

		private float _t, _since;
		private bool _off, _flip, _hop;
		private int _phase; // 0 behind the post, 1 coming round onto the seat, 2 on it
		private Vector3 _landOff; // where the bird sits on the seat, kept in the seat's own space
		private Vector3 _p0, _p1; private Quaternion _landFromRot, _look0; private float _hopT, _hopLen;
		private bool _clip;

		internal static float PreBack = 1.6f, PreUp = 1.2f, GiveUp = 25f, HopRange = 5f;
		// The hop: its length in time from the distance, and how high the arc rises over the midpoint.
		internal static float HopSpeed = 3.2f, HopMin = .55f, HopMax = 1.6f, HopArc = .3f, HopArcPerM = .06f, HopArcMax = .6f;
		// Closer than this to the seat when it gives up, no puff is shown.
		internal static float GiveUpNear = 2f;
		private static int _mask;

		public void Yield() { }

		/// <summary>Called again during the flight: wings up, straight home.</summary>
		internal void TurnBack(long pid, bool munin)
		{
			_back = true; View = null;
			// A bird already settling on the seat has no live flight, so it is put back into phase
			// 0 and launched straight up again.
			if (_off && _phase == 2) { _phase = 0; if (Motor == null) Motor = RavenMotor.Of(gameObject, Munin, Owner); if (Life != null) Life.VanillaFly = true; if (Motor != null) Motor.Launch(Vector3.up * 2f, "додому", 1f); }
			Perches.NoteLeft(pid, munin, transform.position, transform.rotation, gameObject);
		}
		private bool _back;
		/// <summary>
		/// Zero while still pinned or once seated, so a caller reading it never picks up a stale
		/// body velocity.
		/// </summary>
		internal Vector3 AirVel { get { return _off && _phase != 2 && Motor != null && Motor.Body != null ? Motor.Body.Vel : Vector3.zero; } }
		/// <summary>Once the seat is gone mid-flight, the bird is steered back to the owner
		///  instead of flying on without purpose.</summary>
		private void Coast(float dt)
		{
			if (!_off || _phase == 2 || Motor == null || Motor.Body == null) return;
			Vector3 to = Owner != null ? Owner.transform.position + Vector3.up * 2.2f : transform.position + Motor.Body.Vel;
			Motor.Steer(to, Motor.Body.Style.Cruise, true, 0f, dt, Vector3.zero, 1f, false);
			Motor.Finish(dt, 0f);
		}

		/// <summary>At the instant it pushes off: flying from here on, and which way the seat faces.</summary>
		internal void Launched()
		{
			_off = true; _since = Time.time;
			if (Life != null) { Life.VanillaFly = true; Life.Still = true; }
			Perches.Occupant o = View != null ? View.At(Seat) : null;
			_flip = o != null && o.Flip;
		}

		private Transform Face { get { return View.Facing(Seat, _flip); } }
		/// <summary>
		/// A facing that points straight up or down has no flat direction; forward is used then so
		/// LookRotation never gets a zero vector.
		/// </summary>
		private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward; }
		// The aim point is above and behind the seat, and follows the seat wherever it goes.
		private Vector3 LandPoint(Transform s) { return s.position + Vector3.up * FlightBody.LandAbove - Flat(s.forward) * FlightBody.LandBehind; }

		private void Update()
		{
			float dt = Time.deltaTime;
			_t += dt;
			// Each bird can be given its own Wait so several leave the shoulder one after another;
			// until then nothing moves.
			if (_t < Wait) return; // waits its turn before leaving
			// Once turned back the seat is no longer wanted, so the bird only steers home and
			// never lands or gives up here.
			if (_back) { Coast(dt); return; }
			if (View == null) { Gone(); return; }
			if (!_off)
			{
				// Off the shoulder: the pin and the mount go, then it takes off towards the seat.
				if (Pin != null) { Pin.enabled = false; Destroy(Pin); }
				// Unparented with world position kept, so the bird does not jump when the shoulder
				// mount goes.
				transform.SetParent(null, true);
				if (Motor == null) Motor = RavenMotor.Of(gameObject, Munin, Owner);
				if (Motor == null) { Gone(); return; }
				Launched();
				Transform s0 = Face;
				Vector3 end0 = LandPoint(s0);
				// Too far for a hop: take off towards the point behind and above the seat instead
				if (Vector3.Distance(transform.position, end0) > HopRange) end0 = s0.position - Flat(s0.forward) * PreBack + Vector3.up * PreUp;
				Motor.Launch(Motor.TakeoffVelocity(end0, Vector3.zero, "на жердину"), "на жердину", 1f);
				// BeginHop measures from the true land point; if that is over HopRange the launch
				// above carries it into the fly-round path instead.
				BeginHop();
			}
			Transform s = Face;
			if (_phase == 2) { Land(s); return; }
			// The flight clock starts at Launched, so a bird that circles for more than GiveUp
			// seconds, or loses its body, is ended.
			if (Motor.Body == null || Time.time - _since > GiveUp) { GiveUpNow(s); return; }
			if (_hop) { Hop(s, dt); return; }

			Vector3 head = s.position;
			Vector3 flat = Flat(s.forward);
			if (_phase == 0)
			{
				// First to the point behind and above the seat.
				Vector3 take = head - flat * PreBack + Vector3.up * PreUp;
				Motor.Steer(take, Motor.Body.Style.Cruise, true, 0f, dt, Vector3.zero, 1f, false);
				Motor.Finish(dt, 0f);
				// The point behind the seat counts as reached close, or the seat itself sooner
				if (Vector3.Distance(transform.position, take) < 1.2f || Vector3.Distance(transform.position, head) < 2f)
				{
					Motor.Body.MarkFinal();
					_phase = 1;
				}
				return;
			}

			// Then in onto the seat, turning to face its way as it closes in.
			Vector3 end = LandPoint(s);
			float dist = Vector3.Distance(transform.position, end);
			// The turn weight rises from 0 at TurnFrom metres away to 1 at the land point; at half
			// of TurnFrom it is 0.5.
			Motor.Body.FaceHint(flat, 1f - Mathf.Min(dist, RavenFlight.TurnFrom) / RavenFlight.TurnFrom);
			float gap = Motor.Steer(end, Motor.Body.HomeSpeed(5f, Vector3.zero, 0f), true, dist < 4f ? 2f : 0f, dt, Vector3.zero, 1f, false);
			// The flare runs from 0 far off to 1 at the land point; the floor of 0.5 keeps a tiny
			// Flare from dividing by near zero.
			Motor.Finish(dt, Mathf.Clamp01(1f - dist / Mathf.Max(0.5f, Motor.Landing().Flare)));
			if (Motor.ReadyToLand(gap, Vector3.zero)) BeginLand(s);
		}

		private static int Mask { get {
				// The mask is built once and cached; zero marks it as not yet built.
				if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
				return _mask;
			} }
		/// <summary>A hop to the perch, or nothing if it is too far. Something solid on the
		///  straight line between them lifts the arc over it.</summary>
		private void BeginHop()
		{
			Transform s = Face;
			Vector3 end = LandPoint(s);
			_p0 = transform.position;
			float d = Vector3.Distance(_p0, end);
			_hop = d <= HopRange;
			if (!_hop) return;
			// At HopSpeed 3.2, a 3.2 m hop takes 1 s; 1 m is held up to 0.55 s and 5 m held down
			// to 1.6 s.
			_hopLen = Mathf.Clamp(d / HopSpeed, HopMin, HopMax);
			// The arc rises over the midpoint, higher for longer hops
			float arcT = Mathf.Min(HopArcMax, HopArc + d * HopArcPerM);
			Vector3 mid = (_p0 + end) * 0.5f;
			RaycastHit solid;
			// Hits on the perch itself, or within 0.3 m of the land point, are ignored so the seat
			// never raises its own arc.
			if (Physics.Linecast(_p0, end, out solid, Mask, QueryTriggerInteraction.Ignore) && !solid.collider.transform.IsChildOf(View.transform) && solid.distance < d - 0.3f)
				arcT = Mathf.Max(arcT, solid.point.y - mid.y + 0.6f);
			// The control point sits at twice the rise because a quadratic Bezier reaches only
			// half its control height at the middle.
			_p1 = mid + Vector3.up * arcT * 2f;
			_look0 = Quaternion.LookRotation(Flat(end - _p0), Vector3.up);
			_hopT = 0f;
		}

		/// <summary>Along the arc up and over to the seat, turning on the way to face the
		///  seat's way, then the landing.</summary>
		private void Hop(Transform s, float dt)
		{
			if (Motor.Holding) { Motor.Drive(transform.position, _look0, dt); return; }
			Vector3 np = LandPoint(s);
			// Smoothstep eases the hop in and out; the end point is read again each frame so a
			// moving seat is still met.
			_hopT = Mathf.Min(1f, _hopT + dt / _hopLen);
			float u = _hopT, a = u * u * (3f - 2f * u), v = 1f - a;
			Vector3 at = v * v * _p0 + 2f * v * a * _p1 + a * a * np;
			Quaternion look2 = Quaternion.LookRotation(Flat(s.forward), Vector3.up);
			// The turn starts at 20% of the hop and is complete at 90%, eased at both ends.
			float ln = Mathf.Clamp01((u - 0.2f) / 0.7f); ln = ln * ln * (3f - 2f * ln);
			// It touches down facing the seat's way, not the way it came
			Motor.Drive(at, Quaternion.Slerp(_look0, look2, ln), dt);
			if (u >= 1f && Motor.MayTouchNow()) BeginLand(s);
		}
		private void BeginLand(Transform s)
		{
			_phase = 2;
			Motor.Grounded();
			if (Life != null) { Life.VanillaFly = false; Life.Still = false; }
			Quaternion frame = s.rotation * Quaternion.Euler(Shoulder.Rotation);
			// Stored in the seat frame so the settle follows the seat if it moves or turns during
			// the landing.
			_landOff = Quaternion.Inverse(frame) * (transform.position - s.position);
			_landFromRot = Quaternion.Inverse(frame) * transform.rotation;
			_clip = Life != null && Life.BeginLand();
			_settle = Time.time;
		}
		// Settles from where it touched down onto the seat, driven by the landing clip when there is one.
		private float _settle = -1f;
		private void Land(Transform s)
		{
			Quaternion frame = s.rotation * Quaternion.Euler(Shoulder.Rotation);
			float k; bool busy;
			if (_clip) busy = Life.StepLand(out k);
			else {
				k = Mathf.Clamp01((Time.time - _settle) / 0.35f); busy = k < 1f; k = k * k * (3f - 2f * k);
			}
			// The offset shrinks to zero as k goes to 1, leaving the bird exactly on the seat.
			transform.position = s.position + frame * (_landOff * (1f - k));
			transform.rotation = Quaternion.Slerp(frame * _landFromRot, frame, Mathf.Clamp01(k * ShoulderPin.LandTurnRate));
			// The 4 s cap ends a landing clip that never reports it is done.
			if (!busy || Time.time - _settle > 4f) Done();
		}
		private void Done()
		{
			enabled = false;
			AnimDirector.Release(gameObject, this);
			Destroy(this);
			// The component is gone first; with no view left, the bird itself is removed.
			if (View != null) View.Landed(Seat, gameObject); else Destroy(gameObject);
		}
		private void GiveUpNow(Transform s)
		{
			// A bird already within GiveUpNear of the seat simply drops onto it without any puff.
			if (s != null && Vector3.Distance(transform.position, s.position) > GiveUpNear)
			{
				Raven vt = Shoulder.Template(Munin);
				if (vt != null && vt.m_despawnEffect != null)
				{
					vt.m_despawnEffect.Create(transform.position, transform.rotation, null, 0.6f, -1);
					vt.m_despawnEffect.Create(s.position, s.rotation, null, 0.5f, -1);
				}
				Shoulder.PuffNote(Owner, Munin, "never got to its perch: a puff there and on the seat");
			}
			Done();
		}
		private void Gone() { Raven vt = Shoulder.Template(Munin); if (vt != null && vt.m_despawnEffect != null) vt.m_despawnEffect.Create(transform.position, transform.rotation, null, 0.6f, -1); Destroy(gameObject); }

		// While it is in the air, the animation state is applied after everything else this frame.
		private void LateUpdate()
		{
			// Only in the air; on the seat the landing code places the bird itself.
			if (_off && Life != null && _phase != 2) Life.Apply();
		}
	}
}
