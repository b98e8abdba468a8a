/*
 * Keeps a raven bird on its grave marker and guards the grave's raven item in the inventory
 * screens. Make places a seat marker on the stone's top and sits the bird there. Update decides
 * once a second whether it takes off or comes back. LateUpdate flies it through circling,
 * approach, final approach, landing glide and the upward exit, and SitDown returns it to the seat.
 * LeaveUp, HandOver, Swoop and Yield are called from outside and either change the state or end
 * the component. The Harmony patches add birds when tombstones wake and keep the grave's raven in
 * its box according to GraveRavens.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // One bird sitting on its raven's grave marker. It perches on a seat over the stone, now and
    // then takes off and circles low over the grave, comes back and lands on the seat again,
    // hunts the creature that killed the one in the grave (Munin), and either leaves upwards
    // (LeaveUp) or goes over to the shoulder (HandOver) when told to.
    internal class GraveBird : MonoBehaviour, IRavenUser
    {
        /// <summary>
        /// Label passed to the motor's TakeoffVelocity and Launch calls in TakeOff.
        /// </summary>
        private const string Name = "над могилою";
        /// <summary>
        /// The climb aims at the seat plus this height, shifted up to 5 m sideways. Because UpGone
        /// is 30, the bird is removed about ten metres before it reaches that aim point.
        /// </summary>
        internal static float UpHeight = 40f;   // how high above the seat it climbs when leaving
        internal static float UpGone = 30f;     // gone once this far above the seat
        // how long the climb may take before it just puffs away
        internal static float UpSeconds = 9f;
        /// <summary>
        /// Counted from _since, which is set when the return (state 2) begins. After 25 s in states
        /// 2 or 3 the bird is put straight onto the seat, with feathers at both ends.
        /// </summary>
        internal static float GiveUp = 25f;     // the approach may not take all day

        /// <summary>
        /// Set only by Make. If Grave turns null, Update starts its ten-second lost-grave
        /// countdown.
        /// </summary>
        internal TombStone Grave;
        internal ItemDrop.ItemData Item;
        /// <summary>
        /// Hashed for the ring phase, the seat's turn and the sit roll of each period, so the same
        /// id always gives the same values.
        /// </summary>
        internal string RavenId;
        /// <summary>
        /// Looked up through PerchView.PlayerOf for the flight life and for the log notes.
        /// </summary>
        internal long Owner;
        internal bool Munin;
        private int _index;            // which side of the stone, 0/1
        private int _level;            // this bird's level (Trust)
        private Transform _seat;       // seat marker on the stone
        private ShoulderLife _life;    // flight life while off the seat
        private RavenMotor _motor;     // flight motor while off the seat
        private int _state;            // 0 seated, 1 circling over the grave, 2 returning (approach
                                       // in), 3 final approach into the seat, 4 landing glide onto
                                       // the seat, 5 leaving upwards
        private Vector3 _upAim;         // where it climbs to when leaving
        private float _since;          // when the current state began
        /// <summary>
        /// Time the landing glide began. It drives the smooth settle and the 4 s cap in Land.
        /// </summary>
        private float _settle;
        /// <summary>
        /// Next time Update may decide: 0.5–2 s after Make the first time, then once every second.
        /// </summary>
        private float _decideAt;
        /// <summary>
        /// Phase offset from the id. For example, a hash ending in -1234 gives |-234| / 100 = 2.34,
        /// so the value always falls in 0 to 9.99.
        /// </summary>
        private float _ring;
        private bool _roofed;          // the grave is under a roof or very high up: stays, and never rises
        private bool _clip;            // the landing plays a touchdown clip
        private bool _yielded;         // handed off: stand down
        private Vector3 _landOff;      // offset from the seat at touchdown: the landing glides in
        /// <summary>
        /// Last grave position seen. FollowGrave re-seats only when the grave is more than 3 cm
        /// from it.
        /// </summary>
        private Vector3 _graveAt;
        private float _diagAt;
        /// <summary>
        /// Rotation when the glide starts, stored relative to the seat's sitting rotation so Land
        /// can turn it in.
        /// </summary>
        private Quaternion _landFromRot;
        private Player _swoop;         // a player to swoop at for a moment
        /// <summary>
        /// -1 means no swoop. Otherwise it is the time the current swoop ends.
        /// </summary>
        private float _swoopUntil = -1f;
        private float _lostAt = -1f;   // when the grave was found gone
        private Character _hunt;       // Munin only: the creature that killed the one in this grave
        private float _huntCaw;        // its cawing while it leads

        // stand down without releasing the animation hold
        public void Yield() { _yielded = true; Destroy(this); }

        /// <summary>
        /// The level is floored at 1, so a bird with trust 0 or below is still sized as level 1.
        /// </summary>
        private float Size => Shoulder.Scale * Shoulder.SizeFor(Mathf.Max(1, _level));

        /// <summary>
        /// Builds the seat, then a sitter of the same size as Size, dresses it with the outfit and
        /// rune codes, adds this component and fills its fields. Returns null when the seat or the
        /// sitter can't be made.
        /// </summary>
        internal static GraveBird Make(TombStone t, ItemDrop.ItemData item, bool munin, long owner,
                                       string id, int index)
        {
            Transform st = SeatOn(t, index, id);
            if (st == null) return null;
            int l = Trust.Level(item);
            GameObject go = Perches.Sitter(st, munin, Shoulder.Scale * Shoulder.SizeFor(Mathf.Max(1, l)));
            if (go == null) return null;
            Outfits.Dress(go, Outfits.Code(item));
            RavenWear.Dress(go, munin, RuneBook.ShownCode(item, owner));
            GraveBird bird = go.AddComponent<GraveBird>();
            bird.Grave = t;
            bird.Item = item;
            bird.RavenId = id;
            bird.Owner = owner;
            bird.Munin = munin;
            bird._index = index;
            bird._level = l;
            bird._seat = st;
            // Same phase formula as on _ring: the absolute hash mod 1000, divided by 100.
            bird._ring = Mathf.Abs(StringExtensionMethods.GetStableHashCode(id) % 1000) / 100f;
            // Roofed means above 3000 m, or anything on RavenMotor.Mask within 8 m straight up
            // from a point 0.4 m over the seat. FollowGrave repeats this test after a move.
            bird._roofed = st.position.y > 3000f
                           || Physics.Raycast(st.position + Vector3.up * 0.4f, Vector3.up, 8f,
                                              RavenMotor.Mask, QueryTriggerInteraction.Ignore);
            bird._graveAt = t.transform.position;
            // The random first delay keeps birds that woke together from all deciding in the same
            // frame.
            bird._decideAt = Time.time + UnityEngine.Random.Range(0.5f, 2f);
            return bird;
        }

        // the top of the stone: the largest solid collider's top (SitHere.TopOf, else its bounds),
        // or the stone's own model top when that sits a little higher; a no-collider stone gets a
        // point just above its origin; then a little to the side, across the lid
        private static Vector3 SeatPoint(TombStone t, int index)
        {
            // Picks the non-trigger collider with the largest bounds diagonal (compared squared).
            // Trigger volumes never count as the stone.
            Collider best = null;
            foreach (Collider c in t.GetComponentsInChildren<Collider>())
                if (c != null && !c.isTrigger
                    && (best == null || c.bounds.size.sqrMagnitude > best.bounds.size.sqrMagnitude))
                    best = c;
            Vector3 at;
            if (best == null)
                at = t.transform.position + Vector3.up * 0.8f;
            else if (!SitHere.TopOf(best, out at))
                at = new Vector3(best.bounds.center.x, best.bounds.max.y, best.bounds.center.z);
            // The model top wins only when it is 5 cm to 1.5 m above the collider top. With a
            // collider top at 1.00, a model top at 1.20 is used, but a model top at 2.80 is
            // ignored.
            if (ModelTop(t, out Vector3 model) && model.y > at.y + 0.05f && model.y < at.y + 1.5f)
                at = model;
            // Index 0 moves 12 cm to the stone's left and index 1 moves 12 cm to its right, so two
            // birds sit 24 cm apart.
            return at + t.transform.right * (index == 0 ? -0.12f : 0.12f);  // across the lid
        }

        // the top of the stone's largest visible model (text meshes left out): the average of
        // the vertices within 4 cm of the top; unreadable meshes keep their renderer bounds;
        // refused, there is no model to tell
        private static bool ModelTop(TombStone t, out Vector3 at)
        {
            at = Vector3.zero;
            MeshFilter on = null;
            float reach = 0f;
            // Skips filters with no mesh, no renderer or a disabled renderer, and any with a text
            // component. The one with the largest renderer bounds is kept.
            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>())
            {
                Renderer r = mf.GetComponent<Renderer>();
                if (mf.sharedMesh == null || r == null || !r.enabled
                    || mf.GetComponent<TextMesh>() != null || mf.GetComponent<TMPro.TMP_Text>() != null)
                    continue;
                float sq = r.bounds.size.sqrMagnitude;
                if (sq > reach) { reach = sq; on = mf; }
            }
            if (on == null) return false;
            Renderer pick = on.GetComponent<Renderer>();
            // Fallback at the top centre of the renderer bounds. It is returned as it is when the
            // mesh's vertices can't be read.
            at = new Vector3(pick.bounds.center.x, pick.bounds.max.y, pick.bounds.center.z);
            Mesh m = on.sharedMesh;
            if (!m.isReadable) return true;
            Vector3[] v = m.vertices;
            Transform tr = on.transform;
            // First pass finds the highest world-space vertex height. The second pass averages the
            // vertices near it.
            float top = float.MinValue;
            for (int i = 0; i < v.Length; i++)
            {
                float y = tr.TransformPoint(v[i]).y;
                if (y > top) top = y;
            }
            Vector3 sum = Vector3.zero;
            int n = 0;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 w = tr.TransformPoint(v[i]);
                // With a top at 1.30, vertices at 1.30 and 1.28 are averaged and one at 1.25 is
                // left out.
                if (w.y > top - 0.04f) { sum += w; n++; }
            }
            // An empty vertex array leaves n at 0, so the bounds top stays.
            if (n > 0) at = sum / n;
            return true;
        }

        // the grave can be moved: follow it, finding the seat again when it's really moved
        private void FollowGrave()
        {
            Vector3 at = Grave.transform.position;
            // Compared squared against 3 cm, so small shifts don't re-seat the bird every frame.
            if ((at - _graveAt).sqrMagnitude < 0.03f * 0.03f) return;
            _graveAt = at;
            _seat.position = SeatPoint(Grave, _index);
            // The roof test is run again, because the new spot may be covered or open.
            _roofed = _seat.position.y > 3000f
                      || Physics.Raycast(_seat.position + Vector3.up * 0.4f, Vector3.up, 8f,
                                         RavenMotor.Mask, QueryTriggerInteraction.Ignore);
        }

        // the seat marker on the stone, turned by a fixed angle taken from the raven's id
        private static Transform SeatOn(TombStone t, int index, string id)
        {
            GameObject go = new GameObject("RavenWatch_GraveSeat" + index);
            go.transform.position = SeatPoint(t, index);
            // 0–359 degrees from the absolute hash mod 360. This stays the same each time the
            // raven's seat is made.
            float a = Mathf.Abs(StringExtensionMethods.GetStableHashCode(id) % 360); // fixed, from the raven
            // The yaw is applied on top of the stone's forward, flattened. The tiny forward term
            // keeps LookRotation from getting a zero vector when the stone's forward points
            // straight up or down.
            go.transform.rotation = Quaternion.AngleAxis(a, Vector3.up)
                * Quaternion.LookRotation(Vector3.ProjectOnPlane(t.transform.forward, Vector3.up).normalized
                                          + Vector3.forward * 0.001f, Vector3.up);
            return go.transform;
        }

        // does it want to sit: untrusted, starving, a chilly quirk in rain or snow, a sleepy one
        // at night; otherwise a roll per state period (Norov.OutChance, more when stuffed), so a
        // bird doesn't change its mind once a second
        private bool WantSit()
        {
            ItemDrop.ItemData item = Item;
            // a bird with blood on its beak stays up, hunting
            if (_hunt != null) return false;
            // A roofed bird always wants to sit, so Update never launches it. The LeaveUp path
            // puffs it instead of climbing.
            if (item == null || _roofed) return true;
            if (Trust.Level(item) <= 0 || Satiety.Zone(item) == 0) return true;
            Norov.Quirk q = Norov.QuirkOf(item);
            if (q != null && q.Id == "chilly"
                && (Quirks.Raining() || Quirks.Snowing()) && !GearFx.ColdProof(item)
                && !BreedTraits.ColdProof(item))
                return true;
            if (q != null && q.Id == "sleepy" && EnvMan.IsNight())
                return true;
            // ZNet time is used when a ZNet exists, otherwise local time. Dividing by StateSeconds
            // gives the period number.
            double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            long period = (long)(t / GraveRavens.StateSeconds);
            // Masking the sign bit gives 0 to int.MaxValue, scaled to 0–1. The roll changes only
            // when the period does.
            float roll = (StringExtensionMethods.GetStableHashCode(RavenId + ":" + period) & 0x7fffffff)
                         / (float)int.MaxValue;
            // For example, if SitBase were 0.3 and OutChance 1.5, the chance would be 0.2. An
            // OutChance below 0.25 counts as 0.25. The clamp keeps at least a 10% chance to sit
            // and 15% to stay up.
            float chance = GraveRavens.SitBase / Mathf.Max(0.25f, Norov.OutChance(item))
                           + (Satiety.Zone(item) == 4 ? GraveRavens.StuffedSit : 0f);
            return roll < Mathf.Clamp(chance, 0.1f, 0.85f);
        }

        private void Update()
        {
            // The seat marker is gone, so the whole bird object goes too.
            if (_seat == null) { Destroy(gameObject); return; }
            if (_state == 5) return;                 // gone upwards: LateUpdate flies it out
            if (Grave == null)
            {
                // the grave is gone: wait a while before puffing away
                if (_lostAt < 0f) { _lostAt = Time.time; return; }
                // The grave must stay gone for more than 10 s. A grave that returns within that
                // time is followed again.
                if (Time.time - _lostAt > 10f)
                    Perches.Puff(gameObject, Munin, "its grave gone");
                return;
            }
            FollowGrave();
            // Decisions run once a second. FollowGrave still runs every frame.
            if (Time.time < _decideAt) return;
            _decideAt = Time.time + 1f;
            // Hunt runs before WantSit, so a target found now makes WantSit say no in the same
            // tick.
            if (Munin) Hunt();
            bool sit = WantSit();
            // Only a seated bird is launched here. States 2–4 are left to LateUpdate.
            if (_state == 0 && !sit) TakeOff();                           // off the stone
            else if (_state == 1)
            {
                // circling: come back to the seat once it wants to sit and no swoop is running
                if (sit && _swoopUntil < Time.time)
                {
                    // Starts the return, and with it the GiveUp clock.
                    _state = 2;
                    _since = Time.time;
                }
            }
        }

        private Player OwnerOrMe
        {
            get
            {
                Player p = PerchView.PlayerOf(Owner);
                // Falls back to the local player. TakeOff does nothing when neither player exists.
                return p != null ? p : Player.m_localPlayer;
            }
        }

        private void TakeOff() => TakeOff(RingAim());
        /// <summary>
        /// The order matters: sitting poses are removed, the model switches to the flying template,
        /// the bird is unparented keeping its world pose, then the flight life and the animation
        /// hold are added, and finally the motor. Without a motor, SitDown undoes all of it.
        /// </summary>
        private void TakeOff(Vector3 aim)
        {
            Player p = OwnerOrMe;
            if (p == null) return;
            foreach (PerchPose pz in GetComponents<PerchPose>())
                UnityEngine.Object.DestroyImmediate(pz); // the sitting pose is released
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
            // The hold is registered with this component as holder. SitDown, HandOver or OnDestroy
            // release it.
            AnimDirector.Take(gameObject, RavenAct.Outing, this, "over its grave");
            _motor = RavenMotor.Of(gameObject, Munin);
            if (_motor == null)
            {
                // nothing to fly it: sit
                SitDown();
                return;
            }
            // The aim is a ring point, or the climb point when LeaveUp calls.
            _motor.Launch(_motor.TakeoffVelocity(aim, Vector3.zero, Name), Name, 1f);
            _state = 1;
            _since = Time.time;
        }

        // the creature that killed the one in this grave (never under a roof): Munin goes back to
        // circling, now over it, and caws at it every 8-14 s
        private void Hunt()
        {
            Character was = _hunt;
            // The target is fetched again every decision, so it drops to null when BloodRevenge no
            // longer names one. A roofed bird never hunts.
            _hunt = _roofed ? null : BloodRevenge.HuntOf(Grave);
            if (_hunt == null) return;
            // a fresh target while returning to the seat: back to the circle on a new leg
            if (was == null && _state != 0 && _state != 1 && _state != 4
                && _motor != null && _motor.Body != null)
            {
                _motor.Body.NewLeg();
                _state = 1;
            }
            // Caws only while circling, at random 8–14 s gaps.
            if (_state == 1 && Time.time >= _huntCaw)
            {
                _huntCaw = Time.time + UnityEngine.Random.Range(8f, 14f);
                ScreamFx.CawAt(transform, transform.position, 0.8f, 0.85f);      // the target alert
            }
        }

        // where it's circling: over the hunted creature's head, or low over the grave on the
        // bird's own phase, the two sides turning opposite ways
        private Vector3 RingAim()
        {
            // The id phase shifts the noise and the bob, so two birds don't move in step.
            float t = Time.time + _ring;
            // Over a target, the ring is 2.6 m plus twice its body radius above it. Over the
            // grave, Munin circles 3.2 m up on a 2.8–3.6 m radius and the other bird 3.8 m up on
            // 3.6–4.6 m. Index picks the turning direction. The vertical bob is added to the grave
            // ring only.
            return _hunt != null
                ? CirclePlan.Ring(transform.position, _hunt.transform.position + Vector3.up * (Body.Radius(_hunt) * 2f + 2.6f),
                                  Mathf.Lerp(2.4f, 3.2f, Mathf.PerlinNoise(t * 0.20f, _ring)), 40f, 1f)
                : CirclePlan.Ring(transform.position,
                                  _seat.position + Vector3.up * (Munin ? 3.2f : 3.8f),
                                  Munin ? Mathf.Lerp(2.8f, 3.6f, Mathf.PerlinNoise(t * 0.15f, _ring))
                                        : Mathf.Lerp(3.6f, 4.6f, Mathf.PerlinNoise(t * 0.08f, _ring)),
                                  Munin ? 38f : 30f, _index == 0 ? 1f : -1f)
                     + Vector3.up * (Munin ? Mathf.Sin(t * 0.6f) * 0.4f : Mathf.Sin(t * 0.4f) * 0.6f);
        }

        // take the grave's bird up to swoop at a player, or refresh a swoop already running
        internal void Swoop(Player p)
        {
            // A leaving bird can't be called back to swoop.
            if (p == null || _state == 5) return;
            if (_state == 0) TakeOff();
            if (_state == 0 || _state == 4) return;                          // couldn't take off, or landing
            if (_state != 1 && _motor != null && _motor.Body != null)        // out of the approach on a new leg
                _motor.Body.NewLeg();
            _swoop = p;
            // Each call extends the swoop to 1.4 s from now.
            _swoopUntil = Time.time + 1.4f;
            // State 1 with a running swoop also keeps Update from starting the return.
            _state = 1;
        }

        private void Feathers(Vector3 at)
        {
            Raven template = Shoulder.Template(Munin);
            // Plays the template's despawn effect at the point given, if there is one.
            if (template != null && template.m_despawnEffect != null)
                RavenFx.Own(template.m_despawnEffect, at, transform.rotation, null);
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // Horizontal unit direction. A near-vertical vector gives world forward, so the
            // approach maths never divides by zero.
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        // flight while off the seat
        private void LateUpdate()
        {
            // Nothing happens while seated or while nothing flies the bird.
            if (_state == 0 || _motor == null || _life == null) return;
            float dt = Time.deltaTime;
            if (_state == 5)
            {
                // climbing away: gone once high enough, or puffed away after a while
                _motor.Steer(_upAim, _motor.Body != null ? _motor.Body.Style.Cruise : 5f, false, 0f, dt,
                             Vector3.zero, 1f, false);
                _motor.Finish(dt, 0f);
                // Measured from the seat: more than 30 m up and the bird is removed.
                if (transform.position.y - _seat.position.y > UpGone)
                {
                    Destroy(gameObject);
                    return;
                }
                // Still not high enough after 9 s, so it puffs away instead.
                if (Time.time - _since > UpSeconds)
                {
                    Perches.Puff(gameObject, Munin, "flew up from its grave: that shoulder has a raven");
                    return;
                }
            }
            else if (_state == 1)
            {
                // circling, or swooping at a player's head for a moment
                bool swooping = _swoop != null && Time.time < _swoopUntil;
                Vector3 aim = swooping ? _swoop.GetHeadPoint() : RingAim();
                // Speed is cruise times 1.2 while swooping, 0.7 for Munin and 0.55 for the other
                // bird. It is 5 when there is no flight body.
                _motor.Steer(aim, _motor.Body != null
                    ? _motor.Body.Style.Cruise * (swooping ? 1.2f : Munin ? 0.7f : 0.55f) : 5f, false,
                    swooping ? 1.5f : 0f, dt, Vector3.zero, swooping ? 0.5f : 1f, false);
                _motor.Finish(dt, 0f);
                // diagnostics: every few seconds per raven, with what matters
                if (Time.time >= _diagAt && Plugin.Instance != null)
                {
                    _diagAt = Time.time + 5f;
                    var act = AnimDirector.Of(gameObject);
                    Plugin.Instance.Log("Grave raven " + Plugin.RavenName(Munin) + " circling: act " + act
                        + ", body " + (_motor.Body != null) + ", " + _life.FlyState());
                }
            }
            else if (_state == 2 || _state == 3)
            {
                if (_motor.Body == null || Time.time - _since > GiveUp)
                {
                    // no in-flight control, or the approach took too long: sit now
                    Feathers(transform.position);
                    Feathers(_seat.position);
                    SitDown();
                    return;
                }
                Vector3 seat = _seat.position;
                Vector3 f = Flat(_seat.forward);
                if (_state == 2)
                {
                    // rejoin above the grave, then approach into the seat from behind
                    Vector3 land = seat - f * 1.6f + Vector3.up * 1.2f;
                    _motor.Steer(land, _motor.Body.Style.Cruise, true, 0f, dt, Vector3.zero, 1f, false);
                    _motor.Finish(dt, 0f);
                    // Final approach starts within 1.2 m of the rejoin point or within 2 m of the
                    // seat, whichever comes first.
                    if (Vector3.Distance(transform.position, land) < 1.2f
                        || Vector3.Distance(transform.position, seat) < 2f)
                    {
                        _motor.Body.MarkFinal();
                        _state = 3;
                    }
                }
                else
                {
                    Vector3 target = seat + Vector3.up * FlightBody.LandAbove - f * FlightBody.LandBehind;
                    float d3 = Vector3.Distance(transform.position, target);
                    // The facing hint grows from 0 at TurnFrom distance to 1 at the target. For
                    // example, if TurnFrom were 4, it would be 0.75 at 1 m.
                    _motor.Body.FaceHint(f, 1f - Mathf.Min(d3, RavenFlight.TurnFrom) / RavenFlight.TurnFrom);
                    float sp = _motor.Steer(target, _motor.Body.HomeSpeed(5f, Vector3.zero, 0f),
                        true, d3 < 4f ? 2f : 0f, dt, Vector3.zero, 1f, false);
                    // The flare blend goes from 0 far out to 1 at the target. Flare is floored at
                    // 0.5 so the division stays finite.
                    _motor.Finish(dt, Mathf.Clamp01(1f - d3 / Mathf.Max(0.5f, _motor.Landing().Flare)));
                    if (_motor.Body.CanLand(sp, Vector3.zero))
                    {
                        // The landing data goes to the flight life before BeginLand, which starts
                        // its touchdown.
                        _life.NextLand = _motor.Landing();
                        BeginLand();
                    }
                }
            }
            else if (_state == 4)
            {
                // Returns before Apply, because during the glide Land sets the transform itself.
                Land();
                return;
            }
            // Skipped when the component was destroyed this frame, when SitDown cleared the life,
            // or during the glide.
            if (this != null && _life != null && _state != 4)
                _life.Apply();
        }

        // the approach ended: keep the pose relative to the seat and glide from it onto the seat
        private void BeginLand()
        {
            _state = 4;
            _motor.Grounded();
            _life.VanillaFly = false;
            _life.Still = false;
            // The sitting rotation is the seat's rotation with Shoulder.Rotation applied.
            Quaternion fig = _seat.rotation * Quaternion.Euler(Shoulder.Rotation);
            // The offset and rotation are kept in seat space, so the glide follows the seat if the
            // grave moves during it.
            _landOff = Quaternion.Inverse(fig) * (transform.position - _seat.position);
            _landFromRot = Quaternion.Inverse(fig) * transform.rotation;
            // The return value chooses between the touchdown clip and the smooth settle in Land.
            _clip = _life.BeginLand();
            _settle = Time.time;
        }

        private void Land()
        {
            Quaternion fig = _seat.rotation * Quaternion.Euler(Shoulder.Rotation);
            float t;
            bool clip;
            if (_clip)
                clip = _life.StepLand(out t);
            else
            {
                // no touchdown clip: a short smooth settle instead
                t = Mathf.Clamp01((Time.time - _settle) / 0.35f);
                clip = t < 1f;
                // Smoothstep: a linear 0.25 becomes 0.156 and 0.5 stays 0.5, easing in and out.
                t = t * t * (3f - 2f * t);
            }
            // The stored offset shrinks to zero as t reaches 1.
            transform.position = _seat.position + fig * (_landOff * (1f - t));
            // LandTurnRate scales t, so the turn can finish before the glide does.
            transform.rotation = Quaternion.Slerp(fig * _landFromRot, fig,
                Mathf.Clamp01(t * ShoulderPin.LandTurnRate));
            // Sits when the clip or settle ends, or after 4 s in any case.
            if (!clip || Time.time - _settle > 4f) SitDown();
        }

        // back on the seat: release the animation hold and sit again
        private void SitDown()
        {
            AnimDirector.Release(gameObject, this);
            Perches.Seat(gameObject, _seat, Munin, Size); // replaces the motor component itself
            _life = null;
            _motor = null;
            _state = 0;
            // Clears the swoop so the next takeoff starts plainly circling.
            _swoopUntil = -1f;
        }

        // the shoulder already has a raven: leave the grave upwards and vanish once high enough
        // (LateUpdate); under a roof, or with nothing to fly it, it just puffs away
        internal void LeaveUp()
        {
            // Repeat calls are ignored once the bird is leaving.
            if (_state == 5) return;
            if (_roofed)
            {
                Perches.Puff(gameObject, Munin, "out of its grave, that shoulder already has a raven (no sky over the stone to fly up into)");
                return;
            }
            // Random sideways offset within 5 m, so two leaving birds don't climb along one line.
            Vector2 round = UnityEngine.Random.insideUnitCircle * 5f;
            _upAim = _seat.position + Vector3.up * UpHeight + new Vector3(round.x, 0f, round.y);
            // SitDown sets state 0, so the takeoff below runs next.
            if (_state == 4) SitDown();  // the landing glide is abandoned
            if (_state == 0) TakeOff(_upAim);
            else if (_state != 1 && _motor != null && _motor.Body != null) _motor.Body.NewLeg();
            // Nothing could fly it, so it leaves by puff.
            if (_state == 0 || _motor == null || _life == null)
            {
                Perches.Puff(gameObject, Munin, "out of its grave, that shoulder already has a raven");
                return;
            }
            _swoop = null;
            _swoopUntil = -1f;
            _state = 5;
            _since = Time.time;
            // the note belongs to whoever's raven it is
            Player p = PerchView.PlayerOf(Owner);
            if (p != null && p == Player.m_localPlayer && Plugin.Instance != null)
                Plugin.Instance.Log(Plugin.RavenName(Munin) + " leaves its grave upwards: that shoulder already has a raven");
        }

        // the raven goes from the grave to the shoulder: note where it left from, then stand down
        internal void HandOver()
        {
            Player p = PerchView.PlayerOf(Owner);
            // Releases the hold and unparents, keeping the world pose, so NoteLeft records exactly
            // where the bird left from.
            AnimDirector.Release(gameObject, this);
            transform.SetParent(null, true);
            Perches.NoteLeft(Owner, Munin, transform.position, transform.rotation, gameObject);
            if (p != null && p == Player.m_localPlayer && Plugin.Instance != null)
                Plugin.Instance.Log(Plugin.RavenName(Munin) + " leaves its grave for the shoulder");
            // Set before Destroy so OnDestroy doesn't release the hold a second time.
            _yielded = true;
            Destroy(this);
        }

        private void OnDestroy()
        {
            // Runs for every ending except a yield. The seat marker is always removed with the
            // component.
            if (!_yielded) AnimDirector.Release(gameObject, this);
            if (_seat != null) UnityEngine.Object.Destroy(_seat.gameObject);
        }
    }

    // a grave wakes: if it holds a raven, its bird is put on it
    [HarmonyPatch(typeof(TombStone), "Awake")]
    internal static class GraveRavensSeePatch
    {
        private static void Postfix(TombStone __instance)
        {
            // Exceptions are swallowed so a failure never stops the tombstone's own Awake.
            try { GraveRavens.Add(__instance); } catch { }
        }
    }

    // clicking a raven in somebody else's open grave box takes nothing: the clicked grid being
    // the open container's grid and that container being a foreign grave is the tell
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]  // double click
    internal static class GraveRavensClickPatch
    {
        /// <summary>
        /// Private InventoryGui fields read by reflection. If either is missing, Blocked returns
        /// false; ToShoulder needs only the grid.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Grid =
            HarmonyLib.AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
        private static readonly System.Reflection.FieldInfo Current =
            HarmonyLib.AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        // somebody else's grave box that's open: nobody may take the raven from it; NoTaking says so
        internal static bool Blocked(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Only raven items are considered. Anything else passes untouched.
            if (gui == null || grid == null || item == null
                || !RavenItem.IsRaven(item, out bool munin)) return false;
            // The clicked grid must be the open container's grid, not the player's own.
            if (Grid == null || Current == null || !object.ReferenceEquals(Grid.GetValue(gui), grid))
                return false;
            if (!(Current.GetValue(gui) is Container c)) return false;
            if (GraveRavens.ForeignGraveOf(c.GetInventory()) == null) return false;
            // Tells the player and blocks the click.
            GraveRavens.NoTaking(munin);
            return true;
        }

        // your own grave's raven onto your shoulder: the clicked grid is the open container's,
        // that inventory is your own grave (GraveRavens.OwnGrave), and RavenSeat.FromGrave takes it
        internal static bool ToShoulder(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (gui == null || grid == null || item == null
                || !RavenItem.IsRaven(item, out _)) return false;
            if (Grid == null || !object.ReferenceEquals(Grid.GetValue(gui), grid)) return false;
            Inventory inv = grid.GetInventory();
            // True only when the inventory is the player's own grave and RavenSeat.FromGrave took
            // the raven.
            return GraveRavens.OwnGrave(inv) && RavenSeat.FromGrave(Player.m_localPlayer, inv, item);
        }

        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Returning false skips the game's own handling. On any exception the click goes
            // through as usual.
            try { return !Blocked(__instance, grid, item); }
            catch { return true; }
        }
    }

    // right-click moves to the other inventory: same rule as above, or onto your own shoulder
    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class GraveRavensRightClickPatch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            try
            {
                // The click is blocked first. ToShoulder is tried only when not blocked, and a
                // raven moved to the shoulder also skips the normal move.
                return !GraveRavensClickPatch.Blocked(__instance, grid, item)
                    && !GraveRavensClickPatch.ToShoulder(__instance, grid, item);
            }
            catch { return true; }
        }
    }

    // the grave keeps its raven: AddItem refuses it wherever GraveRavens.Keeps says so
    [HarmonyPatch]
    internal static class GraveRavensKeepPatch
    {
        /// <summary>
        /// Patches all three AddItem overloads, so no route around the rule remains.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return HarmonyLib.AccessTools.Method(typeof(Inventory), "AddItem",
                new System.Type[] { typeof(ItemDrop.ItemData) });
            yield return HarmonyLib.AccessTools.Method(typeof(Inventory), "AddItem",
                new System.Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) });
            yield return HarmonyLib.AccessTools.Method(typeof(Inventory), "AddItem",
                new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int),
                                    typeof(bool) });
        }

        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (!GraveRavens.Keeps(__instance, item)) return true;
                // Setting the result to false and returning false makes AddItem report a refusal
                // without running.
                __result = false;
                return false;
            }
            catch (Exception e) { PatchGuard.Fail("GraveRavensKeepPatch", e); return true; }
        }
    }

    // taking everything from a box goes through Inventory.MoveAll: GraveRavens.TakeAllBut
    // decides whether it goes ahead
    [HarmonyPatch(typeof(Inventory), "MoveAll")]
    internal static class GraveRavensTakeAllPatch
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory)
        {
            // GraveRavens.TakeAllBut's answer decides whether MoveAll runs. An exception lets it
            // run.
            try { return GraveRavens.TakeAllBut(__instance, fromInventory); }
            catch { return true; }
        }
    }
}
