/*
 * Hooks JoltWatch into fixed points of each Unity frame. Components with spread execution orders
 * call FrameStart in Update, then Read with stages 1 to 5 in LateUpdate at orders -32000 through
 * 10500, and FrameEnd last at 31500. Meanwhile a coroutine calls FixedDone after each physics
 * step. Stage numbers rise with execution order, so other scripts' LateUpdate work falls between
 * consecutive reads.
 */
namespace WeldaVex
{
    [UnityEngine.DefaultExecutionOrder(-32000)]
    internal sealed class JoltStart : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// A single instance is reused for every yield instead of being allocated per step.
        /// </summary>
        private static readonly UnityEngine.WaitForFixedUpdate AfterPhysics = new UnityEngine.WaitForFixedUpdate();

        private void OnEnable() { StartCoroutine(Steps()); }

        /// <summary>
        /// Stops the loop while disabled, and OnEnable starts a new one.
        /// </summary>
        private void OnDisable() { StopAllCoroutines(); }

        private System.Collections.IEnumerator Steps()
        {
            while (true)
            {
                yield return AfterPhysics;   // після фізики
                JoltWatch.FixedDone();
            }
        }

        private void Update() { JoltWatch.FrameStart(); }
        private void LateUpdate() { JoltWatch.Read(1); }
    }

    [UnityEngine.DefaultExecutionOrder(-950)]
    internal sealed class JoltClips : UnityEngine.MonoBehaviour
    {
        private void LateUpdate() { JoltWatch.Read(2); }
    }

    [UnityEngine.DefaultExecutionOrder(-850)]
    internal sealed class JoltGait : UnityEngine.MonoBehaviour
    {
        private void LateUpdate() { JoltWatch.Read(3); }
    }

    [UnityEngine.DefaultExecutionOrder(9000)]
    internal sealed class JoltLate : UnityEngine.MonoBehaviour
    {
        private void LateUpdate() { JoltWatch.Read(4); }
    }

    [UnityEngine.DefaultExecutionOrder(10500)]
    internal sealed class JoltPose : UnityEngine.MonoBehaviour
    {
        private void LateUpdate() { JoltWatch.Read(5); }
    }

    [UnityEngine.DefaultExecutionOrder(31500)]
    internal sealed class JoltEnd : UnityEngine.MonoBehaviour
    {
        private void LateUpdate() { JoltWatch.FrameEnd(); }
    }
}
