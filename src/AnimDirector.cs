/*
 * Keeps one record per raven model, keyed by instance ID, holding its current RavenAct, its owner,
 * when it started and why. Take, CanTake and Release arbitrate who drives a model: a busy raven
 * can be taken only by a higher-valued act, with a Yield handshake toward the previous owner. Each
 * change also sets the ShoulderLife motion flags. The same class schedules outings from repeated
 * Schedule calls, gates idle actions by rest time, and builds a status report. Logging only covers
 * ravens of the local player or ravens with no known player.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // кто что делает сейчас.
    internal static class AnimDirector
    {
        internal static bool LogOn = false;

        private sealed class Entry
        {
            public GameObject Model;
            public RavenAct   Act;
            public object     Owner;
            public float      Since;
            public string     Why = "";
        }

        private static readonly Dictionary<int, Entry> All = new Dictionary<int, Entry>();
        /// <summary>
        /// Time of the next sweep for destroyed models; a sweep happens at most every 30 seconds,
        /// from inside Get.
        /// </summary>
        private static float _prune;
        private static Entry Get(GameObject m)
        {
            if (Time.time >= _prune) { _prune = Time.time + 30f; Prune(); }
            Entry e;
            int id = m.GetInstanceID();
            if (!All.TryGetValue(id, out e)) { e = new Entry { Model = m, Since = Time.time }; All[id] = e; }
            return e;
        }

        private static void Prune()
        {
            List<int> gone = null;
            // Unity's null comparison also treats destroyed models as null, so their entries are
            // dropped here.
            foreach (var kv in All) if (kv.Value.Model == null) { (gone ?? (gone = new List<int>())).Add(kv.Key); }
            if (gone != null) foreach (int id in gone) All.Remove(id);
        }

        internal static RavenAct Of(GameObject m)
        {
            Entry e;
            // Unknown models report Sit without an entry being created, unlike CanTake and Take,
            // which create one through Get.
            return m != null && All.TryGetValue(m.GetInstanceID(), out e) ? e.Act : RavenAct.Sit;
        }

        private static bool Allowed(Entry e, RavenAct act, object owner)
        {
            // A sitting raven or a request from the current owner always wins, and so does any
            // request once the owner is gone or destroyed. Otherwise the act must have a strictly
            // higher enum value; an equal act is refused unless both are Strike.
            if (e.Act == RavenAct.Sit || (owner != null && ReferenceEquals(e.Owner, owner))) return true;
            if (e.Owner == null || (e.Owner is UnityEngine.Object ue && ue == null)) return true;
            if (act == e.Act && act == RavenAct.Strike) return true; // несколько ударов сразу — без толкотни
            return (int)act > (int)e.Act;                            // выше приоритетом можно перехватить
        }

        /// Тем же вопросом, что в Take, только не брать.
        internal static bool CanTake(GameObject m, RavenAct act)
        {
            if (m == null) return false;
            // The null owner means the same-owner clause never matches here, so this answers as if
            // a stranger asked.
            return Allowed(Get(m), act, null);
        }

        /// Просит занятие act.
        internal static bool Take(GameObject m, RavenAct act, object owner, string why)
        {
            if (m == null) return false;
            var e = Get(m);
            if (!Allowed(e, act, owner))
            {
                Log(m, $"refused {act} ({why}): {e.Act} ({e.Why}) holds it");
                return false;
            }
            var was = e.Act;
            var prev = e.Owner;
            if (prev != null && !ReferenceEquals(prev, owner))
            {
                // The previous owner is asked to Yield unless it is a destroyed Unity object; an
                // exception from Yield refuses the take.
                if (prev is IRavenUser yields && !(prev is UnityEngine.Object pe && pe == null))
                {
                    try { yields.Yield(); }
                    catch (Exception ex) { Log(m, $"could not transfer {act} ({why}): {ex}"); return false; }
                }
                if (m == null) return false;
                e = Get(m);
                // Yield may destroy the model or change its record, so the take goes ahead only if
                // owner and act are exactly as before the call and the request is still allowed.
                if (!ReferenceEquals(e.Owner, prev) || e.Act != was || !Allowed(e, act, owner))
                { Log(m, $"refused {act} ({why}): ownership changed while yielding"); return false; }
            }
            e.Act = act;
            e.Owner = owner;
            e.Since = Time.time;
            e.Why = why ?? "";
            // Leaving Outing notifies Outing, and leaving Command for anything but Command or Land
            // notifies Orders.
            if (was == RavenAct.Outing && act != RavenAct.Outing) Outing.Interrupted(m);
            if (was == RavenAct.Command && act != RavenAct.Command && act != RavenAct.Land) Orders.Interrupted(m, act);
            Flags(m, act);
            if (was != act) Log(m, $"{was} → {act} ({e.Why})");
            return true;
        }

        internal static void Release(GameObject m, object owner)
        {
            Entry e;
            // Only the current owner can release; any other caller is silently ignored.
            if (m == null || !All.TryGetValue(m.GetInstanceID(), out e) || !ReferenceEquals(e.Owner, owner)) return;
            var was = e.Act;
            e.Act = RavenAct.Sit; e.Owner = null; e.Since = Time.time; e.Why = "";
            Flags(m, RavenAct.Sit);
            if (was != RavenAct.Sit) Log(m, $"{was} → Sit");
        }

        private static void Flags(GameObject m, RavenAct act)
        {
            var life = m.GetComponent<ShoulderLife>();
            // FlyOff leaves the flags as they were.
            if (life == null || act == RavenAct.FlyOff) return;
            switch (act)
            {
                case RavenAct.Dome:
                case RavenAct.Strike:
                    life.Hovering = false; life.Soaring = true; life.Still = true; life.VanillaFly = true;
                    break;
                case RavenAct.Arrive:
                case RavenAct.Outing:
                case RavenAct.Command:
                    life.Hovering = false; life.Soaring = false; life.Still = false; life.VanillaFly = true;
                    break;
                case RavenAct.Hover:
                    life.Soaring = false; life.Still = false;
                    life.Hovering = true; life.VanillaFly = ShoulderLife.HoverVanilla;
                    break;
                default:
                    life.Hovering = false; life.Soaring = false; life.Still = false; life.VanillaFly = false;
                    break;
            }
        }

        private static string Name(GameObject m)
        {
            var pin = m.GetComponent<ShoulderPin>();
            if (pin != null && pin.Player != null) return (pin.Munin ? "Munin" : "Hugin") + " of " + pin.Player.GetPlayerName();
            var life = m.GetComponent<ShoulderLife>();
            return (life != null ? (life.Munin ? "Munin" : "Hugin") : "raven") + " (" + m.name + ")";
        }

        internal static void Note(GameObject m, string what) => Log(m, what);

        private static void Log(GameObject m, string what)
        {
            if (!LogOn || Plugin.Instance == null || m == null) return;
            var pin = m.GetComponent<ShoulderPin>();
            var life = m.GetComponent<ShoulderLife>();
            var owner = pin != null ? pin.Player : (life != null ? life.Player : null);
            // Ravens of other players are not logged.
            if (owner != null && !ReferenceEquals(owner, Player.m_localPlayer)) return;
            Plugin.Instance.Log("Raven anim: " + Name(m) + ": " + what);
        }

        // ===== прогулки =====

        internal static float OutingMinMinutes = 20f;
        internal static float OutingMaxMinutes = 30f;
        internal static float OutingChance = 0.5f;
        internal static float BothChance = 0.5f;
        private static float _nextLook = -1f;
        /// <summary>
        /// All gap values are minutes and are turned into seconds with a factor of 60.
        /// </summary>
        internal static float SailMin = 5f, SailMax = 8f, RoadMin = 10f, RoadMax = 15f;

        internal static void Schedule()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Outing.On) return;
            float last = Outing.LastAt;

            // Reschedules when nothing is planned or the last outing came too close to the planned
            // look. Example: next look at 3000 s, minimum gap 20 min; an outing at 2000 s is later
            // than 1800 s, so the look is moved to at least 2000 s plus a new gap.
            if (_nextLook < 0f || last > _nextLook - Gap().x * 60f) NextLook(Mathf.Max(Time.time, last));
            // Pulls in a look that is further away than the current maximum gap, e.g. after
            // switching to the shorter sailing gaps.
            if (!_pending && _nextLook - Time.time > Gap().y * 60f) NextLook(Mathf.Max(Time.time, last));
            if (Time.time < _nextLook && !_pending) return;
            if (!_pending)
            {
                // A successful roll stays pending through later calls, so a single win keeps
                // retrying until an outing can start.
                _pending = true;
                if (UnityEngine.Random.value
                    > Mathf.Clamp(OutingChance * WornOutChance(p), 0f, 0.95f))
                {
                    _pending = false; NextLook(Time.time);
                    if (LogOn && Plugin.Instance != null)
                        Plugin.Instance.Log("Raven anim: the director looked — the ravens stay put this time");
                    return;
                }
            }
            if (Time.time < _retry) return;
            // The retry time is set before the checks, so a failed attempt waits 60 seconds.
            _retry = Time.time + 60f;

            if (!Outing.CanGo(p)) return;
            bool hu = Outing.ReadyRaven(p, false), mu = Outing.ReadyRaven(p, true);
            if (!hu && !mu) return;

            _pending = false; NextLook(Time.time);
            if (hu && mu && UnityEngine.Random.value < BothChance && !Senses.Traveling)
            { Outing.StartBoth(p); return; }
            float hw = Norov.OutChance(RavenSeat.On(p, false)), mw = Norov.OutChance(RavenSeat.On(p, true));
            // With both ravens ready, the choice is weighted by OutChance: hw 1 and mw 3 pick
            // Munin 75% of the time.
            bool pickM = hu && mu ? UnityEngine.Random.value * (hw + mw) < mw : mu;
            Outing.Start(p, pickM, Pick(RavenSeat.On(p, pickM)));
        }

        private static float WornOutChance(Player p)
        {
            float sum = 0f; int n = 0;
            for (int i = 0; i < 2; i++)
            {
                var item = RavenSeat.On(p, i == 1);
                if (item == null || !Trust.Active(item)) continue;
                sum += Norov.OutChance(item); n++;
            }
            // With no active raven worn, the factor is 1 and OutingChance is used unchanged.
            return n > 0 ? sum / n : 1f;
        }

        /// Куда идти — от стихии и норова птицы.
        private static int Pick(ItemDrop.ItemData item)
        {
            bool pickPost = UnityEngine.Random.value < 0.5f;
            float follow = Norov.FollowW(item), circle = Norov.CircleW(item), scout = Norov.ScoutW(item);
            float fw, cw, sw;
            if (Senses.Sailing) { fw = 0.4f * follow; cw = 0.6f * circle; sw = 0f; }
            else if (Senses.Traveling) { fw = 0.3f * follow; cw = 0.3f * circle; sw = 0.4f * scout; }
            else { fw = 0.5f * follow; cw = 0.5f * circle; sw = 0f; }
            // The roll splits the summed weights in the order scout, follow, circle. Traveling
            // with all weights 1 gives 0.4/0.3/0.3, so a roll under 0.4 returns 6, under 0.7
            // returns 1, and anything else returns 2 or 3 by the coin flipped earlier.
            float roll = UnityEngine.Random.value * (fw + cw + sw);
            if (roll < sw) return 6;
            if (roll < sw + fw) return 1;
            if (!Senses.Sailing) return pickPost ? 2 : 3;
            return pickPost ? 4 : 5;
        }

        private static Vector2 Gap() => Senses.Sailing ? new Vector2(SailMin, SailMax)
                                      : Senses.Traveling ? new Vector2(RoadMin, RoadMax)
                                      : new Vector2(OutingMinMinutes, OutingMaxMinutes);

        private static void NextLook(float from)
        { var g = Gap(); _nextLook = from + UnityEngine.Random.Range(g.x, g.y) * 60f; }

        /// <summary>
        /// Gives a dash when nothing is scheduled, a waiting text while a roll is pending, and
        /// otherwise the remaining minutes clamped at zero.
        /// </summary>
        internal static string NextLookText
            => _nextLook < 0f ? "—"
               : _pending ? "чекає нагоди"
               : Mathf.Max(0f, (_nextLook - Time.time) / 60f).ToString("0.0") + " хв";

        private static bool _pending;
        private static float _retry;

        // ===== тихая дія =====

        internal enum Idle { Settle, React, Doing }

        internal static float IdleRestHugin = 14f;
        internal static float IdleRestMunin = 6f;

        internal static bool MayIdle(ShoulderLife life, Idle kind)
        {
            if (life == null || Of(life.gameObject) != RavenAct.Sit) return false;
            float now = Time.time;
            if (now < life.IdleBusyUntil) return false;
            if (kind == Idle.Settle) return true;
            if (Senses.Fight || Cozy.Quieted) return false;
            // Higher Nerves shorten the rest: Hugin's 14 s with Nerves 2 becomes 7 s.
            float rest = (life.Munin ? IdleRestMunin : IdleRestHugin) / life.Nerves;
            if (now - life.IdleLastAt < rest) return false;
            return true;
        }

        internal static void DidIdle(ShoulderLife life, Idle kind, float seconds)
        {
            if (life == null) return;
            // Even a zero-length action keeps the raven busy for at least 0.1 s.
            life.IdleBusyUntil = Time.time + Mathf.Max(0.1f, seconds);
            life.IdleLastAt = Time.time;
            life.IdleLastKind = kind.ToString();
        }

        internal static bool Busy(ShoulderLife life)
            => life != null && Time.time < life.IdleBusyUntil;

        // ===== смотр =====

        internal static string Report(Player p)
        {
            var sb = new StringBuilder("Режисер анімацій"
                                       + (LogOn ? " (лог увімкнено)" : "")
                                       + ". Наступна перевірка прогулянки: " + NextLookText
                                       + "\n" + Senses.Describe() + ":");
            foreach (var munin in new[] { false, true })
            {
                var m = Shoulder.ModelOf(p, munin);
                sb.Append("\n  " + (munin ? "Мунін: " : "Хугін: "));
                if (m == null) { sb.Append("не на плечі"); continue; }
                // Get creates an entry for a shown model that has none.
                var e = Get(m);
                sb.Append(e.Act + (e.Why.Length > 0 ? $" ({e.Why})" : "") + ", " + (Time.time - e.Since).ToString("0.0") + " с");
                if (e.Owner != null) sb.Append(", веде " + e.Owner.GetType().Name);
                var life = m.GetComponent<ShoulderLife>();
                if (life != null && life.Motor != null && life.Motor.Airborne)
                    sb.Append("; мотор: «" + life.Motor.Plan + "» " + life.Motor.Body.Speed.ToString("0.0") + " м/с");
                if (life != null && life.IdleLastKind.Length > 0)
                    sb.Append("; остання дія: " + life.IdleLastKind + " " + (Time.time - life.IdleLastAt).ToString("0") + " с тому");
            }
            return sb.ToString();
        }
    }
}
