using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Shadow: monsters neither see nor hear the player, other clients hide his body and lights, and the
    // first strikes after an attack breaks the spell land out of the dark, multiplied (Patches.cs).
    internal static class Shadow
    {
        internal const string EffectName = "RavenWatch_Shadow";
        private const string Key = "RavenWatch_Shadow";
        private const string RpcFx = "RavenWatch_ShadowFx";
        private const string RpcIn = "RavenWatch_ShadowIn";
        private const float StrikeWindow = 3f;
        // Weapon swings hit several colliders in one frame and every hit is its own Damage() call — every
        // hit this soon after the first counts as the same blow, a later one closes the window.
        private const float CleaveWindow = 0.3f;
        // Share of the fade during which the ghost lies over the real materials.
        private const float DarkPart = 0.6f;
        private static SE_Stats _template;
        private static bool _wasOn;
        private static bool _revealed;
        private static float _strikeUntil;
        private static ParticleSystem _orbit;
        private static float _nextLook;
        private static Shader _ghostShader;
        private static bool _shaderLooked;
        private static bool _standard;
        private static float _nextSelf;
        private static float _k;
        internal static readonly int Hash = "RavenWatch_Shadow".GetStableHashCode();
        internal static float Seconds = 10f;
        internal static float SecondsTop = 20f;
        internal static float StrikeMultiplier = 3f;
        internal static bool Stun = true;
        // Whether bosses are fooled by the shadow too.
        internal static bool FoolsBosses = false;

        // How visible you are to yourself in the shadow (1 = as usual).
        internal static float SelfOpacity = 0.8f;
        internal static float FadeInSeconds = 1.7f;
        internal static float FadeOutSeconds = 0.8f;

        internal static float Duration()
        {
            // Rounds to the nearest whole second: 10 s with a power of 1.26 gives 12.6 + 0.5 =
            // 13.1, floored to 13.
            return Mathf.Floor(Trust.Lerp(false, Seconds, SecondsTop) * GiftUp.Power("shadow") + 0.5f);
        }
        private static float _firstHit = -1f;
        // Characters known to be in the shadow, our own and other players by their flags.
        private static readonly HashSet<Character> InShadow = new HashSet<Character>();
        private static readonly Dictionary<Player, List<UnityEngine.Behaviour>> HiddenLights =
            new Dictionary<Player, List<UnityEngine.Behaviour>>();
        private static readonly Dictionary<Player, List<Renderer>> Hidden =
            new Dictionary<Player, List<Renderer>>();
        private static readonly List<Renderer> ScanR = new List<Renderer>();
        private static readonly List<Light> ScanL = new List<Light>();

        internal static bool Anyone { get { return InShadow.Count > 0; } }
        internal static bool On(Player p) { return p != null && p.GetSEMan().HaveStatusEffect(Hash); }

        internal static void Register()
        {
            RavenFx.Register(RpcFx, Spawn);
            RavenFx.Register(RpcIn, Feathers.In);
        }

        internal static void Start(Player p)
        {
            SE_Stats se = RavenFx.Template(ref _template, EffectName);
            se.m_name = Lang.W("Тінь");
            se.m_tooltip = Lang.F("Тебе не бачать і не чують. Удар, постріл чи закляття знімуть тінь, а перший удар — з тіні: ×{0} шкоди{1}", StrikeMultiplier.ToString("0.#"), Stun ? Lang.T(" і ворог приголомшений") : "");
            se.m_icon = AbilityIcons.ForEffect("shadow");
            // Never shorter than one second, even with a zero or negative duration.
            se.m_ttl = Mathf.Max(1f, Duration());
            p.GetSEMan().AddStatusEffect(se, true);
            _wasOn = true;
            _revealed = false;
            _strikeUntil = 0f; _firstHit = -1f;
            // The flag is published before the broadcast so other clients already see it set when
            // the effect arrives.
            Publish(p);
            Mark(p, true);
            RavenFx.Broadcast(RpcIn, p, Feathers.In);
            Calm(p);
        }

        // Ends the spell early. `strike` opens the window in which the following hits land out of the dark.
        internal static void Reveal(Player p, bool strike)
        {
            if (!On(p)) return;
            // Marks this end as a break, so Tick does not play the wore-off outburst and message a
            // second time.
            _revealed = true;
            // The strike window runs StrikeWindow seconds from the attack, and _firstHit is
            // cleared so the next hit starts a fresh cleave.
            if (strike) { _strikeUntil = Time.time + StrikeWindow; _firstHit = -1f; }
            p.GetSEMan().RemoveStatusEffect(Hash, true);
            Mark(p, false);
            Publish(p);
            RavenFx.Broadcast(RpcFx, p, Spawn);
        }

        internal static void Reset()
        {
            InShadow.Clear();
            _wasOn = false;
            _revealed = false;
            _strikeUntil = 0f;
            _firstHit = -1f;
            // The orbit may sit under a holder object; the holder is destroyed with it when there
            // is one.
            if (_orbit != null) UnityEngine.Object.Destroy(_orbit.transform.parent != null ? _orbit.transform.parent.gameObject : _orbit.gameObject);
            _orbit = null;
        }

        internal static void Tick(Player p)
        {
            bool on = On(p);
            Mark(p, on);
            TickSelf(p, on);
            if (on && _orbit == null && !p.IsDead()) _orbit = Feathers.Orbit(p);
            else if (!on && _orbit != null) { Feathers.Release(_orbit); _orbit = null; }
            // Runs once on the frame the effect disappears, whether it was broken or ran out.
            if (_wasOn && !on)
            {
                Publish(p);
                // A spell that wore off gets the same outburst as one that was broken.
                if (!_revealed && !p.IsDead())
                {
                    RavenFx.Broadcast(RpcFx, p, Spawn);
                    p.Message(MessageHud.MessageType.TopLeft, Lang.T("Тінь розвіялась"));
                }
            }
            _wasOn = on;
        }

        internal static void Publish(Player p) { if (p != null) NetFlag.Set(p, EffectName, On(p)); }

        internal static bool Flagged(Character c) { return c != null && InShadow.Count > 0 && InShadow.Contains(c); }

        private static void Mark(Character c, bool on)
        {
            if (on) InShadow.Add(c);
            else InShadow.Remove(c);
        }

        // A boss keeps sensing a shade unless FoolsBosses is set.
        internal static bool HiddenFrom(Character target, Transform me)
        {
            // Count is checked first so the common case of no shade skips the hash lookup.
            if (InShadow.Count == 0 || !InShadow.Contains(target)) return false;
            // Without a watcher transform the shade counts as hidden.
            if (FoolsBosses || me == null) return true;
            var watcher = me.GetComponent<Character>();
            return watcher == null || !watcher.IsBoss();
        }

        // The creatures already after you when you cast it drop you.
        private static void Calm(Player p)
        {
            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                var cr = all[i];
                var ai = cr != null ? cr.GetBaseAI() as MonsterAI : null;
                if (ai != null) ShadowSensePatch.Forget(ai, p);
            }
        }

        // Whether our hit on this creature lands out of the shadow.
        internal static bool Strikes(Character target)
        {
            var me = Player.m_localPlayer;
            // Other players, the player himself and, unless FoolsBosses is set, bosses never take
            // the strike; outside StrikeWindow nothing does.
            if (me == null || target == null || target == me || target.IsPlayer() || (target.IsBoss() && !FoolsBosses) || _strikeUntil <= Time.time)
                return false;
            // The first hit stamps the time; hits within CleaveWindow of it count as the same
            // swing, and the first later hit shuts the strike window for good.
            if (_firstHit < 0f) _firstHit = Time.time;
            else if (Time.time - _firstHit > CleaveWindow) { _strikeUntil = 0f; return false; }
            return true;
        }

        internal static void StrikeFx(Character target, HitData hit)
        {
            try
            {
                if (target.m_backstabHitEffects != null)
                    target.m_backstabHitEffects.Create(hit.m_point, Quaternion.identity, target.transform);
            }
            catch (Exception) { /* a failing effect is never a reason to decline damage */ }
        }

        private static void Spawn(Player p)
        {
            try
            {
                var fx = Shoulder.Template(false);
                var at = p.transform.position + Vector3.up * 1.1f;
                if (fx != null && fx.m_despawnEffect != null) fx.m_despawnEffect.Create(at, p.transform.rotation, null, 1.4f);
                LastChance.Ring(at, new Color(0.08f, 0.08f, 0.1f, 1f), new Color(0.25f, 0.25f, 0.3f, 1f));
            }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Log("Shadow effect failed: " + ex.Message); }
        }

        // Other players in the shadow: their renderers and lights are switched off on this client.
        internal static void TickOthers()
        {
            float now = Time.time;

            if (now < _nextLook) return;
            // Polls every 0.1 s while someone is hidden from us and every 0.25 s otherwise.
            _nextLook = now + (Hidden.Count > 0 ? 0.1f : 0.25f);
            var me = Player.m_localPlayer;
            // Unity objects destroyed since the last poll compare equal to null and are dropped
            // here.
            InShadow.RemoveWhere(c => c == null);
            foreach (var other in Player.GetAllPlayers())
            {
                if (other == null || other == me) continue;
                bool on = NetFlag.Get(other, EffectName);
                Mark(other, on);
                if (on) Hide(other);
                else if (Hidden.ContainsKey(other)) Show(other);
            }
            // Tidy the maps of players who logged out while hidden from us.
            List<Player> gone = null;
            // Destroyed players are first collected and then removed, since the dictionary cannot
            // change while its keys are being enumerated.
            foreach (var p in Hidden.Keys) if (p == null) (gone = gone ?? new List<Player>()).Add(p);
            if (gone != null) foreach (var p in gone) { Hidden.Remove(p); HiddenLights.Remove(p); }
        }

        private static void Hide(Player o)
        {
            List<Renderer> list;
            // Hidden and HiddenLights always gain and lose a key together, so HiddenLights[o]
            // below exists.
            if (!Hidden.TryGetValue(o, out list)) { list = new List<Renderer>(); Hidden[o] = list; HiddenLights[o] = new List<UnityEngine.Behaviour>(); }
            o.GetComponentsInChildren<Renderer>(true, ScanR);
            for (int i = 0; i < ScanR.Count; i++)
            {
                var r = ScanR[i];
                // Only renderers that are on right now are switched off and recorded, so Show
                // turns on exactly what Hide turned off; repeated polls add nothing twice.
                if (r != null && r.enabled && r.GetComponentInParent<WispLife>() == null) { r.enabled = false; list.Add(r); }
            }
            var ls = HiddenLights[o];
            o.GetComponentsInChildren<Light>(true, ScanL);
            for (int i = 0; i < ScanL.Count; i++)
            {
                var l = ScanL[i];
                // wisps keep shining, every other light on the player goes out
                if (l != null && l.enabled && l.GetComponentInParent<WispLife>() == null) { l.enabled = false; ls.Add(l); }
            }
        }

        private static void Show(Player o)
        {
            List<Renderer> list;
            if (!Hidden.TryGetValue(o, out list)) return;
            for (int i = 0; i < list.Count; i++) { var r = list[i]; if (r != null) r.enabled = true; }
            foreach (var br in HiddenLights[o]) { if (br != null) br.enabled = true; }
            Hidden.Remove(o);
            HiddenLights.Remove(o);
        }

        // ---------------------------------------------------------------------------------------------
        // The shadow seen from my side: the local player's materials are swapped for dark see-through
        // copies while the spell is on.
        // ---------------------------------------------------------------------------------------------
        // The original materials of every renderer this spell changed.
        private static readonly Dictionary<Renderer, UnityEngine.Material[]> Faded = new Dictionary<Renderer, UnityEngine.Material[]>();
        // The see-through copy made for each original material.
        private static readonly Dictionary<UnityEngine.Material, UnityEngine.Material> Ghosts = new Dictionary<UnityEngine.Material, UnityEngine.Material>();
        private static bool _over = true;

        /// <summary>
        /// Smoothstep: 0 and 1 map to themselves, 0.5 to 0.5, with zero slope at both ends.
        /// </summary>
        private static float Ease(float u) { return u * u * (3f - 2f * u); }

        // During the first part of the fade the ghost lies over the originals and thickens; after that the
        // originals are replaced and the ghost thins out to SelfOpacity.
        private static void TickSelf(Player p, bool on)
        {
            // Full self opacity or no usable shader means no look change at all; any materials
            // still swapped are put back.
            if (SelfOpacity >= 0.999f || GhostShader() == null) { if (Faded.Count > 0) Unfade(); _k = 0f; return; }
            if (!on && _k <= 0f) { if (Faded.Count > 0) Unfade(); return; }
            float from = _k;
            // _k runs 0..1 over FadeInSeconds on the way in and FadeOutSeconds on the way out;
            // with 60 fps and 1.7 s each frame adds about 0.0098. The 0.05 s floor keeps a zero or
            // negative setting from dividing by zero.
            _k = Mathf.MoveTowards(_k, on ? 1f : 0f, Time.deltaTime / Mathf.Max(0.05f, on ? FadeInSeconds : FadeOutSeconds));
            if (_k <= 0f) { Unfade(); return; }
            // A fade starting from zero rescans the body at once instead of waiting out the 0.25 s
            // throttle.
            if (from <= 0f) _nextSelf = 0f;
            bool over = _k < DarkPart;
            // Crossing DarkPart in either direction redresses every faded renderer, switching
            // between overlay and full replacement; _over starts true so the first pass matches k
            // below DarkPart.
            if (over != _over)
            {
                _over = over;
                foreach (var kv in Faded) Dress(kv.Key, kv.Value);
            }
            if (Time.time >= _nextSelf)
            {
                _nextSelf = Time.time + 0.25f;
                p.GetComponentsInChildren<Renderer>(false, ScanR);
                for (int i = 0; i < ScanR.Count; i++) Fade(ScanR[i]);
            }
            // Below DarkPart the ghost alpha rises from 0 to 1 as the overlay thickens; above it
            // the alpha falls from 1 to SelfOpacity. With DarkPart 0.6 and SelfOpacity 0.8, _k =
            // 0.8 gives u = 0.5, Ease = 0.5, alpha 0.9.
            float d = over ? Ease(_k / DarkPart) : Mathf.Lerp(1f, Mathf.Clamp01(SelfOpacity), Ease((_k - DarkPart) / (1f - DarkPart)));
            foreach (var gm in Ghosts.Values)
            {
                if (gm == null) continue;
                var col = gm.color;
                if (!Mathf.Approximately(col.a, d)) { col.a = d; gm.color = col; }
            }
        }

        private static void Fade(Renderer r)
        {
            // Each renderer is recorded once with its true originals; redressing later always
            // starts from these, never from an already swapped array. Particles and wisps keep
            // their look.
            if (r == null || r is ParticleSystemRenderer || Faded.ContainsKey(r) || r.GetComponentInParent<WispLife>() != null) return;
            var mb = r.sharedMaterials;
            Faded[r] = mb;
            Dress(r, mb);
        }

        private static void Dress(Renderer r, UnityEngine.Material[] orig)
        {
            if (r == null || orig == null) return;
            var sh = GhostShader();
            if (_over)
            {
                // the ghost of the last material goes on top of the originals
                if (orig.Length == 0) return;
                // An extra material beyond the submesh count is drawn again over the last submesh,
                // which is what lays the ghost on top.
                var mx = new UnityEngine.Material[orig.Length + 1];
                for (int i = 0; i < orig.Length; i++) mx[i] = orig[i];
                // Only the last material gets a ghost layer, so a renderer with several submeshes
                // is overlaid on its last one only.
                mx[orig.Length] = Ghost(orig[orig.Length - 1], sh);
                r.sharedMaterials = mx;
                return;
            }
            var m = new UnityEngine.Material[orig.Length];
            for (int i = 0; i < orig.Length; i++) m[i] = Ghost(orig[i], sh);
            r.sharedMaterials = m;
        }

        // Gear put on while hidden: another player's new parts are hidden too, ours are faded on the spot.
        internal static void NewGear(VisEquipment ve, GameObject go)
        {
            // Nothing to do when nobody is hidden and our own fade is at rest.
            if (go == null || ve == null || (!Anyone && _k <= 0f)) return;
            var hum = ve.GetComponent<Player>();
            if (hum == null) return;
            if (hum == Player.m_localPlayer)
            {
                if (_k <= 0f || SelfOpacity >= 0.999f || GhostShader() == null) return;
                foreach (var r in go.GetComponentsInChildren<Renderer>(true)) Fade(r);
                return;
            }
            List<Renderer> list;
            // Only players already hidden get their new gear hidden; the next poll of TickOthers
            // picks up the rest.
            if (!Hidden.TryGetValue(hum, out list)) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null && r.enabled) { r.enabled = false; list.Add(r); }
            }
        }

        /// <summary>
        /// Restores the originals and resets _k and _over, so the next cast starts from a fresh
        /// overlay phase.
        /// </summary>
        private static void Unfade()
        {
            foreach (var kv in Faded) if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
            Faded.Clear();
            _k = 0f;
            _over = true;
        }

        // The first transparent shader this client supports, looked up once.
        private static Shader GhostShader()
        {
            // The lookup runs once even when it fails, so a missing shader is logged once and null
            // is returned from then on.
            if (_shaderLooked) return _ghostShader;
            _shaderLooked = true;
            foreach (var name in new[] { "Legacy Shaders/Transparent/Diffuse", "Standard", "Sprites/Default" })
            {
                var sh = Shader.Find(name);
                if (sh == null || !sh.isSupported) continue;
                _ghostShader = sh;
                _standard = name == "Standard";
                if (Plugin.Instance != null) Plugin.Instance.Log("Shadow: you look see-through with " + name);
                return sh;
            }
            if (Plugin.Instance != null) Plugin.Instance.Log("Shadow: no transparent shader found, you look as usual");
            return null;
        }

        // A dark see-through copy of a material, made once per original.
        private static UnityEngine.Material Ghost(UnityEngine.Material src, Shader sh)
        {
            if (src == null) return null;
            UnityEngine.Material gm;
            // A ghost destroyed elsewhere is rebuilt instead of handing back a dead material.
            if (Ghosts.TryGetValue(src, out gm) && gm != null) return gm;
            gm = new UnityEngine.Material(sh);
            gm.name = src.name + " (shadow)";
            gm.hideFlags = HideFlags.HideAndDontSave;
            if (src.HasProperty("_MainTex"))
            {
                gm.mainTexture = src.mainTexture;
                gm.mainTextureScale = src.mainTextureScale;
                gm.mainTextureOffset = src.mainTextureOffset;
            }
            var c = src.HasProperty("_Color") ? src.color : Color.white;
            // Colour is darkened to 14–20 % of the original plus a small blue-leaning offset;
            // alpha starts at 0 and is driven by TickSelf.
            gm.color = new Color(c.r * 0.14f + 0.02f, c.g * 0.15f + 0.025f, c.b * 0.2f + 0.045f, 0f);
            if (_standard)
            {
                // These settings put the Standard shader into its fade blend mode; without the
                // keywords and blend factors the alpha would be ignored.
                gm.SetFloat("_Mode", 2f);
                gm.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                gm.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                gm.SetInt("_ZWrite", 1);
                gm.DisableKeyword("_ALPHATEST_ON");
                gm.EnableKeyword("_ALPHABLEND_ON");
                gm.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            // 3000 is the transparent queue, drawn after opaque geometry.
            gm.renderQueue = 3000;
            Ghosts[src] = gm;
            return gm;
        }

        internal static void ResetLook()
        {
            Unfade();
            foreach (var gm in Ghosts.Values)
            {
                if (gm != null) UnityEngine.Object.Destroy(gm);
            }
            Ghosts.Clear();
            // Show removes entries, so the keys are copied before looping.
            foreach (var p in new List<Player>(Hidden.Keys)) if (p != null) Show(p);
            Hidden.Clear();
            HiddenLights.Clear();
        }

        // Whether any renderer under this object currently wears the shadow.
        internal static bool Fading(GameObject go)
        {
            if (go == null || Faded.Count == 0) return false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) if (Faded.ContainsKey(r)) return true;
            return false;
        }
    }
}
