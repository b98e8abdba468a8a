/*
 * Finds the private rooms of a base and rules on where resident NPCs may go and when they may
 * visit. Houses scans a base's owned beds into a list of rooms, keyed by the rounded base centre,
 * and reuses that list for a minute. At, Off, Spot and DoorOff read the list to keep an actor out
 * of rooms that hold none of its bed, work house or chest. CanVisit and Visit share LastVisit and
 * seat a guest by a burning fire in a room with no player near. Both caches empty whenever
 * ZNet.instance changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Houses: rooms in a base that hold an owned bed. The list for a base is kept for a minute
    // before the base is read again.
    internal static class NpcPrivate
    {
        /// <summary>
        /// Seconds of Time.time a scanned house list stays in use.
        /// </summary>
        const float Again = 60f;
        const float HouseAgain = 900f;
        /// <summary>
        /// Counted in in-game days and multiplied by Day, so with 1800-second days a resident may
        /// visit every 5400 seconds.
        /// </summary>
        const float VisitDays = 3f;

        static readonly List<NpcHouse> None = new List<NpcHouse>();
        /// <summary>
        /// Pairs the Time.time of a scan with its houses; bases whose centres round to the same
        /// point share one entry.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<float, List<NpcHouse>>> Seen = new Dictionary<string, KeyValuePair<float, List<NpcHouse>>>();
        /// <summary>
        /// Last visit time per actor ZDO id, in ZNet seconds.
        /// </summary>
        static readonly Dictionary<ZDOID, double> LastVisit = new Dictionary<ZDOID, double>();
        static object _world;

        internal static List<NpcHouse> Houses(NpcBase b)
        {
            if (b == null || !b.Ready) { return None; }
            // A new ZNet instance means a new world, so cached positions and ids from the old one
            // are dropped.
            if (!ReferenceEquals(_world, ZNet.instance)) { Seen.Clear(); LastVisit.Clear(); _world = ZNet.instance; }
            // A centre of (12.4, 0, -7.6) gives the key "12,-8".
            string key = Mathf.RoundToInt(b.Centre.x) + "," + Mathf.RoundToInt(b.Centre.z);
            KeyValuePair<float, List<NpcHouse>> at;
            if (Seen.TryGetValue(key, out at) && Time.time - at.Key < Again) { return at.Value; }
            List<NpcHouse> hs = new List<NpcHouse>();
            foreach (Bed bed in NpcWorker.InBaseOf<Bed>(b, b.Centre))
            {
                ZNetView v = bed != null ? bed.GetComponent<ZNetView>() : null;
                // Beds with no valid ZDO or an owner of 0 make no house.
                if (v == null || !v.IsValid() || v.GetZDO().GetLong(ZDOVars.s_owner, 0) == 0L) { continue; }
                bool held = false;
                // A bed inside a house already listed adds nothing, so a room with two beds is one
                // house.
                foreach (NpcHouse h in hs) { if (h.Ready && h.Inside(bed.transform.position)) { held = true; break; } }
                if (held) { continue; }
                NpcHouse house = NpcHouse.For(bed.transform.position, HouseAgain);
                if (!hs.Contains(house)) { hs.Add(house); }
            }
            // Past 50 keys the whole cache is dropped, not just the oldest entry.
            if (Seen.Count > 50) { Seen.Clear(); }
            Seen[key] = new KeyValuePair<float, List<NpcHouse>>(Time.time, hs);
            return hs;
        }

        internal static NpcHouse At(NpcBase b, Vector3 p)
        {
            // The first matching house wins; houses marked TooBig never count.
            foreach (NpcHouse h in Houses(b)) { if (h.Ready && !h.TooBig && h.Inside(p)) { return h; } }
            return null;
        }

        // Off limits: a point under a roof, inside a house the actor does not sleep, work or store in.
        internal static bool Off(NpcActor a, NpcBase b, Vector3 p)
        {
            // Points under open sky are never off limits.
            if (NpcKit.UnderSky(p)) { return false; }
            NpcHouse h = At(b, p);
            return h != null && !LetIn(a, h);
        }

        static bool LetIn(NpcActor a, NpcHouse h)
        {
            if (a == null) { return false; }
            // The bed is looked up by the reference stored on the actor's ZDO.
            GameObject bed = NpcKit.Find(NpcLocker.Ref(a.Zdo, NpcResident.KBed));
            if (bed != null && h.Inside(bed.transform.position)) { return true; }
            NpcWorker w = a.Worker;
            if (w == null) { return false; }
            Vector3 at;
            if (w.HouseAt(out at) && h.Inside(at)) { return true; }
            Container c = w.Chest;
            return c != null && h.Inside(c.transform.position);
        }

        // A base spot that is not off limits for the actor, else the base centre.
        internal static Vector3 Spot(NpcActor a, NpcBase b)
        {
            // Six random tries; after that the centre is returned without being checked.
            for (int i = 0; i < 6; i++)
            {
                Vector3 c = b.Spot();
                if (!Off(a, b, c)) { return c; }
            }
            return b.Centre;
        }

        // A door by the house of another that a resident outside it, on no errand, must not use.
        internal static bool DoorOff(NpcMind m, Door d)
        {
            NpcActor a = m.Actor;
            NpcResident r = a != null ? a.Resident : null;
            // Actors that are not residents are never kept from a door.
            if (r == null || !NpcResident.Is(a)) { return false; }
            switch (m.NowLayer)
            {
                case NpcMind.Layer.Job:
                case NpcMind.Layer.Order:
                case NpcMind.Layer.Fight:
                case NpcMind.Layer.Scene: return false;
            }
            NpcMind.Plan p = m.Current;
            // Guests and residents eating, sleeping, doing chores or travelling may pass any door.
            if (p != null && (p.Guest || p.Kind == NpcMind.Task.Eat || p.Kind == NpcMind.Task.Sleep || p.Kind == NpcMind.Task.Chore || p.Kind == NpcMind.Task.Travel)) { return false; }
            NpcBase b = r.Base;
            foreach (NpcHouse h in Houses(b))
            {
                if (h.Ready && !h.TooBig && h.Near(d.transform.position) && !h.Inside(m.transform.position) && !LetIn(a, h)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// With no ZNet the time reads 0.
        /// </summary>
        static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0; } }
        /// <summary>
        /// Falls back to 1800 seconds when there is no EnvMan.
        /// </summary>
        static double Day { get { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800; } }

        internal static bool CanVisit(NpcResident r)
        {
            NpcHouse h; Vector3 at;
            // Warm runs here only for its yes or no; Visit runs it again to get the spot.
            return Due(r.Actor) && Warm(r, out h, out at);
        }

        internal static NpcMind.Plan Visit(NpcResident r)
        {
            NpcHouse h; Vector3 at;
            if (!Warm(r, out h, out at)) { return null; }
            // Stamping the visit makes Due false for the next VisitDays.
            LastVisit[r.Actor.Zdo.m_uid] = Now;
            return new NpcMind.Plan { Kind = NpcMind.Task.Sit, To = at, Guest = true };
        }

        static bool Due(NpcActor a)
        {
            if (a == null || a.Zdo == null) { return false; }
            double last;
            // A first check sets the last visit to a random point within the past interval, so
            // residents fall due at staggered times and none is due at once.
            if (!LastVisit.TryGetValue(a.Zdo.m_uid, out last)) { last = Now - Random.Range(0f, (float)(VisitDays * Day)); LastVisit[a.Zdo.m_uid] = last; }
            return Now - last >= VisitDays * Day;
        }

        static bool Warm(NpcResident r, out NpcHouse house, out Vector3 at)
        {
            house = null; at = Vector3.zero;
            NpcBase b = r.Base;
            if (Houses(b).Count == 0) { return false; }
            foreach (Fireplace f in NpcWorker.InBaseOf<Fireplace>(b, r.transform.position))
            {
                if (f == null || !f.IsBurning() || !NpcKit.Warms(f)) { continue; }
                NpcHouse h = At(b, f.transform.position);
                // Fires outside any house, or in a house with a player near, are passed over.
                if (h == null || Home(h)) { continue; }
                Vector3? p = NpcKit.FireSide(f, r.transform.position);
                if (!p.HasValue) { continue; }
                house = h; at = p.Value;
                return true;
            }
            return false;
        }

        // A house with a player near it counts as in use.
        static bool Home(NpcHouse h)
        {
            foreach (Player p in Player.GetAllPlayers()) { if (p != null && h.Near(p.transform.position)) { return true; } }
            return false;
        }
    }
}
