// Stand-in for Unity's UI masks, mesh effects, VertexHelper, CanvasScaler and GraphicRaycaster (no engine here): held values; the vertex lists are real lists.
using System.Collections.Generic;
using UnityEngine.EventSystems;
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))] public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }
    [RequireComponent(typeof(RectTransform))] public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
    }

    public class VertexHelper
    {
        readonly List<UIVertex> m_verts = new List<UIVertex>();
        readonly List<int> m_indices = new List<int>();
        public int currentVertCount => m_verts.Count;
        public void Clear() { m_verts.Clear(); m_indices.Clear(); }
        public void AddVert(UIVertex v) { m_verts.Add(v); }
        public void AddTriangle(int idx0, int idx1, int idx2) { m_indices.Add(idx0); m_indices.Add(idx1); m_indices.Add(idx2); }
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); foreach (int i in m_indices) stream.Add(m_verts[i]); }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        /// <summary>
        /// Empty, so neither Shadow nor Outline adds any vertices, whereas Unity appends offset
        /// copies of the mesh in effectColor.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }
    public class Outline : Shadow { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
    }

    public class GraphicRaycaster : BaseRaycaster { }
}
