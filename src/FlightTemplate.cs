using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A flight shape named by the person writing the file instead of chosen from a list.
    ///
    /// Two halves in one file. One is what the motion does: which shapes may appear, how
    /// often, and how hard. The other is what the wings and the head do, as poses placed by
    /// hand for each phase of the cycle.
    /// </summary>
    internal sealed class FlightTemplate
    {
        public string Name = "Новий шаблон";
        /// <summary>Which of the flight shapes this template may hand out.</summary>
        public readonly bool[] Allowed = new bool[11];
        public float Weight = 1f;
        /// <summary>Per raven; negative to follow <see cref="Weight"/>.</summary>
        public float WeightH = -1f, WeightM = -1f;
        public bool UseMotion = true, UsePose = true;

        public float Speed = 1f, Turn = 1f, Bank = 1f, Glide = 1f, Beat = 1f;
        public float WaveHz = 0.5f;

        /// <summary>
        /// What the wings and the head do from one part of the cycle to the next, as points
        /// placed by hand rather than by a formula. Ten phases, seven bones. The cycle wraps
        /// from the last phase back to the first.
        /// </summary>
        public readonly Vector3[,] Pose = new Vector3[10, 7];
        internal const int PoseBones = 7;
        public bool Builtin;
        /// <summary>0 both, 1 Hugin only, 2 Munin only.</summary>
        public int Only;
        public float Wave;

        internal bool For(bool munin) { return Only == 0 || (Only == 1 && !munin) || (Only == 2 && munin); }

        internal float WeightFor(bool munin)
        {
            float w = munin ? WeightM : WeightH;
            // Clamped, so a negative Weight counts as 0.
            return Mathf.Max(0f, w >= 0f ? w : Weight);
        }

        /// <summary>The pose of one bone at phase x, eased between the two neighbouring phases.</summary>
        internal Vector3 At(float x, int bone)
        {
            x = Mathf.Repeat(x, 10f);
            // Phase 9 wraps to phase 0, which closes the cycle.
            int a = Mathf.Clamp((int)x, 0, 9), b = (a + 1) % 10;
            float t = Mathf.Clamp01(x - a);
            // Smoothstep: eases in and out of each phase; at t=0.5 this stays 0.5.
            t = t * t * (3f - 2f * t);
            return Vector3.Lerp(Pose[a, bone], Pose[b, bone], t);
        }

        /// <summary>
        /// A copy under a new name, for making a new shape from one already made.
        ///
        /// Goes through the text form rather than copying the fields one by one: the two
        /// are already written to agree, and a field added to the text form later would
        /// otherwise be left out of this without anyone noticing.
        /// </summary>
        internal FlightTemplate Copy(string name)
        {
            FlightTemplate t = FlightTemplates.FromText(FlightTemplates.ToText(this));
            t.Name = name;
            // A copy is never built-in, even when it is made from a built-in template.
            t.Builtin = false;
            return t;
        }
    }
}
