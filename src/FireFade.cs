/*
 * Fades a fireplace's lights and sounds to nothing over a set time, then puts the original values
 * back and invokes a callback. Out attaches one component per fireplace and records the starting
 * values. It also disables the LightFlicker and LightLod behaviours and stops particle emission.
 * Update scales the values down each frame until the time runs out. Cancel ends early, restores
 * everything and restarts the particles without calling the callback; a normal finish leaves the
 * particles stopped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

internal sealed class FireFade : MonoBehaviour
{
    /// <summary>
    /// The lists are index-matched in pairs: each light with its start intensity, and each sound
    /// with its start volume and its ZSFX (null if there is none).
    /// </summary>
    private readonly List<Light> _lights = new List<Light>();
    private readonly List<float> _bright = new List<float>();
    private readonly List<AudioSource> _sounds = new List<AudioSource>();
    private readonly List<float> _loud = new List<float>();
    private readonly List<ZSFX> _sfx = new List<ZSFX>();
    /// <summary>
    /// Behaviours that were enabled before Out, re-enabled by Restore.
    /// </summary>
    private readonly List<Behaviour> _keepers = new List<Behaviour>();
    private float _from, _for;
    private Action _done;

    internal static bool Going(Fireplace f) =>
        f != null && f.GetComponent<FireFade>() != null;

    internal static void Out(Fireplace f, float seconds, Action done)
    {
        // A second Out on a fading fireplace is ignored, and done is never called for it.
        if (f == null || Going(f)) { return; }
        FireFade r = f.gameObject.AddComponent<FireFade>();
        r._from = Time.time;
        // The 0.1 s floor keeps the division in Update away from zero.
        r._for = Mathf.Max(0.1f, seconds);
        r._done = done;

        GameObject core = f.m_enabledObject != null ? f.m_enabledObject : f.gameObject;
        foreach (LightFlicker fl in core.GetComponentsInChildren<LightFlicker>(true))
        {
            // Only behaviours that were already enabled are recorded, so Restore does not wake
            // ones that were off.
            if (fl.enabled) { fl.enabled = false; r._keepers.Add(fl); }
        }
        foreach (LightLod lod in core.GetComponentsInChildren<LightLod>(true))
        {
            if (lod.enabled) { lod.enabled = false; r._keepers.Add(lod); }
        }
        foreach (Light l in core.GetComponentsInChildren<Light>(true))
        {
            r._lights.Add(l);
            r._bright.Add(l.intensity);
        }
        foreach (AudioSource a in core.GetComponentsInChildren<AudioSource>(true))
        {
            r._sounds.Add(a);
            r._loud.Add(a.volume);
            r._sfx.Add(a.GetComponent<ZSFX>());
        }

        foreach (ParticleSystem ps in core.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Only emission stops, so live particles burn out on their own.
            ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    internal static void Cancel(Fireplace f)
    {
        FireFade r = f != null ? f.GetComponent<FireFade>() : null;
        if (r == null) { return; }
        r.Restore();
        GameObject core = f.m_enabledObject != null ? f.m_enabledObject : f.gameObject;
        foreach (ParticleSystem ps in core.GetComponentsInChildren<ParticleSystem>(true))
        {
            ps.Play(false);
        }
        UnityEngine.Object.Destroy(r);
    }

    private void Update()
    {
        // k falls linearly from 1 to 0. Lights use k², so halfway through they are at 25% while
        // sounds are at 50%.
        float k = 1f - Mathf.Clamp01((Time.time - _from) / _for);
        float kk = k * k;
        for (int i = 0; i < _lights.Count; i++)
        {
            if (_lights[i] != null) { _lights[i].intensity = _bright[i] * kk; }
        }
        for (int i = 0; i < _sounds.Count; i++)
        {
            // Where a ZSFX exists it gets a modifier instead of a raw volume.
            if (_sfx[i] != null) { _sfx[i].SetVolumeModifier(k); }
            else if (_sounds[i] != null) { _sounds[i].volume = _loud[i] * k; }
        }

        if (k > 0f) { return; }

        Restore();
        // The callback is cleared before it runs so it fires once. Destroy is deferred until the
        // frame ends, so Going still reports true inside done.
        Action done = _done;
        _done = null;
        UnityEngine.Object.Destroy(this);
        done?.Invoke();
    }

    private void Restore()
    {
        for (int i = 0; i < _lights.Count; i++)
        {
            if (_lights[i] != null) { _lights[i].intensity = _bright[i]; }
        }
        for (int i = 0; i < _sounds.Count; i++)
        {
            if (_sfx[i] != null) { _sfx[i].SetVolumeModifier(1f); }
            else if (_sounds[i] != null) { _sounds[i].volume = _loud[i]; }
        }
        foreach (Behaviour b in _keepers)
        {
            if (b != null) { b.enabled = true; }
        }
        _keepers.Clear();
    }
}
