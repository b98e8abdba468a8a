/*
 * Keeps up to five brief particle effects on a player, one per index: 0 shield, 1 healing, 2
 * smoke, 3 thirst, 4 rush. On builds an index's effect root under the player the first time and
 * otherwise only pushes back its deadline. Update turns off any effect whose deadline has passed,
 * and Off clears its particles and destroys the root shortly after. The shield keeps extra state
 * (_shell, _shellDots, _sway) that Update reads each frame: it scales emission from ShieldFrac and
 * recent hits, and widens the shell with the sway's pace.
 */
using UnityEngine;

namespace WeldaVex;

// What the brief effect does, with its owner in frame.
//
// Shield wraps him; healing rises off him; smoke drifts up; thirst drips
// from a hand, with haze along it; a rush trails feathers behind and sheds
// them as he runs.

internal sealed class BindAura : MonoBehaviour
{
    /// <summary>
    /// the player the effects ride on; On does nothing while this is null, and Make parents every
    /// root to its transform
    /// </summary>
    internal Player Who;
    /// <summary>
    /// one root per effect index, null while that effect is not showing; OnDestroy cleans up only
    /// what is listed here
    /// </summary>
    private readonly GameObject[] _on = new GameObject[5];
    /// <summary>
    /// the Time.time deadline for each index; Off sets it to zero
    /// </summary>
    private readonly float[] _until = new float[5];
    /// <summary>
    /// shield-only handles, set while building the shield, read by Update and Struck, and dropped
    /// by Off(0)
    /// </summary>
    private ParticleSystem _shell;
    private ParticleSystem _shellDots;
    private BindSway _sway;
    /// <summary>
    /// when Struck last ran; for 0.25 s afterwards Update lifts the shell's emission
    /// </summary>
    private float _struck;
    /// <summary>
    /// the last emission scale written; -1 never matches a computed scale (0.35 to 1, or 1.6), so
    /// the first frame always writes
    /// </summary>
    private float _k = -1;
    /// <summary>
    /// the last rounded pace written; the rounded pace is never negative, so -1 forces the first
    /// write
    /// </summary>
    private float _spread = -1;

    // the folds pull back as the mark wears toward its end
    internal float ShieldFrac = 1;

