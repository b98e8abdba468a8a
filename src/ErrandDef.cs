/*
 * Turns errand definition text into ErrandDef records. ParseAll reads the text once, line by line,
 * and keeps the errand being filled in cur. Lines before the first accepted header, or after a
 * rejected one, are skipped until the next accepted header. Unknown keys are ignored, and number
 * values go through Errands.F or Errands.I with the fallback passed beside them. Errands that end
 * with no steps are dropped at the end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

internal sealed class ErrandDef
{
	public string Id = "";
	public string Name = "";
	public string Text = "";
	public string Text2 = "";
	public string Who = "any";
	public readonly List<string> Needs = new();
	// "normal" | "golden" | "trial".
	public string Kind = "normal";
	internal bool Golden => Kind == "golden";
	internal bool Trial => Kind == "trial";
	public string Group = "";
	public int PriceMin = 1;
	public int PriceMax = 1;
	public int Upto = 99;
	public float Weight = 1f;
	public float Within = 0f;
	public float FarAt = 0f;
	public Heightmap.Biome Land = Heightmap.Biome.None;
	public int FarPrice = 0;
	public List<Cond> When = new();
	public readonly List<string> Mods = new();
	public readonly List<KeyValuePair<string, float>> MayMods = new();
	public readonly List<string[]> Slots = new();

	public readonly List<string[]> Steps = new();

	/// <summary>
	/// Returns the words from index from to the end, for example ["step","a","b"] with from 1 gives
	/// ["a","b"]; from must not exceed w.Length.
	/// </summary>
	private static string[] Tail(string[] w, int from)
	{
		var t = new string[w.Length - from];
		System.Array.Copy(w, from, t, 0, t.Length);
		return t;
	}

	// "[errand id]" opens an errand; "step ...", "slot name = ..." and
	// "key: value" lines fill it; '#' starts a comment.
	internal static List<ErrandDef> ParseAll(string text, string from)
	{
		var r = new List<ErrandDef>();
		ErrandDef? cur = null;
		foreach (var raw in text.Split('\n'))
		{
			var line = raw.Trim();
			int h = line.IndexOf('#');
			if (h >= 0) line = line.Substring(0, h).Trim();
			if (line.Length == 0) continue;
			if (line.StartsWith("[errand ") && line.EndsWith("]"))
			{
				// Substring drops the 8 characters of "[errand " and the closing "]", so "[errand
				// fish]" (13 characters) yields Substring(8, 4) = "fish".
				cur = new ErrandDef { Id = line.Substring(8, line.Length - 9).Trim() };
				if (cur.Id.Length > 0 && cur.Id.IndexOfAny(Errands.Bad) < 0) r.Add(cur);
				else
				{
					Errands.Log("errand id «" + cur.Id + "» in " + from + " left out (no ; = , / | or spaces)");
					// Clearing cur keeps the lines that follow a rejected header from filling the
					// previous errand.
					cur = null;
				}
				continue;
			}
			if (cur == null) continue;
			// The colon is looked up in the whole line, and i > 0 requires a non-empty key. Step
			// and slot lines are tested first, so a step containing a colon stays a step.
			int i = line.IndexOf(':');
			// The line is non-empty after trimming, so w has at least one word and w[0] is safe.
			var w = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
			if (w[0] == "step" && w.Length > 1)
				cur.Steps.Add(Tail(w, 1));
			else if (w[0] == "slot" && w.Length > 3 && w[2] == "=")
			{
				// "slot bait = a b" is stored as ["bait","a","b"]: the name first, then everything
				// after "=".
				var t = new string[w.Length - 2];
				t[0] = w[1];
				System.Array.Copy(w, 3, t, 1, w.Length - 3);
				cur.Slots.Add(t);
			}
			else if (i > 0)
			{
				string k = line.Substring(0, i).Trim().ToLowerInvariant();
				string v = line.Substring(i + 1).Trim();
				switch (k)
				{
					case "name": cur.Name = v; break;
					case "text": cur.Text = v; break;
					case "text2": cur.Text2 = v; break;
					case "land":
						try { cur.Land = (Heightmap.Biome)System.Enum.Parse(typeof(Heightmap.Biome), v, true); }
						catch { Errands.Log("errand " + cur.Id + " in " + from + ": unknown land «" + v + "»"); }
						break;
					case "who": cur.Who = v.ToLowerInvariant(); break;
					// Any value other than golden or trial becomes normal.
					case "kind": cur.Kind = v.ToLowerInvariant() == "golden" ? "golden"
						: v.ToLowerInvariant() == "trial" ? "trial" : "normal"; break;
					case "group": cur.Group = v.ToLowerInvariant(); break;
					case "weight": cur.Weight = Errands.F(v, 1f); break;
					case "upto": cur.Upto = Mathf.Max(0, Errands.I(v, 99)); break;
					case "mods":
						foreach (var m in v.Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries))
							cur.Mods.Add(m.ToLowerInvariant());
						break;
					case "maymods":
						{
							var mw = v.Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries);
							// Values are read as name and chance pairs, with the chance clamped to
							// 0–100; a trailing name with no chance is dropped.
							for (int j = 0; j + 1 < mw.Length; j += 2)
								cur.MayMods.Add(new KeyValuePair<string, float>(
									mw[j].ToLowerInvariant(), Mathf.Clamp(Errands.F(mw[j + 1], 0f), 0f, 100f)));
						}
						break;
					case "within": cur.Within = Mathf.Max(0f, Errands.F(v, 0f)); break;
					case "far":
						{
							var fw = v.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
							cur.FarAt = fw.Length > 0 ? Mathf.Max(0f, Errands.F(fw[0], 0f)) : 0f;
							// A price of 1–9 is used only when a second word is given; a lone
							// distance leaves FarPrice at 0.
							cur.FarPrice = fw.Length > 1 ? Mathf.Clamp(Errands.I(fw[1], 1), 1, 9) : 0;
						}
						break;
					case "when":
						{
							var issues = new List<string>();
							// Each when line replaces any earlier one rather than adding to it.
							cur.When = StoryCond.Parse(v, issues);
							foreach (var w2 in issues) Errands.Log("errand " + cur.Id + " in " + from + ": when: " + w2);
						}
						break;
					case "needs":
						foreach (var n in v.Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries))
							cur.Needs.Add(n);
						break;
					case "price":
						{
							// Both "2-5" and "2 5" are accepted. The max is clamped to at least
							// the min, so "7-3" gives 7 to 7.
							var pw = v.Split(new[] { ' ', '-' }, System.StringSplitOptions.RemoveEmptyEntries);
							cur.PriceMin = pw.Length > 0 ? Mathf.Clamp(Errands.I(pw[0], 1), 1, 9) : 1;
							cur.PriceMax = pw.Length > 1 ? Mathf.Clamp(Errands.I(pw[1], cur.PriceMin), cur.PriceMin, 9) : cur.PriceMin;
						}
						break;
				}
			}
		}
		// An errand with no step is left out.
		r.RemoveAll(d => { if (d.Steps.Count > 0) return false; Errands.Log("errand " + d.Id + " has no steps: left out"); return true; });
		return r;
	}
}
