/*
 * Builds a Catmull-Rom curve through points added in order and samples it by a 0..1 fraction of
 * the summed straight distances between them. Add keeps a running total per segment, and At uses
 * those totals to find the segment and a local parameter.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// Catmull-Rom path through a list of points, sampled by distance along it.
    internal sealed class Spline
    {
        private readonly List<Vector3> _p = new List<Vector3>();
        private readonly List<float> _d = new List<float>();

        internal void Clear()
        {
            _p.Clear();
            _d.Clear();
        }

        internal void Add(Vector3 v)
        {
            if (_p.Count > 0)
            {
                float before = _d.Count > 0 ? _d[_d.Count - 1] : 0f;
                _d.Add(before + Vector3.Distance(_p[_p.Count - 1], v));
            }
            _p.Add(v);
        }

        /// <summary>
        /// With points at x = 0, 3 and 7, _d is [3, 7]; u = 0.5 wants 3.5 and lands in segment 1
        /// with s = 0.5/4 = 0.125. Neighbours past either end clamp to the end points, and with no
        /// points the result is zero.
        /// </summary>
        internal Vector3 At(float u)
        {
            if (_p.Count < 2) return _p.Count == 1 ? _p[0] : Vector3.zero;
            float total = _d[_d.Count - 1];
            float want = Mathf.Clamp01(u) * total;
            int i = 0;
            while (i < _d.Count - 1 && _d[i] < want) i++;
            float from = i > 0 ? _d[i - 1] : 0f;
            float span = Mathf.Max(0.0001f, _d[i] - from);
            float s = Mathf.Clamp01((want - from) / span);
            Vector3 p0 = _p[Mathf.Max(0, i - 1)];
            Vector3 p1 = _p[i];
            Vector3 p2 = _p[i + 1];
            Vector3 p3 = _p[Mathf.Min(_p.Count - 1, i + 2)];
            float s2 = s * s;
            float s3 = s2 * s;
            return 0.5f * (2f * p1 + (p2 - p0) * s + (2f * p0 - 5f * p1 + 4f * p2 - p3) * s2
                + (3f * p1 - p0 - 3f * p2 + p3) * s3);
        }
    }
}
