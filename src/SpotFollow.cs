/*
 * Keeps a networked perch attached to whatever its ZDO says it follows. Each LateUpdate calls
 * Read, which polls the ZDO at most every 0.25 s. Read plays peck and bathe animations when their
 * counters change, re-parses SitOn's follow string when it changes, and resolves the target id to
 * a live Character or object. LateUpdate then poses the perch: objects through a stored local
 * offset or a trader's head bone, characters through SitOn.Place, with inertia added on animal
 * seats. On the owner it writes the position back to the ZDO at most once a second.
 */
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    internal class SpotFollow : MonoBehaviour
    {
        /// <summary>
        /// Int counters on the perch ZDO; Read plays the animation when either value differs from
        /// the last one read.
        /// </summary>
        internal const string PeckKey = "RavenWatch_peck";
        internal const string BatheKey = "RavenWatch_bathe";

        private ZNetView _nv;
        /// <summary>
        /// Last follow string parsed; a different value triggers a full reparse.
        /// </summary>
        private string _raw = "";
        internal ZDOID Target = ZDOID.None;
        internal int Slot = -1;
        internal string LastName = "";
        private Vector3 _local;
        private Character _who;
        private Transform _anchor;
        private PerchView _view;
        /// <summary>
        /// Bone cache passed by ref to SitOn.Place; cleared whenever the target is re-resolved.
        /// </summary>
        private Transform _bone;
        private Transform _head;
        private bool _headLooked;
        private Vector3 _onHead;
        private Quaternion _headRest;
        private float _readAt;
        private float _posAt;
        /// <summary>
        /// -1 means nothing has been read yet, so the first poll only records a baseline without
        /// playing an animation.
        /// </summary>
        private int _peck = -1;
        /// <summary>
        /// Last time the target was found; IsLost compares against it.
        /// </summary>
        private float _seenAt;
        /// <summary>
        /// Token of the occupant last announced, so Tell shows its message once per occupant.
        /// </summary>
        private string _told;
        private Quaternion _yaw = Quaternion.identity;
        private Vector3 _lastAt;
        private Vector3 _velFast, _velSlow, _lean, _leanVel;
        private bool _haveLast;
        /// <summary>
        /// Lean values are in degrees: LeanPerSpeed per m/s of speed change, capped at LeanMax. The
        /// others are rates per second for the spring, damping, turn lag and the two velocity
        /// filters.
        /// </summary>
        internal static float LeanPerSpeed = 5f, LeanMax = 24f, LeanSpring = 70f, LeanDamp = 7f,
            TurnLag = 7f, FastFollow = 12f, SlowFollow = 2.5f;

        internal Character Who
        {
            get { return _who; }
        }

        private int _bathe = -1;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _view = GetComponent<PerchView>();
            // Starting the clock at spawn keeps a fresh perch from counting as lost before its
            // first read.
            _seenAt = Time.time;
        }

        internal bool IsLost
        {
            get { return Target != ZDOID.None && Time.time - _seenAt > SitOn.Lost; }
        }

        private void Read()
        {
            if (Time.time < _readAt || _nv == null || !_nv.IsValid())
            {
                return;
            }

            _readAt = Time.time + 0.25f;

            int peck = _nv.GetZDO().GetInt(PeckKey, 0);
            if (_peck >= 0 && peck != _peck && _view != null)
            {
                PerchLife l = _view.LifeAt(0);
                if (l != null)
                {
                    l.Peck(WorldVisit.PeckSeconds);
                }
            }

            _peck = peck;
            int bath = _nv.GetZDO().GetInt(BatheKey, 0);
            // Zero is ignored, and only the low 8 bits go to Bathe, e.g. 0x1203 passes 3.
            if (_bathe >= 0 && bath != _bathe && bath != 0 && _view != null)
            {
                PerchLife l = _view.LifeAt(0);
                if (l != null)
                {
                    l.Bathe(bath & 255);
                }
            }

            _bathe = bath;

            string raw = _nv.GetZDO().GetString(SitOn.FollowKey, "");
            // All target state is cleared before parsing, so a malformed string leaves the perch
            // with no target. A failed float parse leaves that axis at 0. Example:
            // "123:45|3|0.1|1.25|-0.3" gives Target (123,45), Slot 3 and _local (0.1,1.25,-0.3).
            if (raw != _raw)
            {
                _raw = raw;
                _who = null;
                _anchor = null;
                _bone = null;
                Target = ZDOID.None;
                Slot = -1;
                _local = Vector3.zero;
                string[] parts = raw.Split('|');
                string[] id = parts[0].Split(':');
                if (parts.Length >= 2 && id.Length == 2 &&
                    long.TryParse(id[0], out long user) &&
                    uint.TryParse(id[1], out uint eid) &&
                    int.TryParse(parts[1], out int slot))
                {
                    Target = new ZDOID(user, eid);
                    Slot = slot;
                    _seenAt = Time.time;
                    if (parts.Length >= 5)
                    {
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        float.TryParse(parts[2], System.Globalization.NumberStyles.Float, inv, out float lx);
                        float.TryParse(parts[3], System.Globalization.NumberStyles.Float, inv, out float ly);
                        float.TryParse(parts[4], System.Globalization.NumberStyles.Float, inv, out float lz);
                        _local = new Vector3(lx, ly, lz);
                    }
                }
            }

            // The announcement waits until the first place has settled, and only fires for player
            // seats on the local player.
            if (Slot <= 2 && _who != null && System.Object.ReferenceEquals(_who, Player.m_localPlayer) &&
                _view != null && _view.Settled(0))
            {
                Tell((Player)_who);
            }

            // A shoulder model now occupying the same side pushes the perch off without a message.
            if (Slot == 1 || Slot == 2)
            {
                if (_who != null && System.Object.ReferenceEquals(_who, Player.m_localPlayer) &&
                    Shoulder.ModelOf((Player)_who, Slot == 2) != null)
                {
                    SitOn.Shake(_view, (Player)_who, false);
                }
            }

            // Resolution retries on every poll while no character is found. For objects, an anchor
            // that has already been found is kept. LastName is left unchanged when nothing is
            // found, so Gone can still name a target that is gone.
            if (Target != ZDOID.None && _who == null && (Slot != 5 || _anchor == null) &&
                ZNetScene.instance != null)
            {
                GameObject g = ZNetScene.instance.FindInstance(Target);
                _who = g != null ? g.GetComponent<Character>() : null;
                _anchor = g != null ? g.transform : null;
                _bone = null;
                _head = null;
                _headLooked = false;
                if (_who != null)
                {
                    LastName = SitOn.NameOf(_who);
                }
                else if (g != null)
                {
                    Piece pz = g.GetComponent<Piece>();
                    LastName = pz != null && Localization.instance != null
                        ? Lang.Game(pz.m_name) : "";
                }
            }
        }

        /// <summary>
        /// The rider lags behind turns and leans against changes in its host's speed.
        /// </summary>
        private Quaternion Inertia(Vector3 at, Quaternion rot)
        {
            // State resets on the first call, on a zero frame time, or after a jump of more than 2
            // m (squared distance 4), so teleports do not cause a lean spike.
            float dt = Time.deltaTime;
            if (!_haveLast || dt <= 0f || (at - _lastAt).sqrMagnitude > 4f)
            {
                _haveLast = true;
                _lastAt = at;
                _velFast = _velSlow = _lean = _leanVel = Vector3.zero;
                _yaw = rot;
                return rot;
            }

            Vector3 v = (at - _lastAt) / dt;
            _lastAt = at;
            v.y = 0f;
            // Both filters use 1 - exp(-k·dt), so smoothing does not depend on frame rate. Their
            // difference tracks recent acceleration, and the lean opposes it. Example: speeding up
            // where fast≈2 and slow≈0.5 m/s gives a 7.5° lean backwards.
            _velFast = Vector3.Lerp(_velFast, v, 1f - Mathf.Exp(-FastFollow * dt));
            _velSlow = Vector3.Lerp(_velSlow, v, 1f - Mathf.Exp(-SlowFollow * dt));

            Vector3 want = Vector3.ClampMagnitude(-(_velFast - _velSlow) * LeanPerSpeed, LeanMax);
            _leanVel += ((want - _lean) * LeanSpring - _leanVel * LeanDamp) * dt;
            _lean = Vector3.ClampMagnitude(_lean + _leanVel * dt, LeanMax);

            _yaw = Quaternion.Slerp(_yaw, rot, 1f - Mathf.Exp(-TurnLag * dt));
            float n = _lean.magnitude;
            // The tilt axis is up × lean direction, which tips the raven by n degrees toward the
            // lean.
            return n < 0.05f ? _yaw : Quaternion.AngleAxis(n, Vector3.Cross(Vector3.up, _lean / n)) * _yaw;
        }

        /// <summary>
        /// Only occupant 0 is announced; the message carries that raven's icon.
        /// </summary>
        private void Tell(Player me)
        {
            Perches.Occupant o = _view.At(0);
            if (o == null || o.Token == _told)
            {
                return;
            }

            _told = o.Token;
            string place = Slot == 0 ? Lang.T("на голову") : Lang.T("на плече");
            me.Message(MessageHud.MessageType.TopLeft,
                Lang.F("{0} гравця {1} сів тобі {2}. Перекат — струсити.",
                    o.Munin ? Lang.T("Мунін") : Lang.T("Хугін"), o.Name, place),
                0, RavenItem.Icon(o.Munin), false);
        }

        private void LateUpdate()
        {
            Read();
            if (Target == ZDOID.None)
            {
                return;
            }

            Vector3 at;
            Quaternion rot;
            // An object with a loaded anchor is always treated as seen. The head lookup runs once,
            // and only traders use a head bone.
            if (Slot == 5)
            {
                if (_anchor == null)
                {
                    return;
                }

                _seenAt = Time.time;
                if (!_headLooked)
                {
                    _headLooked = true;
                    _head = _anchor.GetComponent<Trader>() != null
                        ? WorldVisit.HeadBone(_anchor) : null;
                    if (_head != null)
                    {
                        _onHead = _head.InverseTransformPoint(_anchor.TransformPoint(_local));
                        _headRest = Quaternion.Inverse(_anchor.rotation) * _head.rotation;
                    }
                }

                Vector3 fwd = _anchor.forward;
                if (_head != null)
                {
                    Vector3 head = _head.TransformPoint(_onHead);
                    // turn is the head's rotation relative to its captured rest pose within the
                    // anchor, so the raven faces where the head turns.
                    Quaternion turn = _head.rotation * Quaternion.Inverse(_anchor.rotation * _headRest);
                    at = head;
                    fwd = turn * fwd;
                }
                else
                {
                    at = _anchor.TransformPoint(_local);
                }

                fwd = Vector3.ProjectOnPlane(fwd, Vector3.up);
                transform.SetPositionAndRotation(at,
                    Quaternion.LookRotation(fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward,
                        Vector3.up));
                // Only the owner writes, at most once per second, keeping the ZDO's position near
                // the visible perch.
                if (_nv != null && _nv.IsValid() && _nv.IsOwner() && Time.time >= _posAt)
                {
                    _posAt = Time.time + 1f;
                    _nv.GetZDO().SetPosition(transform.position);
                }

                return;
            }

            // Clearing _who makes Read re-resolve the target. _seenAt is not refreshed here, so
            // IsLost turns true after Lost seconds.
            if (_who == null || _who.IsDead())
            {
                _who = null;
                return;
            }

            _seenAt = Time.time;
            // A dodge by the local player shakes off its riders with messages; SitOn's token set
            // keeps repeated frames from resending.
            if (Slot <= 2 && System.Object.ReferenceEquals(_who, Player.m_localPlayer) &&
                ((Player)_who).InDodge())
            {
                SitOn.Shake(_view, (Player)_who, true);
            }

            // On failure, for example when the shoulder bone is missing, the perch keeps its last
            // pose.
            if (!SitOn.Place(_who, Slot, _local, ref _bone, out at, out rot))
            {
                return;
            }

            // Only animal seats sway; player seats follow the bone exactly.
            if (Slot == 3 || Slot == 4)
            {
                rot = Inertia(at, rot);
            }

            transform.SetPositionAndRotation(at, rot);
            if (_nv != null && _nv.IsValid() && _nv.IsOwner() && Time.time >= _posAt)
            {
                _posAt = Time.time + 1f;
                _nv.GetZDO().SetPosition(at);
            }
        }
    }
}
