/*
 * Starts and runs fireside gatherings of ravens from several nearby players. Tick runs every call:
 * Stay and Talk tend a gathering already under way, and every LookEvery seconds, at night by a
 * fire, Look counts nearby ravens, picks seats on a roof or on the ground and sends them out in
 * one routed RPC. OnGather, on each client that handles it, checks the sender and the fire, then
 * seats only the local player's listed ravens and records which landed in _sent. Talk then starts
 * cross-talk among up to four seated ravens, and Stay calls the local ravens back when the visit
 * ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>At night, by a fire, with the ravens of two or more
    /// players near: the free ones land in a row on a roof or on the
    /// ground by the fire and talk among themselves a while. Each owner
    /// places only their own ravens. When the stay ends, the night ends,
    /// a fight starts or the owner walks off, they are called back.</summary>
    internal static class Gathering
    {
        /// <summary>
        /// Register binds OnGather to this name and Look sends to it, so it must be the same on
        /// every client.
        /// </summary>
        private const string Rpc = "RavenWatch_Gather";

        internal static bool Enabled = true;
        internal static int MinRavens = 3;
        internal static int MaxSeats = 8;
        internal static float Range = 10f;
        internal static float LookEvery = 5f;
        internal static float Chance = 0.5f;
        /// <summary>
        /// AgainMinutes is the wait after a gathering is placed. MissMinutes is the shorter wait
        /// after enough ravens were found but the chance roll, the director or placement said no.
        /// </summary>
        internal static float AgainMinutes = 20f;
        internal static float MissMinutes = 2f;
        internal static float StayMin = 70f, StayMax = 110f;
        internal static float TalkAfter = 8f;
        // One in two visits a second talk follows, a while in.
        internal static float SecondTalk = 0.5f;
        internal static float Apart = 0.32f;  // seat gap along the row
        internal static float RoofMin = 1.2f, RoofMax = 6f;
        internal static float RingMin = 2.5f, RingMax = 7f;
        /// <summary>
        /// This is the distance of the middle ground seat from the fire; outer seats curve further
        /// out.
        /// </summary>
        internal static float GroundFrom = 2.2f;

        /// <summary>
        /// _lookAt limits searches to one every LookEvery seconds; _next is the earliest time
        /// another gathering may be tried.
        /// </summary>
        private static float _lookAt, _next = 0f;
        /// <summary>
        /// A value of -1 means that talk is not due.
        /// </summary>
        private static float _talkAt = -1f, _secondTalkAt = -1f;
        private static float _until = -1f;   // they stay up to here
        /// <summary>
        /// Set by any accepted broadcast, even one that sends none of the local ravens, and it runs
        /// 20 seconds past the stay.
        /// </summary>
        private static float _activeUntil = -1f; // a gathering is on
        private static float _acceptedAt = -999f; // when last one came in
        /// <summary>
        /// Holds up to four of the seated ravens, taken in seat order when the gathering starts;
        /// Talk later draws the speakers from these.
        /// </summary>
        private static readonly List<CrossTalk.Who> _whos
            = new List<CrossTalk.Who>();
        /// <summary>
        /// Records which local ravens actually landed: index 1 for Munin, 0 for the other. Stay
        /// calls back only these.
        /// </summary>
        private static readonly bool[] _sent = new bool[2];

        internal static bool Active { get { return Time.time < _activeUntil; } }
        internal static bool Sent(bool munin)
        { return Active && _sent[munin ? 1 : 0]; }

        /// <summary>
        /// Counts how often the first talk has been put off; Talk allows at most three five-second
        /// delays.
        /// </summary>
        private static int _waits;
        private static int _mask;
        private static int Mask
        {
            get
            {
                // The mask is built on first use and cached in _mask.
                if (_mask == 0)
                    _mask = LayerMask.GetMask("Default", "static_solid",
                        "terrain", "piece");
                return _mask;
            }
        }

        internal static void Tick(Player me)
        {
            if (me == null) return;
            // Stay and Talk run before the Enabled and timer checks, so a gathering under way is
            // still tended after Enabled is switched off.
            Stay(me);
            Talk(me);
            if (!Enabled || Time.time < _lookAt) return;
            _lookAt = Time.time + LookEvery;
            if (Time.time < _next || Active || !Cozy.Cosy ||
                EnvMan.instance == null || !EnvMan.IsNight()) return;
            // The Senses flags are consulted only once Senses.Ready is true.
            if (me.IsDead() || (Senses.Ready && (Senses.Fight || Senses.Underground)))
                return;
            Look(me);
        }

        private static void Look(Player me)
        {
            List<CrossTalk.Who> all = new List<CrossTalk.Who>();
            int players = 0;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                // Other players beyond Range from me are skipped; the local player is always
                // included.
                if (p != me && Vector3.Distance(p.transform.position,
                    me.transform.position) > Range) continue;
                // players counts only those who added at least one raven able to talk.
                int before = all.Count;
                foreach (bool munin in new[] { false, true })
                    if (CrossTalk.CanTalk(p, munin))
                        all.Add(new CrossTalk.Who
                        {
                            P = p, Munin = munin,
                            Level = Mathf.Max(1, Shoulder.LevelOn(p, munin))
                        });
                if (all.Count != before)
                {
                    players++;
                    // If CrossTalk.Decides(me, p) is false for any other counted player, Look
                    // stops here, before any chance roll or wait is set.
                    if (p != me && !CrossTalk.Decides(me, p)) return;
                }
            }
            // Two players with two ravens each give players 2 and four ravens, which passes the
            // default MinRavens of 3. One player alone never passes.
            if (players < 2 || all.Count < MinRavens) return;

            // This is set before the roll, so a failed chance, a director refusal, no fire or no
            // seats all wait MissMinutes (120 seconds by default).
            _next = Time.time + MissMinutes * 60f;
            if (Random.value > Chance || !Director.May(Director.Voice.Fireside)) return;
            // The burning area must be found at my own position, and its transform position
            // becomes the fire point for every seat.
            EffectArea coal = EffectArea.IsPointInsideArea(
                me.transform.position, EffectArea.Type.Burning, 1f);
            if (coal == null) return;
            Vector3 fire = coal.transform.position;
            // By player id, Hugin before Munin; then one raven of each
            // player in turn.
            all.Sort((a, b) => a.P.GetPlayerID() != b.P.GetPlayerID()
                ? a.P.GetPlayerID().CompareTo(b.P.GetPlayerID())
                : a.Munin.CompareTo(b.Munin));
            // For example, player A's Hugin and Munin and player B's Hugin sort to A-Hugin,
            // A-Munin, B-Hugin and interleave to A-Hugin, B-Hugin, A-Munin.
            List<CrossTalk.Who> whos = Interleave(all);
            // Only the first MaxSeats in that order get seats, so the later rounds of ravens are
            // the ones dropped.
            if (whos.Count > MaxSeats) whos.RemoveRange(MaxSeats,
                whos.Count - MaxSeats);
            Vector3[] at;
            Vector3 face;
            // The roof is tried first; the ground is tried only if no roof spot fits the whole
            // row. Both fill at and face.
            if (!Roof(fire, whos.Count, out at, out face) &&
                !Ground(fire, me, whos.Count, out at, out face)) return;
            // A place was found: the next try waits longer.
            _next = Time.time + AgainMinutes * 60f;
            float stay = Random.Range(StayMin, StayMax);

            // Wire layout: fire, stay, count, then for each seat the player id, munin flag, seat
            // point and shared facing. OnGather reads in exactly this order.
            ZPackage pkg = new ZPackage();
            pkg.Write(fire);
            pkg.Write(stay);
            pkg.Write(whos.Count);
            for (int i = 0; i < whos.Count; i++)
            { pkg.Write(whos[i].P.GetPlayerID()); pkg.Write(whos[i].Munin);
              pkg.Write(at[i]); pkg.Write(face); }
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
            _whos.Clear();
            // Only the first four in seat order are kept as candidates for talk.
            for (int i = 0; i < whos.Count && _whos.Count < 4; i++)
                _whos.Add(whos[i]);
            _talkAt = Time.time + TalkAfter;
            _waits = 0;
            // Maybe a second talk, later in the stay.
            _secondTalkAt = Random.value < SecondTalk
                ? Time.time + stay * 0.55f : -1f;
        }

        /// <summary>The first raven of each player, then the second of
        /// each, so the players take turns along the row.</summary>
        private static List<CrossTalk.Who> Interleave(List<CrossTalk.Who> whos)
        {
            // Groups ravens per player in the order the players are first met, keeping each
            // player's ravens in sorted order. Matching on x[0] works because a group is created
            // with its first raven.
            List<List<CrossTalk.Who>> per = new List<List<CrossTalk.Who>>();
            foreach (CrossTalk.Who w in whos)
            {
                List<CrossTalk.Who> g =
                    per.Find(x => x[0].P == w.P);
                if (g == null) { g = new List<CrossTalk.Who>(); per.Add(g); }
                g.Add(w);
            }
            List<CrossTalk.Who> o = new List<CrossTalk.Who>();
            // Layer 0 takes each group's first raven, layer 1 each group's second, and so on until
            // all are placed. Groups of 2, 1 and 2 give the three firsts, then the seconds of the
            // first and third groups.
            for (int layer = 0; o.Count < whos.Count; layer++)
                foreach (List<CrossTalk.Who> g in per)
                    if (layer < g.Count) o.Add(g[layer]);
            return o;
        }

        // ---- where

        /// <summary>On a roof piece around the fire: the row side by
        /// side on a flat enough stretch, facing the fire.</summary>
        private static bool Roof(Vector3 fire, int n,
            out Vector3[] at, out Vector3 face)
        {
            at = new Vector3[n];
            face = Vector3.forward;
            // The step is RingMax - RingMin, so two rings are tried, RingMin then RingMax (2.5 and
            // 7 by default), each in 12 directions 30 degrees apart.
            for (float r = RingMin; r <= RingMax; r += RingMax - RingMin)
                for (int k = 0; k < 12; k++)
                {
                    Vector3 d = Quaternion.AngleAxis(k * 30f, Vector3.up)
                        * Vector3.forward;
                    Vector3 o = fire + d * r;
                    RaycastHit hit;
                    // The ray starts RoofMax + 3 above fire height and runs RoofMax + 4, down to
                    // one below the fire. The first surface hit must rise RoofMin to RoofMax above
                    // the fire, have a normal.y of at least 0.5 and belong to a Piece.
                    if (!Physics.Raycast(o + Vector3.up * (RoofMax + 3f),
                        Vector3.down, out hit, RoofMax + 4f, Mask,
                        QueryTriggerInteraction.Collide)) continue;
                    float rise = hit.point.y - fire.y;
                    if (rise < RoofMin || rise > RoofMax || hit.normal.y < 0.5f
                        || hit.collider.GetComponentInParent<Piece>() == null)
                        continue;
                    // side is perpendicular to the direction out from the fire, so the row runs
                    // along the ring rather than toward the fire.
                    Vector3 side = Vector3.Cross(Vector3.up, d);
                    bool ok = true;
                    for (int i = 0; i < n && ok; i++)
                    {
                        // Seats are centred on the hit point: with n 3 and Apart 0.32, the offsets
                        // are -0.32, 0 and 0.32.
                        Vector3 p = hit.point
                            + side * ((i - (n - 1) * 0.5f) * Apart);
                        RaycastHit top;
                        // Each seat needs its own surface within 0.3 of the centre hit's height,
                        // with normal.y above 0.45, on a Piece, and free by SitHere.Free. One
                        // failure rejects this direction.
                        ok = Physics.Raycast(new Vector3(p.x,
                            hit.point.y + 1f, p.z), Vector3.down,
                            out top, 1.6f, Mask,
                            QueryTriggerInteraction.Collide)
                            && Mathf.Abs(top.point.y - hit.point.y) < 0.3f
                            && top.normal.y > 0.45f
                            && top.collider.GetComponentInParent<Piece>() != null
                            && SitHere.Free(top.point);
                        if (ok) at[i] = top.point;
                    }
                    if (!ok) continue;
                    // The ravens face back toward the fire.
                    face = -d;
                    return true;
                }
            return false;
        }

        /// <summary>On the ground: a row across the line through me,
        /// bending away from the fire — each at their own spot.</summary>
        private static bool Ground(Vector3 fire, Player me, int n,
            out Vector3[] at, out Vector3 face)
        {
            at = new Vector3[n];
            Vector3 to = me.transform.position - fire;
            to.y = 0f;
            to = to.sqrMagnitude > 0.01f ? to.normalized : Vector3.forward;
            face = -to;
            Vector3 side = Vector3.Cross(Vector3.up, to);
            for (int i = 0; i < n; i++)
            {
                float lat = (i - (n - 1) * 0.5f) * Apart;
                // Seats bend away from the fire by lat² × 0.15. With 8 seats, the outer ones at
                // lat ±1.12 sit about 0.19 further out than GroundFrom.
                Vector3 p = fire + to * (GroundFrom + lat * lat * 0.15f)
                    + side * lat;
                RaycastHit hit;
                // A seat with no ground, ground too steep (normal.y below 0.6) or a spot already
                // taken fails the whole ground row.
                if (!Physics.Raycast(p + Vector3.up * 2f, Vector3.down,
                    out hit, 4f, Mask, QueryTriggerInteraction.Collide)
                    || hit.normal.y < 0.6f || !SitHere.Free(hit.point))
                    return false;
                at[i] = hit.point;
            }
            return true;
        }

        // ---- at hand

        internal static void Register()
        {
            // This must run once ZRoutedRpc.instance exists, because it is used without a null
            // check.
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnGather);
        }

        private static void OnGather(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            Vector3 fire = pkg.ReadVector3();
            // Received values are bounded: stay to 20–180 seconds and the seat count to MaxSeats.
            float stay = Mathf.Clamp(pkg.ReadSingle(), 20f, 180f);
            int n = Mathf.Min(pkg.ReadInt(), MaxSeats);
            // Broadcasts about a fire more than 60 away are ignored without touching Active.
            if (Vector3.Distance(fire, me.transform.position) > 60f) return;
            Player starter = null;
            // Finds the sender's player: the local player when the sender is this session's own
            // id, otherwise the player JointPlay.PeerOf maps to that sender.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && (p == me
                    ? sender == ZDOMan.GetSessionID() : JointPlay.PeerOf(p) == sender))
                { starter = p; break; }
            // If the starter can't be found or is more than Range + 5 from the fire, the broadcast
            // is void.
            if (starter == null
                || Vector3.Distance(starter.transform.position, fire) > Range + 5f)
                return;
            _activeUntil = Time.time + stay + 20f; // for the cross-talk gate
            // My visit only if I'm at this fire at night — and not within
            // the grace after one.
            bool mine = Enabled
                && Vector3.Distance(me.transform.position, fire) <= Range + 5f
                && EnvMan.instance != null && EnvMan.IsNight()
                && Time.time - _acceptedAt >= AgainMinutes * 30f
                && EffectArea.IsPointInsideArea(fire, EffectArea.Type.Burning, 1f) != null;
            long myId = me.GetPlayerID();
            // Each entry is read in order, but only those with my player id and a seat within
            // RingMax + 3 of the fire are acted on.
            for (int i = 0; i < n; i++)
            {
                long id = pkg.ReadLong();
                bool munin = pkg.ReadBool();
                Vector3 at = pkg.ReadVector3();
                Vector3 face = pkg.ReadVector3();
                if (!mine || id != myId
                    || Vector3.Distance(at, fire) > RingMax + 3f) continue;
                Go(me, munin, at, face);
            }
            // Only when a raven is marked as sent does the grace start and Stay get a fire and an
            // end time.
            if (_sent[0] || _sent[1]) _acceptedAt = Time.time;
            if (_sent[0] || _sent[1])
            { _fire = fire; _until = Time.time + stay; }
        }

        /// <summary>Quietly at their seat — no call, no talk, no bonds:
        /// the cross-talk brings the bonds.</summary>
        private static void Go(Player me, bool munin, Vector3 at, Vector3 face)
        {
            ItemDrop.ItemData item;
            // The raven must be free: Perches.WhyNot gives no reason, and it has no order or
            // outing under way.
            if (Perches.WhyNot(me, munin, out item) != null) return;
            if (Orders.Of(me, munin) != Orders.None) return;
            if (Outing.Of(me, munin) != Outing.None) return;
            // The facing is flattened so the raven stays upright; a near-zero facing falls back to
            // world forward.
            face.y = 0f;
            Quaternion rot = Quaternion.LookRotation(
                face.sqrMagnitude > 0.01f ? face.normalized : Vector3.forward,
                Vector3.up);
            // Here a null return from SitHere.Place counts as landing and marks the raven as sent.
            if (SitHere.Place(me, munin, at, rot, null, false) == null)
                _sent[munin ? 1 : 0] = true;
        }

        // ---- while they're up

        private static Vector3 _fire;

        private static void Stay(Player me)
        {
            // A negative _until means no local ravens are out at a gathering.
            if (_until < 0f) return;
            // Time's up, night ended, a fight started or I walked off:
            // then they're called back.
            if (Time.time >= _until || me.IsDead()
                || (Senses.Ready && Senses.Fight)
                || Vector3.Distance(me.transform.position, _fire) > 25f
                || (EnvMan.instance != null && !EnvMan.IsNight()))
            {
                // This is cleared first, so the call-back runs only once.
                _until = -1f;
                for (int i = 0; i < 2; i++)
                {
                    if (!_sent[i]) continue;
                    _sent[i] = false;
                    ItemDrop.ItemData item = RavenSeat.On(me, i == 1);
                    // Still on their spot: called back quietly.
                    if (item != null && Perches.OnSpot(item))
                        Perches.CallQuiet(me, item, i == 1);
                }
            }
        }

        private static void Talk(Player me)
        {
            // The first talk comes first; the second is considered only once _talkAt has been
            // cleared.
            float due = _talkAt >= 0f ? _talkAt : _secondTalkAt;
            if (due < 0f || Time.time < due) return;
            bool first = _talkAt >= 0f;
            // A listed raven counts as live when its player is alive and Bird finds it perched on
            // a spot right now.
            List<CrossTalk.Who> live = _whos.FindAll(w =>
                w.P != null && !w.P.IsDead() && Bird(w.P, w.Munin) != null);
            // Too few seated yet, or hushed: hold the first talk a little.
            if (live.Count < 2 || RavenSkills.Hushed(me))
            {
                if (first && _waits++ < 3)
                { _talkAt = Time.time + 5f; return; }
            }
            if (first) _talkAt = -1f; else _secondTalkAt = -1f;
            if (live.Count < 2 || RavenSkills.Hushed(me)) return;
            // Bonds.AtFire follows only the first talk, and only when CrossTalk.Gather reports
            // that it ran.
            if (CrossTalk.Gather(live) && first) Bonds.AtFire(me, live);
        }

        // ---- the ravens on the spot now

        internal static GameObject Bird(Player p, bool munin)
        {
            // Nothing is found once Active has run out.
            if (!Active || p == null) return null;
            long pid = p.GetPlayerID();
            foreach (PerchView v in PerchView.All)
            {
                if (v == null || !v.IsSpot) continue;
                // Only the first occupant of each spot view is checked.
                Perches.Occupant o = v.At(0);
                if (o != null && o.Pid == pid && o.Munin == munin)
                    return v.Bird(munin);
            }
            return null;
        }

        /// <summary>rw gather — try it now (Chance at 1 for the test).</summary>
        internal static string Cmd(Player p)
        {
            if (p == null) return "No player.";
            if (!Cozy.Cosy) return "Gather: sit by a fire first.";
            if (EnvMan.instance == null || !EnvMan.IsNight())
                return "Gather: only at night.";
            // Chance is forced to 1 and the waits cleared for this one call; finally restores
            // Chance even if Look throws.
            float keep = Chance;
            try { Chance = 1f; _next = 0f; _activeUntil = -1f; Look(p); }
            finally { Chance = keep; }
            // Only OnGather sets _activeUntil, so this reply depends on the broadcast having been
            // handled by the time Look returns.
            return Active ? "Gather: they fly."
                : "Gather: not enough ravens (3+ of 2+ players, settled on the shoulders) or no place for the row.";
        }

        internal static void Reset()
        {
            // _lookAt, _acceptedAt, _waits and the cached mask are left as they are, and ravens
            // already out are not called back.
            _next = 0f;
            _activeUntil = _until = _secondTalkAt = _talkAt = -1f;
            _sent[0] = _sent[1] = false;
            _whos.Clear();
        }
    }
}
