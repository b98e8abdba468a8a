using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Lets an npc leave without walking off. Its materials are swapped for flat-coloured
    /// copies that fade out, or back in, according to a fact on its ZDO, so every client
    /// fades it in its own time. An Echo also trails smoke.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    sealed class NpcFade : MonoBehaviour
    {
        /// <summary>
        /// Key of the fade fact on the ZDO; a stable hash so every client reads the same key.
        /// </summary>
        internal static readonly int KFade = "RavenWatch_echoFade".GetStableHashCode();
        /// <summary>The gone keep something of itself: pale, whatever colour it stood in.</summary>
        static readonly Color Pale = new Color(0.70f, 0.80f, 0.95f, 1f);
        /// <summary>
        /// Npcs already given the component, so Keep adds at most one per npc; OnDestroy takes them
        /// out again.
        /// </summary>
        static readonly HashSet<NpcActor> Given = new HashSet<NpcActor>();
        static Shader _shader;
        readonly Dictionary<Material, Material> _made = new Dictionary<Material, Material>();
        // Our material -> the colour it stands for; the fading tint is multiplied onto it.
        readonly Dictionary<Material, Color> _mine = new Dictionary<Material, Color>();
        /// <summary>
        /// Below zero means no alpha applied yet, so the next LateUpdate always writes the tint;
        /// Look sets it back to -1 after making a material so the new one is tinted too.
        /// </summary>
        float _alpha = -1f;
        /// <summary>
        /// The fact value whose sound was last considered; a new value, even the same fade written
        /// again, counts as a new fade.
        /// </summary>
        string _heard = "";
        ParticleSystem _smoke;
        static MaterialPropertyBlock _block;
        // What we left on each renderer: anything that sets its own materials after us gets put back.
        readonly HashSet<Renderer> _told = new HashSet<Renderer>();
        readonly Dictionary<Renderer, Material[]> _ours = new Dictionary<Renderer, Material[]>();
        // Our white-vertex copies of meshes; the asset's own mesh is never touched.
        readonly HashSet<Mesh> _white = new HashSet<Mesh>();
        private NpcActor _a;
        private float _nextLook;
        private bool _gone;

        internal static float SmokeRate = 7f;
        internal static float EchoHair = 0.32f;
        internal static float EchoBody = 0.6f;

        /// <summary>Gives an npc the fade: an Echo always, anyone else once a fade is set on it.</summary>
        internal static void Keep(NpcActor a)
        {
            // Null or already given: nothing to add.
            if (a == null || a.Def == null || Given.Contains(a)) return;
            if (a.Def.Echo <= 0f)
            {
                // Others only once there is a fade, and not checked every frame.
                if (Time.frameCount % 15 != 0 || Fading(a.Zdo).Length == 0) return;
            }
            // The component's own _a is set straight after AddComponent; until then LateUpdate has
            // not run, so it never sees a null _a from this path.
            a.gameObject.AddComponent<NpcFade>()._a = a;
            Given.Add(a);
        }

        /// <summary>
        /// No ZDO reads as no fade, the same as an empty fact.
        /// </summary>
        static string Fading(ZDO z) => z == null ? "" : z.GetString(KFade, "");

        internal static void Out(NpcActor a, float seconds, string sound)
        {
            // The fade goes through the npc's act, so it is carried out wherever acts run; "-"
            // stands for no sound so the words stay space-separated. For example 2.5 seconds and
            // no sound give "fade 2.5 -".
            if (a != null) a.Act("fade " + Mathf.Max(0.1f, seconds).ToString("0.##", CultureInfo.InvariantCulture) + " " + (string.IsNullOrEmpty(sound) ? "-" : sound));
        }

        /// <summary>
        /// The act: leaves the fade on the ZDO as "&lt;start&gt; &lt;seconds&gt; &lt;sound&gt;",
        /// which every client then reads for itself.
        /// </summary>
        internal static void Act(NpcActor a, string[] w)
        {
            ZDO z = a != null ? a.Zdo : null;
            // A fade already in its way is not given again: the same
            // order twice would restart the count without anything seeing why.
            if (z == null || ZNet.instance == null || Fading(z).Length > 0 && !Coming(Fading(z))) return;
            // Without a second word the default Fades.Person length is used.
            float seconds = w.Length > 1 ? Errands.F(w[1], Fades.Person) : Fades.Person;
            // Start time comes from the network clock, so each client counts the same elapsed time
            // from it. For example start 1200.5, 3 seconds, no sound gives "1200.5 3 -". Seconds
            // is at least 0.1, which also keeps the later division from being by zero.
            z.Set(KFade, ZNet.instance.GetTimeSeconds().ToString("0.##", CultureInfo.InvariantCulture) + " " + Mathf.Max(0.1f, seconds).ToString("0.##", CultureInfo.InvariantCulture) + " " + (w.Length > 2 ? w[2] : "-"));
        }

        /// <summary>And back again over <paramref name="seconds"/>, at the same place.</summary>
        internal static void In(NpcActor a, float seconds)
        {
            ZDO z = a != null ? a.Zdo : null;
            if (z == null || ZNet.instance == null) return;
            // Always written, even over a fade-out in progress; the sound slot is "-" and the
            // trailing "in" marks a return.
            z.Set(KFade, ZNet.instance.GetTimeSeconds().ToString("0.##", CultureInfo.InvariantCulture) + " " + Mathf.Max(0.1f, seconds).ToString("0.##", CultureInfo.InvariantCulture) + " - in");
        }

        /// <summary>A fade that ends in " in" brings the npc back instead of taking it away.</summary>
        static bool Coming(string v) => v.EndsWith(" in");

        /// <summary>Still there for this long, or gone: 1 to 0, read off the fact.</summary>
        float Left()
        {
            string v = Fading(_a.Zdo);
            // No fact, or no network: fully there.
            if (v.Length == 0 || ZNet.instance == null) return 1f;
            string[] w = v.Split(' ');
            // An unreadable start or length also counts as fully there, rather than gone.
            if (w.Length < 2 || !double.TryParse(w[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double began) || !float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float over)) return 1f;
            double gone = ZNet.instance.GetTimeSeconds() - began;
            // The sound plays once per fade, and only if the fade started just now.
            if (_heard != v)
            {
                _heard = v;
                // A client that first reads the fact more than 1.5 seconds after it began stays
                // silent, so late joiners do not hear an old sound.
                if (w.Length > 2 && w[2] != "-" && gone < 1.5) Audio.Sound(w[2], _a.transform.position + Vector3.up * 1.4f, new SoundAsk());
            }
            // For example 1 second into a 4 second fade-out leaves 0.75; the same point in a
            // fade-in gives 0.25. Past the end it clamps at 0 or 1.
            return Coming(v) ? Mathf.Clamp01((float)gone / over) : 1f - Mathf.Clamp01((float)gone / over);
        }

        /// <summary>
        /// Grey smoke that drifts slowly up around the npc; its rate follows the fade.
        /// </summary>
        static ParticleSystem Smoke(Transform on)
        {
            GameObject go = new GameObject("RavenWatch_echoSmoke");
            go.transform.SetParent(on, false);
            go.transform.localPosition = Vector3.up * 0.9f;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped before setting up, since some main-module values cannot be changed while it
            // plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.08f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.62f, 0.66f, 0.72f, 0.16f), new Color(0.75f, 0.78f, 0.82f, 0.22f));
            main.gravityModifier = -0.01f;
            // World space, so smoke already given off stays behind as the npc moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;

            ParticleSystem.EmissionModule em = ps.emission;
            // Starts with no emission; LateUpdate sets the rate from the fade each frame.
            em.rateOverTime = 0f;

            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(0.6f, 1.6f, 0.4f);

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.4f));

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.material = FxLib.Glow(true);
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Puts our materials back on any renderer whose first material is no longer ours.
        /// </summary>
        void Keep()
        {
            foreach (KeyValuePair<Renderer, Material[]> e in _ours)
            {
                Renderer r = e.Key;
                if (r == null || e.Value.Length == 0) continue;
                // Only the first slot is compared, so a change to a later slot alone is not caught
                // here.
                if (r.sharedMaterial != e.Value[0]) r.sharedMaterials = e.Value;
                // A property block on the renderer beats sharedMaterials, so it would
                // stand in for our colour. For Echo there is nothing of its own to show:
                // take the block off and our colour stands.
                if (_a.Def.Echo > 0f && r.HasPropertyBlock()) r.SetPropertyBlock(null);
            }
        }

        void LateUpdate()
        {
            // Follows after the body's animator and our look (script order, so the fade is applied last).
            if (_a == null) { UnityEngine.Object.Destroy(this); return; }
            Keep();
            if (_a.Def.Echo > 0f && _smoke == null) _smoke = Smoke(transform);
            if (_smoke != null)
            {
                ParticleSystem.EmissionModule em = _smoke.emission;
                // Smoke follows the fade relative to Echo's own full alpha: full rate at Def.Echo,
                // none before the first alpha is applied.
                em.rateOverTime = SmokeRate * Mathf.Clamp01(_alpha < 0f ? 0f : _alpha / Mathf.Max(0.01f, _a.Def.Echo));
            }

            if (Time.time >= _nextLook)
            {
                // Renderers are searched twice a second, not every frame.
                _nextLook = Time.time + 0.5f;
                Look();
            }

            float left = Left();
            // An Echo never goes above its own Echo alpha; any other npc goes from 1.
            float alpha = (_a.Def.Echo > 0f ? _a.Def.Echo : 1f) * left;
            // Materials are only written when alpha moves by more than 0.002, to spare a SetColor
            // per material every frame.
            if (Mathf.Abs(alpha - _alpha) > 0.002f)
            {
                _alpha = alpha;
                Color tint = Tint(alpha);
                foreach (KeyValuePair<Material, Color> e in _mine)
                    if (e.Key != null)
                        e.Key.SetColor("_Color", new Color(tint.r * e.Value.r, tint.g * e.Value.g, tint.b * e.Value.b, tint.a));
            }

            // Only the owner removes the npc, and only once; a fade-in written over it in time
            // stops the removal.
            if (left <= 0f && !_gone && _a.Owned && !Coming(Fading(_a.Zdo)))
            {
                _gone = true;
                _a.Remove();
            }
        }

        /// <summary>The fading colour: a pale ghost for Echo, the room's own light for a body.</summary>
        Color Tint(float alpha)
        {
            if (_a.Def.Echo > 0f) return new Color(Pale.r, Pale.g, Pale.b, alpha);
            Color ambient = RenderSettings.ambientLight;
            // Brightest ambient channel times 1.6, kept within 0.35 to 1. For example ambient 0.4
            // gives 0.64; ambient 0.1 gives 0.35.
            float bright = Mathf.Clamp(Mathf.Max(ambient.r, Mathf.Max(ambient.g, ambient.b)) * 1.6f, 0.35f, 1f);
            return new Color(bright, bright, bright, alpha);
        }

        /// <summary>New materials can show up while it dissolves; pick up the ones not yet taken.</summary>
        void Look()
        {
            if (_shader == null)
            {
                _shader = Shader.Find("Sprites/Default");
                Npcs.Log("fade shader: " + (_shader != null ? _shader.name : "none"));
            }
            // Without the shader nothing is swapped and the npc keeps its own look.
            if (_shader == null) return;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers, our smoke among them, keep their own
                // materials.
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                // A renderer's own property block may carry its skin colour.
                Vector4 block = default;
                if (r.HasPropertyBlock()) { if (_block == null) _block = new MaterialPropertyBlock(); r.GetPropertyBlock(_block); block = _block.GetVector("_SkinColor"); }
                for (int s = 0; s < mats.Length; s++)
                {
                    Material m = mats[s];
                    // Slots already holding one of ours are left alone.
                    if (m == null || _mine.ContainsKey(m)) continue;
                    if (!_made.TryGetValue(m, out Material own))
                    {
                        // Render queue 3000 draws it with the transparent objects, so its alpha
                        // can show.
                        own = new Material(_shader) { name = m.name + " (fade)", renderQueue = 3000 };
                        // Echo gets a flat tone without the model's texture.
                        bool echo = _a.Def.Echo > 0f;
                        if (m.HasProperty("_MainTex") && !echo) own.mainTexture = m.mainTexture;
                        Color tone = echo ? EchoTone(m) : Own(m, block);
                        Color start = Tint(_alpha < 0f ? 1f : _alpha);
                        own.SetColor("_Color", new Color(start.r * tone.r, start.g * tone.g, start.b * tone.b, start.a));
                        _made[m] = own;
                        _mine[own] = tone;
                        _alpha = -1f;
                    }
                    mats[s] = own;
                    changed = true;
                }
                if (changed) r.sharedMaterials = mats;
                // Remembered so Keep can put ours back when something else sets the materials.
                if (!_ours.ContainsKey(r)) _ours[r] = (Material[])mats.Clone();
                if (changed && _a.Def.Echo > 0f && r.HasPropertyBlock())
                {
                    if (Blueprint.On) Npcs.Log("echo look: " + r.name + " had its own block (its _Color " + (_block != null ? _block.GetColor("_Color").ToString() : "?") + "): taken off, our colour shows");
                    r.SetPropertyBlock(null);
                }
                // Shadows off, since a fading body would otherwise still cast a full shadow.
                if (r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                WhiteVertices(r);
                if (Blueprint.On && changed) Tell(r, mats);
            }
        }

        /// <summary>What a texture is, as one comparable number: its average colour over 16×16.</summary>
        static string Average(Texture tex)
        {
            RenderTexture rt = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32);
            RenderTexture was = RenderTexture.active;
            // The texture is shrunk to 16 by 16 on the GPU and read back, since it need not be
            // readable on the CPU.
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            Texture2D px = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            px.ReadPixels(new Rect(0, 0, 16, 16), 0, 0);
            px.Apply();
            // The earlier render target is put back before anything else draws.
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(rt);
            Color sum = Color.clear;
            Color[] pixels = px.GetPixels();
            foreach (Color c in pixels) sum += c;
            UnityEngine.Object.Destroy(px);
            sum /= pixels.Length;
            return sum.r.ToString("0.00") + "/" + sum.g.ToString("0.00") + "/" + sum.b.ToString("0.00") + "/" + sum.a.ToString("0.00");
        }

        /// <summary>What this renderer puts on: the mesh, the colours each material carries, and, once, which shaders this
        /// machine has — told once per renderer, not per frame.</summary>
        void Tell(Renderer r, Material[] mats)
        {
            // Add is false when the renderer was already told.
            if (!_told.Add(r)) return;
            SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
            Mesh mesh = skin != null ? skin.sharedMesh : r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh : null;
            string line = "echo look: " + r.name + " mesh " + (mesh != null ? mesh.name + (mesh.isReadable ? " readable" : " NOT readable") + (_white.Contains(mesh) ? " (white copy)" : "") : "none");
            foreach (Material m in mats)
            {
                if (m == null) continue;
                Color colour = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.clear;
                line += " | " + m.name + " tex " + (m.mainTexture != null ? m.mainTexture.name + " avg " + Average(m.mainTexture) : "none") + " colour " + colour.r.ToString("0.00") + "/" + colour.g.ToString("0.00") + "/" + colour.b.ToString("0.00") + "/" + colour.a.ToString("0.00");
            }
            Npcs.Log(line);
            // The shader list is written with the first renderer only.
            if (_told.Count == 1)
            {
                string has = "";
                foreach (string name in new[] { "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "Unlit/Transparent", "Sprites/Default", "UI/Default", "Custom/Creature", "Custom/Player" })
                {
                    Shader s = Shader.Find(name);
                    has += name + (s != null ? s.isSupported ? " yes" : " unsupported" : " no") + "; ";
                }
                Npcs.Log("echo look: shaders here: " + has);
            }
        }

        /// <summary>A flat white mesh colouring on a body with no colours. The copy is
        /// ours and goes with the object; the model's own is never touched.</summary>
        void WhiteVertices(Renderer r)
        {
            SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
            MeshFilter filter = skin == null ? r.GetComponent<MeshFilter>() : null;
            Mesh asset = skin != null ? skin.sharedMesh : filter != null ? filter.sharedMesh : null;
            // A mesh that is not readable cannot be copied and is left as it is; copies are
            // already in _white and not copied again.
            if (asset == null || _white.Contains(asset) || !asset.isReadable) return;
            try
            {
                Mesh copy = UnityEngine.Object.Instantiate(asset);
                copy.name = asset.name + " (echo)";
                Color32[] white = new Color32[copy.vertexCount];
                for (int i = 0; i < white.Length; i++) white[i] = new Color32(255, 255, 255, 255);
                copy.colors32 = white;
                _white.Add(copy);
                if (skin != null) skin.sharedMesh = copy; else filter.sharedMesh = copy;
            }
            catch (Exception e) { Npcs.Log("echo mesh " + asset.name + ": " + e.Message); }
        }

        /// <summary>Echo's flat tone: hair and beard take their own shade, the rest the body's.</summary>
        static Color EchoTone(Material m)
        {
            string n = m.name.ToLowerInvariant();
            float v = n.Contains("hair") || n.Contains("beard") ? EchoHair : EchoBody;
            return new Color(v, v, v, 1f);
        }

        /// <summary>The material's own colour, times the skin colour from the block or else from the material.</summary>
        static Color Own(Material m, Vector4 block)
        {
            Color paint = m.HasProperty("_Color") ? m.color : Color.white;
            Vector4 tinted = block;
            // A skin colour near black, or none in the block, falls back to the material's own
            // _SkinColor.
            if (tinted.x + tinted.y + tinted.z <= 0.01f) tinted = m.HasProperty("_SkinColor") ? m.GetVector("_SkinColor") : Vector4.zero;
            if (tinted.x + tinted.y + tinted.z > 0.01f) paint = new Color(paint.r * tinted.x, paint.g * tinted.y, paint.b * tinted.z, 1f);
            // Each channel is clamped, so a bright skin colour cannot go beyond full.
            return new Color(Mathf.Clamp01(paint.r), Mathf.Clamp01(paint.g), Mathf.Clamp01(paint.b), 1f);
        }

        void OnDestroy()
        {
            // Only our copies are destroyed; the asset's materials and meshes stay.
            foreach (Material m in _mine.Keys) if (m != null) UnityEngine.Object.Destroy(m);
            foreach (Mesh m in _white) if (m != null) UnityEngine.Object.Destroy(m);
            _mine.Clear();
            _made.Clear();
            _white.Clear();
            if (_a != null)
            {
                // So the npc can be given the fade again.
                Given.Remove(_a);
            }
        }
    }
}
