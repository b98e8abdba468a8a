using UnityEngine;

namespace WeldaVex;

// The bound target's shell and its halo trail him like a held thing:
// easing behind when he moves or turns, by at most a set gap and angle,
// with a soft limit so there is no overshoot. Standing still it bobs a
// little and, where asked, breathes.

internal sealed class BindSway : MonoBehaviour
{
    // a slow drift it notices, a step it pulls back from
    private const float LagTime = 0.14f;
    /// <summary>
    /// The largest trailing gap in metres at weight 1; at weight 0.5 it is 0.11.
    /// </summary>
    private const float LagMax = 0.22f;
    private const float TurnTime = 0.2f;
    /// <summary>
    /// The largest trailing angle in degrees at weight 1.
    /// </summary>
    private const float TurnMax = 28f;

    private const float Bob = 0.025f;
    private const float Breath = 0.035f;

    private float _weight;                 // how far it trails
    private float _breathe;                // the shell gives, the footprint does not
    private Vector3 _base;
    private Vector3 _scale;
    private Vector3 _pos;
    private Vector3 _vel;
    private Vector3 _was;
    private float _yaw;
    private float _yawVel;
    private float _pace;                   // how far and fast he has been covering ground
    private float _phase;
    private bool _ready;

    // how far he has been going, 0 standing still to 1 at a run
    internal float Pace => _pace;

    /// <summary>
    /// The root's local position and scale at this moment become the rest pose everything is
    /// measured from.
    /// </summary>
    internal static BindSway On(Transform t, float weight, float breathe)
    {
        BindSway s = t.gameObject.AddComponent<BindSway>();
        s._weight = weight;
        s._breathe = breathe;
        s._base = t.localPosition;
        s._scale = t.localScale;
        // A random phase, so several shells in view do not bob in step.
        s._phase = Random.value * 10;
        return s;
    }

    // a soft limit, approaching max
    private static float Soft(float x, float max)
    {
        // Near x for small x and never reaching max; with max 0.22 a raw gap of 0.22 becomes about
        // 0.139.
        return max * (1 - Mathf.Exp(-x / max));
    }

    private void LateUpdate()
    {
        Transform parent = transform.parent;
        float dt = Time.deltaTime;
        if (parent == null || dt <= 0) return;

        // where this shell belongs, now, and which way he is facing
        Vector3 target = parent.TransformPoint(_base);
        float yaw = parent.eulerAngles.y;

        // the first frame, and a reborn or teleported body, settle on the
        // spot rather than being pulled across the world
        if (!_ready || (target - _was).sqrMagnitude > 25f)
        {
            _ready = true;
            _pos = target;
            _vel = Vector3.zero;
            _yaw = yaw;
            _yawVel = 0;
            _pace = 0;
        }

        // 0 standing still, 1 at a run
        Vector3 g = target - _was;
        g.y = 0;
        _was = target;
        // Ground speed in metres a second, over 5, mapped through 1 - e^-x, so 5 m/s gives about
        // 0.63; the result is eased at a rate of 4 per second so one frame's jump does not
        // flicker.
        _pace = Mathf.Lerp(_pace, 1 - Mathf.Exp(-g.magnitude / dt / 5f), 1 - Mathf.Exp(-dt * 4f));

        // position: chase the body, then soften the gap that opened
        _pos = Vector3.SmoothDamp(_pos, target, ref _vel, LagTime, float.PositiveInfinity, dt);
        Vector3 off = _pos - target;
        float gap = off.magnitude;
        float limit = LagMax * _weight;
        // With zero weight the limit is zero and the shell sits exactly on target.
        if (gap > 0.0001f && limit > 0)
        {
            off *= Soft(gap, limit) / gap;
            _pos = target + off;
        }
        else
        {
            off = Vector3.zero;
        }

        // facing, the same way, a different limit
        _yaw = Mathf.SmoothDampAngle(_yaw, yaw, ref _yawVel, TurnTime, float.PositiveInfinity, dt);
        float turn = Mathf.DeltaAngle(yaw, _yaw);
        float slew = TurnMax * _weight;
        if (slew > 0)
        {
            // The sign is kept so the soft limit applies the same on either side of a turn.
            turn = Mathf.Sign(turn) * Soft(Mathf.Abs(turn), slew);
            _yaw = yaw + turn;
        }
        else
        {
            turn = 0;
        }

        // the roll shrinks as he covers ground, gone at a run
        float t = Time.time + _phase;
        float still = 1 - _pace;
        Vector3 roll = new Vector3(
            Mathf.PerlinNoise(t * 0.3f, 0.5f) - 0.5f,
            Mathf.Sin(t * 2.6f) * 0.5f,
            Mathf.PerlinNoise(0.5f, t * 0.3f) - 0.5f) * (0.05f * _weight * still);

        // written last thing before the draw, after the animation
        transform.position = target + off + roll;
        transform.rotation = Quaternion.AngleAxis(turn, Vector3.up) * parent.rotation;

        // Scale is written only when breathing, so a non-breathing root keeps whatever scale it
        // has.
        if (_breathe > 0) transform.localScale = _scale * (1 + Mathf.Sin(t * 1.9f) * Breath * _breathe);
    }
}

// a particle system whose bone can be found belongs in the bone's own frame:
// so it goes under the shell's root, which rides him, with the bone's point
// redone once a frame for where the arm is
internal sealed class BindFollow : MonoBehaviour
{
    internal Transform Bone;
    internal Vector3 Local;

