/*
 * Adds the extra effects of the raven gifts once a gift's level from GiftUp reaches 3, each effect
 * checked by its id through On. Frame, for the local player, runs the glide on every call, the
 * fear of undead every LightFearEvery seconds and the dome heal once a second. Three Harmony
 * patches hook the game: damage the local player deals heals through FuryBlow, status speed mods
 * are raised during fury, and swim speed is raised for the swim update alone. HealFriends sends a
 * routed RPC to hurt players nearby, and OnHeal on the receiving side accepts it only from a
 * sender standing close.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Extra effects of the raven's gifts once a gift reaches level 3: the
    // light scares the undead, the leap glides, the dome and the blood fury
    // heal, the fury speeds up, the wings swim faster, and the heal reaches
    // hurt players nearby.
    internal static class Facets
    {
        /// <summary>
        /// The heal RPC is registered and sent under this one name, so both sides must use it.
        /// </summary>
        private const string RpcHeal = "RavenWatch_HealFriend";

        internal static bool On(string id) { return GiftUp.Level(id) >= 3; }

        /// <summary>
        /// Tuning values used below: reaches are compared with Vector3.Distance, speeds are
        /// multipliers and heals are percentages of maximum health.
        /// </summary>
        internal static float LightReach = 10;
        internal static float LightFearEvery = 2.5f;
        internal static float LightFearPause = 12;
        internal static float GlideFall = 3;
        internal static float DomeHealPct = 2;
        internal static float FuryHealPct = 2;
        internal static float FurySpeed = 1.15f;
        internal static float SwimSpeed = 1.3f;
        internal static float HealReach = 10;

        /// <summary>
        /// Time.time at which the next fear and dome checks are due; both start at zero, so both
        /// run on the first live frame.
        /// </summary>
        private static float _nextLight, _nextDome;

        // When each frightened creature may be frightened again.
        private static readonly Dictionary<Character, float> ScaredUntil =
            new Dictionary<Character, float>();

        internal static void Register()
        {
            // ZRoutedRpc.instance is used without a null check, so it must exist when this runs.
            ZRoutedRpc.instance.Register<ZPackage>(RpcHeal, OnHeal);
        }

        internal static void Frame()
        {
            Player p = Player.m_localPlayer;
            // Nothing runs for a missing or dead player, and the timers wait until the next live
            // frame.
            if (p == null || p.IsDead()) return;
            Glide(p);
            if (Time.time >= _nextLight)
            {
                _nextLight = Time.time + LightFearEvery;
                LightFear(p);
            }
            if (Time.time >= _nextDome)
            {
                _nextDome = Time.time + 1f;
                DomeHeal(p);
            }
        }

        private static void LightFear(Player p)
        {
            // Pruning runs on every check, even with the light off, but only once more than 32
            // entries have built up. Destroyed creatures compare equal to null and are dropped
            // along with the expired ones.
            if (ScaredUntil.Count > 32)   // drop the gone and the expired
            {
                var done = new List<Character>();
                foreach (var kv in ScaredUntil)
                    if (kv.Key == null || kv.Value < Time.time) done.Add(kv.Key);
                foreach (Character c in done) ScaredUntil.Remove(c);
            }
            if (!RavenLight.On(p) || !On("light")) return;
            var affected = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.IsBoss()
                    || c.m_faction != Character.Faction.Undead
                    || Vector3.Distance(c.transform.position, p.transform.position) > LightReach)
                    continue;
                float until;
                if (ScaredUntil.TryGetValue(c, out until) && until > Time.time) continue;
                // A creature is skipped until the fear and the pause have both passed: frightened
                // at time 100 with the default pause of 12, it is left alone until 112 plus
                // Fear.Seconds.
                ScaredUntil[c] = Time.time + Fear.Seconds + LightFearPause;
                affected.Add(c);
            }
            // All creatures found in one check are frightened in a single call from the player's
            // position.
            if (affected.Count > 0) Fear.Frighten(p.transform.position, affected);
        }

        // A drop slows to GlideFall while the jump is held airborne with the
        // Leap on (keyboard or controller — the game asks its own TakeInput,
        // which is false in menus, chat and placement), never a rise.
        private static readonly FieldInfo Body =
            AccessTools.Field(typeof(Character), "m_body");
        private static readonly MethodInfo TakesInput =
            AccessTools.Method(typeof(Player), "TakeInput");

        private static void Glide(Player p)
        {
            if (!Leap.On(p) || p.IsOnGround() || p.InWater() || !On("leap")) return;
            // input stays false if TakeInput cannot be found or throws, which leaves the glide
            // off.
            bool input = false;
            try { input = TakesInput != null && (bool)TakesInput.Invoke(p, null); }
            catch (Exception) { }
            if (!input || !(ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"))) return;
            Rigidbody body = Body != null ? Body.GetValue(p) as Rigidbody : null;
            // Only a fall faster than GlideFall is slowed; a rise or a slower fall is left alone.
            if (body == null || body.linearVelocity.y >= -GlideFall) return;
            Vector3 v = body.linearVelocity;
            // Moves the vertical speed part of the way toward -GlideFall each frame: at 60 frames
            // a second the step is about 0.13, so -10 becomes about -9.07.
            v.y = Mathf.Lerp(v.y, -GlideFall, Mathf.Clamp01(Time.deltaTime * 8f));
            body.linearVelocity = v;
        }

        private static void DomeHeal(Player p)
        {
            if (!Dome.InsideMine(p.transform.position) || !On("dome")) return;
            float miss = p.GetMaxHealth() - p.GetHealth();
            // Each second heals up to DomeHealPct of maximum health, never more than is missing:
            // at a maximum of 100 and health of 90 that is 2. A gap of 0.05 or less is ignored.
            if (miss > 0.05f) p.Heal(Mathf.Min(miss, p.GetMaxHealth() * DomeHealPct / 100f), false);
        }

        /// <summary>
        /// Starts far in the past so the first blow always heals.
        /// </summary>
        private static float _lastFuryHeal = -99f;

        // A landed blow gives back FuryHealPct of the maximum health, at most
        // once in 0.3 seconds, so a blow the game cuts into pieces counts once.
        internal static void FuryBlow(Player p)
        {
            if (p == null || p.IsDead() || !BloodFury.On(p) || !On("bloodfury")) return;
            if (Time.time - _lastFuryHeal < 0.3f) return;
            _lastFuryHeal = Time.time;
            float miss = p.GetMaxHealth() - p.GetHealth();
            if (miss > 0.05f) p.Heal(Mathf.Min(miss, p.GetMaxHealth() * FuryHealPct / 100f), true);
        }

        // Sends the heal order to every hurt player within HealReach.
        internal static void HealFriends(Player p, float seconds)
        {
            if (p == null || !On("heal") || ZRoutedRpc.instance == null) return;
            int told = 0;
            foreach (Player f in Player.GetAllPlayers())
            {
                if (f == null || f == p || f.IsDead()
                    || Vector3.Distance(f.transform.position, p.transform.position) > HealReach)
                    continue;
                // A player within 0.5 of full health counts as unhurt.
                if (f.GetHealth() >= f.GetMaxHealth() - 0.5f) continue;
                // Two players who both have PvP on do not heal each other.
                if (p.IsPVPEnabled() && f.IsPVPEnabled()) continue;
                // Written as player ID, seconds and sender name; OnHeal reads them in exactly this
                // order.
                var pkg = new ZPackage();
                pkg.Write(f.GetPlayerID());
                pkg.Write(seconds);
                pkg.Write(p.GetPlayerName());
                // Sent to the peer that owns that player's object, where OnHeal compares the ID
                // with its own local player.
                ZRoutedRpc.instance.InvokeRoutedRPC(f.GetOwner(), RpcHeal, pkg);
                told++;
            }
            if (told > 0) p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("Зцілення Муніна — ще й для {0} поруч", told));
        }

        // A heal order is taken only from a player standing nearby.
        private static void OnHeal(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            long id = pkg.ReadLong();
            // All fields are read before any check, and the duration is clamped to 1 to 60 seconds
            // whatever the sender wrote.
            float seconds = Mathf.Clamp(pkg.ReadSingle(), 1f, 60f);
            string who = pkg.ReadString();
            if (p == null || p.IsDead() || p.GetPlayerID() != id) return;
            bool friend = false;
            // The sender must own a player standing within HealReach plus 5 of the receiver, 15 by
            // default.
            foreach (Player f in Player.GetAllPlayers())
                if (f != null && f != p && f.GetOwner() == sender
                    && Vector3.Distance(f.transform.position, p.transform.position)
                        <= HealReach + 5)
                { friend = true; break; }
            if (!friend) return;
            RavenHeal.Start(p, seconds);
            p.Message(MessageHud.MessageType.Center,
                Lang.F("Мунін гравця {0} лікує й тебе", who));
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class FacetFuryBlowPatch
    {
        /// <summary>
        /// Counts only hits the local player deals to someone else, with a skill raise above -1,
        /// positive total damage and an untamed enemy as the target.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || hit == null || hit.m_attacker != p.GetZDOID() || __instance == p
                    || hit.m_skillRaiseAmount <= -1f || !BloodFury.On(p)) return;
                if (hit.GetTotalDamage() <= 0f || __instance.IsTamed()
                    || !BaseAI.IsEnemy(p, __instance)) return;
                Facets.FuryBlow(p);
            }
            catch (Exception e) { PatchGuard.Fail("FacetFuryBlowPatch", e); }
        }
    }

    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    internal static class FacetFurySpeedPatch
    {
        private static bool _on;
        private static int _frame = -1;

        private static void Postfix(SEMan __instance, ref float speed)
        {
            try
            {
                Player p = Player.m_localPlayer;
                // Only the local player's own status manager is affected.
                if (p == null || !ReferenceEquals(__instance, p.GetSEMan())) return;
                // The fury check runs once per frame, and later calls in the same frame reuse its
                // result.
                if (_frame != Time.frameCount)
                {
                    _frame = Time.frameCount;
                    _on = Fury.On(p) && Facets.On("fury");
                }
                // With the default of 1.15, a speed of 1 becomes 1.15, applied after the game's
                // own status mods.
                if (_on) speed *= Facets.FurySpeed;
            }
            catch (Exception e) { PatchGuard.Fail("FacetFurySpeedPatch", e); }
        }
    }

    // The local player's swim speed is raised for the swim update only; the
    // postfix puts the old value back.
    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    internal static class FacetSwimPatch
    {
        private static void Prefix(Character __instance, out float __state)
        {
            __state = -1f;   // the postfix puts back only what this prefix raised
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || __instance != p || !WingsFx.On(p) || !Facets.On("wings"))
                    return;
                // The old value reaches the postfix through __state, so the raise lasts for this
                // one call of UpdateSwimming only.
                __state = p.m_swimSpeed;
                p.m_swimSpeed *= Facets.SwimSpeed;
            }
            catch (Exception e) { PatchGuard.Fail("FacetSwimPatch", e); }
        }

        private static void Postfix(Character __instance, float __state)
        {
            try
            {
                // Nothing is restored when the prefix left -1, so other characters and an unraised
                // player keep their speed untouched.
                if (__state >= 0f && __instance != null) __instance.m_swimSpeed = __state;
            }
            catch (Exception) { }
        }
    }
}
