/*
 * Dresses a raven in a crimson guide look while its current text belongs to the guide, and
 * undresses it afterward. Update compares that state with the Worn map and calls Put or Take. Put
 * saves each renderer's shared materials, the raven's name and the guide paint. It then applies
 * painted body materials or tinted copies, hangs extra things and effects, and renames the raven;
 * Take restores all of this. Tinted copies are cached in Made per source material and shared by
 * every raven.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>Кривавий вигляд ворона, коли він прилітає як Провідник.</summary>
    internal static class GuideLook
    {
        internal static Color Crimson = new Color(0.85f, 0.06f, 0.1f);
        /// <summary>
        /// Maps each original material to its tinted copy; nothing here ever removes an entry.
        /// </summary>
        private static readonly Dictionary<Material, Material> Made = new Dictionary<Material, Material>();
        /// <summary>
        /// Holds the ravens that are currently dressed, keyed by raven, with what is needed to
        /// undress them.
        /// </summary>
        private static readonly Dictionary<Raven, Saved> Worn = new Dictionary<Raven, Saved>();

        /// <summary>Вбирає ворона, поки він говорить від імені Провідника, і знімає вбрання потім.</summary>
        internal static void Update(Raven r)
        {
            Raven.RavenText text = Plugin.CurrentText(r);
            bool guide = text != null && Guide.IsGuide(text.m_key);
            Saved saved;
            bool look = Worn.TryGetValue(r, out saved);
            // If RavenLooks.Version has changed since the raven was dressed, it is undressed and
            // then re-dressed in this same call.
            if (guide && look && saved.Version != RavenLooks.Version) { Take(r, saved); look = false; }
            if (guide && !look) { Put(r); return; }
            if (!guide && look) Take(r, saved);
        }

        private sealed class Saved
        {
            public string Name;
            public Renderer[] Renderers;
            public Material[][] Mats;
            public int Version;
            public RavenLooks.Painted Paint;
        }

        private static void Put(Raven r)
        {
            var s = new Saved { Name = r.m_name, Renderers = r.GetComponentsInChildren<Renderer>(true), Version = RavenLooks.Version };
            s.Mats = new Material[s.Renderers.Length][];
            Look look = null;
            // If building the guide look fails, the error is logged and the raven gets the crimson
            // tint only.
            try { look = RavenLooks.ForGuide(); if (look != null) s.Paint = RavenLooks.Use(look, r.m_isMunin); }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.LogError("Guide look: " + ex.Message); }
            for (int i = 0; i < s.Renderers.Length; i++)
            {
                Material[] orig = s.Renderers[i].sharedMaterials;
                s.Mats[i] = orig;
                Material[] dressed = null;
                // Particle renderers never receive paint, only the tint.
                if (s.Paint != null && !(s.Renderers[i] is ParticleSystemRenderer)) dressed = RavenLooks.Dress(s.Paint, orig);
                var mine = new Material[orig.Length];
                // Body materials take the painted version when one exists; every other material
                // gets the tint.
                for (int j = 0; j < orig.Length; j++) mine[j] = dressed != null && RavenLooks.IsBody(orig[j]) ? dressed[j] : Tint(orig[j]);
                s.Renderers[i].sharedMaterials = mine;
            }
            if (look != null && (look.Things.Count > 0 || look.Fx.Count > 0))
            {
                // Uses the visual's layer, or -1 when there is no visual.
                int layer = r.m_visual != null ? r.m_visual.layer : -1;
                try { LookThings.Hang(r.gameObject, look, r.m_isMunin, layer); FxLib.Hang(r.gameObject, look.Fx, r.m_isMunin, layer); }
                catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.LogError("Guide look things: " + ex); }
            }
            r.m_name = Lang.W(Guide.Name);
            Worn[r] = s;
        }

        private static void Take(Raven r, Saved s)
        {
            LookThings.Unhang(r.gameObject);
            FxLib.Unhang(r.gameObject);
            for (int i = 0; i < s.Renderers.Length; i++)
                if (s.Renderers[i] != null) s.Renderers[i].sharedMaterials = s.Mats[i];
            RavenLooks.Drop(s.Paint);
            r.m_name = s.Name;
            Worn.Remove(r);
        }

        /// <summary>
        /// Drops the paint and the map entry without restoring materials, for a raven whose look no
        /// longer needs undoing.
        /// </summary>
        internal static void Forget(Raven r)
        {
            Saved s;
            if (Worn.TryGetValue(r, out s)) RavenLooks.Drop(s.Paint);
            Worn.Remove(r);
        }

        private static Material Tint(Material m)
        {
            if (m == null) return null;
            Material shared;
            if (Made.TryGetValue(m, out shared) && shared != null) return shared;
            shared = new Material(m);
            shared.name = m.name + " (guide)";
            shared.hideFlags = HideFlags.HideAndDontSave;
            if (shared.HasProperty("_Color"))
            {
                Color c = m.color;
                // The colour moves 55% toward crimson and keeps its alpha. White becomes about
                // (0.918, 0.483, 0.505).
                Color t = Color.Lerp(c, Crimson, 0.55f);
                t.a = c.a;
                shared.color = t;
            }
            if (shared.HasProperty("_EmissionColor"))
            {
                Color e = m.GetColor("_EmissionColor");
                // Emission brightness is taken as the strongest channel; below 0.01 it is left
                // unchanged. A brightness of 0.5 gives crimson scaled by 0.65, about (0.55, 0.04,
                // 0.07).
                float i = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
                if (i > 0.01f) shared.SetColor("_EmissionColor", Crimson * i * 1.3f);
            }
            Made[m] = shared;
            return shared;
        }
    }
}
