using UnityEngine;
namespace WeldaVex
{
    // ==================================================================
    //  The feed.  A bird on a home perch is taken off it, flies to a
    //  feeder spot, settles on it and eats, then flies back to his perch.
    //  He travels as a flier with the shoulder's mind and timer, and is
    //  seated on the spot under an anchor of his own while he eats.
    // ==================================================================
    internal class HomeMeal : MonoBehaviour, IRavenUser
    {
        /// <summary>
        /// Seconds of pecking. Added to GiveUp and 25 in the TakeBird hold at Launch, and extended
        /// by 0.4 s for _eatUntil in Arrive.
        /// </summary>
        internal static float EatSeconds = 4.5f;
        /// <summary>
        /// Whole-trip limit in seconds from _born. It is never reset, so settling counts against
        /// the same budget as flying out.
        /// </summary>
        internal static float GiveUp = 7f;
        /// <summary>
        /// He counts as stalled when his distance to the target has not dropped by more than
        /// StallGain metres within StallSeconds.
        /// </summary>
        internal static float StallSeconds = 2f, StallGain = 0.4f;
        /// <summary>
        /// Above is the height of the approach point over the spot. Touch is the gap at which
        /// settling counts as arrival.
        /// </summary>
        internal static float Above = 0.6f, Touch = 0.3f;
        /// <summary>
        /// Shared by every instance and reused on each Clear call. Hits past the sixteenth are
        /// dropped and never checked.
        /// </summary>
        static readonly RaycastHit[] _hits = new RaycastHit[16];
        static readonly Collider[] _cols = new Collider[16];
        /// <summary>
        /// Built on the first Clear call and reused after that.
        /// </summary>
        static int _mask;

        PerchView _view;
        int _seat;
        int _level;
        long _pid;
        GameObject _anchor;   // empty, for Seat to parent the seat pose under and nothing else
        bool _munin;
        Transform _spot;      // the feeder's spot, not a copy of it
        Player _owner;
        ShoulderLife _life;
        RavenMotor _motor;
        float _born, _stallAt, _eatUntil = -1f;
        float _stallBest = float.MaxValue;
        int _phase;           // 0 to the spot, 1 settling on it, 2 eating

        public void Yield() { Home(); }

        //  Takes the bird off his perch and sends him to a feeder spot.
        //  Returns false, and leaves him where he is, when there is no bird,
        //  no spot, no local player or the perch would not give him up.
        //  With no wings or no clear way he is seated on the spot at once.
        internal static bool Launch(PerchView v, int seat, FeederView feeder, int spot)
        {
            Perches.Occupant occ = v != null ? v.At(seat) : null;
            Player me = Player.m_localPlayer;
            Transform point = feeder != null ? feeder.Spot(spot) : null;
            if (occ == null || point == null || me == null) return false;

            // The hold is 7 + 4.5 + 25 = 36.5 s with the defaults. A null bird here means the
            // perch kept him, and nothing has been changed yet.
            GameObject pigeon = v.TakeBird(seat, GiveUp + EatSeconds + 25f);
            if (pigeon == null) return false;

            HomeMeal m = pigeon.AddComponent<HomeMeal>();
            m._view = v;
            m._seat = seat;
            m._munin = occ.Munin;
            // Clamped to at least 1 because the level feeds Shoulder.SizeFor and
            // ShoulderLife.Init.
            m._level = Mathf.Max(1, occ.Level);
            m._spot = point;
            // May be null when the owner is not about. ToFlight then falls back to the local
            // player.
            m._owner = PerchView.PlayerOf(occ.Pid);
            m._pid = occ.Pid;
            m._born = Time.time;

            // Must come before the Clear test below, because the motor is only set here.
            m.ToFlight(occ.Munin, me);
            if (m._motor == null || !m.Clear(pigeon.transform.position))
            {
                m.Arrive(true);               // has no wings, or nowhere to stand: seat him, happy or not
                return true;
            }
            AnimDirector.Take(pigeon, RavenAct.FlyOff, m, "to the feeder");
            // Within 0.1 m of the approach point the direction is not normalized; his own forward
            // is used instead.
            Vector3 d = m.AbovePoint() - pigeon.transform.position;
            m._motor.Launch((d.sqrMagnitude > 0.01f ? d.normalized : pigeon.transform.forward) * 2.5f + Vector3.up * 2f,
                            "на жердину", 1f);
            return true;
        }

