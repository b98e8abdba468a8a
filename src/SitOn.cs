/*
 * Lets a raven perch pick a character and ride on it, turning that choice into a world pose.
 * CharacterAt sphere-casts from the camera for the nearest other character. WhyNot and Free check
 * that the target is alive, that a player target has not opted out, that a non-player is tamed
 * unless wild seats are allowed, and that some slot is not already used by an active spot. Go
 * picks a slot and encodes the target id, the slot and, for animal seats, a body-local offset into
 * a follow string for SitHere.Place. SpotFollow later calls Place every frame with the same slot
 * and offset to recompute the pose.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class SitOn
    {
        /// <summary>
        /// ZDO string key read by SpotFollow.Read, in the form "userID:id|slot", optionally
        /// followed by "|x|y|z" for a local offset.
        /// </summary>
        internal const string FollowKey = "RavenWatch_follow";
        /// <summary>
        /// Bool on a player's ZDO; when true, WhyNot refuses that player as a target. Tick keeps it
        /// in step with LetOthers.
        /// </summary>
        internal const string NoSitKey = "RavenWatch_noSit";

        /// <summary>
        /// Head, Right and Left are the player seats; TargetIs, Gone and SpotFollow treat any slot
        /// up to Left as a player seat. Back and BeastHead are animal seats, Thing is for objects
        /// built by OnThing, and Slots sizes the _taken array.
        /// </summary>
        internal const int Head = 0, Right = 1, Left = 2, Back = 3, BeastHead = 4, Thing = 5, Slots = 6;
        /// <summary>
        /// Tick treats a null entry the same as true, so other players may perch on the local
        /// player unless this is explicitly false.
        /// </summary>
        internal static ConfigEntry<bool> LetOthers;
        /// <summary>
        /// Zero means not built yet; CharacterAt fills it on first use.
        /// </summary>
        private static int _mask;

        internal static Character CharacterAt(Transform cam, Player me, float far)
        {
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
            }

            // Uses the shared 16-entry Hits buffer, so hits beyond sixteen are dropped.
            int n = Physics.SphereCastNonAlloc(cam.position, 0.3f, cam.forward, Hits, far, _mask,
                QueryTriggerInteraction.Ignore);
            Character best = null;
            float bestDist = far;
            for (int i = 0; i < n; i++)
            {
                Character c = Hits[i].collider != null
                    ? Hits[i].collider.GetComponentInParent<Character>()
                    : null;
                // The loop keeps the smallest distance rather than trusting hit order; because the
                // comparison is strict and starts at far, ties keep the earlier hit.
                if (c == null || c == me || Hits[i].distance >= bestDist)
                {
                    continue;
                }

                bestDist = Hits[i].distance;
                best = c;
            }

            return best;
        }

        internal static string NameOf(Character c)
        {
            if (c is Player p)
            {
                return p.GetPlayerName();
            }

            // A null character or a null m_name becomes "". Localization runs only when the
            // localization instance exists.
            string s = (c != null) ? c.m_name ?? "" : "";
            return Localization.instance != null ? Lang.Game(s) : s;
        }

        internal static string WhyNot(Character c)
        {
            return WhyNot(c, false);
        }

        /// <summary>
        /// Returns null when a perch may sit here, otherwise a message. Checks run in this order:
        /// null, dead, player opt-out, untamed non-player (unless wild), then free slots. Players
        /// skip the tamed test. Free refills the shared _free list, and Go depends on that list
        /// being filled by this call.
        /// </summary>
        internal static string WhyNot(Character c, bool wild)
        {
            if (c == null)
            {
                return Lang.T("Нема кого.");
            }

            string name = NameOf(c);
            if (c.IsDead())
            {
                return Lang.F("{0} зараз не тут.", name);
            }

            if (c is Player other)
            {
                ZDO zdo = NetFlag.Zdo(other, false);
                // The opt-out is honoured only when the player's ZDO can be read; otherwise the
                // player is treated as open.
                if (zdo != null && zdo.GetBool(NoSitKey, false))
                {
                    return Lang.F("{0} не пускає на себе чужих воронів.", name);
                }
            }
            else if (!c.IsTamed() && !wild)
            {
                return Lang.F("{0} — не ручна тварина. Ворон на диких не сідає.", name);
            }

            List<int> free = Free(c);
            if (free.Count == 0)
            {
                return Lang.F("{0}: уже нема вільного місця.", name);
            }

            return null;
        }

        /// <summary>
        /// These scratch buffers are reused by every call to Free. At most three entries are ever
        /// added: Head, Right and Left for a player, or Back and BeastHead for anything else.
        /// </summary>
        private static readonly List<int> _free = new List<int>(3);
        private static readonly bool[] _taken = new bool[Slots];

        /// <summary>
        /// Marks the slots already used by active (IsSpot, not Idle) perches whose SpotFollow
        /// targets this character, ignoring out-of-range slots. It then lists the open slots. It
        /// returns the shared list itself, so the next call overwrites it. Example: a player with a
        /// perch on Head and a shoulder model on the left gets [Right].
        /// </summary>
        private static List<int> Free(Character c)
        {
            _free.Clear();
            System.Array.Clear(_taken, 0, Slots);
            ZDOID who = c.GetZDOID();
            foreach (PerchView v in PerchView.All)
            {
                if (v == null || !v.IsSpot || v.Idle)
                {
                    continue;
                }

                SpotFollow f = v.GetComponent<SpotFollow>();
                if (f != null && f.Target == who && f.Slot >= 0 && f.Slot < Slots)
                {
                    _taken[f.Slot] = true;
                }
            }

            if (c is Player pl)
            {
                if (!_taken[Head])
                {
                    _free.Add(Head);
                }

                // A shoulder seat also needs no shoulder model on that side; the bool passed to
                // ModelOf selects the left side.
                if (!_taken[Right] && Shoulder.ModelOf(pl, false) == null)
                {
                    _free.Add(Right);
                }

                if (!_taken[Left] && Shoulder.ModelOf(pl, true) == null)
                {
                    _free.Add(Left);
                }

                return _free;
            }

            Tameable tame = c.GetComponent<Tameable>();
            // A back seat is refused while the tameable has a rider. A character without a
            // Tameable always passes this test.
            if (!_taken[Back] && (tame == null || !tame.HaveRider()))
            {
                _free.Add(Back);
            }

            if (!_taken[BeastHead])
            {
                _free.Add(BeastHead);
            }

            return _free;
        }

        internal static string Go(Player p, bool munin, Character c)
        {
            // This overload is paid, uses a random slot (want -1) and refuses wild animals.
            return Go(p, munin, c, true, -1, out _);
        }

        internal static string Go(Player p, bool munin, Character c, bool paid, int want,
            out PerchView v)
        {
            return Go(p, munin, c, paid, want, false, out v);
        }

        internal static string Go(Player p, bool munin, Character c, bool paid, int want,
            bool wild, out PerchView v)
        {
            v = null;
            // WhyNot runs first so _free is filled. The paid check through SitHere.WhyNotNow runs
            // only when it passes and paid is true.
            string msg = WhyNot(c, wild) ?? (paid ? SitHere.WhyNotNow(p, munin) : null);
            if (msg != null)
            {
                return msg;
            }

            // WhyNot returned null, so this list holds at least one slot, and Random.Range with
            // int bounds excludes Count, so the index is valid. Example: want=Left with
            // free=[Head,Right] falls back to a random choice between Head and Right.
            List<int> free = _free;
            int slot = (want >= 0 && free.Contains(want))
                ? want
                : free[UnityEngine.Random.Range(0, free.Count)];
            ZDOID who = c.GetZDOID();
            // Example: user 123, id 45, slot Right gives "123:45|1".
            string followRaw = who.UserID + ":" + who.ID + "|" + slot;
            Vector3 local = Vector3.zero;
            // Animal seats are measured once here from collider tops. The body-local point is
            // stored in the follow string, so every client rebuilds the same spot without
            // raycasting, e.g. "123:45|3|0.1|1.25|-0.3".
            if (slot == Back || slot == BeastHead)
            {
                bool got = slot == Back ? OnBody(c, Body.Center(c), out Vector3 backAt)
                    : OnHead(c, out backAt);
                if (!got)
                {
                    return Lang.T("Не видно, куди сісти.");
                }

                local = c.transform.InverseTransformPoint(backAt);
                followRaw = followRaw + "|" + F(local.x) + "|" + F(local.y) + "|" + F(local.z);
            }

            // A null bone makes Place look the bone up afresh for this one-off pose.
            Transform t = null;
            if (!Place(c, slot, local, ref t, out Vector3 near, out Quaternion rot))
            {
                return Lang.T("Не видно, куди сісти.");
            }

            return SitHere.Place(p, munin, near, rot, followRaw, paid, out v);
        }

        /// <summary>
        /// Uses invariant culture so the decimal separator is always '.', matching SpotFollow's
        /// parse. It keeps at most three decimals and drops trailing zeros: 1.23456 gives "1.235"
        /// and 2.5 gives "2.5".
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Head-seat offset in metres, up and forward, applied in the head bone's frame with its
        /// rest tilt removed (see Place).
        /// </summary>
        internal static float HeadUp = 0.19f;
        internal static float HeadFwd = 0.03f;

        /// <summary>
        /// limit is 0.35 × girth, clamped to 0.12–0.6 m. If the highest collider surface above the
        /// head point is more than 0.03 m and less than 1.6 × limit above it, the raven sits on
        /// that surface; otherwise it floats limit above the head. Example: girth 1 gives limit
        /// 0.35, so a surface 0.4 m up is used (under 0.56) but one 1.0 m up is replaced by head +
        /// 0.35 m.
        /// </summary>
        private static bool OnHead(Character c, out Vector3 at)
        {
            Vector3 head = Body.Head(c);
            float limit = Mathf.Clamp(Body.Radius(c) * 0.35f, 0.12f, 0.6f);
            OnBody(c, head, out Vector3 roof);
            float height = roof.y - head.y;
            at = (height > 0.03f && height < limit * 1.6f) ? roof : head + Vector3.up * limit;
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Seat on " + Utils.GetPrefabName(c.gameObject) + "'s head: " +
                    ((height > 0.03f && height < limit * 1.6f) ? "its collider top " : "its girth ") +
                    (at.y - head.y).ToString("0.00") + " m over the head point (girth " +
                    Body.Radius(c).ToString("0.00") + ")");
            }

            return true;
        }

        /// <summary>
        /// Drops a ray from 1 m above the tallest non-trigger collider, straight down through
        /// near's x/z. It tests every non-trigger collider of the character and keeps the highest
        /// hit. The ray length reaches 2 m below near: for near.y=1 and top=2 it starts at 3 and
        /// runs 4 m to y=-1. With no hit, the result is 0.2 m above near.
        /// </summary>
        private static bool OnBody(Character c, Vector3 near, out Vector3 at)
        {
            at = near;
            Collider[] cols = c.GetComponentsInChildren<Collider>();
            float top = near.y;
            foreach (Collider col in cols)
            {
                if (col != null && !col.isTrigger)
                {
                    top = Mathf.Max(top, col.bounds.max.y);
                }
            }

            var ray = new Ray(new Vector3(near.x, top + 1f, near.z), Vector3.down);
            bool found = false;
            foreach (Collider col in cols)
            {
                if (col == null || col.isTrigger)
                {
                    continue;
                }

                if (!col.Raycast(ray, out RaycastHit h, (top + 1f) - (near.y - 2f)))
                {
                    continue;
                }

                if (!found || h.point.y > at.y)
                {
                    at = h.point;
                    found = true;
                }
            }

            if (!found)
            {
                at = near + Vector3.up * 0.2f;
            }

            return true;
        }

        /// <summary>
        /// The base rotation is the character's facing flattened to the horizontal, or world
        /// forward if it faces straight up or down. bone is a cache owned by the caller; SpotFollow
        /// passes its own field so the lookup happens once per target. Back and Head always
        /// succeed. The final bone-by-name branch returns false when no such bone exists.
        /// </summary>
        internal static bool Place(Character c, int slot, Vector3 local, ref Transform bone,
            out Vector3 at, out Quaternion rot)
        {
            Vector3 f = Vector3.ProjectOnPlane(c.transform.forward, Vector3.up);
            if (f.sqrMagnitude < 0.0001f)
            {
                f = Vector3.forward;
            }

            Quaternion yaw = Quaternion.LookRotation(f.normalized, Vector3.up);
            rot = yaw;
            if (slot == Back)
            {
                at = c.transform.TransformPoint(local);
                return true;
            }

            if (slot == BeastHead)
            {
                if (bone == null)
                {
                    bone = HeadBone(c);
                }

                if (bone == null)
                {
                    at = c.transform.TransformPoint(local);
                    return true;
                }

                // The body-local seat is converted once into head-bone space, so afterwards the
                // seat moves with the animated head. The cache is keyed by bone instance id XOR
                // the offset's hash and is emptied once it exceeds 64 entries.
                int key = bone.GetInstanceID() ^ local.GetHashCode();
                if (!OnHeadBone.TryGetValue(key, out Vector3 onBone))
                {
                    if (OnHeadBone.Count > 64)
                    {
                        OnHeadBone.Clear();
                    }

                    onBone = bone.InverseTransformPoint(c.transform.TransformPoint(local));
                    OnHeadBone[key] = onBone;
                }

                at = bone.TransformPoint(onBone);
                return true;
            }

            if (slot == Head)
            {
                Transform hd = HeadBone(c);
                if (hd == null)
                {
                    at = Body.Head(c) + Vector3.up * HeadUp;
                    return true;
                }

                // Removes the bone's rest orientation (HeadRest) so HeadUp/HeadFwd apply as if the
                // body were upright, then faces the raven along the head's horizontal heading.
                Quaternion turn = hd.rotation * Quaternion.Inverse(HeadRest());
                at = hd.position + turn * new Vector3(0f, HeadUp, HeadFwd);
                Vector3 fwd = Vector3.ProjectOnPlane(turn * Vector3.forward, Vector3.up);
                if (fwd.sqrMagnitude > 0.0001f)
                {
                    rot = Quaternion.LookRotation(fwd.normalized, Vector3.up);
                }

                return true;
            }

            // The shoulder bone is searched by exact name among all children, including inactive
            // ones. The left side mirrors Offset.x. The offset turns with the body's yaw only, not
            // with the bone's own rotation.
            bool left = slot == Left;
            if (bone == null)
            {
                string name = left ? Shoulder.MuninBone : Shoulder.HuginBone;
                foreach (Transform tr in c.GetComponentsInChildren<Transform>(true))
                {
                    if (tr.name != name)
                    {
                        continue;
                    }

                    bone = tr;
                    break;
                }
            }

            if (bone == null)
            {
                at = Vector3.zero;
                return false;
            }

            Vector3 off = left
                ? new Vector3(-Shoulder.Offset.x, Shoulder.Offset.y, Shoulder.Offset.z)
                : Shoulder.Offset;
            at = bone.position + yaw * off + Vector3.up * (0.03f - Shoulder.PerchDrop);
            return true;
        }

        /// <summary>
        /// Reads the non-public Character field m_head through Harmony's AccessTools. If the field
        /// is not found, HeadBone returns null and callers use their fallbacks.
        /// </summary>
        private static readonly FieldInfo HeadF =
            AccessTools.Field(typeof(Character), "m_head");

        private static readonly Dictionary<int, Vector3> OnHeadBone = new Dictionary<int, Vector3>();
        private static Quaternion _headRest = Quaternion.identity;

        private static Transform HeadBone(Character c)
        {
            return c != null && HeadF != null ? HeadF.GetValue(c) as Transform : null;
        }

        /// <summary>
        /// Measured once, from the "Player" prefab registered in ZNetScene, as the head bone's
        /// rotation relative to the prefab root. Until the scene and the bone are available it
        /// returns identity without caching, so a later call retries.
        /// </summary>
        private static Quaternion HeadRest()
        {
            if (_restKnown)
            {
                return _headRest;
            }

            GameObject orig = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("Player")
                : null;
            Character pf = orig != null ? orig.GetComponent<Character>() : null;
            Transform hd = HeadBone(pf);
            if (hd == null)
            {
                return Quaternion.identity;
            }

            _headRest = Quaternion.Inverse(orig.transform.rotation) * hd.rotation;
            _restKnown = true;
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Seat on a head: head bone " + hd.name +
                    " at rest turned " + _headRest.eulerAngles + " in the body");
            }

            return _headRest;
        }

        /// <summary>
        /// Needed as a separate flag because identity can be a real measured rest rotation.
        /// </summary>
        private static bool _restKnown;

        /// <summary>
        /// Builds a follow string for a networked object: its ZDO id, the Thing slot and the point
        /// as the object's local offset. It returns null when the view is missing or invalid.
        /// </summary>
        internal static string OnThing(ZNetView thing, Vector3 at)
        {
            if (thing == null || !thing.IsValid())
            {
                return null;
            }

            ZDOID id = thing.GetZDO().m_uid;
            Vector3 local = thing.transform.InverseTransformPoint(at);
            return id.UserID + ":" + id.ID + "|" + Thing + "|" + F(local.x) + "|" + F(local.y) +
                   "|" + F(local.z);
        }

        /// <summary>
        /// Works only for a living, tamed non-player whose Back slot is free. Calling Free here
        /// overwrites the shared list. On success it gives the back pose and its follow string;
        /// otherwise the outputs stay at zero, identity and null.
        /// </summary>
        internal static bool BackOf(Character c, out Vector3 at, out Quaternion rot,
            out string follow)
        {
            at = Vector3.zero;
            rot = Quaternion.identity;
            follow = null;
            if (c == null || c.IsDead() || !c.IsTamed() || c is Player ||
                !Free(c).Contains(Back))
            {
                return false;
            }

            if (!OnBody(c, Body.Center(c), out Vector3 local))
            {
                return false;
            }

            local = c.transform.InverseTransformPoint(local);
            ZDOID who = c.GetZDOID();
            follow = who.UserID + ":" + who.ID + "|" + Back + "|" + F(local.x) + "|" +
                     F(local.y) + "|" + F(local.z);
            Transform bone = null;
            return Place(c, Back, local, ref bone, out at, out rot);
        }

        internal static bool Follows(PerchView v)
        {
            SpotFollow f = v != null ? v.GetComponent<SpotFollow>() : null;
            return f != null && f.Target != ZDOID.None;
        }

        internal static bool TargetIs(PerchView v, long sender)
        {
            SpotFollow f = v != null ? v.GetComponent<SpotFollow>() : null;
            // True only for perches on player seats whose target id was created by the given
            // sender.
            return f != null && f.Target != ZDOID.None && f.Slot <= Left && f.Target.UserID == sender;
        }

        internal static string Gone(PerchView v)
        {
            SpotFollow f = v != null ? v.GetComponent<SpotFollow>() : null;
            // Returns a message only after SpotFollow.IsLost, i.e. when the target has not been
            // seen for more than Lost seconds. Without a remembered name, it uses a generic label
            // chosen by slot.
            if (f == null || f.Target == ZDOID.None || !f.IsLost)
            {
                return null;
            }

            string who = f.LastName.Length > 0 ? f.LastName
                : f.Slot <= Left ? Lang.T("Гравець")
                : f.Slot == Thing ? Lang.T("Те, на чому він сидів")
                : Lang.T("Тварина");
            return Lang.F("{0}: уже не поруч", who);
        }

        internal static string Text(PerchView v)
        {
            SpotFollow f = v != null ? v.GetComponent<SpotFollow>() : null;
            if (f == null || f.Target == ZDOID.None)
            {
                return null;
            }

            // Object seats get no description.
            if (f.Slot == Thing)
            {
                return null;
            }

            string how = (f.Slot == Head || f.Slot == BeastHead) ? Lang.T(" полетів на голову")
                : f.Slot == Back ? Lang.T(" полетів на спину")
                : Lang.T(" полетів на плече");
            return how + (f.LastName.Length > 0 ? ": " + f.LastName + "." : ".");
        }

        /// <summary>
        /// Seconds without seeing the target before SpotFollow.IsLost turns true.
        /// </summary>
        internal static float Lost = 3f;

        /// <summary>
        /// The flag is written only when it disagrees with the setting; GetBool equal to yield
        /// means it is stale. Example: yield true with a stored true is rewritten to false. When
        /// refusing perches, every spot perch following the local player is shaken off silently.
        /// </summary>
        internal static void Tick()
        {
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }

            bool yield = LetOthers == null || LetOthers.Value;
            ZDO mine = NetFlag.Zdo(me, true);
            if (mine != null && mine.GetBool(NoSitKey, false) == yield)
            {
                mine.Set(NoSitKey, !yield);
            }

            if (yield)
            {
                return;
            }

            foreach (PerchView v in PerchView.All)
            {
                SpotFollow f = v != null && v.IsSpot
                    ? v.GetComponent<SpotFollow>()
                    : null;
                if (f != null && f.Target == me.GetZDOID())
                {
                    Shake(v, me, false);
                }
            }
        }

        /// <summary>
        /// Occupant tokens already shaken, so repeated Tick or dodge calls report each occupant
        /// once. The set is emptied once it exceeds 64 entries.
        /// </summary>
        private static readonly HashSet<string> _shaken = new HashSet<string>();

        internal static void Shake(PerchView v, Player me, bool say)
        {
            if (v == null || me == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            for (int i = 0; i < v.Count; i++)
            {
                Perches.Occupant o = v.At(i);
                if (o == null || !_shaken.Add(o.Token))
                {
                    continue;
                }

                // Sends the perch id, occupant index and token as a routed RPC with target 0L.
                // With say set, it also notifies the occupant's owner and shows a local message.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "RavenWatch_PerchGone", v.Id, i, o.Token);
                if (say)
                {
                    People.SendShook(o);
                }

                if (say)
                {
                    me.Message(MessageHud.MessageType.TopLeft,
                        Grammar.Fix(Lang.F("Ти струси{{в|ла}} з себе {0} гравця {1}.",
                            o.Munin ? Lang.T("Муніна") : Lang.T("Хугіна"), o.Name), me),
                        0, null, false);
                }
            }

            if (_shaken.Count > 64)
            {
                _shaken.Clear();
            }
        }

        /// <summary>
        /// Shared by every CharacterAt call.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
    }
}
