/*
 * Water-surface lookup and splash particles, plus two Harmony hooks on Character that track damage
 * to the local player. SurfaceAt and VolumeAt pick the water volume whose collider footprint holds
 * a point, caching each volume's collider in Vols. Ring and Spray build two world-space particle
 * systems on first use through Make, then emit particles one at a time by hand. The ApplyDamage
 * prefix stamps WeakPassive.LastHit and LastFoe for real blows. The SetHealth prefix passes the
 * health before the change to the postfix through __state, so the postfix can work out the loss
 * and treat it as a blow only if it falls within half a second of that stamp.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;
namespace WeldaVex
{
    internal static class WaterFx
    {
        internal static float RingSize = 0.55f;
        internal static float RingLife = 1.4f;
        internal static float DropSpeed = 1.6f;
        private static ParticleSystem _rings;
        private static ParticleSystem _drops;
        private static bool _failed;
        private static int _solidMask;
        private static Material _ringMat;
        /// <summary>
        /// Adds Bath.Sink to the height and snaps the result to the global water level when it is
        /// within 0.3 of it. For example, a level of 30.1 against a water level of 30 returns 30.
        /// Without a ZoneSystem, water equals level, so the level is returned unchanged.
        /// </summary>
        internal static float FaceAt(Vector3 raven)
        {
            float level = raven.y + Bath.Sink;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : level;
            return Mathf.Abs(level - water) < 0.3f ? water : level;
        }
        internal static float SurfaceAt(Vector3 at)
        {
            // A calm (built) volume is sampled with wave factor 0, so its surface is flat. Other
            // volumes are sampled with wave factor 1. With no volume at the point, the result
            // falls back to the global water level, then to the point's own height.
            bool calm;
            WaterVolume w = VolumeAt(at, out calm);
            if (w != null) return w.GetWaterSurface(at, calm ? 0f : 1f);
            return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : at.y;
        }
        /// <summary>
        /// A volume qualifies only when the point lies inside its collider bounds on X and Z. A
        /// built volume is returned at once, with calm set, if the point is also inside the bounds
        /// grown slightly, which adds the height check. Otherwise the first non-built volume whose
        /// footprint matched is returned, or null.
        /// </summary>
        internal static WaterVolume VolumeAt(Vector3 at, out bool calm)
        {
            calm = false;
            WaterVolume open = null;
            foreach (WaterVolume w in WaterVolume.Instances)
            {
                Vol v = Of(w);
                if (v == null) continue;
                Bounds bo = v.Box.bounds;
                if (at.x < bo.min.x || at.x > bo.max.x || at.z < bo.min.z ||
                    at.z > bo.max.z) continue;
                if (!v.Built)
                {
                    if (open == null) open = w;
                    continue;
                }
                // Bounds.Expand grows the total size, so 0.6 adds 0.3 on each side, including
                // above and below the box.
                bo.Expand(0.6f);
                if (bo.Contains(at)) { calm = true; return w; }
            }
            return open;
        }

        /// <summary>
        /// Cached per-volume data: the volume's collider and whether the volume sits on or under a
        /// Piece.
        /// </summary>
        private sealed class Vol
        {
            internal Collider Box;
            internal bool Built;
        }

        /// <summary>
        /// Can hold null values for volumes that have no collider, so those are not looked up
        /// again.
        /// </summary>
        private static readonly
            System.Collections.Generic.Dictionary<WaterVolume, Vol> Vols =
            new System.Collections.Generic.Dictionary<WaterVolume, Vol>();

        /// <summary>
        /// Returns the cached entry only while its collider still exists. A cached null means no
        /// collider and returns null without a new lookup.
        /// </summary>
        private static Vol Of(WaterVolume w)
        {
            if (w == null) return null;
            if (Vols.TryGetValue(w, out Vol hit))
                return hit != null && hit.Box != null ? hit : null;
            // Past 256 entries, drops keys whose volume has been destroyed (Unity null) before
            // adding a new one, which keeps the cache from growing without end.
            if (Vols.Count > 256)
            {
                var dead =
                    new System.Collections.Generic.List<WaterVolume>();
                foreach (WaterVolume z in Vols.Keys)
                    if (z == null) dead.Add(z);
                foreach (WaterVolume z in dead) Vols.Remove(z);
            }
            Collider c = w.GetComponent<Collider>();
            hit = c != null
                ? new Vol
                {
                    Box = c,
                    Built = w.GetComponentInParent<Piece>() != null
                }
                : null;
            Vols[w] = hit;
            return hit;
        }

        /// <summary>
        /// The layer mask is built on the first call, with 0 as the "not yet built" marker. The ray
        /// starts 3 above the water and runs 3.2 down, so it reaches 0.2 below the surface,
        /// ignoring triggers. The result is true only if a solid surface is hit higher than 0.1
        /// below the water.
        /// </summary>
        internal static bool Covered(Vector3 at, float water)
        {
            if (_solidMask == 0)
                _solidMask = LayerMask.GetMask("Default", "static_solid",
                    "piece", "Default_small", "vehicle");
            return Physics.Raycast(new Vector3(at.x, water + 3f, at.z),
                Vector3.down, out RaycastHit hit, 3.2f, _solidMask,
                QueryTriggerInteraction.Ignore) &&
                   hit.point.y > water - 0.1f;
        }

        internal static void Ring(Vector3 at, float size)
        {
            if (!Make()) return;
            var e = new ParticleSystem.EmitParams();
            e.position = at + Vector3.up * 0.02f;
            e.applyShapeToPosition = false;
            e.startSize = RingSize * size;
            // The lerp clamps its factor, so size 1 or less keeps the base lifetime and size 2 or
            // more gives 1.4 times. For example, size 1.5 gives a start size of 0.825 and a
            // lifetime of 1.4 × 1.2 = 1.68.
            e.startLifetime = RingLife * Mathf.Lerp(1f, 1.4f, size - 1f);
            e.startColor = new Color(0.85f, 0.93f, 1f, 0.55f);
            e.velocity = Vector3.zero;
            _rings.Emit(e, 1);
        }

        internal static void Spray(Vector3 at, int n, float power)
        {
            if (!Make()) return;
            // Each drop starts at a random spot within 0.15 of the point. It moves outward along
            // the same direction at 0.7 and upward at 0.6–1, all scaled by DropSpeed × power. The
            // drop system's gravity then pulls it down. An n of zero or less emits nothing.
            for (int i = 0; i < n; i++)
            {
                Vector2 c = Random.insideUnitCircle;
                var e = new ParticleSystem.EmitParams();
                e.position = at + new Vector3(c.x, 0.03f, c.y) * 0.15f;
                e.applyShapeToPosition = false;
                e.velocity = (new Vector3(c.x, 0f, c.y) * 0.7f +
                              Vector3.up *
                              Random.Range(0.6f, 1f)) * DropSpeed * power;
                e.startSize = Random.Range(0.014f, 0.03f);
                e.startLifetime = Random.Range(0.45f, 0.75f);
                e.startColor =
                    new Color(0.86f, 0.94f, 1f, Random.Range(0.6f, 0.9f));
                _drops.Emit(e, 1);
            }
        }

        private static bool Make()
        {
            // After one failure it never tries again and the effects stay silent for the session.
            if (_failed) return false;
            if (_rings != null && _drops != null) return true;
            try
            {
                // Both systems hang under one host kept across scene loads, so they are built once
                // per session.
                var host = new GameObject("RavenWatch_WaterFx");
                UnityEngine.Object.DontDestroyOnLoad(host);
                var rg = new GameObject("Rings");
                rg.transform.SetParent(host.transform, false);
                // Rings: at most 60, no gravity. They grow from a quarter of their size to full
                // over their life, fade out after the first 10%, and render as horizontal
                // billboards so they lie flat.
                _rings = Sys(rg, 60, 0f);
                var sol = _rings.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f,
                    new AnimationCurve(new Keyframe(0f, 0.25f),
                        new Keyframe(1f, 1f, 0.6f, 0f)));
                var cll = _rings.colorOverLifetime;
                cll.enabled = true;
                cll.color = new ParticleSystem.MinMaxGradient(Fade(0.1f));
                var rr = rg.GetComponent<ParticleSystemRenderer>();
                rr.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
                Material rm = RingMat();
                if (rm != null) rr.sharedMaterial = rm;

                var dg = new GameObject("Drops");
                dg.transform.SetParent(host.transform, false);
                // Drops: at most 150, full gravity, fully opaque until 60% of their life and then
                // fading out.
                _drops = Sys(dg, 150, 1f);
                var dcl = _drops.colorOverLifetime;
                dcl.enabled = true;
                dcl.color = new ParticleSystem.MinMaxGradient(Fade(0.6f));
                var dr = dg.GetComponent<ParticleSystemRenderer>();
                Material dot = RavenAura.Dot();
                if (dot != null) dr.sharedMaterial = dot;
                return true;
            }
            catch (Exception e)
            {
                _failed = true;
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Raven water fx failed: " + e.Message);

                return false;
            }
        }

        /// <summary>
        /// Sets up a system that never emits on its own: zero rate, shape off, no play on awake. It
        /// keeps playing in world space so that particles sent with Emit show and stay where they
        /// were placed.
        /// </summary>
        private static ParticleSystem Sys(GameObject g, int most,
            float gravity)
        {
            var ps = g.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.playOnAwake = false;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.scalingMode = ParticleSystemScalingMode.Shape;
            m.maxParticles = most;
            m.gravityModifier = gravity;
            ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = 0f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = false;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// White the whole way; alpha holds at 1 until outFrom, then drops linearly to 0 at the end
        /// of life. With outFrom 0.6, a particle is opaque for 60% of its life.
        /// </summary>
        private static Gradient Fade(float outFrom)
        {
            var g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                }
                ,
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, outFrom),
                    new GradientAlphaKey(0f, 1f)
                });
            return g;
        }

        /// <summary>
        /// Builds the ring texture once and reuses it. It returns null when the shader is missing,
        /// and the ring renderer then keeps its default material.
        /// </summary>
        private static Material RingMat()
        {
            if (_ringMat != null) return _ringMat;
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) return null;

            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true)
                {hideFlags = HideFlags.HideAndDontSave};
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // dx and dy measure each pixel centre from the texture centre, scaled so that
                    // 1 reaches the middle of an edge.
                    float dx = (x + 0.5f - 32f) / 32f;
                    float dy = (y + 0.5f - 32f) / 32f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // The band peaks at radius 0.85 and reaches zero 0.09 either side, making a
                    // thin ring from 0.76 to 0.94. The value is squared for a softer edge, so r =
                    // 0.895 gives band 0.5 and alpha 63.
                    float band = Mathf.Clamp01(1f - Mathf.Abs(r - 0.85f) / 0.09f);
                    px[y * 64 + x] =
                        new Color32(255, 255, 255,
                            (byte)(band * band * 255));
                }

            t.SetPixels32(px);
            t.Apply();
            _ringMat = new Material(sh) {mainTexture = t};
            _ringMat.hideFlags = HideFlags.HideAndDontSave;
            return _ringMat;
        }

    }

    [HarmonyPatch(typeof (Character), "ApplyDamage")]
    internal static class RavenRealHitPatch
    {
        /// <summary>
        /// Records only blows that hit the local player for more than 0.01 total damage and pass
        /// IsBlow. It ignores an attacker that is the player itself. Catching the exception keeps
        /// it from escaping into ApplyDamage.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null ||
                    !ReferenceEquals(__instance, Player.m_localPlayer) ||
                    hit.GetTotalDamage() <= 0.01f ||
                    !WeakPassive.IsBlow(hit)) return;
                WeakPassive.LastHit = Time.time;
                Character atk = hit.GetAttacker();
                if (atk != null && atk != __instance)
                    WeakPassive.LastFoe = atk;
            }
            catch (Exception e)
            {
                PatchGuard.Fail("RavenRealHitPatch", e);
            }
        }
    }

    [HarmonyPatch(typeof (Character), nameof(Character.SetHealth))]
    internal static class RavenHealthPatch
    {
        private static void Prefix(Character __instance, ref float health,
            out float __state)
        {
            // The out parameter must be set before the try block. -1 then tells the postfix to
            // skip any call that is not for the local player.
            __state = 0f;
            try
            {
                __state = -1f;
                if (__instance == null ||
                    !ReferenceEquals(__instance, Player.m_localPlayer))
                    return;
                // The health before the change is kept for the postfix. LastChance.Guard may then
                // replace the incoming health value.
                __state = __instance.GetHealth();
                health = LastChance.Guard(__instance, health);
            }
            catch (Exception e)
            {
                PatchGuard.Fail("RavenHealthPatch", e);
            }
        }

        private static void Postfix(Character __instance, float __state)
        {
            try
            {
                if (__state < 0f) return;
                WeakPassive.Hurt(__instance, __state);
                // lost is the health before the change minus the health after it. For example, 100
                // falling to 92 gives 8.
                float lost = __state - __instance.GetHealth();
                // Both ravens (munin false, then true) take damage only for losses above 0.5 that
                // follow within half a second of a blow recorded in ApplyDamage.
                if (lost > 0.5f && WeakPassive.JustHit)
                {
                    foreach (bool munin in new[] {false, true})
                    {
                        ShoulderLife l = Shoulder.LocalLife(munin);
                        if (l != null) l.Hurt(lost, __instance.GetMaxHealth());
                    }
                }

                // Runs on every local-player health change that reaches here, including heals.
                BloodFury.Check(__instance);
            }
            catch (Exception e)
            {
                PatchGuard.Fail("RavenHealthPatch", e);
            }
        }
    }
}
