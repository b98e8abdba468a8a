using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex;

// Older copy; 003_WeldaVex/src/ErrandDef.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
internal sealed class ErrandDef
{
    internal bool Golden => Kind == "golden";
    internal bool Trial => Kind == "trial";

    // Parse the hand-editable errand files: "#" comments, "[errand id]" sections, then per-errand
    // key: value lines, "step ..." lines and "slot NAME = ..." rows. Bad ids and stepless errands are left out.
    internal static List<ErrandDef> ParseAll(string text, string from)
    {
        List<ErrandDef> result = new();
        ErrandDef d = null;
        foreach (string raw in text.Split('\n'))
        {
            string l = raw.Trim();
            int cut = l.IndexOf('#');
            if (cut >= 0)
            {
                l = l.Substring(0, cut).Trim();
            }
            if (l.Length == 0)
            {
                continue;
            }
            if (l.StartsWith("[errand ") && l.EndsWith("]"))
            {
                // "[errand " is 8 characters and the closing "]" is 1, so "[errand foo]" (length
                // 12) gives Substring(8, 3) = "foo".
                d = new ErrandDef { Id = l.Substring(8, l.Length - 9).Trim() };
                // Ids go into the saved run string, whose separators are ";" and "=", so ids
                // holding any of Errands.Bad are refused.
                if (d.Id.Length > 0 && d.Id.IndexOfAny(Errands.Bad) < 0)
                {
                    result.Add(d);
                }
                else
                {
                    Errands.Log("errand id «" + d.Id + "» in " + from + " left out (no ; = , / | or spaces)");
                    // Clearing d makes every line up to the next valid header skip past, so a
                    // refused section's keys never land on the previous errand.
                    d = null;
                }
                continue;
            }
            if (d == null)
            {
                continue;
            }
            int col = l.IndexOf(':');
            // l is trimmed and non-empty here, so w always has at least one word and w[0] is safe.
            string[] w = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w[0] == "step" && w.Length > 1)
            {
                d.Steps.Add(Tail(w, 1));
            }
            else if (w[0] == "slot" && w.Length > 3 && w[2] == "=")
            {
                // "slot NAME = a b" becomes ["NAME", "a", "b"]. w.Length > 3 ensures at least one
                // value after "=".
                string[] s = new string[w.Length - 2];
                s[0] = w[1];
                Array.Copy(w, 3, s, 1, w.Length - 3);
                d.Slots.Add(s);
            }
            else if (col > 0)
            {
                string k = l.Substring(0, col).Trim().ToLowerInvariant();
                string v = l.Substring(col + 1).Trim();
                switch (k)
                {
                    case "name": d.Name = v; break;
                    case "text": d.Text = v; break;
                    case "who": d.Who = v.ToLowerInvariant(); break;
                    // Any kind other than golden or trial falls back to "normal", so Golden and
                    // Trial only ever see these three values.
                    case "kind": d.Kind = v.ToLowerInvariant() == "golden" ? "golden" : v.ToLowerInvariant() == "trial" ? "trial" : "normal"; break;
                    case "group": d.Group = v.ToLowerInvariant(); break;
                    case "weight": d.Weight = Errands.F(v, 1f); break;
                    case "upto": d.Upto = Mathf.Max(0, Errands.I(v, 99)); break;
                    case "mods": foreach (string m in v.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            d.Mods.Add(m.ToLowerInvariant());
                        }

                        break;

                    case "maymods":
                    {
                        string[] t = v.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        // Tokens are read as name/percent pairs, and a trailing unpaired name is
                        // dropped. Example: "a 20 b" yields only (a, 20).
                        for (int i = 0; i + 1 < t.Length; i += 2)
                        {
                            d.MayMods.Add(new KeyValuePair<string, float>(t[i].ToLowerInvariant(), Mathf.Clamp(Errands.F(t[i + 1], 0f), 0f, 100f)));
                        }

                        break;
                    }

                    case "needs": foreach (string nd in v.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            d.Needs.Add(nd);
                        }

                        break;

                    case "within": d.Within = Mathf.Max(0f, Errands.F(v, 0f)); break;
                    case "far":
                    {
                        string[] t = v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        d.FarAt = t.Length == 0 ? 0f : Mathf.Max(0f, Errands.F(t[0], 0f));
                        // FarPrice stays 0 when no price is given after the distance; otherwise it
                        // is 1..9.
                        d.FarPrice = t.Length > 1 ? Mathf.Clamp(Errands.I(t[1], 1), 1, 9) : 0;
                        break;
                    }

                    case "price":
                    {
                        string[] t = v.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
                        d.PriceMin = t.Length == 0 ? 1 : Mathf.Clamp(Errands.I(t[0], 1), 1, 9);
                        // PriceMax is never below PriceMin. "3-5" gives 3..5, "5-2" gives 5..5,
                        // and "4" gives 4..4.
                        d.PriceMax = t.Length > 1 ? Mathf.Clamp(Errands.I(t[1], d.PriceMin), d.PriceMin, 9) : d.PriceMin;
                        break;
                    }
                }
            }
        }
        // Stepless errands are removed only after the whole text is read, because step lines
        // follow their header.
        result.RemoveAll(
            d =>
            {
                if (d.Steps.Count > 0)
                {
                    return false;
                }
                Errands.Log("errand " + d.Id + " has no steps: left out");
                return true;
            });
        return result;
    }

    private static string[] Tail(string[] w, int from)
    {
        string[] r = new string[w.Length - from];
        Array.Copy(w, from, r, 0, r.Length);
        return r;
    }

    public string Id = "";
    public string Name = "";
    public string Text = "";
    public string Who = "any";
    public string Kind = "normal";
    public string Group = "";
    public int PriceMin = 1;
    public int PriceMax = 1;
    public int Upto = 99;
    public float Weight = 1f;

    public readonly List<string> Needs = new();
    public readonly List<string> Mods = new();
    public readonly List<KeyValuePair<string, float>> MayMods = new();
    public readonly List<string[]> Slots = new();
    public readonly List<string[]> Steps = new();
    public float Within;
    public float FarAt;
    public int FarPrice;

}
#endif

