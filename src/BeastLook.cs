using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

/// Makes the Beast powers visible: everyone within earshot sees the beast double in size
/// with smoke rolling off him while the horn is blowing; and the sacrificed ravens that circle
/// him swell with it. When the horn falls silent he shrivels back to his usual self and the
/// ravens with him.

[DefaultExecutionOrder(31000)] // last, so the scale survives the rest of the player tick
internal class BeastLook : MonoBehaviour
{
    private static readonly Dictionary<Player, ParticleSystem> Smoke = new();
    private static readonly Dictionary<GameObject, Vector3> RavenSize = new();
    private static readonly Dictionary<Player, float> Scaled = new();
    private static readonly List<Player> GonePlayers = new();
    private static readonly List<GameObject> GoneBirds = new();
    private static readonly Dictionary<Player, BeastEyes> Eyes = new();
    private static BeastLook _inst;
    private static float _next;

    /// <summary>
    /// Creates the single persistent host on first call. Later calls do nothing while it exists.
    /// </summary>
    internal static void Tick()
    {
        if (_inst == null)
        {
            var o = new GameObject("RavenWatch_BeastLook");
            DontDestroyOnLoad(o);
            _inst = o.AddComponent<BeastLook>();
        }
    }

    internal static void CloseAll()
    {
        foreach (var p in Smoke.Values)
            if (p != null) Destroy(p.transform.parent != null ? p.transform.parent.gameObject : p.gameObject);
        Smoke.Clear();
        foreach (var e in Eyes.Values)
            if (e != null) Destroy(e.gameObject);
        Eyes.Clear();
        RavenSize.Clear();
        Scaled.Clear();
    }

    private void LateUpdate()
    {
        var all = Player.GetAllPlayers();
        foreach (var pl in all)
        {
            if (pl == null) continue;
            var grow = Beast.SizeOf(pl);
            var was = Scaled.TryGetValue(pl, out var at);
            // A player at size 1 is skipped entirely unless he is still tracked. A tracked one
            // keeps being driven for 3 seconds at size 1, then gets one final raven reset and is
            // dropped.
            if (Mathf.Abs(grow - 1f) < 0.001f && (!was || (at >= 0f && Time.time - at > 3f)))
            {
                if (!was) continue;
                Scaled.Remove(pl);
                ShoulderRavens(pl, 1f); // back to normal for good
                continue;
            }
            // Stores the time a player first came back to size 1, or -1 while he is still grown.
            // The first size-1 frame keeps an earlier stamp if one is there, so the full restore
            // at line 57 waits 3 seconds after the shrink, e.g. a stamp at 10.0 releases the
            // player at 13.0 or later.
            Scaled[pl] = Mathf.Abs(grow - 1f) < 0.001f ? (was && at > 0f ? at : Time.time) : -1f;
            // Writes the scale only when it has drifted, with a uniform scale taken from the x
            // axis.
            if (Mathf.Abs(pl.transform.localScale.x - grow) > 0.0005f)
                pl.transform.localScale = Vector3.one * grow;
            ShoulderRavens(pl, grow);
            // Smoke needs both real growth above 1.05 and the awake state. The eyes need only the
            // awake state.
            SmokeFor(pl, grow > 1.05f && Beast.Awake(pl));
            EyesFor(pl, Beast.Awake(pl));
        }

        // The sweep of destroyed players and birds runs at most once a second. The work is split
        // into two passes per dictionary because a dictionary cannot be changed while it is being
        // enumerated.
        if (Time.time < _next) return;
        _next = Time.time + 1f;
        GonePlayers.Clear();
        foreach (var k in Scaled.Keys)
            if (k == null) GonePlayers.Add(k);
        foreach (var k in GonePlayers) Scaled.Remove(k);
        GoneBirds.Clear();
        foreach (var k in RavenSize.Keys)
            if (k == null) GoneBirds.Add(k);
        foreach (var k in GoneBirds) RavenSize.Remove(k);
        GonePlayers.Clear();
        // the smoke system sits on its own dummy, which keeps living while its child — the caster — dies
        foreach (var kv in Smoke)
            if (kv.Key == null) GonePlayers.Add(kv.Key);
        // The smoke root follows the player but is not his child, so it outlives him and has to be
        // ended here.
        foreach (var k in GonePlayers)
        {
            End(Smoke[k]);
            Smoke.Remove(k);
        }
        GonePlayers.Clear();
        foreach (var kv in Eyes)
            if (kv.Key == null || kv.Value == null) GonePlayers.Add(kv.Key);
        foreach (var k in GonePlayers)
        {
            if (Eyes[k] != null) Destroy(Eyes[k].gameObject);
            Eyes.Remove(k);
        }
    }

