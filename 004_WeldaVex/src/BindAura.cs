/*
 * Draws up to five looping particle drapes on a player, one for each bind state index from 0 to 4.
 * `On` builds a state's effect the first time it is called and pushes back its expiry each time
 * after that. `Off`, or `Update` once that expiry has passed, stops the effect's emitters and
 * destroys it after a fade. Only state 0, the shield, keeps its particle systems in fields.
 * `Update` then rescales their emission rates each frame from `ShieldFrac` and from the time of
 * the last `Struck` call.
 */
using System;
using UnityEngine;

namespace WeldaVex
{
    // The bind states, shown as particle drapes around the character. State i lives there while
    // its status effect is on: `On` starts it and keeps it alive for the given time, and `Off`
    // is called when the SE is removed.
    internal sealed class BindAura : MonoBehaviour
    {
        /// <summary>
        /// The player the drapes are parented to; `On` does nothing while it is null.
        /// </summary>
        internal Player Who;
        /// <summary>
        /// Read only while the shield shell exists, clamped to 0..1, and it scales the shell's
        /// emission rates. `Off(0)` resets it to 1.
        /// </summary>
        internal float ShieldFrac = 1f;
        /// <summary>
        /// Indexed by state: the live effect root for each state, or null when that state is not
        /// shown.
        /// </summary>
        readonly GameObject[] _on = new GameObject[5];
        /// <summary>
        /// Time after which `Update` turns a state off, even if `Off` was never called.
        /// </summary>
        readonly float[] _until = new float[5];

        ParticleSystem _shell, _shellDots;
        /// <summary>
        /// Time of the last hit; for 0.25 s after it, `Update` forces the shell to its flare rate.
        /// </summary>
        float _struck;
        /// <summary>
        /// Last multiplier written to the shell's emission. -1 matches no real value, so the first
        /// `Update` after a shell is built always writes its rates.
        /// </summary>
        float _k = -1f;

        internal void On(int i, float seconds)
        {
            // Out-of-range indices are ignored, so every `Make` call receives 0..4.
            if (i < 0 || i >= 5 || Who == null) return;
            // Example: On(2, 10) at time 100 keeps state 2 alive until time 110.5.
            _until[i] = Time.time + seconds + 0.5f;   // outlives the effect's own timer, so no gap
            // A repeat call for a state that is already shown only extends its expiry and builds
            // nothing new.
            if (_on[i] != null) return;
            // If `Make` throws, the slot stays null and is only logged. The next `On` for that
            // state tries the build again.
            try { _on[i] = Make(i); }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Bind state fx " + BindFx.StateIds[i] + ": " + e.Message); }
        }

        internal void Off(int i)
        {
            // Clearing the expiry also stops the `Update` backstop from calling `Off` again for
            // this slot.
            if (i < 0 || i >= 5) return;
            _until[i] = 0f;
            var go = _on[i];
            _on[i] = null;
            // Turning off the shield drops its cached systems and resets `ShieldFrac` and `_k`, so
            // a later shell starts at full density with its rates rewritten. This runs even when
            // no effect was built.
            if (i == 0) { _shell = null; _shellDots = null; ShieldFrac = 1f; _k = -1f; }
            if (go == null) return;
            // Inactive children are included; they stop emitting but keep their live particles.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            // Delayed destroy lets the particles already emitted finish their lifetimes instead of
            // vanishing.
            Destroy(go, 1.6f);
        }

        // Struck: the shell flares for a quarter of a second.
        internal void Struck()
        {
            // `Update` reads this time to hold the shell at the flare multiplier for 0.25 s.
            _struck = Time.time;
            // Adds an immediate burst on top of the raised rate; with no shield shown, only the
            // time is recorded.
            if (_shell != null) _shell.Emit(10);
        }

        void Update()
        {
            // Backstop in case a status effect goes away without calling Off.
            for (int i = 0; i < 5; i++) if (_on[i] != null && Time.time > _until[i]) Off(i);

            // Everything below applies only while the shield shell exists.
            if (_shell == null) return;
            // Quantised so rateOverTime is not rewritten every frame.
            float d = Mathf.Round((Mathf.Clamp01(ShieldFrac) * 0.65f + 0.35f) * 20f) / 20f;
            // Example: ShieldFrac 1 gives d = 1.0, rates 16 and 30. ShieldFrac 0.2 gives 0.13 +
            // 0.35 = 0.48, ×20 = 9.6, rounded to 10, d = 0.5, rates 8 and 15. A hit overrides this
            // with 1.6, giving 25.6 and 48.
            if (Time.time - _struck < 0.25f) d = 1.6f;
            if (d == _k) return;
            _k = d;
            // 16 and 30 are the base rates `Shield` sets, so d = 1 reproduces them.
            var e = _shell.emission; e.rateOverTime = 16f * d;
            if (_shellDots != null) { var e2 = _shellDots.emission; e2.rateOverTime = 30f * d; }
        }

