using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Random = UnityEngine.Random;

namespace WeldaVex;

/// <summary>Journal for chasing vanishing ravens: state changes and disappearances, in a trimmed file.</summary>
internal static class RavenJournal
{
    /// <summary>Trim runs once per process (not once per player load: a relog would pay for nothing).</summary>
    private static bool _trimmed;

    internal const int KeepDays = 14;
    internal const int KeepLines = 2000;

    /// <summary>Seconds in which the same note for the same bird is only counted.</summary>
    private const float Repeat = 10f;

    /// <summary>Position codes for the shoulders; a bag slot is x * 100 + y.</summary>
    private const int RightShoulder = -1, LeftShoulder = -2;

    private static float _watchAt;
    private static Player _watchFor;

    /// <summary>
    /// Ravens that left on purpose (forgotten, or on death): their next disappearance is not reported.
    /// </summary>
    private static readonly HashSet<string> Expected = new();

    /// <summary>The last note per bird and event, for throttling.</summary>
    private static readonly Dictionary<string, Last> Recent = new();

    /// <summary>Where each raven was at the last check, and where it is now.</summary>
    private static Dictionary<string, int> _seen = new();
    private static Dictionary<string, int> _now = new();

    private sealed class Last { public float At; public int Skipped; }

    private static string FilePath => Path.Combine(Paths.ConfigPath, "RavenWatch", "rec", "ravens_journal.txt");

    /// <summary>Writes one state change, with where the raven was and what was going on with it.</summary>
    internal static void Note(Player p, ItemDrop.ItemData item, string what)
    {
        if (p == null || p != Player.m_localPlayer || item == null) return;
        if (!RavenItem.IsRaven(item, out bool munin)) return;

        string id = IdOf(item);
        // A bird forgotten or lost on death is marked so the watcher does not report it as
        // vanished.
        if (what.StartsWith("forgotten") || what.StartsWith("death")) Expected.Add(id);
        // The key is bird plus event text, so different events of the same bird are throttled
        // apart.
        if (Throttled(id + what, out int skipped)) return;

        var sb = new StringBuilder(160);
        sb.Append(munin ? "Munin " : "Hugin ").Append(id).Append(" | ").Append(what);
        if (skipped > 0) sb.Append(" (and ").Append(skipped).Append(" more times in the last seconds)");
        State(sb, p, munin);
        sb.Append(" | by ").Append(Caller());
        Write(p, sb.ToString());
    }

    /// <summary>Same bird, same moment: the first note goes through and counts what comes after.</summary>
    private static bool Throttled(string key, out int skipped)
    {
        skipped = 0;
        float now = Time.realtimeSinceStartup;
        if (Recent.TryGetValue(key, out var last))
        {
            // Within 10 seconds the note is only counted; the next note after that reports the
            // count and starts a new window.
            if (now - last.At < Repeat) { last.Skipped++; return true; }
            skipped = last.Skipped;
            last.At = now; last.Skipped = 0;
            return false;
        }
        // The table is simply emptied past 200 keys, so throttling starts over rather than growing
        // without bound.
        if (Recent.Count > 200) Recent.Clear();
        Recent[key] = new Last { At = now };
        return false;
    }

    /// <summary>What the raven's model is doing, its order and outing, and whether the player is dead.</summary>
    private static void State(StringBuilder sb, Player p, bool munin)
    {
        var go = Shoulder.ModelOf(p, munin);
        sb.Append(" | act ").Append(go != null ? AnimDirector.Of(go).ToString() : "-");
        var life = go != null ? go.GetComponent<ShoulderLife>() : null;
        if (life != null && life.Motor != null && life.Motor.Airborne) sb.Append(" «").Append(life.Motor.Plan).Append('»');

        int order = Orders.Of(p, munin), outing = Outing.Of(p, munin);
        // An order of 0 means none and is left out.
        if (order != 0) sb.Append(", order ").Append(Orders.Names[order]);
        if (outing != 0) sb.Append(", outing ").Append(outing);
        if (p.IsDead()) sb.Append(", dead");
    }

    private static void Write(Player p, string text)
    {
        // The leading timestamp has this exact format because Trim compares its first 19
        // characters.
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + p.GetPlayerName() + " | " + text;
        string file;
        try
        {
            file = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Prune the previous session's notes once per process (not per player load).
            if (!_trimmed) { _trimmed = true; Trim(file); }
            // Appended as UTF-8 without a byte order mark, matching the rewrite in Trim.
            File.AppendAllText(file, line + "\n", new UTF8Encoding(false));
        }
        catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Raven journal failed: " + e.Message); }
        // The line is logged even when the file write failed.
        if (Plugin.Instance != null) Plugin.Instance.Log("Raven journal: " + line);
    }

