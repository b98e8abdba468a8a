/*
 * Reads and writes the workshop's model files, plain-text descriptions of objects built from game
 * pieces, and hooks the game's chat so each new message is passed on. WsFiles.FromText turns 'key:
 * value' lines and 'part …' lines into a WsModel and its WsPart list, and ToText writes them back
 * in the same grammar, so Save followed by Load round-trips a model. Load, Save and List all work
 * in the one models folder under the BepInEx config path. HeadOf keeps a per-file cache of just
 * the use and ready keys, checked against each file's last write time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeldaVex
{
    // Кожне нове повідомлення чату передається в Words.OnChat.
    [HarmonyPatch(typeof(Chat), "OnNewChatMessage")]
    static class WordsChatPatch
    {
        /// <summary>
        /// Harmony runs this after the game's Chat.OnNewChatMessage and fills the parameters by
        /// name from its arguments. Any exception from the handler is caught and only its message
        /// is logged, so the game's own chat handling still completes.
        /// </summary>
        private static void Postfix(long senderID, Vector3 pos, Talker.Type type, string text)
        {
            try
            {
                Words.OnChat(senderID, pos, type, text);
            }
            catch (Exception e)
            {
                Words.Log("chat: " + e.Message);
            }
        }
    }

    // Одна деталь моделі.
    internal class WsPart
    {
        internal string Src = "";
        internal UnityEngine.Vector3 Pos;            // pos xyz, rot °, scale xyz
        internal UnityEngine.Vector3 Rot;
        internal UnityEngine.Vector3 Scale = UnityEngine.Vector3.one;
        internal bool Tinted;                        // tint RRGGBB
        internal UnityEngine.Color Tint = UnityEngine.Color.white;
        internal string Mat = "";
        internal bool Glow;                         // 'glow RRGGBB P'
        internal UnityEngine.Color GlowColor = new UnityEngine.Color(1f, 0.55f, 0.2f);
        internal float GlowPower = 1f;
        internal bool Fx;

        // key of the look: tint, material and glow.
        internal string LookKey()
        {
            // Gives an equal string to parts that look the same regardless of placement. Example:
            // tint red, mat 'stone', glow FFFFFF at power 2 gives 'FF0000FF|stone|FFFFFF2', and a
            // plain part gives '||'. Tint is keyed as RGBA here, while ToText stores only RGB, so
            // the tint's alpha is lost after a save and load.
            return (Tinted ? UnityEngine.ColorUtility.ToHtmlStringRGBA(Tint) : "")
                + "|" + Mat
                + "|" + (Glow ? UnityEngine.ColorUtility.ToHtmlStringRGB(GlowColor)
                         + GlowPower.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "");
        }
        /// <summary>
        /// Field-by-field copy; the Vector3 and Color fields are structs, so editing the copy's
        /// values leaves the original alone.
        /// </summary>
        internal WsPart Clone()
        {
            return new WsPart{ Src = Src, Pos = Pos, Rot = Rot, Scale = Scale,
                Tinted = Tinted, Tint = Tint, Mat = Mat, Glow = Glow, GlowColor = GlowColor, GlowPower = GlowPower, Fx = Fx };
        }
    }

    /// <summary>
    /// In-memory form of one model file. Fields left empty or zero are omitted by ToText, and
    /// FromText leaves them at these defaults when a key is absent.
    /// </summary>
    internal class WsModel
    {
        internal string Name = "";
        internal string Note = "";
        internal string File = "";                   // шлях файлу на диску
        internal float PerDay, Feed;
        internal int Sell, Stack;
        internal float Weight;
        internal string Cost = "";
        internal string Script = "";
        internal string Use = "";
        internal string Id = "";                     // 'gear'/'item': id
        internal string SellAfter = "";
        internal string Station = "";
        internal string Slot = "";
        internal string Replaces = "";
        internal string Follow = "";
        internal string Ready = "";
        /// <summary>
        /// Eleven numbers each; FromText fills at most this many and ToText writes all eleven or
        /// none.
        /// </summary>
        internal float[] Pose = new float[11];
        internal float[] Stand = new float[11];
        internal string Hang = "";
        internal string Falls = "";
        internal string Lies = "";
        internal string Mount = "";
        /// <summary>
        /// True only for the exact lowercase value 'wall'.
        /// </summary>
        internal bool Wall { get { return Mount == "wall"; } }
        internal int Seats
        {
            // Counts the seat-marker parts, so a model with three '@seat' parts reports 3.
            get { int n = 0; foreach (WsPart q in Parts)
                  if (q.Src == WsFiles.Seat) n++;
                return n; }
        }
        internal List<WsPart> Parts = new List<WsPart>();
    }

    // Формат файлу: 'key: value' рядками; '#' — коментар; невідомі ключі
    // пропускаються. Тека: BepInEx/config/RavenWatch/models/*.txt.
    internal static class WsFiles
    {
        /// <summary>
        /// Marker parts are not game pieces; Special lets callers tell them apart from real piece
        /// ids.
        /// </summary>
        internal const string Seat = "@seat";
        internal const string Box = "@box";       // '@box', або '@box' з ім'ям далі
        internal const string Light = "@light";
        internal static int Saved;

        internal static bool Special(string src)
        {
            return src == Seat || src == Light || IsBox(src);
        }
        internal static bool IsBox(string src)
        {
            // Prefix match, so '@box' and '@boxcrate' both count as boxes.
            return src != null && src.StartsWith(Box); // name may follow
        }

        internal static string Dir
        {
            get
            {
                // Recomputed on each read from the BepInEx config path.
                return System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath,
                    "RavenWatch"), "models");
            }
        }

        /// <summary>
        /// Returns full paths of the model files, sorted case-insensitively. A missing folder gives
        /// an empty list, and an I/O error is logged and yields whatever was gathered before it.
        /// </summary>
        internal static List<string> List()
        {
            List<string> r = new List<string>();
            try
            {
                if (System.IO.Directory.Exists(Dir))
                {
                    foreach (string p in System.IO.Directory.GetFiles(Dir, "*.txt"))
                    {
                        if (System.IO.Path.GetFileName(p).StartsWith("_")) continue; // '_' на початку: пропустити
                        r.Add(p);
                    }
                }
            }
            catch (Exception e) { Log("list: " + e.Message); }
            r.Sort(System.StringComparer.OrdinalIgnoreCase);
            return r;
        }

        /// <summary>
        /// Maps a model name to its file path. A null or empty name becomes 'model.txt', and each
        /// character the OS forbids in file names becomes '_', so 'a/b' gives 'a_b.txt'. Two names
        /// that differ only in such characters map to the same file.
        /// </summary>
        internal static string FileFor(string name)
        {
            string b = string.IsNullOrEmpty(name) ? "model" : name.Trim();
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) b = b.Replace(c, '_');
            return System.IO.Path.Combine(Dir, b + ".txt");
        }

        private static readonly System.Globalization.CultureInfo C
            = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark whatever the system locale, matching
        /// FromText. Values within 0.00005 of zero are written as 0, and others keep up to four
        /// decimals: 1.23456 becomes '1.2346'.
        /// </summary>
        private static string F(float v) { return (Mathf.Abs(v) < 0.00005f ? 0f : v).ToString("0.####", C); }
        private static string V(Vector3 v) { return F(v.x) + " " + F(v.y) + " " + F(v.z); }

        /// <summary>
        /// Name and note are always written; every other key appears only when it is non-empty or
        /// positive. Newlines in name, note, cost and ready become spaces, because FromText reads
        /// one key per line.
        /// </summary>
        internal static string ToText(WsModel m)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("# RavenWatch — модель з Майстерні (raven workshop). Рядок part:" +
                " деталь гри, місце (м), поворот (°), розмір, колір.\n");
            sb.Append("name: ").Append(m.Name.Replace("\n", " ")).Append('\n');
            sb.Append("note: ").Append(m.Note.Replace("\n", " ")).Append('\n');
            if (!string.IsNullOrEmpty(m.Use)) sb.Append("use: ").Append(m.Use).Append('\n');
            if (!string.IsNullOrEmpty(m.Id)) sb.Append("id: ").Append(m.Id).Append('\n');
            if (!string.IsNullOrEmpty(m.Script)) sb.Append("script: ").Append(m.Script).Append('\n');
            if (!string.IsNullOrEmpty(m.Cost)) sb.Append("cost: ").Append(m.Cost.Replace("\n", " ")).Append('\n');
            if (m.PerDay > 0) sb.Append("perday: ").Append(F(m.PerDay)).Append('\n');
            if (m.Feed > 0) sb.Append("feed: ").Append(F(m.Feed)).Append('\n');
            if (!string.IsNullOrEmpty(m.Station)) sb.Append("station: ").Append(m.Station).Append('\n');
            if (!string.IsNullOrEmpty(m.Mount)) sb.Append("mount: ").Append(m.Mount).Append('\n');
            if (!string.IsNullOrEmpty(m.Slot)) sb.Append("slot: ").Append(m.Slot).Append('\n');
            if (!string.IsNullOrEmpty(m.Replaces)) sb.Append("replaces: ").Append(m.Replaces).Append('\n');
            if (!string.IsNullOrEmpty(m.Follow)) sb.Append("follow: ").Append(m.Follow).Append('\n');
            if (!string.IsNullOrEmpty(m.Ready)) sb.Append("ready: ").Append(m.Ready.Replace("\n", " ")).Append('\n');
            if (m.Stack > 0) sb.Append("stack: ").Append(m.Stack).Append('\n');
            if (m.Weight > 0) sb.Append("weight: ").Append(F(m.Weight)).Append('\n');
            if (m.Sell > 0) sb.Append("sell: ").Append(m.Sell).Append(m.SellAfter.Length > 0 ? " " + m.SellAfter : "").Append('\n');
            if (!string.IsNullOrEmpty(m.Hang)) sb.Append("hang: ").Append(m.Hang).Append('\n');
            if (!string.IsNullOrEmpty(m.Lies)) sb.Append("lies: ").Append(m.Lies).Append('\n');
            if (!string.IsNullOrEmpty(m.Falls)) sb.Append("falls: ").Append(m.Falls).Append('\n');
            bool nz = false;
            // The pose line is written only if some value exceeds 0.001 in size, so an all-zero
            // pose adds no line and reads back as zeros.
            foreach (float pf in m.Pose) if (Mathf.Abs(pf) > 0.001f) { nz = true; break; }
            if (nz)
            {
                sb.Append("pose:");
                foreach (float pf in m.Pose) sb.Append(' ').Append(F(pf));
                sb.Append('\n');
            }
            bool sz = false;
            foreach (float pf in m.Stand) if (Mathf.Abs(pf) > 0.001f) { sz = true; break; }
            if (sz)
            {
                sb.Append("stand:");
                foreach (float pf in m.Stand) sb.Append(' ').Append(F(pf));
                sb.Append('\n');
            }
            foreach (WsPart p in m.Parts)
            {
                // Fixed order per part: src, pos, rot, scale, then the optional tint, mat, glow
                // and fx tokens, which FromText reads in any order.
                sb.Append("part ").Append(p.Src).Append(" pos ").Append(V(p.Pos))
                  .Append(" rot ").Append(V(p.Rot)).Append(" scale ").Append(V(p.Scale));
                if (p.Tinted) sb.Append(" tint ").Append(UnityEngine.ColorUtility.ToHtmlStringRGB(p.Tint));
                if (!string.IsNullOrEmpty(p.Mat)) sb.Append(" mat ").Append(p.Mat);
                if (p.Glow) sb.Append(" glow ").Append(UnityEngine.ColorUtility.ToHtmlStringRGB(p.GlowColor))
                                .Append(' ').Append(F(p.GlowPower));
                if (p.Fx) sb.Append(" fx");
                // The label follows '  # ', which FromText cuts off before splitting, so it never
                // reaches the model.
                string lab = WsCatalog.Label(p.Src); // note: which piece it is
                if (!string.IsNullOrEmpty(lab)) sb.Append("  # ").Append(lab);
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits on '\n' and trims each line, which also removes a '\r' from Windows line ends.
        /// Blank lines, '#' lines and unknown keys are skipped. A repeated key overwrites the
        /// earlier value, while each 'part' line adds one more part. A number that fails to parse
        /// sets its field to 0.
        /// </summary>
        internal static WsModel FromText(string text)
        {
            WsModel m = new WsModel();
            string[] rows = text.Split('\n');
            foreach (string raw in rows)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Prefixes are checked in this order, and 'part ' is matched only after all the
                // 'key:' forms.
                if (line.StartsWith("name:")) m.Name = line.Substring(5).Trim();
                else if (line.StartsWith("note:")) m.Note = line.Substring(5).Trim();
                else if (line.StartsWith("use:")) m.Use = line.Substring(4).Trim();
                else if (line.StartsWith("id:")) m.Id = line.Substring(3).Trim();
                else if (line.StartsWith("script:")) m.Script = line.Substring(7).Trim();
                else if (line.StartsWith("cost:")) m.Cost = line.Substring(5).Trim();
                else if (line.StartsWith("mount:")) m.Mount = line.Substring(6).Trim();
                else if (line.StartsWith("slot:")) m.Slot = line.Substring(5).Trim();
                else if (line.StartsWith("replaces:")) m.Replaces = line.Substring(9).Trim();
                else if (line.StartsWith("follow:")) m.Follow = line.Substring(7).Trim();
                else if (line.StartsWith("ready:")) m.Ready = line.Substring(6).Trim();
                else if (line.StartsWith("stack:")) int.TryParse(line.Substring(6).Trim(), out m.Stack);
                else if (line.StartsWith("weight:")) float.TryParse(line.Substring(7).Trim(),
                    System.Globalization.NumberStyles.Float, C, out m.Weight);
                else if (line.StartsWith("station:")) m.Station = line.Substring(8).Trim();
                else if (line.StartsWith("perday:")) float.TryParse(line.Substring(7).Trim(),
                    System.Globalization.NumberStyles.Float, C, out m.PerDay);
                else if (line.StartsWith("feed:")) float.TryParse(line.Substring(5).Trim(),
                    System.Globalization.NumberStyles.Float, C, out m.Feed);
                else if (line.StartsWith("hang:")) m.Hang = NoNote(line.Substring(5)); // ' #' далі — коментар
                else if (line.StartsWith("lies:")) m.Lies = NoNote(line.Substring(5));
                else if (line.StartsWith("falls:")) m.Falls = NoNote(line.Substring(6));
                else if (line.StartsWith("sell:"))
                {
                    // First word is the price and an optional second word goes to SellAfter, so
                    // 'sell: 12 wood' gives 12 and 'wood'.
                    string[] v = line.Substring(5).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (v.Length > 0) int.TryParse(v[0], out m.Sell);
                    m.SellAfter = v.Length > 1 ? v[1] : "";
                }
                else if (line.StartsWith("stand:"))
                {
                    string[] w = line.Substring(6).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Extra values past eleven are dropped, and missing ones keep their current
                    // value, zero on a fresh model.
                    for (int i = 0; i < w.Length && i < m.Stand.Length; i++)
                        float.TryParse(w[i], System.Globalization.NumberStyles.Float, C, out m.Stand[i]);
                }
                else if (line.StartsWith("pose:"))
                {
                    string[] w = line.Substring(5).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < w.Length && i < m.Pose.Length; i++)
                        float.TryParse(w[i], System.Globalization.NumberStyles.Float, C, out m.Pose[i]);
                }
                else if (line.StartsWith("part "))
                {
                    // Only a '#' preceded by a space and not at the line's start counts as a note
                    // here.
                    int hash = line.IndexOf(" #", StringComparison.Ordinal); // note: ignored
                    if (hash > 0) line = line.Substring(0, hash);
                    // Example: 'part wood pos 1 2 0 rot 0 90 0' gives Src 'wood', Pos (1,2,0) and
                    // Rot (0,90,0), with Scale left at one.
                    string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (w.Length >= 2)
                    {
                        WsPart p = new WsPart();
                        p.Src = w[1];
                        for (int i = 2; i < w.Length; i++)
                        {
                            // Each keyword needs all of its values to follow it; otherwise it is
                            // skipped as an unknown token and its values are then read as tokens
                            // too.
                            if (w[i] == "pos" && i + 3 < w.Length) { p.Pos = Read(w, i + 1); i += 3; }
                            else if (w[i] == "rot" && i + 3 < w.Length) { p.Rot = Read(w, i + 1); i += 3; }
                            else if (w[i] == "scale" && i + 3 < w.Length) { p.Scale = Read(w, i + 1); i += 3; }
                            else if (w[i] == "tint" && i + 1 < w.Length)
                            {
                                Color c;
                                // An unreadable colour still uses up its token but leaves the part
                                // untinted.
                                if (UnityEngine.ColorUtility.TryParseHtmlString("#" + w[i + 1], out c)) { p.Tint = c; p.Tinted = true; }
                                i++;
                            }
                            else if (w[i] == "mat" && i + 1 < w.Length) { p.Mat = w[i + 1]; i++; }
                            else if (w[i] == "glow" && i + 2 < w.Length)
                            {
                                Color c;
                                if (UnityEngine.ColorUtility.TryParseHtmlString("#" + w[i + 1], out c)) p.GlowColor = c;
                                float power;
                                if (float.TryParse(w[i + 2], System.Globalization.NumberStyles.Float, C, out power)) p.GlowPower = power;
                                // Glow is switched on even if the colour or power fails to parse;
                                // those then keep their defaults.
                                p.Glow = true;
                                i += 2;
                            }
                            else if (w[i] == "fx") p.Fx = true;
                        }
                        m.Parts.Add(p);
                    }
                }
            }
            return m;
        }

        /// <summary>
        /// Cuts an inline ' #' note and trims, so 'hook #left' gives 'hook'.
        /// </summary>
        private static string NoNote(string v)
        {
            int h = v.IndexOf(" #", StringComparison.Ordinal);
            return (h >= 0 ? v.Substring(0, h) : v).Trim();
        }

        /// <summary>
        /// Caller guarantees three tokens from index i; any that fails to parse becomes 0.
        /// </summary>
        private static Vector3 Read(string[] w, int i)
        {
            float x, y, z;
            float.TryParse(w[i], System.Globalization.NumberStyles.Float, C, out x);
            float.TryParse(w[i + 1], System.Globalization.NumberStyles.Float, C, out y);
            float.TryParse(w[i + 2], System.Globalization.NumberStyles.Float, C, out z);
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Returns null after logging if the file can't be read. A model with no name line takes
        /// its name from the file name.
        /// </summary>
        internal static WsModel Load(string file)
        {
            try
            {
                WsModel m = FromText(System.IO.File.ReadAllText(file, System.Text.Encoding.UTF8));
                m.File = file;
                if (string.IsNullOrEmpty(m.Name))
                    m.Name = System.IO.Path.GetFileNameWithoutExtension(file);
                return m;
            }
            catch (Exception e) { Log("load " + file + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark to the path derived from the name. A gear or item
        /// whose Id is empty, or equals the id made from an empty name, first gets an id made from
        /// its name. When the model came from another file, meaning the full paths differ ignoring
        /// case, that file is deleted so a rename leaves one copy. If the delete throws, the new
        /// file is already written but File keeps the old path and false is returned.
        /// </summary>
        internal static bool Save(WsModel m)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Dir);
                // gear/item без власного id: id з назви
                if ((m.Use == "gear" || m.Use == "item") && !string.IsNullOrEmpty(m.Name) &&
                    (string.IsNullOrEmpty(m.Id) || m.Id == Perches.IdFor("")))
                    m.Id = Perches.IdFor(m.Name);
                string path = FileFor(m.Name);
                System.IO.File.WriteAllText(path, ToText(m), new System.Text.UTF8Encoding(false));
                if (!string.IsNullOrEmpty(m.File) &&
                    !string.Equals(System.IO.Path.GetFullPath(m.File), System.IO.Path.GetFullPath(path),
                        System.StringComparison.OrdinalIgnoreCase) &&
                    System.IO.File.Exists(m.File))
                    System.IO.File.Delete(m.File); // перейменовано: стара копія — не дубль
                m.File = path;
                // Counts successful saves over the process lifetime.
                Saved++;
                return true;
            }
            catch (Exception e) { Log("save: " + e.Message); return false; }
        }

        internal static void Log(string s)
        {
            // Dropped without a trace while the plugin instance is not set.
            if (Plugin.Instance != null) Plugin.Instance.Log("Workshop " + s);
        }

        // Quick reads of use and ready (no full parse), cached by write time.
        private sealed class Head { public System.DateTime At; public bool Ready; public string Use = ""; }
        /// <summary>
        /// Keyed by the path string exactly as passed, so two spellings of one file get separate
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, Head> Heads = new Dictionary<string, Head>();

        /// <summary>
        /// Returns the cached head while the file's UTC write time is unchanged, and otherwise
        /// rereads it. The scan stops at the first 'part ' line, so use or ready placed after the
        /// parts is not seen. Ready is true when its value is non-empty. If reading fails, a blank
        /// head is returned and nothing is cached.
        /// </summary>
        private static Head HeadOf(string file)
        {
            try
            {
                System.DateTime at = System.IO.File.GetLastWriteTimeUtc(file);
                Head h;
                if (Heads.TryGetValue(file, out h) && h.At == at) return h;
                h = new Head { At = at };
                foreach (string raw in System.IO.File.ReadAllLines(file, System.Text.Encoding.UTF8))
                {
                    string s = raw.Trim();
                    if (s.StartsWith("part ")) break;
                    if (s.StartsWith("use:")) h.Use = s.Substring(4).Trim();
                    else if (s.StartsWith("ready:")) h.Ready = s.Substring(6).Trim().Length > 0;
                }
                Heads[file] = h;
                return h;
            }
            catch { return new Head(); }
        }

        /// <summary>
        /// Both read the same cached head, so calling the two costs at most one file read while the
        /// file is unchanged.
        /// </summary>
        internal static string UseOf(string file) { return HeadOf(file).Use; }
        internal static bool ReadyOf(string file) { return HeadOf(file).Ready; }
    }
}
