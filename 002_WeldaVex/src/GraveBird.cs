/*
 * Keeps a raven perched on a tombstone and flies it between perch states. Make builds the seat and
 * the perched bird. Update checks WantSit about once a second and either launches the bird into
 * circling or sends it home. LateUpdate steers the motor through circling, approach, final glide
 * and landing until SitDown seats it again. Swoop and LeaveUp redirect the bird from outside, and
 * HandOver and Yield remove only this component. The seat transform is created here and destroyed
 * in OnDestroy.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // A raven sitting on a player's tombstone (Owner: that player's id).
    // Every state period she decides anew whether to sit or circle over the
    // stone; a roofed grave, a raven at trust 0 or satiety zone 0, a chilly one
    // in rain/snow without cold gear or a sleepy one at night stays seated.
    internal class GraveBird : MonoBehaviour, IRavenUser
    {
        /// <summary>
        /// Passed as the label to TakeoffVelocity and Launch when the bird takes off.
        /// </summary>
        const string Name = "над могилою";

        internal TombStone Grave;
        internal ItemDrop.ItemData Item;
        internal string RavenId;
        internal long Owner;
        internal bool Munin;
        /// <summary>
        /// _index 0 sits 0.12 m to the stone's left and circles one way; any other index sits to
        /// the right and circles the other way.
        /// </summary>
        int _index, _level;
        Transform _seat;
        ShoulderLife _life;
        RavenMotor _motor;
        /// <summary>
        /// Update moves 0 to 1 and 1 to 2. LateUpdate moves 2 to 3 and 3 to 4, and SitDown returns
        /// to 0.
        /// </summary>
        int _state;   //0 sitting  1 circling  2 flying home  3 setting down  4 landing  5 leaving upwards
        /// <summary>
        /// Both use -1 as unset. _swoopUntil is the time until which a swoop overrides the ring.
        /// _lostAt is when the grave was first seen missing.
        /// </summary>
        float _swoopUntil = -1f, _lostAt = -1f;   // a grave gone -> puff
        const int StateUp = 5;
        Vector3 _upAim;
        /// <summary>
        /// _ring is a per-raven phase from 0 to 9.99, so two ravens on one stone do not bob and
        /// drift in lockstep. _decideAt is the next time Update consults WantSit.
        /// </summary>
        float _since, _settle, _decideAt, _ring;
        /// <summary>
        /// _roofed is measured once in Make and never changes. _clip says whether ShoulderLife
        /// drives the landing. _yielded tells OnDestroy the animation was already released.
        /// </summary>
        bool _roofed, _clip, _yielded;
        Vector3 _landOff;
        Quaternion _landFromRot;
        Player _swoop;

        /// <summary>
        /// LeaveUp aims UpHeight above the seat; the bird is destroyed after climbing UpGone, or
        /// puffed after UpSeconds. GiveUp caps a homing flight in seconds.
        /// </summary>
        internal static float UpHeight = 40f;
        internal static float UpGone = 30f;
        internal static float UpSeconds = 9f;
        internal static float GiveUp = 25f;

        /// <summary>
        /// The bird GameObject stays; only this component goes, and OnDestroy skips the release
        /// because _yielded is set.
        /// </summary>
        public void Yield()
        {
            _yielded = true;
            Destroy(this);
        }

        float Size
        {
            // A level-0 raven is sized like level 1.
            get { return Shoulder.Scale * Shoulder.SizeFor(Mathf.Max(1, _level)); }
        }

        /// <summary>
        /// Returns null if no seat can be made or Perches.Sitter fails; otherwise the bird starts
        /// seated in state 0.
        /// </summary>
        internal static GraveBird Make(TombStone t, ItemDrop.ItemData item, bool munin, long owner, string id, int index)
        {
            Transform seat = SeatOn(t, index, id);
            if (seat == null) return null;
            int level = Trust.Level(item);
            GameObject go = Perches.Sitter(seat, munin, Shoulder.Scale * Shoulder.SizeFor(Mathf.Max(1, level)), -1, null, null);
            if (go == null) return null;
            Outfits.Dress(go, Outfits.Code(item));
            RavenWear.Dress(go, munin, RavenWear.Code(item));
            var bird = go.AddComponent<GraveBird>();
            bird.Grave = t;
            bird.Item = item;
            bird.RavenId = id;
            bird.Owner = owner;
            bird.Munin = munin;
            bird._index = index;
            bird._level = level;
            bird._seat = seat;
            // For example, a hash of 123456 gives 456, and 456/100 gives a phase of 4.56. Abs of a
            // value mod 1000 is 0 to 999, so the phase is 0 to 9.99.
            bird._ring = Mathf.Abs(id.GetStableHashCode() % 1000) / 100f;
            // The bird counts as roofed if the seat is above y 3000, or if a solid collider lies
            // within 8 m straight up from 0.4 m over the seat.
            bird._roofed = seat.position.y > 3000f
                || Physics.Raycast(seat.position + Vector3.up * 0.4f, Vector3.up, 8f, RavenMotor.Mask, QueryTriggerInteraction.Ignore);
            bird._decideAt = Time.time + Random.Range(0.5f, 2f);
            return bird;
        }

        /// <summary>
        /// Takes the top of the non-trigger collider with the largest bounds diagonal. With no
        /// collider it uses 0.8 m above the stone's pivot, and if TopOf fails it uses the bounds
        /// top centre.
        /// </summary>
        static Transform SeatOn(TombStone t, int index, string id)
        {
            Collider best = null;
            foreach (var c in t.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger) continue;
                if (best == null || c.bounds.size.sqrMagnitude > best.bounds.size.sqrMagnitude) best = c;
            }
            Vector3 top;
            if (best == null)
                top = t.transform.position + Vector3.up * 0.8f;
            else if (!SitHere.TopOf(best, out top))
                top = new Vector3(best.bounds.center.x, best.bounds.max.y, best.bounds.center.z);
            top += t.transform.right * (index == 0 ? -0.12f : 0.12f);
            // The yaw is 0 to 359 degrees and fixed per raven id.
            float yaw = Mathf.Abs(id.GetStableHashCode() % 360);
            var seat = new GameObject("RavenWatch_GraveSeat" + index).transform;
            seat.position = top;
            // The tiny forward term keeps LookRotation off a zero vector when the stone's forward
            // points straight up and its flat projection vanishes.
            seat.rotation = Quaternion.AngleAxis(yaw, Vector3.up)
                * Quaternion.LookRotation(Vector3.ProjectOnPlane(t.transform.forward, Vector3.up).normalized + Vector3.forward * 0.001f, Vector3.up);
            return seat;
        }

        /// <summary>
        /// Roof, missing item, trust 0, satiety zone 0, a chilly raven in bad weather and a sleepy
        /// raven at night all force sitting. Otherwise the roll depends only on RavenId and the
        /// period index, so it stays fixed within one StateSeconds period.
        /// </summary>
        bool WantSit()
        {
            var item = Item;
            if (item == null || _roofed) return true;
            if (Trust.Level(item) <= 0 || Satiety.Zone(item) == 0) return true;
            var quirk = Norov.QuirkOf(item);
            if (quirk != null && quirk.Id == "chilly" && (Quirks.Raining() || Quirks.Snowing()) && !GearFx.ColdProof(item))
                return true;
            if (quirk != null && quirk.Id == "sleepy" && EnvMan.IsNight()) return true;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            long period = (long)(now / GraveRavens.StateSeconds);
            // Masking the sign bit maps the hash onto 0 to 1.
            float roll = ((RavenId + ":" + period).GetStableHashCode() & int.MaxValue) / 2147483647f;
            // With SitBase 0.3 and OutChance 0.5, the chance is 0.6. An OutChance of 0.1 is
            // floored to 0.25, giving 1.2, which the clamp cuts to 0.85.
            float chance = GraveRavens.SitBase / Mathf.Max(0.25f, Norov.OutChance(item))
                + (Satiety.Zone(item) == 4 ? GraveRavens.StuffedSit : 0f);
            return roll < Mathf.Clamp(chance, 0.1f, 0.85f);
        }

        void Update()
        {
            // If the seat was destroyed, the whole bird is destroyed.
            if (_seat == null) { Destroy(gameObject); return; }
            if (_state == StateUp) return;
            if (Grave == null)
            {
                // A missing grave is tolerated for 10 s before the bird is puffed.
                if (_lostAt < 0f) { _lostAt = Time.time; return; }
                if (Time.time - _lostAt > 10f) Perches.Puff(gameObject, Munin, "its grave gone");
                return;
            }
            if (Time.time < _decideAt) return;
            _decideAt = Time.time + 1f;
            bool sit = WantSit();
            if (_state == 0 && !sit) { TakeOff(); return; }
            // A circling bird heads home only once no swoop is active.
            if (_state == 1 && sit && _swoopUntil < Time.time)
            {
                _state = 2;
                _since = Time.time;
            }
        }

        /// <summary>
        /// Falls back to the local player when the owner is not found, so a bird can launch without
        /// its owner nearby.
        /// </summary>
        Player OwnerOrMe
        {
            get
            {
                Player p = PerchView.PlayerOf(Owner);
                return p != null ? p : Player.m_localPlayer;
            }
        }

        void TakeOff()
        {
            TakeOff(RingAim());
        }

        /// <summary>
        /// Swaps the perched visuals for the flying template, unparents the bird and gives it a
        /// ShoulderLife and a motor. It stays seated if there is no player, and SitDown undoes the
        /// swap if no motor can be made.
        /// </summary>
        void TakeOff(Vector3 aim)
        {
            Player p = OwnerOrMe;
            if (p == null) return;
            // DestroyImmediate removes the perch poses at once instead of at the end of the frame.
            foreach (var pose in GetComponents<PerchPose>()) DestroyImmediate(pose);
            Raven template = Shoulder.Template(Munin);
            if (template != null && template.m_visual != null)
            {
                Perches.ToTemplate(gameObject, template.m_visual);
                Perches.Reveal(gameObject, false);
            }
            transform.SetParent(null, true);
            _life = gameObject.AddComponent<ShoulderLife>();
            _life.Init(p, Munin, Mathf.Max(1, _level));
            _life.Still = true;
            AnimDirector.Take(gameObject, RavenAct.Outing, this, "over its grave");
            _motor = RavenMotor.Of(gameObject, Munin, null);
            if (_motor == null) { SitDown(); return; }
            _motor.Launch(_motor.TakeoffVelocity(aim, Vector3.zero, Name), Name, 1f);
            _state = 1;
            _since = Time.time;
        }

        Vector3 RingAim()
        {
            // The centre sits 3.2 m (Munin) or 3.8 m above the seat. The radius drifts with Perlin
            // noise, and a sine bob is added on top.
            float t = Time.time + _ring;
            Vector3 centre = _seat.position + Vector3.up * (Munin ? 3.2f : 3.8f);
            float radius = Munin
                ? Mathf.Lerp(2.8f, 3.6f, Mathf.PerlinNoise(t * 0.15f, _ring))
                : Mathf.Lerp(3.6f, 4.6f, Mathf.PerlinNoise(t * 0.08f, _ring));
            float bob = Mathf.Sin(t * (Munin ? 0.6f : 0.4f)) * (Munin ? 0.4f : 0.6f);
            return CirclePlan.Ring(transform.position, centre, radius, Munin ? 38f : 30f, _index == 0 ? 1f : -1f) + Vector3.up * bob;
        }

        /// <summary>
        /// A seated bird is launched first. It returns if it is still seated (launch failed) or
        /// landing; otherwise it chases the player's head for 1.4 s.
        /// </summary>
        internal void Swoop(Player p)
        {
            if (p == null || _state == StateUp) return;
            if (_state == 0) TakeOff();
            if (_state == 0 || _state == 4) return;
            // A bird leaving a homing state starts a new flight leg before circling again.
            if (_state != 1 && _motor != null && _motor.Body != null) _motor.Body.NewLeg();
            _swoop = p;
            _swoopUntil = Time.time + 1.4f;
            _state = 1;
        }

        void Feathers(Vector3 at)
        {
            Raven template = Shoulder.Template(Munin);
            if (template != null && template.m_despawnEffect != null)
                template.m_despawnEffect.Create(at, transform.rotation, null, 0.5f);
        }

        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A vertical vector has no flat part, so Vector3.forward is used instead.
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        void LateUpdate()
        {
            // A seated bird, or one without a motor or life, is not steered.
            if (_state == 0 || _motor == null || _life == null) return;
            float dt = Time.deltaTime;
            if (_state == StateUp)
            {
                _motor.Steer(_upAim, _motor.Body != null ? _motor.Body.Style.Cruise : 5f, false, 0f, dt, Vector3.zero, 1f, false);
                _motor.Finish(dt, 0f);
                // Climbing 30 m destroys the bird quietly; failing that within 9 s, it puffs.
                if (transform.position.y - _seat.position.y > UpGone) { Destroy(gameObject); return; }
                if (Time.time - _since > UpSeconds)
                {
                    Perches.Puff(gameObject, Munin, "flew up from its grave: that shoulder has a raven");
                    return;
                }
            }
            else if (_state == 1)
            {
                bool swooping = _swoop != null && Time.time < _swoopUntil;
                Vector3 aim = swooping ? _swoop.GetHeadPoint() : RingAim();
                // Swoops run at 1.2 times cruise speed, and plain circling at 0.7 (Munin) or 0.55.
                float speed = _motor.Body != null
                    ? _motor.Body.Style.Cruise * (swooping ? 1.2f : Munin ? 0.7f : 0.55f)
                    : 5f;
                _motor.Steer(aim, speed, false, swooping ? 1.5f : 0f, dt, Vector3.zero, swooping ? 0.5f : 1f, false);
                _motor.Finish(dt, 0f);
            }
            else if (_state == 2 || _state == 3)
            {
                // If the body is missing or homing exceeds GiveUp, feathers burst at both ends and
                // the bird is seated directly.
                if (_motor.Body == null || Time.time - _since > GiveUp)
                {
                    Feathers(transform.position);
                    Feathers(_seat.position);
                    SitDown();
                    return;
                }
                Vector3 seat = _seat.position;
                Vector3 fwd = Flat(_seat.forward);
                if (_state == 2)
                {
                    // The approach point is 1.6 m behind the seat and 1.2 m up. Reaching within
                    // 1.2 m of it, or 2 m of the seat, starts the final glide.
                    Vector3 approach = seat - fwd * 1.6f + Vector3.up * 1.2f;
                    _motor.Steer(approach, _motor.Body.Style.Cruise, true, 0f, dt, Vector3.zero, 1f, false);
                    _motor.Finish(dt, 0f);
                    if (Vector3.Distance(transform.position, approach) < 1.2f || Vector3.Distance(transform.position, seat) < 2f)
                    {
                        _motor.Body.MarkFinal();
                        _state = 3;
                    }
                }
                else
                {
                    Vector3 target = seat + Vector3.up * FlightBody.LandAbove - fwd * FlightBody.LandBehind;
                    float dist = Vector3.Distance(transform.position, target);
                    // The facing hint grows from 0 at TurnFrom distance to 1 at the target.
                    _motor.Body.FaceHint(fwd, 1f - Mathf.Min(dist, RavenFlight.TurnFrom) / RavenFlight.TurnFrom);
                    float speed = _motor.Steer(target, _motor.Body.HomeSpeed(5f, Vector3.zero, 0f), true, dist < 4f ? 2f : 0f, dt, Vector3.zero, 1f, false);
                    // Flare rises as the distance falls below the landing's flare range, which is
                    // floored at 0.5 m.
                    _motor.Finish(dt, Mathf.Clamp01(1f - dist / Mathf.Max(0.5f, _motor.Landing().Flare)));
                    if (_motor.Body.CanLand(speed, Vector3.zero))
                    {
                        _life.NextLand = _motor.Landing();
                        BeginLand();
                    }
                }
            }
            else if (_state == 4)
            {
                Land();
                return;
            }
            // This != null catches a bird that Puff destroyed this frame. While landing, Land sets
            // the pose instead of the life.
            if (this != null && _life != null && _state != 4) _life.Apply();
        }

        void BeginLand()
        {
            _state = 4;
            _motor.Grounded();
            _life.VanillaFly = false;
            _life.Still = false;
            Quaternion seatRot = _seat.rotation * Quaternion.Euler(Shoulder.Rotation);
            // The offset and rotation are stored in the seat's frame, so Land blends toward the
            // seat even if the seat moves.
            _landOff = Quaternion.Inverse(seatRot) * (transform.position - _seat.position);
            _landFromRot = Quaternion.Inverse(seatRot) * transform.rotation;
            _clip = _life.BeginLand();
            _settle = Time.time;
        }

        void Land()
        {
            Quaternion seatRot = _seat.rotation * Quaternion.Euler(Shoulder.Rotation);
            float k;
            bool going;
            if (_clip)
            {
                going = _life.StepLand(out k);
            }
            else
            {
                // Without a clip, a 0.35 s smoothstep is used. A raw 0.5 stays 0.5, and a raw 0.25
                // becomes 0.15625.
                k = Mathf.Clamp01((Time.time - _settle) / 0.35f);
                going = k < 1f;
                k = k * k * (3f - 2f * k);
            }
            transform.position = _seat.position + seatRot * (_landOff * (1f - k));
            transform.rotation = Quaternion.Slerp(seatRot * _landFromRot, seatRot, Mathf.Clamp01(k * ShoulderPin.LandTurnRate));
            // Landing is forced to finish after 4 s.
            if (!going || Time.time - _settle > 4f) SitDown();
        }

        /// <summary>
        /// Dropping _life and _motor makes LateUpdate idle until the next takeoff.
        /// </summary>
        void SitDown()
        {
            AnimDirector.Release(gameObject, this);
            Perches.Seat(gameObject, _seat, Munin, Size, -1, null, null);
            _life = null;
            _motor = null;
            _state = 0;
            _swoopUntil = -1f;
        }

        internal void LeaveUp()
        {
            if (_state == StateUp) return;
            // Under a roof there is no room to fly up, so the bird puffs instead.
            if (_roofed)
            {
                Perches.Puff(gameObject, Munin, "out of its grave, that shoulder already has a raven (no sky over the stone to fly up into)");
                return;
            }
            // The aim is UpHeight above the seat, scattered within 5 m sideways.
            Vector2 spread = Random.insideUnitCircle * 5f;
            _upAim = _seat.position + Vector3.up * UpHeight + new Vector3(spread.x, 0f, spread.y);
            // A landing bird is seated first so TakeOff can launch it again toward the upward aim.
            if (_state == 4) SitDown();
            if (_state == 0) TakeOff(_upAim);
            else if (_state != 1 && _motor != null && _motor.Body != null) _motor.Body.NewLeg();
            // If the launch failed, the bird puffs instead of flying up.
            if (_state == 0 || _motor == null || _life == null)
            {
                Perches.Puff(gameObject, Munin, "out of its grave, that shoulder already has a raven");
                return;
            }
            _swoop = null;
            _swoopUntil = -1f;
            _state = StateUp;
            _since = Time.time;
            Player p = PerchView.PlayerOf(Owner);
            if (p != null && p == Player.m_localPlayer && Plugin.Instance != null)
                Plugin.Instance.Log(Plugin.RavenName(Munin) + " leaves its grave upwards: that shoulder already has a raven");
        }

        /// <summary>
        /// Leaves the bird GameObject in the world, unparented, and records its pose through
        /// NoteLeft. Only this component is removed, and _yielded stops OnDestroy from releasing
        /// twice.
        /// </summary>
        internal void HandOver()
        {
            Player p = PerchView.PlayerOf(Owner);
            AnimDirector.Release(gameObject, this);
            transform.SetParent(null, true);
            Perches.NoteLeft(Owner, Munin, transform.position, transform.rotation, gameObject);
            if (p != null && p == Player.m_localPlayer && Plugin.Instance != null)
                Plugin.Instance.Log(Plugin.RavenName(Munin) + " leaves its grave for the shoulder");
            _yielded = true;
            Destroy(this);
        }

        void OnDestroy()
        {
            if (!_yielded) AnimDirector.Release(gameObject, this);
            if (_seat != null) Destroy(_seat.gameObject);
        }
    }
}
