using System.Collections;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A raven on guard at home flies from its perch to the foe, strikes (the blow is dealt by the
    /// perch's owner through Home.Hit) and flies back to its seat.
    /// </summary>
    internal static class HomeStrike
    {
        internal static float Speed = 14f, GiveUp = 6f;

        /// <summary>False when no bird sits there to fly: the caller deals the blow itself.</summary>
        internal static bool Launch(PerchView v, int seat, Character target)
        {
            GameObject bird = v != null ? v.BirdAt(seat) : null;
            if (bird == null || target == null || Plugin.Instance == null) return false;
            Plugin.Instance.StartCoroutine(Fly(v, seat, bird.transform, target));
            return true;
        }

        static IEnumerator Fly(PerchView v, int seat, Transform bird, Character target)
        {
            Vector3 home = bird.position;
            Quaternion turn = bird.rotation;
            float until = Time.time + GiveUp;
            for (int leg = 0; leg < 2 && bird != null; leg++)
            {
                while (bird != null && Time.time < until)
                {
                    Vector3 to = leg == 0 ? (target != null && !target.IsDead() ? Body.Center(target) : bird.position) : home;
                    Vector3 step = Vector3.MoveTowards(bird.position, to, Speed * Time.deltaTime) - bird.position;
                    if (step.sqrMagnitude > 1e-6f) bird.rotation = Quaternion.LookRotation(step);
                    bird.position += step;
                    if ((bird.position - to).sqrMagnitude < 0.04f) break;
                    yield return null;
                }
                if (leg == 0 && v != null && v.Owner && target != null && !target.IsDead()) Home.Hit(v, seat, target);
            }
            if (bird != null) { bird.position = home; bird.rotation = turn; }
        }
    }
}
