/*
 * Errand steps that are reached, carried, counted or waited out. Each step reads its arguments
 * through Arg, keeps progress in r.Count[i], and returns true from Tick, OnEvent or OnKill when it
 * changed something. PlaceStep measures the player's horizontal distance to a point stored in one
 * of the run's slots. ClueStep and CacheStep only change the default radius and texts, while
 * CarryStep completes only through a hand-in at that point. AnyStep counts events whose type name
 * matches, and SpareStep completes after enough world time passes without a matching kill.
 */
using System;
using UnityEngine;

namespace WeldaVex
{
    // Steps that reach a place held in a slot: "clue SLOT [R]" (somewhere in a wide ring about it),
    // "cache SLOT" (the hidden spot itself).
    internal class PlaceStep : ErrandStep
    {
        protected string _slot = "";
        protected float _radius = 40f;
        protected virtual string Doing => Lang.T("Дійди до позначеного місця");
        protected virtual string DoneText => Lang.T("Місце знайдено");

        /// <summary>
        /// The radius default is whatever _radius holds when Read runs, and the result is never
        /// below 3 m.
        /// </summary>
        protected override void Read()
        {
            _slot = Arg(1, "");
            _radius = Mathf.Max(3f, Errands.F(Arg(2, _radius.ToString()), _radius));
        }

        internal override int Need { get { return 1; } }

        /// <summary>
        /// False when the slot is missing or its value does not parse as a point.
        /// </summary>
        protected bool Spot(ErrandRun r, out Vector3 at) { at = Vector3.zero; return r.Slot.TryGetValue(_slot, out string v) && ErrandSteps.Point(v, out at); }

        /// <summary>
        /// Measures horizontal distance only, so height does not matter. float.MaxValue stands for
        /// no player or no point.
        /// </summary>
        protected float Off(ErrandRun r, Player p)
        {
            if (p == null || !Spot(r, out Vector3 at)) return float.MaxValue;
            return Utils.DistanceXZ(p.transform.position, at);
        }