    private void LateUpdate()
    {
        if (Bone != null)
        {
            transform.position = Bone.TransformPoint(Local);
        }
    }
}

// a brief light that fades out and removes itself

internal sealed class BindFlash : MonoBehaviour
{
    internal Light L;
    internal float Life = 0.4f;
    internal float Peak;
    /// <summary>
    /// Shared by every flash; Awake and OnDestroy keep it equal to the flashes alive.
    /// </summary>
    internal static int Alive;     // the flashes in the world, whoever they are for
    private float _t;

    private void Awake() { Alive++; }
    private void OnDestroy() { Alive--; }

    private void Update()
    {
        _t += Time.deltaTime;
        if (L != null)
        {
            // A linear fade from Peak to zero over Life seconds.
            L.intensity = Peak * Mathf.Clamp01(1 - _t / Life);
        }
        if (_t >= Life)
        {
            Destroy(gameObject);
        }
    }
}

// a spark that arcs to the thing it was sent at: to the target's chest
// while it is there, or to where it was last seen

internal sealed class BindHoming : MonoBehaviour
{
    internal float Life = 0.45f;
    internal Vector3 From;
    internal Transform To;
    private float _t;
    private bool _done;
    private bool _seen;
    private Vector3 _end;
    private void Update()
    {
        if (_done)
        {
            return;
        }
        _t += Time.deltaTime;
        float s = Mathf.Clamp01(_t / Life);
        // it ends where the thing was last seen, so a creature going down does
        // not swallow what is left of the spark
        if (To != null)
        {
            // 1.1 metres up stands in for the chest.
            _end = To.position + Vector3.up * 1.1f;
            _seen = true;
        }
        // Never seen, the arc returns to its own start.
        Vector3 to = _seen ? _end : From;
        Vector3 mid = Vector3.Lerp(From, to, 0.5f) + Vector3.up * 0.8f;
        Vector3 a = Vector3.Lerp(From, mid, s);
        Vector3 b = Vector3.Lerp(mid, to, s);
        // Lerp of lerps is a quadratic Bezier through a point 0.8 above the midpoint, so the spark
        // arcs rather than flying straight.
        transform.position = Vector3.Lerp(a, b, s);
        if (s < 1)
        {
            return;
        }
        // arrived: the particles go out rather than being cut off
        _done = true;
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        // The same 1.6 seconds as Off gives the cleared systems before the object goes.
        Destroy(gameObject, 1.6f);
    }
}

// ---- a ragged bolt along Pts that crackles and fades out ----

internal sealed class BindBolt : MonoBehaviour
{
    internal Vector3[] Pts;
    internal Color Color = Color.white;
    internal float Life = 0.35f;
    private readonly System.Collections.Generic.List<Vector3> _line = new System.Collections.Generic.List<Vector3>();
    private float _t;
    private float _next = 0;   // the jitter is redrawn on a fixed beat
    private LineRenderer _glow;
    private LineRenderer _core;
    private void Start()
    {
        _glow = Line(gameObject, 0.16f);
        GameObject core = new("core");
        core.transform.SetParent(transform, false);
        _core = Line(core, 0.05f);
    }

    // the glow and core are the same trail at two thicknesses
    private static LineRenderer Line(GameObject g, float width)
    {
        LineRenderer lr = g.AddComponent<LineRenderer>();
        lr.sharedMaterial = FxLib.Glow(false);
        lr.useWorldSpace = true;
        lr.widthMultiplier = width;
        lr.textureMode = LineTextureMode.Stretch;
        lr.numCapVertices = 2;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        return lr;
    }

    private void Update()
    {
        // Also ends a bolt with no points, one point, or whose lines were not made.
        if (Pts == null || Pts.Length < 2 || _glow == null)
        {
            Destroy(gameObject);
            return;
        }
        _t += Time.deltaTime;
        if (_t >= Life)
        {
            Destroy(gameObject);
            return;
        }

        // the geometry is rebuilt a few times a second and faded along with
        // the colour, so the bolt reads as crackle
        if (_t >= _next)
        {
            _next = _t + 0.05f;
            Build();
        }
        float a = 1 - _t / Life;
        Color tint = new(Color.r, Color.g, Color.b, a);
        Color hot = new(1, 1, 1, a);
        _glow.startColor = _glow.endColor = tint;
        _core.startColor = _core.endColor = hot;
    }

    private void Build()
    {
        // dense on each segment so it reads as a bolt, one jitter for both layers
        _line.Clear();
        for (int s = 0; s + 1 < Pts.Length; s++)
        {
            Vector3 a = Pts[s];
            Vector3 b = Pts[s + 1];
            // One point per 0.6 metres, at least 3 and at most 30 per segment; a 3 metre segment
            // gives 5.
            int n = Mathf.Clamp(Mathf.RoundToInt(Vector3.Distance(a, b) / 0.6f), 3, 30);
            for (int i = 0; i < n; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / (float)n);
                if (i > 0)
                {
                    p += Random.insideUnitSphere * 0.35f;   // the ends stay put
                }
                _line.Add(p);
            }
        }
        // The loop stops before each segment's end, so only the last point is added here, exactly.
        _line.Add(Pts[Pts.Length - 1]);
        _glow.positionCount = _core.positionCount = _line.Count;
        for (int i = 0; i < _line.Count; i++)
        {
            _glow.SetPosition(i, _line[i]);
            _core.SetPosition(i, _line[i]);
        }
    }
}
