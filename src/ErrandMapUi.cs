/*
 * Keeps the errand pins on the map in their own colours, makes grey copies of map-mark sprites,
 * and runs the test teleports. After each stock Minimap.UpdatePins, the Harmony postfix repaints
 * the pins held in two lists, and the story map's pins as well. Teleport, Back and Home each save
 * the player's current spot under BackKey before moving. Because of that, Back always returns to
 * where the latest of them started, and that includes a previous Back.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex {
  // The map marks of the errands, drawn in their own colours, and the test teleports.
  internal static class ErrandMap {
    /// <summary>
    /// Key in the player's m_customData, whose value is "x/y/z" written with invariant-culture
    /// numbers of up to two decimals.
    /// </summary>
    internal const string BackKey = "RavenWatch_tpBack";

    /// <summary>
    /// Colour for ordinary errand pins; Ring below goes on EventArea pins and is slightly
    /// transparent.
    /// </summary>
    internal static readonly Color Mark = new Color(0.50f, 0.75f, 1.00f, 1.00f);
    internal static readonly Color Ring = new Color(0.45f, 0.70f, 1.00f, 0.85f);

    // Greyed copies of map-mark sprites, made once per sprite and kept.
    private static readonly Dictionary<Sprite, Sprite> Grey =
        new Dictionary<Sprite, Sprite>();

    /// <summary>
    /// Pins repainted by Tint: Ours by pin type, Trees with RavenTree.PinColor; null entries are
    /// dropped during the repaint.
    /// </summary>
    internal static readonly List<Minimap.PinData> Ours = new List<Minimap.PinData>();
    internal static readonly List<Minimap.PinData> Trees = new List<Minimap.PinData>();

    internal static Sprite GreyOf(Sprite s) {
      if (s == null) return null;
      Sprite have;
      // A cached null marks an earlier failed attempt, so the original sprite is handed back
      // without retrying.
      if (Grey.TryGetValue(s, out have))
        return have != null ? have : s;
      have = null;
      RenderTexture rt = null;
      // The active render target is saved so the finally block can restore it whether or not the
      // copy succeeds.
      RenderTexture was = RenderTexture.active;
      try {
        Texture tex = s.texture;
        Rect r = s.textureRect;
        // The read-back works on the whole texture and then crops.
        rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // Blitting into a temporary render target gives a GPU copy that ReadPixels can read, so
        // the source texture need not be CPU-readable.
        Graphics.Blit(tex, rt);
        RenderTexture.active = rt;
        Texture2D g = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
        g.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);
        // Dulled to grey, shape kept: max(r,g,b).
        Color32[] px = g.GetPixels32();
        for (int i = 0; i < px.Length; i++) {
          Color32 c = px[i];
          // Grey level is the brightest channel, so (200, 80, 40) becomes 200: bright colours stay
          // bright instead of being averaged down.
          byte v = (byte)Mathf.Clamp(Mathf.Max(c.r, Mathf.Max(c.g, c.b)), 0, 255);
          px[i] = new Color32(v, v, v, c.a);
        }
        // Apply with makeNoLongerReadable true uploads the pixels and drops the CPU-side copy.
        g.SetPixels32(px); g.Apply(false, true);
        g.hideFlags = HideFlags.HideAndDontSave;
        have = Sprite.Create(g, new Rect(0, 0, g.width, g.height),
            new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
        have.name = s.name + " (RavenWatch)";
        have.hideFlags = HideFlags.HideAndDontSave;
      } catch (System.Exception e) {
        Errands.Log("map mark picture: " + e.Message);
        have = null;
      } finally {
        RenderTexture.active = was;
        if (rt != null) RenderTexture.ReleaseTemporary(rt);
      }
      Grey[s] = have;  // null remembered too, so a stubborn texture is tried once
      return have != null ? have : s;
    }

    internal static void Tint() {
      // Walks backwards so RemoveAt does not skip the entry that shifts into the freed slot.
      for (int i = Trees.Count - 1; i >= 0; i--) {
        Minimap.PinData p = Trees[i];
        if (p == null) { Trees.RemoveAt(i); continue; }
        // Colour is compared first so it is only written when the stock update has reset it.
        if (p.m_iconElement != null && p.m_iconElement.color != RavenTree.PinColor)
          p.m_iconElement.color = RavenTree.PinColor;
        if (p.m_NamePinData != null && p.m_NamePinData.PinNameText != null &&
            p.m_NamePinData.PinNameText.color != RavenTree.PinColor)
          p.m_NamePinData.PinNameText.color = RavenTree.PinColor;
      }
      for (int i = Ours.Count - 1; i >= 0; i--) {
        Minimap.PinData p = Ours[i];
        if (p == null) { Ours.RemoveAt(i); continue; }
        Color c = p.m_type == Minimap.PinType.EventArea ? Ring : Mark;
        if (p.m_iconElement != null && p.m_iconElement.color != c)
          p.m_iconElement.color = c;
        if (p.m_NamePinData != null && p.m_NamePinData.PinNameText != null &&
            p.m_NamePinData.PinNameText.color != c)
          p.m_NamePinData.PinNameText.color = c;
      }
    }

    // Test teleport only.
    internal static void Teleport(Player p, Vector3 at) {
      if (p == null) return;
      Remember(p);
      if (RavenBook.IsOpen) RavenBook.Close();
      // Uses the generated terrain height at the target when a world generator exists, otherwise
      // the target's own y.
      float y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(at.x, at.z) : at.y;
      if (ZoneSystem.instance != null) y = Mathf.Max(y, ZoneSystem.instance.m_waterLevel);
      p.TeleportTo(new Vector3(at.x, y + 2f, at.z),
          p.transform.rotation, true);
      Errands.Log("teleported to the zone at " + Mathf.RoundToInt(at.x) + " " +
          Mathf.RoundToInt(at.z) + " (test)");
    }

    // Where the player stood before a test teleport, kept in the player's custom data.
    private static void Remember(Player p) {
      Vector3 at = p.transform.position;
      p.m_customData[BackKey] = Num(at.x) + "/" + Num(at.y) + "/" + Num(at.z);
    }

    private static string Num(float f) {
      return f.ToString("0.##", CultureInfo.InvariantCulture);
    }

    // Test teleport back to where the last test teleport started.
    internal static string Back(Player p) {
      string was;
      if (p == null || !p.m_customData.TryGetValue(BackKey, out was))
        return "Нема куди повертатися: ще не було тестового телепорту.";
      string[] parts = was.Split('/');
      if (parts.Length != 3) return "Місце повернення зіпсоване: " + was;
      Vector3 to = new Vector3(Errands.F(parts[0], 0f), Errands.F(parts[1], 0f), Errands.F(parts[2], 0f));
      // Saving the current spot before jumping lets a second Back return here, so repeated Backs
      // swing between two places.
      Remember(p);
      if (RavenBook.IsOpen) RavenBook.Close();
      // Only 0.5 up, since the stored point is a spot the player actually stood on.
      p.TeleportTo(to + Vector3.up * 0.5f, p.transform.rotation, true);
      Errands.Log("teleported back to " + was + " (test)");
      return "Назад: " + Mathf.RoundToInt(to.x) + " " + Mathf.RoundToInt(to.z) +
          ". Ще раз raven back — знову туди, звідки щойно.";
    }

    // Test teleport to the bed, or to the world's start when there is none.
    internal static string Home(Player p) {
      if (p == null || Game.instance == null) return "Нема гравця.";
      PlayerProfile profile = Game.instance.GetPlayerProfile();
      bool bed = profile.HaveCustomSpawnPoint();
      // Bed spawn when the profile has one, otherwise the world's home point.
      Vector3 to = bed ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();
      Remember(p);
      if (RavenBook.IsOpen) RavenBook.Close();
      p.TeleportTo(to + Vector3.up * 0.5f, p.transform.rotation, true);
      Errands.Log("teleported home (" + (bed ? "bed" : "world start") + ") (test)");
      return (bed ? "До ліжка" : "Ліжка нема — до початку світу") + ": " +
          Mathf.RoundToInt(to.x) + " " + Mathf.RoundToInt(to.z) + ". raven back — назад.";
    }

    // Opens the stock map on the given point.
    internal static void Show(Vector3 at) {
      // Without a map instance nothing happens, and the book stays open.
      if (Minimap.instance == null) return;
      if (RavenBook.IsOpen) RavenBook.Close();
      Minimap.instance.ShowPointOnMap(at);
    }
  }

  // Keeps the errand pins in their own colours after the stock pin update.
  [HarmonyPatch(typeof(Minimap), "UpdatePins")]
  internal static class ErrandMapTintPatch {
    private static void Postfix() {
      try {
        // Tint is skipped while both lists are empty.
        if (ErrandMap.Ours.Count > 0 || ErrandMap.Trees.Count > 0)
          ErrandMap.Tint();
      } catch (System.Exception e) { PatchGuard.Fail("ErrandMapTintPatch", e); }
      // The story map's pins are tinted here too.
      try { if (StoryMap.Count > 0) StoryMap.Tint(); }
      catch (System.Exception e) { PatchGuard.Fail("ErrandMapTintPatch story", e); }
    }
  }
}
