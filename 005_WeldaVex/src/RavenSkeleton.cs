/*
 * Poses a raven's bones from code once its animator is switched off. Begin turns the animator off,
 * and from then on Step advances a private clip clock and, when asked, calls Frame. Frame resets
 * each bone to a rest pose copied by name from the bird's template, runs the base pose delegate,
 * and blends from a snapshot while a fade runs. SitBase, the default base, samples the idle loop
 * and mixes in the current and previous one-shot clips by the fade weights that Play sets up. The
 * root transform is saved and restored around each Frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Poses a raven's bones by hand with its animator switched off: a base pose (the
    // looping idle unless another is set), one clip at a time on top of it with fades,
    // and a blend from the last pose whenever the base changes.
    internal sealed class RavenSkeleton
    {
        private readonly Animator _anim;
        private readonly GameObject _go;
        private readonly Transform _root;
        private readonly AnimationClip[] _clips;
        /// <summary>
        /// Every transform under the animator except its root, inactive ones included; all per-bone
        /// arrays below share this indexing.
        /// </summary>
        private readonly Transform[] _bones;
        /// <summary>
        /// True where the template has a bone of the same name; only those bones are reset by Rest
        /// and have their scale repaired by Begin.
        /// </summary>
        private readonly bool[] _hasRest;
        private readonly Quaternion[] _restRot;
        /// <summary>
        /// Scratch pose for SitBase: Capture fills it from the idle sample, Mix blends clip samples
        /// into it, and Write puts it back on the bones.
        /// </summary>
        private readonly Quaternion[] _accRot;
        /// <summary>
        /// The pose a blend starts from, filled by Snap; only rotation and position are kept.
        /// </summary>
        private readonly Quaternion[] _snapRot;
        private readonly Vector3[] _restPos;
        private readonly Vector3[] _accPos;
        private readonly Vector3[] _restScale;
        private readonly Vector3[] _snapPos;
        /// <summary>
        /// Per-bone wait in seconds before a bone starts its blend, set by Unfold.
        /// </summary>
        private readonly float[] _delay;
        /// <summary>
        /// _cur is the clip being shown; _prev is the one it replaced, kept while it fades out.
        /// </summary>
        private Slot _cur;
        private Slot _prev;
        /// <summary>
        /// Clip time in seconds, advanced only by Step at dt times rate; slot times and the idle
        /// phase are measured on it, while base blends use Time.time.
        /// </summary>
        private float _clock;
        /// <summary>
        /// Random offset between 0 and the idle clip's length, added to the clock whenever the idle
        /// is sampled.
        /// </summary>
        private float _idlePhase;
        internal bool Active;
        /// <summary>
        /// _base is sampled every frame; _from is the previous base, sampled again each frame while
        /// a blend from it runs.
        /// </summary>
        private Action _base;
        private Action _from;
        /// <summary>
        /// Created once so that Sitting can tell the sitting base apart by delegate equality.
        /// </summary>
        private readonly Action _sitD;
        /// <summary>
        /// True when the blend starts from the frozen snapshot, false when it starts from _from
        /// sampled live.
        /// </summary>
        private bool _fromSnap;
        private float _fadeLen;
        private readonly List<Renderer> _skins = new List<Renderer>();
        /// <summary>
        /// Time.time when the current blend began, or -1 when none runs.
        /// </summary>
        private float _fadeAt = -1f;

        /// <summary>
        /// One started clip: Start is the clock time of clip time 0, Shown is when its fade-in
        /// began, In is the fade-in length, and Cut is when it was replaced, or -1 while it is
        /// current.
        /// </summary>
        private sealed class Slot
        {
            public SitClip Kind;
            public AnimationClip Clip;
            public float Start;
            public float Shown;
            public float In;
            public float Cut = -1f;
        }

        internal RavenSkeleton(Animator anim, bool munin)
        {
            _anim = anim;
            _go = anim.gameObject;
            _root = anim.transform;
            // Indexed by (int)SitClip; a slot is null when the controller lacks that clip.
            _clips = SitClips.Of(anim);

            List<Transform> bones = new List<Transform>();
            foreach (Transform t in anim.GetComponentsInChildren<Transform>(true))
            {
                if (t != _root) bones.Add(t);
            }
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

            // The rest pose is taken from the bird's template, bone by bone name.
            Dictionary<string, Transform> rest = new Dictionary<string, Transform>();
            Raven template = Shoulder.Template(munin);
            Animator restAnim = template != null && template.m_visual != null
                ? template.m_visual.GetComponentInChildren<Animator>(true) : null;
            if (restAnim != null)
            {
                foreach (Transform t in restAnim.GetComponentsInChildren<Transform>(true))
                {
                    // Only the first template transform with a given name is used; a bone with no
                    // match keeps _hasRest false.
                    if (t != restAnim.transform && !rest.ContainsKey(t.name)) rest.Add(t.name, t);
                }
            }
            for (int i = 0; i < n; i++)
            {
                Transform r;
                if (!rest.TryGetValue(_bones[i].name, out r)) continue;
                _hasRest[i] = true;
                _restRot[i] = r.localRotation;
                _restPos[i] = r.localPosition;
                // A template scale of length 0.001 or less is replaced by one, so Begin never
                // restores a collapsed bone to another collapsed scale.
                _restScale[i] = r.localScale.sqrMagnitude > 1e-06f ? r.localScale : Vector3.one;
            }

            // All skinned renderers, active or not, feed Visible.
            foreach (SkinnedMeshRenderer skin in anim.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                _skins.Add(skin);
            }

            AnimationClip idle = _clips[(int)SitClip.Idle];
            _idlePhase = idle != null ? UnityEngine.Random.value * idle.length : 0f;
            _sitD = SitBase;
            _base = _sitD;
        }

        internal bool For(Animator a)
        {
            return a == _anim;
        }

        internal bool Has(SitClip k)
        {
            return _clips[(int)k] != null;
        }

        internal float Length(SitClip k)
        {
            AnimationClip c = _clips[(int)k];
            return c != null ? c.length : 0f;
        }

        /// <summary>
        /// True if any skin is being rendered by some camera, and also when the model has no skins
        /// at all.
        /// </summary>
        internal bool Visible
        {
            get
            {
                foreach (Renderer r in _skins)
                {
                    if (r != null && r.isVisible) return true;
                }
                return _skins.Count == 0;
            }
        }

        // Takes the bones over from the animator; a bone squashed to nothing gets its
        // rest scale back.
        internal void Begin()
        {
            // Scales are repaired only when coming from inactive; a repeated Begin just keeps the
            // animator off.
            if (!Active)
            {
                for (int i = 0; i < _bones.Length; i++)
                {
                    Transform b = _bones[i];
                    if (b == null || !_hasRest[i]) continue;
                    if (b.localScale.sqrMagnitude < 1e-06f) b.localScale = _restScale[i];
                }
            }
            Active = true;
            if (_anim.enabled) _anim.enabled = false;
        }

        // How far the current blend has come, 0..1, or -1 when none runs.
        internal float FadeW
        {
            get
            {
                if (_fadeAt < 0f) return -1f;
                // The length is floored at 0.01 s so a zero fade cannot divide by zero; 0.3 s into
                // a 0.6 s fade gives 0.5.
                return Mathf.Clamp01((Time.time - _fadeAt) / Mathf.Max(0.01f, _fadeLen));
            }
        }

        internal bool Sitting
        {
            // Delegate equality: true while the base targets this instance's SitBase, which
            // includes after SetBase(null).
            get { return _base == _sitD; }
        }

        internal bool BaseIs(Action a)
        {
            return _base == a;
        }

        // Sets the base pose (null for sitting), blending from the present one over
        // `blend` seconds; the outer wing bones follow `unfold` seconds later each.
        internal void SetBase(Action sample, float blend, float unfold = 0f)
        {
            if (sample == null) sample = _sitD;
            // A blend still under way cannot be restarted from one source pose, so in that case,
            // or with no base or while inactive, the bones are frozen as they stand and the new
            // blend starts from that snapshot.
            bool midFade = _fadeAt >= 0f && FadeW < 1f;
            if (blend > 0f)
            {
                if (midFade || _base == null || !Active)
                {
                    Snap();
                    _from = null;
                    _fromSnap = true;
                }
                else
                {
                    // Otherwise the old base keeps being sampled each frame as the source, so a
                    // moving pose keeps moving while it fades out.
                    _from = _base;
                    _fromSnap = false;
                }
                _fadeAt = Time.time;
                _fadeLen = blend;
                Unfold(unfold);
            }
            else
            {
                // A blend of zero or less switches at once and cancels any running blend.
                _fadeAt = -1f;
                _from = null;
                _fromSnap = false;
            }
            _base = sample;
        }

        // Blends from the bones as they stand now into the base pose.
        internal void EaseFromNow(float seconds)
        {
            if (seconds <= 0f) return;
            Snap();
            _from = null;
            _fromSnap = true;
            _fadeAt = Time.time;
            _fadeLen = seconds;
            // Clears any wing delays left from an earlier blend.
            Unfold(0f);
        }

        // Lets a running blend end `seconds` from now.
        internal void Stretch(float seconds, float unfold)
        {
            if (_fadeAt < 0f) return;
            // Sets the total length so the blend ends `seconds` from now: 1 s into a blend with
            // seconds 0.5 gives 1.5, floored at 0.01.
            _fadeLen = Mathf.Max(0.01f, Time.time - _fadeAt + seconds);
            Unfold(unfold);
        }

        /// <summary>
        /// Bones whose lower-case name starts with wing2 wait d and those starting with wing3 wait
        /// 2d; every other bone, and every bone when d is 0 or less, waits none.
        /// </summary>
        private void Unfold(float d)
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform b = _bones[i];
                string name = b != null ? b.name.ToLowerInvariant() : "";
                if (d <= 0f) _delay[i] = 0f;
                else if (name.StartsWith("wing2")) _delay[i] = d;
                else if (name.StartsWith("wing3")) _delay[i] = d * 2f;
                else _delay[i] = 0f;
            }
        }

        private void Snap()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform b = _bones[i];
                if (b == null) continue;
                _snapRot[i] = b.localRotation;
                _snapPos[i] = b.localPosition;
            }
        }

        // Poses the bones for this frame; the root keeps its own transform.
        internal void Frame()
        {
            // Sampling clips onto the GameObject can write the root too; the values saved here are
            // put back at the end.
            Vector3 rootPos = _root.localPosition;
            Quaternion rootRot = _root.localRotation;
            Vector3 rootScale = _root.localScale;

            float w = FadeW;
            // A finished blend is cleared here, and this frame is posed from the base alone.
            if (w >= 1f)
            {
                _fadeAt = -1f;
                _from = null;
                _fromSnap = false;
                w = -1f;
            }

            // Each frame starts from rest, so bones that a clip does not key take rest values
            // rather than last frame's.
            Rest();
            if (w >= 0f)
            {
                // For a live source the old base is sampled and captured as the snapshot, then the
                // bones go back to rest before the new base is sampled.
                if (!_fromSnap)
                {
                    if (_from != null) _from();
                    Snap();
                    Rest();
                }
                if (_base != null) _base();
                float age = Time.time - _fadeAt;
                for (int i = 0; i < _bones.Length; i++)
                {
                    Transform b = _bones[i];
                    if (b == null) continue;
                    // Each bone starts after its delay and still ends with the others: a bone
                    // delayed 0.1 s in a 0.5 s blend at age 0.3 gets t = 0.2 / 0.4 = 0.5.
                    float t = Mathf.Clamp01((age - _delay[i]) / Mathf.Max(0.01f, _fadeLen - _delay[i]));
                    // Smoothstep eases both ends: t 0.25 gives 0.156 and t 0.5 gives 0.5.
                    float s = t * t * (3f - 2f * t);
                    b.localRotation = Quaternion.Slerp(_snapRot[i], b.localRotation, s);
                    b.localPosition = Vector3.Lerp(_snapPos[i], b.localPosition, s);
                }
            }
            else if (_base != null)
            {
                _base();
            }

            _root.localPosition = rootPos;
            _root.localRotation = rootRot;
            _root.localScale = rootScale;
        }

        private void Rest()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform b = _bones[i];
                if (b == null || !_hasRest[i]) continue;
                b.localRotation = _restRot[i];
                b.localPosition = _restPos[i];
            }
        }

        internal float Play(SitClip kind, float fadeIn)
        {
            return Play(kind, fadeIn, 0f);
        }

        // Starts a clip over the base pose, `age` seconds into it; the one playing
        // before fades out. Returns the clip's length, 0 when the model lacks it.
        internal float Play(SitClip kind, float fadeIn, float age)
        {
            AnimationClip clip = _clips[(int)kind];
            if (clip == null) return 0f;
            // A clip still visibly shown is marked cut now and becomes _prev to fade out; any
            // older _prev is dropped, and so is a current clip that has already faded out.
            if (_cur != null && Weight(_cur) > 0.01f)
            {
                _cur.Cut = _clock;
                _prev = _cur;
            }
            Slot slot = new Slot();
            slot.Kind = kind;
            slot.Clip = clip;
            // Backdating Start by age makes the clip play from that point; a negative age counts
            // as 0.
            slot.Start = _clock - Mathf.Max(0f, age);
            slot.Shown = _clock;
            slot.In = Mathf.Max(0.01f, fadeIn);
            _cur = slot;
            return clip.length;
        }

        internal bool Busy
        {
            get { return _cur != null && Weight(_cur) > 0.01f; }
        }

        internal string Now
        {
            get
            {
                if (_cur == null || !(Weight(_cur) > 0.01f)) return "Idle";
                return _cur.Kind.ToString();
            }
        }

        /// <summary>
        /// The product of the fade-in from Shown over In, a fade over the clip's last FadeOut
        /// seconds and, once cut, a fade over FadeOut from Cut; zero outside the clip. With FadeOut
        /// 0.45 and the fade-in done, 1.8 s into a 2 s clip gives smooth(0.444) ≈ 0.417.
        /// </summary>
        private float Weight(Slot s)
        {
            float t = _clock - s.Start;
            float len = s.Clip.length;
            if (t < 0f || t >= len) return 0f;
            float w = Smooth((_clock - s.Shown) / s.In) * Smooth((len - t) / SitSystem.FadeOut);
            if (s.Cut >= 0f) w *= 1f - Smooth((_clock - s.Cut) / SitSystem.FadeOut);
            return w;
        }

        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        internal void Step(float dt, float rate, bool pose)
        {
            _clock += dt * rate;
            // _prev is dropped only when it weighs nothing and its start lies behind the clock;
            // _cur is dropped once its clip has run out.
            if (_prev != null && Weight(_prev) <= 0f && _clock - _prev.Start > 0f) _prev = null;
            if (_cur != null && _clock - _cur.Start >= _cur.Clip.length) _cur = null;
            if (pose) Frame();
        }

        // The sitting base: the idle loop, with the clips on top mixed in by weight.
        private void SitBase()
        {
            float prevW = _prev != null ? Weight(_prev) : 0f;
            float curW = _cur != null ? Weight(_cur) : 0f;
            AnimationClip idle = _clips[(int)SitClip.Idle];
            // A clip fully faded in with nothing fading out replaces the idle outright, skipping
            // the mix.
            if (curW >= 0.999f && prevW <= 0f)
            {
                Sample(_cur);
                return;
            }
            // The idle is the bottom layer; clock plus phase wraps at its length.
            if (idle != null) idle.SampleAnimation(_go, Mathf.Repeat(_clock + _idlePhase, idle.length));
            if (prevW <= 0f && curW <= 0f) return;
            // The idle pose seeds the accumulator, the outgoing clip is blended in by its weight,
            // and then the current clip by its own, so the current clip wins where both are
            // strong.
            Capture();
            if (prevW > 0f)
            {
                Sample(_prev);
                Mix(prevW);
            }
            if (curW > 0f)
            {
                Sample(_cur);
                Mix(curW);
            }
            Write();
        }

        private void Sample(Slot s)
        {
            // Clamped so a clip sampled at or past its end holds its last frame.
            s.Clip.SampleAnimation(_go, Mathf.Clamp(_clock - s.Start, 0f, s.Clip.length));
        }

        private void Capture()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform b = _bones[i];
                if (b == null) continue;
                _accRot[i] = b.localRotation;
                _accPos[i] = b.localPosition;
            }
        }

        private void Mix(float w)
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform b = _bones[i];
                if (b == null) continue;
                _accRot[i] = Quaternion.Slerp(_accRot[i], b.localRotation, w);
                _accPos[i] = Vector3.Lerp(_accPos[i], b.localPosition, w);
            }
        }

        private void Write()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform b = _bones[i];
                if (b == null) continue;
                b.localRotation = _accRot[i];
                b.localPosition = _accPos[i];
            }
        }
    }
}
