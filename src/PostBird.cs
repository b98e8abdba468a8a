using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // One bird with a job.
    //   0 off    — the first leg, away from the sender, in the direction
    //              written on the letter.
    //   1 toThem — flying to the player it was sent to.
    //   2 hang   — hovering just off their head until they take the letter,
    //              or until it has waited too long: then it goes.
    //   3 leave  — going away after handing the letter over.
    //   4 home   — flying back to its owner's shoulder.
    internal class PostBird : MonoBehaviour, IRavenUser
    {
        /// <summary>
        /// Mode holds one of these five values; each case in LateUpdate drives one of them, and a
        /// leg only moves forward through them or jumps to Home.
        /// </summary>
        internal const int Off = 0, ToThem = 1, Hang = 2, Leave = 3, Home = 4;

        /// <summary>
        /// Far also sets the end of the off and leave legs: they finish at nine tenths of it, so 90
        /// metres with the default.
        /// </summary>
        internal static float Far = 100f;
        internal static float ComeHeight = 25f;
        internal static float LeaveHeight = 30f;

        /// <summary>
        /// Outs holds birds flying a letter away from this client's players, Ins holds birds
        /// bringing one in, both keyed by letter id; Homes is keyed by HomeKey.
        /// </summary>
        static readonly Dictionary<string, PostBird> Outs = new Dictionary<string, PostBird>();
        static readonly Dictionary<string, PostBird> Ins = new Dictionary<string, PostBird>();
        static readonly Dictionary<long, PostBird> Homes = new Dictionary<long, PostBird>();
        /// <summary>
        /// Letter keys already acted on, with an "i" or "h" prefix so an incoming and a homing leg
        /// of the same letter do not block each other.
        /// </summary>
        static readonly HashSet<string> Made = new HashSet<string>();
        /// <summary>
        /// Walked in Scan so both of a player's birds are checked, false first.
        /// </summary>
        static readonly bool[] Both = { false, true };

        internal bool Munin;
        internal long OwnerPid;
        internal long TargetPid;
        internal int Mode;
        // `Id` names this leg by the letter's id.
        internal string Id = "";

        // `_close` is a leg that started close by: on leaving it goes at once
        // instead of flying the whole way off.
        bool _in, _given, _yielded, _close, _near;
        float _dir;

        static bool FirstTime(string key)
        {
            // Cleared wholesale past 200 keys, so a very old key can fire again; the age checks in
            // Scan are what stop stale letters coming back then.
            if (Made.Count > 200) Made.Clear();
            return Made.Add(key);
        }

        internal static void Forget()
        {
            Made.Clear();
        }

        float _since, _hoverSince = -1f, _noteAt;
        Vector3 _start, _leaveAim;
        ShoulderLife _life;
        RavenMotor _motor;
        Transform _carry;
        ParticleSystem _trail;
        bool _farewell;

        /// <summary>
        /// Called when another owner takes the bird's animation; the flag stops OnDestroy releasing
        /// a hold this leg no longer has.
        /// </summary>
        public void Yield()
        {
            _yielded = true;
            Destroy(this);
        }

        // How long this bird has been holding at the player's head — -1 if it
        // is not hovering at all.
        internal float HoverTime => _hoverSince < 0f ? -1f : Time.time - _hoverSince;

        // The bird flying this letter, in or out — null if there is none.
        internal static PostBird ForMail(string id)
        {
            // A destroyed bird left in the map compares equal to null under Unity, so it counts as
            // none.
            if (Ins.TryGetValue(id, out var b) && b != null) return b;
            if (Outs.TryGetValue(id, out b) && b != null) return b;
            return null;
        }

        // The parity bit keeps the two birds a player can own distinct.
        static long HomeKey(long pid, bool munin) => pid * 2 + (munin ? 1 : 0);

        // Whether their bird on its way home is within `reach` of them.
        internal static bool HomeNear(long pid, bool munin, Player p, float reach)
        {
            if (p == null || !Homes.TryGetValue(HomeKey(pid, munin), out var h) ||
                h == null) return false;
            return Vector3.Distance(h.transform.position, p.transform.position) < reach;
        }

        /// <summary>
        /// Compass degrees, clockwise from +Z: 0 is (0,0,1), 90 is (1,0,0).
        /// </summary>
        static Vector3 Way(float deg)
        {
            float v = deg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(v), 0f, Mathf.Cos(v));
        }

        // Parsed the same way on every client, whatever its locale.
        static double Dbl(string s)
        {
            // An unreadable field becomes 0, which reads as a very old letter, so the age checks
            // turn it away.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                ? v : 0d;
        }

        // The wire carries the sender's facing as plain degrees.
        static float Flt(string s)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                ? v : 0f;
        }

        // Take the bird off its shoulder. `g` is the bird itself.
        internal static bool TakeOff(GameObject g, ShoulderPin pin, ShoulderLife life, bool munin)
        {
            // The post field is read before anything is changed, so on any false return the bird
            // stays pinned.
            Player p = pin != null ? pin.Player : null;
            ZDO z = p != null ? NetFlag.Zdo(p) : null;
            if (z == null || life == null) return false;
            string raw = z.GetString(munin ? "RavenWatch_PostM" : "RavenWatch_PostH", "");
            if (raw.Length == 0) return false;
            string[] w = raw.Split('\t');
            // Fields used here: 1 letter id, 2 target player id, 3 bearing, 4 carried prefab, 5
            // send time, 6 parcel flag, 7 sent-from-close flag.
            if (w.Length < 8 || w[0] != "out") return false;
            // Stale — a letter this old is not being sent now.
            if (WorldTime.Now - Dbl(w[5]) > 20d) return false;
            // A leg for this letter is already in flight; a second take-off would fly two birds
            // for it.
            if (Outs.TryGetValue(w[1], out var old) && old != null) return false;

            var leg = g.AddComponent<PostBird>();
            leg.Id = w[1];
            leg.Munin = munin;
            leg.OwnerPid = p.GetPlayerID();
            // An unparsable target leaves 0, which LateUpdate reads as no recipient.
            long.TryParse(w[2], out leg.TargetPid);
            leg._dir = Flt(w[3]);
            leg._near = w[7] == "1";
            leg._life = life;
            leg._start = g.transform.position;
            leg._since = Time.time;
            leg.Mode = Off;
            Outs[leg.Id] = leg;

            AnimDirector.Take(g, RavenAct.FlyOff, leg, "carries the post");
            // The pin goes before unparenting, and LateUpdate ends the leg if a pin is still on
            // the bird.
            DestroyImmediate(pin);
            g.transform.SetParent(null, true);
            Vector3 face = Way(leg._dir);
            leg._motor = RavenMotor.Of(g, munin, p);
            // Pushes it forward along the written bearing and upward so it leaves the shoulder
            // with some lift.
            leg._motor?.Launch(face * 2f + Vector3.up * 1.5f, "відлітає");
            leg.Flying(false);
            leg.Hold(w[4], w[6] == "1");
            Shoulder.PuffNote(p, munin, "flew off with the post");
            return true;
        }

        // A bird built from nothing at `at`, dressed in the outfit and wear the
        // letter carries for it.
        static PostBird Make(Vector3 at, Vector3 face, bool munin, int level,
                             string outfit, string wear, Player life, bool puff)
        {
            var seat = new GameObject("RavenWatch_PostSeat");
            seat.transform.position = at;
            // LookRotation with a near-zero direction has no defined facing, so forward stands in.
            seat.transform.rotation = Quaternion.LookRotation(face.sqrMagnitude > 1e-4f
                ? face : Vector3.forward, Vector3.up);
            // Sized to the bird's own level.
            GameObject perch = Perches.Sitter(seat.transform, munin,
                Shoulder.Scale * Shoulder.SizeFor(Mathf.Max(1, level)), -1);
            // Nothing to fly; the temporary seat must not be left in the scene.
            if (perch == null) { Destroy(seat); return null; }

            Outfits.Dress(perch, outfit);       // wrong names fail soft inside
            RavenWear.Dress(perch, munin, wear);
            // Pose components would hold a perched shape, which this flying bird does not want.
            foreach (PerchPose pose in perch.GetComponents<PerchPose>())
                DestroyImmediate(pose);

            Raven tpl = Shoulder.Template(munin);
            if (tpl != null && tpl.m_visual != null)
            {
                Perches.ToTemplate(perch, tpl.m_visual);
                Perches.Reveal(perch, false);
            }
            perch.transform.SetParent(null, true);
            // The seat only placed and oriented the perch, which has now been unparented with its
            // world pose kept.
            Destroy(seat);

            var life2 = perch.AddComponent<ShoulderLife>();
            life2.Init(life, munin, Mathf.Max(1, level));
            var leg = perch.AddComponent<PostBird>();
            leg.Munin = munin;
            leg._life = life2;
            leg._start = at;
            leg._since = Time.time;
            AnimDirector.Take(perch, RavenAct.FlyOff, leg, "the post");
            leg._motor = RavenMotor.Of(perch, munin);
            // Without a motor LateUpdate would destroy it on the first frame anyway; this returns
            // null to the caller at once.
            if (leg._motor == null) { Destroy(perch); return null; }
            leg._motor.Launch(face * 6f, "приліт");
            leg.Flying(false);

            if (puff && tpl != null && tpl.m_despawnEffect != null)
                tpl.m_despawnEffect.Create(at, perch.transform.rotation, null, 0.6f);
            return leg;
        }

        // Flying towards them: the bird starts Far out on the bearing written
        // on the letter, so the player does not see it appear from nowhere.
        static void ComeIn(Player them, string[] w)
        {
            // Incoming fields: 0 letter id, 1 Munin, 2 level, 3 outfit, 4 wear, 5 prefab, 6
            // bearing, 7 close, 8 taken, 9 send time, 10 a flag that bars flying in, 11 owner id,
            // 12 parcel.
            bool munin = w[1] == "1";
            bool close = w[7] == "1";
            int lvl;
            int.TryParse(w[2], out lvl);
            float dir = Flt(w[6]);
            Vector3 me = them.transform.position;
            // A bird sent from close by starts just a few metres off rather
            // than Far out.
            Vector3 at = close
                ? me + Way(dir + Random.Range(-40f, 40f)) * 4f + Vector3.up * 2.2f
                : me + Way(dir) * Far + Vector3.up * ComeHeight;
            var leg = Make(at, (me - at).normalized, munin, lvl, w[3], w[4],
                           Player.m_localPlayer != null ? Player.m_localPlayer : them, close);
            if (leg == null) return;
            leg.Id = w[0];
            leg._in = true;
            leg._close = close;
            leg._dir = dir;
            leg.TargetPid = them.GetPlayerID();
            long.TryParse(w[11], out leg.OwnerPid);
            leg.Mode = ToThem;
            leg.Hold(w[5], w.Length > 12 && w[12] == "1");
            Ins[leg.Id] = leg;
        }

        // The player's bird coming back: it flies in from afar to their
        // shoulder.
        static void ComeHome(Player owner, bool munin, string[] w, ZDO z)
        {
            float dir = Flt(w[3]);
            Vector3 me = owner.transform.position;
            // 0.8 of Far, so 80 metres with the default, and ComeHeight up.
            Vector3 at = me + Way(dir) * (Far * 0.8f) + Vector3.up * ComeHeight;
            var leg = Make(at, (me - at).normalized, munin,
                Shoulder.LevelOn(owner, munin),
                z.GetString(munin ? "RavenWatch_OutfitM" : "RavenWatch_OutfitH", ""),
                z.GetString(munin ? "RavenWatch_WearM" : "RavenWatch_WearH", ""), owner, false);
            if (leg == null) return;
            leg.Id = w[1];
            leg.OwnerPid = owner.GetPlayerID();
            leg._dir = dir;
            leg.GoHome();
        }

        internal static void Scan()
        {
            Player me = Player.m_localPlayer;
            // A dedicated server has no one to show birds to.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            Camera cam = Utils.GetMainCamera();
            if (cam == null && me == null) return;
            Vector3 from = cam != null ? cam.transform.position : me.transform.position;

            double now = WorldTime.Now;
            foreach (var p in Player.GetAllPlayers())
            {
                // 40000 is 200 squared: players more than 200 metres from the camera are skipped.
                if (p == null || (p.transform.position - from).sqrMagnitude > 40000f)
                    continue;
                ZDO z = NetFlag.Zdo(p);
                if (z == null) continue;

                // A letter coming to this player: fly it in once, and send the
                // bird off once they have taken it.
                string li = z.GetString("RavenWatch_PostIn", "");
                if (li.Length > 0)
                {
                    string[] w = li.Split('\t');
                    if (w.Length >= 13)
                    {
                        PostBird mine = ForMail(w[0]);
                        // Fly in only if untaken, not barred, not already flying, under 90 seconds
                        // old and never tried before.
                        if (w[8] == "0" && w[10] != "1" && mine == null &&
                            now - Dbl(w[9]) < 90d &&
                            FirstTime("i" + w[0]))
                            ComeIn(p, w);
                        else if (w[8] == "1" && mine != null && !mine._given)
                            mine.Given();
                    }
                }

                foreach (bool munin in Both)
                {
                    string ho = z.GetString(munin ? "RavenWatch_PostM" : "RavenWatch_PostH", "");
                    if (ho.Length == 0) continue;
                    string[] w = ho.Split('\t');
                    if (w.Length < 8 || w[0] != "home") continue;
                    // The bird is still in flight from this client, so it is turned instead of a
                    // new one being made.
                    if (Outs.TryGetValue(w[1], out var gone) && gone != null)
                    {
                        // The bird that flew out is still here: turn it round.
                        if (gone.Mode != Home) gone.GoHome();
                        continue;
                    }
                    if (Homes.TryGetValue(HomeKey(p.GetPlayerID(), munin), out var here) &&
                        here != null) continue;
                    // A letter sent from close by, or older than 20 seconds, gets no bird flown
                    // home.
                    if (w[7] == "1" || now - Dbl(w[5]) > 20d) continue;
                    if (FirstTime("h" + w[1])) ComeHome(p, munin, w, z);
                }
            }
        }

        void Hold(string prefab, bool parcel)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            _carry = RavenFetch.Hold(gameObject, prefab, parcel);
        }

        void Drop()
        {
            if (_carry != null) Destroy(_carry.gameObject);
            _carry = null;
        }

        internal void Given()
        {
            _given = true;
            Drop();
            // An outgoing bird waits hovering for its owner to call it home; an incoming one
            // leaves.
            if (_in) StartLeave();
        }

        // Turns the bird for its owner's shoulder.
        internal void GoHome()
        {
            Drop();
            Mode = Home;
            _since = Time.time;
            _hoverSince = -1f;
            // Starts a new leg on the motor body so the next steering does not follow on from the
            // old leg.
            _motor?.Body?.NewLeg();
            Flying(false);
            // Replaces any earlier entry for this owner and bird; OnDestroy removes only its own
            // entry.
            Homes[HomeKey(OwnerPid, Munin)] = this;
        }

        void StartLeave()
        {
            Mode = Leave; _since = Time.time; _hoverSince = -1f;
            _start = transform.position;
            _leaveAim = transform.position + Way(_dir) * Far + Vector3.up * LeaveHeight;
            _motor?.Body?.NewLeg();
            Flying(false);
        }

        void Flying(bool hover)
        {
            if (_life == null) return;
            _life.VanillaFly = true;
            // Still while flying straight, Hovering while hanging; the two are always opposite.
            _life.Still = !hover;
            _life.Hovering = hover;
            _life.Soaring = false;
        }

        void Gone(string why)
        {
            Feathers.EndTrail(_trail);
            _trail = null;
            Perches.Puff(gameObject, Munin, "the post: " + why);
        }

        // A step to the side of wherever they are facing, so the bird is not in
        // their face. The side has to come off `forward` in the same way every
        // time — `Cross(up, forward)` and `Cross(forward, up)` are opposite
        // sides.
        Vector3 Before(Player t)
        {
            Vector3 fwd = t.transform.forward; fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.forward;
            // Munin goes to one side and Hugin to the other, so both birds can wait by one player
            // without overlapping.
            Vector3 side = Vector3.Cross(Vector3.up, fwd) * (Munin ? -0.35f : 0.35f);
            // 1.4 metres in front and 1.75 up, about head height.
            return t.transform.position + fwd * 1.4f + side + Vector3.up * 1.75f;
        }

        void LateUpdate()
        {
            // Without a motor or a life the bird cannot move or be posed, so the whole object
            // goes.
            if (_motor == null || _life == null) { Destroy(gameObject); return; }
            // Pinned to a shoulder again: this leg is over.
            if (GetComponent<ShoulderPin>() != null) { Destroy(this); return; }

            float dt = Time.deltaTime, age = Time.time - _since;
            var style = _motor.Body != null ? _motor.Body.Style : null;
            float fast = style != null ? style.Top : 13f;
            float cruise = style != null ? style.Cruise : 9f;
            // Target 0 means no recipient, so Off flies the full way and ToThem gives up.
            Player them = TargetPid != 0L ? PerchView.PlayerOf(TargetPid) : null;

            switch (Mode)
            {
            case Off:
                // Sent from close by and the one it is for is here: go
                // straight to them.
                if (_near && them != null)
                {
                    Mode = ToThem; _since = Time.time;
                }
                else
                {
                    if (_trail == null && age > 1f)
                        _trail = Feathers.Trail(transform, Munin);
                    Vector3 aim = _start + Way(_dir) * Far + Vector3.up * LeaveHeight;
                    _motor.Steer(aim, fast, false, 0f, dt, Vector3.zero);
                    _motor.Finish(dt, 0f);
                    var d = transform.position - _start; d.y = 0f;
                    // Ends after 90 metres flat distance with the default Far, or after 16
                    // seconds, whichever comes first.
                    if (d.magnitude > Far * 0.9f || age > 16f)
                    {
                        Gone("off a hundred metres");
                        return;
                    }
                }
                break;
            case ToThem:
            {
                if (them == null)
                {
                    // A bird flying in gives up at once; one sent off from here
                    // gets a short grace period.
                    if (_in || age > 3f) { Gone("the one it was sent to is not here"); return; }
                    break;
                }
                Vector3 stand = Before(them);
                float d0 = Vector3.Distance(transform.position, stand);
                Vector3 to = them.transform.position - transform.position; to.y = 0f;
                // The face hint strengthens as the bird closes: half weight at 4 metres, full at
                // the stand point.
                if (d0 < 8f && _motor.Body != null && to.sqrMagnitude > 0.01f)
                    _motor.Body.FaceHint(to.normalized, 1f - d0 / 8f);
                // Faster while there is still road to cover, slower close by.
                float dist = _motor.Steer(stand, d0 > 20f ? fast : cruise, d0 < 20f,
                                          d0 < 4f ? 1.5f : 0f, dt,
                                          d0 < 20f ? them.GetVelocity() : Vector3.zero,
                                          d0 < 6f ? 0.3f : 1f);
                // Within 3 metres a braking value rises from 0 to 0.5 at the stand point.
                _motor.Finish(dt, d0 < 3f ? Mathf.Clamp01(1f - d0 / 3f) * 0.5f : 0f);
                if (dist < 1.2f)
                {
                    Mode = Hang; _hoverSince = Time.time;
                    Flying(true);
                }
                else if (age > 60f)
                {
                    Gone("never got to them");
                    return;
                }
                break;
            }
            case Hang:
            {
                if (them == null)
                {
                    // An incoming bird still flies off; an outgoing one has no owner call to wait
                    // for and goes.
                    if (_in) StartLeave(); else Gone("the one it waited by is gone");
                    break;
                }
                Vector3 stand2 = Before(them);
                Vector3 to2 = them.transform.position - transform.position; to2.y = 0f;
                if (_motor.Body != null && to2.sqrMagnitude > 0.01f)
                    _motor.Body.FaceHint(to2.normalized, 1f);
                _motor.Steer(stand2, cruise * 0.7f, true, 1f, dt, them.GetVelocity(), 0.3f);
                _motor.Finish(dt, 0.3f);
                // Outgoing and handed over: 45 seconds for the owner to call it home.
                if (!_in && _given && Time.time - _hoverSince > 45f)
                {
                    Gone("its owner never called it home");
                    return;
                }
                // Any hanging bird goes after 300 seconds, given or not.
                if (Time.time - _hoverSince > 300f)
                {
                    Gone("waited too long");
                    return;
                }
                break;
            }
            case Leave:
            {
                // One croak on leaving, fired once.
                if (!_farewell)
                {
                    _farewell = true;
                    ScreamFx.CawAt(transform, transform.position, Munin ? 0.9f : 1.35f, 0.5f);
                }
                if (_trail == null && age > 1f)
                    _trail = Feathers.Trail(transform, Munin);
                // Started close by: gone at once rather than flying the whole
                // way off.
                if (_close && age > 1.5f)
                {
                    // A close leg skips the long flight and goes half a second after the trail
                    // starts.
                    Gone("off from under a roof");
                    return;
                }
                _motor.Steer(_leaveAim, fast, false, 0f, dt, Vector3.zero);
                _motor.Finish(dt, 0f);
                var d = transform.position - _start; d.y = 0f;
                if (d.magnitude > Far * 0.9f || age > 16f)
                {
                    Gone("off after handing it over");
                    return;
                }
                break;
            }
            case Home:
            {
                Player owner = PerchView.PlayerOf(OwnerPid);
                if (owner == null)
                {
                    Gone("its owner is not here");
                    return;
                }
                Vector3 roost = owner.transform.position + Vector3.up * 2.4f;
                float d0 = Vector3.Distance(transform.position, roost);
                // Same far-fast / near-slow split as the outbound leg.
                _motor.Steer(roost, d0 > 15f ? fast : cruise, d0 < 6f, 0f, dt,
                             d0 < 15f ? owner.GetVelocity() : Vector3.zero,
                             d0 < 4f ? 0f : 1f);
                _motor.Finish(dt, 0f);
                // Reported every half second, not every frame.
                if (Time.time >= _noteAt)
                {
                    _noteAt = Time.time + 0.5f;
                    Perches.NoteLeft(OwnerPid, Munin, transform.position,
                                     transform.rotation, gameObject);
                }
                if (age > 35f)
                {
                    Gone("never taken back onto the shoulder");
                    return;
                }
                break;
            }
            }

            // this can already be destroyed if a case above destroyed the component.
            if (this != null && _life != null) _life.Apply();
            if (_carry != null)
            {
                var hold = _carry.GetComponent<ClawGrip>();
                if (hold != null) hold.Follow();
            }
        }

        void OnDestroy()
        {
            // Each map entry is removed only if it is this bird, so a newer bird for the same key
            // stays listed.
            if (Outs.TryGetValue(Id, out var out_) && out_ == this) Outs.Remove(Id);
            if (Ins.TryGetValue(Id, out var in_) && in_ == this) Ins.Remove(Id);
            long key = HomeKey(OwnerPid, Munin);
            if (Homes.TryGetValue(key, out var home) && home == this) Homes.Remove(key);
            Feathers.EndTrail(_trail);
            _trail = null;
            if (_carry != null) Destroy(_carry.gameObject);
            // Released only when this leg still holds the animation.
            if (!_yielded)
                AnimDirector.Release(gameObject, this);
        }
    }
}
