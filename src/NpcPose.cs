using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Whatever is put on bones after every animation has written its clips, plus
    /// the speech and the lying pose.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class NpcPose : MonoBehaviour
    {
        private static readonly int PerfClips = NpcPerf.Id("pose: clips (кліпи на кістках)");
        private static readonly int PerfGait = NpcPerf.Id("pose: gait (хода на кістках)");
        private static readonly int PerfSpeech = NpcPerf.Id("pose: speech (мовлення на кістках)");
        private static readonly int PerfTurn = NpcPerf.Id("pose: turn (поворот ніг)");

        private NpcGait _gait;
        private NpcSpeech _speech;
        private NpcFall _fall;
        private NpcEat _eat;
        private Humanoid _body;
        private ZNetView _nv;
        private BodyAnimator _clips;
        private float _clipsLook;
        private bool _ownWas;
        private BodyTurn _turn;
        private NpcBody _bodyOf;
        private NpcActor _actor;
        private bool _looked;

        /// <summary>What Pose() did to the legs; read by NpcPoseWatch.</summary>
        internal string TurnTrace() => _turn == null ? "turn -" : _turn.Trace();

        // Letting one of them off while a fix does its work is how we find out whether it is
        // that fix earning its keep or a different one making the difference.
        internal static bool MuteClips;
        internal static bool MuteGait;
        internal static bool MuteTurn;
        internal static bool MuteSpeech;

        private void LateUpdate()
        {
            if (!_looked)
            {
                _looked = true;
                _gait = GetComponent<NpcGait>();
                _speech = GetComponent<NpcSpeech>();
                _fall = GetComponent<NpcFall>();
                _eat = GetComponent<NpcEat>();
                _body = GetComponent<Humanoid>();
                _nv = GetComponent<ZNetView>();
                _bodyOf = GetComponent<NpcBody>();
            }
            // Before anything that reads a bone.
            if (_bodyOf != null) _bodyOf.Glide();

            // Each stage's time is measured from the mark taken before it, so a muted stage still
            // logs its near-zero cost under its own name.
            long stage = NpcPerf.Now();
            if (!MuteClips) Clips();
            long afterClips = NpcPerf.Now();
            NpcPerf.Add(PerfClips, stage);
            // Gait comes after clips so it can correct what the clips wrote; speech and the leg
            // turn follow in the same order for the same reason.
            if (_gait != null && !MuteGait) _gait.Pose();
            long afterGait = NpcPerf.Now();
            NpcPerf.Add(PerfGait, afterClips);
            if (_speech != null && !MuteSpeech) _speech.Pose();
            long afterSpeech = NpcPerf.Now();
            NpcPerf.Add(PerfSpeech, afterGait);
            if (!MuteTurn) Turn();
            NpcPerf.Add(PerfTurn, afterSpeech);
            // Falling and eating go last, so they override whatever pose, speech and stance were
            // set earlier this frame.
            if (_fall != null) _fall.Pose();
            if (_eat != null) _eat.Pose();
        }

        // The legs are the clips' stage, and a clip rarely ends facing the way the body
        // came to a stop. This puts the stance back under the body once the clips are done.
        private void Turn()
        {
            if (_body == null) return;
            if (_turn == null) { _turn = new BodyTurn(_body); _actor = GetComponent<NpcActor>(); }
            // Before Clips() has found its animator, it is looked up fresh each frame rather than
            // being treated as absent.
            BodyAnimator clips = _clips != null ? _clips : BodyAnimator.Of(_body);
            // The stance is only put back while nothing else owns the legs: no holding clip, no
            // attachment, no attack, death, emote or downed state, and only on the ground.
            bool free = (clips == null || !clips.ClipHolds)
                && (_bodyOf == null || !_bodyOf.Attached)
                && !_body.InAttack() && !_body.IsDead() && !_body.IsAttached() && !_body.InEmote()
                && _body.IsOnGround()
                && (_actor == null || !NpcVitals.IsDown(_actor));
            _turn.Pose(free);
        }

        private string _clipsSeen = "";

        // The owner writes its own declaration, so it only reads the ZDO when ownership
        // changes; anyone else looks a few times a second.
        private void Clips()
        {
            if (_body == null) return;

            if (_nv != null && _nv.IsValid())
            {
                bool own = _nv.IsOwner();
                // Only ownership CHANGING needs showing, and then straight away: waiting for
                // the timer would leave the new owner playing what the old one declared.
                if (own ? !_ownWas : Time.time >= _clipsLook)
                {
                    _clipsLook = Time.time + 0.2f;
                    string now = _nv.GetZDO().GetString("RavenWatch_PAnim", "");
                    // Clips are only handed over when the declared string changes, so an unchanged
                    // declaration is never restarted.
                    if (now != _clipsSeen)
                    {
                        _clipsSeen = now;
                        BodyClips.TakeFrom(_body, now);
                    }
                }
                // Stored after the check, so losing ownership leaves the timer path in charge from
                // the next frame on.
                _ownWas = own;
            }

            if (_clips == null)
            {
                _clips = BodyAnimator.Of(_body);
                // With no animator there is nothing to step and no clothes to hold this frame; the
                // lookup is tried again next frame.
                if (_clips == null) return;
            }
            _clips.Step();

            // Clothes hang over the same bones.
            NpcCloth.Hold(gameObject, _clips, NpcCloth.DuringClips && _clips.ClothOff);
        }
    }

    /// <summary>
    /// Shows where the body's bones jump, and what the body was doing at the time.
    ///
    /// The bones are found through the skeleton by name (BodyClips.SkeletonBone).
    /// </summary>
    [DefaultExecutionOrder(30000)]
    internal sealed class NpcPoseWatch : MonoBehaviour
    {
        /// <summary>
        /// Threshold in metres per frame at 60 fps; at 30 fps it becomes 0.24 m.
        /// </summary>
        internal static float PopAt = 0.12f;
        internal static float Near = 40f;
        /// <summary>How many times in a row the gap must stand clear above what that joint's
        /// own walking shows as before it counts as a break.</summary>
        internal static float Break = 3f;

        private static readonly string[] Names = { "Head", "LeftHand", "RightHand",
                                                   "LeftShoulder", "RightShoulder", "Hips" };
        /// <summary>
        /// Makes sure each actor gets one watcher; OnDestroy removes the entry so the actor can be
        /// watched again.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<NpcActor> Given = new System.Collections.Generic.HashSet<NpcActor>();

        private NpcActor _a;
        private Transform[] _bones;
        private Vector3[] _was;
        private float[] _pace; // how far a joint is accustomed to moving in one frame
        private bool _set;
        private float _logAt;
        private NpcGait _gait;

        internal static void Ensure(NpcActor a)
        {
            if (!NpcWalk.Watch || a == null || a.Def == null || a.Def.Odin || Given.Contains(a)) return;
            a.gameObject.AddComponent<NpcPoseWatch>()._a = a;
            Given.Add(a);
        }

        private void OnDestroy()
        {
            if (_a != null) Given.Remove(_a);
        }

        // What was going on, to go beside the number.
        private string Why()
        {
            NpcPose pose = GetComponent<NpcPose>();
            BodyAnimator clips = BodyAnimator.Of(GetComponent<Character>());
            Animator anim = GetComponentInChildren<Animator>();
            var text = new System.Text.StringBuilder(pose != null ? pose.TurnTrace() : "turn -");
            text.Append(" · clip ").Append(clips != null ? clips.ClipIn(2) ?? "-" : "-");
            NpcSpeech speech = GetComponent<NpcSpeech>();
            if (speech != null) text.Append(" · ").Append(speech.Now());
            if (anim != null)
            {
                for (int l = 0; l < anim.layerCount; l++)
                    text.Append(" · layer ").Append(l)
                        .Append(" w").Append(anim.GetLayerWeight(l).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))
                        .Append(" state ").Append(anim.GetCurrentAnimatorStateInfo(l).shortNameHash)
                        .Append(anim.IsInTransition(l) ? " changing" : "");
            }
            return text.ToString();
        }

        private void LateUpdate()
        {
            Player me = Player.m_localPlayer;
            if (!NpcWalk.Watch || _a == null || me == null
                || Vector3.Distance(me.transform.position, transform.position) > Near)
            { _set = false; return; }

            if (_bones == null)
            {
                _bones = new Transform[Names.Length];
                _was = new Vector3[Names.Length];
                _pace = new float[Names.Length];
                Animator a = GetComponentInChildren<Animator>();
                // No animator yet: try again next frame.
                if (a == null) { _bones = null; return; }
                for (int i = 0; i < Names.Length; i++)
                    _bones[i] = BodyClips.SkeletonBone(this, a.transform, Names[i]);
            }
            // Scaled by how often we look, so the same number means the same thing on a
            // quiet computer and on one that is struggling.
            float at = PopAt * Mathf.Max(1f, Time.deltaTime * 60f);
            // Found once, not every frame.
            if (_skin == null)
            {
                VisEquipment v = GetComponent<VisEquipment>();
                _skin = v != null ? v.m_bodyModel : GetComponentInChildren<SkinnedMeshRenderer>();
            }
            // Whether the body was on screen over the WHOLE gap, not just now.
            _seenWas = _seenNow;
            _seenNow = _skin != null && _skin.isVisible;
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform t = _bones[i];
                if (t == null) continue;
                // In the body's own space.
                Vector3 now = transform.InverseTransformPoint(t.position);
                float gap = _set ? (now - _was[i]).magnitude : 0f;
                // The break is only where it stands clear above what that joint does on its
                // own at this walking speed.
                bool big = _set && gap > at && gap > _pace[i] * Break;
                // Only if one has SEEN the body the whole way this case is a break: a man
                // who comes over a rise, or stands up from behind a stump, puts the next
                // frame somewhere he has never been, and that is not a fix failing.
                if (big && (!_seenNow || !_seenWas)) { big = false; NpcWalk.Popped(_a.Name, "не на екрані"); }
                // The running average takes in every gap, jumps included, so repeated jumps
                // gradually raise that joint's own bar.
                if (_set) _pace[i] = Mathf.Lerp(_pace[i], gap, 0.2f);
                if (big)
                {
                    string what = _a.StatusNow;
                    // Only the first word of the status goes into the short tally; the full status
                    // goes to the log line.
                    int stop = what.IndexOfAny(new[] { ' ', '(', ',' });
                    NpcWalk.Popped(_a.Name, Names[i] + " · " + (stop > 0 ? what.Substring(0, stop) : what));
                    // A whole burst of frames is one break, not a burst: at most one line a second.
                    if (Time.time - _logAt > 1f)
                    {
                        _logAt = Time.time;
                        NpcWalk.Write("halts.txt", System.DateTime.Now.ToString("HH:mm:ss") + "\t" + _a.Name
                            + "\tPOSE " + Names[i] + " " + (now - _was[i]).magnitude.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m in a frame\t" + what
                            + "\t" + (_gait != null || (_gait = GetComponent<NpcGait>()) != null ? _gait.Trace() : "-")
                            + "\t" + Why());
                    }
                }
                // Updated even for a null-free joint that did not jump, so the next gap is always
                // measured from the last frame.
                _was[i] = now;
            }
            _set = true;
        }

        private SkinnedMeshRenderer _skin;
        private bool _seenNow;
        private bool _seenWas;
    }
}
