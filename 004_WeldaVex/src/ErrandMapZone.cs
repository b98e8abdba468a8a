using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex;

// Map pins of the errands, their colouring, and the test teleports to an
// errand's zone, to the bed and back again.
internal static class ErrandMap {
    internal static readonly Color Mark = new Color(0.5f, 0.75f, 1f, 1f);
    internal static readonly Color Ring = new Color(0.45f, 0.7f, 1f, 0.85f);
    internal const string BackKey = "RavenWatch_tpBack";
    private static readonly Dictionary<Sprite, Sprite> Grey = new();

    // A greyscale copy of a pin's own picture, so a tint colours it cleanly.
    // Each picture is converted once; a failed conversion is remembered too and
    // the original picture is used instead.
    internal static Sprite GreyOf(Sprite s) {
        if (s == null) return null;
        // A cached null marks a failed conversion, so the original picture is returned without
        // trying again.
        if (Grey.TryGetValue(s, out Sprite done)) return done != null ? done : s;
        Sprite made = null;
        RenderTexture lit = null;
        // The active render texture is put back in the finally block, whatever happens.
        RenderTexture was = RenderTexture.active;
        try {
            Texture src = s.texture;
            Rect r = s.textureRect;
            // The source texture may not be readable, so it is copied onto a
            // render texture first and the sprite's part is read back from there.
            lit = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, lit);
            RenderTexture.active = lit;
            Texture2D flat = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
            // Only the sprite's rectangle is read, so a sprite on a shared atlas gets just its own
            // pixels.
            flat.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);
            Color32[] px = flat.GetPixels32();
            for (int i = 0; i < px.Length; i++) {
                Color32 p = px[i];
                // The brightest channel becomes the grey, so dark outlines stay
                // dark and the bright parts stay bright.
                byte v = (byte)Mathf.Clamp(Mathf.Max(p.r, Mathf.Max(p.g, p.b)), 0, 255);
                // Alpha is kept, so the shape's edges stay as they were.
                px[i] = new Color32(v, v, v, p.a);
            }
            flat.SetPixels32(px);
            // The second argument drops the CPU copy of the pixels once uploaded, so the texture
            // cannot be read again.
            flat.Apply(false, true);
            // Never saved and never meant to: a quiet save must not reference it.
            flat.hideFlags = HideFlags.HideAndDontSave;
            made = Sprite.Create(flat, new Rect(0, 0, flat.width, flat.height), new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
            made.name = s.name + " (RavenWatch)";
            made.hideFlags = HideFlags.HideAndDontSave;
        } catch (System.Exception e) {
            Errands.Log("map mark picture: " + e.Message);
            made = null;
        } finally {
            RenderTexture.active = was;
            if (lit != null) RenderTexture.ReleaseTemporary(lit);
        }
        // Stored even when null, so a failing picture is tried only once.
        Grey[s] = made;
        return made != null ? made : s;
    }

    internal static readonly List<Minimap.PinData> Ours = new();
    internal static readonly List<Minimap.PinData> Trees = new();

    // Puts the pins' own colours back on their icons and names; pins that are
    // gone are dropped from the lists.
    internal static void Tint() {
        // Walked backwards so removing a null entry does not skip the next one.
        for (int i = Trees.Count - 1; i >= 0; i--) {
            Minimap.PinData p = Trees[i];
            if (p == null) { Trees.RemoveAt(i); continue; }
            if (p.m_iconElement != null && p.m_iconElement.color != RavenTree.PinColor) p.m_iconElement.color = RavenTree.PinColor;
            if (p.m_NamePinData != null && p.m_NamePinData.PinNameText != null && p.m_NamePinData.PinNameText.color != RavenTree.PinColor)
                p.m_NamePinData.PinNameText.color = RavenTree.PinColor;
        }
        for (int i = Ours.Count - 1; i >= 0; i--) {
            Minimap.PinData p = Ours[i];
            if (p == null) { Ours.RemoveAt(i); continue; }
            // Event-area pins are the zone rings and get the softer, translucent colour.
            Color want = p.m_type == Minimap.PinType.EventArea ? Ring : Mark;
            if (p.m_iconElement != null && p.m_iconElement.color != want) p.m_iconElement.color = want;
            if (p.m_NamePinData != null && p.m_NamePinData.PinNameText != null && p.m_NamePinData.PinNameText.color != want) p.m_NamePinData.PinNameText.color = want;
        }
    }

    // Test teleport to a zone: lands two metres above the ground or the water,
    // whichever is higher. The spot left behind is remembered for `raven back`.
    internal static void Teleport(Player p, Vector3 at) {
        if (p == null) return;
        // Remembered before moving, so `raven back` returns to the spot left, not the landing
        // point.
        Remember(p);
        if (RavenBook.IsOpen) RavenBook.Close();
        // Without a world generator the height given in `at` is used.
        float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(at.x, at.z) : at.y;
        // Over water the water level wins, so the player does not land on the sea floor.
        if (ZoneSystem.instance != null) ground = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel);
        p.TeleportTo(new Vector3(at.x, ground + 2f, at.z), p.transform.rotation, true);
        Errands.Log($"teleported to the zone at {Mathf.RoundToInt(at.x)} {Mathf.RoundToInt(at.z)} (test)");
    }

    private static void Remember(Player p) {
        Vector3 here = p.transform.position;
        // Invariant culture keeps the decimal point a dot, so `/` stays the only separator; e.g.
        // "12.5/30/-4.25".
        p.m_customData[BackKey] = Num(here.x) + "/" + Num(here.y) + "/" + Num(here.z);
    }

    private static string Num(float f) { return f.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }

    internal static string Back(Player p) {
        if (p == null || !p.m_customData.TryGetValue(BackKey, out string raw))
            return "Нема куди повертатися: ще не було тестового телепорту.";
        string[] bits = raw.Split('/');
        // Anything but three parts is reported as corrupt rather than used; unreadable numbers
        // become 0.
        if (bits.Length != 3) return "Місце повернення зіпсоване: " + raw;
        Vector3 there = new Vector3(
            Errands.F(bits[0], 0f), Errands.F(bits[1], 0f), Errands.F(bits[2], 0f));
        // The current spot is remembered before leaving, so a second `raven back` swaps between
        // the two places.
        Remember(p);
        if (RavenBook.IsOpen) RavenBook.Close();
        p.TeleportTo(there + Vector3.up * 0.5f, p.transform.rotation, true);
        Errands.Log($"teleported back to {raw} (test)");
        return $"Назад: {Mathf.RoundToInt(there.x)} {Mathf.RoundToInt(there.z)}. Ще раз raven back — знову туди, звідки щойно.";
    }

    internal static string Home(Player p) {
        if (p == null || Game.instance == null) return "Нема гравця.";
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        // Without a custom spawn point the player goes to the world's start point.
        bool slept = profile.HaveCustomSpawnPoint();
        Vector3 bed = slept ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();
        Remember(p);
        if (RavenBook.IsOpen) RavenBook.Close();
        p.TeleportTo(bed + Vector3.up * 0.5f, p.transform.rotation, true);
        Errands.Log("teleported home (" + (slept ? "bed" : "world start") + ") (test)");
        return $"{(slept ? "До ліжка" : "Ліжка нема — до початку світу")}: {Mathf.RoundToInt(bed.x)} {Mathf.RoundToInt(bed.z)}. raven back — назад.";
    }

    internal static void Show(Vector3 at) {
        if (Minimap.instance == null) return;
        if (RavenBook.IsOpen) RavenBook.Close();
        Minimap.instance.ShowPointOnMap(at);
    }
}

[HarmonyPatch(typeof(Minimap), "UpdatePins")]
internal static class ErrandMapTintPatch {
    // Runs after the game has coloured its pins and puts the colours of ours
    // back. The guard keeps the work off the frame when there is nothing to tint.
    private static void Postfix() {
        try {
            // Exceptions are swallowed so a bad pin cannot break the map's own update.
            if (ErrandMap.Ours.Count > 0 || ErrandMap.Trees.Count > 0) ErrandMap.Tint();
        } catch { }
    }
}
