using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class Dome
    {
        internal static float Radius = 6f;
        internal static float Seconds = 60f;
        internal static float SecondsTop = 90f;
        internal static int UnlockLevel = 3;
        internal static int BossBlows = 3;

        private const string Rpc = "RavenWatch_Dome";
        private const string HitRpc = "RavenWatch_DomeHit";
        private const float ResendEvery = 4f;
        private const float PushSpeed = 8f;

        internal static float Duration()
        {
            return Trust.RoundTime(Trust.LerpGift("dome", Seconds, SecondsTop)
                * GearFx.GuardMul(false) * GiftUp.Power("dome"));
        }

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
            public bool Finished;
            public float HitAt = -99f;
        }

        private static readonly Dictionary<long, State> Active = new Dictionary<long, State>();

        private static float _nextResend;
        private static float _nextClean;

        /// <summary>
        /// The monster AI being serviced right now. Set by the patch on UpdateAI for
        /// the span of that one think.
        /// </summary>
        [ThreadStatic]
        internal static MonsterAI Thinking;

        /// <summary>
        /// The dome this monster is thinking about, found by the no-monster-area
        /// check during its current think.
        /// </summary>
        [ThreadStatic]
        internal static State ThinkingAbout;

        private static GameObject _areaHolder;
        private static EffectArea _area;

        private static Func<BaseAI, float, Vector3, float, bool, bool> _moveTo;
        private static Action<BaseAI, Vector3> _lookAt;
        private static bool _looked;
        private static readonly FieldInfo SinceAttack = AccessTools.Field(typeof(MonsterAI), "m_timeSinceAttacking");

        /// <summary>
        /// True while the local player's environment effects are updated inside a dome.
        /// </summary>
        [ThreadStatic]
        internal static bool Sheltering;

        private static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; } }
        private static long Me { get { return ZDOMan.GetSessionID(); } }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnDome);
            ZRoutedRpc.instance.Register<float>(HitRpc, OnHit);
        }

        /// <summary>
        /// Why a dome cannot be raised here, in the player's language; null when it
        /// can.
        /// </summary>
        internal static string Refused(Player p)
        {
            if (p.InInterior())
                return Lang.T("Тут, під землею, Хугіну тісно розправити крила");
            return null;
        }

        /// <summary>
        /// The raising: centred on the player, where it stands, for the gift's
        /// time. It holds the ground it was raised on; stepping out carries no
        /// dome with you.
        /// </summary>
        internal static void Raise(Player p, int level)
        {
            // Fewer than one boss blow would leave a dome that breaks on raising, so it always
            // takes at least one; a setting of 0 still gives 1.
            int blows = Mathf.Max(1, BossBlows);
            var s = new State
            {
                Owner = Me,
                Pos = p.transform.position,
                Radius = Mathf.Max(2f, Radius),
                Until = Now + Duration(),
                Level = level,
                Hp = blows,
                MaxHp = blows
            };
            Apply(s);
            Send(s);
            // Raising has just sent the dome, so the next resend is put off a full interval rather
            // than following at once.
            _nextResend = Time.time + ResendEvery;
            if (Twists.Two("dome")) Twists.DomeClear(p, s.Pos, s.Radius);
        }

        /// <summary>
        /// Ends this client's own dome before its time.
        /// </summary>
        internal static void Lower()
        {
            State s;
            if (!Active.TryGetValue(Me, out s)) return;
            s.Until = 0;
            Send(s);
            End(s, false);
        }

        /// <summary>
        /// Whether this client's own dome still stands.
        /// </summary>
        internal static bool Mine()
        {
            State s;
            return Active.TryGetValue(Me, out s) && s.Until > Now;
        }

        /// <summary>
        /// Whether a point stands inside this client's own dome.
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
                var s = new State
                {
                    Owner = pkg.ReadLong(),
                    Pos = pkg.ReadVector3(),
                    Radius = pkg.ReadSingle(),
                    Until = pkg.ReadDouble(),
                    Level = pkg.ReadInt()
                };
                s.Hp = pkg.ReadSingle();
                s.MaxHp = pkg.ReadSingle();
                // A message claiming a dome for some other name is refused outright;
                // the owner issues the timed ends itself in Tick.
                if (s.Owner != sender) return;
                // Our own dome lives in Active from Raise and is never rebuilt from its own echo,
                // which would end and remake its look.
                if (sender == Me) return; // our own, kept in Active
                State cur;
                if (s.Until <= Now)
                {
                    // An ended dome ends here whatever its position, so a message with Until of 0
                    // takes down the one held.
                    if (Active.TryGetValue(s.Owner, out cur)) End(cur, true);
                    return;
                }
                // A resend of the dome already held is the same dome, not another one:
                // its time is taken over, and a lower strength it carries is adopted.
                if (Active.TryGetValue(s.Owner, out cur) && Vector3.Distance(cur.Pos, s.Pos) < 0.5f)
                {
                    cur.Until = s.Until;
                    // Strength only ever goes down from a resend, so a late packet still carrying
                    // the older, higher Hp cannot restore a blow already counted.
                    if (s.Hp < cur.Hp) { cur.Hp = s.Hp; cur.HitAt = Time.time; }
                    return;
                }
                Apply(s);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Dome message unreadable: " + e.Message);
            }
        }

        private static void Apply(State s)
        {
            State prev;
            // One dome per owner: an older one from the same owner is closed quietly, with no
            // burst, before the new one takes its key.
            if (Active.TryGetValue(s.Owner, out prev)) End(prev, false);
            Active[s.Owner] = s;
            s.Look = DomeLook.Make(s);
        }

        private static void End(State s, bool burst)
        {
            State cur;
            // Only removed when the entry is still this very state; an older state ended after a
            // replacement leaves the new one in place.
            if (Active.TryGetValue(s.Owner, out cur) && ReferenceEquals(cur, s)) Active.Remove(s.Owner);
            if (s.Look != null) s.Look.Close(burst);
            s.Look = null;
            // The finale is played once, by the owner's own client.
            if (s.Owner == Me && !s.Finished && Facets.On("dome") && Player.m_localPlayer != null)
                Twists.DomeFinale(Player.m_localPlayer, s.Pos, s.Radius);
            s.Finished = true;
        }

        internal static void Tick()
        {
            if (Active.Count == 0) return;
            Wall(Time.deltaTime);
            double now = Now;
            // Expiry is checked twice a second, not every frame; At, Near and Wall skip expired
            // domes themselves, so the gap only delays the look closing.
            if (Time.time >= _nextClean)
            {
                _nextClean = Time.time + 0.5f;
                // Expired domes are gathered first because End removes from Active, which cannot
                // change while it is being enumerated.
                List<State> expired = null;
                foreach (State s in Active.Values)
                {
                    if (s.Until <= now) { if (expired == null) expired = new List<State>(); expired.Add(s); }
                }
                if (expired != null)
                {
                    foreach (State s in expired)
                    {
                        End(s, false);
                        if (s.Owner == Me) RavenSkills.DomeSay("dome_end", Lang.T("Все, крила втомились. Тримайся."));
                    }
                }
            }
            State mine;
            // The owner repeats its dome every 4 seconds so clients that join or miss a message
            // still learn of it, and its Until keeps travelling with it.
            if (Time.time >= _nextResend && Active.TryGetValue(Me, out mine))
            {
                _nextResend = Time.time + ResendEvery;
                Send(mine);
            }
        }

        internal static void Reset()
        {
            // A copy is walked since End removes from Active; the Clear then drops any entry End
            // left because it held a different state.
            foreach (State s in new List<State>(Active.Values)) End(s, false);
            Active.Clear();
        }

        internal static float LeftOf(State s)
        {
            // Negative once the dome has expired.
            return (float)(s.Until - Now);
        }

        internal static State At(Vector3 pos)
        {
            if (Active.Count == 0) return null;
            double now = Now;
            foreach (State s in Active.Values)
            {
                if (s.Until <= now) continue;
                Vector3 d = pos - s.Pos;
                // The height test is a slab of radius plus 2 above and below the centre, not a
                // sphere; the ring test below is flat, so radius 6 holds any point within 6
                // sideways and 8 up or down.
                if (Mathf.Abs(d.y) > s.Radius + 2f) continue;
                d.y = 0;
                if (d.sqrMagnitude <= s.Radius * s.Radius) return s;
            }
            return null;
        }

        internal static bool Inside(Vector3 pos)
        {
            return At(pos) != null;
        }

        internal static State Near(Vector3 pos, float margin)
        {
            if (Active.Count == 0) return null;
            double now = Now;
            foreach (State s in Active.Values)
            {
                if (s.Until <= now) continue;
                Vector3 d = pos - s.Pos;
                // As in At, but widened by margin on both the ring and the slab: radius 6 with
                // margin 4 takes points within 10 sideways and 12 up or down.
                if (Mathf.Abs(d.y) > s.Radius + margin + 2f) continue;
                d.y = 0;
                float r = s.Radius + margin;
                if (d.sqrMagnitude <= r * r) return s;
            }
            return null;
        }

        private static void Wall(float dt)
        {
            if (Active.Count == 0) return;
            double now = Now;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                if (c.IsTamed() || c.IsBoss()) continue;
                Character.Faction f = c.GetFaction();
                if (f == Character.Faction.Players || f == Character.Faction.PlayerSpawned) continue;
                var z = c.GetComponent<ZNetView>();
                // Only the client that owns a monster moves it, so each monster is pushed once
                // across all clients.
                if (z == null || !z.IsValid() || !z.IsOwner()) continue;
                Vector3 push = Vector3.zero;
                float depth = 0;
                float worst = float.MaxValue;
                foreach (State s in Active.Values)
                {
                    if (s.Until <= now) continue;
                    Vector3 d = c.transform.position - s.Pos;
                    if (Mathf.Abs(d.y) > s.Radius + 2f) continue;
                    d.y = 0;
                    // Half the body radius is added so the monster's body, not only its centre, is
                    // kept outside the edge.
                    float r = s.Radius + Body.Radius(c) * 0.5f;
                    float dist = d.magnitude;
                    if (dist >= r) continue;
                    // Where domes overlap, the one the monster is deepest in is the one that
                    // pushes it; a smaller r minus dist means a shallower overlap, which is
                    // skipped.
                    if (r - dist >= worst) continue;
                    worst = r - dist;
                    // A monster at the very centre has no outward direction, so it is sent the way
                    // it faces.
                    push = dist > 0.01f ? d / dist : c.transform.forward;
                    // The push in a frame is capped at 8 units a second: at 60 frames about 0.13
                    // units, never more than the remaining overlap.
                    depth = Mathf.Min(r - dist, PushSpeed * dt);
                }
                if (depth <= 0) continue;
                var rb = c.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.position += push * depth;
                    Vector3 v = rb.linearVelocity;
                    // Only inward speed is cancelled; speed along or away from the edge is kept,
                    // so a monster can slide round the dome but not drive back in.
                    float outward = Vector3.Dot(v, -push);
                    if (outward > 0) rb.linearVelocity = v + push * outward;
                }
                else
                {
                    c.transform.position += push * depth;
                }
            }
        }

        internal static EffectArea AreaAt(Vector3 pos)
        {
            EffectArea area = Area();
            // One shared area object stands in for every dome; it is moved to the dome asked about
            // before being handed back.
            if (_areaHolder != null) _areaHolder.transform.position = pos;
            return area;
        }

        internal static EffectArea Area()
        {
            if (_area != null) return _area;
            _areaHolder = new GameObject("RavenWatch_DomeArea");
            _areaHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_areaHolder);
            _area = _areaHolder.AddComponent<EffectArea>();
            return _area;
        }

        /// <summary>
        /// Whether monsters can be steered along a dome's edge.
        /// </summary>
        internal static bool CanProwl()
        {
            return Hands();
        }

        /// <summary>
        /// Walks a monster that may not enter a dome along its edge instead of
        /// letting it flee.
        /// </summary>
        internal static void Prowl(MonsterAI ai, State s, float dt)
        {
            // Reset each prowl step so the circling monster is counted as having just attacked for
            // as long as it walks the edge.
            if (SinceAttack != null) SinceAttack.SetValue(ai, 0f);
            Transform t = ai.transform;
            Vector3 from = t.position - s.Pos;
            from.y = 0;
            if (from.sqrMagnitude < 0.01f) from = t.forward;
            float dist = from.magnitude;
            Vector3 dir = from / Mathf.Max(0.001f, dist);

            Character me = ai.GetComponent<Character>();
            // The line to walk is 1.2 plus the body radius beyond the edge, outside the band Wall
            // pushes in.
            float line = s.Radius + 1.2f + Body.Radius(me);
            int seed = ai.GetInstanceID();
            // Anything more than 0.8 inside the line is first led out to 0.6 beyond it at a run
            // before circling starts.
            if (dist < line - 0.8f)
            {
                // Starting inside (raised on top of it, or first seen there):
                // the beast is put back on the line and walks the rest of the way.
                MoveTo(ai, dt, s.Pos + dir * (line + 0.6f), 0.4f, true);
                return;
            }

            // The instance id staggers each monster's pause cycle; at 0.11 cycles a second one
            // full cycle takes about 9 seconds.
            float phase = Time.time * 0.11f + (seed & 1023) * 0.0137f;
            Character foe = AiTarget.Of(ai);
            // Now and then it stops circling and looks at its target, if it has one.
            if (Mathf.Sin(phase * Mathf.PI * 2f) > 0.45f)
            {
                ai.StopMoving();
                if (foe != null) LookAt(ai, foe.transform.position);
                return;
            }
            // The id's low bit fixes the direction, so a given monster always circles the same
            // way.
            float side = (seed & 1) == 0 ? 1f : -1f;
            // Aiming 30 degrees off the outward line at a point on the ring makes each step move
            // it round the dome.
            Vector3 go = Quaternion.AngleAxis(side * 30f, Vector3.up) * dir;
            MoveTo(ai, dt, s.Pos + go * line, 0.5f, false);
        }

        internal static bool Refuses(Character victim, HitData hit)
        {
            if (Active.Count == 0 || victim == null || hit == null) return false;
            Character attacker = hit.GetAttacker();
            State inside = At(victim.transform.position);
            // A boss's blows on someone inside a dome are taken by the dome until
            // it breaks; blows that carry no damage are simply stopped.
            if (attacker != null && attacker.IsBoss())
            {
                if (inside == null) return false;
                // A boss blow with no damage is stopped without costing the dome anything.
                if (hit.GetTotalDamage() <= 0f) return true;
                // Below half a blow left the dome is spent and boss blows go through.
                if (inside.Hp < 0.5f) return false;
                inside.Hp--;
                inside.HitAt = Time.time;
                if (inside.Owner == Me) Struck(inside);
                else if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(inside.Owner, HitRpc, 1f);
                return true;
            }
            // Any other blow on someone inside is stopped; so is a blow struck from inside, so
            // nobody fights out from under a dome.
            if (inside != null) return true;
            if (attacker != null && At(attacker.transform.position) != null) return true;
            TurnOn(victim, attacker);
            return false;
        }

        // A boss's blow counted on another client: the owner takes it off his dome
        // and breaks it when nothing is left.
        private static void OnHit(long sender, float took)
        {
            State s;
            if (sender == Me || !Active.TryGetValue(Me, out s) || took <= 0) return;
            s.Hp -= took;
            s.HitAt = Time.time;
            Struck(s);
        }

        private static void Struck(State s)
        {
            // Half a blow is the threshold so float Hp counting down from 3 by whole blows breaks
            // on the third.
            if (s.Hp <= 0.5f)
            {
                Burst(s);
                RavenSkills.DomeSay("dome_broken", Lang.T("Не втримав... Крило не камінь."));
            }
            else
            {
                Send(s);
                // The new strength has just been sent, so the regular resend is put off a full
                // interval.
                _nextResend = Time.time + ResendEvery;
            }
        }

        /// <summary>
        /// A monster whose target stands inside a dome is turned onto the player
        /// who strikes it from outside.
        /// </summary>
        private static void TurnOn(Character victim, Character attacker)
        {
            if (!(attacker is Player) || !AiTarget.Known) return;
            MonsterAI ai = victim.GetComponent<MonsterAI>();
            if (ai == null) return;
            Character already = AiTarget.Of(ai);
            // Only a monster already chasing someone who stands inside a dome is turned; one
            // chasing an outside target keeps it.
            if (already == null || already == attacker || At(already.transform.position) == null) return;
            AiTarget.Set(ai, attacker);
        }

        internal static bool Roofed(Player p)
        {
            return p != null && p == Player.m_localPlayer && Active.Count > 0 && Inside(p.transform.position);
        }

        private static bool Hands()
        {
            // The lookup runs once; after a failure monsters are never steered and flee as the
            // game would make them.
            if (_looked) return _moveTo != null;
            _looked = true;
            // Held by a delegate and not by reflection on every step: monsters are
            // steered many times a second for as long as a dome stands.
            try
            {
                _moveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                    AccessTools.Method(typeof(BaseAI), "MoveTo",
                        new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }),
                    null, true);
                _lookAt = AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
                    AccessTools.Method(typeof(BaseAI), "LookAt", new Type[] { typeof(Vector3) }),
                    null, true);
            }
            catch (Exception e)
            {
                _moveTo = null;
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Dome: monsters cannot be steered (" + e.Message + "), they will run off as from a trader's dome");
            }
            return _moveTo != null;
        }

        private static void MoveTo(BaseAI ai, float dt, Vector3 point, float dist, bool run)
        {
            // Only reached after Hands has returned true, so the delegate is set.
            _moveTo(ai, dt, point, dist, run);
        }

        private static void LookAt(BaseAI ai, Vector3 point)
        {
            if (_lookAt != null) _lookAt(ai, point);
        }
    }

}
