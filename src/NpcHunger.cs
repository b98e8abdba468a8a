/*
 * Simulates a settler's fullness on a 0–100 scale that drains over time and is stored in the
 * actor's ZDO, so only the instance that owns the actor runs the clock. Update waits for
 * NpcLocker.Ready and loads fullness and starved seconds once. After that it drains at most once
 * per second and writes back through Keep when the values drift. Meals eaten before the load are
 * held as a debt; they are applied after the load, or forwarded as an "eat" action if ownership is
 * lost.
 */
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    internal sealed class NpcHunger : MonoBehaviour
    {
        internal static readonly int KFull = "RavenWatch_npcFull".GetStableHashCode();

        /// <summary>
        /// Day length in seconds, never below 60, and 1800 when EnvMan is absent.
        /// </summary>
        private static float DayLength => EnvMan.instance != null
            ? Mathf.Max(PerDay, (float)EnvMan.instance.m_dayLengthSec) : 1800f;
        /// <summary>
        /// PerDay is the fullness lost per awake day. With an 1800 s day that is 60/1800 ≈ 0.033
        /// per second, so at load 1 a full settler drops below Hungry (35) after about 1950 s.
        /// </summary>
        private const float PerDay = 60f, Hungry = 35f, Starving = 15f, LeaveDays = 9f, KeepEvery = 120f, AsleepSlower = 0.5f;

        internal static readonly int KStarved = "RavenWatch_npcStarved".GetStableHashCode();
        private NpcActor _a;
        private bool _read;
        private float _full = 100f, _starved;
        private float _kept = 100f, _keptStarved;
        internal float LastMeal = -1000f;
        private float _last, _nextKeep, _nextMutter;
        /// <summary>
        /// Fill eaten before the load, capped at 100; only the most recent food name is kept with
        /// it.
        /// </summary>
        private float _owed;
        private string _owedFood = "";
        internal string LastFood = "";
        private void Awake()
        {
            _a = GetComponent<NpcActor>();
            _nextMutter = Time.time + Random.Range(KeepEvery, 300f);
        }

        private void Update()
        {
            if (_a == null || !_a.Owned)
            {
                _read = false;
                // Ownership is gone, so the owed meal is passed on as an "eat" action with its
                // amount rounded by the invariant "0" format, e.g. 37.6 becomes "38".
                if (_owed > 0f && _a != null)
                {
                    float mealAway = _owed;
                    _owed = 0f;
                    _a.Act("eat " + mealAway.ToString("0", CultureInfo.InvariantCulture) + " " + _owedFood);
                }
                return;
            }
            ZDO z = _a.Zdo;
            if (z == null) return;
            if (!_read)
            {
                if (!NpcLocker.Ready(_a)) return;
                _read = true;
                _full = _kept = NpcLocker.Num(z, KFull, 100f);
                _starved = _keptStarved = NpcLocker.Num(z, KStarved, 0f);
                _last = Time.time;
                if (_owed > 0f)
                {
                    float add = _owed;
                    _owed = 0f;
                    Eat(add, _owedFood);
                }
                return;
            }
            // Ticks once per second; elapsed is measured from the previous tick, so no time is
            // lost between ticks.
            if (Time.time - _last < 1f) return;
            float elapsed = Time.time - _last;
            _last = Time.time;
            // _last has already been advanced, so time spent as a non-resident or non-settler is
            // never charged later.
            if (!NpcResident.Is(_a) || !_a.Def.Settler) return;
            bool asleep = _a.Mind != null && _a.Mind.Asleep;
            bool wasFed = _full >= Starving;
            _full = Mathf.Max(0f, _full - PerDay / DayLength * elapsed
                * (asleep ? AsleepSlower : 1f) * NpcToil.HungerLoad(_a));
            // Recorded only on the tick that crosses below Starving, not on every starving tick.
            if (wasFed && _full < Starving)
                NpcMemory.Remember(_a, "starved");
            _starved = _full <= 0f ? _starved + elapsed : 0f;
            // Starved seconds grow only while fullness is exactly 0. With an 1800 s day, a settler
            // leaves after 16200 s at zero unless protected.
            if (_starved > LeaveDays * DayLength && !NpcLevers.IsProtected(_a))
            {
                Leave();
                return;
            }
            // Writes at most every KeepEvery seconds, and only if fullness moved by more than 0.5
            // or another 60 starved seconds piled up.
            if (Time.time >= _nextKeep && (Mathf.Abs(_full - _kept) > 0.5f
                || _starved - _keptStarved > PerDay)) Keep();
            if (_full < Hungry && !asleep && Time.time >= _nextMutter)
            {
                // The next grumble comes after 240–540 s scaled by 1.5 minus chattiness; at Chatty
                // 1 that is 120–270 s.
                _nextMutter = Time.time + Random.Range(240f, 540f)
                    * (1.5f - NpcPersona.Of(_a).Chatty);
                NpcChatter.Mutter(_a, _full < Starving ? "starving" : "hungry");
            }
        }

        private void Keep()
        {
            ZDO z = _a.Zdo;
            if (z == null) return;
            _nextKeep = Time.time + KeepEvery;
            _kept = _full;
            _keptStarved = _starved;
            NpcLocker.Put(z, KFull, _full);
            NpcLocker.Put(z, KStarved, _starved);
        }

        internal void Eat(float fill, string food = "")
        {
            if (!_read) // kým nenečetl doby — přičte se, jakmile je
            {
                _owed = Mathf.Min(100f, _owed + fill);
                _owedFood = food ?? "";
                Npcs.Log(_a.Id + ": ate before its fullness was read here — added once read");
                return;
            }
            LastFood = food ?? "";
            NpcToil toil = GetComponent<NpcToil>();
            if (toil != null) toil.Ate(LastFood);
            _full = Mathf.Min(100f, _full + fill);
            _starved = 0f;
            LastMeal = Time.time;
            if (_a != null && _a.Vitals != null) _a.Vitals.Fed();
            Keep();
        }

        internal void SetFull(float f)
        {
            if (!_read) return;
            _full = Mathf.Clamp(f, 0f, 100f);
            _starved = 0f;
            Keep();
        }

        internal static float Full(NpcActor a)
        {
            NpcHunger h = a != null ? a.Hunger : null;
            // Returns the live value only once it is loaded and the actor is owned; otherwise
            // reads the ZDO, and returns 100 when there is no actor or ZDO.
            if (h != null && h._read && a.Owned) return h._full;
            ZDO z = a != null ? a.Zdo : null;
            return z == null ? 100f : NpcLocker.Num(z, KFull, 100f);
        }

        internal static bool IsHungry(NpcActor a) => NpcResident.Is(a) && a.Def.Settler
            && Full(a) < Hungry;

        internal static bool IsStarving(NpcActor a) => NpcResident.Is(a) && a.Def.Settler
            && Full(a) < Starving;

        internal static float Slow(NpcActor a) => IsHungry(a) ? 1.4f : 1f;

        /// V kolik krmiva na den stojí člověka.
        internal static float NeedPerDay(NpcActor a) =>
            PerDay * (12f * NpcToil.WorkLoad(a) + 4f + 4f) / 24f;

        internal static int Tone(NpcActor a)
        {
            float f = Full(a);
            return f < Starving ? 3 : f < Hungry ? 2 : 0;
        }

        internal static string Word(NpcActor a)
        {
            float f = Full(a);
            return a.Form(f < Starving ? Lang.T("дуже голодний|голодна")
                : f < Hungry ? Lang.T("голодний|голодна")
                : f < 70f ? Lang.T("не голодний|голодна") : Lang.T("ситий|сита"));
        }

        private void Leave()
        {
            NpcChatter.Mutter(_a, "leave", NpcActor.Voice.Event);
            Npcs.Log(_a.Id + ": starved too long — leaves the base");
            StoryBus.Raise("npc_left_hungry", _a.Id, 0, transform.position);
            // The settler leaves with fullness 60 and starved time cleared, saved before the
            // unhire and the trip to the refuge.
            _full = PerDay;
            _starved = 0f;
            Keep();
            _a.Act("unhire");
            Vector3 hall = NpcTravel.Refuge;
            _a.Order("travel " + Npcs.V(hall) + " hall");
        }
    }
}
