using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex {
  /// <summary>
  /// SAVING side of the Projectors — the workshop. A projector
  /// is a .txt file in config/RavenWatch/models/ called e.g. “throne.txt”:
  ///
  ///     name: Trone
  ///     note: black rock throne with red cushion
  ///     part piece_stonethrone pos 0 0 0 rot 0 0 0 scale 1 1 1
  ///     part piece_stone_floor_2x2 pos 0 0.2 0 rot 0 0 0 scale 2 2 2
  ///
  /// The raven builds it exactly as it was made here: every part at its place,
  /// turned, sized, coloured.
  /// </summary>
  internal static class WsFiles {
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    internal const string Seat = "@seat";

    internal static int Saved;

    /// <summary>Where the saved projectors live: BepInEx/config/RavenWatch/models.</summary>
    internal static string Dir {
      get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "models"); }
    }

    /// <summary>File names of the saved projectors, in abc order. Files whose name
    /// starts with “_” are the raven's own and not shown.</summary>
    internal static List<string> List() {
      var r = new List<string>();
      try {
        if (Directory.Exists(Dir))
          foreach (var f in Directory.GetFiles(Dir, "*.txt")) {
            // Files starting with "_" are skipped here but Load still opens them if given the
            // path.
            if (Path.GetFileName(f).StartsWith("_")) continue;
            r.Add(f);
          }
      } catch (System.Exception e) { Log("list: " + e.Message); }
      // Sorted by full path, which in one folder is the same as by file name.
      r.Sort(System.StringComparer.OrdinalIgnoreCase);
      return r;
    }

    /// <summary>The file a projector named N is saved as: models/N.txt.</summary>
    internal static string FileFor(string name) {
      // Every character the file system forbids becomes "_", e.g. "a/b" is saved as "a_b.txt"; an
      // empty name gives "model.txt".
      var n = string.IsNullOrEmpty(name) ? "model" : name.Trim();
      foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
      return Path.Combine(Dir, n + ".txt");
    }

    static string F(float v) {
      // neater than 0.30000001: four places, trailing zeros cut
      return (Mathf.Abs(v) < 0.00005f ? 0f : v).ToString("0.####", C);
    }
    static string V(Vector3 v) { return F(v.x) + " " + F(v.y) + " " + F(v.z); }

    /// <summary>The projector written down as the workshop needs it. Lines starting
    /// with # are notes to whoever reads the file — the raven skips them.</summary>
    internal static string ToText(WsModel m) {
      var sb = new StringBuilder();
      sb.Append("# RavenWatch — модель з Майстерні (raven workshop). Рядок part: деталь гри, місце (м), поворот (°), розмір, колір.\n");
      // Newlines become spaces because the reader splits on '\n' and a second line would be read
      // as a new key.
      sb.Append("name: ").Append(m.Name.Replace("\n", " ")).Append('\n');
      sb.Append("note: ").Append(m.Note.Replace("\n", " ")).Append('\n');
      // use, id, station, mount, slot, replaces and follow are written as they are; a newline
      // inside them would split the line on reading.
      if (!string.IsNullOrEmpty(m.Use)) sb.Append("use: ").Append(m.Use).Append('\n');
      if (!string.IsNullOrEmpty(m.Id))  sb.Append("id: ").Append(m.Id).Append('\n');
      if (!string.IsNullOrEmpty(m.Cost)) sb.Append("cost: ").Append(m.Cost.Replace("\n", " ")).Append('\n');
      if (m.PerDay > 0f) sb.Append("perday: ").Append(F(m.PerDay)).Append('\n');
      if (!string.IsNullOrEmpty(m.Station)) sb.Append("station: ").Append(m.Station).Append('\n');
      if (!string.IsNullOrEmpty(m.Mount)) sb.Append("mount: ").Append(m.Mount).Append('\n');
      if (!string.IsNullOrEmpty(m.Slot)) sb.Append("slot: ").Append(m.Slot).Append('\n');
      if (!string.IsNullOrEmpty(m.Replaces)) sb.Append("replaces: ").Append(m.Replaces).Append('\n');
      if (!string.IsNullOrEmpty(m.Follow)) sb.Append("follow: ").Append(m.Follow).Append('\n');
      if (!string.IsNullOrEmpty(m.Ready)) sb.Append("ready: ").Append(m.Ready.Replace("\n", " ")).Append('\n');
      if (m.Stack > 0) sb.Append("stack: ").Append(m.Stack).Append('\n');
      if (m.Weight > 0f) sb.Append("weight: ").Append(F(m.Weight)).Append('\n');
      bool any = false;
      // All-zero pose and stand are left out; on reading, an absent line keeps the model's default
      // arrays.
      foreach (var s in m.Pose) if (Mathf.Abs(s) > 0.001f) any = true;
      if (any) {
        sb.Append("pose:");
        foreach (var v in m.Pose) sb.Append(' ').Append(F(v));
        sb.Append('\n');
      }
      bool sany = false;
      foreach (var s in m.Stand) if (Mathf.Abs(s) > 0.001f) sany = true;
      if (sany) {
        sb.Append("stand:");
        foreach (var v in m.Stand) sb.Append(' ').Append(F(v));
        sb.Append('\n');
      }
      foreach (var p in m.Parts) {
        sb.Append("part ").Append(p.Src)
          .Append(" pos ").Append(V(p.Pos))
          .Append(" rot ").Append(V(p.Rot))
          .Append(" scale ").Append(V(p.Scale));
        if (p.Tinted) sb.Append(" tint ").Append(ColorUtility.ToHtmlStringRGB(p.Tint));
        if (!string.IsNullOrEmpty(p.Mat)) sb.Append(" mat ").Append(p.Mat);
        if (p.Glow) sb.Append(" glow ").Append(ColorUtility.ToHtmlStringRGB(p.GlowColor)).Append(' ').Append(F(p.GlowPower));
        if (p.Fx) sb.Append(" fx");
        // the label that goes with the part — a note for reading, the raven
        // skips what follows the #
        var cat = WsCatalog.Label(p.Src);
        if (!string.IsNullOrEmpty(cat)) sb.Append("  # ").Append(cat);
        sb.Append('\n');
      }
      return sb.ToString();
    }

    /// <summary>Reads a projector back from its file. Unknown lines are skipped — a
    /// projector from a newer mod version still opens.</summary>
    internal static WsModel FromText(string text) {
      var m = new WsModel();
      foreach (var raw in text.Split('\n')) {
        var line = raw.Trim();
        if (line.Length == 0 || line.StartsWith("#")) continue;
        // "name:" is matched as a plain prefix, so order of these tests matters only where one key
        // starts with another; none here do.
        if (line.StartsWith("name:")) m.Name = line.Substring(5).Trim();
        else if (line.StartsWith("note:")) m.Note = line.Substring(5).Trim();
        else if (line.StartsWith("use:")) m.Use = line.Substring(4).Trim();
        else if (line.StartsWith("id:")) m.Id = line.Substring(3).Trim();
        else if (line.StartsWith("cost:")) m.Cost = line.Substring(5).Trim();
        else if (line.StartsWith("mount:")) m.Mount = line.Substring(6).Trim();
        else if (line.StartsWith("slot:")) m.Slot = line.Substring(5).Trim();
        else if (line.StartsWith("replaces:")) m.Replaces = line.Substring(9).Trim();
        else if (line.StartsWith("follow:")) m.Follow = line.Substring(7).Trim();
        else if (line.StartsWith("ready:")) m.Ready = line.Substring(6).Trim();
        else if (line.StartsWith("stack:")) int.TryParse(line.Substring(6).Trim(), out m.Stack);
        else if (line.StartsWith("weight:")) float.TryParse(line.Substring(7).Trim(), NumberStyles.Float, C, out m.Weight);
        else if (line.StartsWith("station:")) m.Station = line.Substring(8).Trim();
        else if (line.StartsWith("perday:")) float.TryParse(line.Substring(7).Trim(), NumberStyles.Float, C, out m.PerDay);
        else if (line.StartsWith("stand:")) {
          var ss = line.Substring(6).Split(new[] { ' ', '\t' },
            System.StringSplitOptions.RemoveEmptyEntries);
          // Extra numbers past the array length are ignored; missing ones keep their earlier
          // values.
          for (int i = 0; i < ss.Length && i < m.Stand.Length; i++)
            float.TryParse(ss[i], NumberStyles.Float, C, out m.Stand[i]);
        }
        else if (line.StartsWith("pose:")) {
          var ps = line.Substring(5).Split(new[] { ' ', '\t' },
            System.StringSplitOptions.RemoveEmptyEntries);
          for (int i = 0; i < ps.Length && i < m.Pose.Length; i++)
            float.TryParse(ps[i], NumberStyles.Float, C, out m.Pose[i]);
        }
        else if (line.StartsWith("part ")) {
          // a trailing note ("# ...") does not belong to the part
          var hash = line.IndexOf(" #", System.StringComparison.Ordinal);
          // Only a " #" preceded by a space ends the part; a "#" glued to a token stays in it, and
          // a leading "#" line was already skipped above.
          if (hash > 0) line = line.Substring(0, hash);
          var w = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
          if (w.Length < 2) continue;
          var p = new WsPart();
          p.Src = w[1];
          for (int i = 2; i < w.Length; i++) {
            // Each keyword needs all its values after it; a cut-off "pos 1 2" is skipped and its
            // numbers are then taken as unknown words.
            if (w[i] == "pos" && i + 3 < w.Length) { p.Pos = Read(w, i + 1); i += 3; }
            else if (w[i] == "rot" && i + 3 < w.Length) { p.Rot = Read(w, i + 1); i += 3; }
            else if (w[i] == "scale" && i + 3 < w.Length) { p.Scale = Read(w, i + 1); i += 3; }
            else if (w[i] == "tint" && i + 1 < w.Length) {
              Color c;
              // The hex is written without "#", so the parser gets it back here; an unreadable
              // colour leaves the part untinted but still skips the value.
              if (ColorUtility.TryParseHtmlString("#" + w[i + 1], out c)) { p.Tint = c; p.Tinted = true; }
              i++;
            }
            else if (w[i] == "mat" && i + 1 < w.Length) {
              p.Mat = w[i + 1]; i++;
            }
            else if (w[i] == "glow" && i + 2 < w.Length) {
              Color gc;
              if (ColorUtility.TryParseHtmlString("#" + w[i + 1], out gc)) p.GlowColor = gc;
              float gp;
              if (float.TryParse(w[i + 2], NumberStyles.Float, C, out gp)) p.GlowPower = gp;
              // Glow is switched on even when the colour or power fails to parse; those keep their
              // defaults.
              p.Glow = true;
              i += 2;
            }
            else if (w[i] == "fx") p.Fx = true;
          }
          m.Parts.Add(p);
        }
      }
      return m;
    }

    /// <summary>
    /// Missing or unparsable numbers become 0, so a bad "pos" token puts that axis at the origin
    /// instead of dropping the part.
    /// </summary>
    static Vector3 Read(string[] w, int i) {
      float x, y, z;
      float.TryParse(w[i], NumberStyles.Float, C, out x);
      float.TryParse(w[i + 1], NumberStyles.Float, C, out y);
      float.TryParse(w[i + 2], NumberStyles.Float, C, out z);
      return new Vector3(x, y, z);
    }

    /// <summary>Opens the given projector file. A projector without a name takes
    /// the file name.</summary>
    internal static WsModel Load(string file) {
      try {
        var m = FromText(File.ReadAllText(file, Encoding.UTF8));
        m.File = file;
        if (string.IsNullOrEmpty(m.Name)) m.Name = Path.GetFileNameWithoutExtension(file);
        return m;
      } catch (System.Exception e) { Log("load " + file + ": " + e.Message); return null; }
    }

    /// <summary>Writes the projector (into models, by its name).</summary>
    internal static bool Save(WsModel m) {
      try {
        Directory.CreateDirectory(Dir);
        // a gear or item model without an id gets one made from its name
        if ((m.Use == "gear" || m.Use == "item") && !string.IsNullOrEmpty(m.Name)
            && (string.IsNullOrEmpty(m.Id) || m.Id == Perches.IdFor("")))
          m.Id = Perches.IdFor(m.Name);
        var file = FileFor(m.Name);
        // UTF-8 without a BOM, so the first line starts with "#" and not a mark that would stop it
        // reading as a note.
        File.WriteAllText(file, ToText(m), new System.Text.UTF8Encoding(false));
        // the name changed → the old file of the same projector does not stay behind
        if (!string.IsNullOrEmpty(m.File) &&
            !string.Equals(Path.GetFullPath(m.File), Path.GetFullPath(file), System.StringComparison.OrdinalIgnoreCase)
            && File.Exists(m.File)) File.Delete(m.File);
        m.File = file;
        Saved++;
        return true;
      } catch (System.Exception e) { Log("save: " + e.Message); return false; }
    }

    internal static void Log(string s) {
      if (Plugin.Instance != null) Plugin.Instance.Log("Workshop " + s);
    }

    sealed class Head { public System.DateTime At; public string Use = ""; public bool Ready; }
    static readonly Dictionary<string, Head> Heads = new Dictionary<string, Head>();

    // Перші рядки (до першого part): use і ready. Кешується за часом файлу,
    // бо читається часто.
    static Head HeadOf(string file) {
      try {
        var t = File.GetLastWriteTimeUtc(file);
        Head h;
        // The cache is keyed by the path string as given, so the same file reached by two
        // spellings is read and cached twice. A changed write time forces a re-read.
        if (Heads.TryGetValue(file, out h) && h.At == t) return h;
        h = new Head { At = t };
        foreach (var raw in File.ReadAllLines(file, Encoding.UTF8)) {
          var line = raw.Trim();
          // Only the header before the first part is scanned, so a use: or ready: line written
          // after the parts is not seen here, though FromText would read it.
          if (line.StartsWith("part ")) break;
          if (line.StartsWith("use:")) h.Use = line.Substring(4).Trim();
          else if (line.StartsWith("ready:")) h.Ready = line.Substring(6).Trim().Length > 0;
        }
        Heads[file] = h;
        return h;
      } catch { return new Head(); }
    }

    /// <summary>Для чого модель: значення рядка use: або "".</summary>
    internal static string UseOf(string file) { return HeadOf(file).Use; }

    /// <summary>Чи має модель непорожній рядок ready:.</summary>
    internal static bool ReadyOf(string file) { return HeadOf(file).Ready; }
  }
}
