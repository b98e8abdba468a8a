using UnityEngine;

namespace WeldaVex
{
    // How Hugin's dome looks: a shell of slow blue runes around its centre, that fades or bursts
    // when the dome ends. The rune material is shared with every other rune effect.
    internal sealed class DomeLook
    {
        internal static readonly Color Blue = new Color(0.35f, 0.6f, 1f);
        static Material _runes;
        GameObject _root;
        ParticleSystem _ps;

        internal static DomeLook Make(Dome.State s)
        {
            var look = new DomeLook { _root = BindFx.Root("dome", s.Pos) };
            look._ps = PairFx.Particles(look._root.transform, "runes", RuneMaterialPublic(), true);
            if (look._ps == null) return look;
            ParticleSystem.MainModule main = look._ps.main;
            main.startColor = Blue;
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.5f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3f);
            main.startSpeed = 0f;
            ParticleSystem.ShapeModule shape = look._ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = s.Radius;
            shape.radiusThickness = 0f;
            ParticleSystem.EmissionModule em = look._ps.emission;
            em.rateOverTime = s.Radius * 6f;
            look._ps.Play();
            return look;
        }

        // A burst throws the runes out once before the shell goes; a quiet close just lets it fade.
        internal void Close(bool burst)
        {
            if (_root == null) return;
            if (_ps != null)
            {
                if (burst) BindFx.Burst(_ps, 60);
                _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            Object.Destroy(_root, 3f);
            _root = null;
        }

        // A white rune (a stave with two twigs) on a soft glow, tinted by each particle's colour.
        internal static Material RuneMaterialPublic()
        {
            if (_runes != null) return _runes;
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) return null;
            const int n = 32;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "RavenWatch_Rune", wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n - 0.5f, v = (y + 0.5f) / n - 0.5f;
                    bool stave = Mathf.Abs(u) < 0.05f && Mathf.Abs(v) < 0.4f;
                    bool twig = Mathf.Abs(u - 0.6f * (v - 0.1f)) < 0.05f && v > 0.1f && v < 0.4f && u > 0f;
                    float glow = Mathf.Clamp01(0.35f - Mathf.Sqrt(u * u + v * v)) * 1.2f;
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Max(stave || twig ? 1f : 0f, glow) * 255f));
                }
            t.SetPixels32(px);
            t.Apply();
            return _runes = new Material(sh) { mainTexture = t, name = "RavenWatch_Rune" };
        }
    }
}
