// Stand-in for Unity's LineRenderer and TrailRenderer (no engine here): points, widths and colours kept; bounds from the points; nothing is drawn.
using System;
using System.Linq;
namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public class LineRenderer : Renderer
    {
        Vector3[] m_pts = new Vector3[2] { Vector3.zero, new Vector3(0, 0, 1) };
        public int positionCount { get => m_pts.Length; set { var a = new Vector3[Math.Max(0, value)]; Array.Copy(m_pts, a, Math.Min(a.Length, m_pts.Length)); m_pts = a; } }
        public void SetPosition(int index, Vector3 position) { var a = (Vector3[])m_pts.Clone(); a[index] = position; m_pts = a; }
        public Vector3 GetPosition(int index) => m_pts[index];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        /// <summary>
        /// Kept apart from startWidth and endWidth, as colorGradient is from startColor and
        /// endColor; in Unity those values are the ends of the curve and gradient.
        /// </summary>
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        /// <summary>
        /// Spans the points only, with no line width added, unlike Unity's bounds.
        /// </summary>
        internal override Bounds LocalBounds()
        {
            if (m_pts.Length == 0) return base.LocalBounds();
            var pts = useWorldSpace ? m_pts.Select(p => transform.InverseTransformPoint(p)).ToArray() : m_pts;
            var b = new Bounds(pts[0], Vector3.zero); foreach (var p in pts) b.Encapsulate(p); return b;
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool emitting { get; set; } = true;
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public void Clear() { }
    }
}
