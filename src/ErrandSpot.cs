using UnityEngine;

namespace WeldaVex
{
    // <summary>When the errand's step is one that happens at a place, the
    // raven may fly ahead to it.
    //
    // <para>Once per step he decides, by chance, whether he will. When the
    // step is one that happens somewhere — go to a place, read, clear,
    // destroy, carry — and the player is near enough to it but not yet
    // there, he flies to the place and may say a line about it.</para>
    //
    // <para>He goes back when the step changes, when his time there is up,
    // when the player has come to where he is, or when the player dies.</para></summary>
    internal static class ErrandSpot
    {
        /// <summary>
        /// Odds, rolled once when a new step comes up, that the raven flies ahead for it at all.
        /// </summary>
        internal static float Chance = 0.6f;
        /// <summary>
        /// He only flies when the player is within this flat distance of the place; farther off he
        /// waits.
        /// </summary>
        internal static float From = 120f;
        /// <summary>
        /// Flat distance from the spot he flew to at which the player counts as having come to him.
        /// </summary>
        internal static float Reached = 12f;
        /// <summary>
        /// Seconds he waits at the place before going back unasked.
        /// </summary>
        internal static float Stay = 90f;

        private static ErrandStep _for;
        private static bool _will;
        private static bool _sent;
        private static bool _recall;
        private static Vector3 _at;
        private static float _until;

        internal static void Tick(Player p, ErrandRun r)
        {
            if (p == null) { return; }
            ErrandStep step = r != null ? r.Current : null;
            // Compared by reference, so the same step object keeps its one decision across ticks
            // and a new run or a null step always counts as a change.
            if ((object)step != (object)_for)
            {
                _for = step;
                _will = step != null && Marks(step) && Random.value < Chance;
                // A step change while he is away only marks him for recall; the return happens
                // below on this same tick.
                if (_sent) { _recall = true; }
            }

            if (_sent)
            {
                // back when the step has changed, his time there is up, the
                // player has come to where he is, or the player has died
                if (_recall || Time.time > _until || Flat(p.transform.position, _at) <= Reached || p.IsDead()) { Back(p); }
                // While he is away nothing else is tried, so he is never sent twice at once.
                return;
            }

            if (!_will || step == null) { return; }
            Vector3 to;
            float radius;
            if (!step.Where(r, r.Step, out to, out radius)) { return; }
            float dist = Flat(p.transform.position, to);
            // Too far away, or already inside the step's own radius plus its margin, leaves the
            // decision open for a later tick.
            if (dist > From || dist <= radius + step.Margin) { return; }
            // Spent before the checks below, so a fight, an interior or a busy perch at that
            // moment costs the step its flight.
            _will = false;                              // decided once per step

            if (!Shoulder.Present(p, false) || Perches.Busy(false) || Senses.Fight || p.InInterior() || ZoneSystem.instance == null) { return; }

            // the place found looking down, so the raven comes to where it
            // is and not to its roof
            Vector3 at = to;
            at.y = ZoneSystem.instance.GetSolidHeight(to);
            // Ground under water, or within 0.3 of the water line, is no place to land, so he
            // stays.
            if (at.y < ZoneSystem.instance.m_waterLevel + 0.3f) { return; }

            Vector3 against = p.transform.position - at;
            against.y = 0f;
            // He lands facing the player; if the player stands almost on the spot, less than 0.1
            // flat away, the direction is undefined and no turn is used.
            string why = Perches.Lead(p, false, at, against.sqrMagnitude > 0.01f ? Quaternion.LookRotation(against.normalized, Vector3.up) : Quaternion.identity);
            if (why != null) { Errands.Log("mark: Hugin did not fly — " + why); return; }

            // Marked as sent only once the flight has started, so a refusal above leaves him at
            // home with nothing to recall.
            _sent = true;
            _recall = false;
            _at = at;
            _until = Time.time + Stay;
            Errands.Log("mark: Hugin flew to the place of step " + (r.Step + 1) + " (" + Mathf.RoundToInt(dist) + " m)");

            // The flight stands even when he does not speak: someone else talking, the director
            // holding the voice back, or no line composed.
            if (RavenSpeech.Has(p.gameObject) || !Director.May(Director.Voice.Event) || Plugin.Instance == null) { return; }
            string line = Plugin.Instance.ComposeTagged(p, false, "errand_mark");
            if (string.IsNullOrEmpty(line)) { return; }

            RavenSkills.SayFromShoulder(p, false, line);
            Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(line));
        }

        // back to his perch, if he is still sitting at the place he flew to
        private static void Back(Player p)
        {
            ItemDrop.ItemData eq = RavenSeat.On(p, false);
            // While the perch is in flight no state is touched, so the next tick tries again.
            if (eq != null && Perches.Busy(false)) { return; }          // flying anyway
            _sent = false;
            _recall = false;
            Vector3 at;
            // He is called back quietly only if his perch is still within 4 of where he flew; had
            // he moved elsewhere meanwhile, the flags are cleared and he is left there.
            if (eq != null && Perches.On(eq) && Perches.SpotPos(eq, out at) && Flat(at, _at) < 4f) { Perches.CallSilent(p, eq, false); }
        }

        // the steps that happen at a place
        private static bool Marks(ErrandStep s)
        {
            return s is GoStep || s is ReadStep || s is ClearStep || s is DestroyStep || s is CarryStep;
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

    }
}
