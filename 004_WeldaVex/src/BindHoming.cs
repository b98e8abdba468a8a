/*
 * `BindHoming` moves its object along a quadratic Bézier from `From` to 1.1 above `To`. Each frame
 * it rebuilds the curve from the target's current position, then stops its emitters and destroys
 * itself after a fade. `BindBolt` builds two world-space line renderers in `Start`, a wide glow
 * and a thin white core. `Update` re-jags both along `Pts` twenty times a second and fades them
 * linearly until `Life` runs out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // The spell arriving, along a curve that crests above the midpoint.
    internal sealed class BindHoming : MonoBehaviour
    {
        internal BindFx.Style Style;
        internal Vector3 From;
        internal Transform To;
        internal float Life = 0.45f;

        float _t;
        bool _done;

        void Update()
        {
            if (_done) return;
            _t += Time.deltaTime;
            float u = Mathf.Clamp01(_t / Life);
            // The end is re-read every frame, so the arc tracks a moving target. If `To` is null,
            // the end is `From` and the path loops up and back.
            Vector3 end = To != null ? To.position + Vector3.up * 1.1f : From;

            Vector3 crest = Vector3.Lerp(From, end, 0.5f) + Vector3.up * 0.8f;
            // Nested lerps give a quadratic Bézier. At u = 0.5 the position is the midpoint plus
            // 0.4 up, half the crest offset.
            transform.position = Vector3.Lerp(Vector3.Lerp(From, crest, u), Vector3.Lerp(crest, end, u), u);
            if (u < 1f) return;

            // Set before the destroy is scheduled, so later frames neither move the object nor
            // schedule it again.
            _done = true;
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            Destroy(gameObject, 1.6f);
        }
    }

    // A jagged bolt along Pts, a glow line with a white core, fading out over its life.
    internal sealed class BindBolt : MonoBehaviour
    {
        internal Vector3[] Pts;
        internal Color Color = Color.white;
        internal float Life = 0.35f;

        LineRenderer _glow, _core;
        readonly List<Vector3> _line = new List<Vector3>();
        float _t, _next;

        void Start()
        {
            _glow = Line(gameObject, 0.16f);
            var core = new GameObject("core");
            core.transform.SetParent(transform, false);
            _core = Line(core, 0.05f);
        }

        static LineRenderer Line(GameObject g, float width)
        {
            var lr = g.AddComponent<LineRenderer>();
            lr.sharedMaterial = FxLib.Glow(false);
            lr.useWorldSpace = true;
            lr.widthMultiplier = width;
            lr.textureMode = LineTextureMode.Stretch;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        void Update()
        {
            // Fewer than two points cannot form a line, so the bolt removes itself.
            if (Pts == null || Pts.Length < 2 || _glow == null) { Destroy(gameObject); return; }
            _t += Time.deltaTime;
            if (_t >= Life) { Destroy(gameObject); return; }

            // The jag is rebuilt at 20Hz.
            if (_t >= _next) { _next = _t + 0.05f; Build(); }

            // Linear fade: with Life 0.35, at t = 0.175 both lines are at alpha 0.5.
            float a = 1f - _t / Life;
            var glowC = new Color(Color.r, Color.g, Color.b, a);
            var coreC = new Color(1f, 1f, 1f, a);
            _glow.startColor = _glow.endColor = glowC;
            _core.startColor = _core.endColor = coreC;
        }

        void Build()
        {
            _line.Clear();
            for (int i = 0; i + 1 < Pts.Length; i++)
            {
                Vector3 a = Pts[i], b = Pts[i + 1];
                // About one step per 0.6 m, clamped to 3..30. A 3 m segment gets 5 steps; a 0.5 m
                // segment gets 3.
                int steps = Mathf.Clamp(Mathf.RoundToInt(Vector3.Distance(a, b) / 0.6f), 3, 30);
                for (int s = 0; s < steps; s++)
                {
                    // s stops at steps - 1, so a segment's end point is added as the next
                    // segment's start, or after the loop for the last one.
                    Vector3 p = Vector3.Lerp(a, b, s / (float)steps);
                    // No wander on the first point of each segment.
                    if (s > 0) p += UnityEngine.Random.insideUnitSphere * 0.35f;
                    _line.Add(p);
                }
            }
            // The final point is added without jitter, so the bolt ends exactly on the last entry
            // of `Pts`.
            _line.Add(Pts[Pts.Length - 1]);

            // Both lines get the same points, so the core stays centred in the glow.
            _glow.positionCount = _core.positionCount = _line.Count;
            for (int i = 0; i < _line.Count; i++)
            {
                _glow.SetPosition(i, _line[i]);
                _core.SetPosition(i, _line[i]);
            }
        }
    }
}
