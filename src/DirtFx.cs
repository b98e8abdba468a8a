using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WeldaVex
{
    // the dirt the raven brings home, seen. mud and blood and ash and dry mud. at
    // stage two or more it drops off his feathers and lies on the ground, and a
    // handful of dark flies stay with him for as long as he stays dirty.
    internal static class DirtFx
    {
        internal static float DirtyEveryMin = 8f;
        internal static float DirtyEveryMax = 14f;
        internal static float FilthyEveryMin = 4f;
        internal static float FilthyEveryMax = 8f;
        internal static float Near = 40f;
        internal static float DropScale = 1f;

        // the flies: a tiny dark cloud of actual flies rather than a fog - they
        // bunch, part, cross his front and circle, staying with him when he moves.
        internal static float FlySize = 0.035f;
        internal static float FlyRadius = 0.22f;
        internal static float FlyAccel = 9f;
        internal static float FlySpeed = 1.6f;
        internal static float FlyDrag = 2.2f;
        internal static int FlyMost = 3;

        // one per ravens seen by this game's eyes (their own and anyone else's),
        // so another player sees the dirt on a raven on their shoulder, and
        // DropDirt makes something fall where he carries it.
        private static readonly Dictionary<ShoulderLife, Fx> On = new Dictionary<ShoulderLife, Fx>();
        private static readonly List<ShoulderLife> Gone = new List<ShoulderLife>();
        private static readonly List<Player> Players = new List<Player>();
        private sealed class Fx
        {
            internal Transform Body;
            internal ParticleSystem Drops;
            internal DirtFlies Flies;
            internal float NextDrop;
            internal int Seen;        // the pass this one was last drawn in
        }

        private static int _tick;
        /// <summary>
        /// Once set, every later Tick returns at once, so one exception turns the dirt off for the
        /// rest of the session rather than logging every frame.
        /// </summary>
        private static bool _failed;
        internal static void Tick()
        {
            Player me = Player.m_localPlayer;
            // Nothing is drawn without a local player, because the range check is centred on them.
            if (me == null || _failed) return;
            try
            {
                // Players is a shared buffer that GetPlayersInRange fills, so it is emptied before
                // the call and again after the loop.
                Players.Clear();
                _tick++;
                Player.GetPlayersInRange(me.transform.position, Near, Players);

                foreach (Player p in Players)
                {
                    // Each player has two ravens, Hugin (false) and Munin (true), and each is
                    // checked on its own.
                    foreach (bool munin in new[] { false, true })
                    {
                        ShoulderLife life = Shoulder.LifeOf(p, munin);
                        if (life == null) continue;
                        int kind;
                        int stage = Bath.Seen(p, munin, out kind);
                        Fx f;
                        On.TryGetValue(life, out f);
                        // An Fx is only created once a raven reaches stage 2. One that already
                        // exists keeps going below stage 2, so Show can set its flies to zero and
                        // stop its drops.
                        if (stage < 2 && f == null) continue;    // clean: nothing to draw
                        if (f == null)
                        {
                            f = Make(life);
                            if (f == null) continue;    // try again next pass
                            On[life] = f;
                        }
                        // This marks the Fx as seen; the sweep below relies on it.
                        f.Seen = _tick;
                        Show(f, stage, kind);
                    }
                }
                // no pass before this one = gone out of range, or the shoulder empty
                Players.Clear();
                // Gone gathers the keys during the loop and removes them afterwards, because a
                // Dictionary cannot be changed while it is being enumerated.
                foreach (KeyValuePair<ShoulderLife, Fx> kv in On)
                {
                    // The key compares to null through Unity's destroyed-object check, so a raven
                    // whose object has been destroyed, or whose bone is gone, is dropped here.
                    if (kv.Key == null || kv.Value.Body == null) { Gone.Add(kv.Key); continue; }
                    // A raven that is still alive but was not seen this pass loses its flies but
                    // keeps its Fx, so it comes back without a rebuild.
                    if (kv.Value.Seen != _tick && kv.Value.Flies != null) kv.Value.Flies.Want = 0;
                }
                foreach (ShoulderLife dead in Gone) On.Remove(dead);
                Gone.Clear();
            }
            catch (Exception ex)
            {
                _failed = true;
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven dirt fx failed: " + ex);
            }
        }

        /// <summary>
        /// Flies by stage and kind. Below stage 3 only kinds 2 and 3 get one fly, and only at stage
        /// 2. From stage 3 every kind but 1 gets FlyMost. Kind 1 never gets flies.
        /// </summary>
        private static int FliesFor(int stage, int kind)
        {
            if (stage < 3)
            {
                return (stage >= 2 && (kind == 2 || kind == 3)) ? 1 : 0;
            }
            return kind == 1 ? 0 : FlyMost;
        }
        private static void Show(Fx f, int stage, int kind)
        {
            if (f.Flies != null) f.Flies.Want = FliesFor(stage, kind);
            // The drop timer is reset when the raven is clean or hidden, so the next drop is
            // planned from scratch.
            if (stage < 2 || !f.Body.gameObject.activeInHierarchy)
            {
                f.NextDrop = 0f;
                return;
            }
            // A zero timer means no drop is planned yet. The first drop comes 1 to 4 seconds
            // later, not at once.
            if (f.NextDrop <= 0f)
            {
                f.NextDrop = Time.time + UnityEngine.Random.Range(1f, 4f);
                return;
            }
            if (Time.time < f.NextDrop) return;
            // At stage 3 and above a drop comes every 4 to 8 seconds; at stage 2, every 8 to 14.
            f.NextDrop = Time.time + (stage >= 3
                ? UnityEngine.Random.Range(FilthyEveryMin, FilthyEveryMax)
                : UnityEngine.Random.Range(DirtyEveryMin, DirtyEveryMax));
            Drop(f, kind);
        }
        private static void Drop(Fx f, int kind)
        {
            if (f == null || f.Drops == null) return;
            ParticleSystem.MainModule m = f.Drops.main;
            // Gravity by kind: 1 at 0.12, 3 at 0.05, 2 at 1.5, anything else at 1.2. The per-kind
            // velocities below only make sense together with these values.
            m.gravityModifier = kind == 1 ? 0.12f : (kind == 3 ? 0.05f : (kind == 2 ? 1.5f : 1.2f));
            // Random.Range with ints excludes the upper bound. Kind 1 gives 4 to 7 particles,
            // kinds 2 and 3 give 2 to 4, and the rest give 2 or 3.
            int n = kind == 1 ? UnityEngine.Random.Range(4, 8) : ((kind == 3 || kind == 2) ? UnityEngine.Random.Range(2, 5) : UnityEngine.Random.Range(2, 4));
            // Particles start slightly below the body, so they leave from underneath him.
            Vector3 at = f.Body.position - Vector3.up * 0.04f;
            float scale = DropScale;
            for (int i = 0; i < n; i++)
            {
                ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
                ep.position = at + UnityEngine.Random.insideUnitSphere * 0.05f;
                ep.applyShapeToPosition = false;
                Vector3 d = UnityEngine.Random.insideUnitSphere;
                // The random spread stays horizontal; any vertical motion comes only from the
                // kind's own term and from gravity.
                d.y = 0f;
                switch (kind)
                {
                    case 1: // mud
                        ep.velocity = d * 0.15f + Vector3.up * 0.05f;
                        ep.startColor = Color.Lerp(new Color(0.30f, 0.29f, 0.28f, 0.95f), new Color(0.55f, 0.53f, 0.50f, 0.9f), UnityEngine.Random.value);
                        ep.startSize = UnityEngine.Random.Range(0.025f, 0.045f) * scale;
                        ep.startLifetime = UnityEngine.Random.Range(2.2f, 3.2f);
                        break;
                    case 3: // dry mud: crusty chips, just settling
                        ep.velocity = d * 0.18f;
                        ep.startColor = Color.Lerp(new Color(0.42f, 0.38f, 0.31f, 0.7f), new Color(0.58f, 0.52f, 0.43f, 0.6f), UnityEngine.Random.value);
                        ep.startSize = UnityEngine.Random.Range(0.06f, 0.1f) * scale;
                        ep.startLifetime = UnityEngine.Random.Range(1.5f, 2.2f);
                        break;
                    case 2: // blood: drops that just fall
                        ep.velocity = d * 0.06f - Vector3.up * 0.1f;
                        ep.startColor = Color.Lerp(new Color(0.35f, 0.01f, 0.01f, 1f), new Color(0.55f, 0.04f, 0.03f, 1f), UnityEngine.Random.value);
                        ep.startSize = UnityEngine.Random.Range(0.022f, 0.032f) * scale;
                        ep.startLifetime = 1.2f;
                        break;
                    default: // ash: flakes, drifting down
                        ep.velocity = d * 0.14f - Vector3.up * 0.15f;
                        ep.startColor = Color.Lerp(new Color(0.18f, 0.12f, 0.05f, 1f), new Color(0.32f, 0.22f, 0.10f, 1f), UnityEngine.Random.value);
                        ep.startSize = UnityEngine.Random.Range(0.035f, 0.055f) * scale;
                        ep.startLifetime = 1.4f;
                        break;
                }
                f.Drops.Emit(ep, 1);
            }
        }
        private static Fx Make(ShoulderLife life)
        {
            // The last argument is false. If the bone is not found, the effects hang off the
            // raven's root transform.
            Transform body = RavenBones.Find(life.transform, "Spine1", false);
            if (body == null) body = life.transform;
            Material mat = RavenAura.Dot();
            Fx f = new Fx { Body = body };

            GameObject go = new GameObject("RavenWatch_Dirt");
            go.transform.SetParent(body, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A new system may already be playing. It is stopped and cleared so the modules can be
            // set up before Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // World space lets dropped particles stay where they fell as he flies on, instead of
            // being carried along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // With rateOverTime at 0 and the shape turned off, only Drop's explicit Emit calls
            // create particles, and they go exactly where Drop puts them.
            main.maxParticles = 50;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = false;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Fade(0.05f, 0.7f));
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.04f);
            noise.frequency = 1.2f;
            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            if (mat != null) rend.sharedMaterial = mat;
            ps.Play();
            f.Drops = ps;

            // the flies: a second little system that never emits, whose particles we
            // push ourselves into orbit every frame (DirtFlies) - a cloud read as
            // individual flies that find their own way around, not a fog behind him
            GameObject fo = new GameObject("RavenWatch_Flies");
            fo.transform.SetParent(body, false);
            ParticleSystem fp = fo.AddComponent<ParticleSystem>();
            fp.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule fm = fp.main;
            fm.loop = true;
            fm.playOnAwake = false;
            fm.scalingMode = ParticleSystemScalingMode.Shape;
            fm.simulationSpace = ParticleSystemSimulationSpace.World;
            // The limit matches FlyMost, and DirtFlies holds only 3 particles. Raising FlyMost
            // above 3 adds nothing, because Want is clamped to the array size.
            fm.maxParticles = FlyMost;
            ParticleSystem.EmissionModule fe = fp.emission;
            fe.rateOverTime = 0f;
            ParticleSystem.ShapeModule fsh = fp.shape;
            fsh.enabled = false;
            ParticleSystemRenderer frend = fo.GetComponent<ParticleSystemRenderer>();
            if (mat != null) frend.sharedMaterial = mat;
            fp.Play();
            f.Flies = fo.AddComponent<DirtFlies>();
            f.Flies.Init(body, fp);
            return f;
        }

        // grow in fast, hold, fade last
        private static Gradient Fade(float inTo, float outFrom)
        {
            Gradient g = new Gradient();
            // Alpha runs 0 → 1 by inTo, holds until outFrom, then fades to 0. With (0.05, 0.7), a
            // particle living 2 s is fully visible by 0.1 s and starts fading at 1.4 s.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, inTo), new GradientAlphaKey(1f, outFrom), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        // drop a bit of dirt off him right now (and set his flies for his stage),
        // and say so
        internal static string DropNow(bool munin)
        {
            // Meant for the local player. If no player is in game, LifeOf receives null.
            Player me = Player.m_localPlayer;
            ShoulderLife life = Shoulder.LifeOf(me, munin);
            if (life == null) return Plugin.RavenName(munin) + " не на плечі.";
            int kind;
            int stage = Bath.Seen(me, munin, out kind);
            Fx f;
            // Unlike Tick, this creates an Fx even for a clean raven, so a drop can be tried at
            // any stage.
            if (!On.TryGetValue(life, out f)) { f = Make(life); if (f == null) return "no fx"; On[life] = f; }
            if (f.Flies != null) f.Flies.Want = FliesFor(stage, kind);
            Drop(f, kind);
            // kind is used directly as an index into Bath.KindIds.
            return Plugin.RavenName(munin) + ": a bit of " + Bath.KindIds[kind] + " off (stage " + stage + ", flies " + (f.Flies != null ? f.Flies.Want : 0) + ")";
        }
    }

    // The flies. Each one has its own place it's heading for, somewhere on a small
    // sphere a little out and above him, and picks a new one now and then, so the
    // flies stay in a cloud around him wherever he goes.
    internal sealed class DirtFlies : MonoBehaviour
    {
        /// <summary>
        /// A value above the array length is clamped to it in LateUpdate.
        /// </summary>
        internal int Want;                                  // 0..FlyMost
        private Transform _body;
        private ParticleSystem _ps;
        /// <summary>
        /// The last centre position. The difference between frames moves the whole cloud along with
        /// him.
        /// </summary>
        private Vector3 _was;
        private int _have;
        /// <summary>
        /// Fixed at 3 slots, so every per-fly array must keep the same length.
        /// </summary>
        private readonly ParticleSystem.Particle[] _p = new ParticleSystem.Particle[3];
        private readonly Vector3[] _pos = new Vector3[3];
        private readonly Vector3[] _vel = new Vector3[3];
        private readonly Vector3[] _aim = new Vector3[3];
        private readonly float[] _next = new float[3];
        private readonly float[] _phase = new float[3];
        private static MethodInfo Set;
        /// <summary>
        /// The invoke arguments are reused, so the reflective call does not allocate a new array
        /// every frame.
        /// </summary>
        private readonly object[] _args = new object[3];

        internal void Init(Transform body, ParticleSystem ps)
        {
            _body = body;
            _ps = ps;
            _was = Center();
        }

        private Vector3 Center()
        {
            return _body.position + Vector3.up * 0.06f;
        }
        private static Vector3 Aim()
        {
            Vector3 d = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.6f, 1f) * DirtFx.FlyRadius;
            // Aim points are folded into the upper half and pushed slightly above the centre, so
            // flies never aim below him.
            d.y = (Mathf.Abs(d.y) * 0.6f) + 0.02f;
            return d;
        }
        private void LateUpdate()
        {
            if (_body == null || _ps == null) return;
            int want = Mathf.Clamp(Want, 0, _p.Length);
            Vector3 c = Center();
            Vector3 move = c - _was;
            _was = c;
            // A jump of more than 2 m in one frame is treated as a teleport.
            if (move.sqrMagnitude > 4f) move = Vector3.zero;    // a teleport: no point flying after the old place
            // dt is capped at 0.05 s, so a long frame cannot throw the flies off course.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            float now = Time.time;
            while (_have < want)
            {
                _pos[_have] = c + Aim();
                _vel[_have] = UnityEngine.Random.onUnitSphere * 0.3f;
                _aim[_have] = Aim();
                _next[_have] = now;
                _phase[_have] = UnityEngine.Random.value * 10f;
                _have++;
            }
            // Extra flies are dropped from the end. The particle count passed to SetParticles
            // shrinks with them.
            if (_have > want) _have = want;
            if (_have == 0)
            {
                // With zero flies SetParticles is never called, so leftover particles are cleared
                // here.
                if (_ps.particleCount > 0) _ps.Clear();
                return;
            }
            for (int i = 0; i < _have; i++)
            {
                // where they're heading changes now and then, so the cloud itself seems
                // to fold over
                if (now >= _next[i])
                {
                    _aim[i] = Aim();
                    _next[i] = now + UnityEngine.Random.Range(0.12f, 0.5f);
                }
                _pos[i] += move;                                // the cloud is his
                Vector3 to = (c + _aim[i]) - _pos[i];
                if (to.sqrMagnitude > 1f)                       // more than a metre off somehow: bring it back rather than chase
                {
                    _pos[i] = c + Aim();
                    _vel[i] = Vector3.zero;
                }
                else
                {
                    // Acceleration is capped at FlyAccel but scales down close to the target. At
                    // 0.05 m, 0.05×60 = 3 < 9, so the fly eases in and does not overshoot much.
                    _vel[i] += to.normalized * Mathf.Min(DirtFx.FlyAccel, to.magnitude * 60f) * dt;
                    // Drag is clamped to 0..1, so a large dt cannot flip the velocity. At dt 0.05
                    // the factor is 1 − 2.2×0.05 = 0.89.
                    _vel[i] *= Mathf.Clamp01(1f - DirtFx.FlyDrag * dt);
                    if (_vel[i].sqrMagnitude > DirtFx.FlySpeed * DirtFx.FlySpeed)
                        _vel[i] = _vel[i].normalized * DirtFx.FlySpeed;
                    _pos[i] += _vel[i] * dt;
                    ParticleSystem.Particle part = _p[i];
                    part.position = _pos[i];
                    // A fast sine on size reads as wing flicker; the slower one on colour adds
                    // sheen.
                    part.startSize = DirtFx.FlySize * (0.85f + 0.15f * Mathf.Sin((now + _phase[i]) * 70f));
                    part.startColor = Color32.Lerp(new Color32(18, 38, 14, 255), new Color32(52, 92, 30, 255), 0.5f + 0.5f * Mathf.Sin((now + _phase[i]) * 9f));
                    part.startLifetime = 10f;                   // a fly doesn't age out; it's dismissed, not dead
                    part.remainingLifetime = 10f;
                    part.velocity = Vector3.zero;               // we move it ourselves
                    _p[i] = part;
                }
            }
            // SetParticles is looked up by reflection, once, for the (Particle[], int, int)
            // overload. If it is not found, the flies are simply never drawn.
            if (Set == null) Set = typeof(ParticleSystem).GetMethod("SetParticles", new[] { typeof(ParticleSystem.Particle[]), typeof(int), typeof(int) });
            if (Set == null) return;
            _args[0] = _p; _args[1] = _have; _args[2] = 0;
            Set.Invoke(_ps, _args);
        }
    }
}
