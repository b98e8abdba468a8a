using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The soft motes about a worn raven: more of them the higher its trust, Hugin's pale gold,
    /// Munin's ember red; they die down while it goes hungry, and flare when it comes back from
    /// Odin (seen by players near). Dot is the round soft particle the mod's other effects use.
    /// </summary>
    internal static class RavenAura
    {
        const string Name = "RavenWatch_Aura";
        const string RpcBackH = "RavenWatch_AuraBackH", RpcBackM = "RavenWatch_AuraBackM";
        static Material _dot;
        static readonly Dictionary<GameObject, int> Levels = new Dictionary<GameObject, int>();

        static Color Ink(bool munin) => munin ? new Color(1f, 0.35f, 0.2f, 0.7f) : new Color(1f, 0.9f, 0.6f, 0.7f);

        /// <summary>A particle material with a round, soft-edged white dot.</summary>
        internal static Material Dot()
        {
            if (_dot != null) return _dot;
            const int n = 32;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = new Vector2(x + 0.5f - n / 2f, y + 0.5f - n / 2f).magnitude / (n / 2f);
                    px[y * n + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d));
                }
            tex.SetPixels(px);
            tex.Apply();
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            _dot = new Material(sh) { mainTexture = tex, name = "RavenWatch_Dot" };
            return _dot;
        }

        static ParticleSystem Motes(GameObject host, string name, bool munin)
        {
            var go = new GameObject(name);
            go.transform.SetParent(host.transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.startLifetime = 1.6f; main.startSpeed = 0.15f; main.startSize = 0.05f; main.startColor = Ink(munin);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.25f;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Dot();
            return ps;
        }

        /// <summary>Puts (or renews) the aura on a shoulder raven's model for its trust level.</summary>
        internal static void Attach(GameObject raven, bool munin, int level)
        {
            if (raven == null) return;
            Transform had = raven.transform.Find(Name);
            ParticleSystem ps = had != null ? had.GetComponent<ParticleSystem>() : Motes(raven, Name, munin);
            Levels[raven] = level;
            var em = ps.emission;
            em.rateOverTime = Mathf.Max(0, level - 1) * 1.5f;
            if (!ps.isPlaying) ps.Play();
        }

        /// <summary>Every tick: a hungry worn raven's aura goes out until it is fed.</summary>
        internal static void Hungry(Player p, bool munin, ItemDrop.ItemData item)
        {
            GameObject model = Shoulder.ModelOf(p, munin);
            Transform t = model != null ? model.transform.Find(Name) : null;
            if (t == null) return;
            Levels.TryGetValue(model, out int level);
            var em = t.GetComponent<ParticleSystem>().emission;
            em.rateOverTime = Satiety.Zone(item) <= 1 ? 0f : Mathf.Max(0, level - 1) * 1.5f;
        }

        internal static void Register()
        {
            RavenFx.Register(RpcBackH, pl => Flare(pl, false));
            RavenFx.Register(RpcBackM, pl => Flare(pl, true));
        }

        /// <summary>The raven is back from Odin: a flare of motes over the shoulder.</summary>
        internal static void BackFromOdin(Player p, bool munin)
        {
            if (p != null) RavenFx.Broadcast(munin ? RpcBackM : RpcBackH, p, pl => Flare(pl, munin));
        }

        static void Flare(Player p, bool munin)
        {
            GameObject model = Shoulder.ModelOf(p, munin);
            GameObject host = new GameObject("RavenWatch_AuraFlare");
            host.transform.position = model != null ? model.transform.position : p.transform.position + Vector3.up * 1.8f;
            ParticleSystem ps = Motes(host, "Motes", munin);
            var main = ps.main;
            main.startSpeed = 1.2f; main.startSize = 0.08f; main.loop = false;
            ps.Emit(40);
            Object.Destroy(host, 3f);
        }

        internal static void Reset() { Levels.Clear(); }
    }
}
