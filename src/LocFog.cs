/*
 * Builds and removes particle fog over ruined locations. Tick runs at most every two seconds and
 * wants fog for a location only when all of these hold: a local player and the smoke material
 * exist, the location is within 250 m horizontally, it is flagged for fog, built and ruined, and
 * its FogWhile conditions hold. A fog root is built from the placed parts on demand and kept per
 * location id; when no longer wanted it is faded out through FogDisperse if near, or destroyed
 * otherwise. A second, single fog follows the preview location. Make lays out the particle layers,
 * and RoofMist and FloorMist then emit particles by hand at roof and floor pieces.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class LocFog
    {
        private const float Every = 2f;
        private const float Reach = 250f;
        private const int Enough = 5;

        private static readonly Color MistA = new Color(0.55f, 0.68f, 0.95f, 0.22f);
        private static readonly Color MistB = new Color(0.38f, 0.50f, 0.85f, 0.16f);
        private static readonly Color FloorA = new Color(0.55f, 0.66f, 0.92f, 0.11f);
        private static readonly Color FloorB = new Color(0.42f, 0.52f, 0.82f, 0.07f);
        /// <summary>
        /// Fog root per location id; a null entry means none is built, so FromWorld is retried on
        /// the next tick.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _real = new Dictionary<string, GameObject>();
        /// <summary>
        /// Preview fog and the location it was built for; _lookOf is set even when FromFrame
        /// returns null, so a failed build is retried on each tick while the preview stays ruined.
        /// </summary>
        private static GameObject _look;
        private static Loc _lookOf;
        private static float _next;

        internal static bool IsFloor(string prefab) => prefab.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0;
        internal static bool IsRoof(string prefab) => prefab.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0;

        internal static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + Every;

            var me = Player.m_localPlayer;
            bool smoke = me != null && Feathers.Smoke() != null;
            foreach (var l in Locs.All)
            {
                _real.TryGetValue(l.Id, out var r);
                bool near = smoke && l.Where(out var c, out var _) && Flat(me.transform.position - c) < Reach;
                // An empty FogWhile means no extra condition; messages from the check are logged
                // on the location with a "fog: " prefix.
                bool want = near && l.Fog && l.Built && LocState.Ruined(l, LocState.StateOf(l)) &&
                      (l.FogWhile.Length == 0 || StoryCond.Holds(null, l.FogWhile, e => l.Log("fog: " + e)));

                if (!want)
                {
                    // Nearby fog fades out instead of vanishing; out of range it is destroyed at
                    // once. Either way the entry is cleared, so a dispersing root is no longer
                    // tracked and FogDisperse alone removes it.
                    if (near && r != null) Disperse(r);
                    else Drop(ref r);
                    r = null;
                }
                else if (r == null) r = FromWorld(l);

                _real[l.Id] = r;
            }

            var loc = LocPreview.Of;
            // The preview fog is dropped whenever its conditions fail or the previewed location
            // changes, then rebuilt below for the new location.
            if (!smoke || loc == null || !loc.Fog || LocPreview.State == 0 || !LocState.Ruined(loc, LocPreview.State) || loc != _lookOf)
                Drop(ref _look);
            if (smoke && loc != null && loc.Fog && LocPreview.State != 0 && LocState.Ruined(loc, LocPreview.State) && _look == null)
            {
                _look = FromFrame(loc);
                _lookOf = loc;
            }
        }

        /// <summary>
        /// Length of the offset in the ground plane, ignoring height: (3, 10, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 d)
        {
            d.y = 0f;
            return d.magnitude;
        }

        private static void Disperse(GameObject g)
        {
            if (g == null) return;
            // Disabling the manual emitters stops new particles; FogDisperse then pushes the
            // existing ones outward and destroys the whole root.
            foreach (var f in g.GetComponentsInChildren<FloorMist>(true)) f.enabled = false;
            foreach (var r in g.GetComponentsInChildren<RoofMist>(true)) r.enabled = false;
            g.AddComponent<FogDisperse>();
        }

        private static void Drop(ref GameObject g)
        {
            if (g != null) UnityEngine.Object.Destroy(g);
            g = null;
        }

        private static GameObject FromWorld(Loc l)
        {
            // Only the rotation from Where is used; the origin comes from the first part below.
            if (!l.Where(out var corner, out var rot)) return null;
            var local = l.Corners();
            var floors = l.Floors();
            var roofs = l.Roofs();
            if (local == null || floors == null || roofs == null) return null;

            var all = LocParts.All(l.Id);
            if (all.Count == 0) return null;

            var z = all[0];
            // Each part stores an offset under RavenWatch_bpAt; subtracting that offset, rotated
            // by rot, from the part's world position gives the origin. A part at (100, 0, 50) with
            // offset (2, 0, 0) and no rotation gives (98, 0, 50).
            Vector3 origin = z.transform.position - rot * z.GetZDO().GetVec3("RavenWatch_bpAt", Vector3.zero);
            return Make(origin, rot, local, floors, roofs);
        }

        private static GameObject FromFrame(Loc of)
        {
            if (!BlueprintFrame.Get(of.Id, out var origin, out var rot)) return null;
            var local = new List<Vector3>();
            var floors = new List<Vector3>();
            var roofs = new List<Vector3>();
            foreach (var p in Blueprint.Around(origin, 60f))
            {
                var z = p.GetComponent<ZNetView>();
                // Keeps only pieces that LocParts.Place assigns to this location and whose
                // RavenWatch_bpOf string is empty; at is the local position used for the
                // footprint, and fewer than five such pieces yield no fog.
                if (!LocParts.Place(z, out var id, out var at) || id != of.Id || z.GetZDO().GetString("RavenWatch_bpOf", "").Length > 0) continue;
                local.Add(at);
                string n = Utils.GetPrefabName(p.gameObject);
                if (IsFloor(n)) floors.Add(at);
                if (IsRoof(n)) roofs.Add(at);
            }
            return local.Count >= Enough ? Make(origin, rot, local, floors, roofs) : null;
        }

        private static GameObject Make(Vector3 c, Quaternion rot, List<Vector3> local, List<Vector3> floors, List<Vector3> roofs)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue, top = float.MinValue;
            foreach (var p in local)
            {
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
                top = Mathf.Max(top, p.y);
            }
            float sx = maxX - minX, sz = maxZ - minZ;

            var g = new GameObject("RavenWatch_LocFog");
            // Layers are children in this root's local space, so list positions are relative to
            // origin and rot.
            g.transform.SetPositionAndRotation(c, rot);

            // With roof pieces the mist layer has a zero box and zero rate, and RoofMist supplies
            // every particle. Without roofs a box emitter spans the footprint plus 4 m on each
            // side, 1 m below the top piece: x from -4 to 6 gives a box 18 wide centred at x = 1.
            if (roofs.Count > 0)
            {
                var col = Layer(g.transform, "mist", Vector3.zero, Vector3.zero,
                    new Vector2(5f, 9f), new Vector2(14f, 20f), 0f, 160, MistA, MistB, ParticleSystemRenderMode.Billboard);
                col.gameObject.AddComponent<RoofMist>().Begin(col, roofs);
            }
            else
                Layer(g.transform, "mist", new Vector3((minX + maxX) / 2f, top - 1.0f, (minZ + maxZ) / 2f), new Vector3(sx + 8f, 4f, sz + 8f),
                    new Vector2(6f, 11f), new Vector2(14f, 20f), 7f, 160, MistA, MistB, ParticleSystemRenderMode.Billboard);

            if (floors.Count > 0)
            {
                // Floor fog exists only with floor pieces and is emitted solely by FloorMist.
                var fog = Layer(g.transform, "floor", Vector3.zero, Vector3.zero,
                    new Vector2(3.0f, 6.0f), new Vector2(12f, 18f), 0f, 300, FloorA, FloorB, ParticleSystemRenderMode.HorizontalBillboard);
                fog.gameObject.AddComponent<FloorMist>().Begin(fog, floors);
            }

            return g;
        }

        private static ParticleSystem Layer(Transform parent, string name, Vector3 at, Vector3 box,
            Vector2 size, Vector2 life, float rate, int max, Color a, Color b, ParticleSystemRenderMode mode)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;

            var p = go.AddComponent<ParticleSystem>();
            // Unity rejects setting duration while a system plays, and a freshly added
            // ParticleSystem can already be running, so it is stopped and cleared first.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = p.main;
            main.loop = true;
            main.prewarm = true;
            main.playOnAwake = true;
            main.duration = 10f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.08f);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.gravityModifier = 0f;
            main.maxParticles = max;

            var emission = p.emission;
            emission.rateOverTime = rate;

            var shape = p.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box;

            var vel = p.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.12f, 0.12f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.02f, 0.03f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.12f, 0.12f);

            var rot = p.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);

            var col = p.colorOverLifetime;
            col.enabled = true;
            var fade = new Gradient();
            // Alpha ramps from 0 to full over the first quarter of life and back to 0 after 70%,
            // multiplying the start colour's alpha.
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                        new GradientAlphaKey(1f, 0.70f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(fade);

            var anim = p.textureSheetAnimation;
            anim.enabled = true;
            anim.numTilesX = 2;
            anim.numTilesY = 2;
            anim.animation = ParticleSystemAnimationType.WholeSheet;
            // Frame speed 0 keeps each particle on the random one of the four 2x2 tiles picked at
            // birth.
            anim.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            anim.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Feathers.Smoke();
            r.renderMode = mode;
            r.maxParticleSize = 4f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            p.Play();
            return p;
        }
    }

    /// <summary>
    /// Fades a fog root out. On Start every particle system stops emitting, runs 1.25 times faster
    /// and pushes its particles radially outward; after 16 s the root is destroyed.
    /// </summary>
    internal sealed class FogDisperse : MonoBehaviour
    {
        private const float Span = 16f;
        private const float Push = 0.6f;
        private const float Quicker = 1.25f;

        private float _t;
        private ParticleSystem[] _ps;

        private void Start()
        {
            _ps = GetComponentsInChildren<ParticleSystem>(true);
            foreach (var p in _ps)
            {
                var em = p.emission;
                em.enabled = false;

                var main = p.main;
                main.simulationSpeed = Quicker;

                var vel = p.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.Local;
                // Local space with only a radial term moves particles straight away from each
                // system's centre, and the drift set by Layer is zeroed.
                vel.x = vel.y = vel.z = new ParticleSystem.MinMaxCurve(0f);
                vel.radial = new ParticleSystem.MinMaxCurve(Push);
            }
        }

        private void Update()
        {
            _t += Time.deltaTime;
            if (_t > Span)
            {
                Destroy(gameObject);
                return;
            }
            foreach (var p in _ps)
            {
                if (p == null) continue;
                var vel = p.velocityOverLifetime;
                // Push grows linearly with time: 0.6 at first, 3.0 after 4 s, 10.2 at the 16 s
                // cutoff.
                vel.radial = new ParticleSystem.MinMaxCurve(Push * (1f + _t));
            }
        }
    }

    /// <summary>
    /// Emits roof mist by hand at random roof piece positions, about seven particles per second.
    /// </summary>
    internal sealed class RoofMist : MonoBehaviour
    {
        private const float Rate = 7f;
        private const float Aside = 2.5f;

        private ParticleSystem _ps;
        private List<Vector3> _roofs;
        private float _owed;

        internal void Begin(ParticleSystem ps, List<Vector3> roofs)
        {
            _ps = ps;
            _roofs = roofs;
            // Prefills 20 s of history: each pass emits 7 particles and advances the system 1 s
            // without restarting, giving up to 140 particles before Play, under the layer's cap of
            // 160.
            for (int i = 0; i < 20; i++)
            {
                Lay(Mathf.RoundToInt(Rate));
                _ps.Simulate(1f, true, false, false);
            }
            _ps.Play();
        }

        private void Update()
        {
            if (_ps == null || _roofs == null) return;

            // Fractional debt carries across frames: at 60 fps each frame adds about 0.117, so one
            // particle leaves roughly every ninth frame.
            _owed += Rate * Time.deltaTime;
            int n = Mathf.FloorToInt(_owed);
            if (n <= 0) return;
            _owed -= n;
            Lay(n);
        }

        private void Lay(int n)
        {
            // The layer's parent is the fog root, whose transform turns the stored local roof
            // positions into world points.
            var mine = transform.parent;
            var e = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            for (int i = 0; i < n; i++)
            {
                Vector3 at = mine.TransformPoint(_roofs[UnityEngine.Random.Range(0, _roofs.Count)]);
                at.x += UnityEngine.Random.Range(-Aside, Aside);
                at.z += UnityEngine.Random.Range(-Aside, Aside);
                // Each particle is jittered up to 2.5 m sideways and lifted 0.4 to 2.2 m above its
                // roof point.
                at.y += UnityEngine.Random.Range(0.4f, 2.2f);
                e.position = at;
                _ps.Emit(e, 1);
            }
        }
    }

    /// <summary>
    /// Emits ground-hugging fog at floor pieces, about 18 particles per second, placing each on the
    /// piece surface found below it.
    /// </summary>
    internal sealed class FloorMist : MonoBehaviour
    {
        private const float Rate = 18f;
        private const float Aside = 1.2f;

        private static readonly int Mask = LayerMask.GetMask("piece", "piece_nonsolid");

        private ParticleSystem _ps;
        private List<Vector3> _floors;
        private float _owed;

        internal void Begin(ParticleSystem ps, List<Vector3> floors)
        {
            _ps = ps;
            _floors = floors;
            // 16 passes of 18 particles prefill up to 288, just under the cap of 300.
            for (int i = 0; i < 16; i++)
            {
                Lay(Mathf.RoundToInt(Rate));
                _ps.Simulate(1f, true, false, false);
            }
            _ps.Play();
        }

        private void Update()
        {
            if (_ps == null || _floors == null) return;

            _owed += Rate * Time.deltaTime;
            int n = Mathf.FloorToInt(_owed);
            if (n <= 0) return;
            _owed -= n;
            Lay(n);
        }

        private void Lay(int n)
        {
            var mine = transform.parent;
            var e = new ParticleSystem.EmitParams();
            for (int i = 0; i < n; i++)
            {
                Vector3 at = mine.TransformPoint(_floors[UnityEngine.Random.Range(0, _floors.Count)]);
                at.x += UnityEngine.Random.Range(-Aside, Aside);
                at.z += UnityEngine.Random.Range(-Aside, Aside);

                // Casts 1.6 m down from 0.8 m above the jittered point against piece layers. A
                // miss drops that particle, so gaps beside floors stay clear and the real rate can
                // fall below 18.
                if (Physics.Raycast(at + Vector3.up * 0.8f, Vector3.down, out var hit, 1.6f, Mask))
                {
                    e.position = hit.point + Vector3.up * 0.15f;
                    e.applyShapeToPosition = false;
                    _ps.Emit(e, 1);
                }
            }
        }
    }
}
