using UnityEngine;

namespace WeldaVex
{
    // Muffles a raven's voice the farther it is from whoever is listening: the low-pass filter on the
    // same object closes from open (8 m or nearer) down to a dull 2.2 kHz at 35 m and beyond.
    internal sealed class VoiceMuffle : MonoBehaviour
    {
        /// <summary>
        /// Shared by every raven voice, so the scene is searched for a listener only when none is
        /// held or the held one went inactive.
        /// </summary>
        private static AudioListener _ear;
        private AudioLowPassFilter _lp;

        private void Start()
        {
            _lp = GetComponent<AudioLowPassFilter>();
        }

        private void Update()
        {
            if (_lp == null)
            {
                return;
            }

            if (_ear == null || !_ear.isActiveAndEnabled)
            {
                _ear = Object.FindAnyObjectByType<AudioListener>();
            }

            if (_ear == null)
            {
                return;
            }

            float distance = Vector3.Distance(_ear.transform.position, transform.position);
            // Example: 21.5 m is halfway from 8 to 35, so the cutoff is halfway from 22000 to
            // 2200, 12100 Hz.
            _lp.cutoffFrequency = Mathf.Lerp(22000f, 2200f, Mathf.InverseLerp(8f, 35f, distance));
        }
    }
}
