/*
 * Runs a particle emitter that flies from a point toward a moving player over Seconds and leaves a
 * fading trail of sparks. Fly creates the object and calls Build, which configures and starts the
 * particle system; Update then moves the emitter along a raised arc each frame and stops and
 * removes it once the flight is over or the player is gone.
 */
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A stream of particles flying in an arc from the stone to the player who bound the raven: blue for Huginn, red for Muninn.
    /// It travels for Seconds, then stops emitting and removes itself.
    /// </summary>
    internal class RitualStream : MonoBehaviour
    {
        internal static float Seconds = 1.4f;

        private Vector3 _from;
        private Player _to;
        private bool _munin;
        private float _t;
        private ParticleSystem _ps;

        internal static void Fly(Vector3 from, Player to, bool munin)
        {
            if (to == null) return;
            // A failure while building is logged and the stream is skipped; an object already
            // created in that case is not removed here.
            try
            {
                var go = new GameObject("RavenWatch_RitualStream");
                go.transform.position = from;
                var s = go.AddComponent<RitualStream>();
                s._from = from;
                s._to = to;
                s._munin = munin;
                s.Build();
            }
            catch (System.Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Ritual stream failed: " + e.Message);
            }
        }

        private void Build()
        {
            _ps = gameObject.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before its modules are configured, and only
            // started by Play at the end of Build.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _ps.main;
            main.loop = true;
            // World space leaves emitted particles where they were born, so the moving emitter
            // draws a trail; rateOverDistance adds 12 particles per unit travelled on top of 40
            // per second.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
            main.maxParticles = 200;
            main.startColor = _munin
                ? new ParticleSystem.MinMaxGradient(new Color(1f, 0.35f, 0.2f, 1f), new Color(0.75f, 0.08f, 0.05f, 1f))
                : new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.9f, 1f, 1f), new Color(0.35f, 0.55f, 0.95f, 1f));

            var emission = _ps.emission;
            emission.rateOverTime = 40f;
            emission.rateOverDistance = 12f;

            var shape = _ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.12f;

            // White keys keep the start colour, while alpha runs from 1 to 0, so each particle
            // fades over its lifetime.
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            var col = _ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(grad);

            var mat = RavenAura.Dot();
            if (mat != null) GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;

            _ps.Play();
        }

        private void Update()
        {
            _t += Time.deltaTime;
            float f = Mathf.Clamp01(_t / Seconds);
            if (_to != null && f < 1f)
            {
                // The target is re-read every frame, so the stream follows a player who moves.
                var target = _to.transform.position + Vector3.up * 1.6f;
                // Smoothstep eases in and out, and the sine adds height peaking at 1.5 m
                // mid-flight. At f = 0.25: e = 0.156, lift ≈ 1.06 m.
                float e = f * f * (3f - 2f * f);
                transform.position = Vector3.Lerp(_from, target, e)
                                   + Vector3.up * (Mathf.Sin(f * Mathf.PI) * 1.5f);
                return;
            }
            if (_ps != null && _ps.isEmitting) _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // The object lives 1.5 s past the flight, longer than the 1.1 s maximum particle
            // lifetime, so the last sparks finish before it is destroyed.
            if (_t > Seconds + 1.5f) Object.Destroy(gameObject);
        }
    }
}