        /// <summary>
        /// Returns true only on the tick that completes the step.
        /// </summary>
        internal override bool Tick(ErrandRun r, int i, Player p)
        {
            if (r.Count[i] >= 1 || Off(r, p) > _radius) return false;
            r.Count[i] = 1;
            return true;
        }

        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius) { radius = _radius; return Spot(r, out at); }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            if (r.Count[i] >= 1) return DoneText;
            float d = Off(r, p);
            // Shows the distance to the edge of the ring, not to its centre. For example, 100 m
            // away with radius 60 shows 40 m.
            return d == float.MaxValue ? Doing : Lang.F("{0} — ще {1} м", Doing, Mathf.RoundToInt(Mathf.Max(0f, d - _radius)));
        }
    }

    // "clue SLOT [R]": the raven knows only the land about it, a wide ring.
    internal sealed class ClueStep : PlaceStep
    {
        internal ClueStep() { _radius = 60f; }
        protected override string Doing => Lang.T("Шукай за прикметою — десь у колі на мапі");
        protected override string DoneText => Lang.T("Прикмета справдилась");
    }

    // "cache SLOT": the hidden cache itself, within a few steps.
    internal sealed class CacheStep : PlaceStep
    {
        internal CacheStep() { _radius = 5f; }
        protected override string Doing => Lang.T("Знайди схованку");
        protected override string DoneText => Lang.T("Схованку знайдено");
    }

    // "carry PREFAB SLOT [R]": bring a thing there and hand it in on the spot (or let the raven
    // take it there when you stand near).
    internal sealed class CarryStep : PlaceStep
    {
        private string _what = "";

        /// <summary>
        /// The first word after the keyword is the prefab, then the slot, then a radius that
        /// defaults to 15 with a floor of 3.
        /// </summary>
        protected override void Read()
        {
            _what = Arg(1, "");
            _slot = Arg(2, "");
            _radius = Mathf.Max(3f, Errands.F(Arg(3, "15"), 15f));
        }

        protected override string Doing => Lang.F("Віднеси {0} до позначеного місця", Lang.Game(Trust.FindName(Player.m_localPlayer, _what)));
        protected override string DoneText => Lang.T("Віднесено");

        /// <summary>
        /// Never completes on its own; only HandIn or Act sets the count.
        /// </summary>
        internal override bool Tick(ErrandRun r, int i, Player p) { return false; }
        internal override bool TakesHandIn { get { return true; } }

        /// <summary>
        /// Returns null on success. The checks run in order: already done, too far, nothing
        /// carried. Only then is one item removed and the step marked done.
        /// </summary>
        internal override string HandIn(ErrandRun r, int i, Player p)
        {
            if (r.Count[i] >= 1) return Lang.T("Уже віднесено.");
            if (Off(r, p) > _radius) return Lang.T("Спершу дійди до позначеного місця.");
            if (Trust.Have(p, _what) <= 0) return Lang.F("Нема при собі: {0}.", Lang.Game(Trust.FindName(p, _what)));
            p.GetInventory().RemoveItem(Trust.FindName(p, _what), 1, -1, false);
            r.Count[i] = 1;
            return null;
        }

        internal override string ActLabel(ErrandRun r, int i, Player p, out string why)
        {
            // why stays null only when the hand-in can go ahead.
            why = r.Count[i] >= 1 ? Lang.T("уже віднесено") : Off(r, p) > _radius ? Lang.T("далеко") : Trust.Have(p, _what) <= 0 ? Lang.T("нема при собі") : null;
            return Lang.T("Покласти тут");
        }

        internal override string Act(ErrandRun r, int i, Player p) { return HandIn(r, i, p); }
    }

    // "any EVENT [N]": N times something of that kind (fish, chop, mine, build, cook, ...).
    internal sealed class AnyStep : ErrandStep
    {
        private string _ev = "";
        private int _n = 1;

        protected override void Read() { _ev = Arg(1, ""); _n = ArgI(2, 1); }

        internal override int Need { get { return _n; } }

        internal override bool OnEvent(ErrandRun r, int i, Ev type, string arg, int value)
        {
            // Compares the event type's name with the step's word, ignoring case. For "any chop 3"
            // the count goes 0, 1, 2, 3, and later events are ignored.
            if (r.Count[i] >= _n || !string.Equals(type.ToString(), _ev, StringComparison.OrdinalIgnoreCase)) return false;
            r.Count[i]++;
            return true;
        }

        internal override string Describe(ErrandRun r, int i, Player p) => Lang.F("{0}: {1} з {2}", _ev, Mathf.Min(r.Count[i], _n), _n);
    }

    // "spare PREFAB [SECONDS]": let that kind of creature live for a while; a kill starts the
    // wait again.
    internal sealed class SpareStep : ErrandStep
    {
        private string _who = "";
        private float _for = 120f;
        /// <summary>
        /// World time of the start or of the last matching kill, or -1 before either.
        /// </summary>
        private double _since = -1d;

        protected override void Read() { _who = Arg(1, ""); _for = Mathf.Max(10f, Errands.F(Arg(2, "120"), 120f)); }

        internal override int Need { get { return 1; } }
        internal override float Wait { get { return _for; } }

        internal override void Start(ErrandRun r, int i, Player p) { _since = WorldTime.Now; }

        /// <summary>
        /// A matching kill restarts the wait and returns true even though the count is unchanged.
        /// </summary>
        internal override bool OnKill(ErrandRun r, int i, string prefab, string token, int stars, bool boss, bool raven)
        {
            if (r.Count[i] >= 1 || !string.Equals(prefab, _who, StringComparison.OrdinalIgnoreCase)) return false;
            _since = WorldTime.Now;
            return true;
        }

        internal override bool Tick(ErrandRun r, int i, Player p)
        {
            // Starts the clock here if Start was never called. For example, with 120 s and a kill
            // at world time 100, the step completes at 220.
            if (_since < 0d) _since = WorldTime.Now;
            if (r.Count[i] >= 1 || WorldTime.Now - _since < _for) return false;
            r.Count[i] = 1;
            return true;
        }

        internal override string Describe(ErrandRun r, int i, Player p) =>
            r.Count[i] >= 1 ? Lang.T("Пощадив") : Lang.F("Не вбивай «{0}» ще {1} с", _who, Mathf.CeilToInt(Mathf.Max(0f, _for - (float)(WorldTime.Now - Math.Max(0d, _since)))));
    }
}
