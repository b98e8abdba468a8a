using UnityEngine;

namespace WeldaVex
{
    // Blends from one flight template to another over a short time.
    internal sealed class TemplateMix
    {
        // The template in use now, or most recently if none now. Null means none.
        internal FlightTemplate From;
        /// <summary>
        /// Target being blended toward. W runs from 0 at From to 1 at To.
        /// </summary>
        internal FlightTemplate To;
        // What the player most recently asked for. Null is valid, it means none.
        private FlightTemplate _pending;
        /// <summary>
        /// Separate flag because a pending null is a real request for no template.
        /// </summary>
        private bool _hasPending;
        private float _pendingAge;
        /// <summary>
        /// Blend weight in 0..1. 1 means To is fully shown and no blend is running.
        /// </summary>
        internal float W = 1f;

        internal bool Active { get { return From != null || To != null || _hasPending; } }
        internal bool Waiting { get { return _hasPending; } }
        // Been waiting past the grace period.
        internal bool Due { get { return _hasPending && _pendingAge > 1f; } }
        /// <summary>
        /// A pending request wins over the current target, so callers see the latest wish.
        /// </summary>
        internal FlightTemplate Wanted { get { return _hasPending ? _pending : To; } }

        internal void Request(FlightTemplate t)
        {
            // Asking for what is already showing adds nothing.
            if (_hasPending ? t == _pending : t == To) return;
            // Each new request restarts the wait, so quick repeated changes keep pushing the
            // commit back.
            _pending = t; _hasPending = true; _pendingAge = 0f;
        }

        // Past the midpoint the current target becomes the new starting point.
        internal void Commit()
        {
            if (!_hasPending) return;
            // Below half the blend From still dominates, so it stays the start and the half-shown
            // To is dropped. At W 0.7 the start becomes To.
            From = W >= 0.5f ? To : From;
            To = _pending; W = 0f; _hasPending = false;
            // New template matches old. Nothing to move.
            if (From == To) W = 1f;
        }

        internal void Clear()
        {
            From = To = _pending = null; _hasPending = false; W = 1f;
        }

        internal void Tick(float dt)
        {
            if (_hasPending) _pendingAge += dt;
            // The floor of 0.05 s keeps a zero or negative BlendSeconds from dividing by zero.
            // With 0.5 s and dt 0.1, W rises by 0.2 per tick.
            if (W < 1f) W = Mathf.Min(1f, W + dt / Mathf.Max(0.05f, FlightTemplates.BlendSeconds));
        }

        // Smoothstep ease: 0.5 midway, flat at both ends.
        private float E { get { return W * W * (3f - 2f * W); } }

        internal Vector3 PoseAt(float x, int bone)
        {
            // A missing template or one with pose off blends from or to a zero offset.
            var a = From != null && From.UsePose ? From.At(x, bone) : Vector3.zero;
            var b = To != null && To.UsePose ? To.At(x, bone) : Vector3.zero;
            return Vector3.Lerp(a, b, E);
        }

        private float Mix(float from, float to, bool fromOn, bool toOn, float plain)
        {
            return Mathf.Lerp(From != null && fromOn ? from : plain,
                              To != null && toOn ? to : plain, E);
        }

        // A template with motion off contributes the plain value instead of its own.
        internal float Speed { get { return Mix(From != null ? From.Speed : 1f, To != null ? To.Speed : 1f,
            From != null && From.UseMotion, To != null && To.UseMotion, 1f); } }
        internal float Turn { get { return Mix(From != null ? From.Turn : 1f, To != null ? To.Turn : 1f,
            From != null && From.UseMotion, To != null && To.UseMotion, 1f); } }
        internal float Bank { get { return Mix(From != null ? From.Bank : 1f, To != null ? To.Bank : 1f,
            From != null && From.UseMotion, To != null && To.UseMotion, 1f); } }
        internal float Glide { get { return Mix(From != null ? From.Glide : 1f, To != null ? To.Glide : 1f,
            From != null && From.UseMotion, To != null && To.UseMotion, 1f); } }
        internal float Beat { get { return Mix(From != null ? From.Beat : 1f, To != null ? To.Beat : 1f,
            From != null && From.UseMotion, To != null && To.UseMotion, 1f); } }
        /// <summary>
        /// Wave rests at 0, not 1, so a template without motion adds no wave.
        /// </summary>
        internal float Wave { get { return Mix(From != null ? From.Wave : 0f, To != null ? To.Wave : 0f,
            From != null && From.UseMotion, To != null && To.UseMotion, 0f); } }
        /// <summary>
        /// Rests at 0.5 Hz, so blending to no template does not pull the frequency to zero.
        /// </summary>
        internal float WaveHz { get { return Mix(From != null ? From.WaveHz : .5f, To != null ? To.WaveHz : .5f,
            From != null && From.UseMotion, To != null && To.UseMotion, 0.5f); } }

        internal string Describe()
        {
            // Shows the target, the blend percent while it runs, and any pending target after the
            // arrow.
            return (To != null ? To.Name : "без шаблону") +
                   (W < 1f ? " (перехід " + Mathf.RoundToInt(W * 100f) + "%)" : "") +
                   (_hasPending ? " → " + (_pending != null ? _pending.Name : "без шаблону") : "");
        }
    }
}
