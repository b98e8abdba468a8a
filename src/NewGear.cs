using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // The ravens look over what the player newly puts on: gear never worn before gets a line from
    // a raven on the shoulder and counts toward his «Модник» nickname. The worn-before list is
    // kept on the player.
    internal static class NewGear
    {
        const string Key = "RavenWatch_gearSeen";
        static float _next;

        internal static void Tick(Player p)
        {
            if (p == null || Time.time < _next) return;
            _next = Time.time + 1f;
            string raw;
            bool first = !p.m_customData.TryGetValue(Key, out raw);
            var seen = new List<string>((raw ?? "").Split(','));
            string fresh = null;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
            {
                if (it.m_dropPrefab == null || seen.Contains(it.m_dropPrefab.name)) continue;
                seen.Add(it.m_dropPrefab.name);
                fresh = it.m_shared.m_name;
            }
            if (fresh == null && !first) return;
            p.m_customData[Key] = string.Join(",", seen).TrimStart(',');
            // On the first look everything already worn is only taken note of.
            if (first || fresh == null) return;
            bool munin = RavenSeat.On(p, false) == null;
            if (RavenSeat.On(p, munin) == null) return;
            Nicks.OnNewGear(p, munin);
            RavenSkills.GiftSay(munin, "newgear", Lang.F("Обнова? {0} тобі личить.", Lang.Game(fresh)));
        }
    }
}