        // Strips the perch's own life and pose, puts the flying template's
        // look back on him, and gives him the shoulder's mind and a motor.
        private void ToFlight(bool munin, Player me)
        {
            // Removed at once rather than at the end of the frame, so neither the perch parts nor
            // the flier parts run on him in the same frame.
            foreach (PerchLife life in GetComponents<PerchLife>()) Object.DestroyImmediate(life);
            foreach (PerchPose pose in GetComponents<PerchPose>()) Object.DestroyImmediate(pose);

            Raven m = Shoulder.Template(munin);
            if (m != null && m.m_visual != null)
            {
                Perches.ToTemplate(gameObject, m.m_visual);
                Perches.Reveal(gameObject, false);
            }

            // Detached from the perch, keeping his world position.
            transform.SetParent(null, true);
            _life = gameObject.GetComponent<ShoulderLife>() ?? gameObject.AddComponent<ShoulderLife>();
            // His owner's mind if the owner is about, otherwise the local player's.
            _life.Init(_owner != null ? _owner : me, munin, _level);
            _motor = RavenMotor.Of(gameObject, munin, _owner);
        }

        // The point above the spot he flies to before settling onto it.
        private Vector3 AbovePoint() { return _spot.position + Vector3.up * Above; }

        // Whether the way from `from' to above the spot is free of anything
        // but the feeder and his own perch, and the spot itself is empty.
        private bool Clear(Vector3 from)
        {
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            // Anything under the feeder's root, or under his own perch, does not block the way.
            Transform home = _spot.root;
            Transform og = _view != null ? _view.transform : null;
            Vector3 to = AbovePoint();
            Vector3 d = to - from;
            float dist = d.magnitude;
            if (dist > 0.01f)
            {
                // The path is tested as a 0.12 m sphere swept along it.
                int n = Physics.SphereCastNonAlloc(from, 0.12f, d / dist, _hits, dist, _mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Transform t = _hits[i].collider != null ? _hits[i].collider.transform : null;
                    if (t == null || t.IsChildOf(home) || (og != null && t.IsChildOf(og))) continue;
                    return false;
                }
            }
            // The spot counts as taken when any non-feeder collider lies within 0.18 m of a point
            // 0.3 m above it.
            int h = Physics.OverlapSphereNonAlloc(_spot.position + Vector3.up * 0.3f, 0.18f, _cols, _mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < h; i++)
                if (_cols[i] != null && !_cols[i].transform.IsChildOf(home)) return false;
            return true;
        }

        // The template's despawn effect, played at `at'.
        private void Puff(Vector3 at)
        {
            Raven m = Shoulder.Template(_munin);
            if (m != null && m.m_despawnEffect != null)
                RavenFx.Own(m.m_despawnEffect, at, transform.rotation, null, 0.5f, -1);
        }

        private void LateUpdate()
        {
            if (!enabled) return;

            // The perch is gone, so there is nothing to return to. He is handed to PerchLost and
            // removed.
            if (_view == null || !_view.Valid)
            {
                WeldaVex.Home.PerchLost(gameObject, _pid, _munin, true);
                Destroy(gameObject);
                return;
            }
            // The spot has vanished, so he heads home early.
            if (_spot == null) { Home(); return; }

            //  Eating: go home once the meal is over.
            if (_phase == 2)
            {
                // By default this is 4.9 s after seating, 0.4 s past the peck.
                if (Time.time >= _eatUntil) Home();
                return;
            }

            float dt = Time.deltaTime;
            Vector3 press = _phase == 0 ? AbovePoint() : _spot.position;

            // Progress resets the stall clock.
            float left = Vector3.Distance(transform.position, press);
            // _stallBest starts at MaxValue, so the first frame of each phase always records
            // progress.
            if (left < _stallBest - StallGain) { _stallBest = left; _stallAt = Time.time; }

            // Any of these ends the trip with him seated on the spot and a puff at both ends.
            if (_motor == null || _motor.Body == null
             || Time.time - _born > GiveUp || Time.time - _stallAt > StallSeconds || _motor.Stuck)
            {
                Arrive(true);   // gone: seat him, happy or not
                return;
            }

            if (_phase == 0)
            {
                // Cruise is capped at 6 for this short hop.
                _motor.Steer(press, Mathf.Min(_motor.Body.Style.Cruise, 6f), true, 1f, dt, Vector3.zero, 1f, false);
                _motor.Finish(dt, 0f);
                // Within 0.5 m of the approach point he starts settling. The stall clock restarts
                // so settling gets its own StallSeconds.
                if (left < 0.5f)
                {
                    _phase = 1;
                    _stallBest = float.MaxValue;
                    _stallAt = Time.time;
                    _motor.Body.MarkFinal();
                }
            }
            else
            {
                // Down to the spot itself, facing what it faces.
                if (_motor.Body != null) _motor.Body.FaceHint(_spot.forward, 1f);
                // Settling speed is 1.5. Arrival is judged by the gap Steer returns, not by the
                // distance above.
                float gap = _motor.Steer(press, 1.5f, true, 2f, dt, Vector3.zero, 0f, false);
                _motor.Finish(dt, 1f);
                if (gap < Touch) Arrive(false);
            }

            // Still in the air: the shoulder's mind keeps counting while he flies.
            if (this != null && enabled && _phase < 2 && _life != null) _life.Apply();
        }

