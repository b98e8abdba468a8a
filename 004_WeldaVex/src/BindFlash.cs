using UnityEngine;

namespace WeldaVex
{
    // A short light spike that fades out and then removes itself.
    internal sealed class BindFlash : MonoBehaviour
    {
        /// <summary>
        /// Count of live flashes: rises in Awake and falls in OnDestroy.
        /// </summary>
        internal static int Alive;
        internal Light L;
        internal float Life = 0.4f;
        internal float Peak;
        float _t;

        void Awake() { Alive++; }
        void OnDestroy() { Alive--; }

        void Update()
        {
            _t += Time.deltaTime;
            // Linear fade from Peak to 0 over Life; for example with Life 0.4, at 0.1 s it is 75 %
            // of Peak.
            if (L != null) L.intensity = Peak * Mathf.Clamp01(1f - _t / Life);
            if (_t >= Life) Destroy(gameObject);
        }
    }
}
