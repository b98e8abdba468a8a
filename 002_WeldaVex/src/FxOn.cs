/*
 * Keeps a particle effect pinned to a bone on a raven and rescales its output on demand. Init
 * caches each child particle system's baseline rates, lifetime, speed, cap and burst counts, and
 * Tune always scales from those baselines, so repeated tuning never compounds. LateUpdate follows
 * the bone every frame, mirrors the bone's active state, optionally pauses emission while the
 * raven sits or hovers, and calls Off once the raven or bone is gone.
 */
using UnityEngine;

namespace WeldaVex;

internal sealed class FxOn : MonoBehaviour
{
    internal static readonly System.Collections.Generic.List<FxOn> All = new System.Collections.Generic.List<FxOn>();
    private bool _emitting = true;
    private void Awake() { All.Add(this); }
    private void OnDestroy() { All.Remove(this); }
    internal float Scale = 1f;
    private float _size = 1f;
    private string _shape = "";

    internal GameObject Raven;
    internal Transform Bone;
    internal GameObject Body;
    internal bool Live;
    internal bool OnlyFlying;
    internal bool Worn;
    internal Quaternion Rot;
    internal int Layer;
    private Vector3 _at;
    private bool _trail;
    private ParticleSystem[] _ps;
    private float[] _rate, _dist, _life, _speedK;
    private int[] _max;
    private short[][] _burst;
    private WsFx _tint;

    internal string Shape => _shape;

    /// <summary>
    /// Layer must be set before this call, because every child transform is moved onto it here.
    /// Tune relies on the arrays that are filled here.
    /// </summary>
    internal void Init(Transform body)
    {
        _ps = body.GetComponentsInChildren<ParticleSystem>(true);
        int n = _ps.Length;
        _rate = new float[n];
        _dist = new float[n];
        _life = new float[n];
        _speedK = new float[n];
        _max = new int[n];
        _burst = new short[n][];
        for (int i = 0; i < n; i++)
        {
            var main = _ps[i].main;
            var em = _ps[i].emission;
            _rate[i] = em.rateOverTimeMultiplier;
            _dist[i] = em.rateOverDistanceMultiplier;
            _life[i] = main.startLifetimeMultiplier;
            _speedK[i] = main.simulationSpeed;
            _max[i] = main.maxParticles;
            var raw = new ParticleSystem.Burst[em.burstCount];
            em.GetBursts(raw);
            _burst[i] = new short[raw.Length];
            for (int j = 0; j < raw.Length; j++) _burst[i][j] = (short)Mathf.Clamp((int)raw[j].maxCount, 0, short.MaxValue);
        }
        _tint = body.gameObject.AddComponent<WsFx>();
        foreach (Transform t in body.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
    }

    internal void Tune(RavenFxDef d, bool first)
    {
        _at = d.At;
        _size = Mathf.Max(0.01f, d.Size);
        _trail = d.Trail;
        _shape = d.Shape();
        for (int i = 0; i < _ps.Length; i++)
        {
            var ps = _ps[i];
            if (ps == null) continue;
            var main = ps.main;
            var em = ps.emission;
            if (first)
            {
                if (!main.loop) { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); main.loop = true; }
                if (_trail) main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            float mul = Mathf.Max(0f, d.Amount);
            if (_trail)
            {
                // Trails emit mostly by distance. A time rate of 10, no distance rate and Amount 2
                // give space = max(3, 5) = 5, so 10 particles per unit moved and a time rate of 10
                // × 2 × 0.15 = 3.
                float space = _dist[i] > 0f ? _dist[i] : Mathf.Max(3f, _rate[i] * 0.5f);
                em.rateOverDistanceMultiplier = space * mul;
                em.rateOverTimeMultiplier = _rate[i] * mul * 0.15f;
            }
            else
            {
                em.rateOverTimeMultiplier = _rate[i] * mul;
                em.rateOverDistanceMultiplier = _dist[i] * mul;
            }
            if (_burst[i].Length > 0)
            {
                var b = new ParticleSystem.Burst[_burst[i].Length];
                em.GetBursts(b);
                for (int k = 0; k < b.Length; k++)
                {
                    // A positive Amount keeps every burst at one particle or more. A burst of 3 at
                    // Amount 0.1 rounds to 0 and is raised to 1, while Amount 0 gives 0.
                    short n = (short)Mathf.Max(mul > 0f ? 1 : 0, Mathf.RoundToInt(_burst[i][k] * mul));
                    b[k].minCount = n;
                    b[k].maxCount = n;
                }
                em.SetBursts(b);
            }
            main.startLifetimeMultiplier = _life[i] * Mathf.Max(0.05f, d.Life);
            main.simulationSpeed = _speedK[i] * Mathf.Max(0.05f, d.Speed);
            // The cap only grows. A cap of 100 with Amount 2 and Life 1.5 becomes 300, while
            // Amount 0.5 with Life 1 leaves it at 100.
            main.maxParticles = Mathf.Max(_max[i], Mathf.CeilToInt(_max[i] * Mathf.Max(1f, mul * d.Life)));
            if (first && !ps.isPlaying) ps.Play(false);
        }
        if (_tint != null) _tint.Recolor(d.Tinted, d.Tint);
    }

    internal void Again()
    {
        foreach (ParticleSystem ps in _ps)
            if (ps != null) { ps.Clear(true); ps.Play(true); }
    }

    internal void Off()
    {
        Raven = null;
        Bone = null;
        Live = false;
        foreach (ParticleSystem ps in _ps)
            if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        foreach (Light l in GetComponentsInChildren<Light>(true)) l.enabled = false;
        // Emission was stopped without clearing, so trails get three seconds for their particles
        // to fade before the object goes.
        Destroy(gameObject, _trail ? 3f : 0f);
    }

    internal void LateUpdate()
    {
        // Off clears Raven and Live, so after it this branch just returns each frame until the
        // delayed destroy.
        if (Raven == null) { if (Live) Off(); return; }
        if (Bone == null) { Off(); return; }
        if (OnlyFlying)
        {
            var a = AnimDirector.Of(Raven);
            bool ok = a != RavenAct.Sit && a != RavenAct.Hover;
            // Emission modules are written only when the sit/hover state flips, not every frame.
            if (ok != _emitting)
            {
                _emitting = ok;
                foreach (ParticleSystem ps in _ps)
                    if (ps != null) { var em = ps.emission; em.enabled = ok; }
            }
        }
        bool on = Bone.gameObject.activeInHierarchy;
        if (Body.activeSelf != on) Body.SetActive(on);
        // A bone x scale of 2 with Scale 1 gives k = 2, which doubles both the offset and the
        // effect's local scale.
        float k = Mathf.Abs(Bone.lossyScale.x) / Mathf.Max(0.0001f, Scale);
        Quaternion fit = Bone.rotation * Quaternion.Inverse(Rot);
        transform.position = Bone.position + fit * (_at * k);
        transform.rotation = fit;
        transform.localScale = Vector3.one * (k * _size);
    }
}
