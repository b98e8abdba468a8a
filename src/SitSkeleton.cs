/*
 * Poses raven rigs by hand and models how a sitting raven reacts to motion. RavenSkeleton turns
 * off the Animator and keeps its own clock; each Step advances it, and Frame resets bones to rest
 * values from a template rig, runs the current base sampler (by default an idle loop layered with
 * up to two one-shot clips), crossfades from a snapshot and puts the root transform back. SitSense
 * gives each player a boss and the nearest hostile character, rescanned at most every Every
 * seconds and kept in a static cache. SitBody turns a moving position and yaw into spring-damped
 * pitch, roll, dip and yaw plus balance and jolt signals, tuned by one of two SitBodyStyle
 * presets. SitTemplate holds one keyframed pose of five keys over twelve bone channels, with the
 * settings used to pick and play it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Owns the bone arrays of one animated raven; every per-bone array is indexed like _bones, so
    /// index i always names the same transform.
    /// </summary>
    internal sealed class RavenSkeleton
    {
        readonly Animator _anim;
        readonly GameObject _go;
        readonly Transform _root;
        readonly AnimationClip[] _clips; // per SitClip, null = not present
        readonly Transform[] _bones;     // everything except the root
        readonly bool[] _hasRest;
        readonly Quaternion[] _restRot;
        readonly Quaternion[] _accRot;   // layered scratch
        /// <summary>
        /// Pose frozen by Snap; a crossfade in Frame blends from these values toward the freshly
        /// sampled pose.
        /// </summary>
        readonly Quaternion[] _snapRot;
        readonly Vector3[] _restPos;
        readonly Vector3[] _accPos;
        readonly Vector3[] _restScale;
        readonly Vector3[] _snapPos;
        /// <summary>
        /// Per-bone crossfade start delay set by Unfold, so outer wing bones can trail the rest.
        /// </summary>
        readonly float[] _delay;
        Slot _cur;
        Slot _prev;
        /// <summary>
        /// Private animation time advanced by Step at dt*rate; slot Start, Shown and Cut values are
        /// on this clock, not on Time.time.
        /// </summary>
        float _clock;
        /// <summary>
        /// Offset added to _clock when the idle loop is sampled, kept near the shared SitNet clock
        /// by KeepIdleInStep.
        /// </summary>
        float _idlePhase;
        /// <summary>
        /// Flags bones at or under the chosen wing1 bone; null when FoldInner found none, which
        /// turns folding off.
        /// </summary>
        bool[] _inner;
        internal bool Active;
        /// <summary>
        /// _base poses the rig every frame; _from is the outgoing sampler while a crossfade re-runs
        /// it live.
        /// </summary>
        System.Action _base = null, _from = null;
        readonly System.Action _sitD;
        /// <summary>
        /// True when the current fade starts from the frozen snapshot instead of re-running _from
        /// each frame.
        /// </summary>
        bool _fromSnap;
        float _fadeLen;

        internal void FoldInner(bool left)
        {
            _inner = new bool[_bones.Length];
            string want = left ? "wing1.l" : "wing1.r";
            Transform wing1 = null;
            foreach (Transform b in _bones)
            {
                // Names are compared lower-cased, so the match ignores case.
                if (b != null && b.name.ToLowerInvariant() == want)
                {
                    wing1 = b;
                    break;
                }
            }

            // With no matching wing the flags are dropped, so Folds reports false for every slot.
            if (wing1 == null)
            {
                _inner = null;
                return;
            }

            // The whole subtree under wing1 is flagged, so Mix damps that full wing.
            for (int i = 0; i < _bones.Length; i++)
                _inner[i] = _bones[i] != null && (_bones[i] == wing1 ||
                                                  _bones[i].IsChildOf(wing1));
        }

        /// <summary>
        /// Folding applies only to Idle3 and Idle4 slots, and only after FoldInner found its wing.
        /// </summary>
        bool Folds(Slot s) => _inner != null && s != null &&
                              (s.Kind == SitClip.Idle3 || s.Kind == SitClip.Idle4);

        readonly List<Renderer> _skins = new List<Renderer>(); // for Visible
        /// <summary>
        /// Time.time at which the current crossfade began; -1 means no fade is running.
        /// </summary>
        float _fadeAt = -1f;

        internal RavenSkeleton(Animator anim, bool munin)
        {
            _anim = anim;
            _go = anim.gameObject;
            _root = anim.transform;
            _clips = SitClips.Of(anim);
            var bones = new List<Transform>();
            foreach (Transform b in RavenBones.Of(_root, munin))
                if (b != _root) bones.Add(b);
            _bones = bones.ToArray();
            int n = _bones.Length;
            _hasRest = new bool[n];
            _restRot = new Quaternion[n];
            _accRot = new Quaternion[n];
            _snapRot = new Quaternion[n];
            _restPos = new Vector3[n];
            _accPos = new Vector3[n];
            _restScale = new Vector3[n];
            _snapPos = new Vector3[n];
            _delay = new float[n];

            var bind = new Dictionary<string, Transform>();
            // Rest values come from the template raven's visual rig and are matched to these bones
            // by name.
            Raven tr = Shoulder.Template(munin);
            Animator ga = tr != null && tr.m_visual != null
                ? tr.m_visual.GetComponentInChildren<Animator>(true)
                : null;
            if (ga != null)
            {
                // first occurrence per name
                foreach (Transform t in ga.GetComponentsInChildren<Transform>(true))
                {
                    if (t != ga.transform && !bind.ContainsKey(t.name))
                        bind.Add(t.name, t);
                }
            }

            for (int i = 0; i < n; i++)
            {
                Transform t;
                // Bones missing from the template keep _hasRest false, so Rest and Begin leave
                // them alone.
                if (bind.TryGetValue(_bones[i].name, out t))
                {
                    _hasRest[i] = true;
                    _restRot[i] = t.localRotation;
                    _restPos[i] = t.localPosition;
                    // A near-zero template scale falls back to one, so Begin never restores a bone
                    // to a collapsed scale.
                    _restScale[i] = t.localScale.sqrMagnitude > 1e-6f
                        ? t.localScale
                        : Vector3.one;
                }
            }

            foreach (var r in anim.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                _skins.Add(r);

            // Slot 0 of _clips serves as the looping idle throughout this class.
            var idle0 = _clips[0];
            // Starts the idle at the shared clock position so ravens flap in step; with
            // SitNet.Seconds at 10.5 and a 2 s idle the phase is 0.5.
            _idlePhase = idle0 != null
                ? (float)(SitNet.Seconds % (double)idle0.length)
                : 0f;

            // The sit sampler is built once and reused as the default base, so Sitting can compare
            // against this same delegate.
            _sitD = SitBase;

            _base = _sitD;
        }

        internal bool For(Animator a) => a == _anim;
        internal bool Has(SitClip k) => _clips[(int)k] != null;
        internal float Length(SitClip k)
        {
            var c = _clips[(int)k];
            return c != null ? c.length : 0f;

        }

        internal bool Visible
        {
            get
            {
                for (int i = 0; i < _skins.Count; i++)
                    if (_skins[i] != null && _skins[i].isVisible) return true;
                // A rig with no skinned renderers counts as visible.
                return _skins.Count == 0;
            }
        }
        /// <summary>
        /// While not yet Active, bones whose scale has collapsed to near zero get their template
        /// scale back; then the Animator is turned off so only the manual sampling here poses the
        /// rig.
        /// </summary>
        internal void Begin()
        {
            if (!Active)
            {
                for (int i = 0; i < _bones.Length; i++)
                {
                    var b = _bones[i];
                    if (b != null && _hasRest[i] &&
                        b.localScale.sqrMagnitude < 1e-6f)
                        b.localScale = _restScale[i];
                }
            }

            Active = true;
            if (_anim.enabled) _anim.enabled = false;
        }

        // -1 = no fade running, else 0..1 through the current one
        internal float FadeW => _fadeAt < 0f
            ? -1f
            : Mathf.Clamp01((Time.time - _fadeAt) / Mathf.Max(0.01f, _fadeLen));

        /// <summary>
        /// True while the base sampler is the built-in sit blend.
        /// </summary>
        internal bool Sitting => _base == _sitD;
        internal bool BaseIs(System.Action a) => _base == a;

        /// <summary>
        /// A null sample means the sit blend. With a positive blend the new base fades in: if a
        /// fade is still running, there is no base, or the rig is not Active, the current bone pose
        /// is frozen and used as the start; otherwise the old base keeps running each frame as the
        /// fade source. A blend of zero or less switches at once.
        /// </summary>
        internal void SetBase(System.Action sample, float blend, float unfold = 0f)
        {
            if (sample == null) sample = _sitD;

            // A fade still in progress would otherwise be cut; freezing its mid-fade pose keeps
            // the chain continuous.
            bool chained = _fadeAt >= 0f && FadeW < 1f;
            if (blend > 0f)
            {
                if (chained || _base == null || !Active)
                {
                    Snap();
                    _from = null;
                    _fromSnap = true;
                }
                else
                {
                    _from = _base;
                    _fromSnap = false;
                }

                _fadeAt = Time.time;
                _fadeLen = blend;
                Unfold(unfold);
            }
            else
            {
                _fadeAt = -1f; _from = null; _fromSnap = false;
            }
            _base = sample;
        }

        /// <summary>
        /// Eases the unchanged base in from the pose the bones hold right now; zero or negative
        /// seconds does nothing.
        /// </summary>
        internal void EaseFromNow(float seconds)
        {
            if (seconds <= 0f) return;
            Snap();
            _from = null;
            _fromSnap = true;
            _fadeAt = Time.time;

            _fadeLen = seconds;
            Unfold(0f);
        }

        /// <summary>
        /// Re-times a running fade to end seconds from now: started 0.4 s ago with seconds 0.5
        /// gives a length of 0.9. Without a running fade it does nothing.
        /// </summary>
        internal void Stretch(float seconds, float unfold)
        {
            if (_fadeAt < 0f) return;
            _fadeLen = Mathf.Max(0.01f, Time.time - _fadeAt + seconds);
            Unfold(unfold);
        }

        /// <summary>
        /// Sets the per-bone fade delays: with d 0.1, wing2 bones wait 0.1 s, wing3 bones 0.2 s and
        /// all others none; d of zero or less clears them all.
        /// </summary>
        void Unfold(float d)
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                var t = _bones[i];
                var n = t != null ? t.name.ToLowerInvariant() : "";
                _delay[i] = d <= 0f
                    ? 0f
                    : n.StartsWith("wing2") ? d : n.StartsWith("wing3") ? d * 2f : 0f;
            }
        }

        void Snap()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                var t = _bones[i];
                if (t != null)
                {
                    _snapRot[i] = t.localRotation;
                    _snapPos[i] = t.localPosition;
                }
            }
        }

        /// <summary>
        /// The root's local transform is saved and restored at the end, so clips that key the root
        /// never move the object itself.
        /// </summary>
        internal void Frame()
        {
            Vector3 rootPos = _root.localPosition;
            Quaternion rootRot = _root.localRotation;
            Vector3 rootScale = _root.localScale;
            float w = FadeW;
            // A finished fade is cleared before sampling, so this frame uses the base alone.
            if (w >= 1f)
            {
                _fadeAt = -1f;
                _from = null;
                _fromSnap = false;
                w = -1f;
            }

            // Starting from rest means channels a clip does not key show rest values instead of
            // last frame's pose.
            Rest();
            if (w >= 0f)
            {
                // For a live source, the old sampler runs first, its result becomes the snapshot,
                // and the rig is reset to rest again before the new base samples.
                if (!_fromSnap)
                {
                    _from?.Invoke();
                    Snap();
                    Rest();
                }

                _base?.Invoke();
                float elapsed = Time.time - _fadeAt;
                for (int i = 0; i < _bones.Length; i++)
                {
                    var t = _bones[i];
                    if (t == null) continue;
                    // Each bone's progress counts from its own delay: elapsed 0.3, delay 0.1 and
                    // length 0.5 give u = 0.2 / 0.4 = 0.5.
                    float u = Mathf.Clamp01((elapsed - _delay[i]) /
                                            Mathf.Max(0.01f, _fadeLen - _delay[i]));
                    // Smoothstep easing, so the blend starts and ends with zero slope.
                    float k = u * u * (3f - 2f * u);
                    // Only rotation and position fade; scale stays as sampled.
                    t.localRotation = Quaternion.Slerp(_snapRot[i], t.localRotation, k);
                    t.localPosition = Vector3.Lerp(_snapPos[i], t.localPosition, k);
                }
            }
            else
            {
                _base?.Invoke();
            }

            _root.localPosition = rootPos;
            _root.localRotation = rootRot;
            _root.localScale = rootScale;
        }

        void Rest()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                var t = _bones[i];
                if (t != null && _hasRest[i])
                {
                    t.localRotation = _restRot[i];
                    t.localPosition = _restPos[i];
                }
            }
        }

        internal float Play(SitClip kind, float fadeIn) => Play(kind, fadeIn, 0f);

        /// <summary>
        /// Returns 0 and changes nothing when the clip is missing. A current slot that still shows
        /// becomes _prev with a cut at the present clock, so it fades out, and any older _prev is
        /// dropped. age backdates Start so the clip begins partway in, while Shown stays at now so
        /// its fade-in still starts now. Returns the clip length.
        /// </summary>
        internal float Play(SitClip kind, float fadeIn, float age)
        {
            var clip = _clips[(int)kind];
            if (clip == null) return 0f;
            if (_cur != null && Weight(_cur) > 0.01f)
            {
                _cur.Cut = _clock;
                _prev = _cur;
            }

            _cur = new Slot
            {
                Kind = kind,
                Clip = clip,
                Start = _clock - Mathf.Max(0f, age),
                Shown = _clock,
                In = Mathf.Max(0.01f, fadeIn)
            };
            return clip.length;
        }

        internal bool Busy => _cur != null && Weight(_cur) > 0.01f;
        internal string Now => Busy ? _cur.Kind.ToString() : "Idle";

        /// <summary>
        /// Weight is zero outside the clip's span and otherwise the product of three smoothsteps:
        /// fade-in since Shown over In, fade-out over the last FadeOut seconds of the clip, and
        /// fade-out since Cut when cut. With In 0.2, 0.1 s after Shown the first factor is 0.5.
        /// </summary>
        float Weight(Slot s)
        {
            float t = _clock - s.Start;
            float len = s.Clip.length;
            if (t < 0f || t >= len) return 0f;
            float w = Smooth((_clock - s.Shown) / s.In) * Smooth((len - t) / SitSystem.FadeOut);
            if (s.Cut >= 0f)
                w *= 1f - Smooth((_clock - s.Cut) / SitSystem.FadeOut);
            return w;
        }

        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// With pose false the clock and slots still advance but no bones are written.
        /// </summary>
        internal void Step(float dt, float rate, bool pose)
        {
            _clock += dt * rate;
            KeepIdleInStep(dt, rate);
            // _prev is dropped once it has started and its weight has reached zero.
            if (_prev != null && Weight(_prev) <= 0f && _clock - _prev.Start > 0f)
                _prev = null;
            // _cur is dropped once the clock passes its clip length.
            if (_cur != null && _clock - _cur.Start >= _cur.Clip.length)
                _cur = null;
            if (pose) Frame();
        }

        // nudges the idle flap toward the shared clock while playing at normal speed
        void KeepIdleInStep(float dt, float rate)
        {
            var idle = _clips[0];
            // Only runs within 0.03 of normal rate, so slowed or sped-up playback is not pulled
            // back.
            if (idle == null || Mathf.Abs(rate - 1f) > 0.03f) return;
            float len = idle.length;
            // The gap is wrapped to the shortest signed offset; with length 2 a raw gap of 1.6
            // becomes -0.4.
            float off = Mathf.Repeat((float)(SitNet.Seconds % len) - (_clock + _idlePhase), len);
            if (off > len * 0.5f) off -= len;
            // The phase moves by at most IdleCatchUp seconds per second of dt, so drift closes
            // gradually rather than jumping.
            _idlePhase += Mathf.Clamp(off, -dt * IdleCatchUp, dt * IdleCatchUp);
        }

        /// <summary>
        /// When the current clip is at full weight, nothing fades out and no folding applies, it is
        /// sampled alone. Otherwise the idle loop is sampled as the base layer, captured, then the
        /// outgoing and current clips are each sampled and mixed in at their weights, and the blend
        /// is written back.
        /// </summary>
        void SitBase()
        {
            float wPrev = _prev != null ? Weight(_prev) : 0f;
            float wCur = _cur != null ? Weight(_cur) : 0f;
            var idle = _clips[0];
            if (wCur >= 0.999f && wPrev <= 0f && !Folds(_cur))
            {
                Sample(_cur);
                return;
            }

            if (idle != null)
                idle.SampleAnimation(_go, Mathf.Repeat(_clock + _idlePhase, idle.length));
            // With no clip showing, the idle pose sampled above is the final pose.
            if (wPrev <= 0f && wCur <= 0f) return;
            Capture();
            if (wPrev > 0f)
            {
                Sample(_prev);
                Mix(wPrev, Folds(_prev));
            }

            if (wCur > 0f)
            {
                Sample(_cur);
                Mix(wCur, Folds(_cur));
            }

            Write();
        }

        /// <summary>
        /// Clip time is clamped to the clip's span so sampling never runs past either end.
        /// </summary>
        void Sample(Slot s)
        {
            s.Clip.SampleAnimation(_go, Mathf.Clamp(_clock - s.Start, 0f, s.Clip.length));
        }

        void Capture()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                var t = _bones[i];
                if (t != null)
                {
                    _accRot[i] = t.localRotation;
                    _accPos[i] = t.localPosition;
                }
            }
        }

        /// <summary>
        /// Blends the accumulated pose toward the pose just sampled by weight w. When folding,
        /// inner wing bones take only InnerWingShare of it: weight 1 with share 0.2 keeps 80% of
        /// the layer below on those bones.
        /// </summary>
        void Mix(float w, bool fold = false)
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                var t = _bones[i];
                if (t == null) continue;
                float k = fold && _inner[i] ? w * InnerWingShare : w;
                _accRot[i] = Quaternion.Slerp(_accRot[i], t.localRotation, k);
                _accPos[i] = Vector3.Lerp(_accPos[i], t.localPosition, k);
            }
        }

        void Write()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                var t = _bones[i];
                if (t != null)
                {
                    t.localRotation = _accRot[i];
                    t.localPosition = _accPos[i];
                }
            }
        }

        internal static float InnerWingShare = 0.2f;
        internal static float IdleCatchUp = 0.1f;

        /// <summary>
        /// One playing clip on the private clock; Cut stays -1 until a newer Play replaces it.
        /// </summary>
        sealed class Slot
        {
            public SitClip Kind;
            public AnimationClip Clip;
            public float Start;
            public float Shown;
            public float In;
            public float Cut = -1f;
        }
    }

    /// <summary>
    /// Caches per-player surroundings so repeated queries within Every seconds reuse one scan of
    /// all characters.
    /// </summary>
    internal static class SitSense
    {
        static float _prune;

        /// <summary>
        /// Both outputs are null for a null player. Cached picks are rechecked for death on every
        /// call, so a target that died between scans is not returned.
        /// </summary>
        internal static void Around(Player p, out Character boss, out Character enemy)
        {
            boss = null;
            enemy = null;
            if (p == null) return;
            // Every 30 s the cache is pruned of players that now compare equal to null.
            if (Time.time >= _prune)
            {
                _prune = Time.time + 30f;
                Prune();
            }

            Seen seen;
            if (!All.TryGetValue(p, out seen))
            {
                seen = new Seen();
                All[p] = seen;
            }

            // At starts at -10, so the first call for a player always scans.
            if (Time.time - seen.At >= Every)
            {
                seen.At = Time.time;
                seen.Boss = null;
                seen.Enemy = null;
                Vector3 at = p.transform.position;
                float nearest = ShoulderLife.LookRange;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == p || c.IsDead()) continue;
                    float dist = Vector3.Distance(c.transform.position, at);
                    // Bosses and other characters are handled apart: the first living boss within
                    // BossRange is kept, while among non-boss, non-player enemies of p the nearest
                    // one closer than LookRange wins.
                    if (c.IsBoss())
                    {
                        if (dist <= ShoulderLife.BossRange && seen.Boss == null)
                            seen.Boss = c;
                    }
                    else if (dist < nearest && !c.IsPlayer() && BaseAI.IsEnemy(p, c))
                    {
                        seen.Enemy = c;
                        nearest = dist;
                    }
                }
            }

            boss = seen.Boss != null && !seen.Boss.IsDead() ? seen.Boss : null;
            enemy = seen.Enemy != null && !seen.Enemy.IsDead() ? seen.Enemy : null;
        }

        static void Prune()
        {
            List<Player> gone = null;
            foreach (Player p in All.Keys)
            {
                if (p == null)
                {
                    if (gone == null) gone = new List<Player>();
                    gone.Add(p);
                }
            }

            // Removal happens after the scan because the dictionary cannot change while its keys
            // are enumerated.
            if (gone != null)
                foreach (Player p in gone)
                    All.Remove(p);
        }

        static readonly Dictionary<Player, Seen> All = new Dictionary<Player, Seen>();
        internal static float Every = 0.4f;

        sealed class Seen
        {
            public Character Boss;
            public Character Enemy;
            public float At = -10f;
        }
    }

    /// <summary>
    /// Tuning for SitBody's springs; Copy makes a member-wise copy of these value fields.
    /// </summary>
    internal sealed class SitBodyStyle
    {
        public float Hz;
        public float Damp;
        public float Gain;
        public float MaxTilt;
        public float DipHz;
        public float DipDamp;
        public float DipGain;
        public float DipMax;
        public float YawHz;
        public float YawDamp;
        public float Grip;
        public float JoltShare;
        public float WindLean;

        internal SitBodyStyle Copy() => (SitBodyStyle)MemberwiseClone();
    }

    /// <summary>
    /// Spring-damper state for one sitter; Step must be called each frame to stay Live.
    /// </summary>
    internal sealed class SitBody
    {
        internal float Pitch;
        internal float Roll;
        internal float Dip;
        internal float Yaw;
        internal float PitchVel;
        internal float RollVel;
        internal float YawVel;
        internal float Balance;
        internal float Used;
        float _throwWas;
        float _dipVel;
        Vector3 _pos;
        Vector3 _vel;
        Vector3 _acc;
        float _jolt;

        /// <summary>
        /// Entries older than 60 s are discarded on read, so the count covers the last minute.
        /// </summary>
        internal int JoltsPerMinute
        {
            get
            {
                while (_jolts.Count > 0 && Time.time - _jolts.Peek() > 60f)
                    _jolts.Dequeue();
                return _jolts.Count;
            }
        }

        /// <summary>
        /// True when Step ran within the last three frames.
        /// </summary>
        internal bool Live => Time.frameCount - _frame <= 3;

        internal static SitBodyStyle StyleOf(bool munin) => munin ? MuninStyle : HuginStyle;

        /// <summary>
        /// Returns the pending jolt strength once and clears it, so each jolt is reported a single
        /// time.
        /// </summary>
        internal float TakeJolt()
        {
            float j = _jolt;
            _jolt = 0f;
            return j;
        }

        /// <summary>
        /// A gap of more than three frames or a jump over 5 units (squared distance 25) resets the
        /// tracked motion and snaps yaw; only the gap case also zeroes tilt and dip. Such a step
        /// returns without moving the springs.
        /// </summary>
        internal void Step(Vector3 pos, float yaw, float dt, bool munin, int level, bool asleep)
        {
            if (dt <= 0f) return;
            SitBodyStyle style = StyleOf(munin);
            bool fresh = Time.frameCount - _frame > 3;
            _frame = Time.frameCount;
            if (fresh || (pos - _pos).sqrMagnitude > 25f)
            {
                _pos = pos;
                _vel = Vector3.zero;
                _acc = Vector3.zero;
                Yaw = yaw;
                YawVel = 0f;
                if (fresh)
                {
                    Pitch = Roll = Dip = 0f;
                    PitchVel = RollVel = _dipVel = 0f;
                }
                return;
            }

            Vector3 rawVel = (pos - _pos) / dt;
            _pos = pos;
            // Velocity is smoothed exponentially; at dt 1/60 each frame moves about 26% of the way
            // to the raw value.
            Vector3 vel = Vector3.Lerp(_vel, rawVel, 1f - Mathf.Exp(-dt * 18f));
            // Acceleration is capped at MaxAccel so a single bad frame cannot slam the springs.
            Vector3 acc = Vector3.ClampMagnitude((vel - _vel) / dt, MaxAccel);
            _vel = vel;
            _acc = Vector3.Lerp(_acc, acc, 1f - Mathf.Exp(-dt * 14f));

            Quaternion facing = Quaternion.Euler(0f, yaw, 0f);
            Vector3 forward = facing * Vector3.forward;
            Vector3 right = facing * Vector3.right;
            float accForward = Vector3.Dot(_acc, forward);
            float accSide = Vector3.Dot(_acc, right);
            float accUp = _acc.y;
            float speed = new Vector3(_vel.x, 0f, _vel.z).magnitude;
            // trust runs from 0 at level 1 to 1 at level 7 and softens grip and damping for low
            // levels.
            float trust = Mathf.Clamp01((level - 1) / 6f);
            // Used rises toward 1 over HabitIn seconds while moving faster than 2 and falls over
            // HabitOut seconds otherwise.
            Used = Mathf.MoveTowards(Used, speed > 2f ? 1f : 0f, dt / (speed > 2f ? HabitIn : HabitOut));
            float grip = style.Grip * Mathf.Lerp(TrustGrip, 1f, trust) * (asleep ? 0.6f : 1f) * (1f + HabitGrip * Used);
            float damp = style.Damp * Mathf.Lerp(0.85f, 1f, trust);
            // windShare grows from 0 at WindFrom to 1 at WindFull; a speed of 5.9 gives 0.5.
            float windShare = Mathf.Clamp01((speed - WindFrom) / Mathf.Max(0.1f, WindFull - WindFrom));
            float wind = windShare * style.WindLean;

            // Forward acceleration tips pitch the other way, upward acceleration adds a smaller
            // share, and wind adds a steady lean.
            float pitchTo = Mathf.Clamp(-accForward * style.Gain + Mathf.Max(0f, accUp) * style.Gain * 0.35f + wind,
                -style.MaxTilt, style.MaxTilt);
            float rollTo = Mathf.Clamp(accSide * style.Gain, -style.MaxTilt, style.MaxTilt);
            // Dip can sink to DipMax but rise only to 0.4 of it.
            float dipTo = Mathf.Clamp(-accUp * style.DipGain, -style.DipMax, style.DipMax * 0.4f);

            // Sub-steps keep the springs stable on long frames: dt 0.05 gives five steps of 0.01,
            // and dt 0.2 is capped at eight steps of 0.025.
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.01f), 1, 8);
            float h = dt / steps;
            float tiltW = 2f * Mathf.PI * style.Hz;
            float dipW = 2f * Mathf.PI * style.DipHz;
            float yawW = 2f * Mathf.PI * style.YawHz;
            for (int s = 0; s < steps; s++)
            {
                // Damped spring with natural frequency Hz and damping ratio damp; velocity is
                // updated before position.
                PitchVel += (tiltW * tiltW * (pitchTo - Pitch) - 2f * damp * tiltW * PitchVel) * h;
                Pitch += PitchVel * h;
                RollVel += (tiltW * tiltW * (rollTo - Roll) - 2f * damp * tiltW * RollVel) * h;
                Roll += RollVel * h;
                _dipVel += (dipW * dipW * (dipTo - Dip) - 2f * style.DipDamp * dipW * _dipVel) * h;
                Dip += _dipVel * h;
                // Yaw chases the target through the shortest angle, so crossing ±180 does not spin
                // it the long way.
                float yawOff = Mathf.DeltaAngle(Yaw, yaw);
                YawVel += (yawW * yawW * yawOff - 2f * style.YawDamp * yawW * YawVel) * h;
                Yaw += YawVel * h;
            }

            Pitch = Mathf.Clamp(Pitch, -style.MaxTilt, style.MaxTilt);
            Roll = Mathf.Clamp(Roll, -style.MaxTilt, style.MaxTilt);
            Dip = Mathf.Clamp(Dip, -style.DipMax, style.DipMax * 0.4f);
            // Yaw lag is held within 120 degrees of the target, then wrapped to the -180..180
            // range.
            if (Mathf.Abs(Mathf.DeltaAngle(Yaw, yaw)) > 120f)
                Yaw = yaw - Mathf.Sign(Mathf.DeltaAngle(Yaw, yaw)) * 120f;
            Yaw = Mathf.Repeat(Yaw + 180f, 360f) - 180f;

            // The wind lean is taken out of tilt, so a steady lean in wind alone does not count as
            // being thrown.
            float tilt = Mathf.Sqrt((Pitch - wind) * (Pitch - wind) + Roll * Roll);
            // Tilt beyond grip, scaled by grip, drives imbalance: grip 9 and tilt 13.5 give 0.5.
            // Wind adds a share that practice reduces, and sleep forces zero.
            float unbalance = asleep
                ? 0f
                : Mathf.Clamp01((tilt - grip) / Mathf.Max(1f, grip)) + windShare * WindWings * (1f - 0.8f * Used);
            // Balance rises at 4 per second and falls at 1.5, so it reacts fast and settles
            // slowly.
            Balance = Mathf.MoveTowards(Balance, Mathf.Clamp01(unbalance), dt * (unbalance > Balance ? 4f : 1.5f));

            // Largest of pitch, roll or downward dip, each as a share of its limit.
            float thrown = Mathf.Max(Mathf.Max(Mathf.Abs(Pitch - wind), Mathf.Abs(Roll)) / style.MaxTilt, -Dip / style.DipMax);
            float threshold = Mathf.Min(0.97f, style.JoltShare * Mathf.Lerp(0.88f, 1f, trust) * (1f + 0.25f * Used));
            // A jolt fires only on a rising crossing of the threshold, at most once per 1.2 s, and
            // never asleep. With threshold 0.8 and thrown 0.9 its strength is 0.1 / 0.2 + 0.4 =
            // 0.9.
            if (!asleep && thrown > threshold && thrown > _throwWas && Time.time - _joltAt > 1.2f)
            {
                _joltAt = Time.time;
                _jolt = Mathf.Clamp01((thrown - threshold) / Mathf.Max(0.05f, 1f - threshold) + 0.4f);
                _jolts.Enqueue(Time.time);
            }

            _throwWas = thrown;
        }

        /// <summary>
        /// Adds velocity impulses to the springs; the next Step carries them into tilt and dip.
        /// </summary>
        internal void Kick(float pitchVel, float rollVel, float dipVel)
        {
            PitchVel += pitchVel;
            RollVel += rollVel;
            _dipVel += dipVel;
        }

        readonly Queue<float> _jolts = new Queue<float>();
        int _frame = -10;
        float _joltAt = -10f;

        /// <summary>
        /// Selected by StyleOf when munin is false.
        /// </summary>
        internal static readonly SitBodyStyle HuginStyle = new SitBodyStyle
        {
            Hz = 2.6f, Damp = 0.8f, Gain = 1.5f, MaxTilt = 24f,
            DipHz = 4.5f, DipDamp = 0.7f, DipGain = 0.0016f, DipMax = 0.045f,
            YawHz = 2.2f, YawDamp = 0.95f, Grip = 9f, JoltShare = 0.8f, WindLean = 10f
        };

        /// <summary>
        /// Selected by StyleOf when munin is true.
        /// </summary>
        internal static readonly SitBodyStyle MuninStyle = new SitBodyStyle
        {
            Hz = 3.6f, Damp = 0.55f, Gain = 1.9f, MaxTilt = 28f,
            DipHz = 5.5f, DipDamp = 0.5f, DipGain = 0.002f, DipMax = 0.05f,
            YawHz = 3.4f, YawDamp = 0.72f, Grip = 7f, JoltShare = 0.7f, WindLean = 14f
        };

        internal static float TrustGrip = 0.65f;
        internal static float MaxAccel = 45f;
        internal static float WindFrom = 2.8f;
        internal static float WindFull = 9f;
        internal static float HabitIn = 3f;
        internal static float HabitOut = 2f;
        internal static float HabitGrip = 0.5f;
        internal static float WindWings = 0.25f;
    }

    /// <summary>
    /// One template: settings plus a Pose grid indexed by key then bone channel.
    /// </summary>
    internal sealed class SitTemplate
    {
        internal const int Keys = 5;
        internal const int Bones = 12;
        public bool Builtin;
        public int Only;
        public int Look;
        public float Tremble;
        public float Flap;
        public float KickPitch;
        public float KickRoll;
        public float KickDip;
        public float BeakHz;
        public float CawH;
        public float CawM;
        public bool Shake;
        public bool Step;
        public bool Mirror;
        public bool Flick;
        public bool Scratch;
        public bool Tuck;
        public bool Need;
        public float Reach;

        /// <summary>
        /// Folds the stable hash of Name into 14 bits, so Id lies in 0..16383 and stays the same
        /// for the same name.
        /// </summary>
        internal int Id
        {
            get
            {
                int h = Name.GetStableHashCode();
                return (h ^ (int)((uint)h >> 16)) & 16383;
            }
        }

        // 0 = both ravens, 1 = the first only, 2 = the second only
        internal bool For(bool munin) =>
            Only == 0 || (Only == 1 && !munin) || (Only == 2 && munin);

        /// <summary>
        /// Negative weights are read as zero.
        /// </summary>
        internal float WeightFor(bool munin) => Mathf.Max(0f, munin ? WeightM : WeightH);

        /// <summary>
        /// True when any key moves one of the first six bone channels, or when Tremble is positive.
        /// </summary>
        internal bool HasWings
        {
            get
            {
                for (int k = 0; k < Keys; k++)
                    for (int b = 0; b < 6; b++)
                        if (Pose[k, b] != Vector3.zero) return true;
                return Tremble > 0f;
            }
        }

        /// <summary>
        /// Maps u in 0..1 across the five keys with smoothstep easing: u 0.6 gives x 2.4, so key 2
        /// blends toward key 3 at 0.352; u 1 lands exactly on the last key.
        /// </summary>
        internal Vector3 At(float u, int bone)
        {
            float x = Mathf.Clamp01(u) * (Keys - 1);
            int k = Mathf.Min((int)x, Keys - 2);
            float t = Mathf.Clamp01(x - k);
            t = t * t * (3f - 2f * t);
            return Vector3.Lerp(Pose[k, bone], Pose[k + 1, bone], t);
        }

        /// <summary>
        /// The copy goes through a text round trip, so its arrays are not shared with this
        /// template; it is never marked Builtin.
        /// </summary>
        internal SitTemplate Copy(string name)
        {
            SitTemplate copy = SitTemplates.FromText(SitTemplates.ToText(this));
            copy.Name = name;
            copy.Builtin = false;
            return copy;
        }

        public string Name = "Новий шаблон";
        public float WeightH = 1f;
        public float WeightM = 1f;
        /// <summary>
        /// Sits, Moods and Pose are readonly references whose contents can still change.
        /// </summary>
        public readonly bool[] Sits = new bool[10];
        public readonly bool[] Moods = { true, true, true, true };
        public int Prio = 3;
        public float SecMin = 1.5f;
        public float SecMax = 2.5f;
        public float In = 0.2f;
        public float Out = 0.35f;
        public float Rest = 20f;
        public float Vary = 0.1f;
        /// <summary>
        /// -1 means no clip is chosen.
        /// </summary>
        public int Clip = -1;
        public float TrembleHz = 7f;
        public float CawPitchH = 1.15f;
        public float CawPitchM = 0.9f;
        public float CawVolume = 0.45f;
        public float ShakeAmp = 1f;
        public string[] Suits = new string[0];
        public string Answer = "";
        public float AnswerChance = 0.6f;
        public float AnswerMin = 0.3f;
        public float AnswerMax = 0.8f;
        /// <summary>
        /// Indexed [key, bone], with Keys rows and Bones columns.
        /// </summary>
        public readonly Vector3[,] Pose = new Vector3[Keys, Bones];

        /// <summary>
        /// Display labels, one for each of the Bones channels in Pose order.
        /// </summary>
        internal static readonly string[] BoneNames =
        {
            "Крило: плече", "Крило: лікоть", "Крило: кисть",
            "Внутрішнє: плече", "Внутрішнє: лікоть", "Внутрішнє: кисть",
            "Тулуб", "Шия", "Голова", "Хвіст", "Дзьоб", "Присід"
        };
    }
}
