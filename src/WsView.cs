/*
 * Keeps one GameObject per part of a WsModel. A part is rebuilt only when its source changes, and
 * its colour or effect tint is reapplied only when its look key changes; parallel lists indexed by
 * part hold each object, its source and its last applied look keys. Make copies a catalog template
 * under a new holder, adds an effect child, puts every child on the view's layer and attaches
 * WsLook to all but seats. WsLook swaps materials per renderer and tints through property blocks,
 * while WsFx caches original light and particle colours, retints them toward a hue and scales
 * light range with the part's size. BoundsOf, BoundsAll and Pick read renderer bounds for framing
 * and ray picking.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeldaVex
{
  // One ghost built from a design. No physics anywhere in it.
  internal class WsView
  {
    private readonly Transform _root;

    private readonly int _layer;

    private readonly bool _seats;

    /// <summary>
    /// _parts, _srcs, _looks and _fxLooks line up by part index; _fxLooks is grown and trimmed on
    /// its own lines in Sync.
    /// </summary>
    private readonly List<GameObject> _parts = new();

        // what each slot shows, so it is only redone when it changes
    private readonly List<string> _srcs = new();

    private readonly List<string> _looks = new();

    private readonly List<string> _fxLooks = new();

    internal WsView(Transform root, int layer, bool seats)
    {
      _root = root;
      _layer = layer;
      _seats = seats;
    }

    internal int Count => _parts.Count;

    /// <summary>
    /// Returns null instead of throwing, so callers can pass the -1 that Pick returns for no hit.
    /// </summary>
    internal GameObject Part(int i) => i < 0 || i >= _parts.Count ? null : _parts[i];

    internal void Sync(WsModel m)
    {
      for (int i = 0; i < m.Parts.Count; i++)
      {
        WsPart p = m.Parts[i];
        if (i >= _parts.Count)
        {
          _parts.Add(null);
          _srcs.Add(null);
          _looks.Add("");
        }
        if (i >= _fxLooks.Count) _fxLooks.Add("");
        // A destroyed object compares equal to null in Unity, so it is rebuilt here too; both look
        // keys are reset so the new object gets coloured below.
        if (_parts[i] == null || _srcs[i] != p.Src)
        {
          Kill(i);
          _parts[i] = Make(p.Src);
          _srcs[i] = p.Src;
          _looks[i] = "";
          _fxLooks[i] = "";
        }
        Transform tr = _parts[i].transform;
        tr.localPosition = p.Pos;
        tr.localRotation = Quaternion.Euler(p.Rot);
        tr.localScale = p.Scale;
        string look = p.LookKey();
        // Seats get no WsLook in Make, so their look is never applied.
        if (p.Src != "@seat" && look != _looks[i])
        {
          WsLook l = _parts[i].GetComponent<WsLook>();
          if (l != null) l.Apply(p);
          _looks[i] = look;
        }
        Transform fx = _parts[i].transform.Find("fx");
        bool mark = WsCatalog.FxOnly(p.Src);
        // Parts with a mesh show or hide the effect child from p.Fx; effect-only parts keep it as
        // their only visible content and are recoloured instead.
        if (fx != null && !mark && fx.gameObject.activeSelf != p.Fx) fx.gameObject.SetActive(p.Fx);
        if (fx != null && mark && look != _fxLooks[i])
        {
          WsFx f = fx.GetComponent<WsFx>();
          if (f != null) f.Recolor(p.Tinted, p.Tint);
          _fxLooks[i] = look;
        }
        // Seat parts stay hidden unless the view was built with seats.
        _parts[i].SetActive(_seats || p.Src != "@seat");
      }
      // Walks backward so RemoveAt never shifts an index still to visit; with 5 objects and 3
      // model parts, indices 4 then 3 are removed.
      for (int i = _parts.Count - 1; i >= m.Parts.Count; i--)
      {
        Kill(i);
        _parts.RemoveAt(i);
        _srcs.RemoveAt(i);
        _looks.RemoveAt(i);
      }
      while (_fxLooks.Count > _parts.Count) _fxLooks.RemoveAt(_fxLooks.Count - 1);
    }

    private GameObject Make(string src)
    {
      GameObject go = new("part " + src);
      go.transform.SetParent(_root, false);
      GameObject t = WsCatalog.Template(src);
      if (t != null)
      {
        // worldPositionStays false keeps the template's local pose under the holder; hideFlags and
        // active state are reset so the copy shows even if the template was hidden or inactive.
        GameObject look = Object.Instantiate(t, go.transform, false);
        look.name = "look";
        look.hideFlags = HideFlags.None;
        look.SetActive(true);
        GameObject fx = WsCatalog.AddFx(go.transform, src);
        // Effects on mesh parts start off; Sync turns them on from p.Fx.
        if (fx != null && !WsCatalog.FxOnly(src)) fx.SetActive(false);
        if (fx != null && WsCatalog.FxOnly(src)) FxMark(fx.transform);
      }
      // Runs after the template and effect are attached, and includes inactive children, so every
      // child lands on the view's layer.
      foreach (Transform tr in go.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = _layer;
      // WsLook.Init captures renderers now, so anything added to the part later is not recoloured.
      if (src != "@seat") go.AddComponent<WsLook>().Init();
      return go;
    }

    // A small visible marker for effects that have no mesh of their own.
    private static void FxMark(Transform fx)
    {
      GameObject q = GameObject.CreatePrimitive(PrimitiveType.Sphere);
      // Removed immediately so the ghost carries no collider.
      Object.DestroyImmediate(q.GetComponent<Collider>());
      q.name = "mark";
      q.transform.SetParent(fx, false);
      q.transform.localScale = Vector3.one * 0.04f;
      MeshRenderer r = q.GetComponent<MeshRenderer>();
      r.sharedMaterial = WsCatalog.Mark;
      r.shadowCastingMode = ShadowCastingMode.Off;
      MaterialPropertyBlock b = new();
      // The colour goes in a property block so the shared Mark material is not copied.
      b.SetColor("_Color", new Color(0.4f, 0.85f, 1f, 1f));
      r.SetPropertyBlock(b);
    }

    private void Kill(int i)
    {
      // Destroy takes effect at the end of the frame; the slot is nulled at once so Sync rebuilds
      // it.
      if (_parts[i] != null) Object.Destroy(_parts[i]);
      _parts[i] = null;
    }

    internal void Clear()
    {
      for (int i = 0; i < _parts.Count; i++) Kill(i);
      _parts.Clear();
      _srcs.Clear();
      _looks.Clear();
      _fxLooks.Clear();
    }

    /// <summary>
    /// Union of the part's active renderer bounds, skipping particle renderers; null when the part
    /// is missing or has none.
    /// </summary>
    internal Bounds? BoundsOf(int i)
    {
      GameObject go = Part(i);
      if (go == null) return null;
      Bounds? b = null;
      foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
      {
        if (r is ParticleSystemRenderer) continue;
        if (b == null) b = r.bounds;
        else
        {
          Bounds x = b.Value;
          x.Encapsulate(r.bounds);
          b = x;
        }
      }
      return b;
    }

    /// <summary>
    /// Parts without bounds are skipped; null when no part has any.
    /// </summary>
    internal Bounds? BoundsAll()
    {
      Bounds? b = null;
      for (int i = 0; i < _parts.Count; i++)
      {
        Bounds? p = BoundsOf(i);
        if (p == null) continue;
        if (b == null) b = p;
        else
        {
          Bounds x = b.Value;
          x.Encapsulate(p.Value);
          b = x;
        }
      }
      return b;
    }

    /// <summary>
    /// Tests world-space bounding boxes, not meshes, skipping inactive parts such as hidden seats;
    /// unlike BoundsOf it also counts particle renderers. Returns -1 when nothing is hit.
    /// </summary>
    internal int Pick(Ray ray)
    {
      int best = -1;
      float dist = float.MaxValue;
      for (int i = 0; i < _parts.Count; i++)
      {
        GameObject go = _parts[i];
        if (go == null || !go.activeSelf) continue;
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
        {
          // Strict less-than keeps the earlier part on an exact tie.
          if (!r.bounds.IntersectRay(ray, out float t) || t >= dist) continue;
          dist = t;
          best = i;
        }
      }
      return best;
    }
  }

  // One gimmick effect, as configured from the palette. Children only, so it goes away with the part. Scales its lights with the part's size.
  internal class WsFx : MonoBehaviour
  {
    private Light[] _l;

    private float[] _range;

    private Color[] _lightColor;

    private ParticleSystem[] _ps;

    private ParticleSystem.MinMaxGradient[] _start;

    private ParticleSystem.MinMaxGradient[] _life;

    /// <summary>
    /// True when t or any ancestor below top carries WsFx; top itself is not checked.
    /// </summary>
    internal static bool In(Transform t, Transform top)
    {
      for (Transform x = t; x != null && x != top; x = x.parent) if (x.GetComponent<WsFx>() != null) return true;
      return false;
    }

    /// <summary>
    /// Runs once, since _l is set afterwards; it records colours and ranges before any recolour so
    /// untinting and scaling start from the originals.
    /// </summary>
    private void Init()
    {
      if (_l != null) return;
      _l = GetComponentsInChildren<Light>(true);
      _range = new float[_l.Length];
      _lightColor = new Color[_l.Length];
      for (int i = 0; i < _l.Length; i++)
      {
        _range[i] = _l[i].range;
        _lightColor[i] = _l[i].color;
      }
      _ps = GetComponentsInChildren<ParticleSystem>(true);
      _start = new ParticleSystem.MinMaxGradient[_ps.Length];
      _life = new ParticleSystem.MinMaxGradient[_ps.Length];
      for (int i = 0; i < _ps.Length; i++)
      {
        _start[i] = _ps[i].main.startColor;
        _life[i] = _ps[i].colorOverLifetime.color;
      }
    }

    // Particle colours keep their own brightness and take the tint's hue.
    internal void Recolor(bool tinted, Color tint)
    {
      Init();
      for (int i = 0; i < _l.Length; i++) if (_l[i] != null) _l[i].color = tinted ? tint : _lightColor[i];
      for (int i = 0; i < _ps.Length; i++)
      {
        if (_ps[i] == null) continue;
        var m = _ps[i].main;
        m.startColor = tinted ? Tone(_start[i], tint) : _start[i];
        var col = _ps[i].colorOverLifetime;
        if (col.enabled) col.color = tinted ? Tone(_life[i], tint) : _life[i];
      }
    }

    /// <summary>
    /// Keeps the brightest channel as brightness: c=(0.2,0.6,0.4,0.5) with t=(1,0,0) gives
    /// (0.6,0,0,0.5).
    /// </summary>
    private static Color Tone(Color c, Color t)
    {
      float l = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
      return new Color(t.r * l, t.g * l, t.b * l, c.a);
    }

    /// <summary>
    /// Builds a new Gradient from toned colour keys and the original alpha keys and mode.
    /// </summary>
    private static Gradient Tone(Gradient g, Color t)
    {
      if (g == null) return null;
      GradientColorKey[] ck = g.colorKeys;
      for (int i = 0; i < ck.Length; i++) ck[i].color = Tone(ck[i].color, t);
      Gradient o = new()
      {
        mode = g.mode,
      };
      o.SetKeys(ck, g.alphaKeys);
      return o;
    }

    private static ParticleSystem.MinMaxGradient Tone(ParticleSystem.MinMaxGradient g, Color t)
    {
      switch (g.mode)
      {
        case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Tone(g.color, t));
        case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Tone(g.colorMin, t), Tone(g.colorMax, t));
        case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Tone(g.gradientMin, t), Tone(g.gradientMax, t));
        // Covers the Gradient and RandomColor modes; the mode is copied back so RandomColor is
        // kept.
        default: return new ParticleSystem.MinMaxGradient(Tone(g.gradient, t)) { mode = g.mode };
      }
    }

    /// <summary>
    /// Starts at -1 so the first LateUpdate always writes ranges.
    /// </summary>
    private float _k = -1;

    private void LateUpdate()
    {
      Init();
      Vector3 s = transform.lossyScale;
      // Average absolute scale: (2,1,-3) gives k=2, so a light of range 5 becomes 10; changes
      // under 0.001 are skipped.
      float k = (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f;
      if (Mathf.Abs(k - _k) < 0.001f) return;
      _k = k;
      for (int i = 0; i < _l.Length; i++)
        if (_l[i] != null) _l[i].range = _range[i] * k;
    }
  }

  // Recolours a part without touching its material on disk.
  internal class WsLook : MonoBehaviour
  {
    private Renderer[] _r;

    /// <summary>
    /// Apply always starts from these captured materials, so repeated applies never stack overrides
    /// or glow.
    /// </summary>
    private Material[][] _orig;

    // Materials copied here for glow; freed whenever the look is redone.
    private readonly List<Material> _own = new();

    internal void Init()
    {
      List<Renderer> rs = new();
      foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) if (!WsFx.In(r.transform, transform)) rs.Add(r);
      _r = rs.ToArray();
      _orig = new Material[_r.Length][];
      for (int i = 0; i < _r.Length; i++) _orig[i] = _r[i].sharedMaterials;
    }

    internal void Apply(WsPart p)
    {
      Free();
      // A found material replaces every slot; otherwise the originals stay.
      Material og = WsCatalog.MaterialOf(p.Mat);
      for (int i = 0; i < _r.Length; i++)
      {
        if (_r[i] == null) continue;
        Material[] mm = (Material[])_orig[i].Clone();
        for (int j = 0; j < mm.Length; j++)
        {
          if (og != null) mm[j] = og;
          // Glow is added after the override, so it brightens the material that will actually
          // draw.
          if (p.Glow && mm[j] != null) mm[j] = Glowing(mm[j], p.GlowColor * p.GlowPower);
        }
        _r[i].sharedMaterials = mm;
        if (!p.Tinted)
        {
          // Clearing the block drops an earlier tint.
          _r[i].SetPropertyBlock(null);
          continue;
        }
        MaterialPropertyBlock b = new();
        b.SetColor("_Color", p.Tint);
        _r[i].SetPropertyBlock(b);
      }
    }

    // Dressed before the tint so the colour multiplies what actually draws.
    private Material Glowing(Material from, Color c)
    {
      // A copy, so the shared material is untouched; it is kept out of the saved scene and tracked
      // in _own for destruction.
      Material m = new(from);
      m.hideFlags = HideFlags.HideAndDontSave;
      m.EnableKeyword("_EMISSION");
      m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
      bool hit = false;
      foreach (string p in new[] { "_EmissionColor", "_EmissiveColor" })
        if (m.HasProperty(p))
        {
          m.SetColor(p, c);
          hit = true;
        }
      // A white map is filled in only when the emission map slot is empty.
      if (m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") == null) m.SetTexture("_EmissionMap", Texture2D.whiteTexture);
      // _toldNoGlow is static, so the warning is logged once across all parts.
      if (!hit && !_toldNoGlow)
      {
        _toldNoGlow = true;
        WsFiles.Log("glow: shader " + from.shader.name + " has no emission colour");
      }
      _own.Add(m);
      return m;
    }

    private void Free()
    {
      foreach (Material m in _own) if (m != null) Destroy(m);
      _own.Clear();
    }

    /// <summary>
    /// Frees the copied materials so they do not outlive the part.
    /// </summary>
    private void OnDestroy() => Free();

    private static bool _toldNoGlow;
  }
}