    private static void EyesFor(Player pl, bool on)
    {
        Eyes.TryGetValue(pl, out var e);
        if (!on)
        {
            // The eyes are closed through their own Close, not destroyed here.
            if (e != null) { e.Close(); Eyes.Remove(pl); }
            return;
        }
        if (e != null) return;
        e = BeastEyes.Make(pl);
        if (e != null) Eyes[pl] = e;
    }

    /// Keeps the sacrificed ravens swollen to the same size the beast is — and shrinking back with him.
    private static void ShoulderRavens(Player pl, float s)
    {
        for (var i = 0; i < 2; i++)
        {
            var model = Shoulder.ModelOf(pl, i == 1);
            if (model == null) continue;
            var t = model.transform;
            // The bird is always some percentage of his size, by lossy scale — because he may be a
            // child of the beast or loose at someone's feet or caught in a creature, and the character
            // scale is not what decides how big a raven looks there. His own scale is restored first so
            // the compound never creeps.
            var parent = t.parent;
            if (!RavenSize.TryGetValue(model, out var size))
            {
                // Records the raven's world size as it would be at size 1 by dividing out the
                // current growth. For example, a lossy scale of 0.8 seen at growth 2 is stored as
                // 0.4, and later frames multiply it back up from that base.
                size = t.lossyScale / Mathf.Max(0.01f, s);
                RavenSize[model] = size;
            }
            // A bird with no parent keeps its current scale, but its size is still recorded.
            if (parent == null) continue;
            var ps = parent.lossyScale;
            // Sets the local scale from the stored world size divided by the parent's lossy scale,
            // so the bird's on-screen size does not depend on what it hangs from. Growth is
            // applied on top of the stored size.
            t.localScale = new Vector3(
                size.x * s / Mathf.Max(0.0001f, Mathf.Abs(ps.x)),
                size.y * s / Mathf.Max(0.0001f, Mathf.Abs(ps.y)),
                size.z * s / Mathf.Max(0.0001f, Mathf.Abs(ps.z)));
            // Once back at size 1 the recorded size is forgotten, so the next growth takes a fresh
            // measurement.
            if (Mathf.Abs(s - 1f) < 0.001f) RavenSize.Remove(model);
        }
    }

    /// A red flash and a burst of red smoke, once, when the horn goes up — the "phaser" look.
    internal static void Aura(Player p)
    {
        var mat = Feathers.Smoke();
        if (p == null || mat == null) return;
        var at = p.transform.position;
        // burst out around him ...
        Puffs(mat, at + Vector3.up * 1.6f, ParticleSystemShapeType.Sphere, 0.8f, 24,
            1.7f, 3.1f, 3.2f, 2.8f, 1.2f, new Color(0.95f, 0.08f, 0.06f, 0.5f));
        // ... and a ring of it on the ground
        Puffs(mat, at + Vector3.up * 0.25f, ParticleSystemShapeType.Circle, 0.6f, 22,
            1.2f, 1.8f, 6f, 2.8f, 1.2f, new Color(0.75f, 0.05f, 0.04f, 0.45f));
        // a red flash
        var o = new GameObject("RavenWatch_BeastFlash");
        o.transform.position = at + Vector3.up * 1.6f;
        var l = o.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = new Color(1f, 0.12f, 0.06f);
        l.range = 7f;
        l.shadows = LightShadows.None;
        o.AddComponent<FadeLight>().Begin(l, 3.5f, 1.2f);
    }

    internal class FadeLight : MonoBehaviour
    {
        private Light _l;
        private float _from;
        private float _seconds;
        private float _at;

        internal void Begin(Light l, float from, float seconds)
        {
            _l = l;
            _from = from;
            _seconds = seconds;
            _at = Time.time;
            l.intensity = from;
        }

        private void Update()
        {
            // The normalised time is clamped to 0..1 and the duration floored at 0.01 so a zero
            // duration cannot divide by zero. Intensity falls as the square of what remains, e.g.
            // 3.5 becomes about 0.875 at the halfway point.
            var a = Mathf.Clamp01((Time.time - _at) / Mathf.Max(0.01f, _seconds));
            if (_l != null) _l.intensity = _from * (1f - a) * (1f - a);
            if (a >= 1f) Destroy(gameObject);
        }
    }

