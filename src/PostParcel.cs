/*
 * Builds a one-slot container parented under the local player, fills it from the player's stored
 * parcel, and shows it through the stock inventory screen. Every slot change writes the item back
 * with Post.SetParcel, while Loading keeps saving quiet during filling or clearing. Guard must
 * keep being called after Open: it sees the box close, saves once, then reopens the post page
 * unless the screen stays up or Escape or Tab is held.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // The parcel box: one slot, a container hung under the player and shown
    // through the game's own inventory screen. Whatever is in it is saved
    // back to the post whenever the slot changes.
    internal static class PostParcel
    {
        static Container _box;
        static Inventory _inv;
        internal static bool Loading;
        /// <summary>
        /// `_back` means closing should return to the post page; `_backWait` counts Guard calls
        /// spent waiting before giving that up.
        /// </summary>
        static bool _back;
        static int _backWait;
        /// <summary>
        /// Starting at -10 lets the first refusal message and the first Guard check pass at once.
        /// </summary>
        static float _toldAt = -10f;
        static float _openedAt = -10f;

        static readonly FieldInfo InvF = AccessTools.Field(typeof(Container), "m_inventory");
        static readonly FieldInfo ViewF = AccessTools.Field(typeof(Container), "m_nview");
        static readonly FieldInfo CurrentF = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        internal static Container Box => _box;

        internal static bool Is(Inventory inv) => inv != null && inv == _inv;

        // Opens the box; returns why not, or null.
        internal static string Open(Player p)
        {
            if (p == null || InventoryGui.instance == null) return null;
            ZNetView view = p.GetComponent<ZNetView>();
            if (view == null || InvF == null || ViewF == null)
                return Lang.T("Посилку зараз не відкрити.");

            // A box still under this player is reused; one parented elsewhere is destroyed and
            // rebuilt.
            if (_box == null || _box.transform.parent != p.transform)
            {
                if (_box != null) Object.Destroy(_box.gameObject);
                var go = new GameObject("RavenWatch_Parcel");
                // Made inactive first, so Unity holds off the Container's Awake while its fields
                // are swapped in.
                go.SetActive(false);
                go.transform.SetParent(p.transform, false);
                _box = go.AddComponent<Container>();
            }
            _box.m_name = Lang.W("Посилка");
            _box.m_width = 1;
            _box.m_height = 1;
            _inv = new Inventory(_box.m_name, null, 1, 1);
            ItemDrop.ItemData item = Post.ParcelOf(p);
            // The finally block clears Loading even if AddItem throws.
            Loading = true;
            try
            {
                if (item != null) _inv.AddItem(item, new Vector2i(0, 0));
            }
            finally
            {
                Loading = false;
            }
            _inv.m_onChanged += Save;
            // The private inventory and net view are set by reflection so the stock screen can
            // show and move items in this box.
            InvF.SetValue(_box, _inv);
            ViewF.SetValue(_box, view);
            _back = true;
            _openedAt = Time.unscaledTime;
            if (RavenBook.IsOpen) RavenBook.Close();
            InventoryGui.instance.Show(_box, 1);
            return null;
        }

        internal static bool IsOpen
        {
            get
            {
                InventoryGui gui = InventoryGui.instance;
                return _box != null && gui != null && CurrentF != null && InventoryGui.IsVisible() &&
                       (Container)CurrentF.GetValue(gui) == _box;
            }
        }

        static void Save()
        {
            if (Loading || _inv == null) return;
            Post.SetParcel(Player.m_localPlayer, _inv.GetItemAt(0, 0));
        }

        // Once the box has closed: save it, and go back to the post page
        // unless the player closed the screen outright.
        internal static void Guard()
        {
            if (_inv == null && !_back) return;
            // The half-second grace keeps Guard from treating the box as closed right after Open.
            if (IsOpen || Time.unscaledTime - _openedAt < 0.5f) return;
            if (_inv != null)
            {
                Save();
                _inv = null;
            }
            if (!_back) return;
            // Waits while the screen is up or Escape or Tab is down; after 30 such calls it gives
            // up on returning.
            if (InventoryGui.IsVisible() || RavenKeys.Down(KeyCode.Escape) || RavenKeys.Down(KeyCode.Tab))
            {
                if (++_backWait < 30) return;
                _back = false;
                _backWait = 0;
                return;
            }
            _back = false;
            _backWait = 0;
            if (Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Menu.IsVisible())
                RavenBook.OpenPost();
        }

        internal static bool Accepts(ItemDrop.ItemData item)
        {
            string why = Post.ParcelWhyNot(item);
            if (why == null) return true;
            // At most one centre message per second, however often the screen asks.
            if (Time.unscaledTime - _toldAt > 1f && Player.m_localPlayer != null)
            {
                _toldAt = Time.unscaledTime;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, why);
            }
            return false;
        }

        internal static int Room(ItemDrop.ItemData item)
        {
            if (_inv == null || !Accepts(item)) return 0;
            ItemDrop.ItemData there = _inv.GetItemAt(0, 0);
            int max = Post.MaxOf(item);
            if (there == null) return max;
            // For example, with a max of 50 and 30 of the same item there, Room is 20; a different
            // item gives 0, an empty slot 50.
            if (there.m_shared.m_name != item.m_shared.m_name) return 0;
            return Mathf.Max(0, max - there.m_stack);
        }

        internal static void Reset()
        {
            // Drops the box without saving.
            _inv = null;
            _back = false;
            _backWait = 0;
        }

        internal static void Drop()
        {
            if (_inv == null) return;
            // Clearing under Loading keeps an empty parcel from being saved.
            Loading = true;
            try
            {
                _inv.RemoveAll();
            }
            finally
            {
                Loading = false;
            }
            _inv = null;
        }
    }
}
