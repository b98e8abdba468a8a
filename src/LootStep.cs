using System;
using UnityEngine;

namespace WeldaVex
{
    // Get something yourself: counts how much of the item the hero gains.
    internal sealed class LootStep : ErrandStep
    {
        private string _slot = "";
        private int _n = 1;

        protected override void Read()
        {
            _slot = Arg(1, "");
            _n = ArgI(2, 1);
        }

        internal override int Need { get { return _n; } }
        /// <summary>
        /// The prefab must match the slot ignoring case.
        /// </summary>
        internal bool Wants(string prefab) { return string.Equals(prefab, _slot, StringComparison.OrdinalIgnoreCase); }

        // `amount` is what the hero actually received, not 1.
        internal bool OnGain(ErrandRun r, int i, string prefab, int amount)
        {
            // Zero or negative gains are ignored, so losing items never lowers progress.
            if (amount <= 0 || !Wants(prefab)) return false;
            // A stack of 5 against a need of 3 fills the step to 3.
            r.Count[i] = Mathf.Min(_n, r.Count[i] + amount);
            return true;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            return Lang.F("Добудь сам{{|а}}: {0} — {1}/{2}", ErrandSteps.Item(_slot), r.Count[i], _n);
        }
    }
}
