/*
 * Three PairLook components that drive per-frame effects from LateUpdate, and each relies on
 * objects its Init creates. LoadLook draws a sagging rope from a point behind a shoulder bone down
 * to each flying bird's feet. Each rope has a spring-damped midpoint, a coiled knot and a swinging
 * tail, and the component also plays timed flap, creak, feather and cry effects. SkyLook and
 * WhirlLook each build a root-level ring object that springs after Pl's position and carries
 * particle systems: SkyLook's ring is sized from a networked radius and adds a fading spot light
 * and bird trails, while WhirlLook's orbiting feather and dust rings ramp their emission up over
 * GrowSeconds. Finish eases the detached ring out and destroys the component; OnDestroy removes
 * the ring directly only when Finish never ran.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Index 0 of every per-bird array below is hugin and index 1 is munin.
    /// </summary>
    internal sealed class LoadLook : PairLook
    {
        /// <summary>
        /// Sample count of the main rope curve; Draw spreads t evenly from 0 to 1 across these
        /// points.
        /// </summary>
        private const int Points = 12;
        /// <summary>
        /// The knot LineRenderer holds KnotPoints coil points followed by TailPoints tail points,
        /// so Init sizes it to the sum.
        /// </summary>
        private const int KnotPoints = 16;
        private const int TailPoints = 5;

        /// <summary>
        /// Tunables shared by every instance. Sag is the fraction of rope length that the rest
        /// midpoint hangs below the straight line, ShoulderBack is how far the anchor moves against
        /// Pl's forward, KnotR, KnotTurns and KnotWind set the coil's radius, number of turns and
        /// spread along the rope, and TailLen is the fixed tail length.
        /// </summary>
        internal static float RopeWidth = 0.014f;
        internal static float Sag = 0.06f;
        internal static float Spring = 26f;
        internal static float Damp = 5.5f;
        internal static float ShoulderBack = 0.12f;
        internal static float KnotR = 0.035f;
        internal static float KnotTurns = 1.75f;
        internal static float KnotWind = 0.03f;
        internal static float TailLen = 0.12f;
        internal static float TailSpring = 30f;
        internal static float TailDamp = 4f;

        /// <summary>
        /// Per-rope simulation state: Mid and Vel are the sprung midpoint, and Tail and TailVel are
        /// the sprung tail tip. Placed false makes the next Draw snap both to rest instead of
        /// springing from stale positions.
        /// </summary>
        private sealed class Rope
        {
            internal LineRenderer Line;
            internal LineRenderer Knot;
            internal Vector3 Mid;
            internal Vector3 Vel;
            internal Vector3 Tail;
            internal Vector3 TailVel;
            internal bool Placed;
        }

        /// <summary>
        /// Material cache for the whole process. _matLooked is set before the lookup, so a failed
        /// lookup is never retried. _tile stays false unless a repeating texture was found.
        /// </summary>
        private static Material _ropeMat;
        private static bool _matLooked;
        private static bool _tile;

        private readonly Rope[] _ropes = new Rope[2];
        private readonly float[] _lastPhase = new float[2];
        private readonly Transform[] _bones = new Transform[2];
        /// <summary>
        /// The bird object whose foot bones are cached in _footL and _footR at the same index.
        /// </summary>
        private readonly GameObject[] _birdOf = new GameObject[2];
        private readonly Transform[] _footL = new Transform[2];
        private readonly Transform[] _footR = new Transform[2];

        /// <summary>
        /// Next Time.time at which each timed effect in Sounds fires.
        /// </summary>
        private float _flapAt;
        private float _creakAt;
        private float _featherAt;

        internal override void Init(Player pl)
        {
            base.Init(pl);
            for (int i = 0; i < 2; i++)
            {
                bool munin = i == 1;
                _ropes[i] = new Rope
                {
                    Line = Line(munin ? "rope M" : "rope H", Points),
                    Knot = Line(munin ? "knot M" : "knot H", KnotPoints + TailPoints)
                };
                // widthMultiplier scales the RopeWidth set in Line, so the knot draws 15% thicker
                // than the rope.
                _ropes[i].Knot.widthMultiplier = 1.15f;
            }
            // Start hidden until both birds fly; Show(false) also clears Placed so the first
            // visible frame snaps to rest.
            Show(false);
            _flapAt = Time.time + 0.5f;
            // Random offsets keep the creak and feather timers from firing in step with the flap
            // timer.
            _creakAt = Time.time + UnityEngine.Random.Range(2f, 4f);
            _featherAt = Time.time + UnityEngine.Random.Range(4f, 8f);
        }

        /// <summary>
        /// Picks the first loaded material whose lowercased name contains "rope" and has a main
        /// texture. If none is found, it borrows the main texture of the wood_beam prefab's first
        /// renderer. It then wraps whichever texture it got in a Sprites/Default material. It
        /// returns null if that shader is missing, and the untextured material if no texture was
        /// found.
        /// </summary>
        private static Material RopeMaterial()
        {
            if (_matLooked)
                return _ropeMat;
            _matLooked = true;

            Texture texture = null;
            foreach (Material mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (mat != null && mat.name.ToLowerInvariant().Contains("rope") && mat.HasProperty("_MainTex") && mat.mainTexture != null)
                {
                    texture = mat.mainTexture;
                    break;
                }
            }

            if (texture == null)
            {
                GameObject beam = RavenFx.Prefab("wood_beam");
                Renderer renderer = beam != null ? beam.GetComponentInChildren<Renderer>(true) : null;
                if (renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_MainTex"))
                    texture = renderer.sharedMaterial.mainTexture;
            }

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
                return null;

            // HideAndDontSave keeps the generated material out of the hierarchy and out of scene
            // saving.
            _ropeMat = new Material(shader) { name = "RavenWatch rope", hideFlags = HideFlags.HideAndDontSave };
            if (texture != null)
            {
                _ropeMat.mainTexture = texture;
                // Only a repeating texture can tile along the line, so only then is the U scale
                // raised to 1.5; V is squeezed to 0.15 of the texture height in both cases.
                _tile = texture.wrapMode == TextureWrapMode.Repeat;
                _ropeMat.mainTextureScale = new Vector2(_tile ? 1.5f : 1f, 0.15f);
            }
            return _ropeMat;
        }

        /// <summary>
        /// Builds one child LineRenderer with world-space points and camera-facing width, with
        /// shadows off.
        /// </summary>
        private LineRenderer Line(string name, int points)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            // RopeMaterial must run first: it sets _tile and _ropeMat, which the texture mode and
            // colour choice below read.
            line.sharedMaterial = RopeMaterial();
            line.positionCount = points;
            line.useWorldSpace = true;
            line.startWidth = line.endWidth = RopeWidth;
            line.textureMode = _tile ? LineTextureMode.Tile : LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            bool textured = _ropeMat != null && _ropeMat.mainTexture != null;
            // Sprites/Default multiplies the texture by the vertex colour, so a lighter tint is
            // used over a texture and a darker flat brown without one.
            Color color = textured ? new Color(0.78f, 0.66f, 0.5f, 1f) : new Color(0.45f, 0.36f, 0.24f, 1f);
            line.startColor = line.endColor = color;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Toggles both renderers of each rope. Hiding also clears Placed, so ropes reappear at
        /// rest instead of springing from where they were left.
        /// </summary>
        private void Show(bool on)
        {
            foreach (Rope rope in _ropes)
            {
                if (rope == null || rope.Line == null)
                    continue;
                rope.Line.enabled = on;
                if (rope.Knot != null)
                    rope.Knot.enabled = on;
                if (!on)
                    rope.Placed = false;
            }
        }

        private void LateUpdate()
        {
            // The component removes itself once Pl is gone.
            if (Pl == null)
            {
                Destroy(gameObject);
                return;
            }

            // Clamping dt to 0.05 s keeps the explicit spring steps from overshooting after a long
            // frame hitch.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            Transform hugin = PairFx.Flying(Pl, false);
            Transform munin = PairFx.Flying(Pl, true);
            // Both ropes are drawn only while both birds are flying; if either is missing, both
            // are hidden.
            if (hugin == null || munin == null)
            {
                Show(false);
                return;
            }

            for (int i = 0; i < 2; i++)
            {
                bool isMunin = i == 1;
                Transform bird = isMunin ? munin : hugin;
                // The bone is cached once found; while the lookup returns null, it is retried
                // every frame.
                if (_bones[i] == null)
                    _bones[i] = Shoulder.Bone(Pl, isMunin);
                Transform bone = _bones[i];
                // Without a bone, the anchor falls back to 1.45 above Pl's position. Either way it
                // is then moved ShoulderBack (0.12) against Pl's facing, so the rope meets the
                // back rather than the chest.
                Vector3 shoulder = (bone != null ? bone.position : Pl.transform.position + Vector3.up * 1.45f) - Pl.transform.forward * ShoulderBack;
                // The rope runs from the bird's grip ("from", where the knot sits) to the shoulder
                // ("to").
                Draw(_ropes[i], Grip(i, bird), shoulder, dt);
            }
            Sounds(hugin, munin);
        }

        /// <summary>
        /// Returns the midpoint of both foot bones, or the one foot found, or else the bird's own
        /// position. Bones are looked up again only when the flying transform belongs to a
        /// different object, so a bird missing a foot bone keeps using the fallback until it
        /// changes.
        /// </summary>
        private Vector3 Grip(int i, Transform bird)
        {
            if (_birdOf[i] != bird.gameObject)
            {
                _birdOf[i] = bird.gameObject;
                _footL[i] = RavenGear.Bone(bird.gameObject, "Leg3.L");
                _footR[i] = RavenGear.Bone(bird.gameObject, "Leg3.R");
            }
            if (_footL[i] != null && _footR[i] != null)
                return (_footL[i].position + _footR[i].position) * 0.5f;

            Transform foot = _footL[i] != null ? _footL[i] : _footR[i];
            return foot != null ? foot.position : bird.position;
        }

        /// <summary>
        /// Draws the rope as a quadratic Bézier whose middle follows a spring-damped midpoint, then
        /// rebuilds the knot at the grip.
        /// </summary>
        private static void Draw(Rope rope, Vector3 from, Vector3 to, float dt)
        {
            float length = Vector3.Distance(from, to);
            // Rest midpoint sags in proportion to span: for a 2-unit rope with Sag 0.06, it sits
            // 0.12 below the straight-line midpoint.
            Vector3 rest = (from + to) * 0.5f + Vector3.down * (Sag * length);
            if (!rope.Placed)
            {
                rope.Mid = rest;
                rope.Vel = Vector3.zero;
                rope.Tail = from + Vector3.down * TailLen;
                rope.TailVel = Vector3.zero;
                rope.Placed = true;
            }

            // Semi-implicit Euler step: velocity is updated first from spring force and damping,
            // then used to move the midpoint.
            rope.Vel += ((rest - rope.Mid) * Spring - rope.Vel * Damp) * dt;
            rope.Mid += rope.Vel * dt;
            Vector3 offset = rope.Mid - rest;
            // The midpoint may stray at most a quarter of the rope length from rest, for example
            // 0.5 for a 2-unit rope, so a fast pull cannot fling the curve far away.
            if (offset.magnitude > length * 0.25f)
                rope.Mid = rest + offset.normalized * length * 0.25f;

            // A quadratic Bézier at t = 0.5 equals half the control point plus a quarter of each
            // end, so a control point of 2·Mid minus the chord midpoint makes the curve pass
            // exactly through Mid.
            Vector3 control = rope.Mid * 2f - (from + to) * 0.5f;
            // Re-enabling every frame undoes Show(false) once both birds are flying again.
            rope.Line.enabled = true;
            if (rope.Knot != null)
                rope.Knot.enabled = true;

            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                float u = 1f - t;
                rope.Line.SetPosition(i, u * u * from + 2f * u * t * control + t * t * to);
            }
            Knot(rope, from, (to - from).normalized, dt);
        }

        private static void Knot(Rope rope, Vector3 at, Vector3 along, float dt)
        {
            if (rope.Knot == null)
                return;

            // Builds a frame perpendicular to the rope for the coil. If the rope is nearly
            // vertical, the cross product with up almost vanishes, so forward is used instead.
            Vector3 side = Vector3.Cross(along, Vector3.up);
            if (side.sqrMagnitude < 0.001f)
                side = Vector3.Cross(along, Vector3.forward);
            side.Normalize();
            Vector3 normal = Vector3.Cross(along, side);

            // Helix of KnotTurns (1.75) turns at radius KnotR. The points slide along the rope
            // from -KnotWind/2 to +KnotWind/2, so the coil is centred on the grip.
            for (int i = 0; i < KnotPoints; i++)
            {
                float t = i / (float)(KnotPoints - 1);
                float angle = t * KnotTurns * Mathf.PI * 2f;
                rope.Knot.SetPosition(i, at + (side * Mathf.Cos(angle) + normal * Mathf.Sin(angle)) * KnotR + along * (KnotWind * (t - 0.5f)));
            }

            // The tail hangs from the last coil point.
            Vector3 end = rope.Knot.GetPosition(KnotPoints - 1);
            Vector3 rest = end + Vector3.down * TailLen;
            // The tail's rest target is TailLen straight below that point.
            rope.TailVel += ((rest - rope.Tail) * TailSpring - rope.TailVel * TailDamp) * dt;
            rope.Tail += rope.TailVel * dt;
            Vector3 hang = rope.Tail - end;
            // After the spring step, the tail is pinned to exactly TailLen from the knot, so it
            // swings like a rigid pendulum. If it sits on the knot, straight down is used to avoid
            // normalizing a zero vector.
            rope.Tail = end + (hang.sqrMagnitude > 0.0001f ? hang.normalized : Vector3.down) * TailLen;

            // The control point dropped slightly below the tail's midpoint gives it a small
            // downward bow.
            Vector3 bend = (end + rope.Tail) * 0.5f + Vector3.down * 0.015f;
            for (int j = 0; j < TailPoints; j++)
            {
                // t runs 0.2 to 1.0, not from 0, so the first tail point does not duplicate the
                // knot's last point. The five tail points fill indices KnotPoints to KnotPoints +
                // 4.
                float t = (j + 1) / (float)TailPoints;
                float u = 1f - t;
                rope.Knot.SetPosition(KnotPoints + j, u * u * end + 2f * u * t * bend + t * t * rope.Tail);
            }
        }

        /// <summary>
        /// Flap, creak and feather effects fire on independent random timers, and flap and feather
        /// pick a bird at random. A cry plays on the frame a bird's phase rises through 0.9.
        /// </summary>
        private void Sounds(Transform hugin, Transform munin)
        {
            if (Time.time >= _flapAt)
            {
                _flapAt = Time.time + UnityEngine.Random.Range(1.1f, 1.8f);
                bool pickMunin = UnityEngine.Random.value < 0.5f;
                PairFx.Sound("pair_flap", (pickMunin ? munin : hugin).position, 1.25f, 0.45f);
            }
            if (Time.time >= _creakAt)
            {
                _creakAt = Time.time + UnityEngine.Random.Range(3f, 6f);
                PairFx.Sound("pair_creak", Pl.transform.position + Vector3.up * 1.6f, 1.6f, 0.3f);
            }
            if (Time.time >= _featherAt)
            {
                _featherAt = Time.time + UnityEngine.Random.Range(5f, 10f);
                bool pickMunin = UnityEngine.Random.value < 0.5f;
                Feathers.Shed((pickMunin ? munin : hugin).position, pickMunin, 1);
            }
            for (int i = 0; i < 2; i++)
            {
                float phase = PairFx.Phase(Pl, i == 1);
                // _lastPhase starts at 0, so a bird whose first phase is already at least 0.9
                // cries on the first frame.
                if (_lastPhase[i] < 0.9f && phase >= 0.9f)
                    PairFx.Sound("pair_cry", (i == 1 ? munin : hugin).position, 1.35f, 0.7f);
                _lastPhase[i] = phase;
            }
        }
    }

    internal sealed class SkyLook : PairLook
    {
        /// <summary>
        /// Spring stiffness and damping for the ring chasing Pl's position.
        /// </summary>
        internal static float RingSpring = 4f;
        internal static float RingDamp = 3.2f;

        private GameObject _fx;
        private Transform _ring;
        private Vector3 _ringVel;
        private ParticleSystem _edge;
        private ParticleSystem _runes;
        private Light _light;
        /// <summary>
        /// Radius last applied to the particle shapes; 0 until the first Radius call.
        /// </summary>
        private float _r;
        /// <summary>
        /// Set by Finish so OnDestroy leaves the easing ring alone.
        /// </summary>
        private bool _ended;
        private ParticleSystem[] _trails = new ParticleSystem[2];

        /// <summary>
        /// The ring is a new root object rather than a child, so it can lag behind on its spring
        /// and can outlive this component while it eases out.
        /// </summary>
        internal override void Init(Player pl)
        {
            base.Init(pl);
            _fx = new GameObject("sky fx");
            _fx.transform.SetParent(transform, false);

            _ring = new GameObject("sky ring").transform;
            Shadow.Outside(_ring.gameObject, Pl);
            _ring.position = pl.transform.position;

            _edge = PairFx.Particles(_ring, "edge", Feathers.Smoke(), false);
            if (_edge != null)
            {
                var main = _edge.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
                main.startSize = new ParticleSystem.MinMaxCurve(1.6f, 3f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
                var shape = _edge.shape;
                shape.shapeType = ParticleSystemShapeType.Circle;
                // radiusThickness 0 emits only from the circle's edge. The -90° X rotation turns
                // the circle's plane from vertical to horizontal.
                shape.radiusThickness = 0f;
                _edge.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                _edge.transform.localPosition = Vector3.up * 0.4f;
                PairFx.Fade(_edge, new Color(0.92f, 0.95f, 1f), 0.22f);
            }

            _runes = Feathers.MakeRunes(_ring, "runes", Vector3.up * 0.5f);
            if (_runes != null)
            {
                var main = _runes.main;
                main.loop = true;
                // Local simulation keeps rune particles attached to the ring as it moves. After
                // the -90° X rotation, their local +Z velocity points straight up, so runes rise
                // from the rim.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 5.5f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.55f, 0.85f);
                main.startSpeed = 0f;
                main.maxParticles = 400;
                main.startColor = new ParticleSystem.MinMaxGradient(PairFx.HuginGlow, Color.Lerp(PairFx.HuginGlow, Color.white, 0.35f));

                var shape = _runes.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radiusThickness = 0f;
                _runes.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

                var velocity = _runes.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                velocity.y = new ParticleSystem.MinMaxCurve(0f, 0f);
                velocity.z = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);

                var colorOverLife = _runes.colorOverLifetime;
                colorOverLife.enabled = true;
                var gradient = new Gradient();
                // Alpha fades in over the first 15% of each rune's life, holds, and fades out over
                // the last 25%.
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[]
                    {
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(1f, 0.15f),
                        new GradientAlphaKey(1f, 0.75f),
                        new GradientAlphaKey(0f, 1f)
                    });
                colorOverLife.color = new ParticleSystem.MinMaxGradient(gradient);
            }

            // Sets radius-dependent shape and emission before the systems start playing.
            Radius();
            if (_edge != null)
                _edge.Play();
            if (_runes != null)
                _runes.Play();

            // The light is only made when the local player is within 35 units. It sits 14 up and
            // is rotated 90° about X so the spot faces down. It starts at intensity 0, and
            // LateUpdate raises it 0.5 per second to 1.1, taking about 2.2 s.
            if (pl != null && Player.m_localPlayer != null && Vector3.Distance(pl.transform.position, Player.m_localPlayer.transform.position) < 35f)
            {
                var sun = new GameObject("sun");
                sun.transform.SetParent(_fx.transform, false);
                sun.transform.localPosition = Vector3.up * 14f;
                sun.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                _light = sun.AddComponent<Light>();
                _light.type = LightType.Spot;
                _light.spotAngle = 70f;
                _light.range = 22f;
                _light.intensity = 0f;
                _light.color = new Color(1f, 0.92f, 0.75f);
                _light.shadows = LightShadows.None;
            }

            Vector3 pos = pl.transform.position;
            PairFx.Sound("pair_gust", pos, 2f, 0.7f);
            PairFx.Sound("pair_thunder", pos + Vector3.up * 20f, 3f, 0.35f);
        }

        /// <summary>
        /// Reads the clear radius from the networked ZDO, defaulting to ClearSky.Radius. It
        /// reapplies only when the value moved by more than 0.1, so particle modules are not
        /// rewritten every frame. Emission scales with radius: at radius 10 the edge emits 18
        /// particles per second and the runes 16.
        /// </summary>
        private void Radius()
        {
            ZDO zdo = Pl != null ? NetFlag.Zdo(Pl, false) : null;
            float radius = zdo != null ? zdo.GetFloat("RavenWatch_ClearR", ClearSky.Radius) : ClearSky.Radius;
            if (Mathf.Abs(radius - _r) <= 0.1f)
                return;
            _r = radius;

            if (_edge != null)
            {
                var shape = _edge.shape;
                shape.radius = radius;
                var emission = _edge.emission;
                emission.rateOverTime = 1.8f * radius;
            }
            if (_runes != null)
            {
                var shape = _runes.shape;
                shape.radius = radius;
                var emission = _runes.emission;
                emission.rateOverTime = 1.6f * radius;
            }
        }

        /// <summary>
        /// Trails are unparented with their world position kept and eased over 2 s, and the ring
        /// over 6 s. Then the fx child and this object are destroyed.
        /// </summary>
        internal override void Finish()
        {
            if (Pl != null)
                PairFx.Sound("pair_gust", Pl.transform.position, 2.6f, 0.4f);

            for (int i = 0; i < 2; i++)
            {
                if (_trails[i] != null)
                {
                    _trails[i].transform.SetParent(null, true);
                    PairFx.Ease(_trails[i].gameObject, 2f);
                }
            }

            // Must be set before Destroy so OnDestroy does not remove the ring that is being eased
            // out.
            _ended = true;
            if (_ring != null)
                PairFx.Ease(_ring.gameObject, 6f);
            if (_fx != null)
                Destroy(_fx);
            Destroy(gameObject);
        }

        /// <summary>
        /// The ring is not a child, so any destruction that bypasses Finish has to remove it here.
        /// </summary>
        private void OnDestroy()
        {
            if (!_ended && _ring != null)
                Destroy(_ring.gameObject);
        }

        /// <summary>
        /// Uses _ring without a null check, so Init must have run first.
        /// </summary>
        private void LateUpdate()
        {
            if (Pl == null)
            {
                Finish();
                return;
            }

            transform.position = Pl.transform.position;
            Radius();

            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // Same spring form as the rope midpoint, giving the ring a soft, trailing follow of
            // Pl's position.
            _ringVel += ((Pl.transform.position - _ring.position) * RingSpring - _ringVel * RingDamp) * dt;
            _ring.position += _ringVel * dt;

            if (_light != null)
                _light.intensity = Mathf.MoveTowards(_light.intensity, 1.1f, Time.deltaTime * 0.5f);

            for (int i = 0; i < 2; i++)
            {
                Transform bird = PairFx.Flying(Pl, i == 1);
                // While a bird is not flying, its trail stops emitting but is kept for reuse.
                if (bird == null)
                {
                    if (_trails[i] != null)
                    {
                        var emission = _trails[i].emission;
                        emission.enabled = false;
                    }
                    continue;
                }

                // Trails are created lazily the first time each bird is seen flying.
                if (_trails[i] == null)
                    _trails[i] = Trail(i == 1);
                if (_trails[i] != null)
                {
                    // The emitter is moved to the bird each frame; with distance-based emission,
                    // that movement is what lays the trail.
                    _trails[i].transform.position = bird.position;
                    var emission = _trails[i].emission;
                    emission.enabled = true;
                }
            }
        }

        /// <summary>
        /// Emits only by distance, 7 particles per unit moved, so a hovering bird leaves nothing.
        /// Each puff shrinks linearly to 30% size over its life.
        /// </summary>
        private ParticleSystem Trail(bool munin)
        {
            ParticleSystem trail = PairFx.Particles(transform, munin ? "trail M" : "trail H", Feathers.Smoke(), true);
            if (trail == null)
                return null;

            var main = trail.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            main.startSpeed = 0f;

            var emission = trail.emission;
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 7f;

            var shape = trail.shape;
            shape.enabled = false;

            var size = trail.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));

            PairFx.Fade(trail, munin ? PairFx.MuninGlow : PairFx.HuginGlow, 0.55f);
            trail.Play();
            return trail;
        }
    }

    internal sealed class WhirlLook : PairLook
    {
        /// <summary>
        /// Softer spring than SkyLook's, so this ring lags further behind Pl.
        /// </summary>
        internal static float RingSpring = 2.5f;
        internal static float RingDamp = 2.6f;
        /// <summary>
        /// Seconds taken for emission to ramp from zero to full rate.
        /// </summary>
        internal static float GrowSeconds = 1.5f;
        internal static float FeatherRate = 42f;
        internal static float DustRate = 40f;

        /// <summary>
        /// Parallel lists: Ring adds a system and its target rate together, and only on success, so
        /// indices stay matched.
        /// </summary>
        private readonly List<ParticleSystem> _systems = new List<ParticleSystem>();
        private readonly List<float> _rates = new List<float>();

        private Transform _ring;
        private Vector3 _ringVel;
        private float _born;
        private float _howlAt;
        private bool _ended;
        private bool _grown;

        internal override void Init(Player pl)
        {
            base.Init(pl);
            _ring = new GameObject("RavenWatch_WhirlRing").transform;
            Shadow.Outside(_ring.gameObject, Pl);
            _ring.position = pl.transform.position;

            // The blue and red feather rings each cover a 180° arc, with the red one started at
            // 180°, so together they close a full circle. The dust ring spans 360° alone.
            Ring("blue", Feathers.Feather(), PairFx.HuginGlow, 0f, 0.3f, 3.5f, 0.95f, FeatherRate, 180f);
            Ring("red", Feathers.Feather(), PairFx.MuninGlow, 180f, 0.3f, 3.5f, 0.95f, FeatherRate, 180f);
            Ring("dust", Feathers.Smoke(), new Color(0.55f, 0.48f, 0.38f), 0f, 0.15f, 0.6f, 0.3f, DustRate, 360f);

            _born = Time.time;
            // _howlAt equals the start time, so the first gust plays on the first LateUpdate.
            _howlAt = Time.time;
        }

        /// <summary>
        /// Builds one horizontal orbiting particle ring on _ring, treating the material as smoke
        /// when it matches Feathers.Smoke(). Emission starts at zero and LateUpdate raises it
        /// toward rate.
        /// </summary>
        private void Ring(string name, Material m, Color c, float startAngle, float up0, float up1, float alpha, float rate, float arc = 180f)
        {
            ParticleSystem ps = PairFx.Particles(_ring, name, m, false);
            if (ps == null)
                return;

            bool smoke = m == Feathers.Smoke();

            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 3.2f);
            main.startSize = smoke ? new ParticleSystem.MinMaxCurve(1.2f, 2.2f) : new ParticleSystem.MinMaxCurve(0.22f, 0.4f);
            main.startSpeed = 0f;

            var emission = ps.emission;
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = Whirl.Radius * 0.85f;
            // Smoke spawns in a thin band near the rim, while feathers spawn across the outer 70%
            // of the radius.
            shape.radiusThickness = smoke ? 0.15f : 0.7f;
            shape.arc = arc;
            ps.transform.localRotation = Quaternion.Euler(-90f, startAngle, 0f);
            ps.transform.localPosition = Vector3.up * 0.3f;

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            float orbit = smoke ? 1.4f : 1.9f;
            float radial = smoke ? 0f : -0.4f;
            velocity.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            // After the -90° X rotation, orbital Z spins particles around the vertical axis. Local
            // Z velocity between up0 and up1 makes them rise. A negative radial speed draws
            // feathers inward, forming a funnel.
            velocity.orbitalZ = new ParticleSystem.MinMaxCurve(orbit, orbit);
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.z = new ParticleSystem.MinMaxCurve(up0, up1);
            velocity.radial = new ParticleSystem.MinMaxCurve(radial, radial);

            var rotation = ps.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-3f, 3f);

            PairFx.Fade(ps, c, alpha);
            ps.Play();
            _systems.Add(ps);
            _rates.Add(rate);
        }

        /// <summary>
        /// The ring is eased out over 3.5 s instead of vanishing with this object.
        /// </summary>
        internal override void Finish()
        {
            _ended = true;
            if (_ring != null)
                PairFx.Ease(_ring.gameObject, 3.5f);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (!_ended && _ring != null)
                Destroy(_ring.gameObject);
        }

        private void LateUpdate()
        {
            if (Pl == null)
            {
                Finish();
                return;
            }

            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            transform.position = Pl.transform.position;
            _ringVel += ((Pl.transform.position - _ring.position) * RingSpring - _ringVel * RingDamp) * dt;
            _ring.position += _ringVel * dt;

            if (!_grown)
            {
                // Emission ramps with the square of progress: halfway through, at 0.75 s, a 42/s
                // ring emits 42 × 0.25 = 10.5/s. Once progress reaches 1, _grown stops further
                // updates and the full rates stay in place.
                float grow = Mathf.Clamp01((Time.time - _born) / GrowSeconds);
                _grown = grow >= 1f;
                for (int i = 0; i < _systems.Count; i++)
                {
                    if (_systems[i] == null)
                        continue;
                    var emission = _systems[i].emission;
                    emission.rateOverTime = _rates[i] * grow * grow;
                }
            }

            if (Time.time >= _howlAt)
            {
                // Gusts repeat every 1.4 to 2 seconds, one unit above Pl's position.
                _howlAt = Time.time + UnityEngine.Random.Range(1.4f, 2f);
                PairFx.Sound("pair_gust", Pl.transform.position + Vector3.up, 1.5f, 0.35f);
            }
        }
    }
}
