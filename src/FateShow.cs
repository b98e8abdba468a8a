/*
 * Plays the light and particle visuals of one fate sequence on its own host object, driven by an
 * internal clock compared against FateRite's timing fields. At FlashAt a light, a burst, a sound
 * and a looping spark emitter appear at the player's hand. Over SparkSeconds the sparks then
 * travel in an arc to the bird. After that a feather swirl and a small burst appear at the bird, a
 * gold burst follows at AnswerAt when gold is set, and the host destroys itself 2.5 s after
 * AnswerAt. Make is the only entry point, used for both local and remote players, and every
 * created object is parented to the host, so one Destroy removes them all.
 */
using UnityEngine;

namespace WeldaVex;

internal class FateShow : MonoBehaviour
{
    internal static readonly Color Blue = new Color(0.45f, 0.65f, 1f);
    internal static readonly Color Red = new Color(1f, 0.3f, 0.25f);

    internal static readonly Color Gold = new Color(1f, 0.82f, 0.38f);

    private static readonly Color OdinGold = new Color(1f, 0.74f, 0.25f);

    private static readonly Color Pale = new Color(1f, 0.95f, 0.75f);

    private Player _p;
    private bool _munin;
    private bool _right;
    private bool _gold;
    private bool _odin;

    /// <summary>
    /// One-shot flags, because Update re-checks every stage each frame.
    /// </summary>
    private bool _flashed;
    private bool _swirled;
    private bool _goldDone;
    /// <summary>
    /// Seconds since the component was added, accumulated from deltaTime.
    /// </summary>
    private float _t;

    /// <summary>
    /// _bird and _spine are cached so the Spine1 search runs only when the bird's transform
    /// changes.
    /// </summary>
    private Transform _hand;
    private Transform _spine;
    private Transform _bird;
    private Light _light;
    private ParticleSystem _sparks;
    private Vector3 _sparkFrom;

    /// <summary>
    /// The odin flag swaps the whole palette: gold and pale instead of violet, blue and red.
    /// </summary>
    private Color Tint => _odin ? OdinGold : FateStoneLook.Violet;
    private Color DotA => _odin ? OdinGold : Blue;
    private Color DotB => _odin ? Pale : Red;

    /// <summary>
    /// The host is not returned. It runs and removes itself through Update.
    /// </summary>
    internal static void Make(Player p, bool munin, bool right, bool gold, bool odin)
    {
        if (p == null)
        {
            return;
        }
        GameObject host = new GameObject("RavenWatch_FateShow");
        FateShow show = host.AddComponent<FateShow>();
        show._p = p;
        show._munin = munin;
        show._right = right;
        show._gold = gold;
        show._odin = odin;

        // The hand bone is looked up once. If it is null, HandAt falls back to 1.4 above the
        // player's root.
        Animator anim = p.GetComponentInChildren<Animator>();
        show._hand = BodyClips.SkeletonBone(p, anim != null ? anim.transform : p.transform,
                                            right ? "RightHand" : "LeftHand");
    }

    private Vector3 HandAt => _hand != null ? _hand.position : _p.transform.position + Vector3.up * 1.4f;

    /// <summary>
    /// The model is re-queried on every call so the target follows a replaced bird. Fallbacks:
    /// Spine1 if found, else the bird root plus 0.08 up, else the player plus 1.6 up.
    /// </summary>
    private Vector3 RavenAt(out Transform bird)
    {
        GameObject model = Shoulder.ModelOf(_p, _munin);
        bird = model != null ? model.transform : null;

        if (bird != _bird)
        {
            _bird = bird;
            _spine = bird != null
                ? Utils.FindChild(bird, "Spine1", Utils.IterativeSearchType.DepthFirst)
                : null;
        }

        if (_spine != null)
        {
            return _spine.position;
        }
        return bird != null ? bird.position + Vector3.up * 0.08f : _p.transform.position + Vector3.up * 1.6f;
    }

