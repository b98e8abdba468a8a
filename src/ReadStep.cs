using System;
using UnityEngine;

namespace WeldaVex
{
    // A rune-stone marked on the map: walk over and read it. It counts only when the stone read
    // lies within the step's radius of the marked place.
    internal sealed class ReadStep : ErrandStep
    {
        private string _slot = "";
        private float _radius = 30f;

        protected override void Read()
        {
            _slot = Arg(1, "");
            // Radius at least 5 m, 30 when unreadable.
            _radius = Mathf.Max(5f, Errands.F(Arg(2, "30"), 30f));
        }

        internal override int Need { get { return 1; } }

        private string Slot(ErrandRun r) { String set; return r.Slot.TryGetValue(_slot, out set) ? set : ""; }

        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            radius = _radius;
            return ErrandSteps.Point(Slot(r), out at);
        }

        // Called with where the stone read stands; counts only if it is this step's stone.
        internal bool OnRead(ErrandRun r, int i, Vector3 stone)
        {
            Vector3 at;
            if (r.Count[i] >= Need || !ErrandSteps.Point(Slot(r), out at)) return false;
            // Only ground distance counts, so a stone on a cliff above the mark still qualifies.
            Vector3 flat = stone - at; flat.y = 0f;
            // A stone farther than the radius from the mark is some other stone and does not
            // count.
            if (flat.sqrMagnitude > _radius * _radius) return false;
            r.Count[i] = Need;
            return true;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            if (r.Count[i] >= Need) return Lang.T("Прочита{в|ла} рунний камінь");
            Vector3 at;
            if (p == null || !ErrandSteps.Point(Slot(r), out at))
                return Lang.T("Дійди до позначеного на мапі каменя й прочитай його");
            Vector3 flat = at - p.transform.position; flat.y = 0f;
            return Lang.F("Дійди до позначеного на мапі каменя й прочитай його — ще {0} м", Mathf.RoundToInt(flat.magnitude));
        }
    }
}
