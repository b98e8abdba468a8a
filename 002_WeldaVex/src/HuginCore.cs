/*
 * Director rate-limits spoken lines. May checks a gap after the last line ends and a rolling
 * 10-minute count, and Spoke records each line. Dome keeps one shield State per owner session in
 * Active and broadcasts the local owner's state by routed RPC when it is raised, lowered or hit,
 * and every 4 s. Receivers apply, extend or end that state. Each frame Tick pushes locally owned
 * ordinary creatures out of live domes and ends expired domes. The Harmony patches set
 * Dome.Thinking around MonsterAI.UpdateAI, so the no-monster-area checks report a dome only to the
 * creature now thinking, and its Flee can become circling. Hits under a dome are refused, except
 * boss hits, which spend the dome's Hp until it bursts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    // Режисер: скільки і як часто Хугін говорить.
    internal static class Director
    {
        /// <summary>
        /// Talk is an alias with Fireside's value, so the two cannot be told apart; only Event gets
        /// the shorter gap and the extra reserve in May.
        /// </summary>
        internal enum Voice { Hunger, Shoulder, Fireside, Talk = Fireside, Event }

        // Між репліками — пауза; подіям — коротша.
        // Не більше PerTenMinutes реплік за 10 хв.
        internal static float Gap = 90f, EventGap = 20f;
        internal static int PerTenMinutes = 4;
        /// <summary>
        /// With PerTenMinutes 4, an Event may still speak while up to 5 lines sit in the window, so
        /// the cap for events is 6.
        /// </summary>
        private const int EventReserve = 2;          // додатковий запас для подій

        /// <summary>
        /// Far in the past, so the first May passes the gap test at any Time.time of zero or more,
        /// because −999 + 90 is below zero.
        /// </summary>
        private static float _freeAt = -999f;
        /// <summary>
        /// Time.time of each spoken line, appended in order and so oldest first, which lets pruning
        /// look only at index 0.
        /// </summary>
        private static readonly List<float> Said = new List<float>();

        /// <summary>
        /// Tests run in order: someone already speaking, the gap since _freeAt, then the rolling
        /// count. Example: _freeAt is 100 and now is 150; a Hunger line fails because 150 &lt; 190,
        /// but an Event passes because 150 ≥ 120, provided fewer than 6 lines remain after pruning.
        /// </summary>
        internal static bool May(Voice v)
        {
            float now = Time.time;
            if (Cozy.Quieted) return false;           // хтось говорить — мовчи
            if (now < _freeAt + (v == Voice.Event ? EventGap : Gap)) return false;
            // старші за 10 хв — геть
            while (Said.Count > 0 && now - Said[0] > 600f) Said.RemoveAt(0);
            return Said.Count < PerTenMinutes + (v == Voice.Event ? EventReserve : 0);
        }

        internal static void Spoke(Voice v, float seconds)
        {
            float now = Time.time;
            Said.Add(now);
            // _freeAt only grows, so a short line never shortens a longer pause that is already
            // pending; negative seconds add nothing.
            _freeAt = Mathf.Max(_freeAt, now + Mathf.Max(0f, seconds));
            Cozy.Quiet(seconds);
        }

        // Для «Стану»: скільки сказано і скільки ще чекати.
        internal static string Describe()
        {
            float now = Time.time;
            while (Said.Count > 0 && now - Said[0] > 600f) Said.RemoveAt(0);
            // Reports the ordinary Gap wait, even though an Event would only wait EventGap.
            float wait = Mathf.Max(0f, _freeAt + Gap - now);
            return Lang.F("Режисер: за 10 хв сказано {0} з {1}, пауза ще {2} с{3}",
                Said.Count, PerTenMinutes, Mathf.CeilToInt(wait),
                Cozy.Quieted ? Lang.T(", зараз хтось говорить") : "");
        }

        /// <summary>
        /// Puts _freeAt back to its far-past start, so the next May passes the gap test at once.
        /// </summary>
        internal static void Reset() { Said.Clear(); _freeAt = -999f; }
    }

    // Купольний щит: тримає мобів назовні, синхронізується між гравцями.
    internal static class Dome
    {
        /// <summary>
        /// Raise clamps Radius to at least 2 m and BossBlows to at least 1; Seconds and SecondsTop
        /// are the two ends given to Trust.Lerp in Duration.
        /// </summary>
        internal static float Radius = 6f;
        internal static float Seconds = 60f, SecondsTop = 90f;
        internal static int UnlockLevel = 3;
        internal static int BossBlows = 3;

        /// <summary>
        /// Both RPC names must be registered under these exact strings on every peer, or messages
        /// to them go unhandled.
        /// </summary>
        private const string Rpc = "RavenWatch_Dome";
        private const string HitRpc = "RavenWatch_DomeHit";
        private const float PushSpeed = 8f;

        /// <summary>
        /// DomeThinkPatch sets this only for the length of one MonsterAI.UpdateAI call, so the area
        /// patches can tell which creature is asking; ThreadStatic keeps a value set on one thread
        /// from being seen on another.
        /// </summary>
        [ThreadStatic] internal static MonsterAI Thinking;
        /// <summary>
        /// Set by DomeAreaPatch when the thinking creature's point falls inside a dome;
        /// DomeFleePatch takes over Flee only while this is set.
        /// </summary>
        [ThreadStatic] internal static State ThinkingAbout;
        /// <summary>
        /// True only during the local player's UpdateEnvStatusEffects when that player stands
        /// inside a dome; DomeWetPatch reads it.
        /// </summary>
        [ThreadStatic] internal static bool Sheltering;

        internal static float Duration()
        {
            return Trust.RoundTime(Trust.Lerp(false, Seconds, SecondsTop)
                * GearFx.GuardMul(false) * GiftUp.Power("dome"));
        }

        // Стан одного купола
        internal sealed class State
        {
            /// <summary>
            /// The owner's session ID, which is also the key in Active.
            /// </summary>
            public long Owner;
            public Vector3 Pos;
            public float Radius;
            /// <summary>
            /// Expiry on the Now clock; Lower and Burst set it to 0, which every receiver reads as
            /// the dome ending.
            /// </summary>
            public double Until;
            public int Level;
            /// <summary>
            /// Both start at BossBlows; each boss blow removes 1.
            /// </summary>
            public float Hp, MaxHp;      // відсік для боса: скільки ударів тримається
            public DomeLook Look;
            /// <summary>
            /// Local Time.time, not network time.
            /// </summary>
            public float HitAt = -99f;   // коли востаннє вдарили
        }

        // Свій купол пересилаємо раз на 4 с
        private const float ResendEvery = 4f;
        private static float _nextResend;
        private static float _nextClean;

        /// <summary>
        /// Uses ZNet time when ZNet exists, so Until values sent between peers are compared against
        /// ZNet time rather than local frame time.
        /// </summary>
        private static double Now =>
            ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        private static long Me => ZDOMan.GetSessionID();

        // Купол кожного власника
        private static readonly Dictionary<long, State> Active = new Dictionary<long, State>();
        /// <summary>
        /// Needs ZRoutedRpc.instance to exist; Send, OnDome and the boss-hit path all depend on
        /// these two handlers.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnDome);
            ZRoutedRpc.instance.Register<float>(HitRpc, OnHit);
        }

        // Причина відмови або null — можна
        internal static string Refused(Player p)
        {
            // Only interiors refuse; a null return means the dome may be raised.
            if (p.InInterior()) return Lang.T("Тут, під землею, Хугіну тісно розправити крила");
            return null;
        }

        // Підняти / опустити свій купол
        internal static void Raise(Player p, int level)
        {
            // At least one blow even when BossBlows is 0 or negative, and Hp starts equal to
            // MaxHp.
            float mhp = Mathf.Max(1, BossBlows);
            var s = new State
            {
                Owner = Me,
                Pos = p.transform.position,
                Radius = Mathf.Max(2f, Radius),
                Until = Now + Duration(),
                Level = level,
                Hp = mhp, MaxHp = mhp,
            };
            // Apply first ends any older dome of this owner on this peer, then Send broadcasts the
            // new one. The resend timer restarts so the next rebroadcast comes 4 s later.
            Apply(s);
            Send(s);
            _nextResend = Time.time + ResendEvery;
        }

        internal static void Lower()
        {
            State s;
            if (!Active.TryGetValue(Me, out s)) return;
            // Until 0 before sending makes receivers take OnDome's ended branch; the local look
            // closes without the burst effect.
            s.Until = 0;
            Send(s);
            End(s, false);
        }

        /// <summary>
        /// An own dome whose Until has passed but that Tick has not yet cleaned out counts as none.
        /// </summary>
        internal static bool Mine()
        {
            State s;
            return Active.TryGetValue(Me, out s) && s.Until > Now;
        }

        /// <summary>
        /// Same as Lower except that the local look closes as a burst; receivers end a dome with
        /// burst in either case.
        /// </summary>
        private static void Burst(State s)
        {
            s.Until = 0;
            Send(s);
            End(s, true);
        }

        // Розсилка стану всім
        private static void Send(State s)
        {
            // Does nothing without a router. The write order must match the reads in OnDome, and
            // target 0 addresses every peer.
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(s.Owner);
            pkg.Write(s.Pos);
            pkg.Write(s.Radius);
            pkg.Write(s.Until);
            pkg.Write(s.Level);
            pkg.Write(s.Hp);
            pkg.Write(s.MaxHp);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        /// <summary>
        /// Reads fields in the same order Send writes them. It drops echoes of its own broadcasts,
        /// messages not sent by the dome's owner, and a NaN or infinite radius. The remaining
        /// messages end, extend or replace the owner's dome.
        /// </summary>
        private static void OnDome(long sender, ZPackage pkg)
        {
            try
            {
                var s = new State { Owner = pkg.ReadLong(), Pos = pkg.ReadVector3(),
                    Radius = pkg.ReadSingle(), Until = pkg.ReadDouble(), Level = pkg.ReadInt() };
                s.Hp = pkg.ReadSingle();
                s.MaxHp = pkg.ReadSingle();
                if (sender == Me && s.Owner == Me) return;
                if (s.Owner != sender) return;   // купол розсилає лише його власник
                if (float.IsNaN(s.Radius) || float.IsInfinity(s.Radius)) return;
                State cur;
                // Until at or before Now means the dome was lowered, burst or expired, and the
                // owner's current dome closes with burst.
                if (s.Until <= Now) { if (Active.TryGetValue(s.Owner, out cur)) End(cur, true); return; }
                // Within 0.5 m it is the same dome, so the look is kept and only Until is updated,
                // while Hp may only fall. Example: with current Hp 2, a message with Hp 3 keeps 2,
                // but a message with Hp 1 takes 1 and marks HitAt.
                if (Active.TryGetValue(s.Owner, out cur) &&
                    Vector3.Distance(cur.Pos, s.Pos) < 0.5f)
                {
                    cur.Until = s.Until;     // той самий купол: продовжити і взяти менше hp
                    if (s.Hp < cur.Hp) { cur.Hp = s.Hp; cur.HitAt = Time.time; }
                    return;
                }
                // A new position, or no current dome for this owner, rebuilds it.
                Apply(s);
            }
            catch (Exception ex)
            {
                // A malformed package is logged and ignored.
                if (Plugin.Instance != null) Plugin.Instance.Log("Dome message unreadable: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends the owner's previous dome without burst before storing, so one owner never keeps
        /// two looks; DomeLook.Make runs after the State is already in Active.
        /// </summary>
        private static void Apply(State s)
        {
            State old;
            if (Active.TryGetValue(s.Owner, out old)) End(old, false);
            Active[s.Owner] = s;
            s.Look = DomeLook.Make(s);
        }

        /// <summary>
        /// Removes the entry only if it is this very State, so ending a replaced State leaves its
        /// successor in place. The look is closed and cleared either way, so a second End does
        /// nothing to it.
        /// </summary>
        private static void End(State s, bool burst)
        {
            State cur;
            if (Active.TryGetValue(s.Owner, out cur) && ReferenceEquals(cur, s)) Active.Remove(s.Owner);
            if (s.Look != null) s.Look.Close(burst);
            s.Look = null;
        }

        /// <summary>
        /// Pushing runs every frame while any dome exists. Expiry is checked every 0.5 s and
        /// collected into a separate list first, because End removes entries from Active.
        /// </summary>
        internal static void Tick()
        {
            if (Active.Count == 0) return;
            Wall(Time.deltaTime);

            double now = Now;
            if (Time.time >= _nextClean)
            {
                _nextClean = Time.time + 0.5f;
                List<State> dead = null;
                foreach (var kv in Active)
                    if (kv.Value.Until <= now) (dead ?? (dead = new List<State>())).Add(kv.Value);
                if (dead != null)
                    foreach (var s in dead)
                    {
                        End(s, false);
                        // Only the local owner's own expiry is spoken about.
                        if (s.Owner == Me) RavenSkills.DomeSay("dome_end", Lang.T("Все, крила втомились. Тримайся."));
                    }
            }

            State mine;
            // Rebroadcasts the own dome every 4 s, so peers that missed an earlier message still
            // get it.
            if (Time.time >= _nextResend && Active.TryGetValue(Me, out mine))
            {
                _nextResend = Time.time + ResendEvery;
                Send(mine);
            }
        }

        internal static void Reset()
        {
            // Iterates over a copy because End removes from Active.
            foreach (var s in new List<State>(Active.Values)) End(s, false);
            Active.Clear();
        }

        /// <summary>
        /// Negative once the dome has expired.
        /// </summary>
        internal static float LeftOf(State s) => (float)(s.Until - Now);

        // Купол, під яким стоїть точка, або null
        internal static State At(Vector3 pos)
        {
            // The dome is a vertical cylinder: height within Radius + 2 above or below the centre,
            // then horizontal distance within Radius. It returns the first live match in Active's
            // order. Example: with radius 6, a point 5 m up and 5 m across passes, because 5 ≤ 8
            // and 25 ≤ 36.
            if (Active.Count == 0) return null;
            double now = Now;
            foreach (var s in Active.Values)
            {
                if (s.Until <= now) continue;
                Vector3 d = pos - s.Pos;
                if (Mathf.Abs(d.y) > s.Radius + 2f) continue;
                d.y = 0;
                if (d.sqrMagnitude <= s.Radius * s.Radius) return s;
            }
            return null;
        }

        internal static bool Inside(Vector3 pos) => At(pos) != null;
        /// <summary>
        /// Same cylinder test, widened by margin in both radius and height; DomeNearPatch passes 4.
        /// </summary>
        internal static State Near(Vector3 pos, float margin)
        {
            if (Active.Count == 0) return null;
            double now = Now;
            foreach (var s in Active.Values)
            {
                if (s.Until <= now) continue;
                Vector3 d = pos - s.Pos;
                if (Mathf.Abs(d.y) > s.Radius + margin + 2f) continue;
                d.y = 0;
                float r = s.Radius + margin;
                if (d.sqrMagnitude <= r * r) return s;
            }
            return null;
        }

        /// <summary>
        /// Area creates the shared holder if needed, then the holder is moved so the returned area
        /// sits at pos.
        /// </summary>
        internal static EffectArea AreaAt(Vector3 pos)
        {
            EffectArea a = Area();
            if (_areaHolder != null) _areaHolder.transform.position = pos;
            return a;
        }

        private static GameObject _areaHolder; private static EffectArea _area;
        /// <summary>
        /// Created once and inactive, and it survives scene loads; every patch returns this same
        /// EffectArea instance.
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

        // Виштовхує мобів із куполів
        private static void Wall(float dt)
        {
            if (Active.Count == 0) return;
            double now = Now;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Bosses are never pushed; their hits wear down Hp in Refuses instead.
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.IsBoss()) continue;
                switch (c.GetFaction())
                {
                    case Character.Faction.Players:
                    case Character.Faction.PlayerSpawned: continue; // свої
                }
                ZNetView nv = c.GetComponent<ZNetView>();
                // Only creatures whose network object this peer owns are moved, so each client
                // moves only its own.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                foreach (var s in Active.Values)
                {
                    if (s.Until <= now) continue;
                    Vector3 d = c.transform.position - s.Pos;
                    if (Mathf.Abs(d.y) > s.Radius + 2f) continue;
                    d.y = 0;
                    // Half the body radius is added so big creatures stop at their edge. Example:
                    // with Radius 6, body radius 1 and the creature 5 m out, r is 6.5; at dt 0.02
                    // the push is min(1.5, 0.16), which is 0.16 m.
                    float r = s.Radius + Body.Radius(c) * 0.5f;
                    float dist = d.magnitude;
                    if (dist >= r) continue;
                    // A creature standing exactly at the centre is pushed along its own facing.
                    Vector3 n = dist > 0.01f ? d / dist : c.transform.forward;
                    float push = Mathf.Min(r - dist, PushSpeed * dt);
                    Rigidbody rb = c.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        // Shifts the rigidbody and cancels any velocity part that points toward
                        // the centre, so the creature cannot keep walking in; outward motion is
                        // kept.
                        rb.position += n * push;
                        Vector3 v = rb.linearVelocity;   // не velocity (застаріле)
                        float inward = Vector3.Dot(v, -n);
                        if (inward > 0) rb.linearVelocity = v + n * inward;
                    }
                    else c.transform.position += n * push;
                }
            }
        }

        private static readonly FieldInfo SinceAttack =
            AccessTools.Field(typeof(MonsterAI), "m_timeSinceAttacking");
        private static readonly FieldInfo TargetField =
            AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        private static Func<BaseAI, float, Vector3, float, bool, bool> _moveTo;
        private static Action<BaseAI, Vector3> _lookAt;

        private static bool _looked;
        internal static bool CanProwl() => Hands();

        /// <summary>
        /// Binds the private MoveTo and LookAt once, and the first call decides for the whole
        /// session. Any exception while binding clears _moveTo, which turns prowling off so Flee
        /// runs unchanged.
        /// </summary>
        private static bool Hands()
        {
            if (_looked) return _moveTo != null; _looked = true;
            try
            {
                _moveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                    AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
                _lookAt = AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
                    AccessTools.Method(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) }));
            }
            catch (Exception ex)
            {
                _moveTo = null;
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Dome: monsters cannot be steered (" + ex.Message + "), they will run off as from a trader's dome");
            }
            return _moveTo != null;
        }

        /// <summary>
        /// Has no null check of its own, so it relies on CanProwl having returned true first.
        /// </summary>
        private static void MoveTo(BaseAI ai, float dt, Vector3 point, float dist, bool run)
        { _moveTo(ai, dt, point, dist, run); }
        private static void LookAt(BaseAI ai, Vector3 point)
        { if (_lookAt != null) _lookAt(ai, point); }

        // Кружляти біля купола замість утечі
        internal static void Prowl(MonsterAI ai, State s, float dt)
        {
            if (SinceAttack != null) SinceAttack.SetValue(ai, 0f);
            Transform t = ai.transform;
            Vector3 away = t.position - s.Pos; away.y = 0;
            if (away.sqrMagnitude < 0.01f) away = t.forward;
            float d = away.magnitude;
            Vector3 outDir = away / Mathf.Max(0.001f, d);
            Character body = ai.GetComponent<Character>();
            // Ring radius r is the dome radius + 1.2 + body radius. Example: with Radius 6 and
            // body 0.5, r is 7.7; a creature closer than 6.9 runs to 8.3 from the centre.
            float r = s.Radius + 1.2f + Body.Radius(body);

            int phase = ai.GetInstanceID();
            if (d < r - 0.8f)
            {
                MoveTo(ai, dt, s.Pos + outDir * (r + 0.6f), 0.4f, true); // надто близько — геть від центру
                return;
            }
            // Each creature follows a sine cycle of about 9.1 s (1/0.11), offset by the low 10
            // bits of its ID. While the sine is above 0.45, about 35% of the cycle, it stands
            // still.
            float t01 = Time.time * 0.11f + (phase & 1023) * 0.0137f;    // кожен у своїй фазі
            Character tgt = TargetOf(ai);
            if (Mathf.Sin(t01 * Mathf.PI * 2f) > 0.45f)                  // пауза: стоїть і дивиться на ціль
            {
                ai.StopMoving();
                if (tgt != null) LookAt(ai, tgt.transform.position);
                return;
            }
            // Even IDs circle one way and odd IDs the other: the target is the outward direction
            // turned 30° about up, placed on the ring and walked to.
            float side = (phase & 1) == 0 ? 1f : -1f;
            Vector3 onto = Quaternion.AngleAxis(side * 30f, Vector3.up) * outDir;
            MoveTo(ai, dt, s.Pos + onto * r, 0.5f, false);
        }

        private static Character TargetOf(MonsterAI ai)
        {
            // Returns null if the field is missing or reading it fails.
            try { return TargetField != null ? TargetField.GetValue(ai) as Character : null; }
            catch { return null; }
        }

        // Чи купол відбиває цей удар
        internal static bool Refuses(Character victim, HitData hit)
        {
            // True means DomeDamagePatch drops the hit.
            if (Active.Count == 0 || victim == null || hit == null) return false;
            Character attacker = hit.GetAttacker();
            State inside = At(victim.transform.position);
            if (attacker != null && attacker.IsBoss())
            {
                // бос б'є по відсіку купола: кілька ударів, потім лопає
                if (inside == null) return false;
                // A boss hit that deals no damage is refused without costing Hp.
                if (hit.GetTotalDamage() <= 0f) return true;
                // Below 0.5 the dome is already spent, so the hit lands.
                if (inside.Hp < 0.5f) return false;
                inside.Hp -= 1f;
                inside.HitAt = Time.time;
                // The owner applies the blow through Struck. Other peers lower their own copy and
                // send one blow to the owner, whose OnHit applies it and rebroadcasts; OnDome then
                // keeps the lower Hp.
                if (inside.Owner == Me) Struck(inside);
                else if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(inside.Owner, HitRpc, 1f);
                return true;
            }
            // A victim inside any dome is refused. So is any hit whose attacker stands inside one,
            // so nothing can strike out from under a dome either.
            if (inside != null) return true;
            if (attacker != null && At(attacker.transform.position) != null) return true;
            TurnOn(victim, attacker);
            return false;
        }

        /// <summary>
        /// Ignores its own messages, an absent own dome, and non-positive amounts.
        /// </summary>
        private static void OnHit(long sender, float took)
        {
            State mine;
            if (sender == Me || !Active.TryGetValue(Me, out mine) || took <= 0f) return;
            mine.Hp -= took;
            mine.HitAt = Time.time;
            Struck(mine);
        }

        // Після кожного удару: розбитий — лопнути, інакше розіслати новий hp.
        private static void Struck(State s)
        {
            // At 0.5 or less the dome bursts. Example: BossBlows 3 gives Hp 3, then 2 and 1 after
            // two blows; the third blow brings it to 0, bursts it, and is still refused.
            if (s.Hp <= 0.5f)
            {
                Burst(s);
                RavenSkills.DomeSay("dome_broken", Lang.T("Не втримав... Крило не камінь."));
                return;
            }
            Send(s);
            _nextResend = Time.time + ResendEvery;
        }

        // Гравець ударив моба, чия ціль під куполом — моб перемикається на гравця
        private static void TurnOn(Character victim, Character attacker)
        {
            // Acts only when a player hits a creature whose current target stands under a dome;
            // the creature's target becomes the hitter. Nothing happens if the reflected field is
            // missing.
            if (!(attacker is Player) || TargetField == null) return;
            MonsterAI ai = victim.GetComponent<MonsterAI>();
            if (ai == null) return;
            Character held = TargetOf(ai);
            if (held == null || held == attacker) return;
            if (At(held.transform.position) == null) return;
            TargetField.SetValue(ai, attacker);
        }

        internal static bool Roofed(Player p)
        {
            // Only the local player counts as roofed.
            return p != null && p == Player.m_localPlayer && Active.Count > 0 &&
                   Inside(p.transform.position);
        }

        /// <summary>
        /// The same cylinder test as At, restricted to the local owner's live dome.
        /// </summary>
        internal static bool InsideMine(Vector3 pos)
        {
            State s;
            if (!Active.TryGetValue(Me, out s) || s.Until <= Now) return false;
            Vector3 d = pos - s.Pos;
            if (Mathf.Abs(d.y) > s.Radius + 2f) return false;
            d.y = 0;
            return d.sqrMagnitude <= s.Radius * s.Radius;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class DomeThinkPatch
    {
        /// <summary>
        /// Thinking names the creature only while its UpdateAI runs; ThinkingAbout is cleared at
        /// both ends, so one creature's dome is not carried over to the next.
        /// </summary>
        private static void Prefix(MonsterAI __instance)
        {
            try { Dome.Thinking = __instance; Dome.ThinkingAbout = null; }
            catch (Exception ex) { PatchGuard.Fail("DomeThinkPatch", ex); }
        }
        private static void Postfix()
        {
            try { Dome.Thinking = null; Dome.ThinkingAbout = null; }
            catch (Exception ex) { PatchGuard.Fail("DomeThinkPatch", ex); }
        }
    }

    [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.IsPointInsideNoMonsterArea))]
    internal static class DomeAreaPatch
    {
        /// <summary>
        /// Acts only when the game found no area and a non-boss creature is thinking. A point
        /// inside a dome then reports the shared area and remembers that dome for DomeFleePatch.
        /// </summary>
        private static void Postfix(Vector3 p, ref EffectArea __result)
        {
            MonsterAI ai = Dome.Thinking;
            if (__result != null || ai == null) return;
            Dome.State s = Dome.At(p);
            if (s == null) return;
            Character self = ai.GetComponent<Character>();
            if (self == null || self.IsBoss()) return;
            Dome.ThinkingAbout = s;
            __result = Dome.Area();
        }
    }

    [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.IsPointCloseToNoMonsterArea))]
    internal static class DomeNearPatch
    {
        /// <summary>
        /// Uses a 4 m margin and moves the area to the dome centre, but does not set ThinkingAbout,
        /// so Flee is not replaced on this path.
        /// </summary>
        private static void Postfix(Vector3 p, ref EffectArea __result)
        {
            MonsterAI ai = Dome.Thinking;
            if (__result != null || ai == null) return;
            Dome.State s = Dome.Near(p, 4f);
            if (s == null) return;
            Character self = ai.GetComponent<Character>();
            if (self == null || self.IsBoss()) return;
            __result = Dome.AreaAt(s.Pos);
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Flee))]
    internal static class DomeFleePatch
    {
        /// <summary>
        /// Replaces Flee only for the creature now thinking about a dome, and only if it can be
        /// steered; if Prowl throws, the original Flee runs. Otherwise __result is true and the
        /// original is skipped.
        /// </summary>
        private static bool Prefix(BaseAI __instance, float dt, ref bool __result)
        {
            Dome.State thing = Dome.ThinkingAbout;
            MonsterAI ai = __instance as MonsterAI;
            if (thing == null || ai == null || !ReferenceEquals(ai, Dome.Thinking) || !Dome.CanProwl()) return true;
            try { Dome.Prowl(ai, thing, dt); }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Dome prowl failed: " + ex.Message);
                return true;
            }
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class DomeDamagePatch
    {
        /// <summary>
        /// Returning false skips the original RPC_Damage and drops the hit; if Refuses throws, the
        /// hit goes through.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            try { return !Dome.Refuses(__instance, hit); }
            catch { return true; }
        }
    }
}
