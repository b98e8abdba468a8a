/*
 * Lets a raven perch spot sit on another player, a tamed animal or a placed object, and keep
 * following it. SitOn finds the character under the camera, works out which slots on it are free
 * and picks one at random. It encodes the target id, the slot and an optional local offset as a
 * "userId:id|slot|x|y|z" string and hands that to SitHere.Place. SpotFollow, on each spot object,
 * reads that string back from its ZDO, resolves the target instance and re-places itself every
 * LateUpdate through SitOn.Place. SitOn.Tick publishes the local player's opt-out flag and shakes
 * ravens off when others are not allowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace WeldaVex
{
    /// <summary>
    /// Shares one scratch list and one slot array across calls, so the list Free returns is only
    /// valid until the next call.
    /// </summary>
    internal static class SitOn
    {
        /// <summary>
        /// ZDO key for the follow string; SpotFollow.Read parses it with the same ':' and '|'
        /// layout that is built here.
        /// </summary>
        internal const string FollowKey = "RavenWatch_follow";
        /// <summary>
        /// Bool on a player's ZDO that makes WhyNot refuse that player; Tick keeps it equal to the
        /// negation of LetOthers.
        /// </summary>
        internal const string NoSitKey = "RavenWatch_noSit";

        /// <summary>
        /// Null counts as allowed in Tick.
        /// </summary>
        internal static ConfigEntry<bool> LetOthers;
        /// <summary>
        /// Reused sphere-cast buffer; hits beyond 16 are not reported.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        /// <summary>
        /// Built on first use in CharacterAt; zero means not built yet.
        /// </summary>
        private static int _mask;

        /// <summary>
        /// Slots 0 to 2 are player slots, and the code tests them with Slot &lt;= Left; 3 and 4 are
        /// beast slots that carry a stored local offset.
        /// </summary>
        internal const int Head = 0;
        internal const int Right = 1;      // Хугін, правим плечем
        internal const int Left = 2;       // Мунін, лівим плечем
        internal const int Back = 3;
        internal const int BeastHead = 4;

        /// <summary>
        /// Slot for placed objects, which SpotFollow tracks by transform rather than by character.
        /// </summary>
        internal const int Thing = 5;

        internal const int Slots = 6;
        /// <summary>
        /// Scratch list filled by Free; Go reads it straight after WhyNot has filled it.
        /// </summary>
        private static readonly List<int> _free = new List<int>(3);
        private static readonly bool[] _taken = new bool[6];
        /// <summary>
        /// Tokens already sent in a PerchGone RPC, so the per-frame Tick and repeated dodges send
        /// only one RPC per occupant.
        /// </summary>
        private static readonly HashSet<string> _shaken = new HashSet<string>();

        /// <summary>
        /// Seconds without seeing the target before SpotFollow.IsLost turns true.
        /// </summary>
        internal static float Lost = 3f;

        /// <summary>
        /// Casts a 0.3 m sphere along the camera view and keeps the nearest Character other than
        /// me, reached through GetComponentInParent from the collider hit; returns null when
        /// nothing closer than far is hit.
        /// </summary>
        internal static Character CharacterAt(Transform cam, Player me, float far)
        {
            if (_mask == 0)
                _mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
            int n = Physics.SphereCastNonAlloc(cam.position, 0.3f, cam.forward, Hits, far, _mask,
                QueryTriggerInteraction.Ignore);
            Character best = null;
            float bd = far;
            for (int i = 0; i < n; i++)
            {
                Character w = Hits[i].collider != null ? Hits[i].collider.GetComponentInParent<Character>() : null;
                if (w == null || w == me || Hits[i].distance >= bd) continue;
                bd = Hits[i].distance;
                best = w;
            }
            return best;
        }

        internal static string NameOf(Character c)
        {
            // Players use their network name; others use the localized m_name token, or the raw
            // token while Localization is not ready.
            if (c is Player p) return p.GetPlayerName();
            string n = c != null ? c.m_name ?? "" : "";
            return Localization.instance != null ? Lang.Game(n) : n;
        }

        /// <summary>
        /// Returns a localized reason why no raven can sit on c, or null when one can. The checks
        /// run in order: missing, dead, a player with NoSitKey set, an untamed non-player, then no
        /// free slot. Reaching the last check refills _free as a side effect.
        /// </summary>
        internal static string WhyNot(Character c)
        {
            if (c == null) return Lang.T("Нема кого.");
            string who = NameOf(c);
            if (c.IsDead()) return Lang.F("{0} зараз не тут.", who);
            if (c is Player pc)
            {
                ZDO zc = NetFlag.Zdo(pc, false);
                if (zc != null && zc.GetBool(NoSitKey)) return Lang.F("{0} не пускає на себе чужих воронів.", who);
            }
            else if (!c.IsTamed())
                return Lang.F("{0} — не ручна тварина. Ворон на диких не сідає.", who);
            if (Free(c).Count == 0) return Lang.F("{0}: уже нема вільного місця.", who);
            return null;
        }

        /// <summary>
        /// Marks the slots held by active, non-idle spots that follow the same ZDOID, then lists
        /// the rest for the target's kind. A player shoulder is also unavailable while
        /// Shoulder.ModelOf reports a model there, and Back is dropped while the beast has a rider.
        /// Example: a player with a raven on Head and bare shoulders gives [Right, Left].
        /// </summary>
        private static List<int> Free(Character c)
        {
            _free.Clear();
            Array.Clear(_taken, 0, Slots);
            ZDOID id = c.GetZDOID();

            foreach (PerchView v in PerchView.All)
            {
                if (v == null || !v.IsSpot || v.Idle) continue;
                SpotFollow f = v.GetComponent<SpotFollow>();
                if (f != null && f.Target == id && f.Slot >= 0 && f.Slot < Slots) _taken[f.Slot] = true;
            }

            if (c is Player pl)
            {
                if (!_taken[Head]) _free.Add(Head);
                if (!_taken[Right] && Shoulder.ModelOf(pl, munin: false) == null) _free.Add(Right);
                if (!_taken[Left] && Shoulder.ModelOf(pl, munin: true) == null) _free.Add(Left);
                return _free;
            }

            Tameable t = c.GetComponent<Tameable>();
            if (!_taken[Back] && (t == null || !t.HaveRider())) _free.Add(Back);
            if (!_taken[BeastHead]) _free.Add(BeastHead);
            return _free;
        }

        internal static string Go(Player p, bool munin, Character c)
        {
            string why = WhyNot(c) ?? SitHere.WhyNotNow(p, munin);
            if (why != null) return why;

            // The list is non-empty here because WhyNot returned null; Unity's integer
            // Random.Range excludes its upper bound, so every index drawn is valid.
            var free = _free;
            int slot = free[UnityEngine.Random.Range(0, free.Count)];

            ZDOID id = c.GetZDOID();
            // Example: target 123:45 on Right gives "123:45|1"; beast slots append the local
            // offset, as in "123:45|3|0|1.6|-0.2".
            string follow = id.UserID + ":" + id.ID + "|" + slot;
            Vector3 near = Vector3.zero;

            if (slot == Back || slot == BeastHead)
            {
                // Back aims at the body centre and BeastHead at the head. The point is snapped to
                // the top of the body and stored in the animal's local space, so it moves and
                // turns with the animal.
                if (!OnBody(c, slot == Back ? Body.Center(c) : Body.Head(c), out Vector3 high))
                    return Lang.T("Не видно, куди сісти.");
                near = c.transform.InverseTransformPoint(high);
                follow += "|" + F(near.x) + "|" + F(near.y) + "|" + F(near.z);
            }

            Transform hook = null;
            if (!Place(c, slot, near, ref hook, out Vector3 at, out Quaternion rot))
                return Lang.T("Не видно, куди сісти.");
            return SitHere.Place(p, munin, at, rot, follow, true);
        }

        /// <summary>
        /// Up to three decimals in invariant culture, matching the invariant parse in
        /// SpotFollow.Read; for example 1.23456 becomes "1.235" and 2 becomes "2".
        /// </summary>
        private static string F(float v)
            => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Finds the top surface of c above near. The ray starts 1 m above the highest non-trigger
        /// collider top and reaches down to 2 m below near, and the highest hit wins. Example:
        /// near.y 1.0 and highest top 1.8 give a ray from 2.8 of length 3.8, ending at -1.0. With
        /// no hit it uses 0.2 m above near.
        /// </summary>
        private static bool OnBody(Character c, Vector3 near, out Vector3 at)
        {
            at = near;
            Collider[] all = c.GetComponentsInChildren<Collider>();
            float from = near.y;
            foreach (Collider cl in all)
            {
                if (cl != null && !cl.isTrigger) from = Mathf.Max(from, cl.bounds.max.y);
            }
            Ray fall = new Ray(new Vector3(near.x, from + 1f, near.z), Vector3.down);
            {
                float floor = from + 1f - (near.y - 2f);
                bool hit = false;
                foreach (Collider cl in all)
                {
                    if (cl == null || cl.isTrigger) continue;
                    if (!cl.Raycast(fall, out RaycastHit h, floor)) continue;
                    if (!hit || h.point.y > at.y) { at = h.point; hit = true; }  // верхнину, а не ближнину
                }
                if (!hit) at = near + Vector3.up * 0.2f;
            }
            return true;
        }

        /// <summary>
        /// Returns a world position and a yaw-only rotation for a slot on c. Beast slots transform
        /// the stored offset, and Head follows how far the head bone has bent from rest. Shoulders
        /// find a named bone that is cached through the ref argument. It returns false only when
        /// that shoulder bone is missing.
        /// </summary>
        internal static bool Place(Character c, int slot, Vector3 local, ref Transform bone,
                                   out Vector3 at, out Quaternion rot)
        {
            Vector3 fwd = Vector3.ProjectOnPlane(c.transform.forward, Vector3.up);
            // A target facing straight up or down has no horizontal forward, so world forward is
            // used instead.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            Quaternion level = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            rot = level;

            if (slot == Back || slot == BeastHead)
            {
                at = c.transform.TransformPoint(local);
                return true;
            }

            if (slot == Head)
            {
                Transform hb = HeadBone(c);
                // Without a head bone the seat sits HeadUp above Body.Head and keeps the body's
                // yaw.
                if (hb == null) { at = Body.Head(c) + Vector3.up * HeadUp; return true; }

                // bend is the head's rotation relative to its rest pose, so the offset tilts with
                // nods and turns rather than with the bone's own axes.
                Quaternion bend = hb.rotation * Quaternion.Inverse(HeadRest());
                at = hb.position + bend * new Vector3(0f, HeadUp, HeadFwd);
                Vector3 v = Vector3.ProjectOnPlane(bend * Vector3.forward, Vector3.up);
                if (v.sqrMagnitude > 0.0001f) rot = Quaternion.LookRotation(v.normalized, Vector3.up);
                return true;
            }

            bool left = slot == Left;
            if (bone == null)
            {
                string want = left ? Shoulder.MuninBone : Shoulder.HuginBone;
                foreach (Transform t in c.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == want) { bone = t; break; }
                }
            }
            if (bone == null) { at = Vector3.zero; return false; }

            // The left shoulder mirrors the offset across the body by negating x.
            Vector3 off = left
                ? new Vector3(-Shoulder.Offset.x, Shoulder.Offset.y, Shoulder.Offset.z)
                : Shoulder.Offset;

            // Net lift of 0.03 m minus PerchDrop; a PerchDrop of 0.05 would lower the seat by 0.02
            // m.
            Vector3 drop = Vector3.up * (0.03f - Shoulder.PerchDrop);
            at = bone.position + level * off + drop;
            return true;
        }

        /// <summary>
        /// Seat offset in metres above and in front of the head bone, applied in the rest frame.
        /// </summary>
        internal static float HeadUp = 0.19f;
        internal static float HeadFwd = 0.03f;

        private static Transform HeadBone(Character c)
            => c != null && HeadF != null ? HeadF.GetValue(c) as Transform : null;

        /// <summary>
        /// Read by reflection; when the field is absent HeadF is null and HeadBone returns null.
        /// </summary>
        private static readonly FieldInfo HeadF
            = AccessTools.Field(typeof(Character), "m_head");

        private static Quaternion _headRest = Quaternion.identity;
        private static bool _restKnown;

        /// <summary>
        /// The Player prefab's head-bone rotation relative to the prefab root, computed once and
        /// logged. Until the prefab and bone exist it returns identity without caching, so later
        /// calls try again.
        /// </summary>
        private static Quaternion HeadRest()
        {
            if (_restKnown) return _headRest;
            GameObject pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            Character be = pre != null ? pre.GetComponent<Character>() : null;
            Transform hb = HeadBone(be);
            if (hb == null) return Quaternion.identity;
            _headRest = Quaternion.Inverse(pre.transform.rotation) * hb.rotation;
            _restKnown = true;
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Seat on a head: head bone " + hb.name + " at rest turned "
                                    + _headRest.eulerAngles + " in the body");
            return _headRest;
        }

        /// <summary>
        /// Builds a Thing follow string with the point in the object's local space; returns null
        /// for a missing or invalid network view.
        /// </summary>
        internal static string OnThing(ZNetView thing, Vector3 at)
        {
            if (thing == null || !thing.IsValid()) return null;
            ZDOID z = thing.GetZDO().m_uid;
            Vector3 ofy = thing.transform.InverseTransformPoint(at);
            return z.UserID + ":" + z.ID + "|" + Thing + "|" + F(ofy.x) + "|" + F(ofy.y) + "|" + F(ofy.z);
        }

        /// <summary>
        /// Back-only counterpart of Go for tamed non-player animals: it returns the seat and its
        /// follow string without placing anything, and false when Back is taken, the animal is
        /// ridden or it is not eligible.
        /// </summary>
        internal static bool BackOf(Character c, out Vector3 at, out Quaternion rot, out string follow)
        {
            at = Vector3.zero; rot = Quaternion.identity; follow = null;
            if (c == null || c.IsDead() || !c.IsTamed() || c is Player || !Free(c).Contains(Back)) return false;
            if (!OnBody(c, Body.Center(c), out Vector3 high)) return false;
            Vector3 ofy = c.transform.InverseTransformPoint(high);
            ZDOID id = c.GetZDOID();
            follow = id.UserID + ":" + id.ID + "|" + Back + "|" + F(ofy.x) + "|" + F(ofy.y) + "|" + F(ofy.z);
            Transform hook = null;
            return Place(c, Back, ofy, ref hook, out at, out rot);
        }

        internal static bool Follows(PerchView v)
        {
            SpotFollow f = v != null ? v.GetComponent<SpotFollow>() : null;
            return f != null && f.Target != ZDOID.None;
        }

        /// <summary>
        /// True only for player slots whose target ZDOID carries sender as its user id; beast and
        /// thing slots give false.
        /// </summary>
        internal static bool TargetIs(PerchView v, long sender)
        {
            SpotFollow f = v != null ? v.GetComponent<SpotFollow>() : null;
            if (f == null || f.Target == ZDOID.None || f.Slot > Left) return false;
            return f.Target.UserID == sender;
        }

        /// <summary>
        /// Status line for a target unseen for Lost seconds; without a remembered name it uses a
        /// label chosen by slot kind.
        /// </summary>
        internal static string Gone(PerchView v)
        {
            SpotFollow f = v != null ? v.GetComponent<SpotFollow>() : null;
            if (f == null || f.Target == ZDOID.None || !f.IsLost) return null;
            string name = f.LastName.Length > 0 ? f.LastName
                        : f.Slot <= Left ? Lang.T("Гравець")
                        : f.Slot == Thing ? Lang.T("Те, на чому він сидів")
                        : Lang.T("Тварина");
            return Lang.F("{0}: уже не поруч", name);
        }

        internal static string Text(PerchView v)
        {
            SpotFollow f = v != null ? v.GetComponent<SpotFollow>() : null;
            if (f == null || f.Target == ZDOID.None) return null;
            if (f.Slot == Thing) return null;
            string how = f.Slot == Head || f.Slot == BeastHead ? Lang.T(" полетів на голову")
                                                               : f.Slot == Back ? Lang.T(" полетів на спину")
                                                               : Lang.T(" полетів на плече");
            return how + (f.LastName.Length > 0 ? ": " + f.LastName + "." : ".");
        }

        /// <summary>
        /// Writes NoSitKey only when it disagrees with the setting. While others are not allowed,
        /// it silently shakes off every spot following this player.
        /// </summary>
        internal static void Tick()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            bool let = LetOthers == null || LetOthers.Value;
            ZDO z = NetFlag.Zdo(me, true);
            if (z != null && z.GetBool(NoSitKey) == let) z.Set(NoSitKey, !let);
            if (let) return;

            foreach (PerchView v in PerchView.All)
            {
                SpotFollow f = v != null && v.IsSpot ? v.GetComponent<SpotFollow>() : null;
                if (f != null && f.Target == me.GetZDOID()) Shake(v, me, false);
            }
        }

        /// <summary>
        /// Sends PerchGone with the spot id, occupant index and token for each occupant not already
        /// sent. The set is cleared past 64 entries, after which old tokens can be sent again.
        /// </summary>
        internal static void Shake(PerchView v, Player me, bool say)
        {
            if (v == null || me == null || ZRoutedRpc.instance == null) return;
            for (int i = 0; i < v.Count; i++)
            {
                Perches.Occupant o = v.At(i);
                if (o == null || !_shaken.Add(o.Token)) continue;
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "RavenWatch_PerchGone", v.Id, i, o.Token);
                if (say)
                    me.Message(MessageHud.MessageType.TopLeft,
                        Grammar.Fix(Lang.F("Ти струси{{в|ла}} з себе {0} гравця {1}.",
                            o.Munin ? Lang.T("Муніна") : Lang.T("Хугіна"), o.Name), me),
                        0, null, false);
            }
            if (_shaken.Count > 64) _shaken.Clear();
        }
    }

    /// <summary>
    /// Moves a perch spot object onto the target named in its ZDO; Target, Slot and LastName feed
    /// SitOn's status helpers.
    /// </summary>
    internal class SpotFollow : MonoBehaviour
    {
        internal const string PeckKey = "RavenWatch_peck";
        private ZNetView _nv;
        private string _raw = "";
        internal ZDOID Target = ZDOID.None;
        private Vector3 _local;
        internal int Slot = -1;
        private Character _who;
        private Transform _anchor;
        internal string LastName = "";
        /// <summary>
        /// -1 until the first read, so an existing counter value does not trigger a peck.
        /// </summary>
        private int _peck = -1;
        private PerchView _view;
        /// <summary>
        /// Shoulder bone cache passed to SitOn.Place; it is reset whenever the target changes.
        /// </summary>
        private Transform _bone;
        internal Character Who => _who;
        private float _readAt, _posAt;

        /// <summary>
        /// Starts at Awake so a new spot is not lost at once.
        /// </summary>
        private float _seenAt;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _view = GetComponent<PerchView>();
            _seenAt = Time.time;
        }

        internal bool IsLost => Target != ZDOID.None && Time.time - _seenAt > SitOn.Lost;

        /// <summary>
        /// Polls the ZDO at most every 0.25 s. A change in the peck counter pecks the first
        /// occupant. A changed follow string resets all target state and parses it again, leaving
        /// Target at None if the id or slot does not parse. Missing or unparsable coordinates read
        /// as 0.
        /// </summary>
        private void Read()
        {
            if (Time.time < _readAt || _nv == null || !_nv.IsValid()) return;
            _readAt = Time.time + 0.25f;

            int peck = _nv.GetZDO().GetInt(PeckKey, 0);
            if (_peck >= 0 && peck != _peck && _view != null)
            {
                PerchLife l = _view.LifeAt(0);
                if (l != null) l.Peck(WorldVisit.PeckSeconds);
            }
            _peck = peck;

            string raw = _nv.GetZDO().GetString(SitOn.FollowKey, "");
            if (raw != _raw)
            {
                _raw = raw; _who = null; _bone = null;
                Target = ZDOID.None; Slot = -1; _local = Vector3.zero;
                // Example: "123:45|1" gives Target 123:45 and Slot 1, while an empty string splits
                // into one empty part and fails the checks.
                var parts = raw.Split('|');
                var id = parts[0].Split(':');
                if (parts.Length >= 2 && id.Length == 2
                    && long.TryParse(id[0], out long uid) && uint.TryParse(id[1], out uint iid)
                    && int.TryParse(parts[1], out int slot))
                {
                    Target = new ZDOID(uid, iid);
                    Slot = slot;
                    _seenAt = Time.time;
                    if (parts.Length >= 5)
                    {
                        var c = System.Globalization.CultureInfo.InvariantCulture;
                        float.TryParse(parts[2], System.Globalization.NumberStyles.Float, c, out float fx);
                        float.TryParse(parts[3], System.Globalization.NumberStyles.Float, c, out float fy);
                        float.TryParse(parts[4], System.Globalization.NumberStyles.Float, c, out float fz);
                        _local = new Vector3(fx, fy, fz);
                    }
                }
            }

            if (Slot <= SitOn.Left && _who != null && ReferenceEquals(_who, Player.m_localPlayer)
                && _view != null && _view.Settled(0))
            {
                Tell((Player)_who);
            }

            // Retries the lookup while no Character is held. This covers an unloaded target, a
            // dead one cleared in LateUpdate, and objects, which never set _who.
            if (Target != ZDOID.None && _who == null && ZNetScene.instance != null)
            {
                GameObject go = ZNetScene.instance.FindInstance(Target);
                _who = go != null ? go.GetComponent<Character>() : null;
                _anchor = go != null ? go.transform : null;
                _bone = null;
                if (_who != null) LastName = SitOn.NameOf(_who);
                else if (go != null)
                {
                    Piece pc = go.GetComponent<Piece>();
                    LastName = pc != null && Localization.instance != null ? Lang.Game(pc.m_name) : "";
                }
            }
        }

        /// <summary>
        /// Token last announced, so each arrival is told once.
        /// </summary>
        private string _told;
        private void Tell(Player me)
        {
            Perches.Occupant first = _view.At(0);
            if (first == null || first.Token == _told) return;
            _told = first.Token;
            string a = Slot == SitOn.Head ? Lang.T("на голову") : Lang.T("на плече");
            me.Message(MessageHud.MessageType.TopLeft,
                Lang.F("{0} гравця {1} сів тобі {2}. Перекат — струсити.", first.Munin ? Lang.T("Мунін") : Lang.T("Хугін"), first.Name, a),
                0, RavenItem.Icon(first.Munin), false);
        }

        /// <summary>
        /// Thing targets follow the anchor and count as seen while it exists. Character targets
        /// stop refreshing _seenAt once missing or dead, so IsLost turns true after SitOn.Lost
        /// seconds. The ZDO owner writes the position at most once a second.
        /// </summary>
        private void LateUpdate()
        {
            Read();
            if (Target == ZDOID.None) return;

            if (Slot == SitOn.Thing)
            {
                if (_anchor == null) return;
                _seenAt = Time.time;
                Vector3 f = Vector3.ProjectOnPlane(_anchor.forward, Vector3.up);
                transform.SetPositionAndRotation(_anchor.TransformPoint(_local),
                    Quaternion.LookRotation(f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward, Vector3.up));
                if (_nv != null && _nv.IsValid() && _nv.IsOwner() && Time.time >= _posAt)
                {
                    _posAt = Time.time + 1f;
                    _nv.GetZDO().SetPosition(transform.position);
                }
                return;
            }

            if (_who == null || _who.IsDead()) { _who = null; return; }
            _seenAt = Time.time;

            // A dodge roll by the local player carrying the raven shakes it off and announces it.
            if (Slot <= SitOn.Left && ReferenceEquals(_who, Player.m_localPlayer)
                && ((Player)_who).InDodge())
                SitOn.Shake(_view, (Player)_who, true);

            // If the shoulder bone cannot be found, the spot stays where it was.
            if (!SitOn.Place(_who, Slot, _local, ref _bone, out Vector3 at, out Quaternion rot)) return;
            transform.SetPositionAndRotation(at, rot);

            if (_nv != null && _nv.IsValid() && _nv.IsOwner() && Time.time >= _posAt)
            {
                _posAt = Time.time + 1f;
                _nv.GetZDO().SetPosition(at);
            }
        }
    }
}
