/*
 * Spawns still figures in front of the calling player from the game's "Player" prefab and writes a
 * fake player id, name, health and raven-perk values into each one's ZDO. Every spawned object is
 * tracked in Made, and Holds and Is answer from that list. The DummyKeep prefix uses the same list
 * to block ZNetScene.Destroy on tracked figures. Remove sets Removing around its own destroy loop
 * so those calls get through. Cmd handles both spawning and, with "remove" as its second argument,
 * clearing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Test rig for cross-talk. These stand still and wear nothing but the perk.
    internal static class Dummy
    {
        /// <summary>
        /// True only while Remove runs its loop; DummyKeep reads it to let ZNetScene destroy
        /// tracked figures.
        /// </summary>
        internal static bool Removing;

        internal static string Cmd(Player p, string[] a)
        {
            if (p == null || ZNetScene.instance == null) { return "Нема гравця."; }
            // a[0] is the subcommand itself, so a[1] picks the side: "h" gives Hugin only, "m"
            // Munin only, and anything else gives both ravens.
            string which = a != null && a.Length > 1 ? a[1].ToLowerInvariant() : "both";
            if (which == "remove") { return Remove(); }
            bool both = false;
            // Any argument from index 1 on equal to "pals" turns on befriending, so "pals" alone
            // also gives both ravens.
            for (int i = 1; a != null && i < a.Length; i++) { if (a[i].ToLowerInvariant() == "pals") { both = true; } }
            bool hugin = which != "m";
            bool munin = which != "h";
            GameObject prefab = ZNetScene.instance.GetPrefab("Player");
            if (prefab == null) { return "Не знайшов фігуру гравця в грі."; }
            // Prunes figures destroyed elsewhere, so slot counts only live ones.
            Made.RemoveAll(delegate (GameObject g) { return g == null; });
            int slot = Made.Count;
            // Slots alternate right and left and move out 1.6 units per pair: slot 0 gets +1.6,
            // slot 1 gets -1.6, slot 2 gets +3.2, slot 3 gets -3.2.
            Vector3 spot = p.transform.right * ((slot % 2 == 0 ? 1.6f : -1.6f) * (1 + slot / 2));
            Vector3 pos = p.transform.position + p.transform.forward * 4f + spot;
            float gy;
            // Snaps to the ground height when one is found; otherwise the figure keeps the
            // player's height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out gy, 1000)) { pos.y = gy; }
            // The figure faces back toward the player.
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward));
            Player body = go.GetComponent<Player>();
            // With its Player component off and the rigidbody kinematic, the figure stands still
            // instead of acting or falling.
            if (body != null) { body.enabled = false; }
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb != null) { rb.isKinematic = true; rb.linearVelocity = Vector3.zero; }
            ZNetView znv = go.GetComponent<ZNetView>();
            ZDO zdo = znv != null && znv.IsValid() ? znv.GetZDO() : null;
            // Without a valid ZDO none of the values below can be stored, so the figure is
            // destroyed at once.
            if (zdo == null) { Object.Destroy(go); return "Фігура не вийшла (нема мережевого об'єкта)."; }
            // Slot 0 gets id 777000001 and slot 1 gets 777000002; because slot comes from the
            // pruned count, ids can repeat once older figures are gone.
            long id = 777000000L + slot + 1;
            string name = Names[slot % Names.Length];
            zdo.Set(ZDOVars.s_playerID, id);
            zdo.Set(ZDOVars.s_playerName, name);
            zdo.Set(ZDOVars.s_health, 100f);
            VisEquipment vis = go.GetComponent<VisEquipment>();
            // Alternates body model 0 and 1 by slot.
            if (vis != null) { vis.SetModel(slot % 2); }
            // The ravens on their side: Hugin, Munin or both, each with a random voice.
            zdo.Set("RavenWatch_Cross", 1 | (hugin ? 2 : 0) | (munin ? 4 : 0));
            // Shoulder uses bit 1 for Hugin and bit 2 for Munin, while Cross always sets bit 1 and
            // puts the ravens at 2 and 4; Munin alone gives Cross 5 and Shoulder 2.
            zdo.Set("RavenWatch_Shoulder", (hugin ? 1 : 0) | (munin ? 2 : 0));
            zdo.Set("RavenWatch_ShoulderLv", 84);
            // An absent raven gets an empty nickname.
            zdo.Set("RavenWatch_NickH", hugin ? NicksH[slot % NicksH.Length] : "");
            zdo.Set("RavenWatch_NickM", munin ? NicksM[slot % NicksM.Length] : "");
            // -1 is passed for a raven the figure doesn't have.
            zdo.Set("RavenWatch_Voice", Voice.Pack(hugin ? Voice.RandomCode() : -1, munin ? Voice.RandomCode() : -1));
            // Each dummy carries a sample memory so the ravens have something to talk about.
            int day = Memory.Day();
            // Stored under the dummy's id; the previous-day field is clamped so day 0 never yields
            // a negative day.
            NearCast.Put(id, 0,
                "d," + day + ",c,$enemy_draugr,2;b," + Mathf.Max(0, day - 1) + ",Bonemass;h,42;m,17;k,1530");
            Made.Add(go);
            if (Plugin.Instance != null) { Plugin.Instance.Log("Test dummy " + name + " (id " + id + ") at " + pos + ", player component " + (body != null ? "off" : "missing")); }
            // The caller's raven is tied to this dummy only when "pals" was given.
            if (both) { CrossTalk.Befriend(p, id, 5); }
            string pair = hugin && munin ? " з Хугіном і Муніном" : hugin ? " з Хугіном" : " з Муніном";
            return name + " стоїть перед тобою" + pair + (both ? ", ваші ворони — давні приятелі" : "") + ". Дай воронам кілька секунд сісти, тоді: raven cross pals (intro, greet, fire, boss). Прибрати: raven dummy remove.";
        }

        /// <summary>
        /// A null object never counts as held.
        /// </summary>
        internal static bool Holds(GameObject g)
        {
            return g != null && Made.Contains(g);
        }

        internal static bool Is(Player p)
        {
            // Checks Count first, which skips the list lookup when no figures exist.
            return p != null && Made.Count > 0 && Made.Contains(p.gameObject);
        }

        /// <summary>
        /// Every figure Cmd spawned; destroyed entries linger as nulls until the next Cmd prunes
        /// them or Remove clears the list.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        private static readonly string[] Names = new string[] { "Сигурд", "Астрід", "Бйорн", "Фрейя", "Ульф", "Гельга" };

        // Nicknames in "name|vocative|n" form.
        private static readonly string[] NicksH = new string[] { "Сивопер|Сивопере|0", "Всезнайко|Всезнайку|0", "Богоклюй|Богоклюю|3", "Книжник|Книжнику|0" };
        private static readonly string[] NicksM = new string[] { "Кусака|Кусако|0", "Шибеник|Шибенику|0", "Тарганобій|Тарганобію|2", "Головоріз|Головорізе|0" };

        // Networked figures are released through ZNetScene while Removing is set, so
        // DummyKeep lets them through; anything else is destroyed directly.
        private static string Remove()
        {
            int n = 0;
            Removing = true;
            foreach (GameObject g in Made)
            {
                // Entries already destroyed elsewhere are skipped and not counted.
                if (g == null) { continue; }
                ZNetView znv = g.GetComponent<ZNetView>();
                // Networked figures go through ZNetScene so their network object is released too.
                if (znv != null && znv.IsValid() && ZNetScene.instance != null) { ZNetScene.instance.Destroy(g); }
                else { Object.Destroy(g); }
                n++;
            }
            Made.Clear();
            // Cleared after the loop so any later ZNetScene.Destroy on a tracked figure is blocked
            // again.
            Removing = false;
            return n > 0 ? "Манекенів прибрано: " + n + "." : "Манекенів нема.";
        }
    }

    // Keeps ZNetScene from destroying a dummy unless Dummy.Remove is doing it.
    [HarmonyPatch(typeof(ZNetScene), "Destroy")]
    internal static class DummyKeep
    {
        private static bool Prefix(GameObject go)
        {
            // Returning false skips the original Destroy, so a tracked figure survives every
            // destroy call made outside Remove.
            return Dummy.Removing || !Dummy.Holds(go);
        }
    }
}
