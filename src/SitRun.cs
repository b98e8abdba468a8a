/*
 * One randomized playback of a template. Make seeds System.Random from seed, template Id and bird,
 * so equal inputs give the same run; the draws happen in a fixed order, so adding one shifts every
 * later value. Weight gives the fade envelope, and Pose samples the template with a Pace time
 * warp, scales it by Amp and Part, and mirrors body bones by Sign.
 */
using UnityEngine;

namespace WeldaVex
{
    // Прогон шаблону: кожен раз зі своїм розкидом.
    internal sealed class SitRun
    {
        public SitTemplate T;
        public int Seed, Sit;
        public int Clip = -1;
        public float Seconds, Amp = 1f, Sign = 1f;
        public float CawPitch;
        public bool Caw, Wings;
        public readonly float[] Part = new float[SitTemplate.Bones];
        public float Pace = 1f;
        public float Back;
        internal static float BackMax = 0.35f;

        internal static SitRun Make(SitTemplate t, int seed, int sit, bool munin, ISitBird life)
        {
            var rng = new System.Random(seed * 131 + t.Id * 7 + (munin ? 1 : 0));
            var r = new SitRun { T = t, Seed = seed, Sit = sit };
            r.Clip = t.Clip == 7 ? 1 + seed % 3 : t.Clip;   // 7 — будь-який із трьох
            float len = r.Clip >= 0 && life != null ? life.BirdClipLength(r.Clip) : 0f;
            float s = (float)rng.NextDouble();
            // With SecMax at or below 0.01 the clip length is used; any result of 0.05 s or less
            // falls back to the clip length, or 1 s without one.
            r.Seconds = t.SecMax > 0.01f ? Mathf.Lerp(t.SecMin, Mathf.Max(t.SecMin, t.SecMax), s) : len;
            if (r.Seconds <= 0.05f) r.Seconds = len > 0f ? len : 1f;
            int lvl = life != null ? life.BirdLevel : 7;
            // Level 1 gives w = 0 and level 7 or more gives 1; at level 1 the spread is 1.5 ×
            // Vary.
            float w = Mathf.Clamp01((lvl - 1) / 6f);
            float rnd = t.Vary * Mathf.Lerp(1.5f, 1f, w);
            Norov.Character nov = life != null ? Norov.OnPlayer(life.BirdOwner, munin) : null;
            // Example Vary 0.1, level 1, draw 0.75: (1 + 0.15 × 0.5) × 1.12 ≈ 1.204, then times
            // the Norov factor.
            r.Amp = (1f + t.Vary * Mathf.Lerp(1.5f, 1f, w) * ((float)rng.NextDouble() * 2f - 1f))
                  * Mathf.Lerp(1.12f, 1f, w) * (nov != null ? Norov.Mul(nov.SitAmp, Norov.Shows(lvl)) : 1f);
            r.Sign = t.Mirror && rng.NextDouble() < 0.5 ? -1f : 1f;
            r.Caw = rng.NextDouble() < (munin ? t.CawM : t.CawH);
            r.CawPitch = munin ? t.CawPitchM : t.CawPitchH;
            r.Wings = t.HasWings;
            for (int b = 0; b < SitTemplate.Bones; b++)
                r.Part[b] = 1f + rnd * ((float)rng.NextDouble() * 2f - 1f);
            // With rnd = 0.1 Pace falls between 2^-0.2 ≈ 0.87 and 2^0.2 ≈ 1.15.
            r.Pace = Mathf.Pow(2f, rnd * 2f * ((float)rng.NextDouble() * 2f - 1f));
            r.Back = t.HasWings ? BackMax * (float)rng.NextDouble() : 0f;
            return r;
        }

        // Вага в час t: приплив і утихання.
        internal float Weight(float t, float shown)
        {
            // The fade-in reads min(t, shown), so shown caps its progress: with In 0.2 and shown
            // 0.1 it stays at S(0.5) = 0.5 whatever t is.
            if (t < 0f || t >= Seconds) return 0f;
            return S(Mathf.Min(t, shown) / Mathf.Max(0.01f, T.In))
                 * S((Seconds - t) / Mathf.Max(0.01f, T.Out));
        }

        private static float S(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        // Поза однієї деталі.
        internal Vector3 Pose(float t, int bone)
        {
            float u = Mathf.Clamp01(t / Mathf.Max(0.01f, Seconds));
            // Pace above 1 moves through the keys sooner: Pace 2 turns u = 0.25 into 0.5.
            u = Mathf.Pow(u, 1f / Pace);
            Vector3 v = T.At(u, bone) * (Amp * Part[bone]);
            if (bone >= 6 && bone <= 9) { v.y *= Sign; v.z *= Sign; }
            // Back trims positive x on shoulders (bones 0, 3) fully and on elbows (1, 4) by half;
            // wrists are untouched.
            if (Back > 0f && v.x > 0f && bone <= 5 && bone % 3 != 2)
                v.x -= v.x * Back * (bone % 3 == 0 ? 1f : 0.5f);
            return v;
        }
    }
}
