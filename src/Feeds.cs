/*
 * Turns a placed piece into a shared feeder chest for two kinds of ravens, and lets raven code
 * find nearby feeders, take food from them, throw out inedible items and put found items on a
 * separate shelf. Make adds a public Container that borrows the stock wood chest's background and
 * sounds, plus a FeederView that adds itself to a static list when its network view is valid. Near
 * filters that list by reach and sorts it, and Take, TossJunk and PutFind walk that order and stop
 * at the first feeder that gives a result. FillOf decides both what counts as food and how much it
 * fills. The shelf inventory is mirrored to and from a base64 string in the object's network data,
 * and ownership is claimed before any write.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // Годівниці для воронів.
    // Хугін їсть усе, крім м'яса, Мунін — м'ясо.
    internal static class Feeder
    {
        /// <summary>
        /// Width and Height are read only inside Make, so changing them affects only feeders built
        /// afterwards.
        /// </summary>
        internal static int Width = 4;
        internal static int Height = 2;

        internal static void Make(Perches.Def d, GameObject root, ZNetScene scene)
        {
            Container c = root.AddComponent<Container>();
            c.m_name = Lang.W(d.Name);
            c.m_width = Width;
            c.m_height = Height;
            c.m_privacy = Container.PrivacySetting.Public;
            c.m_checkGuardStone = true;
            // If the wood chest prefab or its Container is not found, the feeder keeps the
            // Container's default background and effects.
            GameObject box = scene.GetPrefab("piece_chest_wood");
            Container stock = (box != null) ? box.GetComponent<Container>() : null;
            if (stock != null)
            {
                c.m_bkg = stock.m_bkg;
                c.m_openEffects = stock.m_openEffects;
                c.m_closeEffects = stock.m_closeEffects;
            }
            FeederView v = root.AddComponent<FeederView>();
            v.Feed = d.Feed;
        }

        /// <summary>
        /// One shared list is reused on every call, so each Near call overwrites the list the
        /// previous call returned; callers must finish iterating before calling Near again.
        /// </summary>
        private static readonly List<FeederView> _near = new List<FeederView>(4);

        internal static List<FeederView> Near(Vector3 at)
        {
            _near.Clear();
            // Squared distances are compared, so no square roots are needed: with a reach of 5, r
            // is 25, a feeder 4 away (16) is kept and one 6 away (36) is skipped.
            float r = Home.FeederReach * Home.FeederReach;
            foreach (FeederView f in FeederView.All)
            {
                if (f == null || f.Box == null) continue;
                if ((f.transform.position - at).sqrMagnitude > r) continue;
                _near.Add(f);
            }
            // спершу годівниця з більшим Feed, далі — найближча
            _near.Sort(delegate(FeederView a, FeederView b)
            {
                // Sorts higher Feed first and ties by distance, so a Feed 2 feeder 10 away comes
                // before a Feed 1 feeder 1 away.
                if (a.Feed != b.Feed) return b.Feed.CompareTo(a.Feed);
                float da = (a.transform.position - at).sqrMagnitude;
                float db = (b.transform.position - at).sqrMagnitude;
                return da.CompareTo(db);
            });
            return _near;
        }

        // Інвентар годівниці, якщо її можна взяти у власність; зайняту чужу не чіпаємо.
        private static Inventory Held(FeederView f)
        {
            ZNetView nv = f.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return null;
            // A feeder we don't own is skipped while its chest is open; otherwise we take
            // ownership so the caller can remove items straight away.
            if (!nv.IsOwner())
            {
                if (f.Box.IsInUse()) return null;
                nv.ClaimOwnership();
            }
            return f.Box.GetInventory();
        }

        /// <summary>
        /// Matching is by ordinal, case-sensitive substring, so any prefab name containing one of
        /// these words counts as meat.
        /// </summary>
        private static readonly string[] MeatWords = { "Meat", "NeckTail", "Sausage", "Jerky" };
        private static readonly string[] PlantStarts = { "Fish", "Mushroom" };

        // Сирі продукти з явно заданим класом для Satiety.FillOfClass.
        private static readonly Dictionary<string, int> RawClass = new Dictionary<string, int>
        {
            { "Raspberry", 1 }, { "Honey", 1 },
            { "Blueberries", 2 }, { "Carrot", 2 },
            { "Turnip", 3 },
            { "Cloudberry", 4 }, { "Onion", 4 }, { "RoyalJelly", 4 },
            { "Vineberry", 5 }, { "Fiddleheadfern", 5 }
        };

        // межі та дільник ситості для готових страв
        internal static float DishMin = 12f, DishMax = 45f, DishPer = 6f;

        private static bool Meaty(string name)
        {
            foreach (string w in MeatWords) if (name.IndexOf(w, System.StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        // Ситість предмета для ворона: Мунін їсть лише м'ясо, Хугін — лише решту; 0 — не їжа.
        internal static float FillOf(bool munin, ItemDrop.ItemData it)
        {
            if (it == null || it.m_dropPrefab == null) return 0f;
            string pn = it.m_dropPrefab.name;
            // These exclusions run before the meat split, so such items are never food for either
            // raven; a "Fishing…" name therefore never reaches the "Fish" prefix check below.
            if (pn.StartsWith("Fishing", System.StringComparison.Ordinal)) return 0f;
            if (pn.IndexOf("Entrails", System.StringComparison.Ordinal) >= 0) return 0f;
            if (pn.IndexOf("Bone", System.StringComparison.Ordinal) >= 0) return 0f;
            bool mawed = Meaty(pn);
            // Munin accepts only meaty names and Hugin only non-meaty ones, so any item feeds at
            // most one raven.
            if (mawed != munin) return 0f;
            ItemDrop.ItemData.SharedData any = it.m_shared;
            float food = any.m_food + any.m_foodStamina + any.m_foodEitr;
            if (any.m_itemType == ItemDrop.ItemData.ItemType.Consumable && food > 0f)
            {
                // Dishes fill 10 plus their summed food stats divided by DishPer, clamped to
                // DishMin..DishMax: a sum of 60 gives 20, a sum of 6 gives 11 and is raised to 12,
                // and a sum of 300 gives 60 and is capped at 45.
                return Mathf.Clamp(10f + food / DishPer, DishMin, DishMax);
            }
            int cls;
            // The raw-class table is consulted only when the consumable branch above did not
            // return.
            if (RawClass.TryGetValue(pn, out cls)) return Satiety.FillOfClass(cls);
            // сире м'ясо — клас за іменем
            if (mawed) return Satiety.FillOfClass(Satiety.ClassOf(pn, 0, 0));
            // Non-meat items qualify as raw food only by a Fish or Mushroom prefix; the class is
            // still worked out from the name.
            foreach (string st in PlantStarts)
                if (pn.StartsWith(st, System.StringComparison.Ordinal))
                    return Satiety.FillOfClass(Satiety.ClassOf(pn, 0, 0));
            return 0f;   // усе інше — не їжа
        }

        // Обід: найкраща їжа з першої годівниці поруч, де вона є; улюблена має перевагу.
        internal sealed class Meal
        {
            internal string Prefab;
            internal float Fill;
            internal bool Fav;
            internal FeederView From;
        }

        /// <summary>
        /// Walks feeders in Near order and eats from the first one holding anything acceptable,
        /// even if a later feeder has better food.
        /// </summary>
        internal static Meal Take(Vector3 at, bool munin, ItemDrop.ItemData raven)
        {
            foreach (FeederView f in Near(at))
            {
                Inventory inv = Held(f);
                if (inv == null) continue;
                ItemDrop.ItemData best = null;
                float bestF = 0f;
                bool bestFav = false;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    float fill = FillOf(munin, it);
                    if (fill <= 0f) continue;
                    if (Quirks.Dislikes(raven, it.m_dropPrefab.name)) continue;   // не любить — лишає на годівниці
                    bool fav = Satiety.IsFav(raven, it.m_dropPrefab.name);
                    // A favourite always beats a non-favourite whatever its fill; among items of
                    // the same favourite status the higher fill wins, and ties keep the earlier
                    // item.
                    if (bestFav && !fav) continue;            // уже тримаємо улюблену
                    if (fav && !bestFav) { best = it; bestF = fill; bestFav = true; continue; }
                    if (fill > bestF) { best = it; bestF = fill; }
                }
                if (best == null) continue;
                string pn = best.m_dropPrefab.name;
                // Only one unit of the stack is eaten.
                inv.RemoveItem(best, 1);
                // Fill is scaled by the favourite multiplier and the feeder's Feed, so a
                // non-favourite worth 20 at a Feed 1.5 feeder gives 30.
                return new Meal { Prefab = pn, Fill = bestF * (bestFav ? Satiety.FavFillMul : 1f) * f.Feed,
                                  Fav = bestFav, From = f };
            }
            return null;
        }

        // Неїстівне з годівниці ворон час від часу викидає поруч;
        // повертає годівницю і назву предмета.
        internal static FeederView TossJunk(Vector3 at, out string what)
        {
            what = null;
            foreach (FeederView f in Near(at))
            {
                // TossAt starts at 0, so each feeder's first check passes; after that it is
                // checked at most once per TossMin..TossMax seconds.
                if (Time.time < f.TossAt) continue;
                if (f.Box.IsInUse()) continue;
                ZNetView nv = f.GetComponent<ZNetView>();
                // Unlike Take, this never claims ownership; it only acts on feeders this client
                // already owns.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                Inventory inv = f.Box.GetInventory();
                ItemDrop.ItemData junk = null;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (it.m_dropPrefab == null) continue;
                    // Junk means an item neither raven could eat; the first one in inventory order
                    // is chosen.
                    if (FillOf(false, it) > 0f || FillOf(true, it) > 0f) continue;
                    junk = it;
                    break;
                }
                // The timer is reset whether or not junk was found, so an empty or all-food feeder
                // is not rescanned every call.
                f.TossAt = Time.time + Random.Range(TossMin, TossMax);
                if (junk == null) continue;
                what = Localization.instance != null ? Lang.Game(junk.m_shared.m_name) : junk.m_shared.m_name;
                // Removal is deferred to a coroutine; the feeder and name are returned now even
                // though the drop happens TossDelay seconds later.
                if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(TossLater(f, junk));
                return f;
            }
            return null;
        }

        internal static float TossMin = 40f, TossMax = 90f, TossOut = 0.9f, TossDelay = 2.5f;

        private static System.Collections.IEnumerator TossLater(FeederView f, ItemDrop.ItemData junk)
        {
            yield return new WaitForSeconds(TossDelay);
            // Everything is checked again after the wait, because the chest may have been opened,
            // destroyed, handed to another owner or emptied in the meantime.
            if (f == null || f.Box == null || f.Box.IsInUse()) yield break;
            ZNetView nv = f.GetComponent<ZNetView>();
            Inventory inv = f.Box.GetInventory();
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || inv == null || !inv.ContainsItem(junk)) yield break;
            // The whole stack is thrown out, not a single unit.
            int n = junk.m_stack;
            // убік від годівниці
            Vector3 side = f.transform.right * (Random.value < 0.5f ? -1f : 1f)
                         + f.transform.forward * Random.Range(-0.5f, 0.5f);
            // The drop lands TossOut along a randomly chosen left or right direction, tilted a
            // little forward or back, and 0.6 above the feeder's origin.
            Vector3 to = f.transform.position + side.normalized * TossOut + Vector3.up * 0.6f;
            if (inv.RemoveItem(junk, n))
                ItemDrop.DropItem(junk, n, to, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        }

        // Покласти знахідку «префаб:кількість» на полицю першої годівниці поруч,
        // що її прийме; повертає spec або null.
        internal static string PutFind(Vector3 at, string spec)
        {
            string[] bits = spec.Split(':');
            int count = 1;
            // A failed parse sets count to 0, and Max(1, …) below turns 0 or a negative into 1, so
            // "X:abc", "X:0" and "X" all place one item.
            if (bits.Length > 1) int.TryParse(bits[1], out count);
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(bits[0]) : null;
            ItemDrop idp = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (idp == null) return null;
            foreach (FeederView f in Near(at))
            {
                if (f.Box.IsInUse()) continue;
                // A fresh clone is made for each feeder tried, so a rejected attempt leaves
                // nothing shared with the next.
                ItemDrop.ItemData it = idp.m_itemData.Clone();
                it.m_dropPrefab = prefab;
                it.m_stack = Mathf.Max(1, count);
                if (f.PutOnShelf(it, spec)) return spec;
            }
            return null;
        }
    }

    // Компонент на кожній годівниці: полиця знахідок зберігається в ZDO.
    internal class FeederView : MonoBehaviour
    {
        internal const string FindsKey = "RavenWatch_finds";
        /// <summary>
        /// Only feeders whose network view was valid in Awake are listed; OnDestroy removes them.
        /// </summary>
        internal static readonly List<FeederView> All = new List<FeederView>();

        internal const string LastKey = "RavenWatch_lastFind";   // остання покладена знахідка

        internal Container Box;
        internal Inventory Finds;
        internal static int FindsWidth = 4;
        public float Feed = 1f;
        private string _findsRaw = "";
        private bool _loading;
        private float _syncAt;
        private ZNetView _nv;

        internal static bool IsFinds(Inventory inv)
        {
            foreach (FeederView f in All)
                if (f != null && object.ReferenceEquals(f.Finds, inv)) return true;
            return false;
        }

        internal string LastFind
        {
            get
            {
                return (_nv != null && _nv.IsValid()) ? _nv.GetZDO().GetString(LastKey, "") : "";
            }
        }

        // Взяти годівницю у власність для запису знахідок; зайняту іншим гравцем
        // не беремо, якщо її не показує FeederUi.
        internal bool ClaimFinds()
        {
            if (_nv == null || !_nv.IsValid()) return false;
            if (_nv.IsOwner()) return true;
            // A chest in use elsewhere is claimed only while FeederUi is showing this feeder.
            if (Box.IsInUse() && !FeederUi.Showing(this)) return false;
            _nv.ClaimOwnership();
            return true;
        }

        private void Awake()
        {
            Box = GetComponent<Container>();
            _nv = GetComponent<ZNetView>();
            Finds = new Inventory(Lang.T("Знахідки"), null, FindsWidth, 1);
            // Every shelf change calls SaveFinds, which writes to network data unless a load is in
            // progress.
            Finds.m_onChanged += SaveFinds;
            // точки eat_0, eat_1, … для птахів
            List<Transform> spots = new List<Transform>();
            // Spot children are read as eat_0, eat_1, … up to the first missing index, so eat_0,
            // eat_1 and eat_3 give two spots.
            for (int i = 0; ; i++)
            {
                Transform s = transform.Find("eat_" + i);
                if (s == null) break;
                spots.Add(s);
            }
            _spots = spots.ToArray();
            // Each entry holds the time its matching spot becomes free again.
            _taken = new float[_spots.Length];

            ZNetView nv = GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            All.Add(this);
            _syncAt = 0f;
            // _syncAt is reset to 0 so this first Sync loads the shelf straight away.
            Sync(false);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        internal bool PutOnShelf(ItemDrop.ItemData it, string spec)
        {
            // Forcing a sync first makes the new item land on the latest networked shelf; AddItem
            // then saves through m_onChanged.
            Sync(true);
            if (!ClaimFinds() || !Finds.AddItem(it)) return false;
            _nv.GetZDO().Set(LastKey, spec);
            return true;
        }

        internal UnityEngine.Transform Spot(int i)
        {
            return (i >= 0 && i < _spots.Length) ? _spots[i] : null;
        }

        internal int Spots { get { return _spots.Length; } }

        /// <summary>
        /// Returns the first free spot and reserves it for the given seconds, or -1 when there are
        /// no spots or all are taken.
        /// </summary>
        internal int TakeSpot(float seconds)
        {
            for (int i = 0; i < _spots.Length; i++)
            {
                if (Time.time < _taken[i]) continue;
                _taken[i] = Time.time + seconds;
                return i;
            }
            return -1;
        }
        private Transform[] _spots = new Transform[0];
        private float[] _taken = new float[0];

        internal float TossAt;

        internal void Sync(bool now = false)
        {
            if (_nv == null || !_nv.IsValid()) return;
            // Without now, reads are limited to one per second.
            if (!now && Time.time < _syncAt) return;
            _syncAt = Time.time + 1f;
            string raw = _nv.GetZDO().GetString(FindsKey, "");
            if (raw == _findsRaw) return;
            // The raw string is stored before loading, so a string that fails to load is not tried
            // again until it changes.
            _findsRaw = raw;
            // _loading stops SaveFinds from writing back the contents that are being loaded.
            _loading = true;
            try
            {
                if (raw.Length > 0) Finds.Load(new ZPackage(raw));
                else Finds.RemoveAll();
            }
            catch (System.Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Feeder finds: " + ex.Message);
            }
            finally
            {
                _loading = false;
            }
        }

        private void SaveFinds()
        {
            if (_loading || _nv == null || !_nv.IsValid() || !ClaimFinds()) return;
            ZPackage pkg = new ZPackage();
            Finds.Save(pkg);
            // Caching the written string stops the next Sync from reloading our own save.
            _findsRaw = pkg.GetBase64();
            _nv.GetZDO().Set(FindsKey, _findsRaw);
        }
    }

}
