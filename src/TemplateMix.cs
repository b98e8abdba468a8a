/*
 * Blends flight templates, stores particle-effect definitions as plain text, and runs the Fury
 * attack-speed buff for the local player. TemplateMix holds an outgoing and incoming template plus
 * a queued one, and its weight advances only through Tick. RavenFxDef turns a definition into
 * keyed text lines and parses it back, so that text is also how it copies itself. Fury applies a
 * status effect, scales animator speed and bow-draw and reload timers through the Harmony patches
 * at the end, and broadcasts its visual and sound by RPC. A guardian-power activation can be
 * swapped for the Fury burst within a short window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    // Crossfade between two flight templates. A new template is first held as
    // pending and only becomes the target once committed; the weight then runs
    // from the old template to the new one over the blend time.
    internal sealed class TemplateMix {
        /// <summary>
        /// From is faded out and To faded in; either may be null, which counts as no template on
        /// that side.
        /// </summary>
        internal FlightTemplate From;
        internal FlightTemplate To;
        internal float W = 1f;
        /// <summary>
        /// Queued template, kept apart from To so a request can wait before a blend starts;
        /// _hasPending is needed because null is a valid request meaning no template.
        /// </summary>
        private FlightTemplate _pending;
        private bool _hasPending;
        private float _pendingAge;

        internal bool Active { get { return From != null || To != null || _hasPending; } }
        internal bool Waiting { get { return _hasPending; } }
        /// <summary>
        /// True once a queued request has waited more than one second of Tick time.
        /// </summary>
        internal bool Due { get { return _hasPending && _pendingAge > 1f; } }
        /// <summary>
        /// The template that will end up in To: the queued one if any, else the current target.
        /// </summary>
        internal FlightTemplate Wanted { get { return _hasPending ? _pending : To; } }

        internal void Request(FlightTemplate t) {
            // Repeating the latest request does nothing, so calling this every frame leaves the
            // pending age running instead of resetting it.
            if (_hasPending ? ReferenceEquals(t, _pending) : ReferenceEquals(t, To)) return;
            _pending = t;
            _hasPending = true;
            _pendingAge = 0f;
        }

        internal void Commit() {
            if (!_hasPending) return;
            // The side that currently dominates is kept as the new source: at W 0.7 from A to B,
            // committing C blends from B to C; at W 0.3 it blends from A to C.
            From = W >= 0.5f ? To : From;
            To = _pending;
            W = 0f;
            _hasPending = false;
            // Committing the template already being faded out skips the blend and jumps straight
            // to full weight.
            if (ReferenceEquals(From, To)) W = 1f;
        }

        internal void Clear() {
            _pending = null;
            From = To = null;
            _hasPending = false;
            W = 1f;
        }

        internal void Tick(float dt) {
            if (_hasPending) _pendingAge += dt;
            // W rises by dt over the blend time, and a time below 0.05 is raised to 0.05 to avoid
            // a huge step or division by zero: with 0.5 seconds and dt 0.1, W gains 0.2 per tick.
            if (W < 1f) W = Mathf.Min(1f, W + dt / Mathf.Max(0.05f, FlightTemplates.BlendSeconds));
        }

        // Smoothstep of the weight.
        private float E { get { return W * W * (3f - 2f * W); } }

        /// <summary>
        /// A side that is missing or has poses turned off counts as a zero offset, so a blend from
        /// nothing grows the pose in from zero.
        /// </summary>
        internal Vector3 PoseAt(float x, int bone) {
            Vector3 a = From != null && From.UsePose ? From.At(x, bone) : Vector3.zero;
            Vector3 b = To != null && To.UsePose ? To.At(x, bone) : Vector3.zero;
            return Vector3.Lerp(a, b, E);
        }

        /// <summary>
        /// Each side falls back to the neutral plain value when its template is missing or the flag
        /// is off; the result is eased by the smoothstep, so at W 0.25 it lies 0.156 of the way to
        /// the target.
        /// </summary>
        private float Mix(float from, float to, bool fromOn, bool toOn, float plain) {
            return Mathf.Lerp(From != null && fromOn ? from : plain, To != null && toOn ? to : plain, E);
        }

        private bool FromMotion { get { return From != null && From.UseMotion; } }
        private bool ToMotion { get { return To != null && To.UseMotion; } }

        /// <summary>
        /// Multipliers use 1 as neutral, so with no motion templates the speed, turn, bank, glide
        /// and beat factors are unchanged.
        /// </summary>
        internal float Speed { get { return Mix(From != null ? From.Speed : 1f, To != null ? To.Speed : 1f, FromMotion, ToMotion, 1f); } }
        internal float Turn { get { return Mix(From != null ? From.Turn : 1f, To != null ? To.Turn : 1f, FromMotion, ToMotion, 1f); } }
        internal float Bank { get { return Mix(From != null ? From.Bank : 1f, To != null ? To.Bank : 1f, FromMotion, ToMotion, 1f); } }
        internal float Glide { get { return Mix(From != null ? From.Glide : 1f, To != null ? To.Glide : 1f, FromMotion, ToMotion, 1f); } }
        internal float Beat { get { return Mix(From != null ? From.Beat : 1f, To != null ? To.Beat : 1f, FromMotion, ToMotion, 1f); } }
        /// <summary>
        /// Wave amplitude is neutral at 0 and its frequency at 0.5, unlike the multipliers above.
        /// </summary>
        internal float Wave { get { return Mix(From != null ? From.Wave : 0f, To != null ? To.Wave : 0f, FromMotion, ToMotion, 0f); } }
        internal float WaveHz { get { return Mix(From != null ? From.WaveHz : 0.5f, To != null ? To.WaveHz : 0.5f, FromMotion, ToMotion, 0.5f); } }

        internal string Describe() {
            string name = To != null ? To.Name : "без шаблону";
            // The percentage shows only while a blend is running; at W 0.456 it reads 46.
            string blend = W < 1f ? " (перехід " + Mathf.RoundToInt(W * 100f) + "%)" : "";
            string next = _hasPending ? " → " + (_pending != null ? _pending.Name : "без шаблону") : "";
            return name + blend + next;
        }
    }

    internal class RavenFxDef {
        public string Id = "";
        public string Name = "Новий ефект";
        public string Base = "";
        public string Kind = "aura";             // "aura" or "trail"
        public string Bone = "back";
        public bool Rune;
        public bool Bind;
        public string Desc = "";
        public string Element = "";              // fire, frost, … as in the looks; "" for none
        public bool NoLight;                     // a mix's copy that leaves its lights to the first one
        public Vector3 At;                       // offset from the bone
        public Color Tint = new Color(1f, 0.5f, 0.2f);
        public bool Tinted;
        public float Size = 1;
        public float Amount = 1;
        public float Speed = 1;
        public float Life = 1;
        public DateTime SavedAt;

        internal bool Trail { get { return Kind == "trail"; } }

        // The file's own text.
        internal string Code() {
            // Rune takes precedence over Bind, so only one rune line is written; the tint is
            // written as six hex digits without a leading hash and only when Tinted.
            StringBuilder b = new StringBuilder();
            b.Append("name: ").Append(Name).Append('\n');
            b.Append("base: ").Append(Base).Append('\n');
            b.Append("kind: ").Append(Kind).Append('\n');
            b.Append("bone: ").Append(Bone).Append('\n');
            if (Rune) b.Append("rune: yes").Append('\n');
            else if (Bind) b.Append("rune: bind").Append('\n');
            if (Desc.Length > 0) b.Append("desc: ").Append(Desc).Append('\n');
            if (Element.Length > 0) b.Append("element: ").Append(Element).Append('\n');
            // F keeps at most three decimals in invariant culture, so 0.12345 becomes 0.123 and 1
            // becomes 1.
            b.Append("at ").Append(F(At.x)).Append(' ').Append(F(At.y)).Append(' ').Append(F(At.z)).Append('\n');
            if (Tinted) b.Append("tint ").Append(ColorUtility.ToHtmlStringRGB(Tint)).Append('\n');
            b.Append("size ").Append(F(Size)).Append('\n');
            b.Append("amount ").Append(F(Amount)).Append('\n');
            b.Append("speed ").Append(F(Speed)).Append('\n');
            b.Append("life ").Append(F(Life)).Append('\n');
            return b.ToString();
        }

        /// <summary>
        /// Key made of base, kind and bone, for comparing definitions by placement while ignoring
        /// name and numbers.
        /// </summary>
        internal string Shape() { return Base + "|" + Kind + "|" + Bone; }

        internal static RavenFxDef Parse(string text, string id) {
            RavenFxDef d = new RavenFxDef();
            d.Id = id ?? "";
            foreach (string raw in text.Split('\n')) {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int colon = line.IndexOf(':');
                // A keyed line needs a colon that is not the first character and whose first space
                // comes after it; "name:X" with no space falls through to the numeric branch and
                // matches nothing there.
                if (colon > 0 && line.IndexOf(' ') > colon) {
                    string key = line.Substring(0, colon).Trim().ToLowerInvariant();
                    string text2 = line.Substring(colon + 1).Trim();
                    // Unknown keys are ignored; "rune: bind" sets only Bind, and yes, on, 1 or
                    // true set only Rune.
                    if (key == "name") d.Name = text2;
                    else if (key == "base") d.Base = text2;
                    else if (key == "kind") d.Kind = text2 == "trail" ? "trail" : "aura";
                    else if (key == "bone") d.Bone = text2;
                    else if (key == "desc") d.Desc = text2;
                    else if (key == "element") d.Element = text2.ToLowerInvariant();
                    else if (key == "rune") { d.Bind = text2 == "bind"; d.Rune = !d.Bind && (text2 == "yes" || text2 == "on" || text2 == "1" || text2 == "true"); }
                    continue;
                }
                // The line is non-empty after trimming, so p always has at least one word; numeric
                // lines with too few words keep their defaults.
                string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (p[0].ToLowerInvariant()) {
                    case "at":
                        if (p.Length > 3) d.At = new Vector3(N(p[1], 0), N(p[2], 0), N(p[3], 0));
                        break;
                    case "tint": {
                        Color c;
                        // The hash is added here because the stored hex omits it; an unreadable
                        // colour leaves Tinted false.
                        if (p.Length > 1 && ColorUtility.TryParseHtmlString("#" + p[1], out c)) { d.Tinted = true; d.Tint = c; }
                        break;
                    }
                    case "size": if (p.Length > 1) d.Size = N(p[1], 1); break;
                    case "amount": if (p.Length > 1) d.Amount = N(p[1], 1); break;
                    case "speed": if (p.Length > 1) d.Speed = N(p[1], 1); break;
                    case "life": if (p.Length > 1) d.Life = N(p[1], 1); break;
                }
            }
            // A bone not listed in LookThings.BoneIds is replaced with "back", so a parsed
            // definition always names a known bone.
            if (Array.IndexOf(LookThings.BoneIds, d.Bone) < 0) d.Bone = "back";
            return d;
        }

        /// <summary>
        /// The copy goes through Code and Parse, so fields Code does not write, such as NoLight,
        /// come back at their defaults; Id and SavedAt are carried over by hand.
        /// </summary>
        internal RavenFxDef Copy() { RavenFxDef d = Parse(Code(), Id); d.SavedAt = SavedAt; return d; }

        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Parses invariant-culture floats and returns def when the text is not a number.
        /// </summary>
        private static float N(string s, float def) {
            float v;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }
    }

    internal static class Fury {
        internal const string EffectName = "RavenWatch_Fury";
        /// <summary>
        /// Status effects are looked up by this stable hash of the effect name.
        /// </summary>
        internal static readonly int Hash = "RavenWatch_Fury".GetStableHashCode();

        // The bonus and how long it holds.
        internal static float Multiplier = 1.35f;
        internal static float Seconds = 10f;
        internal static float SecondsTop = 20f;

        /// <summary>
        /// The product of the trust-scaled base time and the gear and gift multipliers is rounded
        /// to whole seconds by adding 0.5 and flooring, so 12.6 becomes 13.
        /// </summary>
        internal static float Duration() { return Mathf.Floor(Trust.Lerp(true, Seconds, SecondsTop) * GearFx.FuryMul() * GiftUp.Power("fury") + 0.5f); }

        internal static void Start(Player p) {
            // The status-effect template is cached in _template and reused on each start.
            SE_Stats s = RavenFx.Template<SE_Stats>(ref _template, EffectName);
            s.m_name = Lang.W("Лють");
            s.m_tooltip = Lang.F("+{0}% до швидкості атаки, натягу лука й перезарядки арбалета", Mathf.RoundToInt(Percent()));
            s.m_icon = AbilityIcons.ForEffect("fury", true);
            // The duration is raised to at least one second so a rounded-down zero still shows the
            // effect.
            s.m_ttl = Mathf.Max(1f, Duration());
            p.GetSEMan().AddStatusEffect(s, true);
        }

        private static SE_Stats _template;

        /// <summary>
        /// Bonus as a percentage: the multiplier's excess over 1 scaled by Trust.Mul, then by 100.
        /// </summary>
        internal static float Percent() { return (Multiplier - 1f) * Trust.Mul(true, 0.1f) * 100f; }

        /// <summary>
        /// Only the local player's status effect counts, so other players never get the speed
        /// change here.
        /// </summary>
        internal static bool On(Character c) { return c != null && c == Player.m_localPlayer && c.GetSEMan().HaveStatusEffect(Hash); }

        /// <summary>
        /// Other clients learn whether the buff is active through this net flag, and Shown reads it
        /// for living players.
        /// </summary>
        internal static void Publish(Player p) { NetFlag.Set(p, EffectName, p.GetSEMan().HaveStatusEffect(Hash)); }
        internal static bool Shown(Player p) { return p != null && !p.IsDead() && NetFlag.Get(p, EffectName); }

        // How much faster attacks, draws and reloads run.
        internal static float Speed(Character c) {
            // Fury and BloodFury factors multiply; a Fury factor of 1.35 with a 20 percent
            // BloodFury gives 1.62, and a negative BloodFury percent counts as 0.
            float f = 1f;
            if (On(c)) f *= 1f + (Multiplier - 1f) * Trust.Mul(true, 0.1f);
            if (BloodFury.On(c)) f *= 1f + Mathf.Max(0f, BloodFury.SpeedPercent) / 100f;
            return f;
        }

        /// <summary>
        /// _set is the animator speed last written, or -1 when none is applied, and _before is the
        /// speed it replaced.
        /// </summary>
        private static float _set = -1f;
        private static float _before = 1f;

        internal static void Tick(Character c, Animator anim) {
            // Only the local player's animator is touched.
            if (!ReferenceEquals(c, Player.m_localPlayer) || c == null || anim == null) return;
            bool attacking = c.InAttack();
            // Reloading is the flag FuryReloadPatch sets from the action queue, and it counts only
            // while no attack runs.
            bool reloading = !attacking && Reloading && c.InMinorAction();
            float f = Speed(c);
            if (attacking || reloading) {
                if (f > 1.0001f) {
                    float cur = anim.speed;
                    // The speed is scaled only when the animator no longer holds the value last
                    // set, so it does not compound every frame: at 1.0 with factor 1.35 it is set
                    // to 1.35 once and then left alone.
                    if (Mathf.Abs(cur - _set) > 0.0001f) {
                        _before = cur;
                        _set = cur * f;
                        anim.speed = _set;
                    }
                    return;
                }
            }
            // The earlier speed is restored only if the animator still holds ours, so a speed set
            // by other code in between is not overwritten.
            if (_set > 0f && Mathf.Abs(anim.speed - _set) <= 0.0001f)
                anim.speed = _before;
            _set = -1f;
        }

        /// <summary>
        /// Clears the saved animator speed, the gesture window and the reload flag.
        /// </summary>
        internal static void Reset() { _set = -1f; _before = 1f; _gestureUntil = 0f; Reloading = false; }

        internal static void Register() {
            // Each RPC name is tied to the handler that plays it on a receiving client.
            RavenFx.Register(RpcFx, Spawn);
            RavenFx.Register(RpcSound, SpawnSound);
        }

        private static void SpawnSound(Player p) {
            if (p != null) SoundBack.PlayNamed(Sound, p.transform, 0f, SoundStretch, SoundFadeIn);
        }

        private const string NetKey = "RavenWatch_Fury";
        internal const string RpcFx = "RavenWatch_FuryFx";
        internal const string RpcSound = "RavenWatch_FurySound";
        internal const string Sound = "sfx_goblinbrute_taunt";
        private static float _gestureUntil;

        internal static bool Reloading;

        // The next guardian power activation within four seconds plays the burst instead.
        internal static void Gesture() { _gestureUntil = Time.time + 4f; }
        internal static void CancelGesture() { _gestureUntil = 0f; }
        /// <summary>
        /// Consumes an open window for the local player, plays the burst, and reports true so the
        /// caller can skip the real activation.
        /// </summary>
        internal static bool TakeGesture(Player p) {
            if (p != Player.m_localPlayer || Time.time >= _gestureUntil) return false;
            _gestureUntil = 0f;
            PlayFx(p);
            return true;
        }

        internal static void PlayFx(Player p) {
            RavenFx.Broadcast(RpcFx, p, Spawn);
        }

        // The start effects of the player's guardian power, tinted and silenced.
        private static void Spawn(Player p) {
            try {
                StatusEffect s = BossPower(p);
                // Nothing plays when no guardian power with start effects is found.
                if (s == null || s.m_startEffects == null) return;
                GameObject[] made = s.m_startEffects.Create(
                    p.transform.position, p.transform.rotation, p.transform, 1f);
                if (made == null) return;
                foreach (GameObject g in made) {
                    if (g == null) continue;
                    RavenLight.Tint(g, FxColor, 1f);
                    // Game sound components and audio sources in the spawned effects are stopped
                    // and disabled, leaving only the visuals.
                    foreach (ZSFX x in g.GetComponentsInChildren<ZSFX>(true)) x.enabled = false;
                    foreach (AudioSource a in g.GetComponentsInChildren<AudioSource>(true)) { a.Stop(); a.enabled = false; }
                }
            } catch (Exception e) {
                // A failure here is logged and swallowed so the RPC handler does not throw.
                if (Plugin.Instance != null) Plugin.Instance.Log("Fury effect failed: " + e.Message);
            }
        }

        // The player's own guardian power if it has start effects, else the first one that does.
        private static StatusEffect BossPower(Player p) {
            if (ObjectDB.instance == null) return null;
            string wanted = p != null ? p.GetGuardianPowerName() : null;
            StatusEffect first = null;
            foreach (StatusEffect s in ObjectDB.instance.m_StatusEffects) {
                // Only status effects named with the "GP_" prefix and having at least one
                // start-effect prefab qualify.
                if (s == null || !s.name.StartsWith("GP_") || s.m_startEffects == null
                    || s.m_startEffects.m_effectPrefabs == null || s.m_startEffects.m_effectPrefabs.Length == 0) continue;
                // The player's own power returns at once; otherwise the scan keeps the first
                // qualifying entry as a fallback.
                if (!string.IsNullOrEmpty(wanted) && s.name == wanted) return s;
                if (first == null) first = s;
            }
            return first;
        }

        // The extra time a timer advances by in one step under the bonus.
        internal static float Extra(Player p, float dt) {
            // Extra time is the step scaled by the speed excess: dt 0.02 at speed 1.35 adds 0.007,
            // and other players get none.
            if (p != Player.m_localPlayer) return 0f;
            return dt * (Speed(p) - 1f);
        }

        internal static Color FxColor = new Color(0.74f, 0.76f, 0.8f);

        internal static float SoundStretch = 1.5f;
        internal static float SoundFadeIn = 1f;

        internal static void PlaySound(Player p) {
            RavenFx.Broadcast(RpcSound, p, SpawnSound);
        }

    }

    [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
    internal static class FuryGuardianPatch {
        private static bool Prefix(Player __instance, ref bool __result) {
            // While a gesture window is open, the original method is skipped and reports false,
            // and the burst plays instead.
            if (!Fury.TakeGesture(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "StartGuardianPower")]
    internal static class FuryGuardianKeyPatch {
        /// <summary>
        /// A guardian power started this way clears the window, so a power begun here is not taken
        /// over by the burst.
        /// </summary>
        private static void Prefix() { Fury.CancelGesture(); }
    }

    [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
    internal static class FuryDrawPatch {
        private static void Postfix(Player __instance, float dt, ref float ___m_attackDrawTime) {
            // Draw time only advances faster while a draw is in progress, when the timer is above
            // zero.
            if (___m_attackDrawTime > 0f) ___m_attackDrawTime += Fury.Extra(__instance, dt);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateActionQueue")]
    internal static class FuryReloadPatch {
        private static void Prefix(Player __instance, float dt, List<Player.MinorActionData> ___m_actionQueue) {
            if (__instance != Player.m_localPlayer) return;
            // Sets the reload flag that Fury.Tick reads and speeds the reload at the head of the
            // queue by the same extra time as bow draws.
            bool reloading = ___m_actionQueue != null && ___m_actionQueue.Count > 0 && ___m_actionQueue[0].m_type == Player.MinorActionData.ActionType.Reload;
            Fury.Reloading = reloading;
            if (reloading) ___m_actionQueue[0].m_time += Fury.Extra(__instance, dt);
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    // Runs last, so its animator speed is the one that holds.
    [HarmonyPriority(Priority.Last), HarmonyAfter("treextr.pathofvalheiman")]
    internal static class FuryAttackPatch {
        private static void Postfix(Character ___m_character, Animator ___m_animator) {
            // Applied after each fixed update of the character's animation events, where the
            // animator speed is managed.
            Fury.Tick(___m_character, ___m_animator);
        }
    }
}
