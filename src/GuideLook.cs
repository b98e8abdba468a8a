/*
 * Dresses a raven in the guide look while its current text has a guide key, and undresses it when
 * that stops. Update compares the current text with the Worn table and calls Put or Take. Put
 * saves the renderers, their materials and the name. It swaps each material for a painted copy or
 * a crimson Tint copy, hangs extra things and effects, and renames the bird. Take reverses all of
 * this. A stale RavenLooks.Version makes Update redress the raven in the same call. Undress
 * restores copies of a dressed bird, and Forget releases the paint of a dropped raven.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // The guide raven wears the guide look (or a crimson tint) over its existing model
    // while its current text is a guide's. Textures are refcounted through RavenLooks.
    internal static class GuideLook
    {
        class Saved
        {
            public string Name;
            public Renderer[] Renderers;
            public Material[][] Mats;
            public int Version;                     // RavenLooks.Version when this was dressed
            public RavenLooks.Painted Paint;        // refcounted texture copy
        }

        /// <summary>
        /// One entry per dressed raven; an entry means its materials are currently swapped. Put
        /// adds it, and Take or Forget removes it.
        /// </summary>
        static readonly Dictionary<Raven, Saved> Worn = new Dictionary<Raven, Saved>();

        internal static void Update(Raven r)
        {
            Raven.RavenText at = Plugin.CurrentText(r);
            bool guide = at != null && Guide.IsGuide(at.m_key);
            Saved saved;
            bool have = Worn.TryGetValue(r, out saved);

            // /look repaint: another look coming means taking this one off first.
            if (guide && have && saved.Version != RavenLooks.Version)
            {
                // Take restores the raven and drops its paint. Clearing have then lets the Put
                // below dress it again with the new version in this same call.
                Take(r, saved);
                have = false;
            }
            if (guide && !have) Put(r);
            else if (!guide && have) Take(r, saved);
        }

        static void Put(Raven r)
        {
            // Children are gathered with includeInactive true, so hidden parts are swapped and
            // later restored too. The name is saved before Put overwrites it.
            Saved s = new Saved
            {
                Name = r.m_name,
                Renderers = r.GetComponentsInChildren<Renderer>(true),
                Version = RavenLooks.Version
            };
            s.Mats = new Material[s.Renderers.Length][];
            Look look = null;
            // A failing look is only logged, which leaves Paint null so every material falls back
            // to the crimson Tint.
            try
            {
                look = RavenLooks.ForGuide(); // version read before the decode
                if (look != null) s.Paint = RavenLooks.Use(look, r.m_isMunin);
            }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.LogError("Guide look: " + e.Message); }
            for (int i = 0; i < s.Renderers.Length; i++)
            {
                Material[] orig = s.Renderers[i].sharedMaterials;
                s.Mats[i] = orig;
                Material[] paint = null;
                // Particle renderers never get paint, only the tint.
                if (s.Paint != null && !(s.Renderers[i] is ParticleSystemRenderer))
                    paint = RavenLooks.Dress(s.Paint, orig);
                Material[] dyed = new Material[orig.Length];
                for (int j = 0; j < orig.Length; j++)
                    dyed[j] = paint != null && RavenLooks.IsBody(orig[j]) ? paint[j] : Tint(orig[j]);
                s.Renderers[i].sharedMaterials = dyed;
            }
            if (look != null && (look.Things.Count > 0 || look.Fx.Count > 0))
            {
                // Things and effects get the layer of m_visual, or -1 when the raven has no
                // visual.
                int layer = r.m_visual != null ? r.m_visual.layer : -1;
                try
                {
                    LookThings.Hang(r.gameObject, look, r.m_isMunin, layer);
                    FxLib.Hang(r.gameObject, look.Fx, r.m_isMunin, layer);
                }
                catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.LogError("Guide look things: " + e); }
            }
            r.m_name = Lang.W("Провідник");
            Worn[r] = s;
        }

        static void Take(Raven r, Saved s)
        {
            // Hung things and effects come off first. Renderers destroyed since dressing are
            // skipped, and the rest get their saved arrays back.
            LookThings.Unhang(r.gameObject);
            FxLib.Unhang(r.gameObject);
            for (int i = 0; i < s.Renderers.Length; i++)
                if (s.Renderers[i] != null) s.Renderers[i].sharedMaterials = s.Mats[i];
            RavenLooks.Drop(s.Paint); // refcounted
            r.m_name = s.Name;
            Worn.Remove(r);
        }

        // A copy of a dressed bird gets the original materials back; renderers
        // without saved materials are removed from the copy.
        internal static void Undress(Raven r, GameObject copy)
        {
            Saved s;
            // Does nothing unless this raven is dressed and has a visual.
            if (r == null || copy == null || r.m_visual == null || !Worn.TryGetValue(r, out s)) return;
            Dictionary<Renderer, Material[]> orig = new Dictionary<Renderer, Material[]>();
            for (int i = 0; i < s.Renderers.Length; i++)
                if (s.Renderers[i] != null) orig[s.Renderers[i]] = s.Mats[i];
            // Copy renderers are paired with m_visual renderers by position, so the copy must keep
            // the same hierarchy order.
            Renderer[] ts = r.m_visual.GetComponentsInChildren<Renderer>(true);
            Renderer[] cs = copy.GetComponentsInChildren<Renderer>(true);
            if (ts.Length != cs.Length) return; // shape changed under us; safer to miss
            for (int i = 0; i < ts.Length; i++)
            {
                Material[] m;
                // A renderer that is not in the saved set appeared after dressing. Its object is
                // destroyed in the copy.
                if (orig.TryGetValue(ts[i], out m)) cs[i].sharedMaterials = m;
                else Object.Destroy(cs[i].gameObject); // added by the look
            }
        }

        // Removed / destroyed: release the guide look's paint.
        internal static void Forget(Raven r)
        {
            Saved s;
            // Drops the paint without restoring materials or the name.
            if (Worn.TryGetValue(r, out s)) RavenLooks.Drop(s.Paint);
            Worn.Remove(r);
        }

        internal static Color Crimson = new Color(0.85f, 0.06f, 0.1f);

        /// <summary>
        /// Maps each original material to its crimson copy for reuse. A copy that Unity has
        /// destroyed compares as null and is rebuilt.
        /// </summary>
        static readonly Dictionary<Material, Material> Made = new Dictionary<Material, Material>();

        // Copy with the Crimson carried in - emission at Crimson brightness (dark boots stay dark)
        static Material Tint(Material m)
        {
            if (m == null) return null;
            Material t;
            if (Made.TryGetValue(m, out t) && t != null) return t;
            t = new Material(m);
            t.name = m.name + " (guide)";
            t.hideFlags = HideFlags.HideAndDontSave;
            // blend the base color toward Crimson
            if (t.HasProperty("_Color"))
            {
                Color c = m.color;
                // White (1,1,1) becomes about (0.918, 0.483, 0.505); the original alpha is kept.
                Color k = Color.Lerp(c, Crimson, 0.55f);
                k.a = c.a;
                t.color = k;
            }
            if (t.HasProperty("_EmissionColor"))
            {
                Color e = m.GetColor("_EmissionColor");
                float br = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
                // Brightness is the largest channel: emission (0.2, 0.5, 0.1) gives br 0.5 and
                // becomes Crimson × 0.65. Emission at 0.01 or below keeps the copied original, so
                // dark parts stay dark.
                if (br > 0.01f) t.SetColor("_EmissionColor", Crimson * br * 1.3f);
            }
            Made[m] = t;
            return t;
        }
    }
}