// ONE accepted errand and the schema-1 copy of it. Format 1 keys beyond a version stamp:
// id who price step at c md n  (+ s.SLOT = N); unknown keys ride along.
internal sealed class ErrandRun
{
    /// <summary>
    /// Written as "v=" at the front of every saved string. Parse skips it.
    /// </summary>
    internal const int Format = 1;

    public string Id = "";
    public bool Munin;
    public int Price = 1;
    public int Step;
    public int[] Count = new int[0];
    public int[] Need = new int[0];
    public double Given;
    public readonly List<string> Mods = new();
    public bool Elsewhere;
    public readonly Dictionary<string, string> Slot = new();
    public ErrandStep[] Steps = new ErrandStep[0];

    private readonly List<KeyValuePair<string, string>> _other = new();

    public ErrandDef Def;
    /// <summary>
    /// Null when Step is out of range, which includes a finished run.
    /// </summary>
    internal ErrandStep Current => Step < 0 || Step >= Steps.Length ? null : Steps[Step];

    /// <summary>
    /// An absent mark reads as "", the same as one that was never set.
    /// </summary>
    internal string Mark(string k)
    {
        foreach (KeyValuePair<string, string> kv in _other)
        {
            if (kv.Key == k)
            {
                return kv.Value;
            }
        }
        return "";
    }

    /// <summary>
    /// An empty or null value removes the mark, so Code never writes an empty extra key.
    /// </summary>
    internal void SetMark(string k, string v)
    {
        _other.RemoveAll(kv => kv.Key == k);
        if (!string.IsNullOrEmpty(v))
        {
            _other.Add(new KeyValuePair<string, string>(k, v));
        }
    }
    /// <summary>
    /// The run counts as finished once Step passes the last step. A run with no built steps is
    /// finished at once.
    /// </summary>
    internal bool Finished => Step >= Steps.Length;

