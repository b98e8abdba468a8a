/*
 * Defines a timed movement buff that is put on a player as a status effect, and a look model that
 * is written to and read back from a line-based text form. Wings builds its effect from its static
 * tuning fields each time Start runs, so duration and speed are worked out at that moment.
 * Look.Code writes header lines, then enabled zones, effect lines, things and fx lines. Look.Parse
 * reads the same lines back and skips blank, '#' and unrecognised lines, which is why Copy is
 * simply Code followed by Parse. Numbers are written and read with the invariant culture, so the
 * text reads back the same on any locale.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using Splatform; 

namespace WeldaVex
{
  /// <summary>A timed buff: faster movement, and running costs less stamina.</summary>
  internal static class Wings
  {
    internal const string EffectName = "RavenWatch_Wings";
    /// <summary>
    /// Derived from EffectName, so renaming the effect changes this hash as well.
    /// </summary>
    internal static readonly int Hash = EffectName.GetStableHashCode();

    /// <summary>
    /// These are read on every Start, so a change applies to the next buff and not to one already
    /// running; Seconds and SecondsTop are the two ends handed to Trust.LerpGift.
    /// </summary>
    internal static float Seconds = 30f;
    internal static float SecondsTop = 60f;
    internal static float SpeedPercent = 50f;
    internal static float RunStaminaPercent = 30f;
    private static SE_Stats _template;

    internal static float Duration()
    {
      // Adding 0.5 before flooring rounds to whole seconds, half up: a lerp of 45 with a power of
      // 1.1 gives 49.5 + 0.5 = 50.
      return Mathf.Floor(
        Trust.LerpGift("wings", Seconds, SecondsTop) * GiftUp.Power("wings") + 0.5f);
    }

    /// <summary>
    /// A negative SpeedPercent counts as 0, so the buff never slows the player.
    /// </summary>
    internal static float SpeedNow() { return Mathf.Max(0, SpeedPercent) * Trust.Mul(true, 0.05f); }

    internal static void Start(Player p)
    {
      var se = RavenFx.Template(ref _template, EffectName);
      se.m_name = Lang.W("Попутний вітер");
      se.m_tooltip = Lang.F("+{0}% до швидкості руху, біг коштує на {1}% менше витривалості",
        Mathf.RoundToInt(SpeedNow()), Mathf.RoundToInt(RunStaminaPercent));
      se.m_icon = AbilityIcons.ForEffect("wings", true);
      // The lifetime is never under one second, even when Duration rounds to 0.
      se.m_ttl = Mathf.Max(1f, Duration());
      // The percentage becomes a fraction: 50 becomes 0.5, scaled further by whatever Trust.Mul
      // returns.
      se.m_speedModifier = SpeedNow() / 100f;
      // The value is clamped to 0..100 and negated, so 30 gives -0.3 and the drain can't go past
      // -1.
      se.m_runStaminaDrainModifier = -Mathf.Clamp(RunStaminaPercent, 0, 100) / 100f;
      p.GetSEMan().AddStatusEffect(se, true, 0, 0f, 0);
    }
  }

  /// <summary>A custom look: per-zone colours, eyes, glow, sheen, sparks, attached things and
  /// effects, written to and read from a plain text form.</summary>
  internal class Look
  {
    /// <summary>The zones a look can colour, in the words the look file uses.</summary>
    internal static readonly string[] ZoneIds = {
      "none", "body", "head", "beak", "eyes", "wings", "tips", "tail", "legs" };

    /// <summary>One zone's colours: DARK is its darkest tone, LIGHT its lightest.</summary>
    internal class Part
    {
      /// <summary>
      /// Code writes only zones with On set, so the colours of an off zone are lost when the look
      /// goes through Copy.
      /// </summary>
      public bool On;
      public Color Dark = Color.black;
      public Color Light = Color.white;
      /// <summary>
      /// Mix and Relief are fractions here but whole percentages in the text, so 0.755 is written
      /// as 76 and reads back as 0.76.
      /// </summary>
      public float Mix = 1f;
      public float Relief = 0.8f;

      public Part() { }
    }

    /// <summary>A thing hung on a bone of the character.</summary>
    internal class Thing
    {

      /// <summary>
      /// Src is everything after the fourteenth token of the line, so it may contain spaces.
      /// </summary>
      public string Src = "";
      public string Bone = "head";
      public Vector3 Pos, Rot;
      public Vector3 Scale = Vector3.one;
      public bool Tinted;              // the thing's own colours stay unless this is set
      public Color Tint = Color.white;
      public bool Fx;
      public bool Pair;                // reflected to the other side: an ear, a horn

      internal string Line()
      {
        // The field order matches the indexes Parse reads, a[1] to a[13], with Src last because it
        // can hold spaces.
        return "thing " + Bone + " " + F(Pos.x) + " " + F(Pos.y) + " " + F(Pos.z)
          + " " + F(Rot.x) + " " + F(Rot.y) + " " + F(Rot.z)
          + " " + F(Scale.x) + " " + F(Scale.y) + " " + F(Scale.z)
          + " " + (Tinted ? Look.Hex(Tint) : "-")
          + " " + (Fx ? "fx" : "-")
          + " " + (Pair ? "pair" : "-")
          + " " + Src;
      }

      /// <summary>So a bone that already wears one of these is not hung twice. Tint, effect and
      /// pairing count as part of the kind.</summary>
      internal string Kind()
      {
        // Position, rotation and scale are left out, so the same source on the same bone at a
        // different offset still counts as one kind.
        return Src + "|" + Bone + "|" + (Tinted ? Look.Hex(Tint) : "") + "|" + Fx + "|" + Pair;
      }

      /// <summary>
      /// Every field is a struct, bool or string, so the shallow clone shares nothing that can be
      /// changed.
      /// </summary>
      internal Thing Clone() { return (Thing)MemberwiseClone(); }

      internal static Thing Parse(string[] a, string line)
      {
        // Fifteen tokens are the keyword, bone, nine numbers, tint, fx flag, pair flag and at
        // least one word of source.
        if (a.Length < 15) { return null; }
        Thing t = new Thing();

        t.Bone = a[1].ToLowerInvariant();
        // An unreadable number falls back to 0, and to 1 for scale, so a bad field doesn't reject
        // the thing.
        t.Pos = new Vector3(N(a[2], 0), N(a[3], 0), N(a[4], 0));
        t.Rot = new Vector3(N(a[5], 0), N(a[6], 0), N(a[7], 0));
        t.Scale = new Vector3(N(a[8], 1), N(a[9], 1), N(a[10], 1));
        t.Tinted = a[11] != "-";
        if (t.Tinted) { t.Tint = C(a[11]); }
        t.Fx = a[12] == "fx";
        t.Pair = a[13] == "pair";
        int at = 0;
        // Each token is searched for from the end of the previous one, so after fourteen steps at
        // points just past the pair flag and the source keeps its inner spacing: "... - - - my
        // hat" gives "my hat".
        for (int k = 0; k < 14; k++) { at = line.IndexOf(a[k], at, StringComparison.Ordinal) + a[k].Length; }
        t.Src = line.Substring(at).Trim();
        return t.Src.Length > 0 ? t : null;
      }
    }

    public bool KeepLight, KeepGlow, KeepSheen, KeepSparks;
    /// <summary>
    /// Indexed like ZoneIds; slot 0 ("none") is never set or written.
    /// </summary>
    public bool[] Keep = new bool[ZoneIds.Length];
    public bool OddEyeOn;
    public Color OddEye = new Color(1, 0.7f, 0.15f);
    public float OddEyeSize = 1.1f;
    public Part[] Zones = new Part[LookDiag.ZoneNames.Length];
    public bool EyesOn, GlowOn, SheenOn, SparksOn;
    public Color Eyes = new Color(1, 0.7f, 0.25f);
    public float EyePower = 4f;
    public Color Glow = new Color(1, 0.3f, 0.2f);
    public float GlowPower = 0.5f;
    public Color Sheen = Color.white;
    public float Metal = 0.5f, MetalGloss = 0.7f, Gloss = 0.2f;
    public Color Sparks = new Color(1, 0.35f, 0.15f);
    public float SparkPower = 2f, SparkSize = 3f, SparkEdge = 0.2f;

    public List<Thing> Things = new List<Thing>();
    public List<string> Fx = new List<string>();
    /// <summary>
    /// Code never writes SavedAt, so a Copy keeps its default value.
    /// </summary>
    public DateTime SavedAt;
    public string Element = "", Id = "";

    public string Name = "", For = "guide", Desc = "", Tier = "";

    internal Look()
    {
      for (int z = 0; z < Zones.Length; z++) { Zones[z] = new Part(); }
    }

    /// <summary>The whole look, things and effects included.</summary>
    internal string Code() { return Code(true); }

    /// <summary>The look as text; things and effects only when asked for.</summary>
    internal string Code(bool things)
    {
      StringBuilder s = new StringBuilder();
      // Name and for are always written, even when empty; the other headers only when they have a
      // value.
      s.Append("name: ").Append(Name).Append('\n');
      s.Append("for: ").Append(For).Append('\n');
      if (Desc.Length > 0) { s.Append("desc: ").Append(Desc).Append('\n'); }
      if (Element.Length > 0) { s.Append("element: ").Append(Element).Append('\n'); }
      if (Tier.Length > 0) { s.Append("tier: ").Append(Tier).Append('\n'); }
      string keep = KeepCode();
      if (keep.Length > 0) { s.Append("keep: ").Append(keep).Append('\n'); }
      // Starting at 1 leaves out the "none" zone.
      for (int z = 1; z < Zones.Length; z++)
      {
        Part p = Zones[z];
        if (!p.On) { continue; }
        // A zone line looks like "zone head 202020 F0E0C0 100 80": the dark and light colours,
        // then Mix and Relief as percentages.
        s.Append("zone ").Append(ZoneIds[z]).Append(' ').Append(Hex(p.Dark)).Append(' ')
          .Append(Hex(p.Light)).Append(' ').Append(Mathf.RoundToInt(p.Mix * 100f)).Append(' ')
          .Append(Mathf.RoundToInt(p.Relief * 100f)).Append('\n');
      }
      if (EyesOn) { s.Append("eyes ").Append(Hex(Eyes)).Append(' ').Append(F(EyePower)).Append('\n'); }
      if (GlowOn) { s.Append("glow ").Append(Hex(Glow)).Append(' ').Append(F(GlowPower)).Append('\n'); }
      if (SheenOn) { s.Append("sheen ").Append(Hex(Sheen)).Append(' ').Append(F(Metal)).Append(' ')
          .Append(F(MetalGloss)).Append(' ').Append(F(Gloss)).Append('\n'); }
      if (OddEyeOn) { s.Append("oddeye ").Append(Hex(OddEye)).Append(' ').Append(F(OddEyeSize)).Append('\n'); }
      if (SparksOn) { s.Append("sparks ").Append(Hex(Sparks)).Append(' ').Append(F(SparkPower)).Append(' ')
          .Append(F(SparkSize)).Append(' ').Append(F(SparkEdge)).Append('\n'); }
      // Code(false) leaves out things and fx, keeping only the colour part of the look.
      if (things) { foreach (Thing t in Things) { s.Append(t.Line()).Append('\n'); } }
      if (things) { foreach (string f in Fx) { s.Append("fx ").Append(f).Append('\n'); } }
      return s.ToString();
    }

    internal static Look Parse(string text, string id)
    {
      Look look = new Look();
      look.Id = id ?? "";
      foreach (string raw in text.Split('\n'))
      {
        // Trim also removes a trailing '\r', so text with CRLF line endings parses too.
        string line = raw.Trim();
        if (line.IndexOf('#') == 0 || line.Length == 0) { continue; }

        // Header prefixes are checked before tokenising so their values keep inner spaces; unlike
        // the keywords below, they must be lower case.
        if (line.StartsWith("name:")) { look.Name = line.Substring(5).Trim(); continue; }
        if (line.StartsWith("for:")) { look.For = line.Substring(4).Trim().ToLowerInvariant(); continue; }
        if (line.StartsWith("desc:")) { look.Desc = line.Substring(5).Trim(); continue; }
        if (line.StartsWith("element:")) { look.Element = line.Substring(8).Trim().ToLowerInvariant(); continue; }
        if (line.StartsWith("tier:")) { look.Tier = line.Substring(5).Trim().ToLowerInvariant(); continue; }
        if (line.StartsWith("keep:")) { look.ReadKeep(line.Substring(5)); continue; }

        string[] a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        switch (a[0].ToLowerInvariant())
        {
          // one zone's own colours
          case "zone":
            int n = a.Length > 1 ? Array.IndexOf(ZoneIds, a[1].ToLowerInvariant()) : -1;
            // An unknown zone word, "none", or fewer than two colours drops the line.
            if (n <= 0 || a.Length < 4) { break; }
            {
              Part p = look.Zones[n];
              p.On = true;
              p.Dark = C(a[2]);
              p.Light = C(a[3]);
              // Missing percentages default to 100 and 80, which match a new Part.
              p.Mix = a.Length > 4 ? N(a[4], 100f) / 100f : 1f;
              p.Relief = a.Length > 5 ? N(a[5], 80f) / 100f : 0.8f;
            }
            break;

          case "eyes":
            look.EyesOn = true;
            if (a.Length > 1) { look.Eyes = C(a[1]); }
            if (a.Length > 2) { look.EyePower = N(a[2], 4f); }
            break;
          case "glow":
            look.GlowOn = true;
            if (a.Length > 1) { look.Glow = C(a[1]); }
            if (a.Length > 2) { look.GlowPower = N(a[2], 0.5f); }
            break;
          case "sheen":
            look.SheenOn = true;
            if (a.Length > 1) { look.Sheen = C(a[1]); }
            if (a.Length > 2) { look.Metal = N(a[2], 0.5f); }
            if (a.Length > 3) { look.MetalGloss = N(a[3], 0.7f); }
            if (a.Length > 4) { look.Gloss = N(a[4], 0.2f); }
            break;
          case "sparks":
            look.SparksOn = true;
            if (a.Length > 1) { look.Sparks = C(a[1]); }
            if (a.Length > 2) { look.SparkPower = N(a[2], 2f); }
            if (a.Length > 3) { look.SparkSize = N(a[3], 3f); }
            if (a.Length > 4) { look.SparkEdge = N(a[4], 0.2f); }
            break;
          case "fx":
            // Only the first word is kept and repeats are ignored, so an fx name can't contain a
            // space.
            if (a.Length > 1 && !look.Fx.Contains(a[1])) { look.Fx.Add(a[1]); }
            break;
          case "oddeye":
            look.OddEyeOn = true;
            if (a.Length > 1) { look.OddEye = C(a[1]); }
            if (a.Length > 2) { look.OddEyeSize = N(a[2], 1.1f); }
            break;
          case "thing":
            Thing t = Thing.Parse(a, line);
            // A thing is added only when its bone is one of LookThings.BoneIds; others are dropped
            // without notice.
            if (t != null && Array.IndexOf(LookThings.BoneIds, t.Bone) >= 0) { look.Things.Add(t); }
            break;
        }
      }

      return look;
    }

    internal Look Copy()
    {
      // Because the copy goes through text, numbers keep at most three decimals, zone percentages
      // are whole, colours lose alpha, and things on unknown bones are dropped.
      Look copy = Look.Parse(Code(), Id);

      return copy;
    }

    internal string KeepCode()
    {
      List<string> words = new List<string>();
      for (int z = 1; z < Keep.Length; z++) { if (Keep[z]) { words.Add(ZoneIds[z]); } }
      if (KeepLight) { words.Add("light"); }
      if (KeepGlow) { words.Add("glow"); }
      if (KeepSheen) { words.Add("sheen"); }
      if (KeepSparks) { words.Add("sparks"); }
      return string.Join(" ", words.ToArray());
    }

    private void ReadKeep(string s)
    {
      // Commas also separate words, so "head, tail glow" sets two zones and the glow flag; words
      // that match nothing are ignored.
      foreach (string w in s.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries))
      {
        string t = w.ToLowerInvariant();
        int i = Array.IndexOf(ZoneIds, t);
        if (i > 0) { Keep[i] = true; }
        else if (t == "light") { KeepLight = true; }
        else if (t == "glow") { KeepGlow = true; }
        else if (t == "sheen") { KeepSheen = true; }
        else if (t == "sparks") { KeepSparks = true; }
      }
    }

    /// <summary>
    /// Only RGB is written, so any alpha is lost in the text form.
    /// </summary>
    internal static string Hex(Color c) { return ColorUtility.ToHtmlStringRGB(c); }
    /// <summary>
    /// Up to three decimals with no trailing zeros: 0.12345 gives "0.123" and 2.0 gives "2".
    /// </summary>
    private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    private static Color C(string s)
    {
      Color c;
      // Accepts the hex with or without a leading '#'; anything unreadable becomes white.
      return ColorUtility.TryParseHtmlString("#" + s.TrimStart('#'), out c) ? c : Color.white;
    }
    private static float N(string s, float def)
    {
      float v;
      // Invariant parsing without thousands separators means "0,5" fails and returns the default.
      return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
    }
  }
}
