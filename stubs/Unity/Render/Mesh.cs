// Stand-in for Unity's Mesh (no engine here): vertex, index, normal, uv, colour and bone arrays kept (copied in and out), bounds and normals recalculated for real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
namespace UnityEngine
{
    public struct BoneWeight { public int boneIndex0 { get; set; } public int boneIndex1 { get; set; } public int boneIndex2 { get; set; } public int boneIndex3 { get; set; } public float weight0 { get; set; } public float weight1 { get; set; } public float weight2 { get; set; } public float weight3 { get; set; } }

    public sealed class Mesh : Object
    {
        internal Object m_owner;
        Vector3[] m_v = new Vector3[0], m_n = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        Color[] m_c = new Color[0];
        int[][] m_sub = { new int[0] };
        Matrix4x4[] m_bind = new Matrix4x4[0];
        BoneWeight[] m_bw = new BoneWeight[0];
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public Mesh() { }
        /// <summary>
        /// Always true in this stub; Unity reports false once a mesh has been made unreadable, for
        /// example by UploadMeshData(true).
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => m_v.Length;
        public int subMeshCount { get => m_sub.Length; set { var s = new int[Math.Max(1, value)][]; for (int i = 0; i < s.Length; i++) s[i] = i < m_sub.Length ? m_sub[i] : new int[0]; m_sub = s; } }
        public Vector3[] vertices { get => Copy(m_v); set { m_v = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get => Copy(m_n); set => m_n = Copy(value); }
        public Vector2[] uv { get => Copy(m_uv); set => m_uv = Copy(value); }
        public Color[] colors { get => Copy(m_c); set => m_c = Copy(value); }
        public Color32[] colors32 { get => m_c.Select(c => (Color32)c).ToArray(); set => m_c = value == null ? new Color[0] : value.Select(c => (Color)c).ToArray(); }
        /// <summary>
        /// Indices are stored with no range check here, whereas Unity refuses triangles that point
        /// past the vertex count and logs an error.
        /// </summary>
        public int[] triangles { get => m_sub.SelectMany(s => s).ToArray(); set { m_sub = new[] { Copy(value) }; } }
        public Matrix4x4[] bindposes { get => Copy(m_bind); set => m_bind = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(m_bw); set => m_bw = Copy(value); }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_v); }
        public void SetNormals(List<Vector3> inNormals) => m_n = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept; Unity stores uvs in channels 0 to 7, but here other channels are
        /// dropped and uv only ever reads channel 0.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_uv = uvs.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); var s = (int[][])m_sub.Clone(); s[submesh] = triangles.ToArray(); m_sub = s; }
        public int[] GetTriangles(int submesh) => Copy(m_sub[submesh]);
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(m_sub[submesh]); }
        public void Clear() { m_v = new Vector3[0]; m_n = new Vector3[0]; m_uv = new Vector2[0]; m_c = new Color[0]; m_sub = new[] { new int[0] }; m_bw = new BoneWeight[0]; bounds = default; }
        public void RecalculateBounds()
        {
            if (m_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_v[0], Vector3.zero);
            foreach (var p in m_v) b.Encapsulate(p);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_v.Length];
            foreach (var s in m_sub)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(m_v[s[i + 1]] - m_v[s[i]], m_v[s[i + 2]] - m_v[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            m_n = n.Select(v => v.normalized).ToArray();
        }
        // The engine's own shapes, one shared mesh each: a 1 m cube and sphere, a 2 m cylinder and capsule 1 m wide, a 1 m quad, a 10 m plane.
        static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new Dictionary<PrimitiveType, Mesh>();
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (s_primitives.TryGetValue(type, out var made)) return made;
            var v = new List<Vector3>(); var t = new List<int>();
            if (type == PrimitiveType.Cube || type == PrimitiveType.Quad || type == PrimitiveType.Plane)
            {
                // Flat faces: four corners and two triangles each.
                var faces = type == PrimitiveType.Cube ? new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back } : type == PrimitiveType.Quad ? new[] { Vector3.back } : new[] { Vector3.up };
                float size = type == PrimitiveType.Plane ? 10f : 1f, off = type == PrimitiveType.Cube ? 0.5f : 0f;
                foreach (var n in faces)
                {
                    Vector3 a = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, b = Vector3.Cross(n, a);
                    int i = v.Count;
                    foreach (var (x, y) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }) v.Add(n * off + (a * x + b * y) * (size * 0.5f));
                    t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
                }
            }
            else
            {
                // Round shapes: rings of 12 points up a profile of (height, radius) pairs, turned about the y axis.
                var prof = new List<(float y, float r)>();
                if (type == PrimitiveType.Cylinder) prof.AddRange(new[] { (-1f, 0f), (-1f, 0.5f), (1f, 0.5f), (1f, 0f) });
                else for (int k = 0; k <= 8; k++)
                {
                    float a = Mathf.PI * k / 8f, y = -0.5f * Mathf.Cos(a), r = 0.5f * Mathf.Sin(a);
                    if (type == PrimitiveType.Capsule) { if (k == 4) prof.Add((-0.5f, 0.5f)); y += k < 4 ? -0.5f : 0.5f; }
                    prof.Add((y, r));
                }
                foreach (var (y, r) in prof) for (int j = 0; j < 12; j++) { float a = 2f * Mathf.PI * j / 12f; v.Add(new Vector3(r * Mathf.Cos(a), y, r * Mathf.Sin(a))); }
                for (int k = 0; k + 1 < prof.Count; k++) for (int j = 0; j < 12; j++)
                {
                    int p0 = k * 12 + j, p1 = k * 12 + (j + 1) % 12;
                    t.AddRange(new[] { p0, p0 + 12, p1, p1, p0 + 12, p1 + 12 });
                }
            }
            var m = new Mesh { name = type.ToString() };
            // Every primitive gets all-zero uvs, unlike Unity's built-in shapes, which carry real
            // texture coordinates.
            m.vertices = v.ToArray(); m.m_uv = new Vector2[v.Count]; m.triangles = t.ToArray(); m.RecalculateNormals();
            return s_primitives[type] = m;
        }
        internal void CopyFrom(Mesh o) { m_v = o.m_v; m_n = o.m_n; m_uv = o.m_uv; m_c = o.m_c; m_sub = o.m_sub; m_bind = o.m_bind; m_bw = o.m_bw; bounds = o.bounds; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
