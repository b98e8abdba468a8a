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
        public int[] triangles { get => m_sub.SelectMany(s => s).ToArray(); set { m_sub = new[] { Copy(value) }; } }
        public Matrix4x4[] bindposes { get => Copy(m_bind); set => m_bind = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(m_bw); set => m_bw = Copy(value); }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_v); }
        public void SetNormals(List<Vector3> inNormals) => m_n = inNormals.ToArray();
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
        internal void CopyFrom(Mesh o) { m_v = o.m_v; m_n = o.m_n; m_uv = o.m_uv; m_c = o.m_c; m_sub = o.m_sub; m_bind = o.m_bind; m_bw = o.m_bw; bounds = o.bounds; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
