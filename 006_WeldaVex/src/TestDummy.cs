using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Splatform;

namespace WeldaVex
{
    /// <summary>
    /// Test dummy - `raven dummy` puts a player figure in front of the
    /// admin, carrying ravens the way a player would. A figure is the
    /// game's own player prefab with a net id and name of its own:
    ///   raven dummy      - figure with Hugin and Munin
    ///   raven dummy h    - figure with Hugin only
    ///   raven dummy m    - figure with Munin only
    ///   raven dummy ... pals - the two start out as friends
    ///   raven dummy remove - takes the figures out again
    /// </summary>
    internal static class Dummy
    {
        private static readonly List<GameObject> Made = new List<GameObject>();
        private static readonly string[] Names =
            { "Сигурд", "Астрід", "Бйорн", "Фрейя", "Ульф", "Гельга" };
        private static readonly string[] NicksH =
            { "Сивопер|Сивопере|0", "Всезнайко|Всезнайку|0",
              "Богоклюй|Богоклюю|3", "Книжник|Книжнику|0" };
        private static readonly string[] NicksM =
            { "Кусака|Кусако|0", "Шибеник|Шибенику|0",
              "Тарганобій|Тарганобію|2", "Головоріз|Головорізе|0" };

        /// <summary>
        /// True while the dummies are being taken out, so that
        /// DummyKeep lets them be destroyed.
        /// </summary>
        internal static bool Removing;

        internal static string Cmd(Player p, string[] a)
        {
            if (p == null || ZNetScene.instance == null) return "Нема гравця.";
            // With no argument the mode is "both". Any word other than "m" or "h", including
            // "pals", also carries both ravens.
            string mode = a != null && a.Length > 1 ? a[1].ToLowerInvariant() : "both";
            if (mode == "remove") return Remove();
            bool pals = false;
            // "pals" counts at any position after the command word.
            for (int i = 1; a != null && i < a.Length; i++)
                if (a[i].ToLowerInvariant() == "pals") pals = true;
            bool wH = mode != "m";
            bool wM = mode != "h";

            // The player figure is a real one from the game.
            GameObject pre = ZNetScene.instance.GetPrefab("Player");
            if (pre == null) return "Не знайшов фігуру гравця в грі.";

            // They stand in front of the admin, side by side.
            Made.RemoveAll(g => g == null);
            int n = Made.Count;
            // Figures alternate right and left and step outward, using integer division. n=0
            // stands 1.6 to the right, n=1 stands 1.6 to the left, n=2 stands 3.2 to the right,
            // and n=3 stands 3.2 to the left.
            Vector3 side = p.transform.right * ((n % 2 == 0 ? 1.6f : -1.6f) * (1 + n / 2));
            Vector3 pos = p.transform.position + p.transform.forward * 4f + side;
            // When no ground is found, the figure keeps the admin's height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float gh, 1000))
                pos.y = gh;

            GameObject go = UnityEngine.Object.Instantiate(pre, pos,
                Quaternion.LookRotation(-p.transform.forward));
            Player fig = go.GetComponent<Player>();
            // The Player component is disabled so its updates never run on the figure.
            if (fig != null) fig.enabled = false;
            Rigidbody rb = go.GetComponent<Rigidbody>();
            // A kinematic body stays where it was placed and ignores physics forces.
            if (rb != null) { rb.isKinematic = true; rb.linearVelocity = Vector3.zero; }
            ZNetView view = go.GetComponent<ZNetView>();
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            // The raven keys below live on the ZDO, so a figure without one is discarded.
            if (z == null) { UnityEngine.Object.Destroy(go); return "Фігура не вийшла (нема мережевого об'єкта)."; }
            // Not a copy: a figure with its own net identity and name.
            long id = 777000000L + n + 1L;
            string name = Names[n % Names.Length];
            z.Set(ZDOVars.s_playerID, id);
            z.Set(ZDOVars.s_playerName, name);
            z.Set(ZDOVars.s_health, 100f);
            VisEquipment ve = go.GetComponent<VisEquipment>();
            if (ve != null) ve.SetModel(n % 2);

            // Mark the figure as carrying ravens.
            int mask = 1 | (wH ? 2 : 0) | (wM ? 4 : 0);
            z.Set("RavenWatch_Cross", mask);
            // This mask uses a different layout from the one above: 1 is Hugin and 2 is Munin.
            z.Set("RavenWatch_Shoulder", (wH ? 1 : 0) | (wM ? 2 : 0));
            z.Set("RavenWatch_ShoulderLv", 84);
            z.Set("RavenWatch_NickH", wH ? NicksH[n % NicksH.Length] : "");
            z.Set("RavenWatch_NickM", wM ? NicksM[n % NicksM.Length] : "");
            // -1 stands for a raven that is absent.
            z.Set("RavenWatch_Voice", Voice.Pack(wH ? Voice.RandomCode() : -1,
                wM ? Voice.RandomCode() : -1));
            int day = Memory.Day();
            z.Set("RavenWatch_Gossip", "d," + day + ",c,$enemy_draugr,2;"
                + "b," + Mathf.Max(0, day - 1) + ",Bonemass;h,42;m,17;k,1530");
            Made.Add(go);
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Test dummy " + name + " (id " + id + ") at " + pos
                    + ", player component " + (fig != null ? "off" : "missing"));
            // With pals, the two start out as friends.
            if (pals)
                CrossTalk.Befriend(p, id, 5);
            return name + " стоїть перед тобою"
                + (wH && wM ? " з Хугіном і Муніном" : (wH ? " з Хугіном" : " з Муніном"))
                + (pals ? ", ваші ворони — давні приятелі" : "")
                + ". Дай воронам кілька секунд сісти, тоді: raven cross pals"
                + " (intro, greet, fire, boss)."
                + " Прибрати: raven dummy remove.";
        }

        /// <summary>True if this figure is one of my dummies.</summary>
        internal static bool Holds(GameObject go)
        {
            return go != null && Made.Contains(go);
        }

        /// <summary>Is this one of my test dummies?</summary>
        internal static bool Is(Player p)
        {
            return p != null && Made.Count > 0 && Made.Contains(p.gameObject);
        }

        /// <summary>
        /// They go away properly - through the net scene where they
        /// have a valid net object.
        /// </summary>
        private static string Remove()
        {
            int k = 0;
            // The flag is held for the whole loop so that DummyKeep lets these Destroy calls
            // through.
            Removing = true;
            foreach (GameObject go in Made)
            {
                if (go == null) continue;
                ZNetView v = go.GetComponent<ZNetView>();
                if (v != null && v.IsValid() && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(go);
                else
                    UnityEngine.Object.Destroy(go);
                k++;
            }
            // The list is cleared after the loop, because removing items during the foreach would
            // throw.
            Made.Clear();
            Removing = false;
            return k > 0 ? "Манекенів прибрано: " + k + "." : "Манекенів нема.";
        }
    }

    /// <summary>
    /// Keeps the dummies from being destroyed by the net scene, except
    /// while they are being removed.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Destroy")]
    internal static class DummyKeep
    {
        private static bool Prefix(GameObject go)
        {
            // When the prefix returns false, Harmony skips the original Destroy, so a dummy is
            // kept unless Removing is set.
            return Dummy.Removing || !Dummy.Holds(go);
        }
    }
}