    private void Update()
    {
        // If the player is gone, the whole host and its children are removed.
        if (_p == null)
        {
            Destroy(gameObject);
            return;
        }

        float dt = Time.deltaTime;
        _t += dt;

        if (!_flashed && _t >= FateRite.FlashAt)
        {
            Flash();
        }

        if (_light != null)
        {
            // Fades by 6 units per second from 3, so the light is dark about 0.5 s after the flash
            // while it keeps following the hand.
            _light.intensity = Mathf.MoveTowards(_light.intensity, 0f, dt * 6f);
            _light.transform.position = HandAt;
        }

        if (_sparks != null)
        {
            // f is the progress 0 to 1 over SparkSeconds, eased with smoothstep and lifted by
            // sin(f·π)·0.35. At f = 0.5, eased is 0.5 and the lift is its peak of 0.35. The target
            // is re-read every frame, so the sparks chase a moving bird.
            float f = Mathf.Clamp01((_t - FateRite.FlashAt) / FateRite.SparkSeconds);
            float eased = f * f * (3f - 2f * f);
            Vector3 rat = RavenAt(out _);
            GameObject spk = _sparks.gameObject;
            spk.transform.position = Vector3.Lerp(_sparkFrom, rat, eased)
                                   + Vector3.up * Mathf.Sin(f * Mathf.PI) * 0.35f;
            // At arrival only emission stops, and the sparks already alive finish their lifetime.
            if (f >= 1f && _sparks.isEmitting)
            {
                _sparks.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        // By default this is 0.9 + 0.6 = 1.5 s.
        if (!_swirled && _t >= FateRite.FlashAt + FateRite.SparkSeconds)
        {
            Swirl();
        }

        if (_gold && !_goldDone && _t >= FateRite.AnswerAt)
        {
            _goldDone = true;
            Transform at;
            Burst(RavenAt(out at), Gold, Gold, 50, 1.6f);
        }

        // By default the show lasts 3.6 + 2.5 = 6.1 s.
        if (_t > FateRite.AnswerAt + 2.5f)
        {
            Destroy(gameObject);
        }
    }

    private void Flash()
    {
        _flashed = true;

        Vector3 at = HandAt;

        GameObject lobj = new GameObject("light");
        // Parented without keeping the world pose, then moved to the hand in world space.
        lobj.transform.SetParent(transform, false);
        lobj.transform.position = at;
        _light = lobj.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = Tint;
        _light.range = 4f;
        _light.intensity = 3f;
        _light.shadows = LightShadows.None;

        Burst(at, DotA, DotB, 40, 1.2f);
        RavenFx.Play("sfx_offering", at, Quaternion.identity);

        // The arc start stays fixed at the flash point while the end follows the bird.
        _sparkFrom = at;
        // Null when the dot material is missing. Update then skips the trail.
        _sparks = Dots("sparks", at, true);
        if (_sparks != null)
        {
            ParticleSystem.EmissionModule em = _sparks.emission;
            em.rateOverTime = 90f;
            _sparks.Play();
        }
    }

    private void Swirl()
    {
        _swirled = true;

        Transform rat;
        Vector3 at = RavenAt(out rat);

        // Feathers.Make takes an offset local to the holder. The system is then reparented to the
        // host keeping its world pose, so it is removed with the host and does not ride on the
        // bird.
        Transform holder = rat != null ? rat : transform;
        ParticleSystem ps = Feathers.Make(holder, "RavenWatch_FateFeathers", holder.InverseTransformPoint(at));
        if (ps != null)
        {
            ps.transform.SetParent(transform, true);
            ParticleSystem.MainModule main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.duration = FateRite.SwirlSeconds;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(Tint, DotA, 0.35f),
                                                               Color.Lerp(Tint, DotB, 0.35f));
            main.maxParticles = 60;

            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = 0.22f;
            // The circle emitter is turned 90° about X to lie flat around the bird.
            sh.rotation = new Vector3(90f, 0f, 0f);

            ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
            v.enabled = true;
            // Local orbital Y of 5–7 spins the feathers around the vertical axis while y lifts
            // them. The other axes are set to zero ranges so all velocity curves share the
            // two-constant mode Unity requires.
            v.space = ParticleSystemSimulationSpace.Local;
            v.orbitalY = new ParticleSystem.MinMaxCurve(5f, 7f);
            v.y = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            v.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            v.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            v.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            v.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);

            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 35f;

            ps.Play();
        }

        Burst(at, Tint, Color.white, 20, 0.6f);
    }

    /// <summary>
    /// Each burst creates its own non-looping child system and emits once. A speed of 1.2 gives
    /// starting speeds from 0.48 to 1.2.
    /// </summary>
    private void Burst(Vector3 at, Color a, Color b, int count, float speed)
    {
        ParticleSystem ps = Dots("burst", at, false);
        if (ps == null)
        {
            return;
        }
        ParticleSystem.MainModule m = ps.main;
        m.startColor = new ParticleSystem.MinMaxGradient(a, b);
        m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
        ps.Emit(count);
    }

    /// <summary>
    /// Returns null when the dot material is missing, and every caller checks for that. The new
    /// system is stopped and cleared at once and given zero emission, so particles come only from
    /// Emit or a later rate change.
    /// </summary>
    private ParticleSystem Dots(string name, Vector3 at, bool trail)
    {
        Material mat = RavenAura.Dot();
        if (mat == null)
        {
            return null;
        }

        GameObject obj = new GameObject(name);
        obj.transform.SetParent(transform, false);
        obj.transform.position = at;

        ParticleSystem ps = obj.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = trail;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.15f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
        main.startColor = new ParticleSystem.MinMaxGradient(DotA, DotB);
        main.maxParticles = 150;

        ParticleSystem.EmissionModule em = ps.emission;
        em.rateOverTime = 0f;

        ParticleSystem.ShapeModule sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Sphere;
        sh.radius = 0.04f;

        // Each dot fades from white to the tint while its alpha falls from 1 to 0 over its
        // lifetime.
        Gradient fade = new Gradient();
        fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Tint, 1f) },
                     new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        col.color = new ParticleSystem.MinMaxGradient(fade);

        // Adding a ParticleSystem also adds this renderer, so it is never missing here.
        ParticleSystemRenderer r = obj.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        return ps;
    }
}
