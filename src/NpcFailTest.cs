using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// One managed thing per npc that throws on purpose, for the npc's owner only —
    /// a part that fails in the npc's ticks, a thought that fails in the chore step,
    /// an act that fails when asked for. The guards are meant to recover each of these,
    /// so this shows the recovery on a body after something actually broke.
    /// </summary>
    internal static class NpcFailTest
    {
        const string Whose = "failtest";

        internal static void Wire()
        {
            // The part: a dummy that throws while they are there to be watched.
            NpcActor.Ticks.Add((NpcActor a) =>
            {
                // Only npcs named with "tick" throw; everyone else passes through this tick
                // unchanged.
                if (Ticking.Count > 0 && Ticking.Contains(a)) throw new System.InvalidOperationException("raven npc fail: a part that throws");
            });
            // The act: throws whenever it is asked for.
            NpcActor.Acts[Whose] = (NpcActor a, string[] s) => { throw new System.InvalidOperationException("raven npc fail: an act that throws"); };
            // The thought: a chore step that throws on plans marked as ours.
            NpcMind.TaskOf t = NpcMind.Tasks[NpcMind.Task.Chore];
            // The old step is kept and called for every plan that is not ours, so chores still
            // run.
            System.Func<NpcMind, NpcMind.Plan, float, bool> first = t.Step;
            t.Step = delegate (NpcMind m, NpcMind.Plan p, float dt)
            {
                // Only plans taken with the failtest mark throw.
                if (p.Whose == Whose) throw new System.InvalidOperationException("raven npc fail: a thought that throws");
                return first(m, p, dt);
            };
        }

        static readonly HashSet<NpcActor> Ticking = new HashSet<NpcActor>();
        // Without a named npc the order is refused and the usage is shown.
        internal static string Cmd(NpcActor who, string[] w)
        {
            if (who == null) return "raven npc fail <хто> tick|mind|act|off";
            string busy = NpcKit.Busy(who);
            // A busy npc is not tested; the reason is returned as the answer.
            if (busy != null) return busy;
            // The mode is the fourth word; without one it falls through to the usage line.
            switch (w.Length > 3 ? w[3] : "")
            {
                // The npc stays in Ticking until "off", so the part keeps throwing on every tick.
                case "tick": Ticking.Add(who); return "Частина ламається на ньому щоразу, як їй дозволено (off — припинити).";
                case "mind": return who.Mind != null && who.Mind.TakeWhim(new NpcMind.Plan { Kind = NpcMind.Task.Chore }, 30f, Whose, true) ? "Думка зламається на цьому плані." : "Ні.";
                case "act": who.Act(Whose); return "Дія зламалась (дивись лог).";
                case "off": Ticking.Remove(who); return "Більше не ламається.";
            }
            return "raven npc fail <хто> tick|mind|act|off";
        }
    }
}
