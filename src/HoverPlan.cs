/*
 * Drives a raven that hovers near its player and sometimes lands on the ground beside them or on
 * their body. The client whose local player owns the raven chooses the mode and the ground moves,
 * and writes them into one packed long on the player's ZDO. Other clients read that long and
 * replay the same turns, steps and hops. In the air, Step steers toward a drifting offset from the
 * hover point. On the ground, Down first flies to the spot and lands (phase 0), then plays turn,
 * step and hop acts through Choose, Begin, Play and End (phase 1). TakeOff returns to the air, and
 * the OnChest map lets only one raven sit on each player's body.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal sealed class HoverPlan : FlightPlan
    {
        /// <summary>
        /// Air state: _spotSec is the whole Net second for which _spot was last rolled, and it is
        /// -1 until the first roll. _spotNow eases toward _spot. _airRot and _airSet hold the
        /// smoothed idle rotation used by AliveInAir.
        /// </summary>
        private long _spotSec = -1; private Vector3 _spot, _spotNow; private Quaternion _airRot; private bool _airSet;
        internal static float GroundChance = 0.35f;
        internal static float OnYouChance = 0.30f;
        internal static float RethinkMin = 18f;
        internal static float RethinkMax = 40f;
        internal static float RethinkChance = 0.35f;
        // ── Хто кого займає: одна людина — один ворон на ній.
        private static readonly Dictionary<Player, bool> OnChest = new Dictionary<Player, bool>();
        /// <summary>
        /// Scratch list reused by Prune, so dead keys are removed after enumerating OnChest rather
        /// than during it.
        /// </summary>
        private static readonly List<Player> Gone = new List<Player>();
        /// <summary>
        /// ZDO keys for the packed ground state, one per raven, so both ravens of a player can be
        /// written at once.
        /// </summary>
        private static readonly int KeyH = StringExtensionMethods.GetStableHashCode("RavenWatch_HoverH");
        private static readonly int KeyM = StringExtensionMethods.GetStableHashCode("RavenWatch_HoverM");
        private static readonly Dictionary<Player, Transform> Chests = new Dictionary<Player, Transform>();
        internal static float OnYouAlong = 0.6f;
        internal static float OnYouUp = 0.14f;
        private static readonly Dictionary<Player, Transform> HipsOf = new Dictionary<Player, Transform>();
        internal static float FloorUp = 0.6f;
        internal static float FloorDrop = 1f;
        internal static float FireKeep = 1f;
        internal static float LandEase = 0.30f;
        internal static float StepTurnDeg = 35f;
        internal static float StepGo = 0.07f;
        internal static float HopLong = 0.25f;
        internal static float GroundStepH = 0.22f;
        internal static float GroundStepM = 0.16f;
        internal static float HopTimeH = 0.42f;
        internal static float HopTimeM = 0.34f;
        internal static float HopHigh = 0.08f;
        /// <summary>
        /// _sent is the last packed value written, so Write skips unchanged frames. _hopSeen is the
        /// last act counter a reader has replayed.
        /// </summary>
        private long _sent = -1, _hopSeen = -1;
        internal enum Way { Air, Ground, OnYou }
        private Way _way;
        private int _phase;                   // 0 — летить до місця, 1 — сидить
        private float _rethinkAt;
        private float _beatUntil, _glideUntil, _dangleAt, _dangleUntil;
        private float _hopAt, _peckAt;
        private Vector3 _foot, _rel;          // точка на землі / відносно гравця
        private float _yaw, _sink;
        private Player _claimed;              // на кому сіли
        private bool _claimedMunin;
        private bool _gliding, _dangling;
        private int _hopN;
        private float _floorY, _floorNear;
        private static int _mask;
        /// <summary>
        /// Starts far outside any ground offset used here (those stay within about 1.7), so the
        /// first Spot call always casts for the floor.
        /// </summary>
        private Vector3 _floorFor = new Vector3(999, 0, 0);
        // Ступає та підстрибує досліджуючи.
        private float _yawCur;
        private Vector3 _landFrom;
        private float _downAt = -10f;
        private bool _fire;
        /// <summary>
        /// Act now playing: 0 none, 1 turn, 2 step, 3 hop. _actKind is the same value kept for
        /// packing into the network word.
        /// </summary>
        private int _act;
        private float _actAt, _turnLen, _goLen, _stepT, _hopT;
        private int _turnSteps, _goSteps;
        private Vector3 _from, _to;
        private float _yawFrom, _yawGo;
        private bool _flicked;
        private bool _munin;
        private int _actKind; // 0 задум / 1 поворот / 2 крок / 3 стрибок
        /// <summary>
        /// True only once the raven has landed and is sitting, on the ground or on the body.
        /// </summary>
        internal bool OnGround => _way != Way.Air && _phase == 1;
        internal override string Name => "танець";

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            return pin.HoverPoint(facing);
        }

        internal override void Begin()
        {
            // Releases any body claim left from an earlier run before the mode resets to air.
            Unclaim();
            _way = Way.Air; _phase = 0; _rethinkAt = 0f; _sink = 0f;
            // -1 forces a fresh hover offset on the next air tick.
            _spotSec = -1;
        }

        /// The spot on the body is given back; someone else may sit there now.
        private void Unclaim()
        {
            // Removes the entry only if it still names this raven, so one raven leaving cannot
            // free the other raven's claim.
            if (_claimed != null && OnChest.TryGetValue(_claimed, out bool m) && m == _claimedMunin)
                OnChest.Remove(_claimed);
            _claimed = null;
        }

        /// Lying on the back: the emote is rest or relax. A sleeping body does not count.
        private static bool Lying(Player p)
        {
            if (p == null || p.IsSleeping()) return false;
            ZDO z = NetFlag.Zdo(p);
            // The emote is read from the player's ZDO, so this also works for remote players. A
            // missing ZDO reads as no emote.
            string em = z != null ? z.GetString(ZDOVars.s_emote, "") : "";
            return string.Equals(em, "rest", StringComparison.OrdinalIgnoreCase) || string.Equals(em, "relax", StringComparison.OrdinalIgnoreCase);
        }

        /// Stays put: still while sitting or lying, or settled down by a fire.
        private static bool Stay(ShoulderPin pin) => Still(pin.Player) || Fireside.Down(pin.Player, pin.Munin);
        private static bool Still(Player p)
        {
            if (p == null || p.IsSleeping()) return false;
            // Speed must stay below 0.5, because the squared magnitude limit is 0.25.
            return (Lying(p) || p.IsSitting()) && p.GetVelocity().sqrMagnitude < 0.25f;
        }

        /// Куди тепер: у повітря, на землю чи на тебе. Вирішує не щоразу,
        /// а раз на кілька десятків секунд.
        private void Rethink(RavenMotor m, ShoulderPin pin, Vector3 carry)
        {
            Player p = pin.Player;
            // Schedules the next decision before any early return, so Step's timer check is always
            // pushed forward.
            _rethinkAt = Time.time + UnityEngine.Random.Range(RethinkMin, RethinkMax);
            Way way = Way.Air;
            bool fire = Fireside.Down(p, pin.Munin);
            if (fire) way = Way.Ground;
            else if (Still(p))
            {
                // The body counts as taken only when the other raven has claimed it; this raven's
                // own claim does not block it.
                bool taken = OnChest.TryGetValue(p, out bool mine) && mine != pin.Munin;
                float d = UnityEngine.Random.value;
                // One roll d in [0,1) picks the mode. Below 0.30 it lands on a lying body, below
                // 0.65 it lands on the ground, otherwise it stays in the air. If the body is
                // taken, d below 0.30 still falls into the ground band.
                if (Lying(p) && !taken && d < OnYouChance) way = Way.OnYou;
                else if (d < OnYouChance + GroundChance) way = Way.Ground;
            }
            if (way == _way) return;
            Vector3 spot = Vector3.zero;
            // When no usable ground spot is found, the raven stays in the air instead.
            if (way == Way.Ground && !(fire ? FireSpot(p, out spot) : GroundSpot(p, out spot))) way = Way.Air;
            if (way == _way) return;
            // TakeOff does nothing while already in the air. From the ground it launches and
            // releases the claim before the new mode is set.
            TakeOff(m, pin, carry);
            Leave(pin);
            _way = way; _phase = 0;
            // Prune runs before adding a claim, so destroyed players do not pile up in the static
            // map.
            if (way == Way.OnYou) { Prune(); OnChest[p] = pin.Munin; _claimed = p; _claimedMunin = pin.Munin; }
            if (way == Way.Ground) _rel = spot;
        }

        /// Гравці, що пішли, випадають із карти.
        private static void Prune()
        {
            Gone.Clear();
            // Destroyed Unity objects compare equal to null here, so this catches players who have
            // left.
            foreach (Player p in OnChest.Keys) if (p == null) Gone.Add(p);
            foreach (Player p in Gone) OnChest.Remove(p);
        }

        private void Leave(ShoulderPin pin)
        {
            Unclaim();
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            ShoulderLife life = pin.Life;
            // Only the owning client decides and writes. Every other client mirrors the written
            // state through Read.
            bool mine = System.Object.ReferenceEquals(pin.Player, Player.m_localPlayer);
            if (!mine) Read(m, pin, carry);
            else
            {
                // Decides when the timer has run out and one of these holds: this is the first
                // time, the RethinkChance roll passes, or the raven is on the ground but the
                // player is no longer still or settled.
                if (Time.time >= _rethinkAt
                    && (_rethinkAt <= 0f || UnityEngine.Random.value < RethinkChance
                        || (_way != Way.Air && !Stay(pin))))
                    Rethink(m, pin, carry);
                // Covers the case where the roll failed and Rethink did not run, so the next check
                // is rescheduled anyway.
                if (Time.time >= _rethinkAt) _rethinkAt = Time.time + UnityEngine.Random.Range(RethinkMin, RethinkMax);
                // Leaves the ground at once when the player gets up, without waiting for the
                // timer.
                if (_way != Way.Air && !Stay(pin)) TakeOff(m, pin, carry);
            }
            if (_way != Way.Air) { Down(m, pin, facing, carry, dt); if (mine) Write(pin); return; }
            if (life != null) life.Hovering = true;
            // A new hover offset may be rolled only once per whole Net second.
            long sec = (long)Net;
            if (sec != _spotSec)
            {
                bool first = _spotSec < 0;
                _spotSec = sec;
                // The first air tick always picks an offset. Later seconds re-pick only when Dice
                // returns less than 0.2222.
                if (first || Dice(pin, 31, sec) < 0.22222222f)
                {
                    // Mirrors the sideways offset, so Munin sits on the opposite side from the
                    // other raven.
                    float s = pin.Munin ? -1f : 1f;
                    _spot = new Vector3(Mathf.Lerp(-0.15f, 0.35f, Dice(pin, 32, sec)) * s, Mathf.Lerp(-0.10f, 0.35f, Dice(pin, 33, sec)), Mathf.Lerp(-0.40f, 0.30f, Dice(pin, 34, sec)));
                }
            }
            // The offset drifts at 0.35 units per second, so a new roll glides instead of jumping.
            _spotNow = Vector3.MoveTowards(_spotNow, _spot, dt * 0.35f);
            Rhythm(life, dt, mine);
            if (mine) Write(pin);

            // _sink lowers the target by up to 0.30 during glides.
            m.Steer(pin.HoverPoint(facing) + facing * _spotNow + Vector3.down * _sink, 3.0f, true, 0f, dt, carry);
            m.Body.FaceHint(((Component)pin.Player).transform.forward);
            m.Finish(dt);
            // While the motor holds, the idle rotation is reset so the next airborne frame starts
            // fresh instead of slerping from a stale pose.
            if (m.Holding) { _airSet = false; return; }
            float lag = (m.Body.Vel - carry).magnitude;
            // Idle motion fades out as the raven lags its carrier. Lag of 0.5 or less gives full
            // weight, 2.5 or more gives none. At 1.5 the weight is 1 − 0.5 = 0.5.
            AliveInAir(pin, facing, 1f - Mathf.Clamp01((lag - 0.5f) / 2f));
        }
        private void Rhythm(ShoulderLife life, float dt, bool mine)
        {
            if (life == null) return;
            bool munin = life.Munin;
            float t = Time.time;
            if (!mine)
            {
                // Remote ravens only follow the received glide and dangle flags; timing comes from
                // the owner.
                life.HoverGlide = Mathf.MoveTowards(life.HoverGlide, _gliding ? 1f : 0f, dt * (_gliding ? 1.2f : 1.8f));
                _sink = Mathf.MoveTowards(_sink, _gliding ? 0.30f : 0f, dt * (_gliding ? 0.35f : 0.6f));
                life.Dangle = _dangling ? 1f : 0f;
                return;
            }
            // Once both windows expire, it schedules a wingbeat window and then, by chance, a
            // glide right after it. Munin gets longer beats, rarer glides and a faster pace.
            if (t >= _glideUntil && t >= _beatUntil)
            {
                _beatUntil = t + UnityEngine.Random.Range(munin ? 0.9f : 0.7f, munin ? 2.2f : 1.6f);
                _glideUntil = _beatUntil + (UnityEngine.Random.value < (munin ? 0.55f : 0.8f) ? UnityEngine.Random.Range(munin ? 0.35f : 0.6f, munin ? 0.8f : 1.5f) : 0f);
                life.HoverPace = UnityEngine.Random.Range(0.85f, 1.2f) * (munin ? 1.1f : 0.95f);
            }
            bool g = t >= _beatUntil && t < _glideUntil;
            _gliding = g;
            life.HoverGlide = Mathf.MoveTowards(life.HoverGlide, g ? 1f : 0f, dt * (g ? 1.2f : 1.8f));
            _sink = Mathf.MoveTowards(_sink, g ? 0.30f : 0f, dt * (g ? 0.35f : 0.6f));
            // Every 4 to 10 s there is a 40% chance to dangle the legs for 1.2 to 2.8 s.
            if (t >= _dangleAt)
            {
                _dangleAt = t + UnityEngine.Random.Range(4f, 10f);
                _dangleUntil = UnityEngine.Random.value < 0.4f ? t + UnityEngine.Random.Range(1.2f, 2.8f) : 0f;
            }
            life.Dangle = t < _dangleUntil ? 1f : 0f;
            _dangling = life.Dangle > 0.5f;
        }

        private void Write(ShoulderPin pin)
        {
            // Packs the state into bits: 0–1 mode, 2 glide, 3 dangle, 4–7 pace, 8–15 act counter,
            // 16–23 azimuth, 24–29 distance, 30–37 yaw, 38–39 act kind. For example, an offset of
            // (1,0,0) gives an azimuth of 90°, stored as 64. Its length 1.0 is stored as
            // round(0.5/1.2·63) = 26, which reads back as about 0.995.
            Vector3 flat = Vector3.ProjectOnPlane(_rel, Vector3.up);
            int az = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, 360f) / 360f * 255f) & 255;
            int dist = Mathf.Clamp(Mathf.RoundToInt((flat.magnitude - 0.5f) / 1.2f * 63f), 0, 63);
            int yw = Mathf.RoundToInt(Mathf.Repeat(_yaw, 360f) / 360f * 255f) & 255;
            // Pace is stored on a 0.8–1.25 scale in 4 bits. A pace of 1.0 stores as
            // round(0.2/0.45·15) = 7 and reads back as about 1.01.
            int pace = Mathf.Clamp(Mathf.RoundToInt((pin.Life != null ? pin.Life.HoverPace - 0.8f : 0.2f) / 0.45f * 15f), 0, 15);
            // _hopN acts as a change counter. Each new act bumps it, which is how a reader knows
            // to start replaying it.
            long v = (((long)_way) & 3) | ((_gliding ? 1L : 0L) << 2) | ((_dangling ? 1L : 0L) << 3) | (((long)pace) << 4) | (((long)(_hopN & 255)) << 8) | (((long)az) << 16) | (((long)dist) << 24) | (((long)yw) << 30) | (((long)(_actKind & 3)) << 38);
            if (v == _sent) return;
            ZDO z = NetFlag.Zdo(pin.Player, true);
            if (z == null) return;
            z.Set(pin.Munin ? KeyM : KeyH, v);
            _sent = v;
        }
        private void Read(RavenMotor m, ShoulderPin pin, Vector3 carry)
        {
            ZDO z = NetFlag.Zdo(pin.Player);
            if (z == null) return;
            long v = z.GetLong(pin.Munin ? KeyM : KeyH, 0L);
            Way w = (Way)(v & 3);
            _gliding = ((v >> 2) & 1L) != 0L;
            _dangling = ((v >> 3) & 1L) != 0L;
            if (pin.Life != null) pin.Life.HoverPace = 0.8f + ((v >> 4) & 15L) / 15f * 0.45f;
            int hop = (int)((v >> 8) & 255L);
            float az = ((v >> 16) & 255L) / 255f * 360f;
            float dist = 0.5f + ((v >> 24) & 63L) / 63f * 1.2f;
            _yaw = ((v >> 30) & 255L) / 255f * 360f;
            Vector3 rel = Quaternion.Euler(0f, az, 0f) * Vector3.forward * dist;
            // On a mode change, the reader first takes off. A new ground or body mode then starts
            // its approach at the received offset, and the current counter is marked as seen so no
            // stale act replays.
            if (w != _way)
            {
                TakeOff(m, pin, carry);
                if (w != Way.Air) { _way = w; _phase = 0; _rel = rel; _hopSeen = hop; }
            }
            if (_way == Way.Ground && _phase == 1 && hop != _hopSeen)
            {
                _hopSeen = hop;
                // a zero kind from an older version reads as a hop
                int kind = (int)((v >> 38) & 3L); if (kind == 0) kind = 3;
                // A new act arriving mid-act snaps the raven to the end of the old one first, so
                // the new one starts from where the owner stood.
                if (_act != 0) { _foot = _to; _yawCur = _yawGo; }
                Begin(pin, kind, rel, _yaw);
            }
        }

        // ── На землі (і на людині)
        private Vector3 Spot(ShoulderPin pin)
        {
            Player p = pin.Player;
            if (_way == Way.OnYou)
            {
                Transform chest = Chest(p), hips = Hips(p);
                // On the body, the raven sits 60% of the way from the upper spine toward the
                // pelvis. If a bone is missing it uses the spine alone, or 0.30 above the player's
                // root.
                Vector3 hold = chest != null && hips != null ? Vector3.Lerp(chest.position, hips.position, OnYouAlong) : chest != null ? chest.position : p.transform.position + Vector3.up * 0.30f;
                return hold + Vector3.up * OnYouUp;
            }
            Vector3 at = p.transform.position + _rel;
            // The floor is cast again only when the offset changes or the player has moved more
            // than 0.5 vertically since the last cast.
            if (_floorFor != _rel || Mathf.Abs(p.transform.position.y - _floorNear) > 0.5f)
            {
                _floorFor = _rel; _floorNear = p.transform.position.y; _floorY = Floor(at, _floorNear);
            }
            at.y = _floorY;
            return at;
        }
        /// Pelvis, looked up once per avatar.
        private static Transform Hips(Player p)
        {
            // A cached null does not count as a hit, so bone-less avatars are searched again on
            // each call.
            if (HipsOf.TryGetValue(p, out Transform t) && t != null) return t;
            // The cache is simply emptied past 16 avatars to stop it growing.
            if (HipsOf.Count > 16) HipsOf.Clear();
            t = null;
            foreach (Transform tr in p.GetComponentsInChildren<Transform>())
                if (tr.name == "Hips") { t = tr; break; }
            HipsOf[p] = t;
            return t;
        }

        /// Upper spine on the body, looked up once per avatar.
        private static Transform Chest(Player p)
        {
            if (Chests.TryGetValue(p, out Transform t) && t != null) return t;
            // Emptying the bone cache also drops every body claim.
            if (Chests.Count > 16) { Chests.Clear(); OnChest.Clear(); }
            t = null;
            foreach (Transform tr in p.GetComponentsInChildren<Transform>())
                if (tr.name == "Spine2") { t = tr; break; }
            Chests[p] = t;
            return t;
        }

        /// The surface under a point, by a ray down from above.
        private static float Floor(Vector3 at, float near)
        {
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            // Casts from FloorUp above the reference height down to FloorDrop below it, 1.6 in
            // all.
            if (Physics.Raycast(new Vector3(at.x, near + FloorUp, at.z), Vector3.down, out RaycastHit hit, FloorUp + FloorDrop, _mask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            // With no hit, it uses the ground height but never more than 0.5 below the reference
            // height.
            return Mathf.Max(FlightPlan.Ground(at), near - 0.5f);
        }

        /// A spot will do: there is floor under it, it is not steep, and the
        /// body does not stand behind a wall.
        private static bool FloorOk(Player p, Vector3 rel)
        {
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            Vector3 at = p.transform.position;
            Vector3 to = at + Vector3.ProjectOnPlane(rel, Vector3.up);
            if (!Physics.Raycast(new Vector3(to.x, at.y + FloorUp, to.z), Vector3.down, out RaycastHit hit, FloorUp + FloorDrop, _mask, QueryTriggerInteraction.Ignore)) return false;
            // Rejects slopes where the normal's up part is below 0.7, which is steeper than about
            // 45°.
            if (hit.normal.y < 0.7f) return false;
            // The line runs from the body's middle to just above the spot, so a wall between them
            // blocks the spot.
            return !Physics.Linecast(at + Vector3.up * 0.5f, hit.point + Vector3.up * 0.15f, _mask, QueryTriggerInteraction.Ignore);
        }
        private static bool GroundSpot(Player p, out Vector3 rel)
        {
            for (int i = 0; i < 8; i++)
            {
                // Eight random tries at 0.7 to 1.4 from the player, in any direction.
                rel = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(0.7f, 1.4f);
                if (FloorOk(p, rel)) return true;
            }
            rel = Vector3.zero;
            return false;
        }

        /// A spot by the fire, and not on top of it. Falls back to the body.
        private static bool FireSpot(Player p, out Vector3 rel)
        {
            if (Fireside.FireAt(p, out Vector3 fire))
            {
                Vector3 toward = Vector3.ProjectOnPlane(fire - p.transform.position, Vector3.up);
                if (toward.sqrMagnitude > 0.01f)
                    for (int i = 0; i < 8; i++)
                    {
                        // Tries to aim within 60° of the fire direction at 0.7 to 1.2 from the
                        // player. A spot is kept only if it is at least FireKeep from the fire
                        // horizontally.
                        rel = Quaternion.Euler(0f, UnityEngine.Random.Range(-60f, 60f), 0f) * toward.normalized * UnityEngine.Random.Range(0.7f, 1.2f);
                        if (Vector3.ProjectOnPlane((p.transform.position + rel) - fire, Vector3.up).magnitude >= FireKeep && FloorOk(p, rel)) return true;
                    }
            }
            return GroundSpot(p, out rel);
        }

        /// Too close to the fire — for hops and steps.
        private static bool NearFire(Player p, Vector3 rel)
        {
            return Fireside.FireAt(p, out Vector3 fire) && Vector3.ProjectOnPlane((p.transform.position + rel) - fire, Vector3.up).magnitude < FireKeep;
        }
        private static float YawFire(ShoulderPin pin, Vector3 from)
        {
            if (!Fireside.FireAt(pin.Player, out Vector3 fire)) return YawTo(pin, from);
            Vector3 toward = Vector3.ProjectOnPlane(fire - from, Vector3.up);
            float a = toward.sqrMagnitude > 0.001f ? Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg : 0f;
            // The raven faces the fire with up to 25° of jitter, while YawTo allows 70° of jitter
            // around the player.
            return a + UnityEngine.Random.Range(-25f, 25f);
        }

        private void Down(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            ShoulderLife life = pin.Life;
            Vector3 spot = Spot(pin);
            if (_phase == 0)
            {
                // Підлітає до місця, потім сідає.
                if (life != null) { life.Hovering = true; life.Dangle = 1f; life.HoverGlide = 0f; }
                // The approach aims 0.35 above the landing spot.
                Vector3 at = spot + Vector3.up * 0.35f;
                m.Steer(at, 3.0f, true, 0f, dt, carry);
                Vector3 fire = Vector3.zero;
                bool toFire = Fireside.Down(pin.Player, pin.Munin) && Fireside.FireAt(pin.Player, out fire) && (fire - spot).sqrMagnitude > 0.01f;
                m.Body.FaceHint(Vector3.ProjectOnPlane((toFire ? fire : pin.Player.transform.position) - spot, Vector3.up), 0.6f);
                // The motor's finish weight grows as the raven nears the target, from 0 at 1.5
                // away to 1 on it.
                m.Finish(dt, Mathf.Clamp01(1f - Vector3.Distance(((Component)pin).transform.position, at) / 1.5f));
                // Lands when within 0.25, or within 0.6 while moving slower than 1.
                if (Vector3.Distance(((Component)pin).transform.position, at) < 0.25f ||
                    (Vector3.Distance(((Component)pin).transform.position, at) < 0.6f && m.Body.Speed < 1f))
                {
                    _phase = 1;
                    m.Grounded();
                    if (life != null) { life.Hovering = false; life.Dangle = 0f; life.HoverGlide = 0f; life.VanillaFly = false; life.Flap(0.30f); }
                    _foot = spot; _act = 0;
                    _downAt = Time.time;
                    _landFrom = ((Component)pin).transform.position;
                    // Takes the current heading without the fixed model rotation, so ground yaw
                    // math starts from the real facing.
                    _yawCur = (((Component)pin).transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation))).eulerAngles.y;
                    _fire = Fireside.Down(pin.Player, pin.Munin);
                    if (System.Object.ReferenceEquals(pin.Player, Player.m_localPlayer))
                    {
                        _yaw = _fire ? YawFire(pin, spot) : YawTo(pin, spot);
                        // If the landing faces more than 12° from the chosen yaw, a turn act
                        // starts and the counter is bumped so remote copies turn too.
                        if (Mathf.Abs(Mathf.DeltaAngle(_yawCur, _yaw)) > 12f)
                        { _actKind = 1; _hopN++; Begin(pin, 1, Vector3.ProjectOnPlane(spot - pin.Player.transform.position, Vector3.up), _yaw); }
                        if (_fire) Fireside.Landed(pin.Player, pin.Munin);
                    }
                    _hopAt = Time.time + UnityEngine.Random.Range(1.5f, 4f);
                    _peckAt = Time.time + UnityEngine.Random.Range(1.0f, 3f);
                }
                return;
            }

            if (life != null && life.VanillaFly) life.VanillaFly = false;
            if (life != null) life.OnFloor = true;
            // On the body there are no acts; the foot follows the spot each frame.
            if (_way == Way.Ground) Choose(pin, life); else _foot = spot;
            float up = 0f, pitch = 0f;
            if (_act != 0) Play(pin, life, out up, out pitch);
            else if (life != null)
            {
                // Just after landing there is a short crouch: a half sine over 0.4 s that peaks at
                // 0.6.
                float hr = (Time.time - _downAt) / 0.4f;
                life.GroundCrouch = hr < 1f ? Mathf.Sin(hr * Mathf.PI) * 0.6f : 0f;
                life.GroundLiftL = life.GroundLiftR = 0f;
            }
            if (_way == Way.Ground && _act == 0) _foot.y = _floorY;
            if (_act == 0) _yawCur = Mathf.MoveTowardsAngle(_yawCur, _yaw, dt * 40f);
            Vector3 at2 = _foot + Vector3.up * up;
            float e = (Time.time - _downAt) / LandEase;
            // Blends from the touchdown position over LandEase seconds with smoothstep, so landing
            // does not snap.
            if (e < 1f) at2 = Vector3.Lerp(_landFrom, at2, e * e * (3f - 2f * e));
            ((Component)pin).transform.position = at2;
            ((Component)pin).transform.rotation = Quaternion.Euler(0f, _yawCur, 0f) * Quaternion.AngleAxis(pitch, Vector3.right) * Quaternion.Euler(Shoulder.Rotation);
            if (life != null && life.SitNew && _act == 0 && Time.time >= _peckAt)
            {
                // The next peck comes 2.5 to 7 s later. It is sooner for Munin (×0.7) and slower
                // by a fire (×1.6).
                _peckAt = Time.time + UnityEngine.Random.Range(2.5f, 7f) * (pin.Munin ? 0.7f : 1f) * (_fire ? 1.6f : 1f);
                // Only the owner asks Fireside for a fireside action. Remote copies by a fire use
                // the ordinary ground reactions.
                string ev = _fire && System.Object.ReferenceEquals(pin.Player, Player.m_localPlayer)
                    ? Fireside.GroundAct(pin.Player, pin.Munin)
                    : _way == Way.OnYou ? (UnityEngine.Random.value < 0.5f ? "Дрімає" : "Досліджує тебе")
                    : (UnityEngine.Random.value < 0.6f ? "Клює землю" : UnityEngine.Random.value < 0.5f ? "Чистить пір'я" : "Розглядає знахідку");
                life.SitDirectorNow.React(life, ev, 0f);
            }
        }
        private static float YawTo(ShoulderPin pin, Vector3 from)
        {
            Vector3 toward = Vector3.ProjectOnPlane(pin.Player.transform.position - from, Vector3.up);
            float a = toward.sqrMagnitude > 0.001f ? Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg : 0f;
            return a + UnityEngine.Random.Range(-70f, 70f);
        }

        private void Begin(ShoulderPin pin, int kind, Vector3 toRel, float yawEnd)
        {
            Vector3 p = pin.Player.transform.position;
            _from = _foot;
            // The target is dropped onto the floor under it, cast from the player's height.
            _to = p + toRel; _to.y = Floor(_to, p.y);
            _rel = toRel;
            _yawFrom = _yawCur; _yaw = yawEnd;
            bool munin = pin.Munin;
            _stepT = munin ? GroundStepM : GroundStepH;
            _hopT = munin ? HopTimeM : HopTimeH;
            Vector3 step = Vector3.ProjectOnPlane(_to - _from, Vector3.up);
            float gd = step.magnitude;
            // A turn, or a move too short to have a direction, keeps the requested yaw. Otherwise
            // the raven first faces the way it will move.
            _yawGo = kind == 1 || gd < 0.01f ? yawEnd : Mathf.Atan2(step.x, step.z) * Mathf.Rad2Deg;
            float turn = Mathf.Abs(Mathf.DeltaAngle(_yawFrom, _yawGo));
            // Turns over 12° are split into 35° footsteps. For example, 80° takes ceil(2.29) = 3
            // steps, which for Hugin lasts 3 × 0.22 = 0.66 s.
            _turnSteps = turn > 12f ? Mathf.CeilToInt(turn / StepTurnDeg) : 0;
            _turnLen = _turnSteps * _stepT;
            // Hops cover about 0.25 each, clamped to 1 to 3 hops. Steps cover 0.07 each, at least
            // 2: a 0.3 walk takes ceil(4.29) = 5 steps.
            _goSteps = kind == 3 ? Mathf.Clamp(Mathf.RoundToInt(gd / HopLong), 1, 3) : kind == 2 ? Mathf.Max(2, Mathf.CeilToInt(gd / StepGo)) : 0;
            _goLen = kind == 3 ? _goSteps * _hopT : kind == 2 ? _goSteps * _stepT : 0f;
            _act = kind; _actAt = Time.time;
            // Primes the floor cache with the target, so Spot does not cast again once the act
            // ends.
            _floorFor = _rel; _floorNear = p.y; _floorY = _to.y;
        }
        private void Play(ShoulderPin pin, ShoulderLife life, out float up, out float pitch)
        {
            up = 0f; pitch = 0f;
            float t = Time.time - _actAt;
            float la = 0f, ra = 0f, mid = 0f;
            // Turning comes before walking. Each footstep eases its share of the turn and lifts
            // the legs in turn.
            if (t < _turnLen)
            {
                int s = Mathf.Min(_turnSteps - 1, (int)(t / _stepT));
                float u = (t - s * _stepT) / _stepT;
                float f = (s + u * u * (3f - 2f * u)) / Mathf.Max(1, _turnSteps);
                _yawCur = Mathf.LerpAngle(_yawFrom, _yawGo, f);
                float lift = Mathf.Sin(u * Mathf.PI) * 0.55f;
                if (s % 2 == 0) la = lift; else ra = lift;
                up = Mathf.Sin(u * Mathf.PI) * 0.005f;
            }
            else if (_act == 1)
            {
                // A pure turn ends as soon as its footsteps are done.
                _yawCur = _yawGo; End();
            }
            else
            {
                _yawCur = _yawGo;
                float u = t - _turnLen;
                if (_act == 2)
                {
                    int s = Mathf.Min(_goSteps - 1, (int)(u / _stepT));
                    float f = Mathf.Clamp01((u - s * _stepT) / _stepT);
                    // Steps move at a steady pace overall, but each one eases in and out; legs
                    // alternate and the body pitches slightly forward.
                    float sm = (s + f * f * (3f - 2f * f)) / _goSteps;
                    _foot = Vector3.Lerp(_from, _to, sm);
                    float lift = Mathf.Sin(f * Mathf.PI) * 0.75f;
                    if (s % 2 == 0) la = lift; else ra = lift;
                    up = Mathf.Abs(Mathf.Sin(f * Mathf.PI)) * 0.008f;
                    pitch = 4f + Mathf.Sin(f * Mathf.PI * 2f) * 2f;
                    if (u >= _goLen) End();
                }
                else
                {
                    int s = Mathf.Min(_goSteps - 1, (int)(u / _hopT));
                    float f = Mathf.Clamp01((u - s * _hopT) / _hopT);
                    Vector3 a = Vector3.Lerp(_from, _to, s / (float)_goSteps);
                    Vector3 b = Vector3.Lerp(_from, _to, (s + 1) / (float)_goSteps);
                    // Each hop splits into a crouch (first 25%), a flight (middle 50%) and a
                    // landing squat (last 25%).
                    if (f < 0.25f)
                    {
                        float c = f / 0.25f;
                        mid = Mathf.Sin(c * Mathf.PI * 0.5f) * 0.7f;
                        pitch = 12f * c;
                        _foot = a;
                    }
                    else if (f < 0.75f)
                    {
                        float c = (f - 0.25f) / 0.5f;
                        _foot = Vector3.Lerp(a, b, c * c * (3f - 2f * c));
                        up = Mathf.Sin(c * Mathf.PI) * HopHigh * (pin.Munin ? 1.15f : 1f);
                        la = ra = Mathf.Sin(Mathf.Min(1f, c * 1.6f) * Mathf.PI * 0.5f) * 0.85f * (1f - Mathf.Clamp01((c - 0.7f) / 0.3f));
                        pitch = Mathf.Lerp(12f, -8f, c);
                        // _flicked limits the wing flick to once per hop. It is cleared in the
                        // landing part.
                        if (c < 0.08f && life != null && !_flicked) { _flicked = true; life.Flap(0.16f); }
                    }
                    else
                    {
                        float c = (f - 0.75f) / 0.25f;
                        mid = Mathf.Sin(c * Mathf.PI) * 0.6f;
                        pitch = Mathf.Lerp(-8f, 0f, c);
                        _foot = b; _flicked = false;
                    }
                    if (u >= _goLen) End();
                }
            }
            if (life != null) { life.GroundLiftL = la; life.GroundLiftR = ra; life.GroundCrouch = mid; }
        }
        private void End()
        {
            _act = 0; _foot = _to; _foot.y = _floorY;
            // The next act waits 1.2 to 3.5 s, scaled by 0.7 for Munin and 1.1 otherwise.
            _hopAt = Time.time + UnityEngine.Random.Range(1.2f, 3.5f) * (_munin ? 0.7f : 1.1f);
        }
        private void Choose(ShoulderPin pin, ShoulderLife life)
        {
            _munin = pin.Munin;
            if (!System.Object.ReferenceEquals(pin.Player, Player.m_localPlayer)) return;
            if (_act != 0 || Time.time < _hopAt) return;
            // By a fire, 60% of checks just wait another 4 to 9 s.
            if (_fire && UnityEngine.Random.value < 0.6f) { _hopAt = Time.time + UnityEngine.Random.Range(4f, 9f); return; }
            Vector3 p = pin.Player.transform.position;
            Vector3 rel = Vector3.ProjectOnPlane(_foot - p, Vector3.up);
            float pick = UnityEngine.Random.value;
            float pm = pin.Munin ? 0.15f : 0f;
            // Hugin turns 30%, steps 35% and hops 35% of the time. Munin shifts 15 points from
            // steps to hops, giving 30/20/50.
            int kind = pick < 0.30f ? 1 : pick < 0.65f - pm ? 2 : 3;
            Vector3 to = rel;
            if (kind != 1)
            {
                float yawHop = UnityEngine.Random.Range(-45f, 45f);
                float d = kind == 2 ? UnityEngine.Random.Range(0.12f, 0.4f) : UnityEngine.Random.Range(0.2f, 0.7f);
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                to = rel + dir * d;
                float m = to.magnitude;
                // Keeps the raven in a ring 0.6 to 1.6 from the player. An out-of-range move is
                // redone along the current offset, turned up to 45°. For example, a length of 2.2
                // becomes 1.6.
                if (m < 0.6f || m > 1.6f)
                    to = (rel.sqrMagnitude > 0.01f ? Quaternion.Euler(0f, yawHop, 0f) * rel.normalized : Vector3.forward) * Mathf.Clamp(m, 0.6f, 1.6f);
            }
            // A move onto bad floor or too close to the fire becomes a turn in place.
            if (kind != 1 && (!FloorOk(pin.Player, to) || (_fire && NearFire(pin.Player, to)))) { kind = 1; to = rel; }
            float yaw = kind == 1 ? (_fire ? YawFire(pin, _foot) : YawTo(pin, _foot)) : _yawCur;
            if (kind != 1)
            {
                Vector3 flat = Vector3.ProjectOnPlane(p + to - _foot, Vector3.up);
                if (flat.sqrMagnitude > 0.0001f) yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            }
            // Bumping the counter is what tells remote clients to replay this act.
            _actKind = kind; _hopN++;
            Begin(pin, kind, to, yaw);
        }

        /// З землі — у політ.
        internal void TakeOff(RavenMotor m, ShoulderPin pin, Vector3 carry)
        {
            if (_way == Way.Air) return;
            // Only a raven that had landed gets a launch impulse. One still approaching just
            // switches back to hovering.
            bool ground = _phase == 1;
            Leave(pin);
            _way = Way.Air; _phase = 0;
            ShoulderLife life = pin.Life;
            _act = 0; // an unfinished step would otherwise freeze it mid-air
            if (life != null)
            {
                life.Hovering = true;
                life.VanillaFly = ShoulderLife.HoverVanilla;
                life.OnFloor = false;
                life.GroundCrouch = 0f;
                life.GroundLiftL = life.GroundLiftR = 0f;
            }
            // Launches toward the hover point using only the player's yaw, so the player's pitch
            // does not tilt the takeoff.
            if (ground) m.Launch(m.TakeoffVelocity(pin.HoverPoint(Quaternion.Euler(0f, pin.Player.transform.eulerAngles.y, 0f)), carry, Name), Name, 1f);
        }
        private void AliveInAir(ShoulderPin pin, Quaternion facing, float k)
        {
            if (k <= 0.001f) { _airSet = false; return; }
            float t = Time.time; float ph = pin.Munin ? 3.7f : 0f;
            // Slow noise swings the heading up to 35° each way, while sines add roll and a
            // wingbeat-timed nod. Munin's phase offset keeps the two ravens out of step.
            float az = (Mathf.PerlinNoise(t * 0.18f, ph) - 0.5f) * 70f;
            float roll = Mathf.Sin(t * 0.9f + ph) * 5.0f + Mathf.Sin(t * 2.3f + ph * 1.3f) * 2f;
            float wing = Mathf.Sin(t * (ShoulderLife.HoverVanilla ? ShoulderLife.BeatHz : ShoulderLife.HoverHz) * Mathf.PI * 2f + ph) * 2.5f;
            Quaternion alive = facing * Quaternion.AngleAxis(az, Vector3.up) * Quaternion.AngleAxis(roll, Vector3.forward) * Quaternion.AngleAxis(wing, Vector3.right) * Quaternion.Euler(Shoulder.Rotation);
            // The idle pose is smoothed at a rate of 3 per second, then blended with the real
            // rotation by the lag weight.
            _airRot = _airSet ? Quaternion.Slerp(_airRot, alive, Mathf.Clamp01(Time.deltaTime * 3f)) : alive; _airSet = true;
            ((Component)pin).transform.rotation = Quaternion.Slerp(((Component)pin).transform.rotation, _airRot, k);
        }
    }
}
