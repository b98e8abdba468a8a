/*
 * Keeps protective domes that players raise, one per session ID, in Active. Raise builds the local
 * dome, shows it through DomeLook and broadcasts it, and OnDome mirrors other peers' domes. Tick,
 * when called, pushes owned hostile creatures out through Wall, drops expired domes and
 * rebroadcasts the local one. The Harmony patches link into monster AI: UpdateAI publishes the
 * thinking monster, the no-monster-area checks report a dome, and Flee then runs Prowl so the
 * monster circles the edge. Damage inside is refused except from bosses, which use up the dome's
 * Hp until it bursts, and the local player inside counts as sheltered and dry.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class Dome
    {
        private const string Rpc = "RavenWatch_Dome";
        private const string HitRpc = "RavenWatch_DomeHit"; // чуже крило б'є бос — повідомити власника
        /// <summary>
        /// Tick rebroadcasts the local dome at this interval, and Raise and Struck push the next
        /// rebroadcast back by it after sending.
        /// </summary>
        private const float ResendEvery = 4f;
        /// <summary>
        /// Most metres per second that Wall moves a creature outward.
        /// </summary>
        private const float PushSpeed = 8f;

        /// <summary>
        /// Raise clamps this to at least 2.
        /// </summary>
        internal static float Radius = 6f;
        internal static float Seconds = 60f;
        internal static float SecondsTop = 90f;
        internal static int UnlockLevel = 3;
        /// <summary>
        /// Raise clamps this to at least 1 and uses it as both Hp and MaxHp.
        /// </summary>
        internal static int BossBlows = 3; // удари, від яких лопається купол
        /// <summary>
        /// Keyed by owner session ID, so a peer has at most one dome here and the local one sits
        /// under Me.
        /// </summary>
        private static readonly Dictionary<long, State> Active = new Dictionary<long, State>();
        private static float _nextResend;
        private static float _nextClean;

        /// <summary>
        /// Until is in Now seconds, and Hp counts the boss blows left. HitAt is Time.time of the
        /// last blow, and -99 means none.
        /// </summary>
        internal sealed class State
        {
            public long Owner;
            public Vector3 Pos;
            public float Radius;
            public double Until;
            public int Level;
            public float Hp;
            public float MaxHp;
            public DomeLook Look;
            public float HitAt = -99f; // коли в неї щойно били
        }

        internal static float Duration() { return Trust.RoundTime(Trust.Lerp(false, Seconds, SecondsTop) * GearFx.GuardMul(false)); }

        private static double Now
        {
            // Until is compared against this value on every peer, so it prefers ZNet network time
            // and falls back to Time.time only when ZNet is absent.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double)Time.time; }
        }
        private static long Me { get { return ZDOMan.GetSessionID(); } }

        /// <summary>
        /// Both handlers need ZRoutedRpc.instance to exist already, or this throws.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnDome);
            ZRoutedRpc.instance.Register<float>(HitRpc, OnHit);
        }

        /// <summary>
        /// Returns the text to show when raising is refused, or null when it is allowed.
        /// </summary>
        internal static string Refused(Player p)
        {
            if (p.InInterior()) return "Тут, під землею, Хугіну тісно розправити крила";
            return null;
        }

        /// <summary>
        /// Example: with BossBlows 0 the dome gets Hp 1, and with Radius 1 it gets radius 2. Apply
        /// closes any previous own dome before this one is stored.
        /// </summary>
        internal static void Raise(Player p, int level)
        {
            float wings = Mathf.Max(1, BossBlows);
            var s = new State
            {
                Owner = Me, Pos = p.transform.position,
                Radius = Mathf.Max(2f, Radius),
                Until = Now + Duration(), Level = level,
                Hp = wings, MaxHp = wings
            };
            Apply(s);
            Send(s);
            _nextResend = Time.time + ResendEvery;
        }

        /// <summary>
        /// Until 0 makes every receiver take OnDome's expired branch. Locally the look closes
        /// without the burst effect.
        /// </summary>
        internal static void Lower()
        {
            State mine;
            if (!Active.TryGetValue(Me, out mine)) return;
            mine.Until = 0;
            Send(mine); // і знімає в кожного
            End(mine, false); // свою зону — прибирає відразу
        }

        /// <summary>
        /// An expired dome can stay in Active until the next clean, so the Until check matters.
        /// </summary>
        internal static bool Mine()
        {
            State mine;
            return Active.TryGetValue(Me, out mine) && mine.Until > Now;
        }

        /// <summary>
        /// Works like Lower, but the look closes with the burst effect.
        /// </summary>
        private static void Burst(State s)
        {
            s.Until = 0;
            Send(s);
            End(s, true);
        }

        private static void Send(State s)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(s.Owner);
            pkg.Write(s.Pos);
            pkg.Write(s.Radius);
            pkg.Write(s.Until);
            pkg.Write(s.Level);
            pkg.Write(s.Hp);
            pkg.Write(s.MaxHp);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pkg);
        }

        private static void OnDome(long sender, ZPackage pkg)
        {
            try
            {
                // All fields are read before any check, so a short package throws into the catch.
                var s = new State { Owner = pkg.ReadLong(), Pos = pkg.ReadVector3(), Radius = pkg.ReadSingle(), Until = pkg.ReadDouble(), Level = pkg.ReadInt() };
                s.Hp = pkg.ReadSingle();
                s.MaxHp = pkg.ReadSingle();
                // A peer can only place or change the dome under its own session ID.
                if (s.Owner != sender) return;
                if (sender == Me && s.Owner == Me) return; // своє послання додому повертається
                State old;
                // Lowered, burst or stale messages end the mirrored dome with the burst effect.
                if (s.Until <= Now)
                {
                    if (Active.TryGetValue(s.Owner, out old)) End(old, true);
                    return;
                }
                // A centre within 0.5 m counts as the same dome, so a resend only extends it and
                // keeps the look. Hp can only fall: with old Hp 2, a resend with 3 leaves 2, while
                // 1 sets 1 and marks the blow.
                if (Active.TryGetValue(s.Owner, out old) && Vector3.Distance(old.Pos, s.Pos) < 0.5f)
                {
                    // Те саме крило, нова довжина — продовжити, не перемальовувати.
                    old.Until = s.Until;
                    if (s.Hp < old.Hp) { old.Hp = s.Hp; old.HitAt = Time.time; }
                    return;
                }
                Apply(s);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Dome message unreadable: " + e.Message);
            }
        }

        /// <summary>
        /// The old look is closed before replacement so it is not left on screen.
        /// </summary>
        private static void Apply(State s)
        {
            State old;
            if (Active.TryGetValue(s.Owner, out old)) End(old, false);
            Active[s.Owner] = s;
            s.Look = DomeLook.Make(s);
        }

        private static void End(State s, bool burst)
        {
            State cur;
            // Removes only if this exact object is still registered, so ending a stale state never
            // drops a newer dome of the same owner.
            if (Active.TryGetValue(s.Owner, out cur) && ReferenceEquals(cur, s)) Active.Remove(s.Owner);
            if (s.Look != null) s.Look.Close(burst);
            s.Look = null;
        }

        internal static void Tick()
        {
            if (Active.Count == 0) return;
            Wall(Time.deltaTime);
            double now = Now;
            // Checks run at most every 0.5 s. Expired states are collected first because End
            // removes from Active, which cannot change while its Values are being enumerated.
            if (Time.time >= _nextClean)
            {
                _nextClean = Time.time + 0.5f;
                List<State> dead = null;
                foreach (State s in Active.Values) if (s.Until <= now)
                {
                    (dead = dead ?? new List<State>()).Add(s);
                }
                if (dead != null) foreach (State s in dead)
                {
                        End(s, false);
                        if (s.Owner == Me) RavenSkills.DomeSay("dome_end", "Все, крила втомились. Тримайся.");
                    }
            }
            State mine;
            if (Time.time >= _nextResend && Active.TryGetValue(Me, out mine))
            {
                _nextResend = Time.time + ResendEvery;
                Send(mine);
            }
        }

        internal static void Reset()
        {
            // Copied because End removes entries. Clear then drops anything End kept.
            foreach (State s in new List<State>(Active.Values)) End(s, false);
            Active.Clear();
        }

        /// <summary>
        /// Negative once the dome has expired.
        /// </summary>
        internal static float LeftOf(State s) { return (float)(s.Until - Now); }

        /// <summary>
        /// Tests a vertical cylinder: height within Radius+2 and horizontal distance within Radius.
        /// Example: with radius 6, a point 5 m out and 7 m up is inside. When domes overlap, the
        /// first in enumeration order wins.
        /// </summary>
        internal static State At(Vector3 pos)
        {
            if (Active.Count == 0) return null;
            double now = Now;
            foreach (State s in Active.Values)
            {
                if (s.Until <= now) continue;
                var d = pos - s.Pos;
                if (Mathf.Abs(d.y) > s.Radius + 2f) continue;
                d.y = 0;
                if (d.sqrMagnitude <= s.Radius * s.Radius) return s;
            }
            return null;
        }

        internal static bool Inside(Vector3 pos) { return At(pos) != null; }

        /// <summary>
        /// Same cylinder test as At, widened by margin both sideways and vertically.
        /// </summary>
        internal static State Near(Vector3 pos, float margin)
        {
            if (Active.Count == 0) return null;
            double now = Now;
            foreach (State s in Active.Values)
            {
                if (s.Until <= now) continue;
                var d = pos - s.Pos;
                if (Mathf.Abs(d.y) > s.Radius + margin + 2f) continue;
                d.y = 0;
                float r = s.Radius + margin;
                if (d.sqrMagnitude <= r * r) return s;
            }
            return null;
        }

        /// <summary>
        /// Only creatures whose ZNetView this peer owns are moved, so each creature is moved by one
        /// peer. Players, tamed creatures, bosses and player factions pass through.
        /// </summary>
        private static void Wall(float dt)
        {
            if (Active.Count == 0) return;
            double now = Now;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.IsBoss()) continue;
                Character.Faction f = c.GetFaction();
                if (f == Character.Faction.Players || f == Character.Faction.PlayerSpawned) continue;
                var nview = c.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
                foreach (State s in Active.Values)
                {
                    if (s.Until <= now) continue;
                    Vector3 off = c.transform.position - s.Pos;
                    if (Mathf.Abs(off.y) > s.Radius + 2f) continue;
                    off.y = 0;
                    // Example: radius 6 and creature radius 1 give a wall at 6.5. At distance 6.0
                    // and dt 0.02 the move is min(0.5, 0.16), so 0.16 m.
                    float wall = s.Radius + c.GetRadius() * 0.5f;
                    float d = off.magnitude;
                    if (d >= wall) continue;
                    // A creature at the exact centre is pushed along its own forward direction.
                    var push = d > 0.01f ? off / d : c.transform.forward;
                    float move = Mathf.Min(wall - d, PushSpeed * dt);
                    var body = c.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        body.position += push * move;
                        var v = body.linearVelocity;
                        // Only the inward part of the velocity is cancelled. Example: v = -3 along
                        // push gives inward 3, and adding 3·push leaves zero along push.
                        float inward = Vector3.Dot(v, -push);
                        if (inward > 0) body.linearVelocity = v + push * inward;
                    }
                    else c.transform.position += push * move;
                }
            }
        }

        /// <summary>
        /// Private fields read by reflection. They are null if missing, and every use checks for
        /// that.
        /// </summary>
        private static readonly FieldInfo SinceAttack = AccessTools.Field(typeof(MonsterAI), "m_timeSinceAttacking");
        private static readonly FieldInfo TargetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        private static Func<BaseAI, float, Vector3, float, bool, bool> _moveTo;
        private static Action<BaseAI, Vector3> _lookAt;
        private static bool _looked;

        /// <summary>
        /// Resolves the private MoveTo and LookAt once. _looked stops retries after a failure, and
        /// only MoveTo is required.
        /// </summary>
        private static bool Hands()
        {
            if (_looked) return _moveTo != null;
            _looked = true;
            try
            {
                _moveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                    AccessTools.Method(typeof(BaseAI), "MoveTo", new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
                _lookAt = AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
                    AccessTools.Method(typeof(BaseAI), "LookAt", new Type[] { typeof(Vector3) }));
            }
            catch (Exception e)
            {
                _moveTo = null;
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Dome: monsters cannot be steered (" + e.Message + "), they will run off as from a trader's dome");
            }
            return _moveTo != null;
        }

        /// <summary>
        /// Needs a successful Hands, which DomeFleePatch checks through CanProwl before Prowl runs.
        /// </summary>
        private static void MoveTo(BaseAI ai, float dt, Vector3 point, float dist, bool run)
        {
            _moveTo(ai, dt, point, dist, run);
        }

        private static void LookAt(BaseAI ai, Vector3 point)
        {
            if (_lookAt != null) _lookAt(ai, point);
        }

        internal static bool CanProwl() { return Hands(); }

        internal static void Prowl(MonsterAI ai, State s, float dt)
        {
            if (SinceAttack != null) SinceAttack.SetValue(ai, 0f);
            Transform me = ai.transform;
            var off = me.position - s.Pos;
            off.y = 0;
            if (off.sqrMagnitude < 0.01f) off = me.forward;
            float dist = off.magnitude;
            Vector3 dir = off / Mathf.Max(0.001f, dist);
            var cr = ai.GetComponent<Character>();
            // Example: radius 6 and creature radius 1 give wall 8.2. Closer than 7.4 m, the
            // monster runs to 8.8 m out along its direction.
            float wall = s.Radius + 1.2f + (cr != null ? cr.GetRadius() : 0.5f);
            int h = ai.GetInstanceID();
            if (dist < wall - 0.8f) { MoveTo(ai, dt, s.Pos + dir * (wall + 0.6f), 0.4f, true); return; }
            // The low ten bits of the instance ID shift the phase so monsters do not pause
            // together. The period is about 9.1 s, and the sine tops 0.45 about 35% of that time,
            // when the monster stands and faces its target.
            float q = Time.time * 0.11f + (h & 1023) * 0.0137f;
            var t = TargetOf(ai);
            if (Mathf.Sin(q * Mathf.PI * 2f) > 0.45f)
            {
                ai.StopMoving();
                if (t != null) LookAt(ai, t.transform.position);
                return;
            }
            // Instance ID parity picks the circling direction. Steering to a point 30° ahead on
            // the wall ring keeps the monster moving round the dome.
            float side = (h & 1) == 0 ? 1f : -1f;
            var step = Quaternion.AngleAxis(side * 30f, Vector3.up) * dir;
            MoveTo(ai, dt, s.Pos + step * wall, 0.5f, false);
        }

        /// <summary>
        /// Returns null on any reflection failure as well as when there is no target.
        /// </summary>
        private static Character TargetOf(MonsterAI ai)
        {
            try { return TargetField != null ? TargetField.GetValue(ai) as Character : null; }
            catch { return null; }
        }

        /// <summary>
        /// True means the damage is dropped. Boss hits are checked first, then a victim inside,
        /// then an attacker inside. Otherwise TurnOn may retarget the monster.
        /// </summary>
        internal static bool Refuses(Character victim, HitData hit)
        {
            if (Active.Count == 0 || victim == null || hit == null) return false;
            var from = hit.GetAttacker();
            var inside = At(victim.transform.position);
            if (from != null && from.IsBoss())
            {
                if (inside == null) return false;
                // Zero-damage boss hits are blocked without costing a blow.
                if (hit.GetTotalDamage() <= 0f) return true;
                // With no blows left, the boss hit goes through.
                if (inside.Hp < 0.5f) return false; // остання б'є через
                inside.Hp -= 1f;
                inside.HitAt = Time.time;
                // Example with 3 blows: hits leave 2 and 1, and the third leaves 0, so Struck
                // bursts the dome. A non-owner peer lowers its copy and tells the owner, and
                // OnDome never raises it back.
                if (inside.Owner == Me) Struck(inside);
                else if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(inside.Owner, HitRpc, 1f);
                return true;
            }
            if (inside != null) return true;
            if (from != null && At(from.transform.position) != null) return true;
            TurnOn(victim, from);
            return false;
        }

        /// <summary>
        /// Applies blows reported by other peers to the local dome only.
        /// </summary>
        private static void OnHit(long sender, float took)
        {
            State mine;
            if (sender == Me || !Active.TryGetValue(Me, out mine) || took <= 0f) return;
            mine.Hp -= took;
            mine.HitAt = Time.time;
            Struck(mine);
        }

        private static void Struck(State s)
        {
            // Hp 0.5 or below bursts the dome. Otherwise the new Hp is broadcast at once.
            if (s.Hp <= 0.5f)
            {
                Burst(s);
                RavenSkills.DomeSay("dome_broken", "Не втримав... Крило не камінь.");
            }
            else
            {
                Send(s);
                _nextResend = Time.time + ResendEvery;
            }
        }

        /// <summary>
        /// When a player outside hits a monster whose target stands inside a dome, the monster
        /// turns on that player.
        /// </summary>
        private static void TurnOn(Character victim, Character attacker)
        {
            if (!(attacker is Player) || TargetField == null) return;
            var ai = victim.GetComponent<MonsterAI>();
            if (ai == null) return;
            var t = TargetOf(ai);
            if (t == null || t == attacker || At(t.transform.position) == null) return;
            TargetField.SetValue(ai, attacker);
        }

        /// <summary>
        /// Only the local player counts as roofed.
        /// </summary>
        internal static bool Roofed(Player p)
        {
            return p != null && p == Player.m_localPlayer && Active.Count > 0 && Inside(p.transform.position);
        }

        /// <summary>
        /// Thread-static and set only during UpdateAI. ThinkingAbout holds the dome the area patch
        /// found for that monster, which the Flee patch reads.
        /// </summary>
        [ThreadStatic] internal static MonsterAI Thinking;
        [ThreadStatic] internal static Dome.State ThinkingAbout;

        /// <summary>
        /// Built lazily and kept inactive. It serves only as a non-null EffectArea result, and
        /// DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        internal static EffectArea Area()
        {
            if (_area != null) return _area;
            _areaHolder = new GameObject("RavenWatch_DomeArea");
            _areaHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_areaHolder);
            _area = _areaHolder.AddComponent<EffectArea>();
            return _area;
        }

        private static GameObject _areaHolder;
        private static EffectArea _area;

        /// <summary>
        /// One shared holder is moved to the dome centre. Each call overwrites the position left by
        /// the previous one.
        /// </summary>
        internal static EffectArea AreaAt(Vector3 pos)
        {
            var area = Area();
            if (_areaHolder != null) _areaHolder.transform.position = pos;
            return area;
        }

        /// <summary>
        /// True only during UpdateEnvStatusEffects of the local player while inside a dome.
        /// </summary>
        [ThreadStatic] internal static bool Sheltering;
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class DomeThinkPatch
    {
        /// <summary>
        /// ThinkingAbout is cleared on entry too, so a dome found for one monster never carries
        /// over to the next.
        /// </summary>
        static void Prefix(MonsterAI __instance) { Dome.Thinking = __instance; Dome.ThinkingAbout = null; }
        static void Postfix() { Dome.Thinking = null; Dome.ThinkingAbout = null; }
    }

    [HarmonyPatch(typeof(EffectArea), "IsPointInsideNoMonsterArea")]
    internal static class DomeAreaPatch
    {
        /// <summary>
        /// Acts only when the game found no area, inside UpdateAI, and for a non-boss. It records
        /// the dome so Flee can turn into Prowl.
        /// </summary>
        static void Postfix(Vector3 p, ref EffectArea __result)
        {
            var ai = Dome.Thinking;
            if (__result != null || ai == null) return;
            var who = Dome.At(p);
            if (who == null) return;
            var ch = ai.GetComponent<Character>();
            if (ch == null || ch.IsBoss()) return;
            Dome.ThinkingAbout = who;
            __result = Dome.Area();
        }
    }

    [HarmonyPatch(typeof(EffectArea), "IsPointCloseToNoMonsterArea")]
    internal static class DomeNearPatch
    {
        /// <summary>
        /// Uses a 4 m margin and leaves ThinkingAbout unset, so only the inside check makes a
        /// monster prowl.
        /// </summary>
        static void Postfix(Vector3 p, ref EffectArea __result)
        {
            var ai = Dome.Thinking;
            if (__result != null || ai == null) return;
            var who = Dome.Near(p, 4f);
            if (who == null) return;
            var ch = ai.GetComponent<Character>();
            if (ch == null || ch.IsBoss()) return;
            __result = Dome.AreaAt(who.Pos);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "Flee")]
    internal static class DomeFleePatch
    {
        static bool Prefix(BaseAI __instance, float dt, ref bool __result)
        {
            var s = Dome.ThinkingAbout;
            var ai = __instance as MonsterAI;
            // Replaces Flee only for the monster now thinking about a dome. The original runs when
            // MoveTo is unavailable or Prowl throws.
            if (s == null || ai == null || !ReferenceEquals(ai, Dome.Thinking) || !Dome.CanProwl()) return true;
            try { Dome.Prowl(ai, s, dt); }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Dome prowl failed: " + e.Message);
                return true;
            }
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class DomeDamagePatch
    {
        static bool Prefix(Character __instance, HitData hit)
        {
            // An exception lets the damage through.
            try { return !Dome.Refuses(__instance, hit); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
    internal static class DomeShelterPatch
    {
        static void Prefix(Player __instance)
        {
            // Cleared first so an exception leaves it false.
            Dome.Sheltering = false;
            try { Dome.Sheltering = __instance == Player.m_localPlayer && Dome.Inside(__instance.transform.position); }
            catch { }
        }
        static void Postfix() { Dome.Sheltering = false; }
    }

    [HarmonyPatch(typeof(Player), "InShelter")]
    internal static class DomeRoofPatch
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            // Only changes false to true, never the reverse.
            if (__result) return;
            try { if (Dome.Roofed(__instance)) __result = true; } catch { }
        }
    }

    [HarmonyPatch(typeof(EnvMan), "IsWet")]
    internal static class DomeWetPatch
    {
        static bool Prefix(ref bool __result)
        {
            // While Sheltering, IsWet reports false and the original is skipped.
            if (!Dome.Sheltering) return true;
            __result = false;
            return false;
        }
    }
}