        void OnDestroy()
        {
            // Destroys each live drape at once, without the stop-and-fade that `Off` gives.
            for (int i = 0; i < 5; i++) if (_on[i] != null) Destroy(_on[i]);
        }

        GameObject Make(int i)
        {
            var go = new GameObject("RavenWatch_BindState_" + BindFx.StateIds[i]);
            // Parented to the player with its local transform kept at identity, so the root sits
            // at the player's origin. Local offsets under it therefore equal offsets in the
            // player's space.
            go.transform.SetParent(Who.transform, false);

            switch (i)
            {
                case 0: Shield(go.transform); break;
                case 1: Healing(go.transform); break;
                case 2: Smoke(go.transform); break;
                case 3: Thirst(go.transform); break;
                case 4: Rush(go.transform); break;
            }
            return go;
        }

        // ---- 0 shield ----------------------------------------------------

        void Shield(Transform root)
        {
            // Centre mass, wherever that is on this rig.
            Vector3 at = Who.transform.InverseTransformPoint(Who.GetCenterPoint());
            var style = BindFx.Style.Runes;

            // Shell of runes drifting around the body on a horizontal orbit.
            var shell = BindFx.Sys(root, "shell",
                BindFx.Runes(), false);
            // A null system skips only that layer; the rest of the shield is still built.
            if (shell != null)
            {
                shell.transform.localPosition = at;
                BindFx.Sheet(shell, 4);
                var m = shell.main;
                m.loop = true;
                m.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 1.4f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.18f);
                m.startColor = BindFx.Pair(style);
                var sh = shell.shape;
                sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere;
                // Zero thickness emits from the sphere's surface only, giving a hollow shell of
                // radius 1 around centre mass.
                sh.radius = 1.0f; sh.radiusThickness = 0f;
                var vol = shell.velocityOverLifetime;
                vol.enabled = true; vol.space = ParticleSystemSimulationSpace.Local;
                // A local-space orbit around Y makes the runes circle the body horizontally.
                vol.orbitalY = new ParticleSystem.MinMaxCurve(0.7f);
                var em = shell.emission; em.rateOverTime = 16f;
                shell.Play();
                // Cached so `Update` and `Struck` can change its rate later.
                _shell = shell;
            }

            // Finer dots over the same sphere, for the body between the runes.
            var dots = BindFx.Sys(root, "shell_glow",
                BindFx.Glow(), false);
            if (dots != null)
            {
                dots.transform.localPosition = at;
                var m = dots.main;
                m.loop = true;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.8f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
                m.startColor = BindFx.Pair(style);
                var sh = dots.shape;
                sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere;
                sh.radius = 1.0f; sh.radiusThickness = 0f;
                var em = dots.emission; em.rateOverTime = 30f;
                dots.Play();
                // Cached with the shell; `Update` scales its rate by the same multiplier.
                _shellDots = dots;
            }

