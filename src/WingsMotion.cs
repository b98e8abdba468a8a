using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // UpdateMotion: while in the air the local player's motion is handed to
    // OdinWings.Motion; the private fields it updates are passed by ref.
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    static class WingsMotionPatch
    {
        static bool Prefix(Character __instance, float dt, Rigidbody ___m_body, ZSyncAnimation ___m_zanim,
                           Vector3 ___m_moveDir, Quaternion ___m_lookYaw,
                           ref float ___m_maxAirAltitude, ref Vector3 ___m_currentVel,
                           ref float ___m_lastGroundTouch)
        {
            // Only airborne motion is taken over; on the ground vanilla UpdateMotion runs
            // untouched.
            if (!OdinWings.InAir()) return true;                    // terrain / walk: vanilla motion
            Player p = __instance as Player;
            if (p == null || p != Player.m_localPlayer || p.IsDead() || ___m_body == null) return true;
            try
            {
                OdinWings.Motion(p, dt, ___m_body, ___m_zanim, ___m_moveDir, ___m_lookYaw,
                                 ref ___m_maxAirAltitude, ref ___m_currentVel, ref ___m_lastGroundTouch);
                // Returning false skips vanilla UpdateMotion, so Motion alone must keep the ref
                // fields current. On an exception vanilla runs for that frame.
                return false;
            }
            catch (Exception e) { PatchGuard.Fail(nameof(WingsMotionPatch), e); return true; }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
    static class WingsJumpPatch
    {
        // On the ground a jump while flying is the leap; in the air the
        // vanilla jump is suppressed.
        static bool Prefix(Character __instance)
        {
            try
            {
                if (!OdinWings.Flying() || __instance != (Character)Player.m_localPlayer) return true;
                // When Leap reports it started, the vanilla jump is skipped; when it declines, the
                // vanilla jump runs.
                if (OdinWings.OnGround()) return !OdinWings.Leap((Player)(object)__instance); // ramp-up + lift-off
                // Jumping while airborne does nothing.
                return false;                                       // in the air the chase owns the altitude
            }
            catch (Exception e) { PatchGuard.Fail(nameof(WingsJumpPatch), e); return true; }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class WingsCrouchPatch
    {
        // No crouch in the air or while crouching is blocked.
        static void Prefix(Player __instance, ref bool crouch)
        {
            // Forcing crouch off before SetControls means the crouch input never reaches vanilla
            // while the player is airborne or crouching is blocked.
            if (__instance == (Character)Player.m_localPlayer && (OdinWings.InAir() || OdinWings.CrouchBlocked()))
                crouch = false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Dodge))]
    static class WingsDodgePatch
    {
        // No dodge for the local player in the air.
        static bool Prefix(Player __instance)
        {
            return !(OdinWings.InAir() && __instance == (Character)Player.m_localPlayer);
        }
    }

    // ---- free hands in the air ----------------------------------------

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    static class WingsAttackPatch
    {
        internal static bool Shoots(ItemDrop.ItemData w)
        {
            return w != null && BodyClips.Ranged(w.m_shared);
        }

        // In the air only a ranged weapon may attack, and only when allowed.
        static bool Prefix(Humanoid __instance, ref bool __result)
        {
            try
            {
                if (!OdinWings.InAir() || __instance != (Character)Player.m_localPlayer) return true;
                // A ranged weapon still attacks in the air, but only while the "hflight" switch is
                // on.
                if (Twists.Two("hflight") && Shoots(__instance.GetCurrentWeapon()))
                    return true;
                // __result is set to false so callers see the attack as not started.
                __result = false;
                return false;
            }
            catch (Exception e) { PatchGuard.Fail(nameof(WingsAttackPatch), e); return true; }
        }

        // Shared check for equipping and showing hand items in the air.
        static float _saidAt = -10f;
        internal static bool HandsFree(Humanoid h, ItemDrop.ItemData item)
        {
            if (item == null || !OdinWings.InAir() || h != (Character)Player.m_localPlayer) return true;
            ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
            bool armed = item.IsWeapon() || t == ItemDrop.ItemData.ItemType.Shield
                      || t == ItemDrop.ItemData.ItemType.Torch
                      || t == ItemDrop.ItemData.ItemType.Tool;
            // Items that are not weapons, shields, torches or tools always pass, as do ranged
            // weapons while "hflight" is on.
            if (!armed || (Twists.Two("hflight") && Shoots(item))) return true;
            // The message shows at most once every 2 s, so repeated equip tries do not flood the
            // screen.
            if (Time.time - _saidAt > 2f)
            {
                _saidAt = Time.time;
                RavenMsg.Center(Player.m_localPlayer,
                    Twists.Two("hflight") ? Lang.T("У польоті — тільки лук, арбалет чи посох")
                                          : Lang.T("У польоті руки — це крила"), 1);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    static class WingsEquipPatch
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // An exception inside the check lets the vanilla equip run.
                if (WingsAttackPatch.HandsFree(__instance, item)) return true;
            }
            catch (Exception e) { PatchGuard.Fail(nameof(WingsEquipPatch), e); return true; }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems))]
    static class WingsShowPatch
    {
        // ShowHandItems brings back the hidden hand items; in the air it is
        // subject to the same check as equipping.
        static readonly FieldInfo HiddenRight = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
        static readonly FieldInfo HiddenLeft = AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");

        static bool Prefix(Humanoid __instance)
        {
            try
            {
                if (!OdinWings.InAir() || __instance != (Character)Player.m_localPlayer) return true;
                // A missing field yields null, which HandsFree lets through.
                ItemDrop.ItemData hidR = HiddenRight != null ? HiddenRight.GetValue(__instance) as ItemDrop.ItemData : null;
                ItemDrop.ItemData hidL = HiddenLeft != null ? HiddenLeft.GetValue(__instance) as ItemDrop.ItemData : null;
                // Both hidden items must pass; if either is blocked, neither hand is shown again.
                return WingsAttackPatch.HandsFree(__instance, hidR)
                    && WingsAttackPatch.HandsFree(__instance, hidL);
            }
            catch (Exception e) { PatchGuard.Fail(nameof(WingsShowPatch), e); return true; }
        }
    }

    // ---- speed trail + intake rush ----
    static class WingsLook
    {
        // How much harder the trail draws at the top of the speed envelope.
        internal static float TrailRush = 2f;

        sealed class Look
        {
            public ParticleSystem Hugin;      // emitter riding the shoulder raven
            public ParticleSystem Self;       // emitter on the player
            public GameObject HuginModel;     // the raven the trail trails, to re-anchor on a swap
            public Vector3 At;                // for the measured distance per second
            public float AtTime = -1f;
        }

        static readonly Dictionary<Player, Look> Looks = new Dictionary<Player, Look>();
        static float _next;

        internal static void Tick()
        {
            // Trails are refreshed four times a second, not every frame, so the measured speed is
            // averaged over about 0.25 s.
            if (Time.time < _next) return; _next = Time.time + 0.25f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                bool show = OdinWings.Shown(p);
                Looks.TryGetValue(p, out Look l);
                // A player who is no longer shown loses both trails and the entry, so the next
                // show builds them anew.
                if (!show) { if (l != null) { End(l); Looks.Remove(p); } continue; }
                if (l == null) { l = new Look(); Looks[p] = l; l.Self = Feathers.Trail(p.transform, false); }
                // Re-anchor the raven trail whenever the shown raven changes.
                GameObject m = Shoulder.ModelOf(p, false);
                // A raven swap or removal ends the old raven trail before a new one is anchored,
                // so no emitter stays on a dead model.
                if (m != l.HuginModel)
                {
                    Feathers.EndTrail(l.Hugin);
                    l.Hugin = m != null ? Feathers.Trail(m.transform, false) : null;
                    l.HuginModel = m;
                }

                // Intake rush: measured ground speed mapped over the surge envelope.
                Vector3 cur = p.transform.position;
                // Ground speed is measured from position change between ticks, so it includes any
                // motion, not just input. The first tick after a Look is made has AtTime -1 and
                // gives 0, so no rush is drawn until a second sample exists.
                float gs = l.AtTime > 0f && Time.time > l.AtTime
                    ? Vector3.Distance(cur, l.At) / (Time.time - l.AtTime) : 0f;
                l.At = cur; l.AtTime = Time.time;
                // Rush is 0 up to 5% over cruise speed and 1 at the surge top. With Speed 10 and
                // SurgeTop 0.5 it runs from 10.5 m/s to 15 m/s, so 12.75 m/s gives 0.5.
                float rush = Mathf.InverseLerp(OdinWings.Speed * 1.05f,
                                               OdinWings.Speed * (1f + OdinWings.SurgeTop), gs);
                Thicken(l.Self, rush);
                Thicken(l.Hugin, rush);
            }
            { List<Player> dead = null;
              { foreach (var kv in Looks) if (kv.Key == null) { if (dead == null) dead = new List<Player>(); dead.Add(kv.Key); } }
              // Keys that compare equal to null are gathered first and removed afterwards, because
              // a dictionary cannot be changed while it is being enumerated.
              if (dead != null) foreach (Player dk in dead) { End(Looks[dk]); Looks.Remove(dk); } }
        }

        static void End(Look l) { Feathers.EndTrail(l.Hugin); Feathers.EndTrail(l.Self); }

        static void Thicken(ParticleSystem ps, float rush)
        {
            if (ps == null) return;
            var em = ps.emission;
            // Only emitters that already emit over distance are scaled; a rate of zero stays zero,
            // so a trail switched off elsewhere is not turned back on.
            if (em.rateOverDistance.constant > 0f)
                em.rateOverDistance = Feathers.TrailPerMetre * (1f + TrailRush * rush);
        }

        // Tears down every trail.
        internal static void CloseAll()
        {
            foreach (Look l in Looks.Values) End(l);
            Looks.Clear();
        }
    }

    // ---- wind under the flying player ----------------------------------
    static class WingsWind
    {
        const string Name = "wings_wind";
        static AudioClip _clip;
        static bool _looked, _on;
        // The current level, moving toward the asked level at Fade per second.
        static float _now;

        internal static float Volume = 0.5f;
        internal static float PitchLow = 0.85f;    // pitch at the lowest level
        internal static float PitchHigh = 1.25f;   // pitch at the highest level
        // How fast the level chases a changed target (per second).
        internal static float Fade = 0.8f;
        static readonly SoundAsk Ask = new SoundAsk { Flat = true, World = true, AnyStart = true, Owner = "gift" };

        static bool Look()
        {
            if (!_looked)
            {
                _looked = true;
                foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
                {
                    string n = c.name.ToLowerInvariant();
                    // The longest clip whose name holds "wind" is chosen, leaving out names that
                    // hold "window" or "mill".
                    if (n.Contains("wind") && !n.Contains("window") && !n.Contains("mill")
                        && (_clip == null || c.length > _clip.length))
                        _clip = c;
                }
                if (Plugin.Instance != null) Plugin.Instance.Log("Odin wings run-up wind: " + (_clip != null ? _clip.name + " (" + _clip.length.ToString("0.0") + " s)" : "no wind clip found"));
            }
            return _clip != null;
        }

        internal static void Step(Player p, float rush, float dt)
        {
            // The level moves toward the target at Fade per second, so with Fade 0.8 a full swing
            // from 0 to 1 takes 1.25 s. Landing or a null player fades toward 0 instead of cutting
            // off.
            _now = Mathf.MoveTowards(_now, p != null && OdinWings.Flying() ? rush : 0f, dt * Fade);
            if (_now <= 0.001f) { Stop(); return; }
            // The clip search runs at most once; when no clip is found, every later step returns
            // here without playing.
            if (!_on && !Look()) return;
            Ask.Clip = _clip; Ask.Pitch = Mathf.Lerp(PitchLow, PitchHigh, _now);
            // Volume follows the square of the level, so half level plays at a quarter of Volume
            // and the wind stays quiet at low rush.
            _on = Audio.Bed("gift", Name, Volume * _now * _now, 0.2f, Ask, default(Vector3));
        }

        /// <summary>
        /// Stop is idempotent; the bed is released only once per start.
        /// </summary>
        internal static void Stop() { if (_on) { _on = false; Audio.BedOff("gift", Name, 0.3f); } }
    }
}
