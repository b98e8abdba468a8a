/*
 * Keeps each raven item's worn runes as one code string in the item's custom data, and announces
 * both ravens' codes on the player's network object under two keys. It also dresses a raven body
 * to match a code. Dressing recolours the body's own renderers with a look and attaches effects,
 * and a WearState component remembers what must be undone. The chat command edits one slot, then
 * publishes both codes and redresses the local shoulder model, in that order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex;

internal static class RavenWear {
  // Wear is one custom-data entry on the item; the two ravens' codes are announced on the player.
  internal const string ItemKey = "RavenWatch_wear";
  internal const string KeyH = "RavenWatch_WearH";
  internal const string KeyM = "RavenWatch_WearM";

  /// <summary>
  /// Yields an empty string, never null, when the item, its custom data or the entry is missing.
  /// </summary>
  internal static string Code(ItemDrop.ItemData item) {
    string code;
    return item?.m_customData != null && item.m_customData.TryGetValue(ItemKey, out code) ? code ?? "" : "";
  }

  internal static Wear Of(ItemDrop.ItemData item) { return Wear.Parse(Code(item)); }

  /// <summary>
  /// Read, change one slot, write back. A code with no slots left removes the entry instead of
  /// storing an empty value. A null item is ignored.
  /// </summary>
  internal static void Set(ItemDrop.ItemData item, WearKind k, string id) {
    if (item == null) return;
    var w = Of(item);
    w[k] = id;
    string c = w.Code();
    if (c.Length == 0) item.m_customData.Remove(ItemKey);
    else item.m_customData[ItemKey] = c;
  }

  /// <summary>
  /// Keeps the pair exclusive, then writes each key only when its stored string differs. Example:
  /// both ravens wear id "x" in slot 1, so munin's slot 1 is cleared and hugin keeps it. Empty
  /// slots never count as a clash.
  /// </summary>
  internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin) {
    var zdo = NetFlag.Zdo(p, true);
    if (zdo == null) return;
    RuneBook.KeepOwn(p, hugin);
    RuneBook.KeepOwn(p, munin);
    if (hugin != null && munin != null) {
      // At most one raven holds a given rune: munin drops what hugin already wears.
      var wh = Of(hugin);
      var wm = Of(munin);
      for (int k = 0; k < 3; k++) {
        if (wh.Ids[k].Length > 0 && wh.Ids[k] == wm.Ids[k]) Set(munin, (WearKind)k, "");
      }
    }
    string a = Code(hugin), b = Code(munin);
    if (zdo.GetString(KeyH, "") != a) zdo.Set(KeyH, a);
    if (zdo.GetString(KeyM, "") != b) zdo.Set(KeyM, b);
  }

  /// <summary>
  /// Without a network object it answers an empty code, the same as a raven with nothing on.
  /// </summary>
  internal static string OnPlayer(Player p, bool munin) {
    var zdo = NetFlag.Zdo(p, false);
    return zdo == null ? "" : zdo.GetString(munin ? KeyM : KeyH, "");
  }

  // The body follows the shoulder code.
  internal static void Dress(GameObject body, bool munin, string code) {
    // With no WearState and an empty code nothing is added. Redressing is skipped while code,
    // catalog Stamp and raven side all match the last dress, so a catalog change alone forces a
    // full redress. A fading body is left as it is.
    if (body == null) return;
    code = code ?? "";
    var st = body.GetComponent<WearState>();
    if (st == null) {
      if (code.Length == 0) return;
      st = body.AddComponent<WearState>();
    }
    int stamp = WearCatalog.Stamp;
    if (st.Code == code && st.Stamp == stamp && st.Munin == munin) return;
    if (Shadow.Fading(body)) return;
    long c0 = Slow.Start();
    try {
      // The old paint and effects come off before the new state is stored. Because the state is
      // recorded before painting, a throw leaves this code marked as dressed, and it is not
      // retried until the code or stamp changes.
      TakeOff(body, st);
      st.Code = code;
      st.Stamp = stamp;
      st.Munin = munin;
      var w = Wear.Parse(code);
      // The look first.
      var look = WearCatalog.Find(WearKind.Freya, w[WearKind.Freya]);
      if (look?.Look != null) Paint(body, st, look.Look, munin);
      // Only kinds 1 and 2 carry effects. The look was handled above.
      for (int k = 1; k <= 2; k++) {
        var wear = WearCatalog.Find((WearKind)k, w.Ids[k]);
        if (wear?.Fx == null) continue;
        var fx = FxLib.Put(body, wear.Fx, munin, body.layer);
        if (fx == null) continue;
        // Heimdall's effect shows only while flying.
        fx.OnlyFlying = wear.Kind == WearKind.Heimdall;
        fx.Worn = true;
        st.Fx.Add(fx);
      }
    } catch (Exception e) {
      if (Plugin.Instance != null) Plugin.Instance.LogError("Raven wear: " + e);
    }
    // Runs even after a caught exception, so eyes are refreshed and the timing is closed either
    // way.
    var eye = body.GetComponent<ShoulderLife>();
    if (eye != null) eye.EyesAgain();
    Slow.End(c0, "raven wear");
  }

  /// <summary>
  /// Particles and anything under an effect, outfit piece or carried object are excluded, so only
  /// the raven's own mesh is recoloured.
  /// </summary>
  private static bool Own(Renderer r) {
    return r != null && !(r is ParticleSystemRenderer)
        && r.GetComponentInParent<FxOn>() == null
        && r.GetComponentInParent<Outfits.Piece>() == null
        && r.GetComponentInParent<RavenFetch.Carried>() == null;
  }

  /// <summary>
  /// Only renderers with at least one body material are recorded. Rs and Orig are parallel arrays,
  /// and Orig holds the EyeGlow-unwrapped materials that TakeOff puts back.
  /// </summary>
  private static void Paint(GameObject body, WearState st, Look look, bool munin) {
    var paint = RavenLooks.Use(look, munin);
    if (paint == null) {
      if (Plugin.Instance != null) Plugin.Instance.Log("Raven wear: look " + look.Id + " not painted (" + RavenLooks.Problem + ")");
      return;
    }
    st.Paint = paint;
    var rs = new List<Renderer>();
    var orig = new List<Material[]>();
    foreach (var r in body.GetComponentsInChildren<Renderer>(true)) {
      if (!Own(r)) continue;
      var original = r.sharedMaterials;
      bool body_ = false;
      var saved = new Material[original.Length];
      for (int i = 0; i < original.Length; i++) {
        saved[i] = EyeGlow.Original(original[i]);
        body_ |= RavenLooks.IsBody(saved[i]);
      }
      if (!body_) continue;
      rs.Add(r);
      orig.Add(saved);
      r.sharedMaterials = RavenLooks.Dress(paint, saved);
    }
    st.Rs = rs.ToArray();
    st.Orig = orig.ToArray();
  }

  /// <summary>
  /// Restores materials by index, skipping renderers destroyed meanwhile, then releases the paint
  /// and switches every effect off.
  /// </summary>
  private static void TakeOff(GameObject body, WearState st) {
    if (st.Rs != null) {
      for (int i = 0; i < st.Rs.Length; i++) {
        if (st.Rs[i] != null) st.Rs[i].sharedMaterials = st.Orig[i];
      }
    }
    st.Rs = null;
    st.Orig = null;
    RavenLooks.Drop(st.Paint);
    st.Paint = null;
    foreach (var fx in st.Fx) if (fx != null) fx.Off();
    st.Fx.Clear();
  }

  // raven wear                          — what rides either raven
  // raven wear list                     — the catalog, by kind
  // raven wear [hugin|munin] f|b|h <id>|-
  internal static string Cmd(Player p, string[] a) {
    // One line per kind, listing its name, id letter, count and ids. The last newline is trimmed.
    if (a.Length > 1 && a[1].ToLowerInvariant() == "list") {
      var sb = new StringBuilder();
      for (int k = 0; k < 3; k++) {
        var all = WearCatalog.Of((WearKind)k);
        sb.Append(WearCatalog.KindNames[k]).Append(" (").Append(WearCatalog.KindIds[k])
          .Append(", ").Append(all.Count).Append("): ");
        for (int j = 0; j < all.Count; j++) {
          if (j > 0) sb.Append(", ");
          sb.Append(all[j].Id);
        }
        sb.Append('\n');
      }
      return sb.ToString().TrimEnd();
    }
    int i0 = 1;
    bool munin = false;
    // A first word starting with "m", or with "h" and longer than one letter, picks the raven. A
    // lone "h" stays the Heimdall kind letter, so "raven wear h x" sets Heimdall on hugin.
    if (a.Length > i0 && ((a[i0].ToLowerInvariant().StartsWith("h") && a[i0].Length > 1) || a[i0].ToLowerInvariant().StartsWith("m"))) {
      munin = a[i0].ToLowerInvariant().StartsWith("m");
      i0++;
    }
    // Needs both kind and id. "-" clears the slot, and an unknown id is refused before anything
    // changes.
    if (a.Length > i0 + 1 && WearCatalog.Kind(a[i0], out var rk)) {
      var raven = Trust.Worn(munin);
      if (raven == null) return Plugin.RavenName(munin) + " не на плечі.";
      string id = a[i0 + 1] == "-" ? "" : a[i0 + 1];
      if (id.Length > 0 && WearCatalog.Find(rk, id) == null)
        return "Нема «" + id + "» серед рун " + WearCatalog.KindNames[(int)rk] + " (raven wear list).";
      Set(raven, rk, id);
      RavenItem.Worn(p, out var h, out var m);
      Publish(p, h, m);
      Dress(Shoulder.LocalModel(munin), munin, Code(raven));
      return Plugin.RavenName(munin) + ": " + WearCatalog.KindNames[(int)rk] + " — " + (id.Length > 0 ? id : "зняв") + ".";
    }
    // Reached when neither the list nor a valid set form matched. It shows the status of both
    // ravens.
    var hugin = Trust.Worn(false);
    var mun = Trust.Worn(true);
    int nf = WearCatalog.Of(WearKind.Freya).Count, nb = WearCatalog.Of(WearKind.Baldr).Count, nh = WearCatalog.Of(WearKind.Heimdall).Count;
    return "Хугін: " + Say(hugin) + "\nМунін: " + Say(mun) + "\n"
         + "У каталозі: Фрея " + nf + ", Бальдр " + nb + ", Геймдаль " + nh + ".\n"
         + "raven wear list · raven wear [hugin|munin] f|b|h <id>|-";
  }

  /// <summary>
  /// An id no longer in the catalog is still shown, with a suffix marking it.
  /// </summary>
  private static string Say(ItemDrop.ItemData item) {
    if (item == null) return "не на плечі";
    var w = Of(item);
    if (w.Empty) return "нічого";
    var parts = new List<string>();
    for (int k = 0; k < 3; k++) {
      if (w.Ids[k].Length > 0)
        parts.Add(WearCatalog.KindNames[k] + " " + w.Ids[k] + (WearCatalog.Find((WearKind)k, w.Ids[k]) == null ? " (згасла)" : ""));
    }
    return string.Join(", ", parts.ToArray());
  }
}

// Per body state: the worn code, the painted renderers and the dressed effects.
internal sealed class WearState : MonoBehaviour {
  internal string Code = "";
  internal int Stamp = -1;
  internal bool Munin;
  internal Renderer[] Rs;
  internal Material[][] Orig;
  internal RavenLooks.Painted Paint;
  internal readonly List<FxOn> Fx = new List<FxOn>();
  /// <summary>
  /// Releases the paint and effects but does not put original materials back on the renderers.
  /// </summary>
  private void OnDestroy() {
    RavenLooks.Drop(Paint);
    Paint = null;
    foreach (var fx in Fx) if (fx != null) fx.Off();
    Fx.Clear();
  }
}
