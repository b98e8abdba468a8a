using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    static class Shadow
    {
        internal const string EffectName = "RavenWatch_Shadow";
        internal static readonly int Hash = "RavenWatch_Shadow".GetStableHashCode();

        internal static float Seconds = 15f;
        internal static float SecondsTop = 35f;
        internal static float StrikeMultiplier = 3f;
        internal static float StrikeGoldI = 4f;
        internal static float StrikeGoldII = 5f;
        internal static bool Stun = true;
        // Off by default because the old game never lets a shadow fool a
        // boss at all. This is a choice offered on a card, not a change
        // to the rules.
        internal static bool FoolsBosses = false;

        /// <summary>How visible you stay to yourself while in shadow.
        /// 0.8 keeps most of your look so the fourth-person camera and
        /// your own fights are easy to see (asked for, v2.6.7); what the
        /// shadow hides is other people's eyes, thrust and stamina bar.
        /// Set to 0 to vanish for everyone, yourself included.</summary>
        internal static float SelfOpacity = 0.8f;

        const string Key = EffectName;
        const string RpcFx = EffectName + "Fx";
        const string RpcIn = EffectName + "In";
        const float StrikeWindow = 3f;
        const float CleaveWindow = 0.3f;
        const string MurkKey = "RavenWatch_Murk";
        /// <summary>Stepping twice per step is the ability's whole text.</summary>
        internal static int StepsPer = 2;
        internal static float StepReach = 15f;
        const float DarkPart = 0.6f;

        static SE_Stats _template;
        static readonly HashSet<Character> InShadow = new HashSet<Character>();
        static readonly Dictionary<Player, Veil> Hidden = new Dictionary<Player, Veil>();
        // Meshes that are not under the player, the shaft on a thrown
        // spear: the old game anchors a projectile to whoever cast it, so
        // the ghost has to follow the anchor instead of the launcher.
        static readonly List<KeyValuePair<GameObject, Player>> Outsiders =
            new List<KeyValuePair<GameObject, Player>>();
        static readonly List<Renderer> ScanR = new List<Renderer>();
        static readonly List<Light> ScanL = new List<Light>();
        static readonly List<AudioSource> ScanA = new List<AudioSource>();
        static readonly Dictionary<Renderer, Material[]> Faded = new Dictionary<Renderer, Material[]>();
        static readonly Dictionary<Material, Material> Ghosts = new Dictionary<Material, Material>();
        internal static float FadeInSeconds = 1.7f;
        internal static float FadeOutSeconds = 0.8f;
        static bool _wasOn;
        static bool _revealed;
        static float _strikeUntil;
        // The window opens when the blow LANDS, not when it is yours to
        // give: one swing can hit the same creature several times, the
        // first thing hit is not always the target, and some weapons
        // deal real damage in two events (poison or burning instants).
        static float _firstHit = -1f;
        static readonly HashSet<Character> InMurk = new HashSet<Character>();
        static bool _murk;
        static int _steps;
        static int _stepMask;
        static readonly FieldInfo MaxAir = AccessTools.Field(typeof(Character), "m_maxAirAltitude");

        sealed class Veil
        {
            internal readonly List<Renderer> R = new List<Renderer>();
            internal readonly List<Behaviour> L = new List<Behaviour>();
            internal readonly List<AudioSource> A = new List<AudioSource>();
        }

        internal static float Duration()
        {
            // Rounds to the nearest whole second: 15 × 1.2 = 18 stays 18, and 15 × 1.23 = 18.45
            // becomes 18.
            return Mathf.Floor(Trust.LerpGift("shadow", Seconds, SecondsTop)
                               * GiftUp.Power("shadow") + 0.5f);
        }

        /// <summary>Level III doubles whatever I or II gave.</summary>
        internal static float StrikeAt(int lv)
        {
            float s = Mathf.Max(1f, lv >= 2 ? StrikeGoldII
                  : lv == 1 ? StrikeGoldI : StrikeMultiplier);
            return lv >= 3 ? s * 2f : s;
        }

        /// <summary>The hint should show what the next blow will do, not
        /// what level one does - they were one fixed number before gifts.</summary>
        internal static float StrikeNow()
        {
            return StrikeAt(GiftUp.Level("shadow"));
        }

        internal static bool Anyone
        {
            get { return InShadow.Count > 0 || InMurk.Count > 0; }
        }

        internal static void Murk(Player p, bool on)
        {
            // Only a real change goes further, so the flag is not re-sent every call. The single
            // _murk flag tracks the local player only.
            if (p == null || _murk == on) return;
            _murk = on;
            if (on) InMurk.Add(p); else InMurk.Remove(p);
            NetFlag.Set(p, MurkKey, on);
            // Casting shifts everyone's line of sight to you; the graces
            // are what stop a sword being drawn in the same frame.
            if (on) Calm(p);
        }

        internal static bool On(Player p)
        {
            return p != null && p.GetSEMan().HaveStatusEffect(Hash);
        }

        internal static void Register()
        {
            RavenFx.Register(RpcFx, Spawn);
            RavenFx.Register(RpcIn, Feathers.In);
        }

        internal static void Start(Player p, float seconds = -1f)
        {
            SE_Stats se = RavenFx.Template(ref _template, EffectName);
            se.m_name = Lang.W("Тінь");
            se.m_tooltip = Lang.F("Тебе не бачать і не чують. Удар, постріл чи закляття знімуть тінь, а перший удар — з тіні: ×{0} шкоди{1}",
                StrikeNow().ToString("0.#"),
                Stun ? Lang.T(" і ворог приголомшений") : "");
            se.m_icon = AbilityIcons.ForEffect("shadow", false);
            se.m_ttl = Mathf.Max(1f, seconds > 0f ? seconds : Duration());
            p.GetSEMan().AddStatusEffect(se, true);
            _wasOn = true;
            _revealed = false;
            // A fresh shadow clears any open strike window, the hit stamp and the steps used.
            _strikeUntil = 0f;
            _firstHit = -1f;
            _steps = 0;
            Publish(p);
            Mark(p, true);
            RavenFx.Broadcast(RpcIn, p, Feathers.In);
            Calm(p);
        }

        static int StepMask
        {
            get
            {
                // The mask is built once on first use. A zero mask means it has not been built
                // yet.
                if (_stepMask == 0)
                    _stepMask = LayerMask.GetMask("Default", "static_solid", "terrain",
                        "piece", "Default_small", "vehicle");
                return _stepMask;
            }
        }

        /// <summary>Stepping twice: a short blink along the look ray,
        /// refused onto void, a wall you cannot stand in, or deep water.
        /// Shares the burn point's landing conventions.</summary>
        internal static void Step(Player p)
        {
            if (p == null || !On(p)) return;
            if (_steps >= StepsPer)
            {
                RavenMsg.Center(p, Lang.T("Кроків тінню більше нема, але тінь ще тримає"), 1);
                return;
            }
            if (p.IsAttached() || p.InWater()) { RavenMsg.Center(p, Lang.T("Тінь туди не веде"), 1); return; }
            Vector3 to;
            if (!StepPoint(p, out to)) { RavenMsg.Center(p, Lang.T("Тінь туди не веде"), 1); return; }

            // Counted only after every refusal has passed, so a refused blink never uses up one of
            // the StepsPer steps.
            _steps++;
            RavenFx.Broadcast(RpcFx, p, Spawn);
            Rigidbody rb = p.GetComponent<Rigidbody>();
            // Moves both the transform and the rigidbody and zeroes velocity. Otherwise physics
            // could pull the body back or carry the old momentum through the blink.
            p.transform.position = to;
            if (rb != null)
            {
                rb.position = to;
                rb.linearVelocity = Vector3.zero;
            }
            // Sets the tracked air altitude to the landing height, so the drop from the old height
            // is not carried over.
            if (MaxAir != null) MaxAir.SetValue(p, to.y);
            RavenFx.Broadcast(RpcIn, p, Feathers.In);
            Calm(p);
            p.Message(MessageHud.MessageType.Center,
                Lang.F("Крок тінню ({0} з {1})", _steps, StepsPer), 0, null);
        }

        /// <summary>The point the look ray reaches, blocked like the
        /// burn point's landscape line, then taken to the ground with
        /// three refusals: void, a wall you cannot stand in, and deep
        /// water (shallows stay walkable).</summary>
        static bool StepPoint(Player p, out Vector3 to)
        {
            to = p.transform.position;
            Vector3 look = GameCamera.instance != null
                ? GameCamera.instance.transform.forward : p.transform.forward;
            Vector3 eye = p.transform.position + Vector3.up * 1.2f;
            float reach = StepReach;
            RaycastHit hit;
            if (Physics.SphereCast(eye, 0.35f, look, out hit, reach, StepMask))
                reach = Mathf.Max(0f, hit.distance - 0.4f);
            // A blink shorter than 2 m is refused rather than spent.
            if (reach < 2f) return false;
            Vector3 far = eye + look * reach;
            // Drops from 0.5 above the far point, up to 40 down. No ground in that span counts as
            // void.
            if (!Physics.Raycast(far + Vector3.up * 0.5f, Vector3.down, out hit, 40f, StepMask))
                return false;
            to = hit.point + Vector3.up * 0.05f;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Refuses a landing more than 0.3 below the water level. Shallows just under the
            // surface stay allowed, and points at or above 1000 height skip the water test.
            if (to.y < water - CleaveWindow && to.y < 1000f) return false;
            // A 0.3-radius capsule from 0.5 to 1.6 above the landing must be free of solid layers,
            // or the spot is a wall.
            return !Physics.CheckCapsule(to + Vector3.up * 0.5f,
                to + Vector3.up * 1.6f, 0.3f, StepMask);
        }

        /// <summary>Whatever takes the shadow off: the first hit while it
        /// lasts, the end of its time on its own, death.</summary>
        internal static void Reveal(Player p, bool strike)
        {
            if (!On(p)) return;
            // Marks this exit as deliberate, so Tick does not also show the "faded" message.
            _revealed = true;
            if (strike)
            {
                // Striking opens a 3 s window for the multiplied blow. The hit stamp is cleared so
                // the first landed hit starts the cleave window.
                _strikeUntil = Time.time + StrikeWindow;
                _firstHit = -1f;
            }
            p.GetSEMan().RemoveStatusEffect(Hash, true);
            Mark(p, false);
            Publish(p);
            RavenFx.Broadcast(RpcFx, p, Spawn);
        }

        internal static void Reset() {
            InShadow.Clear();
            InMurk.Clear();
            _murk = false;
            _wasOn = false;
            _revealed = false;
            _strikeUntil = 0f;
            _firstHit = -1f;
            if (_orbit != null) UnityEngine.Object.Destroy(_orbit.transform.parent != null ? _orbit.transform.parent.gameObject : _orbit.gameObject);
            _orbit = null;
        }

        // The ability's own sparks track their burst so they stop when the
        // effect ends rather than playing on a port forever.
        static UnityEngine.ParticleSystem _orbit;

        static float _nextLook;

        /// <summary>Runs for every player on every machine. Our own
        /// truth stays with the stat effect, so an exit by timer or by
        /// striking is noticed where the effect actually ended; other
        /// players follow the network flag.</summary>
        internal static void Tick(Player p)
        {
            bool now = On(p);
            // The local player's set membership follows the status effect each tick. Other players
            // are marked in TickOthers from the network flag.
            Mark(p, now);
            TickSelf(p, now);
            // The sparks are made once per shadow and released when it ends, so none are left
            // behind.
            if (now && _orbit == null && !p.IsDead()) _orbit = Feathers.Orbit(p);
            else if (!now && _orbit != null) { Feathers.Release(_orbit); _orbit = null; }
            // Runs on the frame the effect disappears, whether by timer, strike or death, and
            // publishes the off state once.
            if (_wasOn && !now)
            {
                Publish(p);
                if (!_revealed && !p.IsDead())
                {
                    // The old game stays silent about which of its own first-person
                    // effects ended and which needs 30 seconds of hovering to notice -
                    // this one makes the moment it gives back readable, in the same
                    // centre-and-log place a streak breaking uses.
                    RavenFx.Broadcast(RpcFx, p, Spawn);
                    p.Message(MessageHud.MessageType.Center,
                        Lang.T("Тінь розвіялась"));
                }
            }
            _wasOn = now;
        }

        /// <summary>Every player publishes so every other machine drops
        /// the hero, the off message included.</summary>
        internal static void Publish(Player p)
        {
            if (p != null) NetFlag.Set(p, Key, On(p));
        }

        // Kept as a flag because the attitude patch is where players
        // become invisible to creatures. It must NOT also hide anything
        // that decides whether you are a good catch: being PICKED, and
        // keeping your place in the scan, read who is vulnerable, and a
        // seat held by a machine nobody can see on is a seat nobody's
        // hand will mean.
        internal static bool Flagged(Character c)
        {
            // The count check skips the hash lookup in the common case where nobody is in shadow.
            return c != null && InShadow.Count > 0 && InShadow.Contains(c);
        }

        static void Mark(Character c, bool on)
        {
            if (on) InShadow.Add(c); else InShadow.Remove(c);
        }

        internal static bool HiddenFrom(Character target, Transform me)
        {
            // Returns false unless the target is in shadow or in murk.
            if (!Anyone || (!InShadow.Contains(target) && !InMurk.Contains(target))) return false;
            // Bosses see through the shadow unless FoolsBosses is set. With no looker transform to
            // test, the target stays hidden.
            if (FoolsBosses || me == null) return true;
            Character ai = me.GetComponent<Character>();
            return ai == null || !ai.IsBoss();
        }

        /// <summary>Everything already watching forgets you at once, and
        /// every creature is held back a beat: the ghost takes a second
        /// moment to thin (Tick), but the shadow's own cue is the flag -
        /// and the attitude patch reads the flag the frame it is raised,
        /// so without this a crossbow drawn on you as you step out is it
        /// still NOTICING you (the holder calms and the game sets it
        /// down, v2.6.7). Casting changes the same question for
        /// everyone: you were in the open a moment ago (v2.6.23).</summary>
        static void Calm(Player p)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                MonsterAI ai = c != null ? c.GetBaseAI() as MonsterAI : null;
                if (ai != null) ShadowSensePatch.Forget(ai, p);
            }
        }

        internal static bool Strikes(Character target)
        {
            Player local = Player.m_localPlayer;
            // Only the local player's blows on creatures qualify. Players and the attacker
            // themself never do.
            if (local == null || target == null || target == local || target.IsPlayer()) return false;
            // Bosses take normal damage unless FoolsBosses is set.
            if (target.IsBoss() && !FoolsBosses) return false;
            if (Time.time >= _strikeUntil) return false;
            // Arm on damage-landed, not at the press.
            if (_firstHit < 0f) _firstHit = Time.time;
            else if (Time.time - _firstHit > CleaveWindow) { _strikeUntil = 0f; return false; }
            return true;
        }

        internal static void StrikeFx(Character target, HitData hit)
        {
            try
            {
                // Any failure while playing the effect is swallowed, so a missing effect never
                // stops the hit.
                if (target.m_backstabHitEffects != null)
                    RavenFx.Own(target.m_backstabHitEffects,
                        hit.m_point, Quaternion.identity, target.transform);
            }
            catch (Exception) { }
        }

        /// <summary>The effect seen by everyone when the shadow is entered,
        /// stepped through or left: the raven's despawn effect and a pair
        /// of rings at the player.</summary>
        static void Spawn(Player p)
        {
            try
            {
                Raven v = Shoulder.Template(false);
                Vector3 at = p.transform.position + Vector3.up * 1.1f;
                if (v != null && v.m_despawnEffect != null)
                    RavenFx.Own(v.m_despawnEffect, at, p.transform.rotation, null, 1.4f);
                // A ring either side of the exit - ash going, light back -
                // the same two-ring shape fade uses, so the two effects
                // that are mirrors of each other look like it.
                LastChance.Ring(at, new Color(0.08f, 0.08f, 0.1f, 1f), new Color(0.25f, 0.25f, 0.3f, 1f));
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Shadow effect failed: " + ex.Message);
            }
        }

        // ----- your own fog: off for you, ghost for everyone else ------
        // Everything visual hangs under the player (the body, and the
        // weapon through VisEquipment's rightItemInstance/leftItemInstance).
        // EXCEPT a spear once it is THROWN: the game anchors the flying
        // weapon to whoever launched it, so the shaft leaves you and
        // travels on its own. OnAttackThrow registers each one here, and
        // the ghosting follows the anchor for as long as the shaft is in
        // the world - the hand, and the ball it throws, go with it.
        internal static void Outside(GameObject go, Player owner)
        {
            if (go != null && owner != null)
                Outsiders.Add(new KeyValuePair<GameObject, Player>(go, owner));
        }

        internal static void TickOthers()
        {
            // A network poll each, a scan of player characters this often:
            // the flags are read once here and from this own cache
            // everywhere else, so the attitude and scan patches - which
            // run per creature per frame - never touch the network.
            if (Time.time < _nextLook) return;
            // Polls every 0.1 s while someone is hidden, otherwise every 0.25 s.
            _nextLook = Time.time + (Hidden.Count > 0 ? 0.1f : 0.25f);
            Player local = Player.m_localPlayer;
            // Drops destroyed characters, which Unity reports as null, so the sets do not keep
            // dead entries.
            InShadow.RemoveWhere(c => c == null);
            InMurk.RemoveWhere(c => c == null);
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == local) continue;
                bool s = NetFlag.Get(o, Key);
                Mark(o, s);
                if (NetFlag.Get(o, MurkKey)) InMurk.Add(o); else InMurk.Remove(o);
                // Hide is repeated on every poll while the flag holds. This catches renderers that
                // appeared since, and HideUnder skips the ones already off.
                if (s) Hide(o);
                else if (Hidden.ContainsKey(o)) Show(o);
            }
            List<Player> gone = null;
            foreach (Player p in Hidden.Keys)
                if (p == null) { if (gone == null) gone = new List<Player>(); gone.Add(p); }
            if (gone != null) foreach (Player p in gone) Hidden.Remove(p);
            Outsiders.RemoveAll(
                kv => kv.Key == null || kv.Value == null);
        }

        static void Hide(Player o)
        {
            Veil v;
            if (!Hidden.TryGetValue(o, out v))
            {
                v = new Veil();
                Hidden[o] = v;
            }
            HideUnder(o.gameObject, v);
            // Their weapons live beside the tree, not in it: the old game
            // parents them to the attachment points of the model, so a
            // ghosted body floating alone while a sword kept shining gives
            // the shadow away.
            for (int hand = 0; hand < 2; hand++)
            {
                GameObject gear = Shoulder.ModelOf(o, hand == 1);
                if (gear != null && !gear.transform.IsChildOf(o.transform))
                    HideUnder(gear, v);
            }
            // So do whatever is beside them in the world: a spear once it
            // has been thrown, and the light and sound it carries there.
            foreach (KeyValuePair<GameObject, Player> kv in Outsiders)
                if (kv.Value == o && kv.Key != null) HideUnder(kv.Key, v);
        }

        static void HideUnder(GameObject root, Veil v)
        {
            root.GetComponentsInChildren<Renderer>(true, ScanR);
            foreach (Renderer r in ScanR)
                if (r != null && r.enabled) { r.enabled = false; v.R.Add(r); }
            root.GetComponentsInChildren<Light>(true, ScanL);
            foreach (Light l in ScanL)
                if (l != null && l.enabled) { l.enabled = false; v.L.Add(l); }
            root.GetComponentsInChildren<AudioSource>(true, ScanA);
            foreach (AudioSource a in ScanA)
                if (a != null && !a.mute) { a.mute = true; v.A.Add(a); }
        }

        static void Show(Player o)
        {
            // Indexes directly. Callers only reach this with a player already in Hidden.
            Veil v = Hidden[o];
            foreach (Renderer r in v.R) if (r != null) r.enabled = true;
            foreach (Behaviour l in v.L) if (l != null) l.enabled = true;
            foreach (AudioSource a in v.A) if (a != null) a.mute = false;
            Hidden.Remove(o);
        }

        /// <summary>A body is already ghosted if any of its renderers are -
        /// the flag a NEW copy (re-equip, view swap) is checked against, so
        /// a copy arriving mid-fade joins the fade instead of snapping on.</summary>
        internal static bool Fading(GameObject go)
        {
            if (go == null || Faded.Count == 0) return false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                if (Faded.ContainsKey(r)) return true;
            return false;
        }

        /// <summary>
        /// Smoothstep: 0 and 1 map to themselves with flat ends, and 0.25 maps to 0.15625.
        /// </summary>
        static float Ease(float u) { return u * u * (3f - 2f * u); }

        /// <summary>Our own body thins into the world over about a second
        /// and back out when the shadow ends, using the same ghosting the
        /// others get - one timed step, so the fade is continuous from any
        /// state (a vanish that ends mid-fade turns straight around). Skips
        /// straight to opaque when the new material cannot be built, as
        /// Hide always has.</summary>
        static void TickSelf(Player p, bool on)
        {
            // At full self opacity, or with no transparent shader, the body is restored and the
            // fade state held at zero.
            if (SelfOpacity >= 0.999f || GhostShader() == null)
            {
                if (Faded.Count > 0) Unfade();
                _k = 0f;
                return;
            }
            if (!on && _k <= 0f)
            {
                if (Faded.Count > 0) Unfade();
                return;
            }
            float was = _k;
            // The step per frame is deltaTime over the fade time, so a full fade in takes
            // FadeInSeconds (1.7 s). Direction can turn around mid-way without a jump. The 0.05
            // floor avoids division by zero.
            _k = Mathf.MoveTowards(_k, on ? 1f : 0f,
                Time.deltaTime / Mathf.Max(0.05f, on ? FadeInSeconds : FadeOutSeconds));
            if (_k <= 0f) { Unfade(); return; }
            // A fade starting from zero scans the body at once instead of waiting for the 0.25 s
            // throttle.
            if (was <= 0f) _nextSelf = 0f;
            bool over = _k < DarkPart;
            // Crossing DarkPart switches every faded renderer between the ghost-pass-on-top look
            // and the fully ghosted look.
            if (over != _over)
            {
                _over = over;
                foreach (var kv in Faded) Dress(kv.Key, kv.Value);
            }
            if (Time.time >= _nextSelf)
            {
                _nextSelf = Time.time + 0.25f;
                p.GetComponentsInChildren<Renderer>(false, ScanR);
                foreach (Renderer r in ScanR) Fade(r);
            }
            // One phase of the loop is the dark and back; fade the ghost's
            // prepared alpha in that phase, straight to the player's OWN
            // opacity in the return.
            float e = over
                ? Ease(_k / DarkPart)
                : Mathf.Lerp(1f, Mathf.Clamp01(SelfOpacity), Ease((_k - DarkPart) / (1f - DarkPart)));
            foreach (Material m in Ghosts.Values)
            {
                if (m == null) continue;
                Color c = m.color;
                if (!Mathf.Approximately(c.a, e)) { c.a = e; m.color = c; }
            }
        }

        static void Fade(Renderer r)
        {
            // Particle renderers and anything under a WispLife keep their materials. Each renderer
            // is recorded once, with its original materials, so Unfade can restore them.
            if (r == null || r is ParticleSystemRenderer || Faded.ContainsKey(r)
                || r.GetComponentInParent<WispLife>() != null) return;
            Material[] orig = r.sharedMaterials;
            Faded[r] = orig;
            Dress(r, orig);
        }

        static void Dress(Renderer r, Material[] orig)
        {
            if (r == null || orig == null) return;
            Shader sh = GhostShader();
            if (_over)
            {
                // The original materials stay and one ghost pass of the
                // last material is drawn on top of them.
                if (orig.Length == 0) return;
                // One extra slot holds the ghost copy of the last material. With no materials
                // there is nothing to copy, so the renderer is left as it is.
                Material[] m = new Material[orig.Length + 1];
                for (int i = 0; i < orig.Length; i++) m[i] = orig[i];
                m[orig.Length] = Ghost(orig[orig.Length - 1], sh);
                r.sharedMaterials = m;
                return;
            }
            Material[] g = new Material[orig.Length];
            for (int i = 0; i < orig.Length; i++) g[i] = Ghost(orig[i], sh);
            r.sharedMaterials = g;
        }

        /// <summary>Hooked on every visual copy's registration, so the
        /// thrown shaft's meshes are ghosted the frame the weapon applies
        /// them, and fresh gear of a player this client is hiding joins
        /// that player's disappearance.</summary>
        internal static void NewGear(VisEquipment ve, GameObject go)
        {
            // Nothing to do when nobody is in shadow and our own body is fully visible.
            if (go == null || ve == null || (InShadow.Count == 0 && _k <= 0f)) return;
            Player p = ve.GetComponent<Player>();
            if (p == null) return;
            if (p == Player.m_localPlayer)
            {
                // Own gear applied mid-fade joins the fade at the current
                // opacity (Fade reads the scratch); at full opacity nothing
                // is needed - the re-equip pass is the next Tick.
                if (_k <= 0f || SelfOpacity >= 0.999f || GhostShader() == null) return;
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) Fade(r);
                return;
            }
            Veil v;
            if (Hidden.TryGetValue(p, out v)) HideUnder(go, v);
        }

        /// <summary>Every faded renderer gets its own materials back.</summary>
        static void Unfade()
        {
            foreach (var kv in Faded)
                if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
            Faded.Clear();
            _k = 0f;
            // Back to true so the next fade starts in the overlay phase, matching the alpha
            // formula at small _k.
            _over = true;
        }

        // ----- our own body thinning out ------------------------------
        // The same translucent material, built on demand, and dropped
        // when the look is reset. A renderer whose material cannot be
        // built simply keeps its own and shows at full opacity.
        static Shader _ghostShader;
        static bool _shaderLooked;
        static bool _standard;

        internal static void ResetLook()
        {
            Unfade();
            foreach (Material m in Ghosts.Values)
                if (m != null) UnityEngine.Object.Destroy(m);
            Ghosts.Clear();
            // Copies the keys first, because Show removes from Hidden while the loop runs.
            foreach (Player p in new List<Player>(Hidden.Keys))
                if (p != null) Show(p);
            Hidden.Clear();
            Outsiders.Clear();
        }

        /// <summary>One step toward (true) or away from (false) the dark -
        /// 0..1, the easing owned by Tick - and the fade follows the body
        /// as gear comes and goes.</summary>
        static float _k;

        static bool _over = true;

        /// <summary>While a look is in place Tick re-checks on its own
        /// (see Tick's throttle): a process that steps gear materials
        /// elsewhere - EmoteFx.Step runs AFTER LateUpdate - can show a
        /// renderer the frame a fade applied, which is a frame, where the
        /// old hide-only pass could wait until your gear came off.</summary>
        static float _nextSelf;

        static Material Ghost(Material src, Shader sh)
        {
            if (src == null) return null;
            Material mat;
            // One ghost per source material is cached and shared. All of them get their alpha set
            // together in TickSelf.
            if (Ghosts.TryGetValue(src, out mat) && mat != null) return mat;
            mat = new Material(sh);
            mat.name = src.name + " (shadow)";
            // Kept out of the scene and out of saving. ResetLook destroys these explicitly.
            mat.hideFlags = HideFlags.HideAndDontSave;
            if (src.HasProperty("_MainTex"))
            {
                mat.mainTexture = src.mainTexture;
                mat.mainTextureScale = src.mainTextureScale;
                mat.mainTextureOffset = src.mainTextureOffset;
            }
            // A darkened version of the original tint with a faint neutral
            // lift keeps the texture readable at near-zero alpha.
            Color tint = src.HasProperty("_Color") ? src.color : Color.white;
            // White gives a dark bluish tint of (0.16, 0.175, 0.245). Alpha starts at 0, so a new
            // ghost is invisible until TickSelf sets it.
            mat.color = new Color(tint.r * 0.14f + 0.02f, tint.g * 0.15f + 0.025f,
                                  tint.b * 0.20f + 0.045f, 0f);
            if (_standard)
            {
                mat.SetFloat("_Mode", 2f);
                // These are Unity's SrcAlpha and OneMinusSrcAlpha blend factors with the
                // alpha-blend keyword, the Standard shader's fade setup.
                mat.SetInt("_SrcBlend", 5);
                mat.SetInt("_DstBlend", 10);
                mat.SetInt("_ZWrite", 1);
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.EnableKeyword("_ALPHABLEND_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            // 3000 is Unity's Transparent queue, drawn after opaque geometry.
            mat.renderQueue = 3000;
            Ghosts[src] = mat;
            return mat;
        }

        static Shader GhostShader()
        {
            // The search runs once. A failure is remembered too, so later calls return null
            // without searching.
            if (_shaderLooked) return _ghostShader;
            _shaderLooked = true;
            string[] names = { "Legacy Shaders/Transparent/Diffuse", "Standard",
                               "Sprites/Default" };
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                if (s == null || !s.isSupported) continue;
                _ghostShader = s;
                _standard = n == "Standard";
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Shadow: you look see-through with " + n);
                return s;
            }
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Shadow: no transparent shader found, you look as usual");
            return null;                     // leave the body alone for good
        }
    }

    /// <summary>The same cheap test the whole mod shares, consulted by the
    /// two inputs of every attitude decision - sight and hearing.</summary>
    [HarmonyPatch(typeof(BaseAI), "CanSeeTarget",
        new Type[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float),
                     typeof(bool), typeof(bool), typeof(Character) })]
    static class ShadowSeePatch
    {
        static bool Prefix(Transform me, Character target, ref bool __result)
        {
            try
            {
                long t0 = Perf.On ? Perf.Now : 0L;
                bool hidden = Shadow.HiddenFrom(target, me);
                if (Perf.On) Perf.Add(t0, 4);
                // Returning false skips the game's own check and answers "cannot see". An
                // exception returns true so the original method runs.
                if (!hidden) return true;
                __result = false;
                return false;
            }
            catch (Exception e) { PatchGuard.Fail("ShadowSeePatch", e); return true; }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new Type[] { typeof(Transform), typeof(float), typeof(Character) })]
    static class ShadowHearPatch
    {
        static bool Prefix(Transform me, Character target, ref bool __result)
        {
            try
            {
                // Same rule as sight: hidden targets cannot be heard, and everything else goes to
                // the game's own test.
                if (!Shadow.HiddenFrom(target, me)) return true;
                __result = false;
                return false;
            }
            catch (Exception e) { PatchGuard.Fail("ShadowHearPatch", e); return true; }
        }
    }

    /// <summary>CanSeeTarget and CanHearTarget are only the door the
    /// question goes through: scan and patrol pass their own ranges and
    /// read transform.forward for the cone, and the moment the target is
    /// chosen everything downstream is told it is visible. This reads the
    /// flag once the whole question is settled and, for people the
    /// shadow hides, says no again - and lets a target that had slipped
    /// away be forgotten the same frame.</summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    static class ShadowSensePatch
    {
        static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            try
            {
                // When the target field could not be found, or nobody is hidden, the game's result
                // stands.
                if (!AiTarget.Known || !Shadow.Anyone) return;
                Character t = AiTarget.Of(__instance);
                if (t == null || !Shadow.HiddenFrom(t, __instance.transform)) return;
                canHearTarget = false;
                canSeeTarget = false;
                Forget(__instance, t);
            }
            catch (Exception e) { PatchGuard.Fail("ShadowSensePatch", e); }
        }

        /// <summary>Only one machine may decide a creature's target, so
        /// only its owner clears it: everyone else calms when the flag
        /// reaches them.</summary>
        internal static void Forget(MonsterAI ai, Character who)
        {
            // Only clears a creature that is targeting this character and still cannot perceive
            // it.
            if (ai == null || AiTarget.Of(ai) != who) return;
            if (!Shadow.HiddenFrom(who, ai.transform)) return;
            ZNetView nv = ai.GetComponent<ZNetView>();
            // Only the machine that owns the creature writes its target. Others leave it alone,
            // because their writes would conflict.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            AiTarget.Set(ai, null);
            // Clearing the memory is not clearing the ALERT: a creature
            // that already noticed you keeps "sensed player" raised, and
            // the game's very next update rebuilds the scan from that
            // raised flag, so the alert is lowered here as well.
            AiTarget.Calm(ai);
        }
    }
    
}
