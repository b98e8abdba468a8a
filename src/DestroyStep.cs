/*
 * Counts destroyed pieces whose prefab name matches the step's argument, ignoring case, until the
 * required number is reached.
 */
using System;
using UnityEngine;

namespace WeldaVex
{
    // Tear down something that stands somewhere: counts each piece of the kind that is destroyed.
    internal sealed class DestroyStep : ErrandStep
    {
        private string _slot = "";
        private int _n = 1;

        protected override void Read()
        {
            _slot = Arg(1, "");
            _n = ArgI(2, 1);
        }

        internal override int Need { get { return _n; } }
        internal bool Wants(string prefab) { return string.Equals(prefab, _slot, StringComparison.OrdinalIgnoreCase); }

        internal bool OnGone(ErrandRun r, int i, string prefab)
        {
            if (!Wants(prefab)) return false;
            // The count is capped at _n, so pieces torn down after the goal do not raise it: with
            // _n of 3 and Count at 3, a fourth leaves it at 3.
            r.Count[i] = Mathf.Min(_n, r.Count[i] + 1);
            return true;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            return Lang.F("Зруйнуй: {0} — {1}/{2}", ErrandSteps.Piece(_slot), r.Count[i], _n);
        }
    }
}