    /// <summary>
    /// Out-of-range indices are ignored. A repeat call while the effect shows only extends it, so
    /// On(2, 3) at t = 10 keeps the smoke until 13.5 without rebuilding it.
    /// </summary>
    internal void On(int i, float seconds)
    {
        if (i < 0 || i >= 5 || Who == null)
        {
            return;
        }
        _until[i] = Time.time + seconds + 0.5f;   // the effect's end runs it out
        if (_on[i] != null)
        {
            return;
        }
        // if Make throws, the slot stays null, so Update never expires it and a later On tries to
        // build it again
        try
        {
            _on[i] = Make(i);
        }
        catch (System.Exception e)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Bind state fx " + BindFx.StateIds[i] + ": " + e.Message);
        }
    }

    /// <summary>
    /// Out-of-range indices are ignored. Off also runs on an empty slot, so the deadline and shield
    /// state reset either way. Clearing _k and _spread lets a rebuilt shield get its rates written
    /// afresh.
    /// </summary>
    internal void Off(int i)
    {
        if (i < 0 || i >= 5)
        {
            return;
        }
        _until[i] = 0;
        GameObject g = _on[i];
        _on[i] = null;
        if (i == 0)
        {
            _shell = null;
            _shellDots = null;
            _sway = null;
            ShieldFrac = 1;
            _k = -1;
            _spread = -1;
        }
        if (g == null)
        {
            return;
        }
        // inactive children are included, and their live particles vanish at once rather than
        // finishing their lives
        foreach (ParticleSystem ps in g.GetComponentsInChildren<ParticleSystem>(true))
        {
            ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        Object.Destroy(g, 1.6f);   // past a motes' life
    }

    /// <summary>
    /// a hit bursts 10 runes on the shell straight away; with no shell only the time is kept, which
    /// Update reads only while a shell exists
    /// </summary>
    internal void Struck()
    {
        _struck = Time.time;
        if (_shell != null)
        {
            _shell.Emit(10);
        }
    }

    private void Update()
    {
        // expiry runs first, so a shield that ends this frame has already cleared _shell and skips
        // the tuning below
        for (int i = 0; i < 5; i++)
        {
            if (_on[i] != null && Time.time > _until[i])
            {
                Off(i);
            }
        }
        if (_shell != null)
        {
            // ShieldFrac maps to a scale of 0.35 to 1, rounded to steps of 0.05 so emission is
            // only rewritten on a real change. For example, 0.5 gives 0.675, times 20 is 13.5,
            // which Mathf.Round takes to 14, so the scale is 0.7: 11.2 runes and 21 sparks a
            // second.
            float s = Mathf.Round((Mathf.Clamp01(ShieldFrac) * 0.65f + 0.35f) * 20) / 20;
            // a recent hit overrides the scale with 1.6, above any normal value, giving 25.6 runes
            // and 48 sparks a second
            if (Time.time - _struck < 0.25f) s = 1.6f;
            if (s != _k)
            {
                _k = s;
                ParticleSystem.EmissionModule e = _shell.emission;
                e.rateOverTime = 16f * s;
                if (_shellDots != null)
                {
                    ParticleSystem.EmissionModule e2 = _shellDots.emission;
                    e2.rateOverTime = 30f * s;
                }
            }

            // pace in tenths, or 0 without a sway; the modules are only touched when the tenth
            // changes
            float p = _sway != null ? Mathf.Round(_sway.Pace * 10) / 10 : 0;
            if (p != _spread)
            {
                _spread = p;
                Spread(_shell, p, 0.4f);
                if (_shellDots != null) Spread(_shellDots, p, 0.55f);
            }
        }
    }

    // faster pace is a wider, slightly looser shell
    private static void Spread(ParticleSystem ps, float pace, float push)
    {
        // This only writes values; the shield's Orbits call has already enabled the module. At
        // pace 1 with push 0.4, radial speed is 0.35 to 0.45, the orbit runs 1.5 times as fast,
        // and the emitting sphere grows to radius 1.15.
        ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
        v.radial = new ParticleSystem.MinMaxCurve(-0.05f + push * pace, 0.05f + push * pace);
        v.orbitalYMultiplier = 1 + 0.5f * pace;
        ParticleSystem.ShapeModule sh = ps.shape;
        sh.radius = 1 + 0.15f * pace;
    }

    /// <summary>
    /// roots still held are destroyed at once, without the clear-then-delay that Off gives
    /// </summary>
    private void OnDestroy()
    {
        for (int i = 0; i < 5; i++)
        {
            if (_on[i] != null)
            {
                Destroy(_on[i]);
            }
        }
    }

    // ---- the effects ----

    private GameObject Make(int i)
    {
        // a root in his frame, so the effects hold station while he walks
        GameObject root = new("RavenWatch_BindState_" + BindFx.StateIds[i]);
        // not keeping the world position puts the root at the player's origin, in his frame
        root.transform.SetParent(Who.transform, false);

        // the root trails him; the shield's sway also gives the pace that
        // drives how wide its shell splays
        if (i != 3)
        {
            // Thirst gets no sway, since its systems are placed on the hand each frame. The shield
            // gets full weight and breathing, and the rest get half weight and none. Only the
            // shield's sway is kept, for its pace.
            BindSway sw = BindSway.On(root.transform, i == 0 ? 1 : 0.5f, i == 0 ? 1 : 0);
            if (i == 0) _sway = sw;
        }

        switch (i)
        {
            case 0: Shield(root.transform); break;
            case 1: Healing(root.transform); break;
            case 2: Smoke(root.transform); break;
            case 3: Thirst(root.transform); break;
            case 4: Rush(root.transform); break;
        }
        return root;
    }

    // runes and sparks circling him, and a halo at his feet
    private void Shield(Transform root)
    {
        // his centre, in his own frame
        Vector3 chest = Who.transform.InverseTransformPoint(Who.GetCenterPoint());
        // one style colours all three shield systems
        BindFx.Style style = BindFx.Style.Runes;

        // the runes round out the shell; the radius keeps it off his skin
        ParticleSystem shell = BindFx.Sys(root, "shell", BindFx.Runes(), false);
        // each system is built only if Sys returns one; a shield whose shell failed still exists,
        // but Update leaves it alone
        if (shell != null)
        {
            shell.transform.localPosition = chest;
            BindFx.Sheet(shell, 4);
            ParticleSystem.MainModule m = shell.main;
            m.loop = true;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 1.4f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.18f);
            m.startColor = BindFx.Pair(style);
            ParticleSystem.ShapeModule sh = shell.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            // zero thickness emits only from the sphere's surface, so the runes sit on the shell
            sh.radius = 1.0f;
            sh.radiusThickness = 0;
            Orbits(shell, 0.45f, 0.95f);    // they flow around the shell
            BindFx.Spin(shell, 0.35f, 0.4f);
            BindFx.Drift(shell, 0.07f, 0.5f);
            ParticleSystem.EmissionModule e = shell.emission;
            e.rateOverTime = 16f;
            shell.Play(true);
            // from here on, Update and Struck drive this system
            _shell = shell;
        }

        // small sparks along the same shell
        ParticleSystem shell2 = BindFx.Sys(root, "shell_glow", BindFx.Glow(), false);
        if (shell2 != null)
        {
            shell2.transform.localPosition = chest;
            ParticleSystem.MainModule m = shell2.main;
            m.loop = true;
            // twinkles, not a shower; more of them, since each lives less
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
            m.startColor = BindFx.Pair(style);
            ParticleSystem.ShapeModule sh = shell2.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 1.0f;
            sh.radiusThickness = 0;
            Orbits(shell2, 0.3f, 1.1f);
            BindFx.Drift(shell2, 0.10f, 0.8f);
            ParticleSystem.EmissionModule e = shell2.emission;
            e.rateOverTime = 30f;
            shell2.Play(true);
            // kept so its rate follows the shell's scale and spread
            _shellDots = shell2;
        }

        // one that stays with him and runs with him
        ParticleSystem ground = BindFx.Sys(root, "ground", BindFx.Glow(), false);
        if (ground != null)
        {
            ground.transform.localPosition = Vector3.up * 0.08f;
            ParticleSystem.MainModule m = ground.main;
            m.loop = true;
            m.startLifetime = 0.8f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.12f);
            m.startColor = BindFx.Pair(style);
            BindFx.Disc(ground, 0.95f, true);
            ParticleSystem.EmissionModule e = ground.emission;
            e.rateOverTime = 22f;
            ground.Play(true);
        }
    }

    /// <summary>
    /// Orbits turns on velocity over lifetime in the local frame. Particles orbit mainly about Y at
    /// min to max, wobble about X and Z by up to 0.12, and drift radially by up to 0.05. On the
    /// shield, Spread later rewrites the radial range and the Y multiplier.
    /// </summary>
    private static void Orbits(ParticleSystem ps, float min, float max)
    {
        ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
        v.enabled = true;
        v.space = ParticleSystemSimulationSpace.Local;   // they circle him, who carries them
        v.orbitalX = new ParticleSystem.MinMaxCurve(-0.12f, 0.12f);
        v.orbitalY = new ParticleSystem.MinMaxCurve(min, max);
        v.orbitalZ = new ParticleSystem.MinMaxCurve(-0.12f, 0.12f);
        v.radial = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
    }

    // his own motes rising off him
    private void Healing(Transform root)
    {
        // with no system, the root still exists with its sway and expires as usual
        ParticleSystem ps = BindFx.Sys(root, "rise", BindFx.Glow(), true);
        if (ps == null)
        {
            return;
        }
        ps.transform.localPosition = Vector3.up * 0.1f;
        ParticleSystem.MainModule m = ps.main;
        m.loop = true;
        m.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.3f);
        m.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
        m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
        m.startColor = BindFx.Pair(BindFx.Style.Life);
        // negative gravity makes the motes float upward
        m.gravityModifier = -0.4f;
        BindFx.Disc(ps, 0.45f, false);
        BindFx.Drift(ps, 0.15f, 0.8f);   // up, curling a little
        ParticleSystem.EmissionModule e = ps.emission;
        e.rateOverTime = 12f;
        ps.Play(true);
    }

    // one lifting wreath of the smoke sheet, spinning as it goes, in the
    // shadow style's dark
    private void Smoke(Transform root)
    {
        ParticleSystem ps = BindFx.Sys(root, "smoke", Feathers.Smoke(), true);
        if (ps == null)
        {
            return;
        }
        ps.transform.localPosition = Vector3.up * 0.9f;
        BindFx.Sheet(ps, 2);
        ParticleSystem.MainModule m = ps.main;
        m.loop = true;
        m.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 1.5f);
        m.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
        m.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
        BindFx.Spin(ps, 3f, 0.4f);
        Color c = BindFx.DeepOf(BindFx.Style.Shadow);
        // each puff picks a start colour between the shadow colour at half alpha and a slightly
        // lighter, fainter one
        m.startColor = new ParticleSystem.MinMaxGradient(
            new Color(c.r, c.g, c.b, 0.5f),
            new Color(c.r + 0.1f, c.g + 0.1f, c.b + 0.12f, 0.35f));
        m.gravityModifier = -0.05f;   // lifts, slowly
        ParticleSystem.ShapeModule sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Sphere;
        sh.radius = 0.5f;
        BindFx.Drift(ps, 0.2f, 0.35f);
        ParticleSystem.EmissionModule e = ps.emission;
        e.rateOverTime = 9f;
        ps.Play(true);
    }

    // a slow fall off a hand, with a stroke of haze along it
    private void Thirst(Transform root)
    {
        // The right-hand bone is looked up from the animator's transform. Without it, the root is
        // used with the chest point as its offset.
        Animator anim = Who.GetComponentInChildren<Animator>();
        Transform hand = BodyClips.SkeletonBone(
            Who, anim != null ? anim.transform : Who.transform, "RightHand");
        Transform hp = hand != null ? hand : root;
        Vector3 hl = hand != null ? Vector3.zero : Who.transform.InverseTransformPoint(Who.GetCenterPoint());

        BindFx.Style style = BindFx.Style.Blood;

        ParticleSystem ps = BindFx.Sys(root, "drops", BindFx.Glow(), true);
        if (ps != null)
        {
            Follow(ps.transform, hp, hl);
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.07f);
            m.startColor = BindFx.Pair(style);
            // strong gravity makes the drops fall off the hand
            m.gravityModifier = 0.9f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.08f;
            ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = 7f;
            ps.Play(true);
        }

        // the haze along the arm, off the smoke sheet and tinted for him
        ParticleSystem haze = BindFx.Sys(root, "haze", Feathers.Smoke(), true);
        if (haze != null)
        {
            Follow(haze.transform, hp, hl);
            BindFx.Sheet(haze, 2);
            ParticleSystem.MainModule m = haze.main;
            m.loop = true;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 0.9f);
            m.startSpeed = 0.1f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            BindFx.Spin(haze, 3f, 0.5f);
            Color c = BindFx.DeepOf(style);
            // the second colour adds 0.2 red and is fainter
            m.startColor = new ParticleSystem.MinMaxGradient(
                new Color(c.r, c.g, c.b, 0.4f),
                new Color(c.r + 0.2f, c.g, c.b, 0.25f));
            ParticleSystem.EmissionModule e = haze.emission;
            e.rateOverTime = 5f;
            haze.Play(true);
        }
    }

    // quills shed as he runs, and a brief streak on each side
    private void Rush(Transform root)
    {
        // one streak on each side, tinted for the wind
        GameObject tpl = FxLib.Template("ours:streak");
        BindFx.Style style = BindFx.Style.Wind;
        if (tpl != null)
        {
            // s is -1 and then 1, placing streaks at x = -0.18 and x = 0.18, 0.25 up
            for (int s = -1; s <= 1; s += 2)
            {
                GameObject t = Instantiate(tpl, root, false);
                t.hideFlags = HideFlags.None;
                t.transform.localPosition = new Vector3(0.18f * s, 0.25f, 0);
                // the component is added before the copy is activated, and the recolour comes
                // after activation
                WsFx fx = t.AddComponent<WsFx>();
                t.SetActive(true);
                fx.Recolor(true, BindFx.BrightOf(style));
            }
        }

        ParticleSystem ps = BindFx.Sys(root, "feathers", Feathers.Feather(), true);
        if (ps != null)
        {
            ps.transform.localPosition = Vector3.up * 0.4f;
            BindFx.Sheet(ps, 2);
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.0f);
            m.startSpeed = 0.2f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.12f);
            m.startColor = BindFx.Pair(BindFx.Style.Wind);
            BindFx.Spin(ps, 3f, 2f);
            ParticleSystem.EmissionModule e = ps.emission;
            // emission is per unit of distance moved, about 1.5 per unit, so standing still sheds
            // nothing
            e.rateOverDistance = 1.5f;
            ps.Play(true);
        }
    }

    // keeps a system on a bone, placed there at once
    private static void Follow(Transform t, Transform bone, Vector3 local)
    {
        // BindFollow re-places the transform every LateUpdate; placing it here too keeps the first
        // frame from drawing it at the wrong spot; with a null bone, neither happens
        BindFollow f = t.gameObject.AddComponent<BindFollow>();
        f.Bone = bone;
        f.Local = local;
        if (bone != null) t.position = bone.TransformPoint(local);
    }
}
