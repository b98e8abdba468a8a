// Stand-in for Unity's ParticleSystem (no engine here): module settings kept per system, emitted particles kept in a list; nothing is simulated or drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemTrailMode { PerParticle, Ribbon }
    public enum ParticleSystemTrailTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }

    [RequireComponent(typeof(ParticleSystemRenderer))] public class ParticleSystem : Component
    {
        // Module values by "module.property"; every write replaces the table, so a cloned system never shares changes.
        Dictionary<string, object> m_v = new Dictionary<string, object>();
        List<Particle> m_parts = new List<Particle>();
        bool? m_playing; bool m_paused;
        internal T Get<T>(string k, T def) => m_v.TryGetValue(k, out var v) ? (T)v : def;
        internal void Set(string k, object v) => m_v = new Dictionary<string, object>(m_v) { [k] = v };

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public TrailModule trails => new TrailModule(this);

        // Until it is played or stopped, a system plays as its playOnAwake says.
        bool Playing => m_playing ?? main.playOnAwake;
        /// <summary>
        /// isPlaying and isEmitting always agree here; in Unity, after Stop with StopEmitting,
        /// isEmitting turns false while isPlaying stays true until live particles die, but this
        /// stub sets both false at once.
        /// </summary>
        public bool isPlaying => Playing && !m_paused;
        public bool isEmitting => Playing && !m_paused;
        /// <summary>
        /// Nothing ages or removes particles, so this count grows only through Emit and
        /// SetParticles and falls only through Clear or StopEmittingAndClear, unlike Unity, where
        /// particles expire when their lifetime runs out.
        /// </summary>
        public int particleCount => m_parts.Count;
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Family(withChildren)) { p.m_playing = true; p.m_paused = false; } }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var p in Family(withChildren)) p.m_paused = true; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (var p in Family(withChildren)) { p.m_playing = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_parts = new List<Particle>(); } }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Family(withChildren)) p.m_parts = new List<Particle>(); }
        /// <summary>
        /// An empty body: unlike Unity, Simulate neither advances time nor emits, so particleCount
        /// and playing state are unchanged.
        /// </summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { }
        /// <summary>
        /// Every particle starts at transform.position with zero velocity and no shape or
        /// randomness; MinMaxCurve.constant is read whatever the mode, so a startSize in Curve mode
        /// gives size 0 and TwoConstants gives its max, and a gradient startColor gives colorMax.
        /// Unity samples the shape, speed and curves instead.
        /// </summary>
        public void Emit(int count) { for (int i = 0; i < count; i++) Add(new Particle { position = transform.position, startSize = main.startSize.constant, startLifetime = main.startLifetime.constant, remainingLifetime = main.startLifetime.constant, startColor = main.startColor.color }); }
        /// <summary>
        /// Fields of emitParams are used as they stand, so any left unset become zero (size 0,
        /// lifetime 0, clear colour), unlike Unity, which takes unset ones from the system's main
        /// module; applyShapeToPosition is ignored.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { for (int i = 0; i < count; i++) Add(new Particle { position = emitParams.position, velocity = emitParams.velocity, startSize = emitParams.startSize, startLifetime = emitParams.startLifetime, remainingLifetime = emitParams.startLifetime, startColor = emitParams.startColor }); }
        void Add(Particle p) { if (m_parts.Count < main.maxParticles) m_parts = new List<Particle>(m_parts) { p }; }
        /// <summary>
        /// Overwrites from offset and appends what runs past the end, but never removes: with 5
        /// particles, SetParticles(arr, 2) leaves 5, where Unity's two-argument form leaves 2; the
        /// maxParticles cap of Add is not applied.
        /// </summary>
        public void SetParticles(Particle[] particles, int size, int offset) { var l = new List<Particle>(m_parts); for (int i = 0; i < size; i++) { if (offset + i < l.Count) l[offset + i] = particles[i]; else l.Add(particles[i]); } m_parts = l; }
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public struct Burst
        {
            public Burst(float _time, short _count) : this(_time, (MinMaxCurve)_count) { }
            public Burst(float _time, MinMaxCurve _count) { time = _time; count = _count; probability = 1f; }
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public float probability { get; set; }
            public short minCount { get => (short)(count.mode == ParticleSystemCurveMode.Constant ? count.constantMax : count.constantMin); set => count = new MinMaxCurve(value, maxCount); }
            public short maxCount { get => (short)count.constantMax; set => count = new MinMaxCurve(minCount, value); }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMax { get; set; }
            internal float Mul { get => mode == ParticleSystemCurveMode.Curve ? curveMultiplier : constantMax; set { if (mode == ParticleSystemCurveMode.Curve) curveMultiplier = value; else constantMax = value; } }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // Each module is a view on its system's values: "var m = ps.main; m.loop = false;" changes the system.
        public struct MainModule
        {
            readonly ParticleSystem p; internal MainModule(ParticleSystem ps) { p = ps; }
            T G<T>(T d, [CallerMemberName] string n = "") => p.Get("main." + n, d); void S(object v, [CallerMemberName] string n = "") => p.Set("main." + n, v);
            public float duration { get => G(5f); set => S(value); }
            public bool loop { get => G(true); set => S(value); }
            public bool prewarm { get => G(false); set => S(value); }
            public bool playOnAwake { get => G(true); set => S(value); }
            public MinMaxCurve startLifetime { get => G<MinMaxCurve>(5f); set => S(value); }
            public float startLifetimeMultiplier { get => startLifetime.Mul; set { var c = startLifetime; c.Mul = value; startLifetime = c; } }
            public MinMaxCurve startSpeed { get => G<MinMaxCurve>(5f); set => S(value); }
            public MinMaxCurve startSize { get => G<MinMaxCurve>(1f); set => S(value); }
            public MinMaxCurve startRotation { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxGradient startColor { get => G<MinMaxGradient>(Color.white); set => S(value); }
            public MinMaxCurve gravityModifier { get => G<MinMaxCurve>(0f); set => S(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => G(ParticleSystemSimulationSpace.Local); set => S(value); }
            public float simulationSpeed { get => G(1f); set => S(value); }
            public ParticleSystemScalingMode scalingMode { get => G(ParticleSystemScalingMode.Local); set => S(value); }
            public int maxParticles { get => G(1000); set => S(value); }
            public ParticleSystemStopAction stopAction { get => G(ParticleSystemStopAction.None); set => S(value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem p; internal EmissionModule(ParticleSystem ps) { p = ps; }
            T G<T>(T d, [CallerMemberName] string n = "") => p.Get("emission." + n, d); void S(object v, [CallerMemberName] string n = "") => p.Set("emission." + n, v);
            public bool enabled { get => G(true); set => S(value); }
            public MinMaxCurve rateOverTime { get => G<MinMaxCurve>(10f); set => S(value); }
            public MinMaxCurve rateOverDistance { get => G<MinMaxCurve>(0f); set => S(value); }
            public float rateOverTimeMultiplier { get => rateOverTime.Mul; set { var c = rateOverTime; c.Mul = value; rateOverTime = c; } }
            public float rateOverDistanceMultiplier { get => rateOverDistance.Mul; set { var c = rateOverDistance; c.Mul = value; rateOverDistance = c; } }
            public int burstCount => G(new Burst[0], "bursts").Length;
            public void SetBursts(Burst[] bursts) => S(bursts.Clone(), "bursts");
            public void SetBursts(Burst[] bursts, int size) => S(bursts[..size], "bursts");
            public int GetBursts(Burst[] bursts) { var b = G(new Burst[0], "bursts"); Array.Copy(b, bursts, Math.Min(b.Length, bursts.Length)); return b.Length; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem p; internal ShapeModule(ParticleSystem ps) { p = ps; }
            T G<T>(T d, [CallerMemberName] string n = "") => p.Get("shape." + n, d); void S(object v, [CallerMemberName] string n = "") => p.Set("shape." + n, v);
            public bool enabled { get => G(true); set => S(value); }
            public ParticleSystemShapeType shapeType { get => G(ParticleSystemShapeType.Cone); set => S(value); }
            public float radius { get => G(1f); set => S(value); }
            public float radiusThickness { get => G(1f); set => S(value); }
            public float angle { get => G(25f); set => S(value); }
            public float arc { get => G(360f); set => S(value); }
            public Vector3 position { get => G(Vector3.zero); set => S(value); }
            public Vector3 rotation { get => G(Vector3.zero); set => S(value); }
            public Vector3 scale { get => G(Vector3.one); set => S(value); }
            public float randomDirectionAmount { get => G(0f); set => S(value); }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem p; internal ColorOverLifetimeModule(ParticleSystem ps) { p = ps; }
            T G<T>(T d, [CallerMemberName] string n = "") => p.Get("col." + n, d); void S(object v, [CallerMemberName] string n = "") => p.Set("col." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxGradient color { get => G<MinMaxGradient>(Color.white); set => S(value); }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p; internal SizeOverLifetimeModule(ParticleSystem ps) { p = ps; }
            T G<T>(T d, [CallerMemberName] string n = "") => p.Get("sol." + n, d); void S(object v, [CallerMemberName] string n = "") => p.Set("sol." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxCurve size { get => G<MinMaxCurve>(1f); set => S(value); }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem p; internal VelocityOverLifetimeModule(ParticleSystem ps) { p = ps; }
            T G<T>(T d, [CallerMemberName] string n = "") => p.Get("vol." + n, d); void S(object v, [CallerMemberName] string n = "") => p.Set("vol." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public ParticleSystemSimulationSpace space { get => G(ParticleSystemSimulationSpace.Local); set => S(value); }
            public MinMaxCurve x { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxCurve y { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxCurve z { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxCurve orbitalX { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxCurve orbitalY { get => G<MinMaxCurve>(0f); set => S(value); }
            /// <summary>
            /// Reads curveMultiplier whatever the mode, while other multipliers here and Unity's
            /// read the constant in Constant mode: the default orbitalY (constant 0, multiplier 1
            /// from its constructor) reports 1 here, not 0; the setter writes both.
            /// </summary>
            public float orbitalYMultiplier { get => orbitalY.curveMultiplier; set { var c = orbitalY; c.curveMultiplier = value; if (c.mode == ParticleSystemCurveMode.Constant) c.constant = value; orbitalY = c; } }
            public MinMaxCurve orbitalZ { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxCurve radial { get => G<MinMaxCurve>(0f); set => S(value); }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem p; internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { p = ps; }
            T G<T>(T d, [CallerMemberName] string n = "") => p.Get("lvol." + n, d); void S(object v, [CallerMemberName] string n = "") => p.Set("lvol." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxCurve limit { get => G<MinMaxCurve>(1f); set => S(value); }
            public float dampen { get => G(0f); set => S(value); }
            public MinMaxCurve drag { get => G<MinMaxCurve>(0f); set => S(value); }
            public bool multiplyDragByParticleSize { get => G(true); set => S(value); }
            public bool multiplyDragByParticleVelocity { get => G(false); set => S(value); }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem p; internal RotationOverLifetimeModule(ParticleSystem ps) { p = ps; }
            T G<T>(T d, [CallerMemberName] string n = "") => p.Get("rol." + n, d); void S(object v, [CallerMemberName] string n = "") => p.Set("rol." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxCurve z { get => G<MinMaxCurve>(0f); set => S(value); }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem p; internal NoiseModule(ParticleSystem ps) { p = ps; }
            T G<T>(T d, [CallerMemberName] string n = "") => p.Get("noise." + n, d); void S(object v, [CallerMemberName] string n = "") => p.Set("noise." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxCurve strength { get => G<MinMaxCurve>(1f); set => S(value); }
            public float frequency { get => G(0.5f); set => S(value); }
            public MinMaxCurve scrollSpeed { get => G<MinMaxCurve>(0f); set => S(value); }
            public ParticleSystemNoiseQuality quality { get => G(ParticleSystemNoiseQuality.High); set => S(value); }
            public bool damping { get => G(true); set => S(value); }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem p; internal TextureSheetAnimationModule(ParticleSystem ps) { p = ps; }
            T G<T>(T d, [CallerMemberName] string n = "") => p.Get("tsa." + n, d); void S(object v, [CallerMemberName] string n = "") => p.Set("tsa." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public int numTilesX { get => G(1); set => S(value); }
            public int numTilesY { get => G(1); set => S(value); }
            public ParticleSystemAnimationType animation { get => G(ParticleSystemAnimationType.WholeSheet); set => S(value); }
            public MinMaxCurve frameOverTime { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxCurve startFrame { get => G<MinMaxCurve>(0f); set => S(value); }
        }

        public struct TrailModule
        {
            readonly ParticleSystem p; internal TrailModule(ParticleSystem ps) { p = ps; }
            T G<T>(T d, [CallerMemberName] string n = "") => p.Get("trail." + n, d); void S(object v, [CallerMemberName] string n = "") => p.Set("trail." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public ParticleSystemTrailMode mode { get => G(ParticleSystemTrailMode.PerParticle); set => S(value); }
            public MinMaxCurve lifetime { get => G<MinMaxCurve>(1f); set => S(value); }
            public MinMaxCurve widthOverTrail { get => G<MinMaxCurve>(1f); set => S(value); }
            public ParticleSystemTrailTextureMode textureMode { get => G(ParticleSystemTrailTextureMode.Stretch); set => S(value); }
            public float minVertexDistance { get => G(0.2f); set => S(value); }
            public bool dieWithParticles { get => G(true); set => S(value); }
            public bool inheritParticleColor { get => G(true); set => S(value); }
            public bool sizeAffectsWidth { get => G(true); set => S(value); }
            public bool sizeAffectsLifetime { get => G(false); set => S(value); }
            public int ribbonCount { get => G(1); set => S(value); }
        }
    }

    public class ParticleSystemForceField : Behaviour
    {
        public float endRange { get; set; } = 1f;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material trailMaterial { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float maxParticleSize { get; set; } = 0.5f;
        public Vector3 pivot { get; set; }
        public Mesh mesh { get; set; }
    }
}
