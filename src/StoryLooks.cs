using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex;

/// Look files of the story, quest kind «looks». Each file is kept whole under
/// its file name; «default: yes» marks the default look, «streak:» and «dim:»
/// are read apart, every other line stays in the text.
internal static class StoryLooks {
	internal sealed class Look {
		internal string File = "";
		internal string Id = "";
		internal bool Streak;
		internal float Dim;
		internal string Text = "";
	}

	internal const string Kind = "looks";

	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	private static Dictionary<string, Look> _all;
	private static Look _default;

	/// <summary>
	/// Drops the cache so the next Get or Default reads the files again; the bird is told to forget
	/// the looks it built from them.
	/// </summary>
	internal static void Reload() {
		_all = null;
		_default = null;
		StoryBird.ForgetLooks();
	}

	private static void Load() {
		_all = new Dictionary<string, Look>();
		foreach (KeyValuePair<string, string> f in StoryFiles.All(Kind)) {
			// The key is the file name with a trailing ".txt" cut off, so "grey.txt" is found as
			// "grey".
			var l = new Look { File = f.Key.EndsWith(".txt") ? f.Key.Substring(0, f.Key.Length - 4) : f.Key };
			var body = new StringBuilder();
			var preset = false;
			foreach (KeyValuePair<int, string> line in StoryFiles.Lines(f.Value)) {
				string v = line.Value;
				// "default:", "streak:" and "dim:" lines never reach the text, while an "id:" line
				// is both read and kept.
				if (v.StartsWith("default:")) { preset = v.EndsWith("yes"); continue; }
				if (v.StartsWith("streak:")) { l.Streak = v.EndsWith("yes"); continue; }
				if (v.StartsWith("dim:")) {
					// A dim that will not parse leaves Dim at zero.
					if (float.TryParse(v.Substring(4).Trim(),
						NumberStyles.Float, Inv, out float d)) l.Dim = d;
					continue;
				}
				if (v.StartsWith("id:")) l.Id = v.Substring(3).Trim();
				body.Append(v).Append('\n');
			}
			l.Text = body.ToString();
			// A file without an id is logged and skipped, so it is neither found nor the default.
			if (l.Id.Length == 0) { Story.Log("looks: " + f.Key + ": no «id:»"); continue; }
			_all[l.File] = l;
			// When several files say «default: yes», the last one read wins.
			if (preset) _default = l;
		}
		Story.Log("looks: " + _all.Count + " read");
	}

	/// <summary>
	/// Looks are found by file name, not by their id line; empty or unknown names give null.
	/// </summary>
	internal static Look Get(string id) {
		if (_all == null) Load();
		return string.IsNullOrEmpty(id) || !_all.TryGetValue(id, out Look l) ? null : l;
	}

	internal static Look Default {
		get {
			if (_all == null) Load();
			return _default;
		}
	}

	/// the same look under a new id, its zone and eye colours pulled toward grey
	/// and the eye radius shrunk by the dim
	internal static string Dimmed(Look l, string id, float dim) {
		var b = new StringBuilder("id: " + id + "\nname: " + id + "\nfor: any\n");
		foreach (string row in l.Text.Split('\n')) {
			string[] v = row.Split(' ');
			// Only zone and eyes rows are carried over; every other line of the look is dropped.
			if (v[0] == "zone" && v.Length >= 6)
				b.Append("zone ").Append(v[1]).Append(' ')
					.Append(Grey(v[2], dim)).Append(' ').Append(Grey(v[3], dim)).Append(' ')
					.Append(v[4]).Append(' ').Append(v[5]).Append('\n');
			else if (v[0] == "eyes" && v.Length >= 3) {
				// An unreadable radius falls back to 2.5.
				if (!float.TryParse(v[2], NumberStyles.Float, Inv, out float r)) r = 2.5f;
				// Eyes grey a little less than zones; with dim 0.5 a radius of 2.5 becomes 2.5 ×
				// (1 − 0.425) = 1.44.
				b.Append("eyes ").Append(Grey(v[1], dim * 0.8f)).Append(' ')
					.Append((r * (1f - dim * 0.85f)).ToString("0.##", Inv)).Append('\n');
			}
		}
		return b.ToString();
	}

	private static string Grey(string hex, float by) {
		// A value that is not a colour is returned as it stands.
		if (!ColorUtility.TryParseHtmlString("#" + hex, out Color c)) return hex;
		// The pull toward grey is capped at 70%; by 0.5 moves the colour 35% of the way.
		c = Color.Lerp(c, new Color(0.42f, 0.42f, 0.43f), Mathf.Clamp01(by) * 0.7f);
		return ColorUtility.ToHtmlStringRGB(c);
	}
}
