using UnityEngine;

namespace WeldaVex
{
    // Loose feathers, smoke and dust: the particle bits every raven effect borrows (trails behind
    // a flying bird, rings and sheds when one appears or leaves, the puff of a shadow step).
    internal static class Feathers
    {
        internal static float TrailPerMetre = 4f;
        internal static int RingCount = 90, LandCount = 40;
        internal static float RingRadius = 3.5f, LandRadius = 2f;
        static readonly Color HuginInk = new Color(0.12f, 0.14f, 0.2f), MuninInk = new Color(0.2f, 0.12f, 0.1f);
        static Material _smoke, _feather;

        // A soft grey puff, and a sheet of four feathers (2×2 frames, as PairFx reads it).
        internal static Material Smoke() { return _smoke != null ? _smoke : (_smoke = Mat("RavenWatch_Smoke", 32, (x, y) => Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y)))); }
        internal static Material Feather() { return _feather != null ? _feather : (_feather = Mat("RavenWatch_Feather", 64, FeatherAlpha)); }

        static float FeatherAlpha(float x, float y)
        {
            // Each quarter holds one feather: a thin vane around a slanted shaft.
            float u = (x + 1f) % 1f * 2f - 1f, v = (y + 1f) % 1f * 2f - 1f;
            float along = (u + v) * 0.7071f, across = (u - v) * 0.7071f;
            float half = 0.28f * Mathf.Sqrt(Mathf.Clamp01(1f - along * along));
            return Mathf.Abs(along) < 0.9f && Mathf.Abs(across) < half ? 1f : 0f;
        }

        static Material Mat(string name, int n, System.Func<float, float, float> alpha)
        {
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) return null;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(alpha((x + 0.5f) * 2f / n - 1f, (y + 0.5f) * 2f / n - 1f) * 255f));
            t.SetPixels32(px);
            t.Apply();
            return new Material(sh) { mainTexture = t, name = name };
        }

        // A stopped feather system under the parent; the caller sets it up and plays it.
        internal static ParticleSystem Make(Transform parent, string name, Vector3 local)
        {
            ParticleSystem ps = PairFx.Particles(parent, name, Feather(), true);
            if (ps == null) return null;
            ps.transform.localPosition = local;
            ParticleSystem.MainModule main = ps.main;
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.25f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
            main.gravityModifier = 0.05f;
            return ps;
        }

        // The same, but the particles are glowing runes.
        internal static ParticleSystem MakeRunes(Transform parent, string name, Vector3 local)
        {
            ParticleSystem ps = PairFx.Particles(parent, name, DomeLook.RuneMaterialPublic(), false);
            if (ps != null) ps.transform.localPosition = local;
            return ps;
        }

        // A plume that streams behind whatever it hangs on, one feather a metre or so.
        internal static ParticleSystem Trail(Transform t, bool munin = false)
        {
            if (t == null) return null;
            ParticleSystem ps = Make(t, "RavenWatch_Trail", Vector3.zero);
            if (ps == null) return null;
            ParticleSystem.MainModule main = ps.main;
            main.startColor = munin ? MuninInk : HuginInk;
            main.startSpeed = 0.2f;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            em.rateOverDistance = TrailPerMetre;
            ps.Play();
            return ps;
        }

        // Feathers falling from the feet while a leap lasts; a foot anchor's own continuous stream.
        internal static ParticleSystem FeetTrail(Player p) { return p != null ? Trail(p.transform, false) : null; }
        internal static ParticleSystem FootStream(Transform foot) { return Trail(foot, false); }

        // A trail stops emitting, is let go of, and dies once its last feathers have fallen.
        internal static void EndTrail(ParticleSystem ps)
        {
            if (ps == null) return;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            ps.transform.SetParent(null, true);
            Object.Destroy(ps.gameObject, 3f);
        }

        // Feathers circling the player while a shadow lasts: a holder that follows him, the
        // system inside it.
        internal static ParticleSystem Orbit(Player p)
        {
            var root = new GameObject("RavenWatch_Orbit");
            root.AddComponent<Follow>().Target = p.transform;
            ParticleSystem ps = Make(root.transform, "feathers", Vector3.up * 1.2f);
            if (ps == null) { Object.Destroy(root); return null; }
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.9f;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 12f;
            ps.Play();
            return ps;
        }

        internal static void Release(ParticleSystem ps)
        {
            if (ps == null) return;
            EndTrail(ps);
            if (ps.transform.parent == null) return;
            Object.Destroy(ps.transform.parent.gameObject, 3f);
        }

        // One-shot bursts: a flat ring of feathers, a puff of dust, a few shed feathers.
        internal static void Ring(Vector3 at, int count, float radius) { Burst(at, Feather(), count, radius, ParticleSystemShapeType.Circle, Color.white); }
        internal static void Dust(Vector3 at, int count, float radius) { Burst(at, Smoke(), count, radius, ParticleSystemShapeType.Circle, new Color(0.55f, 0.48f, 0.38f, 0.6f)); }
        internal static void Shed(Vector3 at, bool munin, int count) { Burst(at, Feather(), count, 0.3f, ParticleSystemShapeType.Sphere, munin ? MuninInk : HuginInk); }

        // A gust of feathers and dust round a player taking to or leaving the air.
        internal static void Gust(Player p)
        {
            if (p == null) return;
            RavenFx.Play("sfx_raven_flap", p.transform.position, Quaternion.identity);
            Dust(p.transform.position, 10, 1.5f);
        }

        // The puff where a shadow-stepping player comes out.
        internal static void In(Player p)
        {
            if (p == null) return;
            Ring(p.transform.position, 40, 1.2f);
            Shed(p.transform.position + Vector3.up * 1.2f, false, 12);
        }

        internal static void PrepareVanish() { Feather(); Smoke(); RavenFx.Prefab("sfx_raven_flap"); }
        internal static void VanishSound(Vector3 at) { RavenFx.Play("sfx_raven_flap", at, Quaternion.identity); }

        static void Burst(Vector3 at, Material mat, int count, float radius, ParticleSystemShapeType kind, Color tint)
        {
            var root = BindFx.Root("feathers", at);
            ParticleSystem ps = BindFx.Sys(root.transform, "burst", mat, true);
            if (ps == null) { Object.Destroy(root); return; }
            ParticleSystem.MainModule main = ps.main;
            main.startColor = tint;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.25f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = kind;
            shape.radius = radius;
            BindFx.Burst(ps, count);
            Object.Destroy(root, 3f);
        }

        // Keeps a holder on its target's position, and goes when the target does.
        internal sealed class Follow : MonoBehaviour
        {
            internal Transform Target;
            void LateUpdate()
            {
                if (Target == null) { Destroy(gameObject); return; }
                transform.position = Target.position;
            }
        }
    }
}
