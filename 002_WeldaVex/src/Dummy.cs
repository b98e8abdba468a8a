using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class Dummy
    {
        /// <summary>
        /// Live figures in spawn order. Destroyed entries turn Unity-null and are pruned before
        /// each spawn, so the remaining count sets the next figure's index.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// True only during Remove, which lets DummyKeep pass Destroy calls for tracked figures.
        /// </summary>
        internal static bool Removing;

        private static readonly string[] Names = { "Сигурд", "Астрід", "Бйорн", "Фрейя", "Ульф", "Гельга" };
        private static readonly string[] NicksH = { "Сивопер|Сивопере|0", "Всезнайко|Всезнайку|0", "Богоклюй|Богоклюю|3", "Книжник|Книжнику|0" };
        private static readonly string[] NicksM = { "Кусака|Кусако|0", "Шибеник|Шибенику|0", "Тарганобій|Тарганобію|2", "Головоріз|Головорізе|0" };

        internal static string Cmd(Player p, string[] a)
        {
            if (p == null || ZNetScene.instance == null)
            {
                return "Нема гравця.";
            }

            // Without a second argument this is "both". Any word other than "m" or "h", even
            // "pals", also yields both ravens: "h" gives h=true, god=false, and "m" gives h=false,
            // god=true.
            string which = a != null && a.Length > 1 ? a[1].ToLowerInvariant() : "both";
            if (which == "remove")
            {
                return Remove();
            }

            bool pals = false;
            for (int i = 1; a != null && i < a.Length; i++)
            {
                if (a[i].ToLowerInvariant() == "pals")
                {
                    pals = true;
                }
            }

            bool h = which != "m";
            bool god = which != "h";

            GameObject prefab = ZNetScene.instance.GetPrefab("Player");
            if (prefab == null)
            {
                return "Не знайшов фігуру гравця в грі.";
            }

            Made.RemoveAll(delegate (GameObject g) { return g == null; });
            int n = Made.Count;
            // The side offset alternates and widens: n=0 gives +1.6, n=1 gives −1.6, n=2 gives
            // +3.2 and n=3 gives −3.2 along the caller's right, all 4 units ahead.
            Vector3 right = p.transform.right * ((n % 2 == 0 ? 1.6f : -1.6f) * (1 + n / 2));
            Vector3 pos = p.transform.position + p.transform.forward * 4f + right;
            float gy;
            // Snaps to ground height when the zone system finds it; otherwise the caller's height
            // is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out gy, 1000))
            {
                pos.y = gy;
            }

            GameObject go = Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward));
            Player pl = go.GetComponent<Player>();
            if (pl != null)
            {
                pl.enabled = false; // фігура, не актор
            }
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = true;
                rb.linearVelocity = Vector3.zero;
            }

            ZNetView nv = go.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // Without a valid ZDO none of the values below could be stored, so the object is
            // discarded.
            if (zdo == null)
            {
                Object.Destroy(go);
                return "Фігура не вийшла (нема мережевого об'єкта).";
            }

            // Кожен манекен — окремий гравець зі своїм ID, іменем і здоров'ям.
            long id = 777000000L + n + 1;
            // With n=0 the ID is 777000001. Names repeat every six figures, and SetModel
            // alternates 0 and 1.
            string name = Names[n % Names.Length];
            zdo.Set(ZDOVars.s_playerID, id);
            zdo.Set(ZDOVars.s_playerName, name);
            zdo.Set(ZDOVars.s_health, 100f);

            VisEquipment ve = go.GetComponent<VisEquipment>();
            if (ve != null)
            {
                ve.SetModel(n % 2);
            }

            // Bit 1 is always set; 2 follows h (Hugin) and 4 follows god (Munin). Both ravens give
            // Cross=7 and Shoulder=3, "h" alone gives 3 and 1, and "m" alone gives 5 and 2.
            zdo.Set("RavenWatch_Cross", 1 | (h ? 2 : 0) | (god ? 4 : 0));
            zdo.Set("RavenWatch_Shoulder", (h ? 1 : 0) | (god ? 2 : 0));
            zdo.Set("RavenWatch_ShoulderLv", 84);
            // An absent raven gets an empty nick here and -1 in the voice pack.
            zdo.Set("RavenWatch_NickH", h ? NicksH[n % NicksH.Length] : "");
            zdo.Set("RavenWatch_NickM", god ? NicksM[n % NicksM.Length] : "");
            zdo.Set("RavenWatch_Voice", Voice.Pack(h ? Voice.RandomCode() : -1, god ? Voice.RandomCode() : -1));
            int day = Memory.Day();
            zdo.Set(
                "RavenWatch_Gossip",
                "d,"
                + day
                + ",c,$enemy_draugr,2;b,"
                + Mathf.Max(0, day - 1)
                + ",Bonemass;h,42;m,17;k,1530");

            // Tracked only after the ZDO is filled, so a failed spawn never counts toward n.
            Made.Add(go);
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log(
                    "Test dummy "
                    + name
                    + " (id "
                    + id
                    + ") at "
                    + pos
                    + ", player component "
                    + (pl != null ? "off" : "missing"));
            }

            if (pals)
            {
                CrossTalk.Befriend(p, id, 5);
            }

            string crows = h && god ? " з Хугіном і Муніном" : h ? " з Хугіном" : " з Муніном";
            return name + " стоїть перед тобою" + crows + (pals ? ", ваші ворони — давні приятелі" : "")
                + ". Дай воронам кілька секунд сісти, тоді: raven cross pals (intro, greet, fire, boss). Прибрати: raven dummy remove.";
        }

        private static string Remove()
        {
            // Removing is raised around the loop so DummyKeep lets these destroys through.
            // Networked figures go through ZNetScene, the rest through Object.Destroy, and n
            // counts only entries still alive.
            int n = 0;
            Removing = true;
            foreach (GameObject go in Made)
            {
                if (go != null)
                {
                    ZNetView nv = go.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && ZNetScene.instance != null)
                    {
                        ZNetScene.instance.Destroy(go);
                    }
                    else
                    {
                        Object.Destroy(go);
                    }

                    n++;
                }
            }

            Made.Clear();
            Removing = false;
            return n > 0 ? "Манекенів прибрано: " + n + "." : "Манекенів нема.";
        }

        internal static bool Holds(GameObject g)
        {
            return g != null && Made.Contains(g);
        }

        internal static bool Is(Player p)
        {
            return p != null && Made.Count > 0 && Made.Contains(p.gameObject);
        }
    }

    // Манекени гра не знищує сама — лише Dummy.Remove.
    [HarmonyPatch(typeof(ZNetScene), "Destroy")]
    internal static class DummyKeep
    {
        /// <summary>
        /// Returning false skips the game's Destroy, so a tracked figure survives any destroy
        /// outside Remove while every other object goes through unchanged.
        /// </summary>
        private static bool Prefix(GameObject go)
        {
            return Dummy.Removing || !Dummy.Holds(go);
        }
    }
}
