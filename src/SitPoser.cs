/*
 * Adds a SitRun's pose at time t, scaled by w, onto a rig: three bones per wing through
 * WingKeys.ApplyAdds, then four body bones through ApplyBody. The wing and body transforms are
 * looked up on first use and cached, so later calls with another root still use the first lookup.
 */
using UnityEngine;
using HarmonyLib;

namespace WeldaVex
{
    // Накладання пози: кожна деталь окремо.
    internal sealed class SitPoser
    {
        /// <summary>
        /// Template bone indices (torso, head, tail, neck) in the order handed to ApplyBody.
        /// </summary>
        private static readonly int[] BodyRow = { 6, 8, 9, 7 };
        private readonly Vector3[] _addL = new Vector3[3];
        private readonly Vector3[] _addR = new Vector3[3];
        private readonly Vector3[] _bodyAdd = new Vector3[4];
        private Transform[] _wl, _wr, _body;

        internal void Apply(Transform root, SitRun r, float t, float w,
                            Quaternion facing, bool leftInner, bool wings)
        {
            if (r == null || w <= 0.001f || root == null) return;
            if (wings && r.Wings)
            {
                if (_wl == null) WingKeys.Find(root, out _wl, out _wr);
                // Sine at TrembleHz with amplitude Tremble, added only to the shoulder's y.
                float shake = r.T.Tremble > 0f
                    ? Mathf.Sin(Time.time * r.T.TrembleHz * Mathf.PI * 2f) * r.T.Tremble : 0f;
                for (int b = 0; b < 3; b++)
                {
                    Vector3 a = r.Pose(t, b), v = r.Pose(t, 3 + b);
                    if (b == 0) a.y += shake;
                    // Outer-wing offsets go to both sides; the inner-wing offset (bone 3 + b) goes
                    // only to the left side when leftInner, otherwise only to the right.
                    _addL[b] = (a + (leftInner ? v : Vector3.zero)) * w;
                    _addR[b] = (a + (leftInner ? Vector3.zero : v)) * w;
                }
                WingKeys.ApplyAdds(_wl, _wr, facing, _addL, _addR);
            }
            if (_body == null) _body = WingKeys.FindBody(root);
            for (int i = 0; i < 4; i++)
                _bodyAdd[i] = r.Pose(t, BodyRow[i]) * w;
            WingKeys.ApplyBody(_body, facing, _bodyAdd);
        }
    }
}
