using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// How a person meets a fight — flee, wary, defend, hunt or off: its job's (a guard defends)
    /// or its nature's (NpcNature.FightNow). The story reads it («stance defend»), and the admin
    /// asks it («raven npc &lt;хто&gt; stance»).
    /// </summary>
    internal static class NpcStance
    {
        internal static readonly string[] All = { "flee", "wary", "defend", "hunt", "off" };

        internal static void Wire()
        {
            StoryCond.Register("stance", new StoryCond.Kind
            {
                Usage = "stance flee|wary|defend|hunt|off   (як він зустрічає бій зараз)",
                Min = 1,
                Check = w => Array.IndexOf(All, w[1]) >= 0 ? null : "stance flee|wary|defend|hunt|off",
                Test = (p, w) => NpcTalk.Him != null && NpcNature.FightNow(NpcTalk.Him) == w[1]
            });
            Npcs.Commands["stance"] = (p, who, a, aim) => who.Name + ": " + NpcNature.FightNow(who)
                + (Guard.Hired(who) ? " (вартовий)" : who.Def != null && who.Def.Generated ? " (за вдачею)" : " (за шаблоном)");
        }
    }
}
