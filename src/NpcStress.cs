using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// «raven npc stress [скільки] [шаблон]»: that many people made in rings round you, tagged
    /// «stress», to see what a crowd costs (raven npc perf); «raven npc stress off» takes them away.
    /// </summary>
    internal static class NpcStress
    {
        internal const string Tag = "stress";
        internal const int Most = 60;

        internal static string Cmd(Player p, string[] a)
        {
            if (p == null) return "Нема гравця.";
            string what = a.Length > 2 ? a[2] : "";
            if (what == "off")
            {
                int gone = 0;
                foreach (NpcActor n in NpcActor.Live.ToArray())
                    if (n != null && n.Tag == Tag) { n.Remove(); gone++; }
                return "Прибрано для проби: " + gone + ".";
            }
            int count = 10;
            if (what.Length > 0 && !int.TryParse(what, out count)) return "raven npc stress [скільки, до " + Most + "] [шаблон] · raven npc stress off";
            count = Mathf.Clamp(count, 1, Most);
            string id = a.Length > 3 ? a[3] : "";
            if (id.Length == 0)
                foreach (NpcDef d in NpcDefs.All()) if (d.Settler) { id = d.Id; break; }
            if (NpcDefs.Find(id) == null) return "Нема шаблону «" + id + "» (raven npc list).";
            int made = 0;
            for (int i = 0; i < count; i++)
            {
                // rings of eight, 4 m apart, facing in
                float r = 4f * (1 + i / 8), deg = (i % 8) * 45f + (i / 8) * 22.5f;
                Vector3 at = p.transform.position + Quaternion.Euler(0f, deg, 0f) * Vector3.forward * r;
                if (Npcs.Spawn(id, at, Quaternion.LookRotation(p.transform.position - at), p.GetPlayerID(), Tag) != null) made++;
            }
            NpcPerf.Reset();
            return "Для проби зроблено " + made + " з " + count + " («" + id + "»). Що коштують: raven npc perf. Прибрати: raven npc stress off.";
        }
    }
}
