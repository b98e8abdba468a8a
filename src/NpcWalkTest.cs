/*
 * Runs a timed walking test around the player. Start collects seats, chests, beds and fires within
 * 45 m and on the player's level into two parallel lists, sets a deadline, and writes a header to
 * the walk and halt logs. While On holds, each call to Tick for an owned resident waits until its
 * current whim has been reached and held for a few seconds, then hands it the next spot in its own
 * rotation. Stop ends the test by resetting the deadline and both per-actor tables.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // «Ходи на 10 хвилин»: тест таймінгів. На час тесту мешканці ходять до найближчих місць ПОРУЧ ЗІ МНОЮ і простоюють на всіх.
    internal static class NpcWalkTest
    {
        /// <summary>
        /// Counts how many spots each actor has been handed; the count picks the next spot in its
        /// rotation.
        /// </summary>
        static readonly Dictionary<NpcActor, int> Turn = new Dictionary<NpcActor, int>();
        // Відколи примха вже виконана (стоїть чи сидить).
        static readonly Dictionary<NpcActor, float> There = new Dictionary<NpcActor, float>();
        /// <summary>
        /// Parallel to _kinds: the same index gives a spot's position and whether to sit there or
        /// just go.
        /// </summary>
        static List<Vector3> _spots = new List<Vector3>();
        static List<NpcMind.Task> _kinds = new List<NpcMind.Task>();
        private const float HomeReach = 60f; // місця далі від дому — не їхні

        static float _until;

        /// <summary>
        /// The deadline stays 0 until a test starts, so this is false at startup and after Stop.
        /// </summary>
        internal static bool On => Time.time < _until;

        // «N хв» → N хвилин; усе інше — 10.
        internal static string Start(Player p, string minutes)
        {
            // Parsing happens before the null check. "5" gives 5 minutes; text, zero or a negative
            // number gives 10.
            if (!float.TryParse(minutes, NumberStyles.Float, CultureInfo.InvariantCulture, out float mins) || mins <= 0f)
                mins = 10f;
            if (p == null) return "Ні.";
            bool own = false;
            // The test starts only if some resident's home is within 60 m of the player on the
            // ground plane.
            foreach (var a in NpcActor.Live)
                if (a != null && NpcResident.Is(a) && Utils.DistanceXZ(NpcRules.Home(a), p.transform.position) < HomeReach)
                { own = true; break; }
            if (!own) return "Ти не на базі: тест бере місця довкола тебе, а тут нема нічийого дому ближче " + HomeReach + " м.";
            // Clears progress from any earlier run, so a restart begins every actor at step 0.
            _spots.Clear(); _kinds.Clear(); Turn.Clear(); There.Clear();
            Vector3 at = p.transform.position;
            // Trigger colliders are included, so non-solid pieces are found too.
            var cs = Physics.OverlapSphere(at, 45f, LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.Collide);
            for (int i = 0; i < cs.Length; i++)
            {
                // Several colliders can belong to one piece, so positions are deduplicated below
                // within 0.5 m.
                Piece pc = cs[i].GetComponentInParent<Piece>();
                if (pc == null) continue;
                Vector3 pos = pc.transform.position;
                bool dup = false;
                foreach (var s in _spots) if ((s - pos).sqrMagnitude < 0.25f) { dup = true; break; } // стовбці драбини
                // Keeps only pieces within 3 m of the player's height, so upper and lower floors
                // are skipped.
                if (dup || Mathf.Abs(pos.y - at.y) > 3f) continue;
                // Chairs become Sit spots. Containers, beds and fireplaces become Go spots. Any
                // other piece is dropped.
                if (pc.GetComponentInChildren<Chair>() != null) { _spots.Add(pos); _kinds.Add(NpcMind.Task.Sit); }
                else if (pc.GetComponentInChildren<Container>() != null || pc.GetComponentInChildren<Bed>() != null || pc.GetComponentInChildren<Fireplace>() != null)
                { _spots.Add(pos); _kinds.Add(NpcMind.Task.Go); }
            }
            // If this returns here, the deadline is unchanged, and Tick does nothing because the
            // spot list is empty.
            if (_spots.Count == 0) return "Поруч (45 м) нема ні скринь, ні сидінь, ні ліжок, ні вогнищ.";
            // Minutes times 60 gives seconds, so 10 minutes ends the test 600 s from now.
            _until = Time.time + mins * HomeReach;
            NpcWalk.Watch = true; NpcWalk.ClearTotals();
            NpcWalk.Write("walks.txt", "---- test " + mins + " min, " + _spots.Count + " places ----");
            NpcWalk.Write("halts.txt", "---- test " + mins + " min, " + _spots.Count + " places ----");
            return "Тест ходи: " + mins + " хв, місць " + _spots.Count + ". Стій поруч; raven npc walk stop — кінець.";
        }

        internal static string Stop()
        {
            _until = 0f; Turn.Clear(); There.Clear();
            return "Тест ходи закінчено.";
        }

        // Поки триває: коли попереднє бажання виконане (пішов, посидів) — по черзі на кожне місце.
        internal static void Tick(NpcActor a)
        {
            if (!On || a == null || !a.Owned || a.Mind == null || !NpcResident.Is(a) || _spots.Count == 0) return;
            // Примха виконана — ще кілька секунд постояти чи посидіти, тоді далі.
            var w = a.Mind.Of(NpcMind.Layer.Whim);
            if (w != null)
            {
                // Reached means an Idle whim, or a Sit whim whose actor is already seated.
                bool there = w.Kind == NpcMind.Task.Idle || (w.Kind == NpcMind.Task.Sit && w.Seated);
                // Still on the way: any dwell timer is dropped and the actor is left alone.
                if (!there) { There.Remove(a); return; }
                // First tick after arrival only records the time.
                if (!There.TryGetValue(a, out float t0)) { There[a] = Time.time; return; }
                // The actor dwells 6 s when sitting and 2 s otherwise before moving on.
                if (Time.time - t0 < (w.Kind == NpcMind.Task.Sit ? 6f : 2f)) return;
                There.Remove(a);
            }
            // The step advances even if the spot is rejected below, so the next tick tries the
            // following spot.
            Turn.TryGetValue(a, out int step); Turn[a] = step + 1;
            // The low 8 bits of the instance id offset each actor's start. With 4 spots and an
            // offset of 6, steps 0, 1 and 2 give spots 2, 3 and 0.
            int j = (step + (a.GetInstanceID() & 255)) % _spots.Count;
            // Spots more than 60 m from this actor's own home are skipped.
            if (Utils.DistanceXZ(_spots[j], NpcRules.Home(a)) > HomeReach) return;
            var pl = _kinds[j] == NpcMind.Task.Sit
                ? new NpcMind.Plan() { Kind = NpcMind.Task.Sit, To = _spots[j] }
                : new NpcMind.Plan() { Kind = NpcMind.Task.Go, To = _spots[j], Near = 1.2f };
            // 60 goes into the slot that NpcWhims fills with a Min..Max duration in seconds, and
            // the last flag is the same one Force passes.
            a.Mind.TakeWhim(pl, HomeReach, "walktest", true);
        }
    }
}
