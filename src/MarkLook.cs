using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Two marks the raven puts on a creature. Blind strips its senses for a few seconds (it can neither see
    // nor hear, and forgets its target); a real blow from a player ends it early. Wound slows the creature
    // and lets a share of the blow bleed out over the following seconds.
    // Older copy; 003_WeldaVex/src/Marks.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal static class Marks
    {
        internal static float BlindSeconds = 5f, BlindBossSeconds = 1.5f;
        internal static float WoundSeconds = 5f, WoundBossSeconds = 2.5f;
        internal static float BleedShare = 0.4f, Slow = 0.25f;
        internal static bool AnyBlind => Blinded.Count > 0;

        internal static void Register() => ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnMark);
        internal static void Reset() { Blinded.Clear(); Bleeds.Clear(); }

        // Sent to everyone; only the creature's owner acts on its AI.
        internal static void Put(Character c, bool munin)
        { if (c == null || c.IsDead() || ZRoutedRpc.instance == null) return;
            // A boss gets a shorter mark of each kind; a zero or negative length turns that mark
            // off.
            float secs = munin ? (c.IsBoss() ? WoundBossSeconds : WoundSeconds) : (c.IsBoss() ? BlindBossSeconds : BlindSeconds);
            if (secs <= 0) return;
            ZPackage pkg = new ZPackage(); pkg.Write(c.GetZDOID()); pkg.Write(munin ? Wound : Blind); pkg.Write(secs);
            // Target 0 sends to every peer, so each one draws the look and records the blind for
            // its own patches.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, pkg); }

        private static void OnMark(long sender, ZPackage pkg)
        { try
            { ZDOID id = pkg.ReadZDOID(); byte kind = pkg.ReadByte(); float secs = pkg.ReadSingle();
                var o = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                var c = o != null ? o.GetComponent<Character>() : null;
                if (c == null || c.IsDead()) return;
                // Only the creature's owner clears its target or adds the limp, so peers never
                // fight over its AI state.
                var net = c.GetComponent<ZNetView>(); bool mine = net != null && net.IsValid() && net.IsOwner();
                if (kind == Blind)
                { Blinded[c.transform] = Time.time + secs;
                    if (mine) LoseTarget(c);
                    if (mine && Plugin.Instance != null) Plugin.Instance.Log("Blind: " + Utils.GetPrefabName(c.gameObject) + " for " + secs.ToString("0.#") + " s (run here)");
                    MarkLook.Show(c, false, secs); }
                else if (kind == Wound)
                { if (mine) Limp(c, secs);
                    MarkLook.Show(c, true, secs); }
            }
            catch (Exception e)
            { if (Plugin.Instance != null)
                    Plugin.Instance.Log("Raven mark unreadable: " + e.Message + " @ " + (e.StackTrace ?? "").Split('\n')[0].Trim()); }
        }

        internal static void Unblind(Transform t, HitData hit)
        {
            // Nothing happens unless the creature really was blind, so only an actual early end is
            // logged.
            if (t == null || !Blinded.Remove(t)) return;
            MarkLook.Hide(t, false);
            if (Plugin.Instance == null) return;
            Character by = hit != null ? hit.GetAttacker() : null;
            Plugin.Instance.Log("Blind over early: " + Utils.GetPrefabName(t.gameObject) + " hit by " + (by != null ? by.GetHoverName() : "?")
                + " (" + (hit != null ? hit.m_hitType.ToString() : "?") + ", " + (hit != null ? hit.GetTotalDamage().ToString("0") : "?") + ")");
        }

        // Falls, drowning, burning, freezing, poison, water and smoke are not blows.
        internal static bool RealBlow(HitData hit)
        {
            switch (hit.m_hitType)
            {
                case HitData.HitType.Fall:
                case HitData.HitType.Drowning:
                case HitData.HitType.Burning:
                case HitData.HitType.Freezing:
                case HitData.HitType.Poisoned:
                case HitData.HitType.Water:
                case HitData.HitType.Smoke:
                    return false;
                default:
                    return true;
            }
        }

        internal static bool Bleeding(Player p, List<Character> on)
        {
            foreach (var b in Bleeds)
                if (b.From == p && b.Left > 0 && b.Target != null && !b.Target.IsDead() && on.Contains(b.Target)) return true;
            return false;
        }

        internal static void LoseTarget(Character c)
        {
            var mono = c != null ? c.GetComponent<MonsterAI>() : null;
            if (mono == null) return;
            // Both target fields are looked up by name; if a field does not exist it is skipped
            // instead of failing.
            if (TargetField != null) TargetField.SetValue(mono, null);
            if (StaticField != null) StaticField.SetValue(mono, null);
        }

        private static void Limp(Character c, float secs)
        {
            // One shared status effect template is reused and reconfigured for each limp.
            SE_Stats se = RavenFx.Template<SE_Stats>(ref _limp, LimpName);
            se.m_name = "Рвана рана";
            se.m_ttl = secs;
            // Slow is clamped to 0..1, so the speed cut never reaches past a full stop; 0.25 gives
            // a 25% slowdown.
            se.m_speedModifier = -Mathf.Clamp01(Slow);
            se.m_icon = AbilityIcons.ForEffect("mstrike", true);
            c.GetSEMan().AddStatusEffect(se, true, 0, 0f, 0);
        }

        private static readonly Dictionary<Transform, float> Blinded = new Dictionary<Transform, float>();

        private static readonly FieldInfo TargetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo StaticField = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        private static readonly MethodInfo SetAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        private const string Rpc = "RavenWatch_Mark";
        private const byte Blind = 1, Wound = 2;
        private const string LimpName = "RavenWatch_Wound";
        private static SE_Stats _limp;

        private static readonly List<Bleed> Bleeds = new List<Bleed>();
        private static float _nextSweep;

        internal static void StartBleed(Player p, Character c, float blow, Dictionary<Character, float> capLeft, Action<Character, float> count)
        {
            float secs = c.IsBoss() ? WoundBossSeconds : WoundSeconds;
            // One tick per second, at least one: 5 s gives 5 ticks and 2.5 s rounds to 2.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(secs));
            // Scaled by the boss share of the full length: a 100 blow at 0.4 bleeds 40 over 5 s on
            // a creature, and 20 over 2.5 s on a boss.
            float total = blow * Mathf.Max(0, BleedShare) * (secs / Mathf.Max(0.1f, WoundSeconds));
            if (total <= 0.5f) return;
            foreach (var b in Bleeds)  // a re-hit renews the running bleed instead of adding a second one
                if (b.Target == c && b.From == p) { b.Left = ticks; b.Per = total / ticks; b.CapLeft = capLeft; b.Count = count; return; }
            Bleeds.Add(new Bleed { From = p, Target = c, Per = total / ticks, Left = ticks, Next = Time.time + 1f, CapLeft = capLeft, Count = count });
        }

        private sealed class Bleed { public Player From; public Character Target; public float Per; public int Left; public float Next;
            public Dictionary<Character, float> CapLeft; public Action<Character, float> Count; }

        internal static void Tick()
        {
            if (Blinded.Count > 0 && Time.time >= _nextSweep)
            { _nextSweep = Time.time + 1f; List<Transform> gone = null;
                foreach (var kv in Blinded) if (kv.Key == null || Time.time >= kv.Value) (gone ?? (gone = new List<Transform>())).Add(kv.Key);
                if (gone != null) foreach (var t in gone) Blinded.Remove(t); }
            // Walks backwards so RemoveAt does not skip the next bleed.
            for (int i = Bleeds.Count - 1; i >= 0; i--)
            { var b = Bleeds[i];
                if (b.Target == null || b.Target.IsDead() || b.From == null || b.Left <= 0) { Bleeds.RemoveAt(i); continue; }
                if (Time.time < b.Next) continue;
                // The tick counts down even when the cap below leaves nothing to deal.
                b.Next = Time.time + 1f; b.Left--;
                float per = b.Per;
                // On a boss, bleeding from every source draws on one shared budget, its max health
                // times Strike.BossCapMunin, so a bleed cannot exceed it.
                if (b.Target.IsBoss() && b.CapLeft != null) { if (!b.CapLeft.TryGetValue(b.Target, out float left)) left = b.Target.GetMaxHealth() * Strike.BossCapMunin; per = Mathf.Min(per, left); b.CapLeft[b.Target] = left - per; }
                if (per <= 0.5f) continue;
                // A skill raise below -1 marks the bleed's own hit, so it does not end a blind.
                var hit = new HitData { m_pushForce = 0f, m_blockable = false, m_dodgeable = false, m_ranged = true, m_skill = Skills.SkillType.None, m_skillRaiseAmount = -1f - per, m_staggerMultiplier = 0f, m_backstabBonus = 1f,
                    m_point = b.Target.GetCenterPoint(), m_dir = Vector3.down };
                hit.m_damage.m_slash = per; hit.SetAttacker(b.From);
                b.Target.Damage(hit);
                b.Count?.Invoke(b.Target, per); }
        }

        internal static bool IsBlind(Transform t)
        {
            if (t == null || !Blinded.TryGetValue(t, out float until)) return false;
            if (Time.time < until) return true;
            Blinded.Remove(t);  // the mark already expired on its own
            return false;
        }
    }
#endif

    // The visible mark on a creature: falling blood drops for a wound, a circling ring of runes above the head for a blind.
    internal class MarkLook : MonoBehaviour
    {
        private ParticleSystem _ps;
        private float _until;
        private Character _c;
        private bool _blood;

        internal static void Show(Character c, bool blood, float secs)
        {
            if (c == null) return;
            string marker = blood ? "RavenWatch_Wound" : "RavenWatch_Blind";
            var t = c.transform.Find(marker);
            var ml = t != null ? t.GetComponent<MarkLook>() : null;
            if (ml == null)
            { var go = new GameObject(marker); go.transform.SetParent(c.transform, false);
                ml = go.AddComponent<MarkLook>(); ml._c = c; ml._blood = blood; ml.Build(); }
            // A fresh mark can only extend the look, never shorten one already showing.
            ml._until = Mathf.Max(ml._until, Time.time + secs);
            if (ml._ps != null && !ml._ps.isEmitting) ml._ps.Play();
        }

        internal static void Hide(Transform on, bool blood)
        {
            var t = on != null ? on.Find(blood ? "RavenWatch_Wound" : "RavenWatch_Blind") : null;
            var ml = t != null ? t.GetComponent<MarkLook>() : null;
            // Hiding only moves the end to now; Update then stops emission and destroys the
            // object.
            if (ml != null) ml._until = Mathf.Min(ml._until, Time.time);
        }

        private void Build()
        {
            var mat = _blood ? Dot() : DomeLook.RuneMaterialPublic();
            if (mat == null) return;
            _ps = gameObject.AddComponent<ParticleSystem>();
            // A new particle system starts playing, so it is stopped and cleared before setup.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _ps.main;
            main.loop = true;
            main.duration = 1f;
            // Blood falls in world space, so gravity pulls it down however the creature moves.
            main.simulationSpace = _blood ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            float r = _c != null ? Mathf.Max(0.3f, _c.GetRadius()) : 0.5f;
            if (_blood)
            {
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.02f, 0.02f, 0.95f),
                    new Color(0.8f, 0.05f, 0.05f, 0.95f));
                main.gravityModifier = 1.2f;
                main.maxParticles = 40;
                var em = _ps.emission; em.rateOverTime = 14f;
                var sh = _ps.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Sphere;
                sh.radius = r * 0.6f;
                // Centre on the torso.
                transform.localPosition = Vector3.up * (_c != null ? _c.GetCenterPoint().y - _c.transform.position.y : 1f);
            }
            else
            {
            // A creature of radius 0.5 keeps the base rune size; bigger ones scale up to four
            // times.
            var sizeMul = Mathf.Clamp(r / 0.5f, 1f, 4f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.6f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.28f * sizeMul, 0.38f * sizeMul);  // ring scales too
            main.startColor = new ParticleSystem.MinMaxGradient(
                Color.Lerp(DomeLook.Blue, Color.white, 0.25f), Color.Lerp(DomeLook.Blue, Color.white, 0.6f));
            main.maxParticles = 24;
            var em = _ps.emission; em.rateOverTime = 10f;
            var shE = _ps.shape;                                    // emit around the ring, not inside it
            shE.enabled = true;
            shE.shapeType = ParticleSystemShapeType.Circle;
            shE.radius = Mathf.Max(0.45f, r * 0.9f);
            shE.radiusThickness = 0f;
            var vel = _ps.velocityOverLifetime;                     // the ring circles overhead — no linear drift
            vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(2.2f);
            var sheet = _ps.textureSheetAnimation;                  // random frame per rune
            sheet.enabled = true; sheet.numTilesX = 4; sheet.numTilesY = 4;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            // Just below 16 so that a random start frame never goes past the 4x4 sheet.
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 15.99f);
            var head = _c != null ? Strike.HeadOf(_c) : transform.position + Vector3.up * 1.8f;
            transform.position = head + Vector3.up * (0.35f + r * 0.35f);
            // Turns the emitting circle flat so the ring lies horizontally above the head.
            transform.localRotation = Quaternion.Euler(-90f, 0f, 0f); }
            // Fade in, hold, fade out over each particle's life.
            var col = _ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            var rr = GetComponent<ParticleSystemRenderer>();
            rr.sharedMaterial = mat;
            rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rr.receiveShadows = false;
            _ps.Play();
        }

        private void Update()
        {
            if (_c == null || _c.IsDead() || Time.time >= _until)
            {
                if (_ps != null && _ps.isEmitting) _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // Delay destroy to let lingering particles finish fading.
                if (Time.time >= _until + 1.5f || _c == null) UnityEngine.Object.Destroy(gameObject);
            }
        }

        // Soft round dot for the blood drops, built once.
        private static Material _dot;

        private static Material Dot()
        {
            if (_dot != null) return _dot;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x - 15.5f) / 16f, dy = (y - 15.5f) / 16f;
                    float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    // Alpha falls off from the centre, squared for a soft edge and boosted so the
                    // core stays full.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, d * d * 1.6f));
                }
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            var shader = Shader.Find("Sprites/Default");
            // Without the shader no material is made, and Build shows no mark.
            if (shader == null) return null;
            _dot = new Material(shader) { name = "RavenWatch blood drop", mainTexture = tex, hideFlags = HideFlags.HideAndDontSave };
            return _dot;
        }
    }

    // A blind creature sees nothing.
    [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new Type[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
    internal static class BlindSeePatch
    {
        private static bool Prefix(Transform me, ref bool __result)
        { if (!Marks.AnyBlind || !Marks.IsBlind(me)) return true;
            __result = false; return false; }
    }

    // A blind creature hears nothing either.
    [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new Type[] { typeof(Transform), typeof(float), typeof(Character) })]
    internal static class BlindHearPatch
    {
        private static bool Prefix(Transform me, ref bool __result)
        { if (!Marks.AnyBlind || !Marks.IsBlind(me)) return true;
            __result = false; return false; }
    }

    // A real blow from a player ends the blind early.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class BlindHitPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        { if (!Marks.AnyBlind || hit == null || hit.m_skillRaiseAmount <= -1f) return;   // the bleed's own tick is not a blow
            if (Marks.RealBlow(hit) && hit.GetAttacker() is Player) Marks.Unblind(__instance.transform, hit); } }

    // While blind, the creature keeps forgetting its target.
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class BlindTargetPatch
    {
        private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        { if (!Marks.AnyBlind || !Marks.IsBlind(__instance.transform)) return;
            var c = __instance.GetComponent<Character>();
            // The hear and see flags are changed by reference so the rest of this update sees
            // nothing as well.
            Marks.LoseTarget(c); canHearTarget = false; canSeeTarget = false; } }
}
