/*
 * Turns the bytes of an FBX file into a hidden, inactive Unity GameObject tree with one child for
 * each model that has a mesh. Make parses the nodes with FbxReader, indexes the children of
 * Objects by id, and walks Connections to find model parents, meshes, materials, diffuse textures
 * and their video nodes. Each model's world matrix comes from its chain of local matrices times
 * its geometric offset, and BuildMesh bakes it into the vertex positions along with the axis and
 * unit settings from GlobalSettings. MakeMaterial picks a shader once and gets images through
 * FindTexture, which keeps decoded textures in a static cache shared by every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    internal static class FbxLook
    {
        /// <summary>
        /// Filled by the Shader property on its first successful lookup and reused after that; it
        /// stays null if no candidate shader is found.
        /// </summary>
        private static Shader _shader;
        /// <summary>
        /// Found by reflection as ImageConversion.LoadImage(Texture2D, byte[]); if the lookup
        /// yields null, FindTexture returns null and no texture is ever applied.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LoadImage = HarmonyLib.AccessTools.Method(typeof(ImageConversion),
            "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
        /// <summary>
        /// Decoded textures for the whole process, keyed by the lower-cased file path or by
        /// "embedded:" plus the video id, so repeated imports reuse one texture.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        private class Obj
        {
            internal FbxNode N;
            /// <summary>
            /// The node name, such as Model, Geometry, Material, Texture or Video, which decides
            /// how a connection is read.
            /// </summary>
            internal string Kind;
        }

        internal static GameObject Make(byte[] bytes, string dir, string src)
        {
            List<FbxNode> roots = FbxReader.Read(bytes);
            FbxNode objects = null, connections = null, globals = null;
            foreach (FbxNode n in roots)
            {
                if (n.Name == "Objects") objects = n;
                else if (n.Name == "Connections") connections = n;
                else if (n.Name == "GlobalSettings") globals = n;
            }
            if (objects == null) throw new Exception("no Objects");
            // A later object with the same id replaces an earlier one.
            Dictionary<long, Obj> byId = new Dictionary<long, Obj>();
            foreach (FbxNode k in objects.Kids)
            {
                Obj o = new Obj() {
                    N = k, Kind = k.Name
                };
                byId[k.L(0)] = o;
            }
            Dictionary<long, long> parent = new Dictionary<long, long>(); // model to model
            Dictionary<long, FbxNode> meshOf = new Dictionary<long, FbxNode>();
            Dictionary<long, List<FbxNode>> matsOf = new Dictionary<long, List<FbxNode>>();
            Dictionary<long, FbxNode> diffuseOf = new Dictionary<long, FbxNode>(); // material to texture
            Dictionary<long, FbxNode> videoOf = new Dictionary<long, FbxNode>();   // texture to video
            if (connections != null)
            {
                foreach (FbxNode c in connections.Kids)
                {
                    if (c.Name != "C") continue;
                    long child = c.L(1), to = c.L(2);
                    Obj oc, op;
                    // Connections whose source is not a known object are skipped, and an unknown
                    // target gets the empty kind, which matches no branch, so links to ids outside
                    // Objects are ignored.
                    if (byId.TryGetValue(child, out oc) == false) continue;
                    byId.TryGetValue(to, out op);
                    string kind = op == null ? "" : op.Kind;
                    // Only one parent is kept per model and only one mesh per model; a later
                    // connection overwrites the earlier one.
                    if (oc.Kind == "Model" && kind == "Model") parent[child] = to;
                    else if (oc.Kind == "Geometry" && kind == "Model" && oc.N.S(2) == "Mesh") meshOf[to] = oc.N;
                    else if (oc.Kind == "Material" && kind == "Model")
                    {
                        List<FbxNode> l;
                        // Materials are appended in connection order, and that order becomes the
                        // submesh slot index used by BuildMesh and by the material loop below.
                        if (matsOf.TryGetValue(to, out l) == false) matsOf[to] = l = new List<FbxNode>();
                        l.Add(oc.N);
                    }
                    else if (oc.Kind == "Texture" && kind == "Material")
                    {
                        // Exporters name the diffuse slot differently. A texture in one of those slots wins, otherwise the first
                        // texture connected to the material is kept.
                        string p = c.Props.Count > 3 ? c.S(3) : "";
                        // A texture in a named slot overwrites what is there, while any other
                        // texture is kept only when the material has none yet.
                        if (p == "DiffuseColor" || p == "Maya|baseColor" || p == "3dsMax|Parameters|base_color_map" ||
                            diffuseOf.ContainsKey(to) == false) diffuseOf[to] = oc.N;
                    }
                    else if (oc.Kind == "Video" && kind == "Texture") videoOf[to] = oc.N;
                }
            }
            // Defaults are Y up, Z front and X as the side axis, all with positive sign, used when
            // GlobalSettings is absent or lacks a key.
            int up = 1, upS = 1, front = 2, frontS = 1, coord = 0, coordS = 1;
            double unit = 1;
            if (globals != null)
            {
                Dictionary<string, FbxNode> d = globals.Props70();
                up = GetInt(d, "UpAxis", 1); upS = GetInt(d, "UpAxisSign", 1);
                front = GetInt(d, "FrontAxis", 2); frontS = GetInt(d, "FrontAxisSign", 1);
                coord = GetInt(d, "CoordAxis", 0); coordS = GetInt(d, "CoordAxisSign", 1);
                FbxNode un;
                if (d.TryGetValue("UnitScaleFactor", out un)) unit = un.D(4);
            }
            // For example a UnitScaleFactor of 1 gives a scale of 0.01, and 100 gives 1.
            float scale = (float)(unit / 100.0); // centimetres to metres
            // Memo of world matrices per model id, filled by World so shared ancestors are
            // computed once.
            Dictionary<long, Matrix4x4> worlds = new Dictionary<long, Matrix4x4>();
            GameObject root = new GameObject("WS_" + src);
            // The root is inactive, hidden, kept off the saved scene and survives scene loads, so
            // it can serve as a template to copy.
            root.SetActive(false);
            root.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(root);
            int built = 0;
            foreach (KeyValuePair<long, Obj> kv in byId)
            {
                if (kv.Value.Kind != "Model") continue;
                FbxNode geo;
                // Models without a Mesh geometry, such as empty groups, produce no child object,
                // though they still take part as parents in World.
                if (meshOf.TryGetValue(kv.Key, out geo) == false) continue;
                // The geometric offset applies only to this model's own geometry and is not
                // inherited by its children, so it is multiplied on the right after the world
                // matrix.
                Matrix4x4 m = World(kv.Key, byId, parent, worlds) * GeoOffset(kv.Value.N);
                List<FbxNode> mats;
                matsOf.TryGetValue(kv.Key, out mats);
                // With no materials the mesh still gets one slot, so every triangle lands in
                // submesh 0.
                Mesh mesh = BuildMesh(geo, m, up, upS, front, frontS, coord, coordS, scale, mats == null ? 1 : mats.Count);
                // A null mesh means the geometry lacked usable vertices or indices, and the model
                // is skipped without counting toward built.
                if (mesh == null) continue;
                mesh.name = kv.Value.N.S(1);
                GameObject go = new GameObject(kv.Value.N.S(1));
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                // The array length follows the mesh's submesh count, so slots beyond the material
                // list get a null material node and become plain white materials.
                Material[] ms = new Material[mesh.subMeshCount];
                for (int i = 0; i < ms.Length; i++)
                {
                    FbxNode mat = mats != null && i < mats.Count ? mats[i] : null;
                    FbxNode tex = null;
                    FbxNode video = null;
                    // The texture is looked up by the material's id and the video by the texture's
                    // id; either may stay null.
                    if (mat != null && diffuseOf.TryGetValue(mat.L(0), out tex)) videoOf.TryGetValue(tex.L(0), out video);
                    ms[i] = MakeMaterial(mat, tex, video, dir, src);
                }
                mr.sharedMaterials = ms;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                built++;
            }
            // A file that yields no mesh at all is an error, and the empty root is destroyed
            // before throwing.
            if (built == 0)
            {
                UnityEngine.Object.Destroy(root);
                throw new Exception("no meshes");
            }
            return root;
        }

        private static int GetInt(Dictionary<string, FbxNode> d, string k, int def)
        {
            FbxNode n;
            // A missing key gives the default; a present value is truncated to an int.
            return d.TryGetValue(k, out n) ? (int)n.D(4) : def;
        }

        private static Vector3 Vec(Dictionary<string, FbxNode> d, string k, Vector3 def)
        {
            FbxNode n;
            // At least seven entries are needed so that entries 4 to 6 exist; otherwise the
            // default is returned.
            if (d.TryGetValue(k, out n) == false || n.Props.Count < 7) return def;
            return new Vector3((float)n.D(4), (float)n.D(5), (float)n.D(6));
        }

        // FBX euler angles are degrees, applied X then Y then Z.
        private static Matrix4x4 Euler(Vector3 deg)
        {
            float rx = deg.x * Mathf.Deg2Rad, ry = deg.y * Mathf.Deg2Rad, rz = deg.z * Mathf.Deg2Rad;
            Matrix4x4 x = Matrix4x4.identity, y = Matrix4x4.identity, z = Matrix4x4.identity;
            x.m11 = Mathf.Cos(rx); x.m12 = -Mathf.Sin(rx); x.m21 = Mathf.Sin(rx); x.m22 = Mathf.Cos(rx);
            y.m00 = Mathf.Cos(ry); y.m02 = Mathf.Sin(ry); y.m20 = -Mathf.Sin(ry); y.m22 = Mathf.Cos(ry);
            z.m00 = Mathf.Cos(rz); z.m01 = -Mathf.Sin(rz); z.m10 = Mathf.Sin(rz); z.m11 = Mathf.Cos(rz);
            // With column vectors the rightmost matrix acts first, so z * y * x rotates about X,
            // then Y, then Z.
            return z * y * x;
        }

        private static Matrix4x4 Move(Vector3 t)
        {
            Matrix4x4 m = Matrix4x4.identity;
            // Translation lives in the last column, matching Unity's MultiplyPoint3x4.
            m.m03 = t.x; m.m13 = t.y; m.m23 = t.z;
            return m;
        }

        private static Matrix4x4 Size(Vector3 s)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = s.x; m.m11 = s.y; m.m22 = s.z;
            return m;
        }

        // FBX builds a node local matrix as T * Roff * Rp * Rpre * R * Rpost^-1 * Rp^-1 * Soff * Sp * S * Sp^-1 and multiplies it onto the parent one.
        private static Matrix4x4 Local(FbxNode model)
        {
            Dictionary<string, FbxNode> d = model.Props70();
            // Pivots are moved to the origin and back around rotation and scaling, so a zero pivot
            // leaves the result unchanged.
            Vector3 rp = Vec(d, "RotationPivot", Vector3.zero), sp = Vec(d, "ScalingPivot", Vector3.zero);
            return Move(Vec(d, "Lcl Translation", Vector3.zero)) * Move(Vec(d, "RotationOffset", Vector3.zero)) * Move(rp) *
                   Euler(Vec(d, "PreRotation", Vector3.zero)) * Euler(Vec(d, "Lcl Rotation", Vector3.zero)) *
                   Euler(Vec(d, "PostRotation", Vector3.zero)).inverse * Move(-rp) * Move(Vec(d, "ScalingOffset", Vector3.zero)) * Move(sp) *
                   Size(Vec(d, "Lcl Scaling", Vector3.one)) * Move(-sp);
        }

        private static Matrix4x4 GeoOffset(FbxNode model)
        {
            Dictionary<string, FbxNode> d = model.Props70();
            return Move(Vec(d, "GeometricTranslation", Vector3.zero)) * Euler(Vec(d, "GeometricRotation", Vector3.zero)) *
                   Size(Vec(d, "GeometricScaling", Vector3.one));
        }

        /// <summary>
        /// Walks up the parent chain and multiplies parent world by child local, storing each
        /// result in done.
        /// </summary>
        private static Matrix4x4 World(long id, Dictionary<long, Obj> byId, Dictionary<long, long> parent, Dictionary<long, Matrix4x4> done)
        {
            Matrix4x4 w;
            if (done.TryGetValue(id, out w)) return w;
            w = Local(byId[id].N);
            long p;
            // A parent that is not a known object, or a model listed as its own parent, is treated
            // as a root.
            if (parent.TryGetValue(id, out p) && byId.ContainsKey(p) && p != id) w = World(p, byId, parent, done) * w;
            done[id] = w;
            return w;
        }

        /// <summary>
        /// Picks each Unity axis from the component the file names. With the defaults, (1, 2, 3)
        /// becomes (-1, 2, 3); with UpAxis 2 and FrontAxis 1 it becomes (-1, 3, 2).
        /// </summary>
        private static Vector3 Axes(Vector3 v, int up, int upS, int front, int frontS, int coord, int coordS)
        {
            // FBX is right handed and Unity left handed, so the X axis is mirrored.
            float x = v[coord] * coordS, y = v[up] * upS, z = v[front] * frontS;
            return new Vector3(-x, y, z);
        }

        private static Mesh BuildMesh(FbxNode geo, Matrix4x4 m, int up, int upS, int front, int frontS, int coord, int coordS, float scale, int slots)
        {
            FbxNode vn = geo.Kid("Vertices"), indices = geo.Kid("PolygonVertexIndex");
            if (vn == null || indices == null) return null;
            double[] vd = vn.P(0) as double[];
            int[] pi = indices.P(0) as int[];
            // Positions and indices must both be present with the expected array types, and at
            // least one index is needed.
            if (vd == null || pi == null || pi.Length == 0) return null;
            FbxNode ln = geo.Kid("LayerElementNormal"), lu = geo.Kid("LayerElementUV"), lm = geo.Kid("LayerElementMaterial");
            // Normals go through the inverse transpose so they stay perpendicular to surfaces
            // under non-uniform scale.
            Matrix4x4 nm = m.inverse.transpose;
            int n = Mathf.Max(1, slots);
            // Each polygon corner gets its own vertex rather than sharing control points, so
            // normals and UVs that differ per corner are kept.
            List<Vector3> verts = new List<Vector3>(pi.Length), norms = new List<Vector3>(pi.Length);
            List<Vector2> uvs = new List<Vector2>(pi.Length);
            List<int>[] tris = new List<int>[n];
            for (int i = 0; i < n; i++) tris[i] = new List<int>();
            bool hasN = ln != null, hasU = lu != null;
            // poly counts finished polygons and start marks the first index of the current one.
            int poly = 0, start = 0;
            for (int i = 0; i < pi.Length; i++)
            {
                // Only a negative index closes a polygon, so entries after the last negative one
                // form no polygon and are dropped.
                if (pi[i] >= 0) continue;
                int count = i - start + 1, first = verts.Count;
                for (int j = 0; j < count; j++)
                {
                    // The closing index is stored as its bitwise complement, so -3 gives ~(-3) =
                    // 2.
                    int e = start + j, cp = pi[e] < 0 ? ~pi[e] : pi[e];
                    Vector3 p = new Vector3((float)vd[cp * 3], (float)vd[cp * 3 + 1], (float)vd[cp * 3 + 2]);
                    // The position is placed in world space, remapped to Unity axes and then
                    // scaled into metres.
                    verts.Add(Axes(m.MultiplyPoint3x4(p), up, upS, front, frontS, coord, coordS) * scale);
                    if (hasN)
                    {
                        Vector3 an = Attr3(ln, "Normals", "NormalsIndex", e, cp, poly);
                        norms.Add(Axes(nm.MultiplyVector(an), up, upS, front, frontS, coord, coordS).normalized);
                    }
                    if (hasU) uvs.Add(Attr2(lu, "UV", "UVIndex", e, cp, poly));
                }
                int sm = 0;
                // The polygon's slot is clamped into the submesh range, so an out-of-range
                // material index falls into the first or last slot.
                if (lm != null) sm = Mathf.Clamp(Index(lm, "Materials", null, start, 0, poly), 0, n - 1);
                // The winding is reversed relative to the file because mirroring X flips it; a
                // quad at first = f gives (f, f+2, f+1) and (f, f+3, f+2).
                for (int k = 1; k + 1 < count; k++) // fan
                {
                    tris[sm].Add(first);
                    tris[sm].Add(first + k + 1);
                    tris[sm].Add(first + k);
                }
                poly++;
                start = i + 1;
            }
            Mesh mesh = new Mesh();
            // Past 65000 vertices the 16-bit index format cannot address them all, so 32-bit
            // indices are used.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            // Normals and UVs are set only when there is one per vertex, which Unity requires.
            if (hasN && norms.Count == verts.Count) mesh.SetNormals(norms);
            if (hasU && uvs.Count == verts.Count) mesh.SetUVs(0, uvs);
            mesh.subMeshCount = n;
            for (int k = 0; k < n; k++) mesh.SetTriangles(tris[k], k);
            // Without a normal layer Unity computes normals from the triangles.
            if (hasN == false) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // pv, cp, poly are the position when the layer maps per polygon vertex, per control point, or per polygon. Direct data reads at that position, index data reads the index array there.
        private static int Index(FbxNode layer, string data, string index, int pv, int cp, int poly)
        {
            string map = layer.KidS("MappingInformationType"), refType = layer.KidS("ReferenceInformationType");
            // Any other mapping, such as AllSame, reads position 0.
            int i = map == "ByPolygonVertex" ? pv : (map == "ByVertice" || map == "ByVertex" || map == "ByControlPoint") ? cp :
                    map == "ByPolygon" ? poly : 0;
            if (data == "Materials") // the material layer holds the slot directly
            {
                // BuildMesh calls this with the polygon's first index as pv, 0 as cp and the
                // polygon count as poly.
                int[] mi = layer.Kid("Materials") != null ? layer.Kid("Materials").P(0) as int[] : null;
                // i is clamped to the last entry, so a short array repeats its final slot.
                return mi == null || mi.Length == 0 ? 0 : mi[Mathf.Min(i, mi.Length - 1)];
            }
            if (refType == "IndexToDirect" && index != null)
            {
                FbxNode idx = layer.Kid(index);
                int[] ii = idx != null ? idx.P(0) as int[] : null;
                // An index array too short for i leaves i unchanged and reads the data directly.
                if (ii != null && i < ii.Length) i = ii[i];
            }
            return i;
        }

        private static Vector3 Attr3(FbxNode layer, string data, string index, int pv, int cp, int poly)
        {
            double[] d = layer.Kid(data) != null ? layer.Kid(data).P(0) as double[] : null;
            int i = Index(layer, data, index, pv, cp, poly);
            // A missing array or out-of-range index yields an up-pointing normal instead of
            // throwing.
            if (d == null || i < 0 || i * 3 + 2 >= d.Length) return Vector3.up;
            return new Vector3((float)d[i * 3], (float)d[i * 3 + 1], (float)d[i * 3 + 2]);
        }

        private static Vector2 Attr2(FbxNode layer, string data, string index, int pv, int cp, int poly)
        {
            double[] d = layer.Kid(data) != null ? layer.Kid(data).P(0) as double[] : null;
            int i = Index(layer, data, index, pv, cp, poly);
            // Out-of-range UVs fall back to (0, 0).
            if (d == null || i < 0 || i * 2 + 1 >= d.Length) return Vector2.zero;
            return new Vector2((float)d[i * 2], (float)d[i * 2 + 1]);
        }

        private static Shader Shader
        {
            get
            {
                if (_shader != null) return _shader;
                // If Standard is not found by name, loaded Shader objects are scanned for it, and
                // then two further shaders are tried in order.
                _shader = Shader.Find("Standard");
                if (_shader == null)
                {
                    UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(Shader));
                    for (int i = 0; i < all.Length; i++)
                        if (all[i] != null && all[i].name == "Standard") { _shader = all[i] as Shader; break; }
                }
                if (_shader == null) _shader = Shader.Find("Custom/Piece"); // Valheim pieces
                if (_shader == null) _shader = Shader.Find("Legacy Shaders/Diffuse");
                // Logged on each call that reaches a lookup, so this runs once after success but
                // again on every call while no shader is found.
                WsFiles.Log("assets: shader " + (_shader != null ? _shader.name : "none"));
                return _shader;
            }
        }

        private static Material MakeMaterial(FbxNode mat, FbxNode tex, FbxNode video, string dir, string src)
        {
            Material m = new Material(Shader);
            // Kept out of saved scenes and not unloaded with them, like the root object.
            m.hideFlags = HideFlags.HideAndDontSave;
            // White with full alpha is used when the material has no color or there is no material
            // node at all.
            Color c = Color.white;
            if (mat != null)
            {
                m.name = mat.S(1);
                Dictionary<string, FbxNode> d = mat.Props70();
                FbxNode n;
                if (d.TryGetValue("DiffuseColor", out n) && n.Props.Count >= 7) c = new Color((float)n.D(4), (float)n.D(5), (float)n.D(6), 1);
                // Opacity needs at least five entries and is clamped to 0..1 before it becomes
                // alpha.
                if (d.TryGetValue("Opacity", out n) && n.Props.Count >= 5) c.a = Mathf.Clamp01((float)n.D(4));
            }
            // Properties are set only where the chosen shader has them, so any of the fallback
            // shaders works.
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.15f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0);
            if (tex != null)
            {
                Texture2D t = FindTexture(tex, video, dir);
                if (t != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
                else if (t == null)
                {
                    string name = TextureName(tex, video);
                    // WsAssets.NoTexture is shared across files, so each missing name is logged
                    // once.
                    if (name.Length > 0 && WsAssets.NoTexture.Contains(name) == false)
                    {
                        WsAssets.NoTexture.Add(name);
                        WsFiles.Log("asset " + src + ": texture " + name + " not found beside the file");
                    }
                }
            }
            return m;
        }

        private static string TextureName(FbxNode tex, FbxNode video)
        {
            string[] keys = new string[] { "RelativeFilename", "FileName", "Filename" };
            // The video node is checked first, then the texture node, each trying the keys in
            // order.
            FbxNode[] nodes = new FbxNode[] { video, tex };
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] == null) continue;
                for (int j = 0; j < keys.Length; j++)
                {
                    string p = nodes[i].KidS(keys[j]);
                    // Backslashes become slashes so GetFileName strips Windows folders too, and
                    // only the bare file name is returned.
                    if (p.Length > 0) return Path.GetFileName(p.Replace('\\', '/'));
                }
            }
            return "";
        }

        // Beside the file first, then anywhere in its mod folder.
        private static Texture2D FindTexture(FbxNode tex, FbxNode video, string dir)
        {
            // An empty name skips the disk search and goes straight to the embedded data.
            string name = TextureName(tex, video);
            byte[] data = null;
            string key = null;
            if (name.Length > 0 && dir != null)
            {
                // The search climbs to the direct child of the assets folder, which is the mod folder, and stops there.
                string walk = dir;
                // If no ancestor sits directly under the assets folder, the walk ends at the
                // filesystem root, and the search starts from the model's own folder instead.
                while (walk != null && Path.GetDirectoryName(walk) != null)
                {
                    // For example, with dir at Assets/ModA/models/sub and WsAssets.Dir at Assets,
                    // walk climbs through models to ModA and stops there because ModA's parent is
                    // the assets folder.
                    string pp = Path.GetFullPath(Path.GetDirectoryName(walk)).TrimEnd('\\', '/');
                    if (string.Equals(pp, Path.GetFullPath(WsAssets.Dir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) break;
                    walk = Path.GetDirectoryName(walk);
                }
                if (walk == null || Path.GetDirectoryName(walk) == null) walk = dir;
                // A file directly beside the model wins over any match in subfolders.
                string found = File.Exists(Path.Combine(dir, name)) ? Path.Combine(dir, name) : null;
                if (found == null)
                {
                    // Searches the whole mod folder recursively and takes the first match in the
                    // order Directory.GetFiles returns.
                    string[] hits = Directory.GetFiles(walk, name, SearchOption.AllDirectories);
                    if (hits.Length > 0) found = hits[0];
                }
                if (found != null)
                {
                    key = found.ToLowerInvariant();
                    Texture2D cached;
                    // The cached entry is returned only if the texture still exists, otherwise the
                    // file is read again and the entry replaced.
                    if (Textures.TryGetValue(key, out cached) && cached != null) return cached;
                    data = File.ReadAllBytes(found);
                }
            }
            if (data == null && video != null)
            {
                // A texture embedded in the FBX file.
                FbxNode e = video.Kid("Content");
                // Embedded bytes are used only when no file on disk was found.
                byte[] pool = e != null ? e.P(0) as byte[] : null;
                if (pool != null && pool.Length > 0)
                {
                    data = pool;
                    key = "embedded:" + video.L(0);
                }
            }
            if (data == null || LoadImage == null) return null;
            // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            // A false result means the bytes could not be decoded, and the empty texture is
            // destroyed.
            if ((bool)LoadImage.Invoke(null, new object[] { t, data }) == false)
            {
                UnityEngine.Object.Destroy(t);
                return null;
            }
            // Images no larger than 512 on both sides get point filtering, so a 512x256 texture is
            // Point and a 1024x512 one is Bilinear.
            t.filterMode = t.width <= 512 && t.height <= 512 ? FilterMode.Point : FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Repeat; // UVs may run past 0 and 1
            t.name = name;
            Textures[key] = t;
            return t;
        }
    }
}
