using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // A pouch worn by a raven holds one stack of its food, at most Max items,
    // stored on the raven item as "prefab:count". While the raven is hungry it eats
    // from the pouch. The pouch opens as a one-slot container in the inventory screen.
    internal static class RavenPouch
    {
        internal const int Max = 5;
        // One pouch kind holds Max for any raven; the book and the ring ask it by raven or by pouch.
        internal static int Cap(ItemDrop.ItemData raven) { return Max; }
        internal static int CapOf(string key) { return Max; }
        internal const string Key = "RavenWatch_pouch";
        internal static float SayChance = 0.5f;
        internal static float CheckSeconds = 3f;

        private static readonly FieldInfo InvF = AccessTools.Field(typeof(Container), "m_inventory");
        private static readonly FieldInfo ViewF = AccessTools.Field(typeof(Container), "m_nview");
        // The container the open pouch is shown through.
        internal static Container Box { get { return _box; } }
        private static readonly FieldInfo CurrentF = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly MethodInfo CloseM = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        internal static readonly MethodInfo AddAtM = AccessTools.Method(typeof(Inventory), "AddItem",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });

        private static Container _box;
        private static Inventory _inv;
        private static bool _munin;
        private static ItemDrop.ItemData _raven;           // whose pouch it is
        internal static bool Loading;

        internal static bool Is(Inventory inv)
        {
            return inv != null && inv == _inv;
        }

        // -------- save ----------------------------------------------------
        // The prefab and count live in the item's custom data.

        private static string Read(ItemDrop.ItemData item)
        {
            string v;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(Key, out v) ? v : "";
        }

        private static void Write(ItemDrop.ItemData item, string v)
        {
            if (item == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(v)) item.m_customData.Remove(Key);
            else item.m_customData[Key] = v;
        }

        // Empties what an item holds and gives the contents back to the player, or
        // drops them at the player's feet.
        internal static void SpillItem(Player p, ItemDrop.ItemData pouch)
        {
            string code = Read(pouch);
            Write(pouch, null);
            GiveBack(p, code);
        }

        internal static string InRaven(ItemDrop.ItemData raven)
        {
            return Read(raven);
        }

        internal static void SetInRaven(ItemDrop.ItemData raven, string v)
        {
            Write(raven, v);
        }

        private static bool Parse(string v, out string prefab, out int n)
        {
            prefab = null;
            n = 0;
            if (string.IsNullOrEmpty(v)) return false;
            // The last colon splits, so a prefab name containing colons still parses.
            int i = v.LastIndexOf(':');
            if (i <= 0 || !int.TryParse(v.Substring(i + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out n) || n <= 0) return false;
            prefab = v.Substring(0, i);
            // A stored count above Max is cut to Max on read.
            n = Mathf.Min(n, Max);
            return true;
        }

        private static string Code(string prefab, int n)
        {
            // An empty prefab or a count of zero or less is stored as empty, which Write turns
            // into removing the key.
            return n <= 0 || string.IsNullOrEmpty(prefab) ? "" : prefab + ":" + n.ToString(CultureInfo.InvariantCulture);
        }

        private static ItemDrop.ItemData Make(string prefab, int n)
        {
            GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
            if (d == null) return null;
            // A clone, so the prefab's own item data is never changed by the stack or level set
            // here.
            ItemDrop.ItemData it = d.m_itemData.Clone();
            it.m_dropPrefab = p;
            it.m_stack = n;
            it.m_worldLevel = (byte)Game.m_worldLevel;
            return it;
        }

        // For the description on either side: the bag's own (1,1) slot while it is open,
        // the custom data otherwise. The localized name, not the internal "$item_..." —
        // like the rest of the hover.
        internal static string Describe(ItemDrop.ItemData raven)
        {
            string prefab;
            int n;
            // While this raven's pouch is open, the live slot is current and the custom data may
            // lag behind.
            if (_inv != null && raven == _raven)
            {
                ItemDrop.ItemData it = _inv.GetItemAt(0, 0);
                return it == null ? "" : Name(it.m_shared.m_name) + " ×" + it.m_stack;
            }
            if (!Parse(Read(raven), out prefab, out n)) return "";
            GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
            return (d != null ? Name(d.m_itemData.m_shared.m_name) : prefab) + " ×" + n;
        }

        private static string Name(string key)
        {
            return Localization.instance == null ? key : Localization.instance.Localize(key);
        }

        // -------- use ---------------------------------------------------

        // Whether the raven wears a pouch.
        internal static bool Worn(ItemDrop.ItemData raven)
        {
            return raven != null && RavenGear.IsPouch(Outfits.Worn(raven, 2));
        }

        // Opens the pouch; returns the reason when it may not be opened, null otherwise.
        internal static string Open(Player p, bool munin)
        {
            ItemDrop.ItemData raven = Trust.Worn(munin);
            if (p == null || InventoryGui.instance == null) return null;
            if (raven == null) return Plugin.RavenName(munin) + " зараз не на тобі.";
            if (!Worn(raven)) return "На " + (munin ? "Муніні" : "Хугіні") + " нема торби.";
            if (Trust.Stranger(raven, p)) return Plugin.RavenName(munin) + " не твій: у його торбу не лізь.";
            ZNetView nv = p.GetComponent<ZNetView>();
            if (nv == null || InvF == null || ViewF == null) return "Торбу зараз не відкрити.";

            // The container is reused while it stays under this player; otherwise it is rebuilt
            // under the current one.
            if (_box == null || _box.transform.parent != p.transform)
            {
                if (_box != null) UnityEngine.Object.Destroy(_box.gameObject);
                GameObject go = new GameObject("RavenWatch_Pouch");
                // Kept inactive so the added Container does not run its own scene logic.
                go.SetActive(false);
                go.transform.SetParent(p.transform, false);
                _box = go.AddComponent<Container>();
            }
            _box.m_name = "Торба " + (munin ? "Муніна" : "Хугіна");
            // One slot.
            _box.m_width = 1;
            _box.m_height = 1;
            // A fresh inventory each open, so no handler or item carries over from an earlier
            // raven.
            _inv = new Inventory(_box.m_name, null, 1, 1);
            _munin = munin;
            _raven = raven;
            string pf;
            int pn;
            if (Parse(Read(raven), out pf, out pn))
            {
                ItemDrop.ItemData it = Make(pf, pn);
                // Loading makes the add patches and Save let the stored stack in unchecked and
                // unsaved.
                Loading = true;
                try { if (it != null) _inv.AddItem(it, new Vector2i(0, 0)); }
                finally { Loading = false; }
            }
            // Subscribed after loading, so filling the slot does not write back what was just
            // read.
            _inv.m_onChanged += Save;
            InvF.SetValue(_box, _inv);
            // The player's net view stands in for the container's, which has none of its own.
            ViewF.SetValue(_box, nv);
            if (RavenBook.IsOpen) RavenBook.Close();
            InventoryGui.instance.Show(_box);
            return null;
        }

        internal static bool IsOpen
        {
            get
            {
                InventoryGui gui = InventoryGui.instance;
                return _box != null && gui != null && CurrentF != null &&
                       InventoryGui.IsVisible() && (Container)CurrentF.GetValue(gui) == _box;
            }
        }

        // Whatever is in the bag is kept on the raven item.
        private static void Save()
        {
            if (Loading || _inv == null || _raven == null) return;
            ItemDrop.ItemData it = _inv.GetItemAt(0, 0);
            // An empty slot or an item without a drop prefab clears the stored code.
            Write(_raven, it != null && it.m_dropPrefab != null
                ? Code(it.m_dropPrefab.name, it.m_stack) : "");
        }

        // Saves and closes the pouch if it is this raven's.
        internal static void CloseFor(bool munin)
        {
            if (_inv != null && _munin == munin)
            {
                Save();
                Shut();
                _inv = null;
                _raven = null;
            }
        }

        // Forgets the pouch once it is no longer shown, and closes it when its raven
        // or the pouch is no longer worn.
        internal static void Guard()
        {
            if (_inv == null) return;
            // The inventory screen was closed elsewhere; the contents were already saved on every
            // change.
            if (!IsOpen)
            {
                _inv = null;
                _raven = null;
                return;
            }
            // Taking the raven off or changing its pouch closes the open view so it cannot edit an
            // item no longer worn.
            if (Trust.Worn(_munin) != _raven || !Worn(_raven)) CloseFor(_munin);
        }

        private static void Shut()
        {
            InventoryGui gui = InventoryGui.instance;
            if (IsOpen && CloseM != null) CloseM.Invoke(gui, null);
        }

        // The pouch in this slot came off: whatever was inside goes to the owner.
        internal static void Spill(Player p, ItemDrop.ItemData raven, int slot)
        {
            // Slot 2 is the pouch slot; anything else taken off holds nothing.
            if (raven != null && slot == 2 && RavenGear.IsPouch(Outfits.Worn(raven, slot)))
            {
                bool m;
                // Closing first saves the live slot, so the spill below returns the current
                // contents.
                if (RavenItem.IsRaven(raven, out m)) CloseFor(m);
                string code = Read(raven);
                // Cleared before giving back, so the contents cannot be both returned and still
                // stored.
                Write(raven, null);
                GiveBack(p, code);
            }
        }

        private static void GiveBack(Player p, string v)
        {
            string prefab;
            int n;
            if (!Parse(v, out prefab, out n) || p == null) return;
            ItemDrop.ItemData it = Make(prefab, n);
            if (it == null) return;
            // If the inventory is full the stack is dropped in front of the player at chest
            // height, never lost.
            if (p.GetInventory().CanAddItem(it)) p.GetInventory().AddItem(it);
            else ItemDrop.DropItem(it, n, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
        }

        // -------- the pouch accepts food ------------------------------------

        // The food entry for this item among what the pouch's raven can eat now.
        private static Trust.Food FoodOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || _raven == null) return null;
            string p = item.m_dropPrefab.name;
            foreach (Trust.Food f in Trust.EdibleFoods(_munin, _raven))
                if (f.Prefab == p) return f;
            return null;
        }

        // Anything else is refused with a line, at most once a second.
        private static float _toldAt = -10f;

        internal static bool Accepts(ItemDrop.ItemData item)
        {
            if (FoodOf(item) != null) return true;
            // Over one second since the last line, so repeated drag checks do not spam the screen.
            if (Time.unscaledTime - _toldAt > 1f && Player.m_localPlayer != null)
            {
                _toldAt = Time.unscaledTime;
                // Food this raven eats at some level gets the level rule; anything else gets the
                // plain refusal.
                string msg = item != null && item.m_dropPrefab != null
                    && Trust.Foods(_munin).Exists(f => f.Prefab == item.m_dropPrefab.name)
                    ? Plugin.RavenName(_munin) + " поки такого не їсть (" + Trust.FoodRuleText(Trust.Level(_raven)) + ")."
                    : "У торбу — лише їжа для " + (_munin ? "Муніна" : "Хугіна") + ".";
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
            }
            return false;
        }

        // How much of this one stack the pouch would take.
        internal static int Room(ItemDrop.ItemData item)
        {
            if (_inv == null || !Accepts(item)) return 0;
            ItemDrop.ItemData it = _inv.GetItemAt(0, 0);
            if (it == null) return Max;
            // Only one kind fits; a different kind takes nothing.
            if (it.m_shared.m_name != item.m_shared.m_name) return 0;
            return Mathf.Max(0, Max - it.m_stack);
        }

        // Refreshes the views of this inventory.
        internal static void Redraw(Inventory inv)
        {
            InvRedraw.Changed(inv);
        }

        // -------- feeding ------------------------------------------------

        // While the raven is hungry it eats one item from the pouch, checked every
        // CheckSeconds, and waits AfterMealSeconds after a meal.
        private static readonly float[] Next = new float[2];
        internal static float AfterMealSeconds = 20f;

        internal static void Tick(Player p, bool munin, ItemDrop.ItemData raven)
        {
            // Munin and Hugin keep separate timers.
            int s = munin ? 1 : 0;
            if (Time.time < Next[s]) return;
            // The next check is set before any early return, so a failed check still waits
            // CheckSeconds.
            Next[s] = Time.time + CheckSeconds;
            // Eats only at satiety 40 or below.
            if (!Worn(raven) || Satiety.Value(raven) > 40f) return;
            // While the pouch is open, the live slot is the contents and is changed directly;
            // otherwise the stored code is.
            bool openNow = _inv != null && _raven == raven;
            string prefab;
            int n;
            if (openNow)
            {
                ItemDrop.ItemData it = _inv.GetItemAt(0, 0);
                if (it == null || it.m_dropPrefab == null) return;
                prefab = it.m_dropPrefab.name;
                n = it.m_stack;
            }
            else if (!Parse(Read(raven), out prefab, out n)) return;
            // Looked up among all its foods, not just those edible now, leaving that decision to
            // the feeding call.
            Trust.Food f = Trust.Foods(munin).Find(x => x.Prefab == prefab);
            if (f == null) return;
            // Food that was not eaten stays where it is.
            bool ate;
            string say = Trust.FeedFromPouch(p, munin, f, out ate);
            if (!ate) return;
            Next[s] = Time.time + AfterMealSeconds;
            if (openNow) _inv.RemoveOneItem(_inv.GetItemAt(0, 0));
            else Write(raven, Code(prefab, n - 1));
            if (!string.IsNullOrEmpty(say))
                p.Message(MessageHud.MessageType.TopLeft, say, 0, RavenItem.Icon(munin));
        }

        // Forgets the open pouch and the feeding timers.
        internal static void Reset()
        {
            _inv = null;
            _raven = null;
            Next[0] = Next[1] = 0f;
        }
    }

    // The pouch's container is never marked in use.
    [HarmonyPatch(typeof(Container), "SetInUse")]
    internal static class PouchInUsePatch
    {
        private static bool Prefix(Container __instance)
        {
            // Keeps the shared-container busy state from being set on the pouch, which belongs to
            // no object of its own.
            return __instance == null || __instance != RavenPouch.Box;
        }
    }

    [HarmonyPatch]
    internal static class PouchAddAtPatch
    {
        private static System.Reflection.MethodBase TargetMethod() { return RavenPouch.AddAtM; }

        // More than the room: only what fits.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref int amount, ref bool __result)
        {
            // Only the open pouch is limited; every other inventory and the initial load pass
            // through.
            if (!Boxes.Is(__instance) || RavenPouch.Loading || PostParcel.Loading) return true;
            int room = Boxes.Room(__instance, item);
            if (room <= 0) { __result = false; return false; }
            // Shrinks the amount to the room left, e.g. 8 offered into a pouch holding 3 adds 2.
            amount = Mathf.Min(amount, room);
            return true;
        }

        // A stack that went in whole may leave its drag behind on the cursor.
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, bool __result)
        {
            // A stack of zero or less after a successful add means all of it went in.
            if (__result && RavenPouch.Is(__instance) && !RavenPouch.Loading &&
                item != null && item.m_stack <= 0) PouchDrag.EndIfGoneSoon();
        }
    }

    // Ends a drag whose stack went into the pouch completely, one frame later.
    internal static class PouchDrag
    {
        private static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInv = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly MethodInfo Setup = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static bool _told;
        private static bool _waiting;

        internal static void EndIfGoneSoon()
        {
            if (_waiting || Plugin.Instance == null) return;
            // Only one wait at a time, however many adds finish in the frame.
            _waiting = true;
            Plugin.Instance.StartCoroutine(Later());
        }

        private static System.Collections.IEnumerator Later()
        {
            // Waits a frame so the inventory screen finishes its own drag handling first.
            yield return null;
            _waiting = false;
            try { EndIfGone(); }
            catch (System.Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Pouch drag: " + ex.Message);
            }
        }

        // The drag is over when its stack is empty or its source no longer holds it.
        private static void EndIfGone()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || DragItem == null || Setup == null) return;
            ItemDrop.ItemData drag = DragItem.GetValue(gui) as ItemDrop.ItemData;
            if (drag == null) return;
            Inventory src = DragInv != null ? DragInv.GetValue(gui) as Inventory : null;
            // A drag with items still in its source is live and left alone.
            if (drag.m_stack > 0 && (src == null || src.ContainsItem(drag))) return;
            // Clears the cursor drag with no item, no inventory and amount 1.
            Setup.Invoke(gui, new object[] { null, null, 1 });
            // The clearing is logged only the first time.
            if (!_told && Plugin.Instance != null)
            {
                _told = true;
                Plugin.Instance.Log("Pouch: a drag was left on the cursor after its stack went into the pouch; ended it");
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new System.Type[] { typeof(ItemDrop.ItemData) })]
    internal static class PouchAddPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            return PouchAdd.Check(__instance, item, ref __result);
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new System.Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    internal static class PouchAddPosPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            return PouchAdd.Check(__instance, item, ref __result);
        }
    }

    // A plain add into the pouch takes only accepted food, and of a larger stack
    // only what fits.
    internal static class PouchAdd
    {
        internal static bool Check(Inventory inv, ItemDrop.ItemData item, ref bool result)
        {
            if (!Boxes.Is(inv) || RavenPouch.Loading || PostParcel.Loading || item == null) return true;
            int room = Boxes.Room(inv, item);
            if (room <= 0) { result = false; return false; }
            // A stack that fits goes in by the normal add.
            if (item.m_stack <= room) return true;
            // A larger stack adds only the room to the slot, leaving the rest on the source item;
            // the call reports false since it did not all go in.
            RavenPouch.AddAtM.Invoke(inv, new object[] { item, room, 0, 0, false });
            result = false;
            return false;
        }
    }

    // Dropping onto the pouch takes only food it accepts; a different kind already
    // there goes back to the source. Dropping from the pouch onto a different kind
    // adds to the target instead of swapping.
    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    internal static class PouchDropPatch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
            int amount, Vector2i pos, ref bool __result)
        {
            Inventory inv = __instance != null ? __instance.GetInventory() : null;
            if (item == null || inv == null || fromInventory == null) return true;
            if (Boxes.Is(inv))
            {
                // Moving within the pouch's own slot is left to the game.
                if (fromInventory == inv) return true;
                if (!Boxes.Accepts(inv, item)) { __result = false; return false; }
                ItemDrop.ItemData there = inv.GetItemAt(pos.x, pos.y);
                // Dropping the slot's item back onto itself counts as done and changes nothing.
                if (there == item) { __result = true; return false; }
                if (there != null && there.m_shared.m_name != item.m_shared.m_name)
                {
                    // A different kind already in the pouch is returned to the source first;
                    // without space there the drop is refused.
                    if (!fromInventory.CanAddItem(there)) { __result = false; return false; }
                    inv.RemoveItem(there);
                    fromInventory.AddItem(there);
                }
                int before = item.m_stack;
                inv.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
                RavenPouch.Redraw(fromInventory);
                // True if any part moved, whether the stack shrank or left the source.
                __result = item.m_stack < before || !fromInventory.ContainsItem(item);
                return false;
            }
            if (RavenPouch.Is(fromInventory))
            {
                ItemDrop.ItemData there = inv.GetItemAt(pos.x, pos.y);
                // Empty targets, the same item and the same kind use the game's normal drop, which
                // may swap or stack.
                if (there == null || there == item || there.m_shared.m_name == item.m_shared.m_name) return true;
                ItemDrop.ItemData part = item.Clone();
                // Never more than the pouch stack holds.
                part.m_stack = Mathf.Min(amount, item.m_stack);
                if (!inv.CanAddItem(part)) { __result = false; return false; }
                inv.AddItem(part);
                item.m_stack -= part.m_stack;
                // An emptied stack is removed from the pouch so the slot does not show a
                // zero-count item.
                if (item.m_stack <= 0) fromInventory.RemoveItem(item);
                else RavenPouch.Redraw(fromInventory);
                __result = true;
                return false;
            }
            return true;
        }
    }
}