    internal string Code()
    {
        StringBuilder s = new StringBuilder("v=").Append(Format);
        s.Append(";id=").Append(Id).Append(";who=").Append(Munin ? "m" : "h")
         .Append(";price=").Append(Price).Append(";step=").Append(Step)
         .Append(";at=").Append(Given.ToString("0", System.Globalization.CultureInfo.InvariantCulture))
         .Append(";c=");
        // "c=" is always written, even when empty, so Parse always sees the key.
        int i;
        for (i = 0; i < Count.Length; i++)
        {
            if (i > 0)
            {
                s.Append(',');
            }
            s.Append(Count[i]);
        }
        // "n" is written only if some step rolled a need above zero. Otherwise Build uses the
        // template ranges unchanged.
        bool anyNeed = false;
        foreach (int nd in Need)
        {
            if (nd > 0)
            {
                anyNeed = true;
            }
        }
        if (Mods.Count > 0)
        {
            s.Append(";md=").Append(string.Join("+", Mods.ToArray()));
        }
        if (anyNeed)
        {
            s.Append(";n=");
            for (i = 0; i < Need.Length; i++)
            {
                if (i > 0)
                {
                    s.Append(',');
                }
                s.Append(Need[i]);
            }
        }
        // Slot entries are prefixed "s." so Parse can tell them apart from the fixed keys and the
        // extra marks.
        foreach (KeyValuePair<string, string> kv in Slot)
        {
            s.Append(";s.").Append(kv.Key).Append('=').Append(kv.Value);
        }
        // Unknown keys read earlier are written back as they came, so marks this format does not
        // know about survive a save.
        foreach (KeyValuePair<string, string> kv in _other)
        {
            s.Append(';').Append(kv.Key).Append('=').Append(kv.Value);
        }
        return s.ToString();
    }

    internal static ErrandRun Parse(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }
        ErrandRun r = new ErrandRun();
        string c = "";
        string nd = "";
        foreach (string part in raw.Split(';'))
        {
            int eq = part.IndexOf('=');
            // A part with no "=" or with an empty key is ignored.
            if (eq <= 0)
            {
                continue;
            }
            string k = part.Substring(0, eq);
            string v = part.Substring(eq + 1);
            switch (k)
            {
                case "v":
                    continue;
                case "id": r.Id = v; break;
                case "who": r.Munin = v == "m"; break;
                case "price": r.Price = Mathf.Max(1, Errands.I(v, 1)); break;
                case "step": r.Step = Mathf.Max(0, Errands.I(v, 0)); break;
                case "at":
                    r.Given = double.TryParse(v, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double dv) ? dv : 0.0;
                    break;
                case "c": c = v; break;
                case "n": nd = v; break;
                case "md": foreach (string mm in v.Split('+'))
                    {
                        if (mm.Length > 0)
                        {
                            r.Mods.Add(mm);
                        }
                    }

                    break;
                default:
                    if (k.StartsWith("s."))
                    {
                        // Only the first "=" splits key from value, so a slot value may itself
                        // contain "=".
                        r.Slot[k.Substring(2)] = v;
                    }
                    else
                    {
                        r._other.Add(new KeyValuePair<string, string>(k, v));
                    }

                    break;
            }
        }
        // Need is read before the Def check, so a run whose id has no definition still keeps its
        // rolled needs and marks.
        r.Def = Errands.Find(r.Id);
        if (nd.Length > 0)
        {
            string[] t = nd.Split(',');
            r.Need = new int[t.Length];
            for (int i = 0; i < t.Length; i++)
            {
                r.Need[i] = Mathf.Max(0, Errands.I(t[i], 0));
            }
        }
        if (r.Def == null)
        {
            // Without a definition there are no steps to size Count by, so the saved counts are
            // not restored.
            return r;
        }
        // Build must run before counts are restored, because it replaces Count with zeros whenever
        // the length differs from the step count.
        r.Build();
        string[] tt = c.Split(',');
        // Saved counts beyond the current step count are dropped, and missing ones stay 0. This is
        // what happens when the definition's steps change between saves.
        for (int i = 0; i < r.Count.Length && i < tt.Length; i++)
        {
            r.Count[i] = Mathf.Max(0, Errands.I(tt[i], 0));
        }
        return r;
    }

    // The steps of this roll: the template's steps, with the range argument set from Need where one was rolled.
    internal void Build()
    {
        Steps = new ErrandStep[Def.Steps.Count];
        for (int s = 0; s < Steps.Length; s++)
        {
            string[] tpl = Def.Steps[s];
            // A rolled need is applied only when it is above zero and the step template has a
            // range argument at index 1 or later.
            int rg = s < Need.Length && Need[s] > 0 ? ErrandSteps.RangeArg(tpl) : -1;
            if (rg > 0)
            {
                // The template is cloned so the shared ErrandDef steps keep their original range
                // for other runs.
                tpl = (string[])tpl.Clone();
                tpl[rg] = Need[s].ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            Steps[s] = ErrandSteps.Make(tpl);
        }
        if (Count.Length != Steps.Length)
        {
            Count = new int[Steps.Length];
        }
    }}