    /// <summary>
    /// Prunes the journal: drop rows older than <see cref="KeepDays"/> by the leading timestamp,
    /// cap the file at <see cref="KeepLines"/> (oldest first), rewrite only when something
    /// changed, and delete a stale <c>.old</c> the removed two-file rotation used to leave. Rows
    /// are <c>yyyy-MM-dd HH:mm:ss | player | ...</c>, so a plain string compare on the prefix
    /// orders them.
    /// </summary>
    private static void Trim(string path)
    {
        if (!File.Exists(path)) return;
        string[] lines = File.ReadAllLines(path, Encoding.UTF8);
        string cutoff = DateTime.Now.AddDays(-KeepDays).ToString("yyyy-MM-dd HH:mm:ss");
        var kept = new List<string>(lines.Length);
        foreach (var ln in lines)
        {
            // 19 = "yyyy-MM-dd HH:mm:ss".Length; shorter rows are dropped.
            if (ln.Length >= 19 && string.CompareOrdinal(ln, 0, cutoff, 0, 19) >= 0) kept.Add(ln);
        }
        // After the age cut, only the newest 2000 rows are kept; for example 2500 rows drop the
        // first 500.
        if (kept.Count > KeepLines) kept.RemoveRange(0, kept.Count - KeepLines);
        // The file is rewritten only when rows were removed.
        if (kept.Count != lines.Length) File.WriteAllLines(path, kept.ToArray(), new UTF8Encoding(false));

        string old = path + ".old"; // the two-file journal kept an older half; now gone, so sweep it.
        if (File.Exists(old)) File.Delete(old);
    }

    internal static string IdOf(ItemDrop.ItemData item)
    {
        return item.m_customData != null && item.m_customData.TryGetValue("RavenWatch_id", out var v) && !string.IsNullOrEmpty(v)
            ? v : "?";
    }

    /// <summary>Up to six calling methods, innermost first, for the note.</summary>
    private static string Caller()
    {
        // Skipping two frames leaves out this method and Note, so the list starts at Note's
        // caller.
        var st = new System.Diagnostics.StackTrace(2, false);
        var frames = st.GetFrames();
        if (frames == null) return "?";
        var sb = new StringBuilder();
        int shown = 0;
        foreach (var f in frames)
        {
            var m = f.GetMethod();
            if (m == null || m.DeclaringType == null) continue;
            string ns = m.DeclaringType.Namespace ?? "";
            if (sb.Length > 0) sb.Append(" < ");
            // Names from this mod's namespace are shown without it, to keep the note short.
            if (ns.Length > 0 && ns != "WeldaVex") sb.Append(ns).Append('.');
            sb.Append(m.DeclaringType.Name).Append('.').Append(m.Name);
            if (++shown >= 6) break;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Whether any method or type name on the call stack contains one of the given names.
    /// </summary>
    internal static bool CalledThrough(string[] names)
    {
        // Skipping one frame leaves out this method itself.
        var st = new System.Diagnostics.StackTrace(1, false);
        var frames = st.GetFrames();
        if (frames == null) return false;
        foreach (var f in frames)
        {
            // Frame 0 here is the caller itself.
            var m = f.GetMethod();
            if (m == null) continue;
            string method = m.Name, type = m.DeclaringType != null ? m.DeclaringType.FullName ?? "" : "";
            foreach (var n in names)
            {
                // Substring match: a short name hits any method or type that contains it.
                if (method.Contains(n) || type.Contains(n)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Every two seconds: where each raven of the local player is, on a shoulder or in the bag,
    /// and a note for any that was there at the last check and is gone now.
    /// </summary>
    internal static void Watch()
    {
        var p = Player.m_localPlayer;
        if (p == null || Time.time < _watchAt) return;
        _watchAt = Time.time + 2f;
        // A new player object starts a clean record, so another character's ravens are not
        // reported as gone.
        if (p != _watchFor) { _watchFor = p; _seen.Clear(); }
        // Dead or teleporting, the birds may be briefly absent; the check is skipped and the last
        // record kept.
        if (p.IsDead() || p.IsTeleporting()) return;

        _now.Clear();
        RavenItem.Worn(p, out var right, out var left);
        Put(right, RightShoulder);
        Put(left, LeftShoulder);
        foreach (var it in p.GetInventory().GetAllItems())
            if (RavenItem.IsRaven(it, out _)) Put(it, it.m_gridPos.x * 100 + it.m_gridPos.y);
        foreach (var kv in _seen)
            if (!_now.ContainsKey(kv.Key)) Gone(p, kv.Key, kv.Value);

        // The maps are swapped instead of copied; _now is cleared at the start of the next check.
        var swap = _seen;
        _seen = _now;
        _now = swap;
    }

    private static void Put(ItemDrop.ItemData it, int where)
    {
        if (it == null || it.m_customData == null) return;
        // Birds with no id are not tracked, so they can never be reported as vanished.
        if (it.m_customData.TryGetValue("RavenWatch_id", out var id) && !string.IsNullOrEmpty(id)) _now[id] = where;
    }

    /// <summary>A raven no longer on a shoulder or in the bag, unless it left on purpose.</summary>
    private static void Gone(Player p, string id, int where)
    {
        // An expected departure suppresses only one report and is then used up.
        if (Expected.Remove(id)) return;
        if (Throttled(id + "gone", out _)) return;
        string place = where == RightShoulder ? "on the right shoulder"
            : where == LeftShoulder ? "on the left shoulder"
            : "in the bag " + where / 100 + "," + where % 100;
        Write(p, "raven " + id + " | VANISHED: neither on a shoulder nor in the bag any more (was " + place + "). Dropped or put in a chest by you? Then all is well; else this is the loss.");
    }
}
