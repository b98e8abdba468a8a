using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Hugin's light: a wisp over your head (the game's Wisplight ball, tinted, without its power
    /// over the mist) that shines wider than a torch for a while. It is a status effect on you,
    /// and a flag on your network object so players near see your wisp too.
    /// </summary>
    internal static class RavenLight
    {
        internal const string EffectName = "RavenWatch_Light";
        static readonly int Hash = EffectName.GetStableHashCode();
        const string Key = "RavenWatch_Light";
        internal static float Seconds = 300f, RangeMultiplier = 1.25f, SoundVolume = 0.7f, RunesPerSecond = 1.2f, WispOpacity = 0.7f;
        internal static bool GameSounds = true;
        internal static Color WispColor = new Color(1f, 0.93f, 0.7f);
        /// <summary>A torch's light reaches about this far.</summary>
        internal static float TorchRange = 8f;
        static readonly Vector3 Over = new Vector3(0f, 2.6f, 0f);

        static SE_Stats _template;
        static readonly Dictionary<Player, GameObject> Wisps = new Dictionary<Player, GameObject>();

        internal static float Duration() => Seconds;

        internal static bool On(Player p) =>
            p != null && (p == Player.m_localPlayer ? p.GetSEMan().HaveStatusEffect(Hash) : NetFlag.Get(p, Key));

        /// <summary>The game's Wisplight ball, the donor of the wisp's look and light.</summary>
        internal static GameObject Wisp() => RavenFx.Prefab("demister_ball");

        internal static void Start(Player p)
        {
            SE_Stats se = RavenFx.Template(ref _template, EffectName);
            se.m_name = Lang.W("Світло Хугіна");
            se.m_tooltip = Lang.F("Над головою світляк: світить на {0}% ширше за смолоскип.", Mathf.RoundToInt(RangeMultiplier * 100f - 100f));
            se.m_icon = AbilityIcons.ForEffect("light", false);
            se.m_ttl = Mathf.Max(1f, Seconds);
            p.GetSEMan().AddStatusEffect(se, true);
        }

        internal static void Stop(Player p)
        {
            if (p == null) return;
            p.GetSEMan().RemoveStatusEffect(Hash, true);
            Publish(p);
        }

        /// <summary>Tells the others whether your light is on.</summary>
        internal static void Publish(Player p) { if (p != null) NetFlag.Set(p, Key, p.GetSEMan().HaveStatusEffect(Hash)); }

        internal static void Reset()
        {
            foreach (GameObject w in Wisps.Values) if (w != null) Object.Destroy(w);
            Wisps.Clear();
        }

        /// <summary>Every frame: a wisp over each player whose light is on, none over the rest.</summary>
        internal static void Tick()
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                bool on = On(p) && !p.IsDead();
                Wisps.TryGetValue(p, out GameObject have);
                if (on && have == null) Wisps[p] = Make(p);
                else if (!on && have != null) { Object.Destroy(have); Wisps.Remove(p); }
            }
            foreach (Player gone in new List<Player>(Wisps.Keys))
                if (gone == null) { if (Wisps[gone] != null) Object.Destroy(Wisps[gone]); Wisps.Remove(gone); }
        }

        static GameObject Make(Player p)
        {
            GameObject donor = Wisp();
            GameObject w = donor != null ? Object.Instantiate(donor, p.transform.position + Over, Quaternion.identity) : new GameObject();
            w.name = "RavenWatch wisp";
            foreach (Demister d in w.GetComponentsInChildren<Demister>(true)) Object.Destroy(d);
            foreach (ZNetView v in w.GetComponentsInChildren<ZNetView>(true)) Object.Destroy(v);
            Light light = w.GetComponentInChildren<Light>(true) ?? w.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = TorchRange * RangeMultiplier;
            foreach (AudioSource a in w.GetComponentsInChildren<AudioSource>(true)) { a.enabled = GameSounds; a.volume *= SoundVolume; }
            foreach (ParticleSystem ps in w.GetComponentsInChildren<ParticleSystem>(true)) { var em = ps.emission; em.rateOverTime = RunesPerSecond; }
            Tint(w, WispColor, 1f);
            foreach (Renderer r in w.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.materials) if (m.HasProperty("_Color")) { Color c = m.color; c.a *= WispOpacity; m.color = c; }
            var life = w.AddComponent<WispLife>();
            life.Follow = p.transform;
            life.Offset = Over;
            return w;
        }

        /// <summary>Moves the lights, particles and materials of a thing toward a colour (1: all the way).</summary>
        internal static void Tint(GameObject g, Color to, float share)
        {
            if (g == null) return;
            foreach (Light l in g.GetComponentsInChildren<Light>(true)) l.color = Color.Lerp(l.color, to, share);
            foreach (ParticleSystem ps in g.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = Color.Lerp(main.startColor.color, to, share);
            }
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.materials)
                {
                    if (m.HasProperty("_Color")) { Color c = Color.Lerp(m.color, to, share); c.a = m.color.a; m.color = c; }
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.Lerp(m.GetColor("_EmissionColor"), to, share));
                }
        }
    }

    /// <summary>Keeps a wisp over its player, catching up with a lag; gone with the player.</summary>
    internal sealed class WispLife : MonoBehaviour
    {
        internal static float FollowLag = 0.6f;
        internal Transform Follow;
        internal Vector3 Offset;
        Vector3 _speed;

        void LateUpdate()
        {
            if (Follow == null) { Destroy(gameObject); return; }
            Vector3 to = Follow.position + Offset;
            transform.position = FollowLag <= 0f ? to : Vector3.SmoothDamp(transform.position, to, ref _speed, FollowLag);
        }
    }
}
