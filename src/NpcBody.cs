/*
 * Drives one NPC body. Spoken strips gesture markers from a line and plays a matching clip.
 * Attach, Detach, Put and Slide pin the body to a seat transform, or move it, with short eased
 * blends and fire and obstruction checks. Animator flags, values, gestures, timed clips and pose
 * state are mirrored into the ZDO, so another peer can read them and a new owner can restore them.
 * The static Held map lists the bodies being pinned or slid, for Hold and Glide to pose. Update
 * handles gesture sync, clip terms, periodic sizing and expiry of a seat animation left over after
 * an ownership change.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Per-NPC component that reads Character, Rigidbody, ZNetView, ZSyncAnimation and
    /// CapsuleCollider from its own object and null-checks each one before use.
    /// </summary>
    internal sealed class NpcBody : MonoBehaviour
    {
        /// <summary>
        /// Offset added to an animator parameter hash to form the ZDO key where this class keeps
        /// its own copy of that parameter.
        /// </summary>
        private const int AnimSalt = 438569;
        /// <summary>
        /// Base half-width, scaled by persona height and build in Half.
        /// </summary>
        internal const float NormalHalf = 0.28f;
        /// <summary>
        /// Slot index used for every clip this class plays, stops or queries through BodyClips and
        /// BodyAnimator.
        /// </summary>
        internal const int ClipSlot = 2;

        /// <summary>
        /// Gesture word to two clip lists: index 0 is used standing and index 1 seated. Each list
        /// is '|'-separated and one entry is picked at random. An empty seated entry means no clip
        /// plays while seated.
        /// </summary>
        internal static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>
        {
            { "nod",   new[] { "fire_nod_l|fire_nod_r", "fire_nod_sit_l|fire_nod_sit_r" } },
            { "laugh", new[] { "fire_laugh_l|fire_laugh_r", "fire_laugh_sit_l|fire_laugh_sit_r" } },
            { "proud", new[] { "fire_proud_l|fire_proud_r", "fire_proud_sit_l|fire_proud_sit_r" } },
            { "shy",   new[] { "fire_sheepish_l|fire_sheepish_r", "fire_sheepish_sit_l|fire_sheepish_sit_r" } },
            { "shrug", new[] { "shrug_small", "" } },
            { "point", new[] { "point_at", "" } }
        };

        /// <summary>
        /// Fallback used when a line has no usable marker: NpcSpeech.Hands chooses a clip from the
        /// text, and an empty result orders nothing.
        /// </summary>
        private static void Hands(NpcActor a, string text)
        {
            if (a == null)
            {
                return;
            }
            var clip = NpcSpeech.Hands(a, text);
            if (clip.Length > 0)
            {
                a.Order("clip " + clip);
            }
        }

        /// <summary>
        /// Removes every "{~...}" marker and returns the cleaned line, but only the first marker's
        /// word is used as the gesture. Example: "Well {~ nod } sure {~shy}" gives gesture "nod",
        /// and the buffer "Well  sure " becomes "Well sure" after space collapsing and trimming.
        /// </summary>
        internal static string Spoken(NpcActor a, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            // Text without a marker is returned untouched, not even trimmed.
            if (text.IndexOf("{~", StringComparison.Ordinal) < 0)
            {
                Hands(a, text);
                return text;
            }
            string gesture = null;
            var clean = new StringBuilder();
            int pos = 0;
            while (pos < text.Length)
            {
                int open = text.IndexOf("{~", pos, StringComparison.Ordinal);
                // An opening "{~" with no '}' after it is kept as literal text, together with
                // everything after it.
                int shut = open >= 0 ? text.IndexOf('}', open) : -1;
                if (open < 0 || shut < 0)
                {
                    clean.Append(text, pos, text.Length - pos);
                    break;
                }
                clean.Append(text, pos, open - pos);
                if (gesture == null)
                {
                    // An empty marker "{~}" yields the gesture "", which is not in Words and is
                    // logged as unknown.
                    gesture = text.Substring(open + 2, shut - open - 2).Trim();
                }
                pos = shut + 1;
            }
            if (a != null && gesture != null && Words.TryGetValue(gesture, out var ways))
            {
                bool seated = a.Mind != null && a.Mind.SeatedNow;
                // Seated with a non-empty seated list uses that list. Seated without one gives "",
                // which splits to a single empty name and orders nothing. Standing always uses the
                // index 0 list.
                var pick = (seated && ways[1].Length > 0 ? ways[1] : (seated ? "" : ways[0])).Split('|');
                // The integer Random.Range excludes its upper bound, so any index from 0 to
                // Length-1 can be chosen.
                var clip = pick[UnityEngine.Random.Range(0, pick.Length)];
                if (clip.Length > 0)
                {
                    a.Order("clip " + clip);
                }
            }
            else if (gesture != null)
            {
                // An unknown word is logged, with "?" as the id when there is no actor.
                Npcs.Log((a != null ? a.Id : "?") + ": no gesture «" + gesture + "» (NpcBody.Words)");
            }
            // Hands runs only when no marker was closed. A line whose gesture was found but
            // unknown gets no clip at all.
            if (gesture == null)
            {
                Hands(a, text);
            }
            return Regex.Replace(clean.ToString(), "  +", " ").Trim();
        }

        /// <summary>
        /// Bodies currently pinned to a point or sliding. Entries are removed on destroy, on
        /// ownership loss, on an immediate detach, and by EndLeave once the body is no longer
        /// attached.
        /// </summary>
        internal static readonly Dictionary<Character, NpcBody> Held = new Dictionary<Character, NpcBody>();
        /// <summary>
        /// When false, Slide places the body at once, Sliding ends any slide in progress, and Glide
        /// does nothing.
        /// </summary>
        internal static bool HoldOn = true;

        private Character _c;
        private Rigidbody _rb;
        private ZNetView _nv;
        private ZSyncAnimation _zanim;
        private Animator _anim;
        private Collider _me;
        private Transform _point;
        /// <summary>
        /// Offset in the point's local space where the body is set down on detach.
        /// </summary>
        private Vector3 _detach;
        /// <summary>
        /// Colliders of the attach root whose contacts with this body's capsule are switched off
        /// while attached.
        /// </summary>
        private Collider[] _ignored;
        /// <summary>
        /// Next time KeepOurs runs. Update sets it 2 s ahead on each run.
        /// </summary>
        private float _nextOurs;
        private VisEquipment _vis;
        private bool _on;

        internal bool Attached { get { return _on; } }
        internal Transform Point { get { return _point; } }

        /// <summary>
        /// ZDO key naming the attach animation in effect. A new owner reads it in OwnerChanged, and
        /// any peer can read it through AttachedSeen.
        /// </summary>
        private static readonly int KAttach = StringExtensionMethods.GetStableHashCode("RavenWatch_npcAttach");
        /// <summary>
        /// Seconds a kept attach animation stays on after this peer gains ownership, unless Attach
        /// claims it first.
        /// </summary>
        internal static float LeftFor = 4f;
        private string _attachAnim = "";
        private int _gestureId = -1;
        /// <summary>
        /// Emote name whose "emote_" bool is currently set on the local animator.
        /// </summary>
        private string _gestureHeld = "";
        /// <summary>
        /// Attach animation inherited from the previous owner. Empty means none.
        /// </summary>
        private string _leftAnim = "";
        private float _leftUntil;

        /// <summary>
        /// Every animation name AnimFlag has ever turned on, shared by all bodies. AnimsAsKept
        /// switches these off unless they are the one kept.
        /// </summary>
        private static readonly HashSet<string> Ours = new HashSet<string>();

        private NpcActor _actor;
        /// <summary>
        /// Target scale. It stays 0 until the first KeepOurs, so the first size is applied without
        /// easing.
        /// </summary>
        private float _sizeWant;
        private float _sizeFrom;
        private float _sizeAt;
        private bool _sizing;
        /// <summary>
        /// Capsule height, radius and centre height captured at the first Fit. They are the base
        /// for all later scaling.
        /// </summary>
        private float _capH0;
        private float _capR0;
        private float _capY0;

        /// <summary>
        /// Put distance above which a teleport that can be seen is shown with Appear.
        /// </summary>
        internal static float PuffFrom = 2.5f;
        /// <summary>
        /// Horizontal radius around a burning fireplace that counts as being in the fire.
        /// </summary>
        internal static float FireClear = 1.3f;
        /// <summary>
        /// Largest search radius Unburnt tries when looking for a spot clear of fire.
        /// </summary>
        internal static float FireAway = 3f;
        /// <summary>
        /// Attach distance above which the body snaps instead of blending.
        /// </summary>
        internal static float SnapFrom = 2.5f;
        /// <summary>
        /// Blend state shared by the approach to a seat and by leave slides. _leavePut is where
        /// Hold last placed the body during a slide.
        /// </summary>
        private Vector3 _from;
        private Vector3 _leaveTo;
        private Vector3 _leavePut;
        private Quaternion _fromTurn;
        private float _blendAt;
        private float _blendFor;
        private bool _leaving;
        /// <summary>
        /// Layers that count as solid for the blocking checks and line checks.
        /// </summary>
        private static readonly int Solid = LayerMask.GetMask("piece", "Default", "static_solid");

        private bool Owned { get { return _nv != null && _nv.IsValid() && _nv.IsOwner(); } }

        private void Awake()
        {
            _c = GetComponent<Character>();
            _rb = GetComponent<Rigidbody>();
            _nv = GetComponent<ZNetView>();
            _zanim = GetComponent<ZSyncAnimation>();
            _me = GetComponent<CapsuleCollider>();
        }

        private void OnDestroy()
        {
            if (_c != null)
            {
                Held.Remove(_c);
            }
        }

        /// <summary>
        /// On losing ownership, drops all pin and slide state locally, restores collisions and
        /// gravity and leaves Held, without writing to the ZDO. On gaining ownership, resyncs the
        /// animator from the ZDO, keeping the current attach animation or else the stored one. A
        /// stored one that no attach holds is marked left for LeftFor seconds.
        /// </summary>
        internal void OwnerChanged(bool here)
        {
            if (!here)
            {
                _leftAnim = "";
                if (!_on && !_leaving)
                {
                    return;
                }
                Ignore(false);
                _ignored = null;
                _point = null;
                _attachAnim = "";
                _on = false;
                _leaving = false;
                if (_c != null)
                {
                    Held.Remove(_c);
                }
                if (_rb != null)
                {
                    _rb.useGravity = true;
                }
                return;
            }
            ZDO ow = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
            string kept = ow != null ? ow.GetString(KAttach, "") : "";
            // When attached, the live attach animation is kept even if the ZDO holds a different
            // name.
            AnimsAsKept(_on ? _attachAnim : kept);
            if (kept.Length == 0 || _on)
            {
                return;
            }
            _leftAnim = kept;
            _leftUntil = Time.time + LeftFor;
        }

        internal bool SittingLeft { get { return _leftAnim.Length > 0; } }

        /// <summary>
        /// Clears the left animation. Its flag is switched off only if it is not the attach
        /// animation now in use, and KAttach is cleared only if it still names it, so a newer value
        /// stays.
        /// </summary>
        private void DropLeft()
        {
            if (_leftAnim.Length == 0)
            {
                return;
            }
            if (!_on || _attachAnim != _leftAnim)
            {
                AnimFlag(_leftAnim, false);
                ZDO ow = Owned ? _nv.GetZDO() : null;
                if (ow != null && ow.GetString(KAttach, "") == _leftAnim)
                {
                    ow.Set(KAttach, "");
                }
            }
            _leftAnim = "";
        }

        /// <summary>
        /// Sets the bool through ZSyncAnimation and, when owner, mirrors it under the salted key,
        /// writing only on change. Turning a name on adds it to Ours.
        /// </summary>
        internal void AnimFlag(string anim, bool on)
        {
            if (_zanim == null || string.IsNullOrEmpty(anim))
            {
                return;
            }
            if (on)
            {
                Ours.Add(anim);
            }
            _zanim.SetBool(anim, on);
            ZDO ow = Owned ? _nv.GetZDO() : null;
            int key = AnimSalt + ZSyncAnimation.GetHash(anim);
            if (ow != null && (ow.GetInt(key, 0) != 0) != on)
            {
                ow.Set(key, on ? 1 : 0);
            }
        }

        /// <summary>
        /// Float counterpart of AnimFlag. A missing copy reads as float.MinValue, so the first call
        /// always writes, and later calls write on changes of 0.01 or more.
        /// </summary>
        internal void AnimValue(string name, float v)
        {
            if (_zanim == null || string.IsNullOrEmpty(name))
            {
                return;
            }
            _zanim.SetFloat(name, v);
            ZDO ow = Owned ? _nv.GetZDO() : null;
            int key = AnimSalt + ZSyncAnimation.GetHash(name);
            if (ow != null && Mathf.Abs(ow.GetFloat(key, float.MinValue) - v) >= 0.01f)
            {
                ow.Set(key, v);
            }
        }

        /// <summary>
        /// Integer counterpart of AnimFlag, writing only when the stored copy differs.
        /// </summary>
        internal void AnimInt(string name, int v)
        {
            if (_zanim == null || string.IsNullOrEmpty(name))
            {
                return;
            }
            _zanim.SetInt(name, v);
            ZDO ow = Owned ? _nv.GetZDO() : null;
            int key = AnimSalt + ZSyncAnimation.GetHash(name);
            if (ow != null && ow.GetInt(key, int.MinValue) != v)
            {
                ow.Set(key, v);
            }
        }

        /// <summary>
        /// Looks up the child Animator lazily and caches it once found.
        /// </summary>
        private Animator Anim
        {
            get
            {
                if (_anim == null)
                {
                    _anim = GetComponentInChildren<Animator>();
                }
                return _anim;
            }
        }

        /// <summary>
        /// Owner only. Realigns the animator with the salted ZDO copies. The kept name is forced
        /// on. Any "attach" or Ours name that is on locally or in the ZDO is forced off and logged.
        /// Every other bool, int and float takes its stored value. Example: KAttach held
        /// "attach_bed" while keep is "", so attach_bed is switched off.
        /// </summary>
        private void AnimsAsKept(string keep)
        {
            var ani = _zanim != null && Owned ? Anim : null;
            if (ani == null)
            {
                return;
            }
            var ow = _nv.GetZDO();
            foreach (string name in _zanim.m_syncBools)
            {
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                int h = ZSyncAnimation.GetHash(name);
                bool am = ani.GetBool(h);
                // A parameter with no stored copy defaults to the animator's own value and so
                // counts as matching.
                bool on = ow.GetInt(AnimSalt + h, am ? 1 : 0) != 0;
                if (name == keep)
                {
                    AnimFlag(name, true);
                }
                else if (name.StartsWith("attach", StringComparison.Ordinal) || Ours.Contains(name))
                {
                    if (on || am)
                    {
                        Npcs.Log(this.name + ": «" + name + "» was left on it with nothing holding it — taken off");
                        AnimFlag(name, false);
                    }
                }
                else if (am != on)
                {
                    ani.SetBool(h, on);
                }
            }
            foreach (string name in _zanim.m_syncInts)
            {
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                int h = ZSyncAnimation.GetHash(name);
                int am = ani.GetInteger(h);
                int v = ow.GetInt(AnimSalt + h, am);
                if (am != v)
                {
                    ani.SetInteger(h, v);
                }
            }
            foreach (string name in _zanim.m_syncFloats)
            {
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                int h = ZSyncAnimation.GetHash(name);
                float am = ani.GetFloat(h);
                float v = ow.GetFloat(AnimSalt + h, am);
                if (Mathf.Abs(am - v) >= 0.01f)
                {
                    ani.SetFloat(h, v);
                }
            }
        }

        /// <summary>
        /// Records the attach animation in KAttach, owner only and only on change.
        /// </summary>
        private void NoteAttach(string anim)
        {
            ZDO ow = Owned ? _nv.GetZDO() : null;
            if (ow != null && ow.GetString(KAttach, "") != anim)
            {
                ow.Set(KAttach, anim);
            }
        }

        /// <summary>
        /// Runs every frame: gesture sync and the clip term check first, then KeepOurs every 2 s,
        /// scale easing while active, and expiry of the left animation.
        /// </summary>
        private void Update()
        {
            UpdateGesture();
            ClipTerm();
            if (Time.time >= _nextOurs)
            {
                _nextOurs = Time.time + 2f;
                KeepOurs();
            }
            if (_sizing)
            {
                Grow();
            }
            if (_leftAnim.Length > 0 && Time.time >= _leftUntil)
            {
                DropLeft();
            }
        }

        /// <summary>
        /// Persona for this actor, or null unless the actor has both Def and Zdo. The actor lookup
        /// is cached.
        /// </summary>
        private NpcPersona Ways
        {
            get
            {
                if (_actor == null)
                {
                    _actor = GetComponent<NpcActor>();
                }
                return _actor != null && _actor.Def != null && _actor.Zdo != null ? NpcPersona.Of(_actor) : null;
            }
        }

        /// <summary>
        /// Example: Height 1.1 and Build 0.4 give 0.28 × 1.1 × 1.06 ≈ 0.326. Without a persona the
        /// result is 0.28.
        /// </summary>
        internal float Half
        {
            get
            {
                var p = Ways;
                return p != null ? NormalHalf * p.Height * (1f + 0.15f * p.Build) : NormalHalf;
            }
        }

        /// <summary>
        /// Eases scale from _sizeFrom to _sizeWant over BodyBuild.EaseFor seconds with smoothstep,
        /// so a quarter of the time gives about 0.156 of the change.
        /// </summary>
        private void Grow()
        {
            float p = Mathf.Clamp01((Time.time - _sizeAt) / BodyBuild.EaseFor);
            Size(Mathf.Lerp(_sizeFrom, _sizeWant, p * p * (3f - 2f * p)));
            if (p >= 1f)
            {
                _sizing = false;
            }
        }

        private void Size(float h)
        {
            transform.localScale = Vector3.one * h;
            Fit(h);
        }

        /// <summary>
        /// When scale h is above 1, the local capsule is divided by h so its world size stays at
        /// the captured base. At h ≤ 1 the local values stay at base, so the capsule shrinks with
        /// the body. Example: h 1.25 gives g 0.8, so a base height H becomes 0.8H locally and H in
        /// the world.
        /// </summary>
        private void Fit(float h)
        {
            var cap = _me as CapsuleCollider;
            if (cap == null)
            {
                return;
            }
            if (_capH0 <= 0f)
            {
                _capH0 = cap.height;
                _capR0 = cap.radius;
                _capY0 = cap.center.y;
            }
            float g = h > 1f ? 1f / h : 1f;
            cap.height = _capH0 * g;
            cap.radius = _capR0 * g;
            cap.center = new Vector3(cap.center.x, _capY0 * g, cap.center.z);
        }

        /// <summary>
        /// Pins the body to point and does nothing without a point or a Character. A left animation
        /// equal to anim is claimed without being reset, and any other left animation is dropped. A
        /// current attach is released, and the leave that Detach(false) starts is ended at once by
        /// EndLeave, so the body blends from where it stands.
        /// </summary>
        internal void Attach(Transform point, string anim, GameObject root, Vector3 detach)
        {
            if (point == null || _c == null)
            {
                return;
            }
            if (_leftAnim.Length > 0)
            {
                if (_leftAnim == (anim ?? ""))
                {
                    _leftAnim = "";
                }
                else
                {
                    DropLeft();
                }
            }
            if (Attached)
            {
                Detach(false);
            }
            // Clears any held emote. It is a no-op if none is stored.
            Gesture("", false);
            EndLeave();
            float xp = (transform.position - point.position).magnitude;
            _from = transform.position;
            _fromTurn = transform.rotation;
            _blendAt = Time.time;
            // Example blend times: 0.5 m gives 0.42 s, 0.2 m is clamped up to 0.25 s, 1 m is
            // clamped down to 0.6 s, and over 2.5 m gives 0, a snap that is logged as a jump.
            _blendFor = xp > SnapFrom ? 0f : Mathf.Clamp(xp / 1.2f, 0.25f, 0.6f);
            if (_blendFor <= 0f)
            {
                NpcWalk.Jumped(this, transform.position, point.position, "на сидіння чи ліжко здалеку");
            }
            _point = point;
            _attachAnim = anim ?? "";
            _detach = detach;
            _on = true;
            // Contacts with the new root's colliders are ignored until Detach or an ownership
            // loss.
            _ignored = root != null ? root.GetComponentsInChildren<Collider>() : null;
            Ignore(true);
            if (_attachAnim.Length > 0 && _zanim != null)
            {
                AnimFlag(_attachAnim, true);
                NoteAttach(_attachAnim);
            }
            Held[_c] = this;
            // Applies the first pose at once rather than waiting for another Hold.
            Hold();
        }

        /// <summary>
        /// Releases the seat. The drop point is taken from _point and _detach before they are
        /// cleared, then moved to a free spot. With now, or without a Character, the body is placed
        /// there at once. Otherwise it stays in Held for Hold to slide it over a time clamped to
        /// 0.25–0.45 s, with 0.6 m taking 0.4 s.
        /// </summary>
        internal void Detach(bool now = false)
        {
            if (!Attached)
            {
                return;
            }
            if (_attachAnim.Length > 0 && _zanim != null)
            {
                AnimFlag(_attachAnim, false);
                NoteAttach("");
            }
            Vector3 off = _point != null ? _point.TransformPoint(_detach) : transform.position;
            Ignore(false);
            _ignored = null;
            _point = null;
            _attachAnim = "";
            _on = false;
            off = FreeAround(off);
            if (now || _c == null)
            {
                if (_c != null)
                {
                    Held.Remove(_c);
                }
                Place(off);
                if (_rb != null)
                {
                    _rb.useGravity = true;
                }
                return;
            }
            _leaving = true;
            _from = transform.position;
            _leavePut = _from;
            _leaveTo = off;
            _blendAt = Time.time;
            _blendFor = Mathf.Clamp(Vector3.Distance(_from, off) / 1.5f, 0.25f, 0.45f);
            Held[_c] = this;
        }

        /// <summary>
        /// True inside a burning effect area, probed 0.5 m above p with radius 0.4. Also true near
        /// a burning fireplace of the base covering p, meaning under FireClear horizontally and
        /// under 1.5 m vertically. Away from a base only the effect area check applies.
        /// </summary>
        internal static bool Burns(Vector3 p)
        {
            if (EffectArea.IsPointInsideArea(p + Vector3.up * 0.5f, EffectArea.Type.Burning, 0.4f) != null)
            {
                return true;
            }
            var home = NpcBase.Covering(p);
            List<Component> pits = home != null ? home.Round(typeof(Fireplace)) : null;
            if (pits == null)
            {
                return false;
            }
            foreach (Component c in pits)
            {
                var pit = c as Fireplace;
                if (pit != null && pit.IsBurning() && Utils.DistanceXZ(pit.transform.position, p) < FireClear
                    && Mathf.Abs(pit.transform.position.y - p.y) < 1.5f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// If the target burns, tries rings of 1, 1.5, 2, 2.5 and 3 m and takes the first spot on
        /// the same floor that is clear, lifted by 0.05. Returns false and leaves the target
        /// unchanged when none qualifies.
        /// </summary>
        private bool Unburnt(ref Vector3 to, string why)
        {
            if (!Burns(to))
            {
                return true;
            }
            for (float r = 1f; r <= FireAway; r += 0.5f)
            {
                Vector3 free;
                if (NpcKit.SameFloor(out free, to, r, NpcKit.Walker) && !Burns(free))
                {
                    Npcs.Log(name + ": «" + why + "» would have put it into a fire — " + Utils.DistanceXZ(to, free).ToString("0.0") + " m off it instead");
                    to = free + Vector3.up * 0.05f;
                    return true;
                }
            }
            Npcs.Log(name + ": «" + why + "» would have put it into a fire, no spot clear of it near — left where it is");
            return false;
        }

        /// <summary>
        /// Teleports to a fire-checked target and returns true only when the move is shown with
        /// Appear. That needs puff, an actor, more than PuffFrom of distance, and either end being
        /// watched. A refused move returns false.
        /// </summary>
        internal bool Put(Vector3 to, string why, bool puff = true)
        {
            if (!Unburnt(ref to, why))
            {
                return false;
            }
            Vector3 was = transform.position;
            var me = _actor != null ? _actor : _actor = GetComponent<NpcActor>();
            bool go = puff && me != null && Vector3.Distance(was, to) > PuffFrom && (NpcWalk.Watched(was) || NpcWalk.Watched(to));
            if (Attached)
            {
                // Leaves any seat immediately, then EndLeave cancels a slide that is in progress.
                Detach(true);
            }
            EndLeave();
            if (go)
            {
                me.Appear();
            }
            NpcWalk.Jumped(this, was, to, why + (go ? " (з димком)" : ""));
            Place(to);
            if (go)
            {
                me.Appear();
            }
            return go;
        }

        /// <summary>
        /// Moves smoothly to a fire-checked target over at least 0.1 s. A seat is first left with
        /// an immediate detach, so the slide starts from the drop point. Without a Character, or
        /// with HoldOn off, the body is placed at once.
        /// </summary>
        internal void Slide(Vector3 to, float seconds, string why)
        {
            if (!Unburnt(ref to, why))
            {
                return;
            }
            if (Attached)
            {
                Detach(true);
            }
            NpcWalk.Jumped(this, transform.position, to, why);
            if (_c == null || !HoldOn)
            {
                Place(to);
                return;
            }
            _leaving = true;
            _from = transform.position;
            _leavePut = _from;
            _leaveTo = to;
            _blendAt = Time.time;
            _blendFor = Mathf.Max(0.1f, seconds);
            Held[_c] = this;
        }

        /// <summary>
        /// Reading this ends the slide as a side effect when HoldOn has been turned off.
        /// </summary>
        internal bool Sliding
        {
            get
            {
                if (_leaving && !HoldOn)
                {
                    EndLeave();
                }
                return _leaving;
            }
        }

        /// <summary>
        /// Moves both transform and rigidbody and zeroes velocity, so physics does not carry the
        /// body on from its old motion.
        /// </summary>
        private void Place(Vector3 to)
        {
            transform.position = to;
            if (_rb != null)
            {
                _rb.position = to;
                _rb.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Smoothstep progress of the current blend. A zero or negative duration returns 1, a snap.
        /// Half time gives 0.5.
        /// </summary>
        private float Blend()
        {
            if (_blendFor <= 0f)
            {
                return 1f;
            }
            float p = Mathf.Clamp01((Time.time - _blendAt) / _blendFor);
            return p * p * (3f - 2f * p);
        }

        /// <summary>
        /// Ends a slide by restoring gravity and zeroing velocity. The body leaves Held unless it
        /// is attached.
        /// </summary>
        private void EndLeave()
        {
            if (!_leaving)
            {
                return;
            }
            _leaving = false;
            if (_c != null && !_on)
            {
                Held.Remove(_c);
            }
            if (_rb != null)
            {
                _rb.useGravity = true;
                _rb.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Keeps the point if it is clear. Otherwise tries 0.6, 1, 1.5 and 2 m rings at eight
        /// headings 45° apart, each dropped to the floor. A probe is accepted within 1.2 m of
        /// height, clear, and with nothing solid between 0.9 m above both points. Next comes a
        /// same-floor search within 2.5 m when Pathfinding exists. Failing all of that, the
        /// original point is returned.
        /// </summary>
        private static Vector3 FreeAround(Vector3 off)
        {
            if (!Blocked(off))
            {
                return off;
            }
            foreach (var r in new[] { 0.6f, 1f, 1.5f, 2f })
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = NpcKit.Floor(off + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * r);
                    if (Mathf.Abs(p.y - off.y) < 1.2f && !Blocked(p)
                        && !Physics.Linecast(off + Vector3.up * 0.9f, p + Vector3.up * 0.9f, Solid, QueryTriggerInteraction.Ignore))
                    {
                        return p + Vector3.up * 0.05f;
                    }
                }
            }
            Vector3 w;
            if (Pathfinding.instance != null && NpcKit.SameFloor(out w, off, 2.5f, NpcKit.Walker))
            {
                return w + Vector3.up * 0.05f;
            }
            return off;
        }

        /// <summary>
        /// Checks for solid geometry in a capsule of radius 0.3 from 0.45 m to 1.5 m above p,
        /// ignoring triggers.
        /// </summary>
        private static bool Blocked(Vector3 p)
        {
            return Physics.CheckCapsule(p + Vector3.up * 0.45f, p + Vector3.up * 1.5f, 0.3f, Solid, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Needs _ignored to be set before it is called with true, and to be called with false
        /// before _ignored is cleared, or collisions stay disabled.
        /// </summary>
        private void Ignore(bool on)
        {
            if (_me == null || _ignored == null)
            {
                return;
            }
            foreach (Collider c in _ignored)
            {
                if (c != null)
                {
                    Physics.IgnoreCollision(_me, c, on);
                }
            }
        }

        /// <summary>
        /// Applies pose for a Held body. A slide is abandoned if something moved the body more than
        /// 0.5 m (a squared distance of 0.25) from where Hold last put it. If the attach point has
        /// vanished, only the owner detaches. Otherwise transform, look direction and rigidbody are
        /// pinned with gravity off.
        /// </summary>
        internal void Hold()
        {
            if (_leaving)
            {
                if ((transform.position - _leavePut).sqrMagnitude > 0.25f)
                {
                    EndLeave();
                    return;
                }
                float k = Blend();
                Vector3 stepped2 = Vector3.Lerp(_from, _leaveTo, k);
                _leavePut = stepped2;
                transform.position = stepped2;
                if (_rb != null)
                {
                    _rb.useGravity = false;
                    _rb.position = stepped2;
                    _rb.linearVelocity = Vector3.zero;
                }
                if (k >= 1f)
                {
                    EndLeave();
                }
                return;
            }
            if (_point == null)
            {
                if (Owned)
                {
                    Detach(true);
                }
                return;
            }
            Vector3 seat;
            Quaternion turned;
            Onto(out seat, out turned);
            transform.position = seat;
            transform.rotation = turned;
            if (_c != null)
            {
                _c.SetLookDir(_point.forward, 0f);
            }
            if (_rb == null)
            {
                return;
            }
            _rb.useGravity = false;
            _rb.position = seat;
            _rb.rotation = turned;
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
        }

        /// <summary>
        /// Blended seat pose: Lerp of position and Slerp of rotation from the start, or exactly the
        /// point's pose once the blend is done.
        /// </summary>
        private void Onto(out Vector3 at, out Quaternion turn)
        {
            float k = Blend();
            at = k < 1f ? Vector3.Lerp(_from, _point.position, k) : _point.position;
            turn = k < 1f ? Quaternion.Slerp(_fromTurn, _point.rotation, k) : _point.rotation;
        }

        /// <summary>
        /// Moves only the transform, and only while a blend is running. It does not touch the
        /// rigidbody or _leavePut.
        /// </summary>
        internal void Glide()
        {
            if (_blendFor <= 0f || !HoldOn || (!_leaving && !_on) || Time.time - _blendAt >= _blendFor)
            {
                return;
            }
            if (_leaving)
            {
                transform.position = Vector3.Lerp(_from, _leaveTo, Blend());
                return;
            }
            if (_point == null)
            {
                return;
            }
            Vector3 seat;
            Quaternion turned;
            Onto(out seat, out turned);
            transform.SetPositionAndRotation(seat, turned);
        }

        /// <summary>
        /// Seconds NpcMind is held still after a one-shot gesture.
        /// </summary>
        internal static float GestureHold = 2.5f;
        internal static float ClipFade = 0.3f;
        /// <summary>
        /// Term in seconds given to an endless clip started without one.
        /// </summary>
        internal static float LoopTerm = 60f;
        /// <summary>
        /// ZDO key with the clip end time in world-time milliseconds. 0 means no term.
        /// </summary>
        private static readonly int KClipUntil = StringExtensionMethods.GetStableHashCode("RavenWatch_npcClipUntil");
        /// <summary>
        /// Next time ClipTerm checks, every 0.5 s.
        /// </summary>
        private float _clipLook;
        /// <summary>
        /// Until this time ClipFirst reports the walk clip is still letting go.
        /// </summary>
        private float _offUntil;
        internal static readonly int KPose = StringExtensionMethods.GetStableHashCode("RavenWatch_npcPose");

        /// <summary>
        /// Owner only. Stores the emote name and whether it is one-shot. Clearing when nothing is
        /// stored does nothing. The emote id is bumped so every peer's UpdateGesture notices, even
        /// if the same name is repeated.
        /// </summary>
        internal void Gesture(string name, bool held)
        {
            var ow = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
            if (ow == null || !Owned)
            {
                return;
            }
            if (string.IsNullOrEmpty(name) && ow.GetString(ZDOVars.s_emote, "").Length == 0)
            {
                return;
            }
            ow.Set(ZDOVars.s_emoteID, ow.GetInt(ZDOVars.s_emoteID, 0) + 1);
            ow.Set(ZDOVars.s_emote, name ?? "");
            ow.Set(ZDOVars.s_emoteOneshot, !held);
            if (!string.IsNullOrEmpty(name) && Owned && InPose)
            {
                // Starting a gesture while in a pose stops the pose clip.
                Clip("", 0f);
            }
            if (!held && !string.IsNullOrEmpty(name))
            {
                var mind = GetComponent<NpcMind>();
                if (mind != null)
                {
                    mind.Still(GestureHold);
                }
            }
        }

        /// <summary>
        /// Plays name on ClipSlot, or stops it for "" or "none", and returns false without changes
        /// for a non-Humanoid, a non-owner or an unknown clip. Example term: Now 1000.5 with
        /// seconds 60 gives 1060500. Stopping writes 0, since the clip is null and seconds stays 0.
        /// </summary>
        internal bool Clip(string name, float seconds = 0f)
        {
            var h = _c as Humanoid;
            if (h == null || !Owned)
            {
                return false;
            }
            var ow = _nv.GetZDO();
            bool empty = string.IsNullOrEmpty(name) || name == "none";
            PAnimClip clip = empty ? null : BodyClips.Find(name);
            if (!empty && clip == null)
            {
                return false;
            }
            if (seconds <= 0f && NoEnd(clip))
            {
                seconds = LoopTerm;
                Npcs.Log(_c.m_name + ": clip «" + name + "» loops with no term — eased off after " + LoopTerm + " s");
            }
            long until = seconds > 0f ? (long)((WorldTime.Now + seconds) * 1000d) : 0L;
            if (ow.GetLong(KClipUntil, 0L) != until)
            {
                ow.Set(KClipUntil, until);
            }
            var mind = empty ? null : BodyAnimator.Of(_c);
            // An endless clip already held in the slot is not restarted, though its term is still
            // rewritten.
            if (mind != null && NoEnd(clip) && mind.Holding(ClipSlot, name))
            {
                return true;
            }
            if (empty)
            {
                BodyClips.Stop(h, ClipSlot, ClipFade);
            }
            else
            {
                BodyClips.Play(h, ClipSlot, name, ClipFade);
            }
            return true;
        }

        /// <summary>
        /// Owner only, every 0.5 s: stops the clip once the stored term has passed.
        /// </summary>
        private void ClipTerm()
        {
            if (Time.time < _clipLook || !Owned)
            {
                return;
            }
            _clipLook = Time.time + 0.5f;
            long until = _nv.GetZDO().GetLong(KClipUntil, 0L);
            if (until > 0L && WorldTime.Now * 1000d >= until)
            {
                Clip("", 0f);
            }
        }

        private static bool NoEnd(PAnimClip c)
        {
            // Looping, staying or driven clips have no natural end.
            return c != null && (c.Loop || c.Stays || c.Drive != null);
        }

        /// <summary>
        /// Called before walking. Returns true while a clip is still letting go. A clip that holds
        /// the walk is stopped. If the animator needs 0.01 s or less, it returns false so walking
        /// can start; otherwise it waits that long.
        /// </summary>
        internal bool ClipFirst()
        {
            if (!Owned)
            {
                return false;
            }
            var m = BodyAnimator.Of(_c);
            if (m == null)
            {
                return false;
            }
            if (Time.time < _offUntil)
            {
                return true;
            }
            var walk = m.HoldsWalk();
            if (walk != null && m.ClipIn(ClipSlot) == walk.Name)
            {
                Clip("", 0f);
            }
            float got = m.LetGoForWalk();
            if (got <= 0.01f)
            {
                return false;
            }
            _offUntil = Time.time + got;
            Npcs.Log(_c.m_name + ": lets its clip " + (walk != null ? "«" + walk.Name + "» " : "") + "go before it walks (" + got.ToString("0.0") + " s)");
            return true;
        }

        /// <summary>
        /// Owner only, and only when a term is set: stops the clip in the slot if it is endless and
        /// not carried.
        /// </summary>
        internal void LoopOff()
        {
            if (!Owned || _nv.GetZDO().GetLong(KClipUntil, 0L) <= 0L)
            {
                return;
            }
            var m = BodyAnimator.Of(_c);
            var c = m != null ? BodyClips.Find(m.ClipIn(ClipSlot)) : null;
            if (NoEnd(c) && !c.Carried)
            {
                Clip("", 0f);
            }
        }

        internal bool ClipBusy
        {
            get
            {
                var m = BodyAnimator.Of(_c);
                return m != null && m.CodeBusy;
            }
        }

        /// <summary>
        /// Stores the pose flag, owner only and only on change. PoseSaid reads it on any peer.
        /// </summary>
        internal void PoseWord(bool on)
        {
            var ow = Owned ? _nv.GetZDO() : null;
            if (ow != null && ow.GetBool(KPose, false) != on)
            {
                ow.Set(KPose, on);
            }
        }

        internal bool PoseSaid
        {
            get
            {
                var ow = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
                return ow != null && ow.GetBool(KPose, false);
            }
        }

        /// <summary>
        /// In a pose only when code is driving the animator and the pose flag is set.
        /// </summary>
        internal bool InPose
        {
            get
            {
                var m = BodyAnimator.Of(_c);
                return m != null && m.CodeBusy && PoseSaid;
            }
        }

        /// <summary>
        /// Free when there is no animator, it is not code-busy, or it is busy only because of a
        /// pose.
        /// </summary>
        internal bool ClipFree
        {
            get
            {
                var m = BodyAnimator.Of(_c);
                return m == null || !m.CodeBusy || PoseSaid;
            }
        }

        internal string AttachedSeen
        {
            get
            {
                var ow = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
                return ow != null ? ow.GetString(KAttach, "") : "";
            }
        }

        /// <summary>
        /// Any stored attach animation except "attach_bed", or a held "sit" gesture, counts as
        /// seated.
        /// </summary>
        internal bool SeatsNow
        {
            get
            {
                string seen = AttachedSeen;
                return (seen.Length > 0 && seen != "attach_bed") || HeldGesture == "sit";
            }
        }

        /// <summary>
        /// A missing one-shot flag reads as false here, so a stored name with no flag counts as
        /// held.
        /// </summary>
        internal string HeldGesture
        {
            get
            {
                var ow = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
                if (ow == null || ow.GetBool(ZDOVars.s_emoteOneshot, false))
                {
                    return "";
                }
                return ow.GetString(ZDOVars.s_emote, "");
            }
        }

        /// <summary>
        /// Runs on every peer and reacts only when the emote id changes. The id is recorded before
        /// the Animator check, so a change seen while there is no Animator is consumed without
        /// playing. The previous held bool is cleared and emote_stop fired. A new name then resets
        /// that trigger and sets either its trigger or its bool.
        /// </summary>
        private void UpdateGesture()
        {
            var ow = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
            if (ow == null)
            {
                return;
            }
            int id = ow.GetInt(ZDOVars.s_emoteID, 0);
            if (id == _gestureId)
            {
                return;
            }
            _gestureId = id;
            if (Anim == null)
            {
                return;
            }
            if (_gestureHeld.Length > 0)
            {
                _anim.SetBool("emote_" + _gestureHeld, false);
            }
            _gestureHeld = "";
            _anim.SetTrigger("emote_stop");
            string name = ow.GetString(ZDOVars.s_emote, "");
            if (name.Length == 0)
            {
                return;
            }
            _anim.ResetTrigger("emote_stop");
            if (ow.GetBool(ZDOVars.s_emoteOneshot, true))
            {
                _anim.SetTrigger("emote_" + name);
            }
            else
            {
                _gestureHeld = name;
                _anim.SetBool("emote_" + name, true);
            }
        }

        /// <summary>
        /// Skipped for a dead body. The owner first calls ChampionOwn.Disown. Generated actors with
        /// no settlement skip sizing and build. The first target height snaps, a changed target
        /// eases from the current scale, and drift away from the target while not easing is snapped
        /// back. Build is then applied to VisEquipment on each run.
        /// </summary>
        private void KeepOurs()
        {
            if (_c == null || _c.IsDead())
            {
                return;
            }
            if (Owned)
            {
                ChampionOwn.Disown(_c);
            }
            var p = Ways;
            if (p != null && _actor.Def.Generated && NpcSettlers.Of(_actor) == null)
            {
                return;
            }
            float want = p != null ? p.Height : 1f;
            if (Mathf.Abs(_sizeWant - want) > 0.001f)
            {
                bool first = _sizeWant <= 0f;
                _sizeWant = want;
                if (first)
                {
                    Size(want);
                }
                else
                {
                    _sizeFrom = transform.localScale.y;
                    _sizeAt = Time.time;
                    _sizing = true;
                }
            }
            else if (!_sizing && Mathf.Abs(transform.localScale.y - want) > 0.001f)
            {
                Size(want);
            }
            if (_vis == null)
            {
                _vis = GetComponent<VisEquipment>();
            }
            BodyBuild.Set(_vis, p != null ? p.Build : 0f);
        }
    }
}