    internal static void Puffs(Material mat, Vector3 at, ParticleSystemShapeType shape, float radius,
        int count, float sizeMin, float sizeMax, float speed, float life, float dragK, Color color)
    {
        var go = new GameObject("RavenWatch_BeastAura");
        go.transform.position = at;
        var ps = go.AddComponent<ParticleSystem>();
        // Stops and clears the new system before setting it up, and sets playOnAwake false, so
        // nothing is emitted with default settings before the configuration is in place.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = false;
        main.playOnAwake = false;
        main.duration = 0.2f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.6f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = color;
        main.maxParticles = count;
        var em = ps.emission;
        em.rateOverTime = 0f;
        // One burst of exactly count particles, with maxParticles equal to count. The short cast
        // overflows above 32767.
        em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = shape;
        sh.radius = radius;
        // A circle emits from its rim only and is turned 90 degrees to lie flat on the ground. A
        // sphere fills its whole volume.
        sh.radiusThickness = shape == ParticleSystemShapeType.Circle ? 0f : 1f;
        if (shape == ParticleSystemShapeType.Circle) sh.rotation = new Vector3(90f, 0f, 0f);
        var lim = ps.limitVelocityOverLifetime;
        lim.enabled = true;
        lim.drag = dragK;
        lim.multiplyDragByParticleSize = false;
        lim.multiplyDragByParticleVelocity = false;
        var so = ps.sizeOverLifetime;
        so.enabled = true;
        so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0.6f), new Keyframe(1f, 2.0f)));
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(grad);
        // the 2x2 feather frames, picked at random per puff
        var tsa = ps.textureSheetAnimation;
        tsa.enabled = true;
        tsa.numTilesX = 2;
        tsa.numTilesY = 2;
        tsa.animation = ParticleSystemAnimationType.WholeSheet;
        tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
        // A random start frame of 0 to 3.99 picks one of the four tiles. With frameOverTime held
        // at 0 each puff keeps that frame.
        tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);
        var rend = go.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = mat;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        // a raw feather is big — without this cap it fills the screen
        rend.maxParticleSize = 0.6f;
        ps.Play();
        // Destroys the object after the longest particle lifetime plus half a second of slack.
        Destroy(go, life + 0.5f);
    }

    /// Smoke rising off him — the big continuous emitter, staying put while the child moves.
    private static void SmokeFor(Player pl, bool on)
    {
        Smoke.TryGetValue(pl, out var ps);
        if (!on)
        {
            if (ps != null) { End(ps); Smoke.Remove(pl); }
            return;
        }
        // An existing emitter is reused, so one player never gets two.
        if (ps != null) return;
        var mat = Feathers.Smoke();
        if (mat == null) return;

        var root = new GameObject("RavenWatch_BeastSmoke");
        var follow = root.AddComponent<Feathers.Follow>();
        follow.Target = pl.transform;
        var go = new GameObject("smoke");
        go.transform.SetParent(root.transform, false);
        go.transform.localPosition = Vector3.up * 2.9f; // above his head, which doubling puts at ~3.7
        ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.duration = 5f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.7f);
        main.startSize = new ParticleSystem.MinMaxCurve(1.1f, 1.8f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.05f, 0.04f, 0.42f),
                                                            new Color(0.3f, 0.02f, 0.02f, 0.36f));
        main.gravityModifier = -0.04f;
        main.maxParticles = 60;
        var em = ps.emission;
        em.rateOverTime = 20f;
        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Sphere;
        sh.radius = 0.7f;
        var tsa = ps.textureSheetAnimation;
        tsa.enabled = true;
        tsa.numTilesX = 2;
        tsa.numTilesY = 2;
        tsa.animation = ParticleSystemAnimationType.WholeSheet;
        tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
        tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);
        var rot = ps.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(grad);
        var so = ps.sizeOverLifetime;
        so.enabled = true;
        so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0.7f), new Keyframe(1f, 1.8f)));
        var rend = go.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = mat;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        rend.maxParticleSize = 0.6f;
        ps.Play();
        Smoke[pl] = ps;
    }

    private static void End(ParticleSystem ps)
    {
        if (ps == null) return;
        var em = ps.emission;
        em.enabled = false;
        // Emission is stopped first so the live puffs fade out during the 2.5 second delay before
        // destruction.
        Destroy(ps.transform.parent != null ? ps.transform.parent.gameObject : ps.gameObject, 2.5f);
    }
}
