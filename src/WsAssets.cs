/*
 * Finds FBX models in per-set folders under the plugin's assets directory and in resources
 * embedded in the assembly, and turns each one into a cached GameObject template. Scan builds the
 * catalogue entries and the id-to-file map. Template loads a model through FbxLook.Make on its
 * first request, adds an optional glow map, and returns the cached object on later calls. Ids that
 * fail are remembered until the next Scan. FbxReader parses a binary FBX file into a tree of
 * FbxNode objects with typed accessors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // 3D models (.fbx) in folders under the assets folder, one folder per set, plus the models built
    // into the plugin. Each file is loaded once and kept as a template.
    internal static class WsAssets
    {
        /// <summary>
        /// Is accepts only ids that start with this prefix, and Used matches it after "part ".
        /// </summary>
        internal const string Prefix = "asset/";
        /// <summary>
        /// Scan sets this even when it fails, so Template runs at most one lazy scan.
        /// </summary>
        static bool _scanned;
        internal static readonly List<string> Sets = new List<string>(); // the folders found
        // model id ("asset/<set>/<name>") -> the file
        static readonly Dictionary<string, string> FileOf = new Dictionary<string, string>();
        /// <summary>
        /// Unity treats a destroyed template as null, so Template loads that id again.
        /// </summary>
        static readonly Dictionary<string, GameObject> Looks = new Dictionary<string, GameObject>();
        /// <summary>
        /// Template returns null for these ids at once, until Scan clears the set.
        /// </summary>
        static readonly HashSet<string> Failed = new HashSet<string>();
        internal static readonly List<string> NoTexture = new List<string>();
        /// <summary>
        /// GlowSheet sets _EmissionColor to white times this value, so 2 gives (2,2,2,2).
        /// </summary>
        internal static float GlowPower = 2f; // strength of the emission colour set with a glow sheet

        /// <summary>
        /// Resolves to &lt;BepInEx config&gt;/RavenWatch/assets.
        /// </summary>
        internal static string Dir { get { return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "assets"); } }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "Asset/x" is not an asset id.
        /// </summary>
        internal static bool Is(string src) { return src != null && src.StartsWith(Prefix, StringComparison.Ordinal); }

        // a mod's name or a file's name as it turns up in a palette name (no spaces)
        static string Word(string s) { return s.Replace(' ', '_'); }

        /// <summary>
        /// Rebuilds the set list and the id map from disk and returns one catalogue entry per .fbx
        /// file. Looks is not cleared, so templates already loaded stay cached under their ids.
        /// </summary>
        internal static List<WsCatalog.Entry> Scan()
        {
            List<WsCatalog.Entry> found = new List<WsCatalog.Entry>();
            // Failed is cleared so that ids which failed before get another try.
            Sets.Clear(); FileOf.Clear(); Failed.Clear();
            _scanned = true;
            try
            {
                // A missing folder yields no entries, but Template can still resolve built-in
                // models.
                if (!Directory.Exists(Dir)) { return found; }
                string[] subs = Directory.GetDirectories(Dir);
                // Sorting keeps the order of sets and entries the same from run to run, whatever
                // order the file system returns.
                Array.Sort(subs, StringComparer.OrdinalIgnoreCase);
                foreach (string sub in subs)
                {
                    string mod = Path.GetFileName(sub);
                    // Subfolders are searched too, and their path becomes part of the id.
                    string[] files = Directory.GetFiles(sub, "*.fbx", SearchOption.AllDirectories);
                    if (files.Length == 0) { continue; }
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    Sets.Add(mod);
                    foreach (string f in files)
                    {
                        // Example: the set folder "My Set" holding "trees/Big_Oak.fbx" gives rel
                        // "trees/Big_Oak.fbx" here and "trees/Big_Oak" on the next line. The id is
                        // then "asset/My_Set/trees/Big_Oak" and the label "Big Oak".
                        string rel = f.Substring(sub.Length).TrimStart('\\', '/');
                        // Drops the four characters of ".fbx" so ids never contain backslashes.
                        rel = rel.Substring(0, rel.Length - 4).Replace('\\', '/');
                        WsCatalog.Entry e = new WsCatalog.Entry();
                        e.Name = Prefix + Word(mod) + "/" + Word(rel);
                        e.Label = Path.GetFileNameWithoutExtension(f).Replace('_', ' ');
                        e.Mod = mod; e.Cat = 5;
                        // Lowercases the id, label and set name together for case-insensitive
                        // matching.
                        e.Search = (e.Name + " " + e.Label + " " + mod).ToLowerInvariant();
                        // If two files map to the same id, the one seen later replaces the earlier
                        // one here, while both entries are still returned.
                        FileOf[e.Name] = f;
                        found.Add(e);
                    }
                }
            }
            catch (Exception ex) { WsFiles.Log("assets: " + ex.Message); }
            // Also logged after an exception, with the counts reached so far.
            WsFiles.Log("assets: " + found.Count + " files in " + Sets.Count + " sets (" + Dir + ")");
            return found;
        }

        // the one-piece GameObject for a builder statement / attachment catalogue's model id ("asset/<set>/<Name>"):
        // the file loaded once (FbxLook), then cloned for each use.
        internal static GameObject Template(string src)
        {
            GameObject look;
            // The casts use Unity's overloaded comparison, so a destroyed template counts as
            // missing.
            if (Looks.TryGetValue(src, out look) && (UnityEngine.Object)look != (UnityEngine.Object)null) { return look; }
            if (Failed.Contains(src)) { return null; }
            // Only a miss before any scan runs Scan. After that, a missing id goes straight to the
            // built-in fallback.
            if (!FileOf.TryGetValue(src, out string file) && !_scanned) { Scan(); } // a swap apply can run before parts are placed
            byte[] builtIn = null;
            // For a built-in model, file stays null, which makes GlowSheet skip the folder lookup.
            if (!FileOf.TryGetValue(src, out file))
            {
                // Only the id's last segment names the resource, so "asset/Set/trees/Big_Oak"
                // looks for "RavenWatch.fbx.Big_Oak.fbx".
                builtIn = BuiltIn(src);
                if (builtIn == null) { Failed.Add(src); return null; }
            }
            try
            {
                long sw = Slow.Start();
                look = builtIn != null
                    ? FbxLook.Make(builtIn, null, src)
                    : FbxLook.Make(File.ReadAllBytes(file), Path.GetDirectoryName(file), src);
                Slow.End(sw, "asset " + src);
            }
            catch (Exception ex) { WsFiles.Log("asset " + file + ": " + ex.Message); look = null; }
            // A thrown load and a null result both mark the id as failed, so the file is not read
            // again until the next Scan.
            if ((UnityEngine.Object)look == (UnityEngine.Object)null) { Failed.Add(src); return null; }
            // A glow failure is only logged, and the model is still cached without glow.
            try { GlowSheet(look, src, file); }
            catch (Exception ex) { WsFiles.Log("asset " + src + " glow: " + ex.Message); }
            Looks[src] = look;
            return look;
        }

        // A map drawn beside the model (<name>_glow.png in the folder, or built into the plugin beside
        // its own models) is applied as the glow layer. It is put on every material of the piece that
        // has the slot and no emission map of its own yet.
        static void GlowSheet(GameObject g, string src, string file)
        {
            byte[] png = null;
            if (file != null)
            {
                // Example: ".../trees/Big_Oak.fbx" looks for ".../trees/Big_Oak_glow.png".
                string beside = Path.Combine(Path.GetDirectoryName(file),
                    Path.GetFileNameWithoutExtension(file) + "_glow.png");
                if (File.Exists(beside)) { png = File.ReadAllBytes(beside); }
            }
            // A folder model with no png beside it also reaches this point, so it can pick up an
            // embedded glow map with the same last name.
            if (png == null) // built into the plugin
            {
                int slash = src.LastIndexOf('/');
                using (Stream s = typeof(WsAssets).Assembly.GetManifestResourceStream(
                    "RavenWatch.fbx." + src.Substring(slash + 1) + "_glow.png"))
                {
                    if (s != null) { using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); png = ms.ToArray(); } }
                }
            }
            if (png == null) { return; }
            Texture2D tex = FbxLook.Picture(png, src + "_glow");
            // If the png does not decode, no material is changed.
            if ((UnityEngine.Object)tex == (UnityEngine.Object)null) { return; }
            int n = 0;
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
            {
                // The shared materials are edited, so the change is made on the template's own
                // materials.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if ((UnityEngine.Object)m == (UnityEngine.Object)null || !m.HasProperty("_EmissionMap")) { continue; }
                    // A model's own emission map is kept, and only empty slots get the sheet.
                    if ((UnityEngine.Object)m.GetTexture("_EmissionMap") != (UnityEngine.Object)null) { continue; }
                    m.SetTexture("_EmissionMap", tex);
                    if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", Color.white * GlowPower); }
                    // Setting the texture alone does not turn emission on in shaders such as
                    // Unity's Standard shader. The keyword enables emission there.
                    m.EnableKeyword("_EMISSION");
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    n++;
                }
            }
            // n counts material slots, so a material used by two renderers is counted twice.
            WsFiles.Log("asset " + src + ": glow sheet on " + n + " material(s)");
        }

        /// <summary>
        /// Returns null when the resource is missing or reading throws, and Template then marks the
        /// id as failed.
        /// </summary>
        static byte[] BuiltIn(string src)
        {
            try
            {
                int slash = src.LastIndexOf('/');
                string res = "RavenWatch.fbx." + src.Substring(slash + 1) + ".fbx";
                using (Stream s = typeof(WsAssets).Assembly.GetManifestResourceStream(res))
                {
                    if (s == null) { return null; }
                    using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
                }
            }
            catch (Exception ex) { WsFiles.Log("asset " + src + " (built in): " + ex.Message); return null; }
        }

        // the main material of a model (the widest mesh's first material), for the pickers
        internal static Material MainMaterial(string src)
        {
            // Can parse a file, because Template loads the model on first use.
            GameObject look = Template(src);
            if ((UnityEngine.Object)look == (UnityEngine.Object)null) { return null; }
            // best starts below zero so that a renderer without a mesh, which scores 0, can still
            // be picked.
            Material pick = null; float best = -1f;
            foreach (MeshRenderer r in look.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter f = r.GetComponent<MeshFilter>();
                // Scores each mesh by its squared bounding-box diagonal in mesh space: a 2×1×1
                // mesh scores 6 and beats a 1×1×1 mesh at 3. Transform scale is ignored.
                float s = (UnityEngine.Object)f != (UnityEngine.Object)null && (UnityEngine.Object)f.sharedMesh != (UnityEngine.Object)null
                    ? f.sharedMesh.bounds.size.sqrMagnitude : 0f;
                // The comparison is strict, so on a tie the first renderer found keeps the pick.
                if (s > best && r.sharedMaterials.Length > 0 && (UnityEngine.Object)r.sharedMaterials[0] != (UnityEngine.Object)null)
                { best = s; pick = r.sharedMaterials[0]; }
            }
            return pick;
        }

        // "asset/Set/Name" -> how many statement lines place it, across the live needs - shown after a
        // model's name so a set can show which of its files the creature uses
        internal static Dictionary<string, int> Used()
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            try
            {
                // Reads every listed file in full on each call.
                foreach (string file in WsFiles.List())
                    foreach (string raw in File.ReadAllLines(file))
                    {
                        string line = raw.Trim();
                        if (!line.StartsWith("part asset/", StringComparison.Ordinal)) { continue; }
                        // Searches from index 5, just after "part ", for the space that ends the
                        // id. Example: "part asset/My_Set/Big_Oak at 0 1 0" gives
                        // "asset/My_Set/Big_Oak".
                        int cut = line.IndexOf(' ', 5);
                        string r = cut > 0 ? line.Substring(5, cut - 5) : line.Substring(5);
                        // Lines are counted, so an id placed twice in one file counts 2.
                        int c; d.TryGetValue(r, out c); d[r] = c + 1;
                    }
            }
            catch (Exception ex) { WsFiles.Log("assets used: " + ex.Message); }
            return d;
        }
    }

    // One node of an FBX scene graph, and the fields of each property (long, double, string, raw bytes,
    // or a float / double / int / long array).
    internal class FbxNode
    {
        internal string Name;
        internal readonly List<object> Props = new List<object>();
        internal readonly List<FbxNode> Kids = new List<FbxNode>();

        internal FbxNode Kid(string name) { foreach (FbxNode k in Kids) { if (k.Name == name) { return k; } } return null; }
        /// <summary>
        /// An index past the end gives null, so the accessors below return their defaults instead
        /// of throwing.
        /// </summary>
        internal object P(int i) { return i < Props.Count ? Props[i] : null; }
        /// <summary>
        /// Keeps the text before the first NUL character. A missing or non-string property gives
        /// "".
        /// </summary>
        internal string S(int i) { string v = P(i) as string; if (v == null) { return ""; } int z = v.IndexOf('\0'); return z < 0 ? v : v.Substring(0, z); }
        /// <summary>
        /// Accepts long or int. Any other type, including bool and arrays, gives 0.
        /// </summary>
        internal long L(int i) { object v = P(i); return v is long ? (long)v : (v is int ? (int)v : 0L); }
        /// <summary>
        /// The reader already widens scalar 'F' properties to double.
        /// </summary>
        internal double D(int i) { object v = P(i); return v is double ? (double)v : (v is float ? (float)v : (v is int ? (int)v : (v is long ? (long)v : 0d))); }
        internal string KidS(string name) { FbxNode k = Kid(name); return k == null ? "" : k.S(0); }

        // FBX's Properties70 block as name -> property node (name in P0, value from index 4 on)
        internal Dictionary<string, FbxNode> Props70()
        {
            Dictionary<string, FbxNode> d = new Dictionary<string, FbxNode>();
            FbxNode p = Kid("Properties70");
            // A repeated property name keeps the last node.
            if (p != null) { foreach (FbxNode k in p.Kids) { if (k.Name == "P") { d[k.S(0)] = k; } } }
            return d;
        }
    }

    // Reads binary FBX (32-bit node records before 7500, 64-bit from 7500 on). Only what FbxLook needs.
    internal static class FbxReader
    {
        internal static List<FbxNode> Read(byte[] b)
        {
            // Compares only the first 18 bytes of the magic, then reads the version right after it
            // at byte 23.
            if (b.Length < 27 || Encoding.ASCII.GetString(b, 0, 18) != "Kaydara FBX Binary")
            { throw new Exception("not a binary FBX (ASCII FBX is not read)"); }
            uint version = BitConverter.ToUInt32(b, 23);
            int pos = 27;
            List<FbxNode> roots = new List<FbxNode>();
            // Stops early at a null record. The limit keeps reads out of the footer.
            while (pos < b.Length - 32) // the file's trailing filler holds a null record too
            {
                FbxNode n = Node(b, ref pos, version >= 7500);
                if (n == null) { break; }
                roots.Add(n);
            }
            return roots;
        }

        static FbxNode Node(byte[] b, ref int pos, bool big)
        {
            long end, count;
            // A record header holds the absolute end offset, the property count and the skipped
            // property-list length: 8+8+8 bytes in the 64-bit form, 4+4+4 in the 32-bit form.
            if (big) { end = BitConverter.ToInt64(b, pos); count = BitConverter.ToInt64(b, pos + 8); pos += 24; }
            else { end = BitConverter.ToUInt32(b, pos); count = BitConverter.ToUInt32(b, pos + 4); pos += 12; }
            // Read before the null check, so a null record still advances pos past its header.
            int nameLen = b[pos++];
            if (end == 0) { return null; }
            FbxNode n = new FbxNode();
            n.Name = Encoding.ASCII.GetString(b, pos, nameLen);
            pos += nameLen;
            for (long i = 0; i < count; i++) { n.Props.Add(Prop(b, ref pos)); }
            // Children fill the rest of the record up to end, and a null record closes the list.
            while (pos < end) { FbxNode k = Node(b, ref pos, big); if (k == null) { break; } n.Kids.Add(k); }
            // Jumping to end skips the closing null record and any unread bytes.
            pos = (int)end;
            return n;
        }

        static object Prop(byte[] b, ref int pos)
        {
            char t = (char)b[pos++];
            switch (t)
            {
                case 'C': return b[pos++] != 0;
                // Widened to int so that L and D can read it.
                case 'Y': pos += 2; return (int)BitConverter.ToInt16(b, pos - 2);
                case 'I': pos += 4; return BitConverter.ToInt32(b, pos - 4);
                // Widened to double so that D reads scalar floats.
                case 'F': pos += 4; return (double)BitConverter.ToSingle(b, pos - 4);
                case 'D': pos += 8; return BitConverter.ToDouble(b, pos - 8);
                case 'L': pos += 8; return BitConverter.ToInt64(b, pos - 8);
                case 'S': case 'R':
                {
                    int n = BitConverter.ToInt32(b, pos); pos += 4;
                    object o;
                    // A string can contain NUL, which S cuts off.
                    if (t == 'S') { o = Encoding.UTF8.GetString(b, pos, n); }
                    else { byte[] raw = new byte[n]; Buffer.BlockCopy(b, pos, raw, 0, n); o = raw; }
                    pos += n;
                    return o;
                }
                case 'f': case 'd': case 'i': case 'l': case 'b':
                {
                    // The array header holds the element count, the encoding (1 means zlib) and
                    // the stored byte length.
                    int len = BitConverter.ToInt32(b, pos);
                    int encoding = BitConverter.ToInt32(b, pos + 4);
                    int clen = BitConverter.ToInt32(b, pos + 8);
                    pos += 12;
                    // Raw data is read from b at pos, while inflated data is a new buffer read
                    // from offset 0.
                    byte[] raw = encoding == 1 ? Inflate(b, pos, clen) : b;
                    int o = encoding == 1 ? 0 : pos;
                    // pos always advances by the stored length, whatever the encoding.
                    pos += clen;
                    if (t == 'f') { double[] a = new double[len]; for (int i = 0; i < len; i++) { a[i] = BitConverter.ToSingle(raw, o + i * 4); } return a; }
                    if (t == 'd') { double[] a = new double[len]; for (int i = 0; i < len; i++) { a[i] = BitConverter.ToDouble(raw, o + i * 8); } return a; }
                    if (t == 'i') { int[] a = new int[len]; for (int i = 0; i < len; i++) { a[i] = BitConverter.ToInt32(raw, o + i * 4); } return a; }
                    if (t == 'l') { long[] a = new long[len]; for (int i = 0; i < len; i++) { a[i] = BitConverter.ToInt64(raw, o + i * 8); } return a; }
                    // Type 'b' returns one byte per element.
                    byte[] bytes = new byte[len]; Buffer.BlockCopy(raw, o, bytes, 0, len); return bytes;
                }
                // No later position can be found after an unknown type, so the read stops here.
                default: throw new Exception("unknown property type '" + t + "'");
            }
        }

        static byte[] Inflate(byte[] b, int pos, int len)
        {
            // DeflateStream reads raw deflate data, so the 2-byte zlib header is skipped.
            using (System.IO.MemoryStream ins = new System.IO.MemoryStream(b, pos + 2, len - 2)) // zlib: skip the 2-byte header
            using (System.IO.Compression.DeflateStream z = new System.IO.Compression.DeflateStream(ins, System.IO.Compression.CompressionMode.Decompress))
            using (System.IO.MemoryStream outs = new System.IO.MemoryStream())
            {
                byte[] buf = new byte[65536]; int n;
                while ((n = z.Read(buf, 0, buf.Length)) > 0) { outs.Write(buf, 0, n); }
                return outs.ToArray();
            }
        }
    }
}
