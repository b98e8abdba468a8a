/*
 * Each time the hero is inside the circle around a slot's point, checks whether enemies remain
 * there and marks the step done once a look finds none. Inside keeps the last count in _left,
 * Leave forgets it, and Describe reports either that count or the flat distance to the point.
 */
using System;
using UnityEngine;

namespace WeldaVex
{
    // A place on the map has to be made safe: the hero has to stand inside its circle
    // while no enemies are left there.
    internal sealed class ClearStep : ErrandStep
    {
        private string _slot = "";
        private float _radius = 40f;
        // Enemies left near the place at the last look: -1 while unknown, 0 when clear.
        private int _left = -1;

        protected override void Read()
        {
            _slot = Arg(1, "");
            // The radius never drops below 10, so an argument of 5 becomes 10.
            _radius = Mathf.Max(10f, Errands.F(Arg(2, "40"), 40f));
        }

        internal override int Need { get { return 1; } }
        internal override float Margin { get { return 70f; } }

        private string Slot(ErrandRun r) { String set; return r.Slot.TryGetValue(_slot, out set) ? set : ""; }

        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            radius = _radius;
            return ErrandSteps.Point(Slot(r), out at);
        }

        internal override bool Inside(ErrandRun r, int i, Player p)
        {
            Vector3 at;
            if (p == null || r.Count[i] >= Need || !ErrandSteps.Point(Slot(r), out at)) return false;
            int left;
            // Each look overwrites _left, and only a count of zero completes the step. It stays
            // done because the check above returns early once Count reaches 1.
            _left = PlaceClear.Left(at, out left);
            if (_left != 0) return false;
            Errands.Log("place " + Slot(r) + " cleared (" + left + " spawners there)");
            r.Count[i] = 1;
            return true;
        }

        internal override void Leave(ErrandRun r, int i, Player p) { _left = -1; }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            if (r.Count[i] >= Need) return Lang.T("Місце зачищене");
            Vector3 at;
            // The enemy count is shown only while it is known and above zero and Errands.InZone
            // holds; otherwise the text falls back to the distance.
            if (_left > 0 && Errands.InZone) return Lang.F("Зачисть це місце — ще ворогів: {0}", _left);
            if (p == null || !ErrandSteps.Point(Slot(r), out at)) return Lang.T("Дійди до позначеного на мапі місця й зачисть його");
            Vector3 flat = at - p.transform.position; flat.y = 0f;
            return Lang.F("Дійди до позначеного на мапі місця й зачисть його — ще {0} м", Mathf.RoundToInt(flat.magnitude));
        }
    }
}
