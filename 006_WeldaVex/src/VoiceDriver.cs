using UnityEngine;

namespace WeldaVex
{
    // Drives the raven voice: warms it once the local player exists, ticks it every frame and stops it
    // when the game quits or this object goes away.
    internal sealed class VoiceDriver : MonoBehaviour
    {
        private bool _warmed;

        private void Update()
        {
            // Warm runs once, on the first frame a local player exists; Tick runs every frame,
            // before and after that.
            if (!_warmed && Player.m_localPlayer != null)
            {
                _warmed = true;
                RavenVoice.Warm();
            }
            RavenVoice.Tick();
        }

        /// <summary>
        /// Stop is called from both quit and destroy, so it may run twice.
        /// </summary>
        private void OnApplicationQuit()
        {
            RavenVoice.Stop();
        }

        private void OnDestroy()
        {
            RavenVoice.Stop();
        }
    }

}
