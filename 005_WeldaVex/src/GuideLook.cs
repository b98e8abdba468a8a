using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex {
  // While a raven speaks a guide line, it is tinted crimson and bears the guide's
  // name. The original materials and name come back when the line ends. Every
  // renderer is tinted, not just the body: head, beak, feet and tail are separate
  // meshes with their own materials.
  internal static class GuideLook {
    internal static Color Crimson = new Color(0.85f, 0.06f, 0.10f);

    private class Saved {
      public string Name;
      public Renderer[] Renderers;
      public Material[][] Mats;
    }

    // Material -> crimson copy, made once, so the shared original is never written to.
    private static readonly Dictionary<Material, Material> Made = new Dictionary<Material, Material>();
    private static readonly Dictionary<Raven, Saved> Worn = new Dictionary<Raven, Saved>();

    // The look follows the raven's current line: tinted while it is a guide line.
    internal static void Update(Raven r) {
      // Runs each update; only a change of state between guide and not-guide does any work.
      var text = Plugin.CurrentText(r);
      bool guide = text != null && Guide.IsGuide(text.m_key);
      Saved saved;
      bool worn = Worn.TryGetValue(r, out saved);
      // Put only once per line; a worn entry means the look is already on.
      if (guide && !worn) Put(r);
      else if (!guide && worn) Take(r, saved);
    }

    private static void Put(Raven r) {
      // Includes inactive children so meshes hidden right now are also restored later.
      var s = new Saved { Name = r.m_name, Renderers = r.GetComponentsInChildren<Renderer>(true) };
      s.Mats = new Material[s.Renderers.Length][];
      for (int i = 0; i < s.Renderers.Length; i++) {
        var orig = s.Renderers[i].sharedMaterials;
        // Originals are kept as sharedMaterials so Take puts back the very same objects.
        s.Mats[i] = orig;
        var tinted = new Material[orig.Length];
        for (int k = 0; k < orig.Length; k++) tinted[k] = Tint(orig[k]);
        s.Renderers[i].sharedMaterials = tinted;
      }
      // The raven's real name is saved in Saved before this overwrite.
      r.m_name = Guide.Name;
      Worn[r] = s;
    }

    private static void Take(Raven r, Saved s) {
      for (int i = 0; i < s.Renderers.Length; i++)
        if (s.Renderers[i] != null) s.Renderers[i].sharedMaterials = s.Mats[i];
      r.m_name = s.Name;
      Worn.Remove(r);
    }

    // A raven gone before his line ended must not leave a dict entry behind.
    internal static void Forget(Raven r) { Worn.Remove(r); }

    // Blends the base color toward crimson and recolors existing emission at its own
    // strength, so a material that glowed stays lit and one that didn't stays dark.
    private static Material Tint(Material m) {
      if (m == null) return null;
      Material t;
      // The cached copy is reused unless Unity has destroyed it, in which case a new one is made.
      if (Made.TryGetValue(m, out t) && t != null) return t;
      t = new Material(m);
      t.name = m.name + " (guide)";
      // Kept for reuse, never saved and hidden from the hierarchy.
      t.hideFlags = HideFlags.HideAndDontSave;

      if (t.HasProperty("_Color")) {
        // 0.55 pulls the base color a little over half way to crimson; alpha is kept so
        // transparency does not change.
        Color c = m.color, target = Color.Lerp(c, Crimson, 0.55f);
        target.a = c.a;
        t.color = target;
      }
      if (t.HasProperty("_EmissionColor")) {
        Color e = m.GetColor("_EmissionColor");
        // The brightest channel measures how strongly the material glowed.
        float lit = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
        // Below 0.01 counts as unlit and stays dark; otherwise glow is crimson at 1.3 times that
        // strength.
        if (lit > 0.01f) t.SetColor("_EmissionColor", Crimson * lit * 1.3f);
      }
      Made[m] = t;
      return t;
    }
  }
}
