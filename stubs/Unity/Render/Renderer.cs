// Stand-in for Unity's Renderer family and MeshFilter (no engine here): materials (shared or per-renderer copies), meshes and bounds are kept; nothing is drawn.
using System;
using System.Linq;
using UnityEngine.Rendering;
namespace UnityEngine
{

    public class Renderer : Component
    {
        internal Material[] m_mats = new Material[0];
        MaterialPropertyBlock m_block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>
        /// This only checks the enabled and active state, whereas Unity's isVisible is true only
        /// while some camera actually renders the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => m_mats.Length > 0 ? m_mats[0] : null; set { var a = m_mats.Length > 0 ? (Material[])m_mats.Clone() : new Material[1]; a[0] = value; m_mats = a; } }
        public Material[] sharedMaterials { get => (Material[])m_mats.Clone(); set => m_mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material material { get { if (m_mats.Length == 0) return null; if (m_mats[0] != null && m_mats[0].m_owner != this) materials = materials; return m_mats[0]; } set => sharedMaterial = value; }
        public Material[] materials { get { m_mats = m_mats.Select(Own).ToArray(); return (Material[])m_mats.Clone(); } set => sharedMaterials = value; }
        Material Own(Material m) => m == null || m.m_owner == this ? m : new Material(m) { name = m.name + " (Instance)", m_owner = this };
        public bool HasPropertyBlock() => m_block != null;
        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (m_block != null) properties.CopyFrom(m_block); else properties.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) { m_block = null; return; } m_block = new MaterialPropertyBlock(); m_block.CopyFrom(properties); }
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds { get => m_bounds ?? World(localBounds); set => m_bounds = value; }
        public Bounds localBounds { get => m_local ?? LocalBounds(); set => m_local = value; }
        Bounds? m_bounds, m_local;
        internal Bounds World(Bounds b)
        {
            var t = transform; var w = new Bounds(t.TransformPoint(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++) w.Encapsulate(t.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            return w;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds() { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.LocalBounds(); }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds();
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// useScale is ignored and the mesh is copied as it was imported, whereas Unity bakes the
        /// current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale) { if (sharedMesh != null) mesh.CopyFrom(sharedMesh); }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { if (sharedMesh != null && sharedMesh.m_owner != this) { var m = Instantiate(sharedMesh); m.name = sharedMesh.name + " Instance"; m.m_owner = this; sharedMesh = m; } return sharedMesh; } set => sharedMesh = value; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalBounds() => sprite != null ? sprite.bounds : base.LocalBounds();
    }
}
