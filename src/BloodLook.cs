using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // The blood-mark visual: a small red vortex above the victim's head,
    // drawn with the shared rune material. Show() keeps it alive for a short
    // while; once that runs out (or the victim dies) it stops emitting and
    // removes itself shortly after.
    internal class BloodLook : MonoBehaviour
    {
        private const string Name = "RavenWatch_BloodMark";
        private ParticleSystem _ps;
        private Character _c;
        private float _until;

        // Every live BloodLook, so HideAll can let them all run out.
        private static readonly List<BloodLook> All = new List<BloodLook>();

        // (Re)attach to c: reuse the component already on it, or build one.
        // The Find-then-AddComponent pair is also the dedupe — never two.
        internal static void Show(Character c)
        {
            if (c == null) return;
            Transform existing = c.transform.Find(Name);
            BloodLook look = existing != null ? existing.GetComponent<BloodLook>() : null;
            if (look == null)
            {
                GameObject go = new GameObject(Name);
                go.transform.SetParent(c.transform, false);
                look = go.AddComponent<BloodLook>();
                look._c = c;
                look.Build();
                All.Add(look);
            }
            // Each Show resets the window to 1.5 s from now rather than adding to it, so repeated
            // marks refresh the glow but never stack it.
            look._until = Time.time + 1.5f;
        }

        // Lets every live look run out; each one stops and cleans itself up.
        internal static void HideAll()
        {
            foreach (BloodLook look in All)
                if (look != null) look._until = 0f;
        }

        private void Build()
        {
            Material mat = DomeLook.RuneMaterialPublic();
            if (mat == null) return;

            _ps = gameObject.AddComponent<ParticleSystem>();
            // A new ParticleSystem starts playing at once, and Unity rejects setting duration
            // while it plays, so it is stopped and cleared before configuring.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _ps.main;
            main.loop = true;
            main.duration = 1f;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Big kills are bigger — a dragon wears more red than a rat.
            float size = _c != null ? Mathf.Max(0.3f, Body.Radius(_c)) : 0.5f;
            // Worked: a radius of 1.0 gives scale 2, anything up to 0.5 gives 1, and 3.0 gives 6,
            // which is clamped to 4.
            float scale = Mathf.Clamp(size / 0.5f, 1f, 4f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f * scale, 0.42f * scale);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.05f, 0.05f), new Color(1f, 0.3f, 0.2f));
            // At 5 per second and up to 2.2 s of lifetime, about 11 are alive at once.
            main.maxParticles = 16;

            var emission = _ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(5f);

            // A ring around the head: emit over the rim, which is what reads
            // as "a vortex" rather than "a particle".
            var shape = _ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // A radius of 0.3 gives 0.24, which is raised to 0.4; a radius of 1.0 gives 0.8.
            shape.radius = Mathf.Max(0.4f, size * 0.8f);
            shape.radiusThickness = 0f;

            var vol = _ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.orbitalZ = new ParticleSystem.MinMaxCurve(-1.2f);

            // The flipbook: a 4x4 sheet held on a per-particle random start
            // frame, so the vortex shimmers instead of being identical sprites.
            var tsa = _ps.textureSheetAnimation;
            tsa.enabled = true;
            tsa.numTilesX = 4;
            tsa.numTilesY = 4;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);          // hold
            // Kept below 16 so the random start frame stays within the 16 tiles.
            tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 15.99f);

            Vector3 head = _c != null ? Body.Head(_c) : transform.position + Vector3.up * 1.8f;
            // Set once in world space; as a child of the victim it follows from then on. A radius
            // of 1.0 places it 1.1 above the head.
            transform.position = head + Vector3.up * (0.7f + size * 0.4f);
            // The -90 tilt about X lays the circle flat and points local Z up, so orbitalZ spins
            // the ring around the vertical.
            transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            var col = _ps.colorOverLifetime;
            col.enabled = true;
            // Fade in, hold, fade out at the end.
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            var pr = GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            _ps.Play();
        }

        // Stops emitting once the time runs out or the victim dies, and
        // removes itself after the last particles have faded.
        private void Update()
        {
            if (_c == null || _c.IsDead() || Time.time >= _until)
            {
                if (_ps != null && _ps.isEmitting) _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // The 2.5 s grace outlasts the 2.2 s longest lifetime. With _until at 0 after
                // HideAll, this holds once play time passes 2.5 s.
                if (_c == null || Time.time >= _until + 2.5f) { Destroy(gameObject); return; }
            }
            else if (_ps != null && !_ps.isEmitting)
            {
                _ps.Play();
            }
        }

        private void OnDestroy() { All.Remove(this); }
    }
}
