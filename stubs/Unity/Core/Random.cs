// Stand-in for Unity's Random (no engine here): a seeded System.Random, seeded anew at each start.
using System;
namespace UnityEngine
{
    public static class Random
    {
        [Serializable] public struct State { internal int seed; internal int draws; }
        static State s_state = new State { seed = Environment.TickCount };
        /// <summary>
        /// Values come from System.Random, so a given seed gives a different sequence than Unity's
        /// own generator does.
        /// </summary>
        static System.Random s_rng = new System.Random(s_state.seed);
        public static void InitState(int seed) { s_state = new State { seed = seed }; s_rng = new System.Random(seed); }
        public static State state
        {
            get => s_state;
            set { s_state = value; s_rng = new System.Random(value.seed); for (int i = 0; i < value.draws; i++) s_rng.NextDouble(); }
        }
        static double Next() { s_state.draws++; return s_rng.NextDouble(); }
        public static float value => (float)Next();
        public static float Range(float min, float max) => min + (max - min) * (float)Next();
        public static int Range(int min, int max) => max <= min ? min : min + (int)Math.Min(max - min - 1, Math.Floor(Next() * (max - min)));
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector2 insideUnitCircle { get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector3 onUnitSphere { get { Vector3 v; do v = insideUnitSphere; while (v.sqrMagnitude < 1e-6f); return v.normalized; } }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }
}
