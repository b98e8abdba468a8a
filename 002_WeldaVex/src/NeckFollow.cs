using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Places this object between a point held on Root and one held on Head,
    /// `Share` of the way toward Head, after the animation has run.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    internal sealed class NeckFollow : MonoBehaviour
    {
        /// <summary>
        /// Share is static, so changing it moves every NeckFollow; 0 sits on Root's point and 1 on
        /// Head's.
        /// </summary>
        internal static float Share = 0.6f;

        internal Transform Root, Head;
        internal Vector3 PosRoot, PosHead;
        internal Quaternion RotRoot, RotHead;

        private void LateUpdate()
        {
            if (Root == null || Head == null)
            {
                return;
            }
            Vector3 posA = Root.TransformPoint(PosRoot);
            Vector3 posB = Head.TransformPoint(PosHead);
            Quaternion rotA = Root.rotation * RotRoot;
            Quaternion rotB = Head.rotation * RotHead;
            transform.position = Vector3.Lerp(posA, posB, Share);
            transform.rotation = Quaternion.Slerp(rotA, rotB, Share);
        }
    }
}