        private void Arrive(bool puff)
        {
            // A forced arrival jumps him onto the spot; the puffs cover the jump.
            if (puff) { Puff(transform.position); Puff(_spot.position); }
            AnimDirector.Release(gameObject, this);
            if (_motor != null) _motor.Grounded();

            // The shoulder's mind goes while he sits; Home gives it back.
            foreach (ShoulderLife nj in GetComponents<ShoulderLife>()) Object.DestroyImmediate(nj);

            // An empty object of his own, so Seat does not parent the seat pose
            // under the feeder's shared spot.  Destroyed on `OnDestroy' and on
            // the way home.
            if (_anchor == null) _anchor = new GameObject("RavenWatch_meal");
            // The spot's pose is copied once. If the spot moves afterwards, the anchor does not
            // follow.
            _anchor.transform.SetPositionAndRotation(_spot.position, _spot.rotation);

            float fs = Shoulder.Scale * Shoulder.SizeFor(_level);
            GameObject model = Perches.Seat(gameObject, _anchor.transform, _munin, fs, -1,
                                            _view != null ? _view.SitPose : null,
                                            _view != null ? _view.StandPose : null);
            // If the seat fails, he is destroyed and OnDestroy removes the anchor.
            if (model == null) { Destroy(gameObject); return; }

            PerchLife life = model.AddComponent<PerchLife>();
            life.Munin = _munin;
            life.Level = _level;
            life.Owner = _pid;
            life.View = null;     // never his storing place: ownership of that belongs to PerchView alone
            life.Seat = -1;
            PerchPose pose = model.GetComponent<PerchPose>();
            if (pose != null) { pose.Life = life; life.Pose = pose; }

            // _phase = 2 is what lets LateUpdate time the meal and stop driving the motor.
            life.Peck(EatSeconds);
            _phase = 2;
            _eatUntil = Time.time + EatSeconds + 0.4f;
        }

        private void OnDestroy() { if (_anchor != null) Destroy(_anchor); }

        // Ends the trip or the meal and sends him back to his perch.
        private void Home()
        {
            // Yield, LateUpdate and Arrive's callers can all reach this point. The first call
            // disables him, so later calls return here.
            if (this == null || !enabled) return;
            enabled = false;
            AnimDirector.Release(gameObject, this);
            if (_view == null || !_view.Valid)
            {
                WeldaVex.Home.PerchLost(gameObject, _pid, _munin, true);
                Destroy(gameObject);
                return;
            }

            Player me = Player.m_localPlayer;
            // Only a feeding bird lost his flier parts. In phases 0 and 1 he still has them.
            if (_phase == 2 && me != null) ToFlight(_munin, me);   // he was feeding: give him back his wings to go home

            transform.SetParent(null, true);
            // He is unparented first, so destroying the anchor cannot take him with it.
            if (_anchor != null) { Destroy(_anchor); _anchor = null; }

            // With no motor he does not fly back; he is puffed straight onto his perch.
            if (_motor == null)
            {
                Puff(transform.position);
                _view.Landed(_seat, gameObject);
                Destroy(this);
                return;
            }

            // The return flight reuses this trip's mind and motor, with no wait before starting.
            PerchFlight fly = gameObject.AddComponent<PerchFlight>();
            fly.View = _view;
            fly.Seat = _seat;
            fly.Munin = _munin;
            fly.Owner = _owner;
            fly.Life = _life;
            fly.Motor = _motor;
            fly.Wait = 0f;
            fly.Launched();
            _motor.Launch(Vector3.up * 2f, "на жердину", 1f);

            AnimDirector.Take(gameObject, RavenAct.FlyOff, fly, "back to its perch from the feeder");
            _view.Incoming(_seat, fly);
            // Destroy is deferred to the end of the frame; enabled = false above already keeps
            // LateUpdate from running meanwhile.
            Destroy(this);
        }
    }
}
