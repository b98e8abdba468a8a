/*
 * Loads an FBX model from raw bytes into a hidden, inactive Unity GameObject that has one child
 * renderer for each model that carries a mesh. Make parses the node tree with FbxReader and
 * indexes every object under Objects by id. It then walks Connections to link each model to its
 * parent model, geometry and materials, and each material to its textures and image nodes, and
 * reads axis and unit settings. For each mesh-bearing model, the memoized World matrix is combined
 * with the geometric offset and handed to BuildMesh, and MakeMaterial, Normal and Glow fill one
 * material per submesh. Textures come from embedded content or from files near the model, and are
 * cached in Textures across calls, as is the resolved shader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class FbxLook
    {
        /// <summary>
        /// Holds the resolved shader across calls; the Shader property fills it on first use and
        /// reuses it afterwards.
        /// </summary>
        private static Shader _shader;
        internal static GameObject Make(byte[] bytes, string dir, string src)
        {
            // Only the top-level nodes named Objects, Connections and GlobalSettings are used. If
            // a name repeats, the later node wins.
            List<FbxNode> roots = FbxReader.Read(bytes);
            FbxNode objects = null, connections = null, settings = null;
            foreach (FbxNode n in roots)
            {
                if (n.Name == "Objects") objects = n;
                else if (n.Name == "Connections") connections = n;
                else if (n.Name == "GlobalSettings") settings = n;
            }
            // Without Objects there is nothing to connect or build, so the whole load fails.
            // Missing Connections or GlobalSettings are tolerated and fall back to defaults below.
            if (objects == null) throw new Exception("no Objects");
            Dictionary<long, Obj> byId = new Dictionary<long, Obj>();
            foreach (FbxNode n in objects.Kids)
            {
                Obj o = new Obj();
                o.N = n;
                o.Kind = n.Name;
                // Objects are keyed by n.L(0). If two nodes share a key, the later one replaces
                // the earlier one in byId.
                byId[n.L(0)] = o;
            }
            Dictionary<long, long> parent = new Dictionary<long, long>();
            Dictionary<long, FbxNode> meshOf = new Dictionary<long, FbxNode>();
            Dictionary<long, List<FbxNode>> materialsOf = new Dictionary<long, List<FbxNode>>();
            Dictionary<long, FbxNode> diffuseOf = new Dictionary<long, FbxNode>();
            Dictionary<long, FbxNode> bumpOf = new Dictionary<long, FbxNode>();
            Dictionary<long, FbxNode> emissiveOf = new Dictionary<long, FbxNode>();
            Dictionary<long, FbxNode> imageOf = new Dictionary<long, FbxNode>();
            // Each lookup below is keyed by the upper object's id and maps it to the child found
            // for it. A later connection to the same key overwrites the earlier one, except for
            // materials, which accumulate in connection order.
            if (connections != null)
            {
                foreach (FbxNode c in connections.Kids)
                {
                    if (c.Name != "C") continue;
                    // The code reads c.L(1) as the child and c.L(2) as the object above it. A
                    // child id missing from byId is skipped. An unknown upper id leaves upKind
                    // empty, so the link matches no branch and is dropped.
                    long a = c.L(1), b = c.L(2);
                    Obj child, up;
                    if (!byId.TryGetValue(a, out child)) continue;
                    byId.TryGetValue(b, out up);
                    string upKind = up == null ? "" : up.Kind;
                    if (child.Kind == "Model" && upKind == "Model") parent[a] = b;
                    else if (child.Kind == "Geometry" && upKind == "Model" && child.N.S(2) == "Mesh") meshOf[b] = child.N;
                    else if (child.Kind == "Material" && upKind == "Model")
                    {
                        List<FbxNode> list;
                        // The order of this list decides which material lands on which submesh
                        // index in Make and BuildMesh.
                        if (!materialsOf.TryGetValue(b, out list)) materialsOf[b] = list = new List<FbxNode>();
                        list.Add(child.N);
                    }
                    else if (child.Kind == "Texture" && upKind == "Material")
                    {
                        // The slot name is optional. When it is absent, the empty string falls
                        // through to the diffuse branch, which accepts a texture only if the
                        // material has no diffuse yet.
                        string slot = c.Props.Count > 3 ? c.S(3) : "";
                        if (slot == "NormalMap" || slot == "Bump" || slot == "Maya|normalCamera") bumpOf[b] = child.N;
                        else if (slot == "EmissiveColor" || slot == "Maya|emissionColor" || slot == "3dsMax|Parameters|emit_color_map") emissiveOf[b] = child.N;
                        else if (slot == "DiffuseColor" || slot == "Maya|baseColor" || slot == "3dsMax|Parameters|base_color_map" || !diffuseOf.ContainsKey(b)) diffuseOf[b] = child.N;
                    }
                    else if (child.Kind == "Video" && upKind == "Texture") imageOf[b] = child.N;
                }
            }
            // Defaults are Y up, Z front and X as the side axis, all positive, with a unit factor
            // of 1. These hold when GlobalSettings or an individual key is missing.
            int up2 = 1, sign = 1, front = 2, fsign = 1, coord = 0, csign = 1;
            double unit = 1.0;
            if (settings != null)
            {
                Dictionary<string, FbxNode> d = settings.Props70();
                up2 = GetInt(d, "UpAxis", 1);
                sign = GetInt(d, "UpAxisSign", 1);
                front = GetInt(d, "FrontAxis", 2);
                fsign = GetInt(d, "FrontAxisSign", 1);
                coord = GetInt(d, "CoordAxis", 0);
                csign = GetInt(d, "CoordAxisSign", 1);
                FbxNode u;
                if (d.TryGetValue("UnitScaleFactor", out u)) unit = u.D(4);
            }
            // The unit factor is divided by 100, so a factor of 1 scales positions by 0.01, and a
            // factor of 100 leaves them at 1.0.
            float scale = (float)(unit / 100.0);
            Dictionary<long, Matrix4x4> done = new Dictionary<long, Matrix4x4>();
            GameObject root = new GameObject("WS_" + src);
            // The root stays inactive, hidden and unsaved, and survives scene loads. It is a
            // kept-aside result that callers must activate or copy themselves.
            root.SetActive(false);
            root.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(root);
            int made = 0;
            // Models without a mesh link are skipped. Their transforms still count through World
            // whenever they are parents of a mesh-bearing model.
            foreach (KeyValuePair<long, Obj> kv in byId)
            {
                if (kv.Value.Kind != "Model") continue;
                FbxNode geo;
                if (!meshOf.TryGetValue(kv.Key, out geo)) continue;
                // The geometric offset applies only to this model's own vertices, so it is
                // multiplied on the right and never passes into World or the children's matrices.
                Matrix4x4 m = World(kv.Key, byId, parent, done) * GeoOffset(kv.Value.N);
                List<FbxNode> mats;
                materialsOf.TryGetValue(kv.Key, out mats);
                // The material count sets the number of submeshes, with 1 when the model has no
                // materials. BuildMesh returns null for unusable geometry, and that model is then
                // skipped without failing the load.
                Mesh mesh = BuildMesh(geo, m, up2, sign, front, fsign, coord, csign, scale, mats == null ? 1 : mats.Count);
                if (mesh == null) continue;
                mesh.name = kv.Value.N.S(1);
                GameObject go = new GameObject(kv.Value.N.S(1));
                go.transform.SetParent(root.transform, false);
                MeshFilter mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                // The slot count follows the mesh's submeshes. Slots beyond the material list get
                // a null material node, and MakeMaterial turns that into plain white.
                Material[] slots = new Material[mesh.subMeshCount];
                for (int i = 0; i < slots.Length; i++)
                {
                    FbxNode mat = mats != null && i < mats.Count ? mats[i] : null;
                    FbxNode diffuse = null, video = null, bump = null, bumpVideo = null, glow = null, glowVideo = null;
                    if (mat != null)
                    {
                        diffuseOf.TryGetValue(mat.L(0), out diffuse);
                        bumpOf.TryGetValue(mat.L(0), out bump);
                        emissiveOf.TryGetValue(mat.L(0), out glow);
                    }
                    // Each texture id is then mapped to its image node, which may be absent.
                    // FindTexture can still locate the file by the texture's own filename tags.
                    if (diffuse != null) imageOf.TryGetValue(diffuse.L(0), out video);
                    if (bump != null) imageOf.TryGetValue(bump.L(0), out bumpVideo);
                    if (glow != null) imageOf.TryGetValue(glow.L(0), out glowVideo);
                    slots[i] = MakeMaterial(mat, diffuse, video, dir, src);
                    if (bump != null) Normal(slots[i], bump, bumpVideo, dir, src);
                    if (glow != null) Glow(slots[i], glow, glowVideo, dir, src);
                }
                mr.sharedMaterials = slots;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                made++;
            }
            // If no model yielded a mesh, the hidden root is destroyed before throwing, so a
            // failed load leaves no stray object behind.
            if (made == 0)
            {
                UnityEngine.Object.Destroy(root);
                throw new Exception("no meshes");
            }
            return root;
        }
        private static int GetInt(Dictionary<string, FbxNode> d, string k, int def)
        {
            FbxNode n;
            // A missing key returns def. A present value is truncated by the int cast, so 1.9
            // becomes 1.
            return d.TryGetValue(k, out n) ? (int)n.D(4) : def;
        }
        private static Vector3 Vec(Dictionary<string, FbxNode> d, string k, Vector3 def)
        {
            FbxNode n;
            // Fewer than seven props means the three components are not all there, and the default
            // is used instead. The components are read from positions 4, 5 and 6.
            if (!d.TryGetValue(k, out n) || n.Props.Count < 7) return def;
            return new Vector3((float)n.D(4), (float)n.D(5), (float)n.D(6));
        }
        private static Matrix4x4 Euler(Vector3 deg)
        {
            float x = deg.x * Mathf.Deg2Rad, y = deg.y * Mathf.Deg2Rad, z = deg.z * Mathf.Deg2Rad;
            Matrix4x4 rx = Matrix4x4.identity, ry = Matrix4x4.identity, rz = Matrix4x4.identity;
            rx.m11 = Mathf.Cos(x); rx.m12 = -Mathf.Sin(x); rx.m21 = Mathf.Sin(x); rx.m22 = Mathf.Cos(x);
            ry.m00 = Mathf.Cos(y); ry.m02 = Mathf.Sin(y); ry.m20 = -Mathf.Sin(y); ry.m22 = Mathf.Cos(y);
            rz.m00 = Mathf.Cos(z); rz.m01 = -Mathf.Sin(z); rz.m10 = Mathf.Sin(z); rz.m11 = Mathf.Cos(z);
            // For column vectors this applies the X rotation first, then Y, then Z. Angles are
            // given in degrees.
            return rz * ry * rx;
        }
        private static Matrix4x4 Move(Vector3 t)
        {
            Matrix4x4 m = Matrix4x4.identity; m.m03 = t.x; m.m13 = t.y; m.m23 = t.z; return m;
        }
        private static Matrix4x4 Size(Vector3 s)
        {
            Matrix4x4 m = Matrix4x4.identity; m.m00 = s.x; m.m11 = s.y; m.m22 = s.z; return m;
        }
        private static Matrix4x4 Local(FbxNode model)
        {
            Dictionary<string, FbxNode> p = model.Props70();
            Vector3 rp = Vec(p, "RotationPivot", Vector3.zero);
            Vector3 sp = Vec(p, "ScalingPivot", Vector3.zero);
            // The pivot chain runs, from right to left: scale about the scaling pivot, scaling
            // offset, rotation about the rotation pivot (pre, local, then inverse post rotation),
            // rotation offset, and finally translation. Every missing property collapses to
            // identity.
            return Move(Vec(p, "Lcl Translation", Vector3.zero)) * Move(Vec(p, "RotationOffset", Vector3.zero)) * Move(rp)
                * Euler(Vec(p, "PreRotation", Vector3.zero)) * Euler(Vec(p, "Lcl Rotation", Vector3.zero))
                * Euler(Vec(p, "PostRotation", Vector3.zero)).inverse * Move(-rp) * Move(Vec(p, "ScalingOffset", Vector3.zero))
                * Move(sp) * Size(Vec(p, "Lcl Scaling", Vector3.one)) * Move(-sp);
        }
        /// <summary>
        /// Only the model's own mesh is shifted, rotated and scaled by this, with translation
        /// applied last.
        /// </summary>
        private static Matrix4x4 GeoOffset(FbxNode model)
        {
            Dictionary<string, FbxNode> p = model.Props70();
            return Move(Vec(p, "GeometricTranslation", Vector3.zero)) * Euler(Vec(p, "GeometricRotation", Vector3.zero)) * Size(Vec(p, "GeometricScaling", Vector3.one));
        }
        /// <summary>
        /// The world matrix is the parents' chain multiplied on the left of the local matrix, and
        /// is memoized in done, so shared ancestors are computed once per Make call.
        /// </summary>
        private static Matrix4x4 World(long id, Dictionary<long, Obj> byId, Dictionary<long, long> parent, Dictionary<long, Matrix4x4> done)
        {
            Matrix4x4 m;
            if (done.TryGetValue(id, out m)) return m;
            m = Local(byId[id].N);
            long up;
            // The parent is followed only when it exists in byId and is not the node itself.
            // Otherwise the local matrix stands as the world matrix.
            if (parent.TryGetValue(id, out up) && byId.ContainsKey(up) && up != id) m = World(up, byId, parent, done) * m;
            done[id] = m;
            return m;
        }
        private static Vector3 Axes(Vector3 v, int up, int upS, int front, int frontS, int coord, int coordS)
        {
            // The source side axis is negated, which mirrors handedness into Unity's left-handed
            // space. Example: with defaults, the point (1,2,3) maps to (-1,2,3).
            float side = v[coord] * coordS, top = v[up] * upS, fwd = v[front] * frontS;
            return new Vector3(-side, top, fwd);
        }
        /// <summary>
        /// Pairs a parsed object node with its node name, for example Model, Geometry, Material,
        /// Texture or Video.
        /// </summary>
        class Obj { internal FbxNode N; internal string Kind; }
        /// <summary>
        /// Splits every polygon into its own corner vertices, so normals and UVs stay per corner.
        /// Corners are fanned into triangles sorted by material slot, with one submesh per slot.
        /// </summary>
        private static Mesh BuildMesh(FbxNode geo, Matrix4x4 m, int up, int upS, int front, int frontS, int coord, int coordS, float scale, int slots)
        {
            FbxNode vn = geo.Kid("Vertices"), idx = geo.Kid("PolygonVertexIndex");
            if (vn == null || idx == null) return null;
            double[] raw = vn.P(0) as double[];
            int[] poly = idx.P(0) as int[];
            // Geometry is rejected when vertices or indices are missing, are not the expected
            // array types, or there are no indices at all.
            if (raw == null || poly == null || poly.Length == 0) return null;
            FbxNode normals = geo.Kid("LayerElementNormal"), uvs = geo.Kid("LayerElementUV"), which = geo.Kid("LayerElementMaterial");
            // Normals are transformed with the inverse transpose, so they stay perpendicular to
            // surfaces under non-uniform scale.
            Matrix4x4 inv = m.inverse.transpose;
            // At least one submesh always exists, even if the caller passes zero slots.
            int n = Mathf.Max(1, slots);
            List<Vector3> v = new List<Vector3>(poly.Length), norm = new List<Vector3>(poly.Length);
            List<Vector2> u = new List<Vector2>(poly.Length);
            List<int>[] tris = new List<int>[n];
            for (int i = 0; i < n; i++) tris[i] = new List<int>();
            bool hasN = normals != null, hasUv = uvs != null;
            int polygon = 0, start = 0;
            for (int i = 0; i < poly.Length; i++)
            {
                // A negative index marks a polygon's last corner. Until one is seen, indices only
                // accumulate from start.
                if (poly[i] >= 0) continue;
                int corners = i - start + 1, first = v.Count;
                for (int k = 0; k < corners; k++)
                {
                    // The end marker is stored as a bitwise complement, so ~(-3) gives control
                    // point 2. A polygon [0,1,-3] therefore uses points 0, 1 and 2.
                    int pv = start + k, cp = poly[pv] < 0 ? ~poly[pv] : poly[pv];
                    Vector3 pos = new Vector3((float)raw[cp * 3], (float)raw[cp * 3 + 1], (float)raw[cp * 3 + 2]);
                    // Positions go through the world matrix, then the axis remap, then the unit
                    // scale, in that order.
                    v.Add(Axes(m.MultiplyPoint3x4(pos), up, upS, front, frontS, coord, coordS) * scale);
                    if (hasN) norm.Add(Axes(inv.MultiplyVector(Attr3(normals, "Normals", "NormalsIndex", pv, cp, polygon)), up, upS, front, frontS, coord, coordS).normalized);
                    if (hasUv) u.Add(Attr2(uvs, "UV", "UVIndex", pv, cp, polygon));
                }
                int slot = 0;
                // An out-of-range material index is clamped into the existing submeshes rather
                // than dropped.
                if (which != null) slot = Mathf.Clamp(Index(which, "Materials", null, start, 0, polygon), 0, n - 1);
                // Each fan triangle is written as first, k+1, k, which reverses the source winding
                // to match the mirrored axis. A quad gives (f, f+2, f+1) and (f, f+3, f+2).
                // Polygons with fewer than three corners produce no triangles.
                for (int k = 1; k + 1 < corners; k++)
                {
                    tris[slot].Add(first);
                    tris[slot].Add(first + k + 1);
                    tris[slot].Add(first + k);
                }
                polygon++;
                start = i + 1;
            }
            Mesh mesh = new Mesh();
            // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
            // 32-bit indices.
            if (v.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(v);
            // Normals and UVs are kept only when there is exactly one per vertex. Otherwise the
            // mesh is left without them.
            if (hasN && norm.Count == v.Count) mesh.SetNormals(norm);
            if (hasUv && u.Count == v.Count) mesh.SetUVs(0, u);
            mesh.subMeshCount = n;
            for (int i = 0; i < n; i++) mesh.SetTriangles(tris[i], i);
            // When the file has no normals, Unity derives them from the triangles. When the layer
            // exists but is skipped for a count mismatch, no normals are recalculated.
            if (!hasN) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
        private static int Index(FbxNode layer, string data, string index, int pv, int cp, int poly)
        {
            string kind = layer.KidS("MappingInformationType"), how = layer.KidS("ReferenceInformationType");
            int at;
            // The mapping type chooses which counter indexes the data: per corner, per control
            // point or per polygon. Any other type, such as AllSame, uses element 0.
            if (kind == "ByPolygonVertex") at = pv;
            else if (kind == "ByVertice" || kind == "ByVertex" || kind == "ByControlPoint") at = cp;
            else if (kind == "ByPolygon") at = poly;
            else at = 0;
            if (data == "Materials")
            {
                int[] values = layer.Kid("Materials") != null ? layer.Kid("Materials").P(0) as int[] : null;
                if (values == null || values.Length == 0) return 0;
                // Material indices ignore the reference type and clamp to the last entry. With
                // AllSame and values [2], every polygon gets slot 2.
                return values[Mathf.Min(at, values.Length - 1)];
            }
            FbxNode table = index != null ? layer.Kid(index) : null;
            int[] lookup = table != null ? table.P(0) as int[] : null;
            // With IndexToDirect the position goes through the index table. In every other case,
            // or when it falls outside the table, the position itself is the data index.
            int value = how == "IndexToDirect" && lookup != null && at < lookup.Length ? lookup[at] : at;
            return value;
        }
        private static Vector3 Attr3(FbxNode layer, string data, string index, int pv, int cp, int poly)
        {
            FbxNode direct = layer.Kid(data);
            double[] values = direct != null ? direct.P(0) as double[] : null;
            int i = Index(layer, data, index, pv, cp, poly);
            // Missing or out-of-range data yields straight up instead of throwing. Attr2 likewise
            // returns zero.
            if (values == null || i < 0 || i * 3 + 2 >= values.Length) return Vector3.up;
            return new Vector3((float)values[i * 3], (float)values[i * 3 + 1], (float)values[i * 3 + 2]);
        }
        private static Vector2 Attr2(FbxNode layer, string data, string index, int pv, int cp, int poly)
        {
            FbxNode direct = layer.Kid(data);
            double[] values = direct != null ? direct.P(0) as double[] : null;
            int i = Index(layer, data, index, pv, cp, poly);
            if (values == null || i < 0 || i * 2 + 1 >= values.Length) return Vector2.zero;
            return new Vector2((float)values[i * 2], (float)values[i * 2 + 1]);
        }
        /// <summary>
        /// The shader is resolved on first use by trying, in order, Standard by name, any loaded
        /// shader named Standard, Custom/Piece and Legacy Shaders/Diffuse. It stays null and is
        /// retried on later calls if none exist.
        /// </summary>
        private static Shader Shader
        {
            get
            {
                if (_shader != null) return _shader;
                _shader = Shader.Find("Standard");
                if (_shader == null) foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
                        if (s != null && s.name == "Standard") { _shader = s; break; }
                if (_shader == null) _shader = Shader.Find("Custom/Piece");
                if (_shader == null) _shader = Shader.Find("Legacy Shaders/Diffuse");
                WsFiles.Log("assets: shader " + (_shader != null ? _shader.name : "none"));
                return _shader;
            }
        }
        private static Material MakeMaterial(FbxNode mat, FbxNode tex, FbxNode video, string dir, string src)
        {
            Material m = new Material(Shader);
            m.hideFlags = HideFlags.HideAndDontSave;
            Color colour = Color.white;
            if (mat != null)
            {
                m.name = mat.S(1);
                Dictionary<string, FbxNode> p = mat.Props70();
                FbxNode c;
                if (p.TryGetValue("DiffuseColor", out c) && c.Props.Count >= 7) colour = new Color((float)c.D(4), (float)c.D(5), (float)c.D(6), 1f);
                // Opacity only changes alpha, clamped to 0..1. Colour stays white whenever the
                // material or its DiffuseColor is absent.
                if (p.TryGetValue("Opacity", out c) && c.Props.Count >= 5) colour.a = Mathf.Clamp01((float)c.D(4));
            }
            // Every property write is guarded, because the fallback shaders may lack these
            // properties.
            if (m.HasProperty("_Color")) m.SetColor("_Color", colour);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.15f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (tex != null)
            {
                Texture2D picture = FindTexture(tex, video, dir, src, false);
                // When the image loads but the shader has no _MainTex, the texture is silently
                // left unused.
                if (picture != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", picture);
                else if (picture == null)
                {
                    string name = TextureName(tex, video);
                    // A name already in NoTexture is not added or logged again, so each missing
                    // texture is logged once.
                    if (name.Length > 0 && !WsAssets.NoTexture.Contains(name)) { WsAssets.NoTexture.Add(name); WsFiles.Log("asset " + src + ": texture " + name + " not found beside the file"); }
                }
            }
            return m;
        }
        private static void Normal(Material m, FbxNode tex, FbxNode video, string dir, string src)
        {
            // Normal maps need the _BumpMap property. When there is no image, the material keeps
            // no bump, and the keyword is enabled only once a texture is actually set.
            if (m == null || !m.HasProperty("_BumpMap")) return;
            Texture2D picture = FindTexture(tex, video, dir, src, true);
            if (picture == null) return;
            m.SetTexture("_BumpMap", picture);
            if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1f);
            m.EnableKeyword("_NORMALMAP");
        }
        /// <summary>
        /// LoadImage is looked up by reflection once. If it is not found, Picture and FindTexture
        /// return null, and every material stays untextured.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LoadImage = AccessTools.Method(typeof(ImageConversion), "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
        /// <summary>
        /// The cache is shared by all loads and keyed by a lowercased file path or an embedded key.
        /// Entries that Unity has destroyed count as misses.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        internal static Texture2D Picture(byte[] data, string name)
        {
            if (data == null || LoadImage == null) return null;
            // The 2x2 size is a placeholder. LoadImage resizes the texture to the image, and the
            // mipmap chain is built by the Apply call after loading.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            if (!(bool)LoadImage.Invoke(null, new object[] { t, data }))
            {
                UnityEngine.Object.Destroy(t);
                return null;
            }
            t.name = name;
            t.filterMode = FilterMode.Trilinear;
            t.wrapMode = TextureWrapMode.Repeat;
            // Apply with the second argument true makes the texture non-readable after upload.
            t.Apply(true, true);
            return t;
        }
        private static void Glow(Material m, FbxNode tex, FbxNode video, string dir, string src)
        {
            if (m == null || !m.HasProperty("_EmissionMap")) return;
            Texture2D picture = FindTexture(tex, video, dir, src, false);
            if (picture == null) return;
            m.SetTexture("_EmissionMap", picture);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white);
            m.EnableKeyword("_EMISSION");
            // The realtime emissive flag lets the glow contribute to realtime global illumination.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }
        private static string TextureName(FbxNode tex, FbxNode video)
        {
            // The image node's tags are checked before the texture node's, and within each node
            // the tags are tried in the listed order. The first non-empty value wins.
            foreach (FbxNode n in new FbxNode[] { video, tex })
            {
                if (n == null) continue;
                foreach (string tag in new[] { "RelativeFilename", "FileName", "Filename" })
                {
                    string value = n.KidS(tag);
                    if (value.Length == 0) continue;
                    // Backslashes are turned into slashes so that GetFileName strips Windows-style
                    // folders on any platform, for example C:\art\wood.png gives wood.png.
                    return Path.GetFileName(value.Replace('\\', '/'));
                }
            }
            return "";
        }
        private static Texture2D FindTexture(FbxNode tex, FbxNode video, string dir, string src, bool linear)
        {
            string name = TextureName(tex, video);
            byte[] bytes = null;
            string key = null;
            // Embedded image content takes priority over files on disk, and is cached under the
            // source name and the image node's id.
            if (video != null)
            {
                FbxNode data = video.Kid("Content");
                byte[] inline = data != null ? data.P(0) as byte[] : null;
                if (inline != null && inline.Length > 0)
                {
                    bytes = inline;
                    key = "embedded:" + src + ":" + video.L(0);
                }
            }
            if (bytes == null && name.Length > 0 && dir != null)
            {
                string folder = dir;
                // Walks upward until the parent folder is the assets directory, so the search
                // covers the whole top-level pack folder containing this model. If the walk
                // reaches a filesystem root, it searches from the model's own folder instead.
                while (folder != null && Path.GetDirectoryName(folder) != null
                    && !string.Equals(Path.GetFullPath(Path.GetDirectoryName(folder)).TrimEnd('\\', '/'), Path.GetFullPath(WsAssets.Dir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    folder = Path.GetDirectoryName(folder);
                if (folder == null || Path.GetDirectoryName(folder) == null) folder = dir;
                // A file directly beside the model is preferred. Only then is the pack folder
                // searched recursively, and the first hit is used.
                string found = File.Exists(Path.Combine(dir, name)) ? Path.Combine(dir, name) : null;
                if (found == null)
                {
                    string[] hits = Directory.GetFiles(folder, name, SearchOption.AllDirectories);
                    if (hits.Length > 0) found = hits[0];
                }
                if (found != null)
                {
                    key = found.ToLowerInvariant();
                    Texture2D cached;
                    if (Textures.TryGetValue(key, out cached) && cached != null) return cached;
                    bytes = File.ReadAllBytes(found);
                }
            }
            if (bytes == null || LoadImage == null) return null;
            // Normal maps are loaded in linear space, so they get their own cache key apart from
            // colour copies of the same image.
            if (linear) key += "#linear";
            Texture2D existing;
            if (Textures.TryGetValue(key, out existing) && existing != null) return existing;
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear);
            t.hideFlags = HideFlags.HideAndDontSave;
            if (!(bool)LoadImage.Invoke(null, new object[] { t, bytes }))
            {
                UnityEngine.Object.Destroy(t);
                return null;
            }
            // Images up to 512 pixels on each side keep point filtering with no mipmaps. Larger
            // ones are rebuilt with mipmaps and compressed.
            bool small = t.width <= 512 && t.height <= 512;
            if (!small)
            {
                // The decoded texture has no mip chain, so its pixels are copied into a mipmapped
                // texture before the original is destroyed.
                Texture2D readable = new Texture2D(t.width, t.height, TextureFormat.RGBA32, true, linear);
                readable.hideFlags = HideFlags.HideAndDontSave;
                readable.SetPixels32(t.GetPixels32());
                readable.Apply(true);
                UnityEngine.Object.Destroy(t);
                t = readable;
                // A compression failure is logged, and the uncompressed texture is still used.
                try { t.Compress(true); }
                catch (Exception exception) { WsFiles.Log("texture " + name + " not packed: " + exception.Message); }
                t.anisoLevel = 4;
            }
            t.filterMode = small ? FilterMode.Point : FilterMode.Trilinear;
            t.wrapMode = TextureWrapMode.Repeat;
            t.name = name;
            // Large textures are then made non-readable, which frees their CPU-side copy. Small
            // ones stay readable.
            if (!small) t.Apply(false, true);
            Textures[key] = t;
            return t;
        }
    }
}