            // Glow at the feet, where the ground is rather than where the chest is.
            var ground = BindFx.Sys(root, "ground",
                BindFx.Glow(), false);
            if (ground != null)
            {
                // Just above the player's origin, which is its feet, rather than at centre mass.
                ground.transform.localPosition = Vector3.up * 0.08f;
                var m = ground.main;
                m.loop = true;
                m.startLifetime = 0.8f;
                m.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.12f);
                m.startColor = BindFx.Pair(style);
                BindFx.Disc(ground, 0.95f, true);
                var em = ground.emission; em.rateOverTime = 22f;
                ground.Play();
            }
        }

        // ---- 1 healing ---------------------------------------------------

        void Healing(Transform root)
        {
            var rise = BindFx.Sys(root, "rise", BindFx.Glow(), true);
            if (rise == null) return;
            rise.transform.localPosition = Vector3.up * 0.1f;
            var m = rise.main;
            m.loop = true;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.3f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
            m.startColor = BindFx.Pair(BindFx.Style.Life);
            // A negative gravity modifier makes the motes float upward.
            m.gravityModifier = -0.4f;
            BindFx.Disc(rise, 0.45f, false);
            var em = rise.emission; em.rateOverTime = 12f;
            rise.Play();
        }

        // ---- 2 cursed ----------------------------------------------------

        void Smoke(Transform root)
        {
            var smoke = BindFx.Sys(root, "smoke", Feathers.Smoke(), true);
            if (smoke == null) return;
            smoke.transform.localPosition = Vector3.up * 0.9f;
            BindFx.Sheet(smoke, 2);
            var m = smoke.main;
            m.loop = true;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 1.5f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            // Start rotation is in radians here, so about ±172 degrees: each puff is turned at
            // random.
            m.startRotation = new ParticleSystem.MinMaxCurve(-3f, 3f);
            var c = BindFx.DeepOf(BindFx.Style.Shadow);
            // Alpha goes from 0.5 to 0.35, with the second colour slightly lighter and bluer than
            // the shadow tone.
            m.startColor = new ParticleSystem.MinMaxGradient(
                new Color(c.r, c.g, c.b, 0.5f), new Color(c.r + 0.1f, c.g + 0.1f, c.b + 0.12f, 0.35f));
            // Slight negative gravity gives a slow upward drift.
            m.gravityModifier = -0.05f;
            var sh = smoke.shape;
            sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.5f;
            var em = smoke.emission; em.rateOverTime = 9f;
            smoke.Play();
        }

        // ---- 3 thirst ----------------------------------------------------

        void Thirst(Transform root)
        {
            // Follows the right hand; without one, the drapes sit at centre mass.
            var hand = Utils.FindChild(Who.transform, "RightHand");
            // Without a right hand, `root` is used as the bone. Since `root` sits at the player's
            // origin with identity local transform, `local` then resolves to the centre point.
            Transform bone = hand != null ? hand : root;
            var local = hand != null ? Vector3.zero : Who.transform.InverseTransformPoint(Who.GetCenterPoint());

            var style = BindFx.Style.Blood;

            // Drops that fall away from the anchor.
            var drips = BindFx.Sys(root, "drops", BindFx.Glow(), true);
            if (drips != null)
            {
                Follow(drips.transform, bone, local);
                var m = drips.main;
                m.loop = true;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.8f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.07f);
                m.startColor = BindFx.Pair(style);
                // Positive gravity pulls the drops down away from the anchor.
                m.gravityModifier = 0.9f;
                var sh = drips.shape;
                sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.08f;
                var em = drips.emission; em.rateOverTime = 7f;
                drips.Play();
            }

            var mist = BindFx.Sys(root, "haze", Feathers.Smoke(), true);
            if (mist != null)
            {
                Follow(mist.transform, bone, local);
                BindFx.Sheet(mist, 2);
                var m = mist.main;
                m.loop = true;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 0.9f);
                m.startSpeed = 0.1f;
                m.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
                m.startRotation = new ParticleSystem.MinMaxCurve(-3f, 3f);
                var c = BindFx.DeepOf(style);
                m.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(c.r, c.g, c.b, 0.4f), new Color(c.r + 0.2f, c.g, c.b, 0.25f));
                var em = mist.emission; em.rateOverTime = 5f;
                mist.Play();
            }
        }

        // ---- 4 rush ------------------------------------------------------

        void Rush(Transform root)
        {
            // Two streaks, one on either side.
            var streak = FxLib.Template("ours:streak");
            var style = BindFx.Style.Wind;
            // A missing template skips only the streaks; the feathers below are still built.
            if (streak != null)
            {
                // The loop runs for side = -1 and +1: streaks at x = -0.18 and +0.18, 0.25 up.
                for (int side = -1; side <= 1; side += 2)
                {
                    var go = UnityEngine.Object.Instantiate(streak, root, false);
                    // Clears any hide flags carried over from the template onto the copy.
                    go.hideFlags = HideFlags.None;
                    go.transform.localPosition = new Vector3(0.18f * side, 0.25f, 0f);
                    var ws = go.AddComponent<WsFx>();
                    // `Recolor` is called only after the copy has been activated.
                    go.SetActive(true);
                    ws.Recolor(true, BindFx.BrightOf(style));
                }
            }
            var ps = BindFx.Sys(root, "feathers", Feathers.Feather(), true);
            if (ps != null)
            {
                ps.transform.localPosition = Vector3.up * 0.4f;
                BindFx.Sheet(ps, 2);
                var m = ps.main;
                m.loop = true;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.0f);
                m.startSpeed = 0.2f;
                m.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.12f);
                m.startColor = BindFx.Pair(style);
                m.startRotation = new ParticleSystem.MinMaxCurve(-3f, 3f);
                // Emission by distance: about 1.5 feathers for each unit the emitter moves, and
                // none while the player stands still.
                var em = ps.emission; em.rateOverDistance = 1.5f;
                ps.Play();
            }
        }

        /// <summary>
        /// Attaches a `BindFollow`; placement happens in its `LateUpdate`, not here.
        /// </summary>
        static void Follow(Transform t, Transform bone, Vector3 local)
        {
            var f = t.gameObject.AddComponent<BindFollow>();
            f.Bone = bone; f.Local = local;
        }
    }

    // Keeps an effect on a bone, placed in LateUpdate once animation has moved it.
    internal sealed class BindFollow : MonoBehaviour
    {
        internal Transform Bone;
        internal Vector3 Local;

        void LateUpdate()
        {
            // Only position is set, not rotation. If the bone is destroyed, the effect stays where
            // it was last placed.
            if (Bone != null) transform.position = Bone.TransformPoint(Local);
        }
    }
}
