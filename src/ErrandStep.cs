using UnityEngine;

namespace WeldaVex
{
    // One step of an errand; each kind of step overrides what it needs.
    internal abstract class ErrandStep
    {
        /// <summary>
        /// The count a step must reach in its slot of the run's Count to be done.
        /// </summary>
        internal abstract int Need { get; }
        internal abstract string Describe(ErrandRun r, int i, Player p);

        /// <summary>
        /// Stores the step's arguments and lets the subclass parse them; A is read by Arg and ArgI.
        /// </summary>
        internal void Init(string[] a)
        {
            A = a;
            Read();
        }

        protected virtual void Read()
        {
        }

        internal bool Done(ErrandRun r, int i)
        {
            // Slot i of the run's Count belongs to the step at index i.
            return r.Count[i] >= Need;
        }

        internal void Force(ErrandRun r, int i)
        {
            // Marks the step done by setting its count to exactly Need.
            r.Count[i] = Need;
        }

        internal virtual void Start(ErrandRun r, int i, Player p)
        {
        }

        // An errand event arrived.
        internal virtual bool OnEvent(ErrandRun r, int i, Ev type, string arg, int value)
        {
            // The base step ignores events; true means the event changed this step.
            return false;
        }

        internal virtual bool OnKill(ErrandRun r, int i, string prefab, string token,
            int stars, bool boss, bool raven)
        {
            return false;
        }

        internal virtual bool Tick(ErrandRun r, int i, Player p)
        {
            return false;
        }

        internal virtual string HandIn(ErrandRun r, int i, Player p)
        {
            return Lang.T("Зараз нема чого віддавати.");
        }

        // Where this step is to be done, and how wide the area is.
        internal virtual bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            at = Vector3.zero;
            radius = 0f;
            return false;
        }

        // Whether this step takes a hand-in.
        internal virtual bool TakesHandIn { get { return false; } }

        // How long the work of this step is expected to take.
        internal virtual float Wait { get { return 0f; } }

        // How the step is done, in words for the player.
        internal virtual string How { get { return ""; } }

        // What the raven does in this step. why holds the reason it cannot do it
        // right now, or null when it can.
        internal virtual string ActLabel(ErrandRun r, int i, Player p, out string why)
        {
            why = null;
            return "";
        }

        // It does it — what it says, or null when there is nothing to say.
        internal virtual string Act(ErrandRun r, int i, Player p)
        {
            return null;
        }

        // Extra distance around the step's place that still counts as being there.
        internal virtual float Margin { get { return 30f; } }

        internal virtual bool Enter(ErrandRun r, int i, Player p)
        {
            return false;
        }

        // Inside the area of this step's work.
        internal virtual bool Inside(ErrandRun r, int i, Player p)
        {
            return false;
        }

        internal virtual void Leave(ErrandRun r, int i, Player p)
        {
        }

        protected string Arg(int n, string def)
        {
            // Index n past the end gives def.
            return A.Length > n ? A[n] : def;
        }

        protected int ArgI(int n, int def)
        {
            if (A.Length <= n) return def;
            // A range reads as its lower bound.
            int from, to;
            // A range such as a lower and upper bound reads as its lower bound, raised to at least
            // 1.
            if (ErrandSteps.Range(A[n], out from, out to)) return Mathf.Max(1, from);
            // Plain numbers are also raised to at least 1, so zero or a negative becomes 1.
            return Mathf.Max(1, Errands.I(A[n], def));
        }

        /// <summary>
        /// Empty until Init, so Arg and ArgI return their defaults before any arguments are given.
        /// </summary>
        protected string[] A = { };
    }
}
