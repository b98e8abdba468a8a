using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Fury: a short boost to the local player's attack speed, bow draw and crossbow reload.
    internal static class Fury
    {
        internal const string EffectName = "RavenWatch_Fury";
        private const string NetKey = "RavenWatch_Fury";

        /// <summary>
        /// The status effect manager looks effects up by this hash, so it must stay tied to
        /// EffectName.
        /// </summary>
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);
        internal static float Multiplier = 1.35f;
        // The duration is rounded to whole seconds.
        internal static float Seconds = 10f;
        internal static float SecondsTop = 20f;
        internal static float Duration()
        {
            // Adding 0.5 before the floor rounds to the nearest second. With 10 s and a gear
            // factor of 1.26 this gives 12.6 + 0.5, floored to 13.
            return Mathf.Floor(Trust.Lerp(true, Seconds, SecondsTop) * GearFx.FuryMul() + 0.5f);
        }

        private static SE_Stats _template;
        internal static bool Reloading;

        // Its own SE_Stats, not BloodFury with other numbers, so the player can see what
        // is running, and it counts down in the HUD under its own title and icon.
        internal static void Start(Player p)
        {
            var se = RavenFx.Template(ref _template, EffectName);
            se.m_name = "Лють";
            se.m_tooltip = "+" + Mathf.RoundToInt((Multiplier - 1f) * 100f) +
                "% до швидкості атаки, натягу лука й перезарядки арбалета";
            se.m_icon = AbilityIcons.ForEffect("fury", true);
            // Clamped at one second so a near-zero roll never expires straight away.
            se.m_ttl = Mathf.Max(1f, Duration());
            p.GetSEMan().AddStatusEffect(se, true, 0, 0f, 0);
        }

        internal static bool On(Character c)
        {
            // Only the local player's speed is changed here. Other players are left to their own
            // clients.
            return c != null && c == Player.m_localPlayer && c.GetSEMan().HaveStatusEffect(Hash);
        }

        // Shares whether Fury is up through a flag on the player, so other clients can show it.
        internal static void Publish(Player p)
        {
            NetFlag.Set(p, NetKey, p.GetSEMan().HaveStatusEffect(Hash));
        }
        internal static bool Shown(Player p)
        {
            return p != null && !p.IsDead() && NetFlag.Get(p, NetKey);
        }

        // Multiplier for the attack animation speed. Blood Fury stacks on top.
        internal static float Speed(Character c)
        {
            float mul = 1f;
            // Trust scales only the extra part of the boost. With Multiplier 1.35 and a trust
            // factor of 0.5 this gives 1.175.
            if (On(c)) mul *= 1f + (Multiplier - 1f) * Trust.Mul(true, 0.1f);
            // Negative Blood Fury percents are ignored, so Blood Fury never slows the player.
            if (BloodFury.On(c)) mul *= 1f + Mathf.Max(0f, BloodFury.SpeedPercent) / 100f;
            return mul;
        }

        // Speeds up the animator while attacking or reloading. The speed set here is
        // remembered, so only a value this code set itself is put back.
        internal static void Tick(Character c, Animator anim)
        {
            if (!ReferenceEquals(c, Player.m_localPlayer) || c == null || anim == null) return;
            // A reload only counts when no attack is running, so the speed is never applied twice.
            bool atk = c.InAttack(), drawing = !atk && Reloading && c.InMinorAction();
            float mul = Speed(c);
            if ((atk || drawing) && mul > 1.0001f)
            {
                float s = anim.speed;
                // When the animator speed no longer matches what was last set, something else
                // changed it. That value becomes the new base, which keeps the boost from
                // compounding every frame.
                if (Mathf.Abs(s - _set) > 0.0001f) { _before = s; _set = s * mul; anim.speed = _set; }
                return;
            }
            // Restores the old speed only while the speed still equals the boosted value. A change
            // made elsewhere is left alone.
            if (_set > 0f && Mathf.Abs(anim.speed - _set) <= 0.0001f) anim.speed = _before;
            _set = -1f;
        }
        private static float _set = -1f, _before = 1f;

        internal static void Reset() { _set = -1f; _before = 1f; _gestureUntil = 0f; Reloading = false; }

        internal static float SoundStretch = 1.5f, SoundFadeIn = 1f;
        internal const string RpcFx = "RavenWatch_FuryFx", RpcSound = "RavenWatch_FurySound";
        internal const string Sound = "sfx_goblinbrute_taunt";
        internal static void Register()
        {
            RavenFx.Register(RpcFx, Spawn);
            RavenFx.Register(RpcSound, SpawnSound);
        }
        // A shout (sfx_goblinbrute_taunt), stretched to sound slower, played for everyone nearby.
        internal static void PlaySound(Player p) { RavenFx.Broadcast(RpcSound, p, SpawnSound); }
        private static void SpawnSound(Player p)
        {
            if (p != null) SoundBack.PlayNamed(Sound, p.transform, 0f, SoundStretch, SoundFadeIn);
        }

        private static float _gestureUntil;

        // Fury borrows the guardian power gesture: while this window is open, the
        // gesture's activation plays Fury's effect instead of the power. A real
        // guardian key press closes the window.
        internal static void Gesture() { _gestureUntil = Time.time + 4f; }
        internal static void CancelGesture() { _gestureUntil = 0f; }
        internal static bool TakeGesture(Player p)
        {
            // A real activation is only taken over within 4 s of Gesture, and only for the local
            // player.
            if (p != Player.m_localPlayer || Time.time >= _gestureUntil) return false;
            _gestureUntil = 0f; PlayFx(p); return true;
        }

        internal static void PlayFx(Player p) { RavenFx.Broadcast(RpcFx, p, Spawn); }

        // Reuses a guardian power's start effect for its light and particles, tinted,
        // with every sound source in it turned off.
        internal static Color FxColor = new Color(0.74f, 0.76f, 0.8f);
        private static void Spawn(Player p)
        {
            try
            {
                var se = BossPower(p);
                if (se == null || se.m_startEffects == null) return;
                var fx = se.m_startEffects.Create(p.transform.position, p.transform.rotation,
                    p.transform, 1.0f);
                if (fx != null) foreach (var f in fx)
                {
                    if (f == null) continue;
                    RavenLight.Tint(f, FxColor, 1.0f);
                    // The copied guardian effect keeps its visuals only. Its own sounds would
                    // clash with Fury's shout.
                    foreach (var z in f.GetComponentsInChildren<ZSFX>(true)) z.enabled = false;
                    foreach (var a in f.GetComponentsInChildren<AudioSource>(true)) { a.Stop(); a.enabled = false; }
                }
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Fury effect failed: " + e.Message); }
        }

        private static StatusEffect BossPower(Player p)
        {
            if (ObjectDB.instance == null) return null;
            string mine = p != null ? p.GetGuardianPowerName() : null;
            StatusEffect any = null;
            foreach (var se in ObjectDB.instance.m_StatusEffects)
            {
                if (se == null || !se.name.StartsWith("GP_")) continue;
                if (se.m_startEffects == null || se.m_startEffects.m_effectPrefabs == null ||
                    se.m_startEffects.m_effectPrefabs.Length == 0) continue;
                // Prefers the player's own guardian power. Otherwise it uses the first GP_ effect
                // that has start prefabs, or null if there is none.
                if (!string.IsNullOrEmpty(mine) && se.name == mine) return se;
                if (any == null) any = se;
            }
            return any;
        }

        // Extra time for the local player's draw and reload timers while sped up, none otherwise.
        internal static float Extra(Player p, float dt)
        {
            // Adds dt times the extra speed. At 1.35 a 0.02 s frame adds 0.007 s, so the timers
            // run 1.35 times as fast.
            return p == Player.m_localPlayer ? dt * (Speed(p) - 1f) : 0f;
        }
    }

    [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
    internal static class FuryGuardianPatch
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (!Fury.TakeGesture(__instance)) return true;
            // Skipping the original stops the real guardian power from firing or going on
            // cooldown.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "StartGuardianPower")]
    internal static class FuryGuardianKeyPatch
    {
        /// <summary>
        /// A real key press must not have its gesture taken over by Fury.
        /// </summary>
        private static void Prefix() { Fury.CancelGesture(); }
    }

    // The bow draws faster while sped up.
    [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
    internal static class FuryDrawPatch
    {
        private static void Postfix(Player __instance, float dt, ref float ___m_attackDrawTime)
        {
            // Only while a draw is under way.
            if (___m_attackDrawTime > 0f) ___m_attackDrawTime = ___m_attackDrawTime + Fury.Extra(__instance, dt);
        }
    }

    // The crossbow reload is the action at the front of the queue; it runs faster while sped up.
    [HarmonyPatch(typeof(Player), "UpdateActionQueue")]
	internal static class FuryReloadPatch
	{
        private static void Prefix(Player __instance, float dt, System.Collections.Generic.List<Player.MinorActionData> ___m_actionQueue)
        {
            // The Reloading flag feeds the animator speedup in Fury.Tick.
            if (__instance != Player.m_localPlayer) return;
            bool reload = ___m_actionQueue != null && ___m_actionQueue.Count > 0 &&
                          ___m_actionQueue[0].m_type == Player.MinorActionData.ActionType.Reload;
            Fury.Reloading = reload;
            if (reload) ___m_actionQueue[0].m_time += Fury.Extra(__instance, dt);
        }
    }

    // Runs last, so the animator speed set here is the final one.
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    [HarmonyAfter(new string[] { "treextr.pathofvalheiman" })]
    internal static class FuryAttackPatch
    {
        private static void Postfix(Character ___m_character, Animator ___m_animator)
        {
            Fury.Tick(___m_character, ___m_animator);
        }
    }
}
