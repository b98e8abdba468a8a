/*
 * Attaches particle effects to a bone of a tracked object, and also stores mix definitions as
 * text. FxOn instances join the static All list on Awake and leave it on OnDestroy. Init records
 * each particle system's starting emission, lifetime, speed, particle cap and burst sizes, so Tune
 * can scale from those values on every call without compounding. LateUpdate then follows the bone
 * each frame, switches emission on flight state, rechecks visibility every quarter second, and
 * calls Off once the target or bone is gone. MixDef writes a line-based text form with Code, and
 * Parse reads it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static WeldaVex.RavenFetch;

namespace WeldaVex
{
    // Particle effect attached to a bone of the raven; follows its pose and scale
    // and is tuned from an effect definition.
    sealed class FxOn : MonoBehaviour
    {
        internal static readonly List<FxOn> All = new List<FxOn>();
        /// <summary>
        /// Camera distances in world units shared by every instance: beyond FarSeen the effect body
        /// is hidden, and beyond LightFar its lights are switched off.
        /// </summary>
        internal static float FarSeen = 80f;
        internal static float LightFar = 35f;

        internal GameObject Raven;
        internal GameObject Body;
        internal Transform Bone;
        internal bool Live;
        internal bool OnlyFlying;
        internal bool Worn;
        internal Quaternion Rot;
        internal int Layer;

        internal float Scale = 1f;
        bool _emitting = true;
        private Vector3 _at;
        private float _size = 1f;
        private string _shape = "";
        private bool _trail;
        private ParticleSystem[] _ps;
        /// <summary>
        /// Starting values captured by Init, indexed in step with _ps; Tune always multiplies these
        /// rather than the live values, so tuning twice with the same amount gives the same result.
        /// </summary>
        private float[] _rate, _dist, _life, _speedK;
        internal string Shape => _shape;
        private int[] _max;
        private short[][] _burst;
        private WsFx _tint;
        private Renderer _skin;
        private Light[] _lights;
        private bool _lit = true;

        /// <summary>
        /// Returns the first SkinnedMeshRenderer found, including inactive children, that is not a
        /// particle renderer or under an Outfits.Piece or Carried; failing that it returns the
        /// first other such renderer, or null.
        /// </summary>
        static Renderer SkinOf(GameObject raven)
        {
            Renderer mesh = null;
            foreach (var r in raven.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (r.GetComponentInParent<Outfits.Piece>() != null) continue;
                if (r.GetComponentInParent<Carried>() != null) continue;
                if (r is SkinnedMeshRenderer) return r;
                if (mesh == null) mesh = r;
            }
            return mesh;
        }

        /// <summary>
        /// _world is true only when Layer has a name, and only then is camera distance measured;
        /// _hidden holds the last Look result and _nextLook is when Look may run again.
        /// </summary>
        bool _world;
        bool _hidden;
        float _nextLook;

        /// <summary>
        /// When _world is false, dist stays 0, so the effect is never hidden by distance and its
        /// lights stay on.
        /// </summary>
        private void Look()
        {
            float dist = 0f;
            if (_world && GameCamera.instance != null)
                dist = Vector3.Distance(GameCamera.instance.transform.position, Bone.position);
            _hidden = (_skin != null && (!_skin.enabled || !_skin.gameObject.activeInHierarchy))
                || Shadow.Fading(Raven) || dist > FarSeen;
            bool lit = dist <= LightFar;
            // Lights are touched only when the in-range state flips, not on every check.
            if (lit != _lit)
            {
                _lit = lit;
                foreach (var l in _lights) if (l != null) l.enabled = lit;
            }
        }
        private void Awake() => All.Add(this);
        private void OnDestroy() => All.Remove(this);

        /// <summary>
        /// Raven and Layer must be set before this runs, because it moves every descendant onto
        /// Layer and looks up the skin renderer from Raven.
        /// </summary>
        internal void Init(Transform body)
        {
            _ps = body.GetComponentsInChildren<ParticleSystem>(true);
            int n = _ps.Length;
            _rate = new float[n]; _dist = new float[n]; _life = new float[n];
            _speedK = new float[n]; _max = new int[n]; _burst = new short[n][];
            for (int i = 0; i < n; i++)
            {
                var main = _ps[i].main; var em = _ps[i].emission;
                _rate[i] = em.rateOverTimeMultiplier;
                _dist[i] = em.rateOverDistanceMultiplier;
                _life[i] = main.startLifetimeMultiplier;
                _speedK[i] = main.simulationSpeed;
                _max[i] = main.maxParticles;
                var bs = new ParticleSystem.Burst[em.burstCount];
                em.GetBursts(bs);
                _burst[i] = new short[bs.Length];
                // Burst sizes are stored as shorts, so a maxCount of 40000 is kept as 32767.
                for (int k = 0; k < bs.Length; k++) _burst[i][k] = (short)Mathf.Clamp(bs[k].maxCount, 0, 32767);
            }
            _tint = body.gameObject.AddComponent<WsFx>();
            foreach (var t in body.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
            _lights = body.GetComponentsInChildren<Light>(true);
            _world = !string.IsNullOrEmpty(LayerMask.LayerToName(Layer));
            if (Raven != null) _skin = SkinOf(Raven);
        }

        /// <summary>
        /// Applies an effect definition over the recorded starting values; first is true only for
        /// the one-time setup of looping, simulation space, scaling mode and starting playback.
        /// </summary>
        internal void Tune(RavenFxDef d, bool first)
        {
            _at = d.At;
            _size = Mathf.Max(0.01f, d.Size);
            _trail = d.Trail;
            _shape = d.Shape();
            for (int i = 0; i < _ps.Length; i++)
            {
                var ps = _ps[i];
                if (ps == null) continue;
                var main = ps.main; var em = ps.emission;
                if (first)
                {
                    // Non-looping systems are stopped and cleared before looping is switched on.
                    if (!main.loop)
                    {
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        main.loop = true;
                    }
                    if (_trail) main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                float amt = Mathf.Max(0f, d.Amount);
                if (_trail)
                {
                    // Trails emit mostly by distance; if the asset had no distance rate, one is
                    // derived. Example: rate 20, distance 0, amount 2 gives perDist 10, a distance
                    // rate of 20 and a time rate of 20 × 2 × 0.15 = 6.
                    float perDist = _dist[i] > 0f ? _dist[i] : Mathf.Max(3f, _rate[i] * 0.5f);
                    em.rateOverDistanceMultiplier = perDist * amt;
                    em.rateOverTimeMultiplier = _rate[i] * amt * 0.15f;
                }
                else
                {
                    em.rateOverTimeMultiplier = _rate[i] * amt;
                    em.rateOverDistanceMultiplier = _dist[i] * amt;
                }
                if (!_burst[i].Length.Equals(0))
                {
                    var bs = new ParticleSystem.Burst[_burst[i].Length];
                    em.GetBursts(bs);
                    for (int k = 0; k < bs.Length; k++)
                    {
                        // A burst keeps at least one particle unless amount is exactly 0. Example:
                        // a starting size of 5 at amount 0.05 rounds to 0 and is raised to 1,
                        // while amount 0 gives 0.
                        short c = (short)Mathf.Max(amt == 0f ? 0 : 1, Mathf.RoundToInt(_burst[i][k] * amt));
                        bs[k].minCount = c; bs[k].maxCount = c;
                    }
                    em.SetBursts(bs);
                }
                main.startLifetimeMultiplier = _life[i] * Mathf.Max(0.05f, d.Life);
                main.simulationSpeed = _speedK[i] * Mathf.Max(0.05f, d.Speed);
                // The cap never drops below its starting value and grows only when amount × Life
                // exceeds 1. Example: cap 100, amount 2, Life 1.5 gives 300.
                main.maxParticles = Mathf.Max(_max[i], Mathf.CeilToInt(_max[i] * Mathf.Max(1f, amt * d.Life)));
                if (first && !ps.isPlaying) ps.Play(false);
            }
            if (_tint != null) _tint.Recolor(d.Tinted, d.Tint);
        }
        /// <summary>
        /// Restarts every system from empty, including child systems.
        /// </summary>
        internal void Again()
        {
            foreach (var ps in _ps) if (ps != null)
            {
                ps.Clear(true);
                ps.Play(true);
            }
        }
        /// <summary>
        /// Detaches the effect and stops new emission while existing particles keep going. Trails
        /// get three seconds before the object is destroyed, so particles already emitted can play
        /// out.
        /// </summary>
        internal void Off()
        {
            Raven = null; Bone = null; Live = false;
            foreach (var ps in _ps) if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            foreach (var l in GetComponentsInChildren<Light>(true)) l.enabled = false;
            Destroy(gameObject, _trail ? 3f : 0f);
        }
        internal void LateUpdate()
        {
            // With no Raven the effect is either waiting to be bound (Live false) and does
            // nothing, or it has lost its target and shuts down.
            if (Raven == null) { if (Live) Off(); return; }
            if (Bone == null) { Off(); return; }
            if (OnlyFlying)
            {
                var act = AnimDirector.Of(Raven);
                // Only Sit and Hover count as not flying; every other action emits.
                bool fly = act != RavenAct.Sit && act != RavenAct.Hover;
                if (fly != _emitting)
                {
                    _emitting = fly;
                    foreach (var ps in _ps) if (ps != null)
                    {
                        var em = ps.emission; em.enabled = fly;
                    }
                }
            }
            bool shown = Bone.gameObject.activeInHierarchy;
            // Visibility is rechecked at most every 0.25 seconds and only while the bone is
            // active.
            if (shown && Time.time >= _nextLook)
            {
                _nextLook = Time.time + 0.25f;
                Look();
            }
            shown = shown && !_hidden;
            if (Body.activeSelf != shown) Body.SetActive(shown);
            // Bone scale relative to Scale, floored to avoid dividing by zero. Example: a bone
            // x-scale of 2 with Scale 1 gives comp 2, doubling both the offset and the size.
            float comp = Mathf.Abs(Bone.lossyScale.x) / Mathf.Max(1e-4f, Scale);
            // Takes Rot out of the bone's rotation, so a bone posed exactly at Rot leaves the
            // effect unrotated.
            var cur = Bone.rotation * Quaternion.Inverse(Rot);
            transform.position = Bone.position + cur * (_at * comp);
            transform.rotation = cur;
            transform.localScale = Vector3.one * (comp * _size);
        }
    }

    sealed class MixDef
    {
        public string Id = "";
        public string Name = "Новий мікс";
        public string Desc = "";
        public WearKind Kind = WearKind.Heimdall;
        /// <summary>
        /// Of and Weight are parallel lists; Parse stops adding entries after three.
        /// </summary>
        public readonly List<string> Of = new List<string>();
        public readonly List<float> Weight = new List<float>();
        public int Mode;
        public bool Harmony;
        public DateTime SavedAt;

        /// <summary>
        /// A missing weight counts as 1 and stored weights are clamped to 0..1.
        /// </summary>
        internal float W(int i) => i < Weight.Count ? Mathf.Clamp01(Weight[i]) : 1f;

        internal string Code()
        {
            var sb = new StringBuilder();
            sb.Append("name: ").Append(Name).Append('\n');
            // KindIds is indexed by the enum's integer value.
            sb.Append("kind: ").Append(WearCatalog.KindIds[(int)Kind]).Append('\n');
            sb.Append("mode: ").Append(Mode).Append('\n');
            if (Desc.Length > 0) sb.Append("desc: ").Append(Desc).Append('\n');
            // Weights are written with at most two decimals in invariant culture, so 0.333 becomes
            // "0.33" and a copy loses the extra precision.
            for (int i = 0; i < Of.Count; i++)
                sb.Append("of ").Append(Of[i]).Append(' ')
                  .Append(W(i).ToString("0.##", CultureInfo.InvariantCulture)).Append('\n');
            if (Harmony) sb.Append("harmony yes\n");
            return sb.ToString();
        }

        internal static MixDef Parse(string text, string id)
        {
            var o = new MixDef { Id = id ?? "" };
            foreach (var raw in text.Split('\n'))
            {
                string s = raw.Trim();
                if (s.Length == 0 || s[0] == '#') continue;
                int colon = s.IndexOf(':');
                // A line is read as key: value only when the colon is not first and no space comes
                // before it, so "of x 0.5" falls through to the token branch.
                if (colon > 0 && (s.IndexOf(' ') < 0 || s.IndexOf(' ') > colon))
                {
                    string key = s.Substring(0, colon).Trim().ToLowerInvariant(), val = s.Substring(colon + 1).Trim();
                    // Unknown keys are ignored, an unrecognised kind leaves the default, and mode
                    // is clamped to 0..2.
                    if (key == "name") o.Name = val;
                    else if (key == "kind") { if (WearCatalog.Kind(val, out var k)) o.Kind = k; }
                    else if (key == "mode") { if (int.TryParse(val, out int m)) o.Mode = Mathf.Clamp(m, 0, 2); }
                    else if (key == "desc") o.Desc = val;
                    continue;
                }
                var t = s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // t always has an entry because blank lines were skipped. A missing or unparsable
                // weight becomes 1, and a bare "harmony" turns Harmony on.
                if (t[0] == "of" && t.Length > 1 && o.Of.Count < 3)
                {
                    o.Of.Add(t[1]);
                    o.Weight.Add(t.Length > 2 && float.TryParse(t[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float w) ? Mathf.Clamp01(w) : 1f);
                }
                else if (t[0] == "harmony") o.Harmony = t.Length < 2 || t[1] == "yes";
            }
            return o;
        }

        internal MixDef Copy()
        {
            // Copies through the text form; SavedAt is not written by Code, so it is set by hand.
            var o = Parse(Code(), Id);
            o.SavedAt = SavedAt;
            return o;
        }
    }
}
