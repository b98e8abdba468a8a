/*
 * Stores a gift's appearance and converts it to and from a line-based text format. Code writes
 * name, for and desc headers, then the enabled zones, eyes, glow, sheen and sparks lines, then one
 * line per shape and one per effect pack. Parse reads that text back into a fresh Look, skipping
 * blank lines, lines starting with '#' and unknown keywords. Copy relies on this round trip. The
 * helpers Hex, F, C and N store colours as RGB hex and numbers in the invariant culture, so the
 * text reads the same in any locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex;

/// <summary>A gift's look as text: tinted zones, eyes, glow, sheen and sparks, one line per attached shape,
/// then the effect packs it uses.</summary>
internal class Look
{
    /// <summary>
    /// Index 0, "none", is never written or read, because Code starts at 1 and Parse requires z
    /// &gt; 0. Code looks up ZoneIds[i] for every slot in Zones, so this array needs at least
    /// LookDiag.ZoneNames.Length entries.
    /// </summary>
    internal static readonly string[] ZoneIds = { "none", "body", "head", "beak", "eyes", "wings", "tips", "tail", "legs" };
    public Part[] Zones = new Part[LookDiag.ZoneNames.Length];
    public bool SparksOn, EyesOn, GlowOn, SheenOn;
    /// <summary>
    /// If a colour field in the text can't be parsed, Parse sets it to white, not to these
    /// defaults.
    /// </summary>
    public Color Eyes = new Color(1f, 0.7f, 0.25f), Glow = new Color(1f, 0.3f, 0.2f), Sheen = Color.white, Sparks = new Color(1f, 0.35f, 0.15f);
    /// <summary>
    /// Parse falls back to these same values when a number field can't be parsed.
    /// </summary>
    public float EyePower = 4f, GlowPower = 0.5f, Metal = 0.5f, MetalGloss = 0.7f, Gloss = 0.2f, SparkPower = 2f, SparkSize = 3f, SparkEdge = 0.2f;
    /// <summary>When the look was saved.</summary>
    public DateTime SavedAt;
    /// <summary>
    /// Parse keeps only shapes whose bone appears in LookThings.BoneIds.
    /// </summary>
    public List<Thing> Things = new List<Thing>();
    /// <summary>Effect packs by id.</summary>
    public List<string> Fx = new List<string>();

    /// <summary>
    /// Mix and Relief are fractions but are written as rounded percentages. For example, Mix 0.555
    /// is written as 56 and reads back as 0.56.
    /// </summary>
    internal class Part { public bool On; public Color Dark = Color.black, Light = Color.white; public float Mix = 1f, Relief = 0.8f; }

    /// <summary>One shape attached to the Raven: the bone it sits on, its pose and size, an optional tint,
    /// effect and pair flags, and its source recipe.</summary>
    internal class Thing
    {
        public string Src = "";
        public string Bone = "head";
        public Vector3 Pos, Rot, Scale = Vector3.one;
        public bool Tinted, Fx, Pair;
        public Color Tint = Color.white;
        /// <summary>The text line for this shape: bone, pose, size, tint, fx, pair and source.</summary>
        internal string Line() =>
            "thing " + Bone + " " + F(Pos.x) + " " + F(Pos.y) + " " + F(Pos.z) + " " + F(Rot.x) + " " + F(Rot.y) + " " + F(Rot.z) + " " + F(Scale.x) + " " + F(Scale.y) + " " + F(Scale.z) + " " + (Tinted ? Hex(Tint) : "-") + " " + (Fx ? "fx" : "-") + " " + (Pair ? "pair" : "-") + " " + Src;
        /// <summary>The identity of a shape regardless of its pose: source, bone, tint, fx and pair.</summary>
        internal string Kind() => Src + "|" + Bone + "|" + (Tinted ? Hex(Tint) : "") + "|" + Fx + "|" + Pair;
        /// <summary>A shallow copy of this shape.</summary>
        internal Thing Clone() => (Thing)MemberwiseClone();
        /// <summary>
        /// a holds the line split on spaces and tabs, with a[0] being "thing". It needs 15 tokens:
        /// 14 fixed fields plus at least the first word of the source.
        /// </summary>
        internal static Thing Parse(string[] a, string line)
        {
            if (a.Length < 15) return null;
            var t = new Thing();
            t.Bone = a[1].ToLowerInvariant();
            t.Pos = new Vector3(N(a[2], 0), N(a[3], 0), N(a[4], 0));
            t.Rot = new Vector3(N(a[5], 0), N(a[6], 0), N(a[7], 0));
            t.Scale = new Vector3(N(a[8], 1), N(a[9], 1), N(a[10], 1));
            // "-" means untinted. A tint that can't be parsed becomes white.
            t.Tinted = a[11] != "-"; if (t.Tinted) t.Tint = C(a[11]);
            t.Fx = a[12] == "fx"; t.Pair = a[13] == "pair";
            int at = 0;                                         // the source — the rest of the line, spaces and all
            // Each of the first 14 tokens is searched for starting at the end of the one before,
            // so at ends just past the pair field. For example, in "thing head 0 0 0 0 0 0 1 1 1 -
            // - - my shape", Src becomes "my shape" with its inner space kept.
            for (int i = 0; i < 14; i++) at = line.IndexOf(a[i], at, StringComparison.Ordinal) + a[i].Length;
            t.Src = line.Substring(at).Trim();
            // A shape with an empty source is rejected.
            return t.Src.Length > 0 ? t : null;
        }
    }

    /// <summary>
    /// Every zone slot is filled here, so Code and Parse can use Zones[i] without null checks.
    /// </summary>
    internal Look() { for (int i = 0; i < Zones.Length; i++) Zones[i] = new Part(); }
    /// <summary>The catalogue's id.</summary>
    public string Id = "";
    public string Name = "";
    /// <summary>Who the look is for, e.g. <c>guide</c>.</summary>
    public string For = "guide";
    public string Desc = "";

    internal string Code() => Code(true);
    /// <summary>The look as text; <paramref name="things"/> decides whether shapes and effect packs are included.</summary>
    internal string Code(bool things)
    {
        var b = new StringBuilder();
        b.Append("name: ").Append(Name).Append('\n');
        b.Append("for: ").Append(For).Append('\n');
        if (Desc.Length > 0) b.Append("desc: ").Append(Desc).Append('\n');
        // Only zones that are on are written. An omitted zone keeps its defaults and stays off
        // when parsed back.
        for (int i = 1; i < Zones.Length; i++) { var z = Zones[i]; if (z.On) b.Append("zone ").Append(ZoneIds[i]).Append(' ').Append(Hex(z.Dark)).Append(' ').Append(Hex(z.Light)).Append(' ').Append(Mathf.RoundToInt(z.Mix * 100f)).Append(' ').Append(Mathf.RoundToInt(z.Relief * 100f)).Append('\n'); }
        if (EyesOn) b.Append("eyes ").Append(Hex(Eyes)).Append(' ').Append(F(EyePower)).Append('\n');
        if (GlowOn) b.Append("glow ").Append(Hex(Glow)).Append(' ').Append(F(GlowPower)).Append('\n');
        if (SheenOn) b.Append("sheen ").Append(Hex(Sheen)).Append(' ').Append(F(Metal)).Append(' ').Append(F(MetalGloss)).Append(' ').Append(F(Gloss)).Append('\n');
        if (SparksOn) b.Append("sparks ").Append(Hex(Sparks)).Append(' ').Append(F(SparkPower)).Append(' ').Append(F(SparkSize)).Append(' ').Append(F(SparkEdge)).Append('\n');
        // With things false, the output holds only headers and material lines, with no shapes or
        // effect packs.
        if (things) foreach (var t in Things) b.Append(t.Line()).Append('\n');
        if (things) foreach (var f in Fx) b.Append("fx ").Append(f).Append('\n');
        return b.ToString();
    }

    /// <summary>
    /// Each line is trimmed, so "\r\n" endings also work. Header prefixes are case-sensitive but
    /// keywords are not. A later line for the same keyword overwrites the earlier values.
    /// </summary>
    internal static Look Parse(string text, string id)
    {
        var look = new Look();
        look.Id = id ?? "";
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // A line counts as a comment only when '#' is its first character after trimming.
            if (line.IndexOf('#') == 0 || line.Length == 0) continue;
            if (line.StartsWith("name:")) look.Name = line.Substring(5).Trim();
            else if (line.StartsWith("for:")) look.For = line.Substring(4).Trim().ToLowerInvariant();
            else if (line.StartsWith("desc:")) look.Desc = line.Substring(5).Trim();
            else
            {
                // The line is trimmed and not empty, so the split always yields at least a[0].
                var a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (a[0].ToLowerInvariant())
                {
                    case "zone":
                    {
                        // A missing id gives -1 and "none" gives 0, and both are rejected by z >
                        // 0.
                        int z = Array.IndexOf(ZoneIds, a.Length > 1 ? a[1].ToLowerInvariant() : "");
                        // Dark and light colours are required. Mix and relief are optional
                        // percentages, so "zone body 000000 FFFFFF 50" gives Mix 0.5 and Relief
                        // 0.8.
                        if (z > 0 && a.Length >= 4) { var part = look.Zones[z]; part.On = true; part.Dark = C(a[2]); part.Light = C(a[3]); part.Mix = a.Length > 4 ? N(a[4], 100f) / 100f : 1f; part.Relief = a.Length > 5 ? N(a[5], 80f) / 100f : .8f; }
                        break;
                    }
                    case "eyes": look.EyesOn = true; if (a.Length > 1) look.Eyes = C(a[1]); if (a.Length > 2) look.EyePower = N(a[2], 4f); break;
                    case "glow": look.GlowOn = true; if (a.Length > 1) look.Glow = C(a[1]); if (a.Length > 2) look.GlowPower = N(a[2], .5f); break;
                    case "sheen": look.SheenOn = true; if (a.Length > 1) look.Sheen = C(a[1]); if (a.Length > 2) look.Metal = N(a[2], .5f); if (a.Length > 3) look.MetalGloss = N(a[3], .7f); if (a.Length > 4) look.Gloss = N(a[4], .2f); break;
                    case "sparks": look.SparksOn = true; if (a.Length > 1) look.Sparks = C(a[1]); if (a.Length > 2) look.SparkPower = N(a[2], 2f); if (a.Length > 3) look.SparkSize = N(a[3], 3f); if (a.Length > 4) look.SparkEdge = N(a[4], .2f); break;
                    // Duplicate pack ids are dropped, and first-seen order is kept.
                    case "fx": if (a.Length > 1 && !look.Fx.Contains(a[1])) look.Fx.Add(a[1]); break;
                    // Thing.Parse lowercases the bone before this lookup.
                    case "thing": { var t = Thing.Parse(a, line); if (t != null && Array.IndexOf(LookThings.BoneIds, t.Bone) >= 0) look.Things.Add(t); break; }
                }
            }
        }
        return look;
    }

    /// <summary>A full copy of this look, made by writing it out and reading it back.</summary>
    internal Look Copy() => Parse(Code(), Id);

    /// <summary>
    /// Only RGB is written, so alpha does not survive the round trip.
    /// </summary>
    internal static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);
    /// <summary>
    /// Writes up to three decimals with no trailing zeros, for example 0.5 as "0.5" and 1.23456 as
    /// "1.235".
    /// </summary>
    private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Accepts colours with or without a leading '#'.
    /// </summary>
    private static Color C(string s) => ColorUtility.TryParseHtmlString("#" + s.TrimStart('#'), out var c) ? c : Color.white;
    private static float N(string s, float def) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
}
