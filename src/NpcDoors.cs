using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// Doors near an npc: finding one on the way, and opening and shutting it.
    internal static class NpcDoors
    {
        /// <summary>
        /// Distances are on the ground plane only (DistanceXZ), so doors on other floors are
        /// counted too.
        /// </summary>
        const float Look = 45f;     // search radius
        const float Again = 5f;     // how long a search is remembered

        static readonly Dictionary<string, bool> IsDoor = new Dictionary<string, bool>(); // by piece name
        static readonly Dictionary<long, KeyValuePair<float, List<Door>>> Seen = new Dictionary<long, KeyValuePair<float, List<Door>>>();
        static readonly int PerfDoors = NpcPerf.Id("door search (пошук дверей)");
        static object _world;

        /// The doors around a spot. Kept by map cell, not by npc, so npcs
        /// standing close share one answer for a while.
        internal static List<Door> Around(Vector3 at) { return Near(at); }
        static List<Door> Near(Vector3 at)
        {
            long _t0 = NpcPerf.Now();
            try { return Near0(at); } finally { NpcPerf.Add(PerfDoors, _t0); }
        }
        static List<Door> Near0(Vector3 at)
        {
            // A new ZNet instance means another world or session, so cached door lists from the
            // old one are dropped.
            if (!ReferenceEquals(_world, ZNet.instance)) { Seen.Clear(); _world = ZNet.instance; }
            // The key is the 32 m cell: x in the high 32 bits, z in the low. The uint cast stops a
            // negative z from filling the high bits with ones. For example, x=70, z=-5 gives cell
            // (2,-1).
            long key = ((long)Mathf.FloorToInt(at.x / 32f) << 32) ^ (uint)Mathf.FloorToInt(at.z / 32f);
            KeyValuePair<float, List<Door>> hit;
            // A cached list may hold doors destroyed since the search, so callers filter out
            // nulls.
            if (Seen.TryGetValue(key, out hit) && Time.time - hit.Key < Again)
                return hit.Value;
            List<Door> all = new List<Door>();
            NpcBase b = NpcBase.Covering(at);
            Door d;
            if (b != null)
            {
                // the base's own doors
                foreach (Component c in b.Round(typeof(Door)))
                    if ((d = c as Door) != null && Utils.DistanceXZ(d.transform.position, at) <= Look)
                        all.Add(d);
            }
            else
            {
                List<Piece> near = new List<Piece>();
                Piece.GetAllPiecesInRadius(at, Look, near);
                foreach (Piece p in near)
                {
                    if (p == null) continue;
                    bool dr;
                    // Door-ness is cached by piece name, so all pieces with the same name share
                    // the first answer.
                    if (!IsDoor.TryGetValue(p.m_name ?? "", out dr))
                    {
                        dr = p.GetComponentInChildren<Door>() != null;
                        IsDoor[p.m_name ?? ""] = dr;
                    }
                    if (dr && (d = p.GetComponentInChildren<Door>()) != null) all.Add(d);
                }
            }
            // A crude limit on the size: the whole cache is dropped rather than old entries one by
            // one.
            if (Seen.Count > 64) Seen.Clear();
            Seen[key] = new KeyValuePair<float, List<Door>>(Time.time, all);
            return all;
        }

        /// The usable door that best lies between from and to: reachable from
        /// here, with its far side not further from the goal. None if there is
        /// no such door.
        internal static Door Toward(Vector3 from, Vector3 to, Pathfinding.AgentType agent, HashSet<Door> tried = null, NpcMind m = null)
        {
            if (Pathfinding.instance == null) return null;
            // The list is copied because the cached one is shared, and RemoveAll or Sort would
            // change it.
            List<Door> near = new List<Door>(Near(from));
            near.RemoveAll(delegate (Door d) { return d == null || (tried != null && tried.Contains(d)) || !Usable(d, m); });
            // Doors are ranked by the length of the detour through them, from -> door -> to,
            // shortest first.
            near.Sort(delegate (Door a, Door b)
            {
                return (Utils.DistanceXZ(from, a.transform.position) + Utils.DistanceXZ(a.transform.position, to))
                    .CompareTo(Utils.DistanceXZ(from, b.transform.position) + Utils.DistanceXZ(b.transform.position, to));
            });
            // At most six doors are tried, because each one costs a path query.
            for (int i = 0; i < near.Count && i < 6; i++)
            {
                Vector3 back, far;
                Sides(near[i], from, out back, out far);
                // A door whose far side leaves us more than 2 m further from the goal than we are
                // now is skipped.
                if (Utils.DistanceXZ(far, to) > Utils.DistanceXZ(from, to) + 2f) continue;
                if (NpcWalk.Have(from, back)) return near[i];
            }
            return null;
        }
        /// A spot before the door on the side of from, and one past it on the
        /// other side.
        internal static void Sides(Door d, Vector3 from, out Vector3 near, out Vector3 far)
        {
            Vector3 off = d.transform.forward; off.y = 0f; off.Normalize();
            Vector3 at = d.transform.position;
            // The sign picks the door side that from stands on, so near lies toward from and far
            // lies opposite it.
            float s = Vector3.Dot(from - at, off) >= 0f ? 1f : -1f;
            near = at + off * s * 1.4f;
            far = at - off * s * 1.8f;
        }

        /// Needs no key, is not in a ward the local player cannot access, is
        /// not kept from this npc, and is either not marked or open to people.
        internal static bool Usable(Door d, NpcMind m)
        {
            if (d == null || d.m_keyItem != null) return false;
            // The ward check runs only when a local player exists, because PrivateArea access is
            // judged for that player.
            if (Player.m_localPlayer != null && !PrivateArea.CheckAccess(d.transform.position, 0f, false, false)) return false;
            if (m != null && NpcPrivate.DoorOff(m, d)) return false;
            Piece pc = d.GetComponentInParent<Piece>();
            return pc == null || !Blueprint.Marked(pc.GetComponent<ZNetView>()) || LocState.OpenToPeople(d);
        }

        internal static bool Closed(Door d)
        {
            ZNetView nview = d != null ? d.GetComponent<ZNetView>() : null;
            // A state of 0 counts as closed. An invalid or missing view counts as not closed.
            return nview != null && nview.IsValid() && nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0;
        }

        /// Seconds a door is left alone after an npc used it.
        internal static float Settle = 1.5f;
        static readonly Dictionary<Door, float> _told = new Dictionary<Door, float>();
        static bool Resting(Door d) { float s; return _told.TryGetValue(d, out s) && Time.time - s < Settle; }
        static void Told(Door d, string what, Vector3 by)
        {
            if (_told.Count > 128) _told.Clear();
            _told[d] = Time.time;
            NpcWalk.DoorUsed(d, what, by);      // let the walkers know
        }
        internal static bool Open(Door d, Vector3 by)
        {
            ZNetView nview = d != null ? d.GetComponent<ZNetView>() : null;
            // Only a closed door that has not just been used can be opened, so two npcs do not
            // flip it back and forth.
            if (nview == null || !nview.IsValid() || !Closed(d) || Resting(d)) return false;
            Vector3 to = (by - d.transform.position).normalized;
            // The bool tells the door which way to swing, away from the npc, judged by the side
            // its forward faces.
            nview.InvokeRPC("UseDoor", new object[] { Vector3.Dot(d.transform.forward, to) < 0f });
            Told(d, "open", by);
            return true;
        }
        internal static bool Shut(Door d, Component by = null)
        {
            ZNetView nview = d != null ? d.GetComponent<ZNetView>() : null;
            // The double negative reads as Closed(d). A door that is already closed or cannot be
            // reached counts as done.
            if (nview == null || !nview.IsValid() || !Closed(d) == false) return true; // shut
            if (Resting(d)) return false;              // just used: leave it a moment
            // A door is not shut on anyone standing in it; the npc that is shutting it is left out
            // of that check.
            if (InDoorway(d, by != null ? by.gameObject : null)) return false;
            nview.InvokeRPC("UseDoor", new object[] { false });
            // The door's own position is passed as the place of use because a shut can be asked
            // for with no npc.
            Told(d, "shut", d.transform.position);
            return true;
        }
        /// Whether another npc or any player stands in the doorway.
        static bool InDoorway(Door d, GameObject self)
        {
            Vector3 p = d.transform.position;
            foreach (NpcActor a in NpcActor.Live)
                if (a != null && a.gameObject != self
                    && Utils.DistanceXZ(a.transform.position, p) < 1.8f && Mathf.Abs(a.transform.position.y - p.y) < 2f) return true;
            foreach (Player q in Player.GetAllPlayers())
                if (q != null && Utils.DistanceXZ(q.transform.position, p) < 1.8f && Mathf.Abs(q.transform.position.y - p.y) < 2f) return true;
            return false;
        }

        /// Which side of the door a point is on: 1 in front, -1 behind.
        internal static float Side(Door d, Vector3 p)
        {
            // A point exactly on the door plane gives 1, because Mathf.Sign returns 1 for zero.
            return Mathf.Sign(Vector3.Dot(d.transform.forward, p - d.transform.position));
        }
    }
}
