/*
 * Defines a guard job for NPC workers, a hover-text patch for containers, and a set of "lost"
 * keepsake items. Guard decides who counts as a guard, builds a health and armour line, judges
 * whether a point lies within reach of a guard's post, and hands out errands: standing at the
 * post, short rounds near it, or walking the base when no post is set. The hover patch names the
 * servant who sorts a container and why items found no place. NpcKeepsake clones existing item
 * prefabs once in Build, after which Any picks one, sometimes the weapon tied to a biome.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex
{
    // === ВАРТОВИЙ: стоїть на посту (якщо взяв «Пост») і крутиться на місці; без посту — обходить базу.
    // Вартує вдень і вночі.
    internal sealed class Guard : Job
    {
        /// <summary>
        /// Counts candidate points that landed inside the base; once three have been tried, the
        /// search stops even if none passed the path check.
        /// </summary>
        private const int RoundAsks = 3;
        /// <summary>
        /// Allowed walking length is the straight distance times this factor plus 3 m, so a
        /// candidate 5 m away may take at most 12 m on foot.
        /// </summary>
        private const float RoundDetour = 1.8f;
        // Вартовий — найнятий на «guard» або боєць зі stance «defend» чи «hunt».
        internal static bool Hired(NpcActor a) { return a != null && a.Worker != null && a.Worker.JobId == "guard"; } // найнятий вартовим
        internal static bool OnWatch(NpcActor a) { Vector3 p; return Hired(a) && a.Worker.Post(out p); } // стоїть на посту
        /// <summary>
        /// Broader than Hired: also counts any NPC whose definition has the defend or hunt stance,
        /// even without the guard job.
        /// </summary>
        internal static bool Is(NpcActor a) { return a != null && ((a.Worker != null && a.Worker.JobId == "guard") || (a.Def != null && (a.Def.Fight == "defend" || a.Def.Fight == "hunt"))); }
        internal static string Line(NpcActor a)
        {
            // An empty string for non-guards or missing components lets callers append the result
            // unconditionally.
            if (!Is(a)) return "";
            var ch = a.GetComponent<Character>(); var zi = a.Zdo;
            if (ch == null || zi == null) return "";
            // Max health is clamped to 1 so the ratio below never divides by zero.
            float hp = ch.GetHealth(), mx = Mathf.Max(1f, ch.GetMaxHealth());
            // Below 35% is red, below 70% yellow, otherwise green; for example 30 of 100 gives 0.3
            // and so red.
            string hc = hp / mx < 0.35f ? "#e8705a" : hp / mx < 0.70f ? "#e3c060" : "#9fd27a";
            return "\n<size=85%><color=" + hc + ">" + Lang.T("Здоров'я") + " " + Mathf.CeilToInt(hp) + "/" + Mathf.RoundToInt(mx) + "</color>   <color=#a9c3dd>" + Lang.T("Броня") + " " + zi.GetInt(NpcActor.KArmor, 0) + "</color></size>";
        }
        /// <summary>
        /// Returns null when there is no opinion, true when the point is within 25 m of the post on
        /// the ground plane, and false when it is farther away while the guard is in its job layer;
        /// for example 30 m away during work gives false.
        /// </summary>
        internal static bool? Watch(NpcActor a, Vector3 at)
        {
            NpcWorker wk = a.Worker; Vector3 p;
            if (!NpcResident.Is(a) || wk == null || wk.JobId != "guard" || !wk.Post(out p)) return null;
            if (Utils.DistanceXZ(at, p) <= 25f) return true;
            if (NpcMind.LayerNow(a) != NpcMind.Layer.Job) return null;
            return false;
        }
        /// <summary>
        /// Sight range scaled by the guard knack applies only while working; any other state gives
        /// 0.
        /// </summary>
        internal static float LookOut(NpcActor a) { return a.Worker != null && a.Worker.JobId == "guard" && a.Mind != null && a.Mind.NowLayer == NpcMind.Layer.Job ? a.Mind.m_viewRange * NpcKnack.Of(a, "guard") : 0f; }

        /// <summary>
        /// AllDay keeps the job running day and night, and the job needs no chest.
        /// </summary>
        internal Guard() { Move = ""; Id = "guard"; Word = Lang.K("вартовий"); Icon = "n-guard"; Desc = Lang.K("Стоїть на посту (кнопка «Пост») і обходить довкола, без посту — межу бази; б’є лише ворогів біля посту чи в базі, мирних звірів не чіпає (лише для бійців). Вартує вдень і вночі."); AllDay = true; NeedsChest = false; HasChest = false; }

        internal override string Can(NpcActor a)
        {
            // A null result means allowed; refusal happens only when the stance is neither Defend
            // nor Hunt and the definition is not generated, so generated NPCs pass whatever their
            // stance.
            if (a.Mind == null || (a.Mind.Style != NpcMind.Fight.Defend && a.Mind.Style != NpcMind.Fight.Hunt))
                if (a.Def == null || !a.Def.Generated) return Lang.T("Він не боєць — вартувати не візьметься.");
            return null;
        }
        internal override NpcWorker.Errand Find(NpcWorker w)
        {
            Vector3 post;
            if (w.Post(out post))
            {
                // Half the time the guard simply stands at the post.
                if (UnityEngine.Random.value < 0.5f)
                {
                    // Integer Range excludes the upper bound, so the wait is 12 to 24 Use calls;
                    // the lambda captures the counter and the errand ends when it reaches zero.
                    int wait = UnityEngine.Random.Range(12, 25);
                    return new NpcWorker.Errand { At = post, Near = 1f, Word = Lang.K("стоїть на посту"), Use = (NpcWorker wk, NpcWorker.Errand e) => --wait <= 0 };
                }
                // If no candidate passes within ten tries, the round target stays at the post
                // itself.
                Vector3 at = post; int round = 0;
                for (int i = 0; i < 10 && round < RoundAsks; i++)
                {
                    // Normalised direction times 3 to 10 m puts the candidate in a ring around the
                    // post rather than on top of it.
                    Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 10f);
                    Vector3 cand = NpcKit.Floor(post + new Vector3(off.x, 0f, off.y));
                    if (!w.Base.Inside(cand)) continue;
                    round++; float direct = Utils.DistanceXZ(post, cand);
                    // Candidates whose walking route exceeds the detour budget are skipped and the
                    // next one is tried.
                    if (NpcKit.OnFoot(post, cand, direct * RoundDetour + 3f) > direct * RoundDetour + 3f) continue;
                    at = cand; break;
                }
                int stop = UnityEngine.Random.Range(4, 9);
                return new NpcWorker.Errand { At = at, Near = 1.2f, Word = Lang.K("обходить пост"), Use = (NpcWorker wk, NpcWorker.Errand e) => --stop <= 0 };
            }
            bool patrol = NpcWorker.Patrols(w.Actor);
            // Patrolling guards pick any spot in the base; others walk to the edge.
            Vector3 to = patrol ? w.Base.Spot() : w.Base.EdgeSpot();
            int look = UnityEngine.Random.Range(4, 9);
            return new NpcWorker.Errand { At = to, Near = 1.5f, Word = patrol ? Lang.K("обходить базу") : Lang.K("обходить межу"), Use = (NpcWorker wk, NpcWorker.Errand e) => --look <= 0 };
        }
    }

    // === ПІДКАЗКА СКРИНІ: показує, хто з прислуги розбирає цю скриню і чому не знайшлося місця для речей.
    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class NpcInboxHoverPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            // Nothing to add when no NPCs are live or the game produced no hover text.
            if (NpcActor.Live.Count == 0 || string.IsNullOrEmpty(__result)) return;
            ZDOID me = NpcKit.IdOf(__instance);
            if (me.IsNone()) return;
            foreach (var a in NpcActor.Live)
            {
                // Matches only servants whose stored inbox reference is this container.
                if (a == null || a.Worker == null || a.Worker.JobId != "servant" || NpcLocker.Ref(a.Zdo, NpcWorker.KInbox) != me) continue;
                string why = NpcWorker.Nowhere(a);
                __result += "\n<color=#e0b860>" + Lang.F("Розбір: {0}", a.Name) + "</color>" + (why.Length > 0 ? "\n<size=80%><color=#e8705a>" + Lang.F("Не знайшов місця: {0}", why) + "</color></size>" : "");
                // Stops after the first match, so only one servant is listed even if several share
                // the container.
                break;
            }
        }
    }

    // === ЗАГУБЛЕНІ РЕЧІ: намисто, оберіг, перлина і зброя, що залежить від біома.
    internal static class NpcKeepsake
    {
        internal const string NecklacePrefab = "RavenWatch_LostNecklace", CharmPrefab = "RavenWatch_LostCharm", PearlPrefab = "RavenWatch_LostPearl";
        internal static GameObject Necklace, Charm, Pearl;
        /// <summary>
        /// Yields only items that were actually built, skipping nulls.
        /// </summary>
        internal static IEnumerable<GameObject> All() { if (Necklace != null) yield return Necklace; if (Charm != null) yield return Charm; if (Pearl != null) yield return Pearl; foreach (var w in Weapons.Values) if (w != null) yield return w; }

        /// <summary>
        /// Each item is built once; later calls skip those already present. Weapons are keyed by
        /// source prefab name, so a prefab shared by two biomes is cloned a single time.
        /// </summary>
        internal static void Build(Func<string, GameObject> find, Func<GameObject, string, GameObject> clone)
        {
            if (Necklace == null) Necklace = Make(clone(find("SilverNecklace"), NecklacePrefab), "rw_item_lost_necklace", "Загублене намисто", "Чиєсь срібне намисто — тонка робота, потерта від того, що його довго носили. Хтось за ним дуже сумує. Ім'я власника — у підказці до речі.");
            if (Charm == null) Charm = Make(clone(find("Amber"), CharmPrefab), "rw_item_lost_charm", "Загублений оберіг", "Бурштиновий оберіг на шкіряному шнурку. Усередині застигла комашка — кажуть, на щастя. Ім'я власника — у підказці до речі.");
            if (Pearl == null) Pearl = Make(clone(find("AmberPearl"), PearlPrefab), "rw_item_lost_pearl", "Загублена перлина", "Перлина з дірочкою для нитки: колись її носили на шиї. Для когось вона дорожча за все золото. Ім'я власника — у підказці до речі.");
            // Items whose source name starts with Axe get axe text; all others get knife text.
            foreach (var kv in WeaponOf) { if (Weapons.ContainsKey(kv.Value)) continue; bool axe = kv.Value.StartsWith("Axe"); GameObject w = Make(clone(find(kv.Value), "RavenWatch_Lost" + kv.Value), "rw_item_lost_" + kv.Value.ToLowerInvariant(), axe ? "Загублена сокира" : "Загублений ніж", axe ? "Чиясь сокира — руків'я витерте до блиску чужою долонею. Рубати нею можна, але власник її шукає. Ім'я власника — у підказці до речі." : "Чийсь ніж — на руків'ї зарубки, ніби хтось рахував дні. Різати ним можна, але власник його шукає. Ім'я власника — у підказці до речі.", true); if (w != null) Weapons[kv.Value] = w; }
        }
        private static GameObject Make(GameObject go, string key, string name, string desc, bool weapon = false)
        {
            // A failed lookup or clone yields null, which Build leaves unstored.
            if (go == null) return null;
            ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_name = Lang.Word(key, name); s.m_description = Lang.Word(key + "_desc", desc);
            // Weapons keep their own item type and weight; trinkets become light misc items.
            if (!weapon) s.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            // Every keepsake stacks singly, is worthless to sell and may pass through portals.
            s.m_maxStackSize = 1; s.m_value = 0; if (!weapon) s.m_weight = 0.1f; s.m_teleportable = true; s.m_questItem = false;
            return go;
        }
        internal static GameObject Any(Heightmap.Biome land)
        {
            // With even odds the biome's weapon is tried first, for example AxeBronze in the
            // Swamp; a miss or an unbuilt weapon falls through to the trinkets.
            if (UnityEngine.Random.value < 0.5f) foreach (var kv in WeaponOf) if (kv.Key == land && Weapons.TryGetValue(kv.Value, out GameObject one) && one != null) return one;
            List<GameObject> pool = new List<GameObject>();
            foreach (GameObject g in new[] { Necklace, Charm, Pearl }) if (g != null) pool.Add(g);
            // Null only when no trinket was built.
            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        }

        /// <summary>
        /// Searched linearly, so the first pair matching a biome wins.
        /// </summary>
        private static readonly KeyValuePair<Heightmap.Biome, string>[] WeaponOf =
        {
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Meadows, "AxeFlint"), new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.BlackForest, "KnifeCopper"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Swamp, "AxeBronze"), new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Mountain, "KnifeSilver"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Plains, "KnifeBlackMetal"), new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Mistlands, "KnifeSkollAndHati"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.AshLands, "KnifeSkollAndHati"),
        };
        private static readonly Dictionary<string, GameObject> Weapons = new Dictionary<string, GameObject>();
    }
}
