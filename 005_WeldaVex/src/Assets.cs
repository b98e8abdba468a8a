/*
 * Lists the FBX model files found in set folders under a config directory, turns each one into a
 * catalog row with a name that can be typed, and loads models on demand. Scan fills the
 * name-to-file map that Template reads. Template scans once by itself if no scan has run yet, and
 * falls back to a resource embedded in the assembly. It caches loaded models, and it caches
 * failures until the next scan. FbxReader parses the bytes into a tree of FbxNode records before
 * FbxLook.Make builds the model. Used counts asset references in the saved files by reading their
 * "part asset/..." lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using static WeldaVex.WsCatalog;

namespace WeldaVex
{
    // Models saved as .fbx, one folder per set under the config folder.
    // Only binary FBX is read; an ASCII file fails with a message in the log.
    internal static class WsAssets
    {
        /// <summary>
        /// Marks a source string as an asset: Is checks for it with an ordinal comparison, and Used
        /// searches for "part " followed by it.
        /// </summary>
        internal const string Prefix = "asset/";
        internal static string Dir {
            get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "assets"); }
        }
        /// <summary>
        /// Holds the names of set folders that have at least one .fbx anywhere below them, in
        /// case-insensitive order; each Scan clears it and fills it again.
        /// </summary>
        internal static readonly List<string> Sets = new List<string>();

        internal static bool Is(string src) => src != null && src.StartsWith(Prefix, StringComparison.Ordinal);

        // What is on disk now: asset name -> file, and the loaded models.
        private static readonly Dictionary<string, string> FileOf = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by asset name and never cleared by Scan, so loaded models stay cached across
        /// rescans; Template also checks for null, which covers a model that has since been
        /// destroyed.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Looks = new Dictionary<string, GameObject>();
        // A name that failed is not tried again until the next scan.
        private static readonly HashSet<string> Failed = new HashSet<string>();
        internal static readonly List<string> NoTexture = new List<string>();
        // Whether the folder has been scanned yet.
        private static bool _scanned;

        // Spaces become underscores, so the name can be typed.
        private static string Word(string s) => s.Replace(' ', '_');

        // One row per file, in every set, in sorted order. Rebuilt on refresh.
        internal static List<Entry> Scan()
        {
            // Clearing Failed lets names that failed before be tried again. Setting _scanned first
            // means Template will not rescan, even if this scan throws or finds nothing.
            var list = new List<Entry>();
            Sets.Clear();
            FileOf.Clear();
            Failed.Clear();
            _scanned = true;
            try {
                // A missing folder gives an empty list, with Sets and FileOf left empty.
                if (!Directory.Exists(Dir)) return list;
                var dirs = Directory.GetDirectories(Dir);
                Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
                foreach (var d in dirs) {
                    var set = Path.GetFileName(d);
                    var files = Directory.GetFiles(d, "*.fbx", SearchOption.AllDirectories);
                    // Folders with no .fbx file are skipped and are not listed as sets.
                    if (files.Length == 0) continue;
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    Sets.Add(set);
                    foreach (var file in files) {
                        // What is under the set, with its path.
                        var rel = file.Substring(d.Length).TrimStart('\\', '/');
                        // Drops the four characters of ".fbx" and uses '/' as the separator. For
                        // example, "Trees/Big Oak.fbx" in set "My Set" gives the name
                        // "asset/My_Set/Trees/Big_Oak" and the label "Big Oak".
                        rel = rel.Substring(0, rel.Length - 4).Replace('\\', '/');
                        var e = new Entry {
                            Name = Prefix + Word(set) + "/" + Word(rel),
                            Label = Path.GetFileNameWithoutExtension(file).Replace('_', ' '),
                            Mod = set,
                            Cat = 5,
                        };
                        // Lowercased, so a lowercase query matches the name, the label or the set.
                        e.Search = (e.Name + " " + e.Label + " " + set).ToLowerInvariant();
                        // Files that map to the same name, such as "a b.fbx" and "a_b.fbx", share
                        // one key: the later one in sorted order wins here, while both rows are
                        // still listed.
                        FileOf[e.Name] = file;
                        list.Add(e);
                    }
                }
            } catch (Exception ex) { WsFiles.Log("assets: " + ex.Message); }
            WsFiles.Log("assets: " + list.Count + " files in " + Sets.Count + " sets (" + Dir + ")");
            return list;
        }

        // The FBX of one file, as a model. Cached.
        internal static GameObject Template(string src)
        {
            if (Looks.TryGetValue(src, out var g) && g != null) return g;
            // A name that failed returns null without touching disk until Scan clears Failed.
            if (Failed.Contains(src)) return null;
            // Only the first lookup can trigger a scan; after that, an unknown name goes straight
            // to the embedded copy.
            if (!FileOf.TryGetValue(src, out var file) && !_scanned) Scan();
            byte[] built = null;
            if (!FileOf.TryGetValue(src, out file)) {
                // Not on disk: try the copy built into the mod.
                built = BuiltIn(src);
                if (built == null) { Failed.Add(src); return null; }
            }
            try {
                var t0 = Slow.Start();
                // A file on disk also passes its folder to Make, while an embedded copy passes
                // null.
                g = built != null ? FbxLook.Make(built, null, src) : FbxLook.Make(File.ReadAllBytes(file), Path.GetDirectoryName(file), src);
                Slow.End(t0, "asset " + src);
            } catch (Exception ex) { WsFiles.Log("asset " + file + ": " + ex.Message); g = null; }
            // Both a null result and an exception mark the name as failed.
            if (g == null) { Failed.Add(src); return null; }
            Looks[src] = g;
            return g;
        }

        // The embedded copy of a model, for one that is not on disk.
        private static byte[] BuiltIn(string src)
        {
            try {
                // Only the text after the last '/' is used, so "asset/My_Set/Trees/Big_Oak" looks
                // for a resource ending in ".Big_Oak.fbx", whatever its set or subfolders.
                var i = src.LastIndexOf('/');
                var res = "RavenWatch.fbx." + src.Substring(i + 1) + ".fbx";
                using (var s = typeof(WsAssets).Assembly.GetManifestResourceStream(res)) {
                    // A null stream means no resource has that name.
                    if (s == null) return null;
                    using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
                }
            } catch (Exception ex) { WsFiles.Log("asset " + src + " (built in): " + ex.Message); return null; }
        }

        // The material of the largest mesh in the model.
        internal static Material MainMaterial(string src)
        {
            var g = Template(src);
            if (g == null) return null;
            Material best = null;
            // Starting below zero lets a renderer with no mesh, which has size 0, still be chosen
            // as long as it has a material.
            var bestSize = -1f;
            foreach (var r in g.GetComponentsInChildren<MeshRenderer>(true)) {
                var mf = r.GetComponent<MeshFilter>();
                // The squared length of the bounds' diagonal ranks meshes without a square root.
                var size = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds.size.sqrMagnitude : 0f;
                // Only the first material slot counts, and the strict comparison keeps the first
                // renderer found when sizes tie.
                if (size > bestSize && r.sharedMaterials.Length > 0 && r.sharedMaterials[0] != null) {
                    bestSize = size;
                    best = r.sharedMaterials[0];
                }
            }
            return best;
        }

        // How often each asset name is used as a part in the saved files.
        internal static Dictionary<string, int> Used()
        {
            var result = new Dictionary<string, int>();
            // An exception stops the count and returns the totals gathered so far.
            try {
                foreach (var file in WsFiles.List()) {
                    foreach (var l in File.ReadAllLines(file)) {
                        var t = l.Trim();
                        if (!t.StartsWith("part " + Prefix, StringComparison.Ordinal)) continue;
                        // The name starts after "part " at index 5 and runs to the next space or
                        // the end of the line, so "part asset/S/Rock 1 2" counts "asset/S/Rock".
                        var sp = t.IndexOf(' ', 5);
                        var name = sp > 0 ? t.Substring(5, sp - 5) : t.Substring(5);
                        result.TryGetValue(name, out var n);
                        result[name] = n + 1;
                    }
                }
            } catch (Exception ex) { WsFiles.Log("assets used: " + ex.Message); }
            return result;
        }
    }

    // One node of a binary FBX: a name, properties, children.
    internal class FbxNode
    {
        internal string Name;
        /// <summary>
        /// Prop actually yields int, bool, double, long, string, byte[], double[], int[] or long[].
        /// </summary>
        internal readonly List<object> Props = new List<object>();   // long, double, string, or array
        internal readonly List<FbxNode> Kids = new List<FbxNode>();

        internal FbxNode Kid(string name)
        {
            foreach (var k in Kids) if (k.Name == name) return k;
            return null;
        }
        /// <summary>
        /// An index past the end gives null rather than throwing.
        /// </summary>
        internal object P(int i) { return i < Props.Count ? Props[i] : null; }
        /// <summary>
        /// Anything that is not a string gives "", and text from the first NUL on is dropped.
        /// </summary>
        internal string S(int i) { var s = P(i) as string; if (s == null) return ""; var j = s.IndexOf('\0'); return j < 0 ? s : s.Substring(0, j); }
        /// <summary>
        /// Accepts long or int; any other type, bool included, gives 0.
        /// </summary>
        internal long L(int i) { var v = P(i); return v is long ? (long)v : v is int ? (int)v : 0; }
        internal double D(int i) { var v = P(i); return v is double ? (double)v : v is float ? (float)v : v is int ? (int)v : v is long ? (long)v : 0; }
        internal string KidS(string name) { var k = Kid(name); return k == null ? "" : k.S(0); }
        // The Properties70 children, by name, with the node of each P.
        internal Dictionary<string, FbxNode> Props70()
        {
            var d = new Dictionary<string, FbxNode>();
            var p = Kid("Properties70");
            // If several P entries share a name, the later one replaces the earlier.
            if (p != null) foreach (var k in p.Kids) if (k.Name == "P") d[k.S(0)] = k;
            return d;
        }
    }

    // Binary FBX, version 7.x: nodes, properties and compressed arrays.
    internal static class FbxReader
    {
        internal static List<FbxNode> Read(byte[] b)
        {
            // Requires at least 27 bytes and the 18-character header text; the version is a 32-bit
            // value at offset 23.
            if (b.Length < 27 || System.Text.Encoding.ASCII.GetString(b, 0, 18) != "Kaydara FBX Binary")
                throw new Exception("not a binary FBX (ASCII FBX is not read)");
            var ver = BitConverter.ToUInt32(b, 23);
            // From version 7500 on, node records use 64-bit fields (a 24-byte header); before that
            // they use 32-bit fields (a 12-byte header).
            var big = ver >= 7500;
            var pos = 27;
            var top = new List<FbxNode>();
            // Stops when 32 or fewer bytes remain or when a null record is reached.
            while (pos < b.Length - 32) {
                var n = Node(b, ref pos, big);
                if (n == null) break;
                top.Add(n);
            }
            return top;
        }

        private static FbxNode Node(byte[] b, ref int pos, bool big)
        {
            // end is the absolute offset just past this node, np is its property count, and the
            // property-list length field is skipped.
            long end, np;
            if (big) {
                end = BitConverter.ToInt64(b, pos);
                np = BitConverter.ToInt64(b, pos + 8);
                pos += 24;
            } else {
                end = BitConverter.ToUInt32(b, pos);
                np = BitConverter.ToUInt32(b, pos + 4);
                pos += 12;
            }
            var nl = b[pos++];
            // The name-length byte is read first, so a null record is fully consumed before
            // returning.
            if (end == 0) return null;                       // the null record ending a list
            var node = new FbxNode();
            node.Name = System.Text.Encoding.ASCII.GetString(b, pos, nl);
            pos += nl;
            for (long i = 0; i < np; i++) node.Props.Add(Prop(b, ref pos));
            while (pos < end) {
                var k = Node(b, ref pos, big);
                if (k == null) break;
                node.Kids.Add(k);
            }
            // Jumping to end makes the caller resume right after this node, whatever its children
            // consumed.
            pos = (int)end;
            return node;
        }

        private static object Prop(byte[] b, ref int pos)
        {
            var t = (char)b[pos++];
            switch (t) {
            // A 16-bit value is widened to int.
            case 'Y': { pos += 2; return (int)BitConverter.ToInt16(b, pos - 2); }
            case 'C': return b[pos++] != 0;
            case 'I': { pos += 4; return BitConverter.ToInt32(b, pos - 4); }
            // A single is widened to double, as are 'f' arrays below.
            case 'F': { pos += 4; return (double)BitConverter.ToSingle(b, pos - 4); }
            case 'D': { pos += 8; return BitConverter.ToDouble(b, pos - 8); }
            case 'L': { pos += 8; return BitConverter.ToInt64(b, pos - 8); }
            // S and R share a length-prefixed layout: S is decoded as UTF-8 and R is copied as raw
            // bytes.
            case 'S': case 'R': {
                var len = BitConverter.ToInt32(b, pos);
                pos += 4;
                var s = t == 'S' ? System.Text.Encoding.UTF8.GetString(b, pos, len) : null;
                var raw = t == 'R' ? new byte[len] : null;
                if (raw != null) Buffer.BlockCopy(b, pos, raw, 0, len);
                pos += len;
                return s != null ? (object)s : (object)raw;
            }
            // The array header is three int32 values: element count, encoding and stored byte
            // length. Encoding 1 means the data is compressed; any other value is read in place.
            case 'f': case 'd': case 'l': case 'i': case 'b': {
                var n = BitConverter.ToInt32(b, pos);
                var enc = BitConverter.ToInt32(b, pos + 4);
                var bytes = BitConverter.ToInt32(b, pos + 8);
                pos += 12;
                int at;
                byte[] src;
                if (enc == 1) { src = Inflate(b, pos, bytes); at = 0; }
                else { src = b; at = pos; }
                // Advances by the stored length whether or not the data was compressed.
                pos += bytes;
                if (t == 'f') { var a = new double[n]; for (var i = 0; i < n; i++) a[i] = BitConverter.ToSingle(src, at + i * 4); return a; }
                if (t == 'd') { var a = new double[n]; for (var i = 0; i < n; i++) a[i] = BitConverter.ToDouble(src, at + i * 8); return a; }
                if (t == 'i') { var a = new int[n]; for (var i = 0; i < n; i++) a[i] = BitConverter.ToInt32(src, at + i * 4); return a; }
                if (t == 'l') { var a = new long[n]; for (var i = 0; i < n; i++) a[i] = BitConverter.ToInt64(src, at + i * 8); return a; }
                // 'b' arrays end up here as n raw bytes.
                var raw = new byte[n];
                Buffer.BlockCopy(src, at, raw, 0, n);
                return raw;
            }
            // Throws on an unknown type code, which aborts the whole read; Template catches the
            // exception.
            default: throw new Exception("unknown property type '" + t + "'");
            }
        }

        private static byte[] Inflate(byte[] b, int pos, int len)
        {
            // DeflateStream reads raw deflate data, so the two-byte zlib header is skipped.
            using (var m = new MemoryStream(b, pos + 2, len - 2))        // skip the 2 zlib bytes
            using (var z = new System.IO.Compression.DeflateStream(m, System.IO.Compression.CompressionMode.Decompress))
            using (var o = new MemoryStream()) {
                // Copies in 64 KiB chunks until Read returns 0.
                var buf = new byte[65536];
                int k;
                while ((k = z.Read(buf, 0, buf.Length)) > 0) o.Write(buf, 0, k);
                return o.ToArray();
            }
        }
    }
}
