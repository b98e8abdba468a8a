/*
 * Looks up the run's riddle from the text stored under the step's slot and accepts an answer only
 * when the laid item matches its prefab in at least the asked count. Answer removes exactly that
 * count from the inventory, marks the step done and returns how many were taken; zero means
 * nothing was accepted.
 */
using System;
using UnityEngine;

namespace WeldaVex
{
    // Odin's riddle: the answer is an item the hero lays in the nest's bowl; the answer is
    // taken from the bag when it is given.
    internal sealed class RiddleStep : ErrandStep
    {
        private string _slot = "";
        protected override void Read() { _slot = Arg(1, ""); }
        internal override int Need { get { return 1; } }

        internal Riddles.Riddle Of(ErrandRun r)
        {
            string text;
            return r.Slot.TryGetValue(_slot, out text) ? Riddles.Find(text) : null;
        }

        internal int Answer(ErrandRun r, int i, Player p, string prefab, int n, out string why)
        {
            why = null;
            Riddles.Riddle q = Of(r);
            if (q == null || r.Count[i] >= Need || !string.Equals(prefab, q.Prefab, StringComparison.OrdinalIgnoreCase)) return 0;
            // Laying too few returns 0 with why left null; only a bag that no longer holds enough
            // sets a reason. Laying 3 when the riddle asks 2 passes, and 2 are taken.
            if (n < q.Count) return 0;
            if (Trust.Have(p, q.Prefab) < q.Count) { why = Lang.T("У сумці цього вже нема."); return 0; }
            p.GetInventory().RemoveItem(Trust.FindName(p, q.Prefab), q.Count, -1, false);
            r.Count[i] = Need;
            return q.Count;
        }

        internal override string HandIn(ErrandRun r, int i, Player p)
        {
            return Lang.T("Відгадку кладуть у чашу гнізда й віддають Одіну.");
        }
        internal override string Describe(ErrandRun r, int i, Player p)
        {
            Riddles.Riddle q = Of(r);
            if (q == null) return Lang.T("Загадка Одіна");
            if (r.Count[i] >= Need) return Lang.F("Відгадано: {0}", ErrandSteps.Item(q.Prefab));
            return Lang.F("Загадка: «{0}» Поклади відгадку в чашу гнізда ({1} шт.) і віддай Одіну.", Lang.T(q.Text), q.Count);
        }
    }
}
