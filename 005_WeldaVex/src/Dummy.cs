using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // A motionless Player figure with its own ravens, for testing how ravens meet.
    // "raven dummy [h|m|both] [pals]"; add "pals" when the ravens should already
    // know each other. "raven dummy remove" takes all dummies away.
    internal static class Dummy
    {
        /// <summary>
        /// Live dummies in spawn order; its count, taken after destroyed entries are pruned, sets
        /// the next dummy's position, id, name, model and nicknames.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        private static readonly string[] Names = new string[]
        {
            "Сигурд", "Астрід", "Бйорн", "Фрейя", "Ульф", "Гельга"
        };
        /// <summary>
        /// True only while Remove runs, so the DummyKeep prefix lets those destroy calls through.
        /// </summary>
        internal static bool Removing;
        /// <summary>
        /// Picked by dummy index modulo the array length, so the fifth dummy reuses the first
        /// entry.
        /// </summary>
        private static readonly string[] NicksH = new string[]
        {
            "Сивопер|Сивопере|0", "Всезнайко|Всезнайку|0",
            "Богоклюй|Богоклюю|3", "Книжник|Книжнику|0"
        };
        private static readonly string[] NicksM = new string[]
        {
            "Кусака|Кусако|0", "Шибеник|Шибенику|0",
            "Тарганобій|Тарганобію|2", "Головоріз|Головорізе|0"
        };

        internal static string Cmd(Player p, string[] a)
        {
            if (p == null || ZNetScene.instance == null)
            {
                return "Нема гравця.";
            }
            // Only the second word is read as the mode; with no word it is "both", and any word
            // other than "m" or "h" (including "pals") also gives both ravens.
            string mode = (a != null && a.Length > 1) ? a[1].ToLowerInvariant() : "both";
            if (mode == "remove")
            {
                return Remove();
            }
            bool pals = false;
            // "pals" may appear anywhere after the command word, so both "raven dummy m pals" and
            // "raven dummy pals" set it.
            for (int i = 1; a != null && i < a.Length; i++)
            {
                if (a[i].ToLowerInvariant() == "pals")
                {
                    pals = true;
                }
            }
            bool hugin = mode != "m";
            bool munin = mode != "h";

            GameObject prefab = ZNetScene.instance.GetPrefab("Player");
            if (prefab == null)
            {
                return "Не знайшов фігуру гравця в грі.";
            }

            // Each new dummy stands in front of the caller, alternately right and left.
            Made.RemoveAll(delegate (GameObject g) { return g == null; });
            int n = Made.Count;
            // The sideways offset grows every second dummy: n=0 gives 1.6 right, n=1 1.6 left, n=2
            // 3.2 right, n=3 3.2 left.
            Vector3 side = p.transform.right * ((n % 2 == 0 ? 1.6f : -1.6f) * (1 + n / 2));
            Vector3 at = p.transform.position + p.transform.forward * 4f + side;
            float gh;
            // Snaps to the ground height when one is found; otherwise the caller's own height is
            // kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out gh, 1000))
            {
                at.y = gh;
            }

            // Rotated to face back toward the caller.
            GameObject clone = Object.Instantiate(prefab, at, Quaternion.LookRotation(-p.transform.forward));
            Player player = clone.GetComponent<Player>();
            if (player != null)
            {
                // A disabled Player component no longer gets its per-frame Unity calls, which
                // leaves the figure standing still.
                player.enabled = false;
            }
            Rigidbody rb = clone.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Kinematic, so physics no longer moves the body.
                rb.isKinematic = true;
                rb.velocity = Vector3.zero;
            }
            ZNetView nv = clone.GetComponent<ZNetView>();
            ZDO z = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
            // Without a valid ZDO none of the data below can be stored, so the clone is thrown
            // away.
            if (z == null)
            {
                Object.Destroy(clone);
                return "Фігура не вийшла (нема мережевого об'єкта).";
            }
            // The first dummy gets 777000001 and the next 777000002; because n comes from the
            // list, ids start over once Remove has cleared it.
            long id = 777000000L + n + 1;
            string name = Names[n % Names.Length];
            z.Set(ZDOVars.s_playerID, id);
            z.Set(ZDOVars.s_playerName, name);
            z.Set(ZDOVars.s_health, 100f);
            VisEquipment v = clone.GetComponent<VisEquipment>();
            if (v != null)
            {
                // The body model alternates with the dummy index: 0 for even n, 1 for odd.
                v.SetModel(n % 2);
            }
            // Bit 1 is always set, and bits 2 and 4 mark Hugin and Munin, so a dummy with both
            // ravens stores 7; the shoulder value below stores 3 for both.
            z.Set("RavenWatch_Cross", 1 | (hugin ? 2 : 0) | (munin ? 4 : 0));
            z.Set("RavenWatch_Shoulder", (hugin ? 1 : 0) | (munin ? 2 : 0));
            z.Set("RavenWatch_ShoulderLv", 84);
            z.Set("RavenWatch_NickH", hugin ? NicksH[n % NicksH.Length] : "");
            z.Set("RavenWatch_NickM", munin ? NicksM[n % NicksM.Length] : "");
            // A raven that is absent gets -1 in place of a voice code.
            z.Set("RavenWatch_Voice", Voice.Pack(hugin ? Voice.RandomCode() : -1, munin ? Voice.RandomCode() : -1));
            int day = Memory.Day();
            // Built from today's day number and the day before, clamped so it never goes below 0.
            z.Set("RavenWatch_Gossip", "d," + day + ",c,$enemy_draugr,2;b," + Mathf.Max(0, day - 1) + ",Bonemass;h,42;m,17;k,1530");
            Made.Add(clone);
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Test dummy " + name + " (id " + id + ") at " + at
                    + ", player component " + (player != null ? "off" : "missing"));
            }
            if (pals)
            {
                // Runs only after the id has been written to the ZDO, so the friendship is tied to
                // this dummy's id.
                CrossTalk.Befriend(p, id, 5);
            }
            return name + " стоїть перед тобою" + (hugin && munin ? " з Хугіном і Муніном" : hugin ? " з Хугіном" : " з Муніном")
                + (pals ? ", ваші ворони — давні приятелі" : "")
                + ". Дай воронам кілька секунд сісти, тоді: raven cross pals (intro, greet, fire, boss). Прибрати: raven dummy remove.";
        }

        /// <summary>
        /// Used by the DummyKeep patch to recognise a dummy.
        /// </summary>
        internal static bool Holds(GameObject g)
        {
            return g != null && Made.Contains(g);
        }
        internal static bool Is(Player p)
        {
            return p != null && Made.Count > 0 && Made.Contains(p.gameObject);
        }

        private static string Remove()
        {
            int removed = 0;
            // Set before the loop so each ZNetScene.Destroy call below passes the DummyKeep
            // prefix.
            Removing = true;
            foreach (GameObject g in Made)
            {
                if (g == null)
                {
                    continue;
                }
                ZNetView nv = g.GetComponent<ZNetView>();
                // Networked clones go through ZNetScene.Destroy; a clone without a valid view is
                // destroyed directly.
                if (nv != null && nv.IsValid() && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(g);
                }
                else
                {
                    Object.Destroy(g);
                }
                removed++;
            }
            Made.Clear();
            Removing = false;
            return removed > 0 ? "Манекенів прибрано: " + removed + "." : "Манекенів нема.";
        }
    }

    // The game may not destroy a dummy; only Dummy.Remove does.
    [HarmonyPatch(typeof(ZNetScene), "Destroy")]
    internal static class DummyKeep
    {
        /// <summary>
        /// Returning false skips the game's Destroy, so a listed dummy survives unless Removing is
        /// set, and any other object is destroyed as usual.
        /// </summary>
        private static bool Prefix(GameObject go)
        {
            return Dummy.Removing || !Dummy.Holds(go);
        }
    }
}
