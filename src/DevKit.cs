/*
 * Gathers every finished model file, its own icon photo if there is one, an optional outfits list
 * and a generated UTF-8 summary into an uncompressed ZIP that it writes by hand. Pack walks the
 * workshop's model files and skips drafts. It collects each file's bytes under a folder-like entry
 * name and records, as warnings, parts that a recipient may not have. The collected name/bytes
 * pairs go to WriteZip, which writes local headers, a central directory and an end record, with
 * Crc supplying each entry's checksum from a table built once and cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeldaVex
{
    // The normal model files plus the notes and any custom photos.
    internal static class DevKit
    {
        internal const bool On = false;
        internal const KeyCode WindowKey = KeyCode.F7;

        /// <summary>
        /// The name used in the summary header and the archive file name. It is the local player's
        /// name, else the OS user name, else a fixed fallback word, and a name found by either of
        /// the first two is trimmed.
        /// </summary>
        internal static string Author
        {
            get
            {
                var n = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
                if (string.IsNullOrEmpty(n))
                {
                    n = Environment.UserName;
                }
                return string.IsNullOrEmpty(n) ? "автор" : n.Trim();
            }
        }

        // Writes the zip, returns its path. count goes back as the model count.
        internal static string Pack(out int count, out List<string> warnings)
        {
            // When no model is ready, this returns null and writes nothing, so callers must check
            // for null. In that case warnings is also empty, because only ready models add
            // warnings.
            count = 0;
            warnings = new List<string>();
            var files = new List<KeyValuePair<string, byte[]>>();
            var list = new StringBuilder();
            var who = Author;
            // day goes only into the archive name. The header line gets its own stamp, precise to
            // the minute.
            var day = DateTime.Now.ToString("yyyy-MM-dd");
            list.Append("# RavenWatch: моделі від ").Append(who).Append(", ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append('\n');
            foreach (var path in WsFiles.List())
            {
                var model = WsFiles.Load(path);
                // A model counts as finished only when it loads and its Ready text is non-empty.
                // Files that fail to load are skipped the same way as drafts.
                if (model == null || string.IsNullOrEmpty(model.Ready))
                {
                    // Drafts are not shared.
                    continue;
                }
                count++;
                // The entry name keeps only the file name, so any folder structure is flattened
                // under models/.
                files.Add(new KeyValuePair<string, byte[]>("models/" + Path.GetFileName(path), File.ReadAllBytes(path)));
                // The photo is added only when the model's key has its own photo. The PNG is named
                // by that key, not by the model file.
                var key = IconPhotos.KeyOf(model);
                if (IconPhotos.HasOwn(key))
                {
                    files.Add(new KeyValuePair<string, byte[]>("photos/" + key + ".png", File.ReadAllBytes(IconPhotos.FileOf(key))));
                }
                // One summary line per model: file name, use (or a default text when Use is
                // empty), id and Ready text.
                list.Append(Path.GetFileName(path)).Append(" · ").Append(string.IsNullOrEmpty(model.Use) ? "просто модель" : model.Use)
                    .Append(" · id ").Append(model.Id).Append(" · ").Append(model.Ready).Append('\n');
                // A part that is not in the base game will not show up for someone
                // else: make this list get noticed.
                foreach (var part in model.Parts)
                {
                    // Parts that WsFiles flags as special never produce a warning.
                    if (WsFiles.Special(part.Src))
                    {
                        continue;
                    }
                    var entry = WsCatalog.Find(part.Src);
                    // The checks run in order. An Assets file is reported as such even if the
                    // catalogue knows it, then a part missing from the catalogue, then one whose
                    // Mod is not the base-game label. Base-game parts give null and no warning.
                    var why = WsAssets.Is(part.Src) ? "файл з «Ассетів»" :
                        entry == null ? "деталі нема в грі" :
                        entry.Mod != "Гра" ? "деталь з мода «" + entry.Mod + "»" : null;
                    if (why != null)
                    {
                        var line = model.Name + ": " + part.Src + " — " + why;
                        // A given model name, part and reason appear only once, even if a model
                        // uses the same part many times.
                        if (!warnings.Contains(line))
                        {
                            warnings.Add(line);
                        }
                    }
                }
            }
            if (count == 0)
            {
                return null;
            }
            // The outfits file comes from the mod's config subfolder and is included only when it
            // exists. It is reached only after at least one model was packed.
            var outfits = Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "outfits.txt");
            if (File.Exists(outfits))
            {
                files.Add(new KeyValuePair<string, byte[]>("outfits.txt", File.ReadAllBytes(outfits)));
            }
            if (warnings.Count > 0)
            {
                list.Append("\n# Увага:\n");
                foreach (var w in warnings)
                {
                    list.Append(w).Append('\n');
                }
            }
            files.Add(new KeyValuePair<string, byte[]>("список.txt", Encoding.UTF8.GetBytes(list.ToString())));
            var safe = who;
            // Each character that is not allowed in file names becomes '_', so a name like a/b
            // gives a_b.
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(c, '_');
            }
            // On the desktop if there is one, in the config folder otherwise.
            var desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (string.IsNullOrEmpty(desk) || !Directory.Exists(desk))
            {
                desk = Paths.ConfigPath;
            }
            var path2 = Path.Combine(desk, "RavenWatch-моделі-" + safe + "-" + day + ".zip");
            WriteZip(path2, files);
            return path2;
        }

        private static uint[] _crc;

        /// <summary>
        /// The reflected CRC-32 with polynomial 0xEDB88320, as ZIP requires. The 256-entry table is
        /// filled on the first call. Each byte is XORed with the low byte of the running value to
        /// index the table, and the value starts and ends inverted with all ones.
        /// </summary>
        private static uint Crc(byte[] d)
        {
            if (_crc == null)
            {
                _crc = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    var c = i;
                    for (var k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    }
                    _crc[i] = c;
                }
            }
            var f = uint.MaxValue;
            foreach (var b in d)
            {
                f = _crc[(f ^ b) & 0xFF] ^ (f >> 8);
            }
            return f ^ uint.MaxValue;
        }

        private static void WriteZip(string path, List<KeyValuePair<string, byte[]>> files)
        {
            var now = DateTime.Now;
            // DOS packing as used in ZIP headers: hour in bits 11-15, minute in 5-10, seconds
            // halved in 0-4, and the year counted from 1980. For example, 14:37:51 gives
            // (14<<11)|(37<<5)|25 = 29881. Every entry shares this one stamp.
            var time = (ushort)((now.Hour << 11) | (now.Minute << 5) | (now.Second / 2));
            var date = (ushort)(((now.Year - 1980) << 9) | (now.Month << 5) | now.Day);
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var w = new BinaryWriter(stream))
            {
                var offsets = new List<long>();
                var crcs = new List<uint>();
                // Names in UTF-8 with the Unicode flag (0x0800), so Cyrillic
                // stays readable in the archive.
                foreach (var f in files)
                {
                    var name = Encoding.UTF8.GetBytes(f.Key);
                    var c = Crc(f.Value);
                    // Each local header's start is remembered so the central directory can point
                    // back to it. The CRC is kept so it is computed only once per file.
                    offsets.Add(stream.Position);
                    crcs.Add(c);
                    w.Write(0x04034b50u);
                    w.Write((ushort)20);
                    w.Write((ushort)0x0800);
                    w.Write((ushort)0); // stored as is
                    w.Write(time);
                    w.Write(date);
                    w.Write(c);
                    // Compressed and uncompressed sizes are equal because method 0 stores the
                    // bytes unchanged.
                    w.Write((uint)f.Value.Length);
                    w.Write((uint)f.Value.Length);
                    w.Write((ushort)name.Length);
                    // There is no extra field, so the file data follows the name directly.
                    w.Write((ushort)0);
                    w.Write(name);
                    w.Write(f.Value);
                }
                // The central directory begins right after the last file's data. Its start and
                // length are needed for the end record.
                var first = stream.Position;
                for (var i = 0; i < files.Count; i++)
                {
                    var name = Encoding.UTF8.GetBytes(files[i].Key);
                    // Central entry: version made by and version needed, then the same flags,
                    // method, stamp, CRC and sizes as the local header.
                    w.Write(0x02014b50u);
                    w.Write((ushort)20);
                    w.Write((ushort)20);
                    w.Write((ushort)0x0800);
                    w.Write((ushort)0);
                    w.Write(time);
                    w.Write(date);
                    w.Write(crcs[i]);
                    w.Write((uint)files[i].Value.Length);
                    w.Write((uint)files[i].Value.Length);
                    w.Write((ushort)name.Length);
                    w.Write((ushort)0);
                    // Comment length, disk number, internal and external attributes are all zero.
                    // They are followed by the local header offset recorded above.
                    w.Write((ushort)0);
                    w.Write((ushort)0);
                    w.Write((ushort)0);
                    w.Write((uint)0);
                    w.Write((uint)offsets[i]);
                    w.Write(name);
                }
                var end = stream.Position;
                // End of central directory: a single disk (both disk numbers 0), the entry count
                // on this disk and in total, the directory size and offset, and no archive
                // comment. Counts are 16-bit fields and sizes and offsets 32-bit, which limits the
                // archive to 65535 entries and 4 GiB.
                w.Write(0x06054b50u);
                w.Write((ushort)0);
                w.Write((ushort)0);
                w.Write((ushort)files.Count);
                w.Write((ushort)files.Count);
                w.Write((uint)(end - first));
                w.Write((uint)first);
                w.Write((ushort)0);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class DevKitSpawnPatch
    {
        private static void Postfix(Player __instance)
        {
        }
    }
}
