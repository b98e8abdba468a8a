/*
 * Ramps an audio source's volume linearly from zero back to its earlier level, then removes
 * itself.
 */
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal class SoundEaseIn : MonoBehaviour
    {
        AudioSource _a;
        float _to, _len, _t0;
        internal void Begin(AudioSource a, float seconds)
        {
            _a = a;
            _to = a.volume;
            // The 0.01 floor keeps the division in Update from dividing by zero.
            _len = Mathf.Max(0.01f, seconds);
            _t0 = Time.time;
            a.volume = 0f;
        }
        void Update()
        {
            if (_a == null) { Destroy(this); return; }
            // Halfway through a two-second fade, f is 0.5, so the volume is half the target.
            float f = Mathf.Clamp01((Time.time - _t0) / _len);
            _a.volume = _to * f;
            if (f >= 1f) Destroy(this);
        }
    }
}
