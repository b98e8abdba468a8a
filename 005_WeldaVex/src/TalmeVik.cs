using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // This applies only when TalmeVik UI is installed. Its item tooltips then name the ravens' kind.
    internal static class TalmeVik
    {
        private static bool _tried;

        internal static void Patch()
        {
            // Patching is tried once. A missing or changed TalmeVik UI is not retried.
            if (_tried) return;
            _tried = true;
            try
            {
                Type tips = AccessTools.TypeByName("VeltatiaLUI.Inv.Tips");
                // The patch applies only when Tips.Category(ItemData) exists with exactly this
                // signature.
                MethodInfo real = tips != null ? AccessTools.Method(tips, "Category", new Type[] { typeof(ItemDrop.ItemData) }) : null;
                if (real == null) return;
                new Harmony("valsarel.ravenwatch.talmevik").Patch(real,
                    postfix: new HarmonyMethod(typeof(TalmeVik), "CategoryPostfix"));
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("TalmeVik UI: ravens are called ravens in the tooltip");
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("TalmeVik UI tooltip kind failed: " + e.Message);
            }
        }

        /// <summary>
        /// The Harmony postfix replaces the category text only for ravens. Other items keep TalmeVik
        /// UI's text.
        /// </summary>
        private static void CategoryPostfix(ItemDrop.ItemData item, ref string __result)
        {
            bool munin;
            if (RavenItem.IsRaven(item, out munin))
                __result = munin ? "Ворон пам'яті" : "Ворон думки";
        }
    }

    // The ravens get their own shoulder cells beside the head slot of TalmeVik UI's character doll.
    internal static class TalmeVikShoulders
    {
        internal static bool Wanted = true;
        internal static float Size = 30f;
        internal static float OutX = -10f;
        internal static float DownY = 2f;
        // How much bigger the cell grows while the pointer is on it, and how fast it grows.
        internal static float HoverScale = 1.25f;
        internal static float HoverSpeed = 12f;

        /// <summary>
        /// These game members are looked up once. If any is null, Find reports false and the cells
        /// stay off.
        /// </summary>
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInvField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly FieldInfo Elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");

        private static bool _looked, _found;
        /// <summary>
        /// TalmeVik UI's members are bound lazily by Find. The compiled getters avoid reflection on
        /// every frame.
        /// </summary>
        private static FieldInfo _active;            // VeltatiaLUI.Plugin.Active
        private static PropertyInfo _bypass;         // VeltatiaLUI.Inv.Slots.Bypass
        private static MethodInfo _slotCell;         // VeltatiaLUI.Inv.Slots.SlotCell
        private static Func<bool> _activeGet;
        private static Func<bool> _bypassGet;
        private static Func<Inventory, int, Vector2i> _cellOf;

        // Holds is evaluated once a frame. _offSince marks when it last stopped holding.
        private static int _holdsFrame = -1;
        private static bool _holds;
        /// <summary>
        /// Holds sets this to -1 while holding. Released sets it to the time holding was first seen
        /// off.
        /// </summary>
        private static float _offSince = -1f;

        private static ShoulderCell _hugin, _munin;
        private static InventoryElement _head;       // the doll's head slot, anchoring where the cells sit
        private static CanvasGroup _headFade;
        private static bool _headFadeLooked;
        private static Sprite _disc;                 // the hover glow's disc, shared by both cells
        private static bool _tipLooked;
        private static Type _tipType;                // VeltatiaLUI.Components.Tip
        private static MethodInfo _tipShow, _tipExit, _forItem, _tipReset;
        private static FieldInfo _tipSub, _tipBody;

        // Finds TalmeVik UI's tooltip once. It needs Tooltip.Show and Exit, Tips.ForItem, and Tip's Reset, Sub and Body.
        internal static bool TipFind()
        {
            // Only the first call searches. Later calls report the cached result.
            if (_tipLooked) return _tipType != null;
            _tipLooked = true;
            try
            {
                Type tooltip = AccessTools.TypeByName("VeltatiaLUI.Components.Tooltip");
                Type tips = AccessTools.TypeByName("VeltatiaLUI.Inv.Tips");
                Type tip = AccessTools.TypeByName("VeltatiaLUI.Components.Tip");
                if (tooltip == null || tips == null || tip == null) return false;
                Type provider = typeof(Func<>).MakeGenericType(new Type[] { tip });
                _tipShow = AccessTools.Method(tooltip, "Show", new Type[] { typeof(RectTransform), provider, typeof(bool) });
                _tipExit = AccessTools.Method(tooltip, "Exit", new Type[] { typeof(RectTransform) });
                _forItem = AccessTools.Method(tips, "ForItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(int) });
                _tipReset = AccessTools.Method(tip, "Reset", new Type[] { typeof(string), typeof(int) });
                _tipSub = AccessTools.Field(tip, "Sub");
                _tipBody = AccessTools.Field(tip, "Body");
                // The tooltip is used only when every member is present and ForItem returns Tip.
                // Otherwise _tipType stays null and TipFind stays false.
                if (_tipShow != null && _tipExit != null && _forItem != null && _forItem.ReturnType == tip
                    && _tipReset != null && _tipSub != null && _tipBody != null)
                    _tipType = tip;
            }
            catch (Exception e) { Log("TalmeVik UI tooltip not used: " + e.Message); }
            return _tipType != null;
        }

        internal static void TipShow(RectTransform anchor, ShoulderCell cell)
        {
            if (!TipFind()) return;
            // Show expects a Func<Tip>, whose type is known only at runtime. A compiled expression
            // builds that delegate around cell.TipObject, once per cell.
            if (cell.TipProvider == null)
            {
                System.Linq.Expressions.Expression call = System.Linq.Expressions.Expression.Call(
                    System.Linq.Expressions.Expression.Constant(cell), typeof(ShoulderCell).GetMethod("TipObject", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
                System.Linq.Expressions.Expression cast = System.Linq.Expressions.Expression.Convert(call, _tipType);
                cell.TipProvider = System.Linq.Expressions.Expression.Lambda(typeof(Func<>).MakeGenericType(new Type[] { _tipType }), cast).Compile();
            }
            _tipShow.Invoke(null, new object[] { anchor, cell.TipProvider, false });
        }

        internal static void TipExit(RectTransform anchor)
        {
            if (!TipFind()) return;
            try { _tipExit.Invoke(null, new object[] { anchor }); } catch { }
        }

        // TalmeVik UI's own tip for the item, with our line as its sub line.
        internal static object ItemTip(ItemDrop.ItemData item, string sub)
        {
            // The arguments 1, false and 0 go to ForItem in its parameter order. ItemTip assumes
            // TipFind already succeeded.
            object tip = _forItem.Invoke(null, new object[] { item, 1, false, 0 });
            if (tip != null) _tipSub.SetValue(tip, sub);
            return tip;
        }

        // A tip of our own in TalmeVik UI's style. It is created once, then reset with a new title and version each time.
        internal static object EmptyTip(ref object own, string title, string body, int version)
        {
            // One tip object per owner is reused, so hovering allocates nothing after the first
            // time.
            if (own == null) own = Activator.CreateInstance(_tipType);
            _tipReset.Invoke(own, new object[] { title, version });
            _tipBody.SetValue(own, body);
            return own;
        }

        private static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log(s); }

        // The shoulder cells need TalmeVik UI's plugin and every member used here. If any is missing, the cells stay off.
        private static bool Find()
        {
            if (_looked) return _found;
            _looked = true;
            try
            {
                Type p = AccessTools.TypeByName("VeltatiaLUI.Plugin");
                Type s = AccessTools.TypeByName("VeltatiaLUI.Inv.Slots");
                if (p == null || s == null) return false;
                // If TalmeVik UI has its own RavenWatch type, it draws the ravens itself. These
                // cells then stay off, so there are never two sets.
                if (AccessTools.TypeByName("VeltatiaLUI.Mods.RavenWatch") != null)
                {
                    // This TalmeVik UI draws the ravens itself.
                    Log("TalmeVik UI draws the ravens itself: RavenWatch's shoulder cells step aside.");
                    return false;
                }
                _active = AccessTools.Field(p, "Active");
                _bypass = AccessTools.Property(s, "Bypass");
                _slotCell = AccessTools.Method(s, "SlotCell", new Type[] { typeof(Inventory), typeof(int) });
                // Field and return types are checked too, so a changed TalmeVik UI turns the cells
                // off instead of failing inside the delegates.
                _found = _active != null && _active.FieldType == typeof(bool)
                    && _bypass != null && _bypass.PropertyType == typeof(bool)
                    && _slotCell != null && _slotCell.ReturnType == typeof(Vector2i)
                    && DragItemField != null && DragInvField != null && SetupDrag != null && Elements != null;
                if (_found)
                {
                    _activeGet = System.Linq.Expressions.Expression.Lambda<Func<bool>>(System.Linq.Expressions.Expression.Field(null, _active)).Compile();
                    _bypassGet = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), _bypass.GetGetMethod(true));
                    _cellOf = (Func<Inventory, int, Vector2i>)Delegate.CreateDelegate(typeof(Func<Inventory, int, Vector2i>), _slotCell);
                }
                Log(_found ? "TalmeVik UI: the ravens sit in their own shoulder cells on its doll." : "TalmeVik UI is not as RavenWatch knows it: the ravens on the shoulders stay in the bag.");
            }
            catch (Exception e) { _found = false; Log("TalmeVik UI shoulder cells off: " + e.Message); }
            return _found;
        }

        // True while TalmeVik UI is active and its slots are not bypassed.
        internal static bool Holds
        {
            get
            {
                // Later calls in the same frame return the cached value.
                if (UnityEngine.Time.frameCount == _holdsFrame) return _holds;
                _holdsFrame = UnityEngine.Time.frameCount;
                _holds = false;
                // Any exception from TalmeVik UI's getters counts as not holding.
                if (Wanted && Find())
                    try { _holds = _activeGet.Invoke() && !_bypassGet.Invoke(); }
                    catch { _holds = false; }
                if (_holds) _offSince = -1f;
                return _holds;
            }
        }

        // Released at once when the cells are unwanted or TalmeVik UI is not found.
        // Otherwise it is released once Holds has been off for three seconds.
        internal static bool Released
        {
            get
            {
                if (Holds) return false;
                if (!Wanted || !Find()) return true;
                if (_offSince < 0f) _offSince = UnityEngine.Time.time;
                // The three-second grace keeps a brief flicker of Holds from releasing the ravens.
                return UnityEngine.Time.time - _offSince >= 3f;
            }
        }

        // While the bag is open, places and refreshes the two cells beside the doll's head slot.
        internal static void Update(InventoryGui gui)
        {
            Player p = Player.m_localPlayer;
            RectTransform head = null;
            if (gui != null && p != null && InventoryGui.IsVisible() && Holds)
                head = HeadCell(gui.m_playerGrid, p.GetInventory());
            // The cells hide whenever the bag is closed, TalmeVik UI is not holding, or the head
            // slot is missing or hidden.
            if (head == null || !head.gameObject.activeInHierarchy) { Show(false); return; }
            // A null Rt means the cell's objects were destroyed, so both cells are rebuilt.
            if (_hugin == null || _hugin.Rt == null) Build(gui, head);
            if (_hugin == null) return;
            Show(true);
            if (!_headFadeLooked)
            {
                _headFadeLooked = true;
                _headFade = head.GetComponent<CanvasGroup>();
            }
            // The cells copy the head slot's alpha so they fade in and out with the doll.
            float fade = _headFade != null ? _headFade.alpha : 1f;
            _munin.Follow(head, false, fade);
            _hugin.Follow(head, true, fade);
            _munin.Refresh(p);
            _hugin.Refresh(p);
        }

        private static void Show(bool on)
        {
            if (_hugin != null && _hugin.gameObject.activeSelf != on) _hugin.gameObject.SetActive(on);
            if (_munin != null && _munin.gameObject.activeSelf != on) _munin.gameObject.SetActive(on);
        }

        // Finds the doll's head slot among the player grid's elements. It is remembered while its cell stays put.
        private static RectTransform HeadCell(InventoryGrid grid, Inventory inv)
        {
            // Slot 0 of TalmeVik UI's slots is taken as the head slot.
            if (grid == null || inv == null) return null;
            Vector2i pos;
            try { pos = _cellOf.Invoke(inv, 0); }
            catch { return null; }
            // The cached element is reused while it stays at the same grid position. Otherwise the
            // search runs again and the fade lookup is reset.
            if (_head != null && _head.Position.x == pos.x && _head.Position.y == pos.y)
                return _head.transform as RectTransform;
            _head = null;
            _headFadeLooked = false;
            List<InventoryElement> els = Elements.GetValue(grid) as List<InventoryElement>;
            if (els == null) return null;
            foreach (InventoryElement el in els)
                if (el != null && el.Position.x == pos.x && el.Position.y == pos.y) { _head = el; break; }
            return _head != null ? _head.transform as RectTransform : null;
        }

        // Builds the two cells beside the head slot. They use the head slot's tooltip prefab.
        private static void Build(InventoryGui gui, RectTransform head)
        {
            // Kill runs first, so a rebuild never leaves old cells behind.
            Kill();
            // The cells are parented to the head slot's own grid, so they share its canvas and
            // layout.
            Transform grid = head.parent;
            if (grid == null) return;
            GameObject tipPrefab = _head != null && _head.m_tooltip != null ? _head.m_tooltip.m_tooltipPrefab : null;
            _munin = ShoulderCell.Make(grid, true, Disc(), tipPrefab);
            _hugin = ShoulderCell.Make(grid, false, Disc(), tipPrefab);
        }

        internal static void Kill()
        {
            if (_hugin != null) UnityEngine.Object.Destroy(_hugin.gameObject);
            if (_munin != null) UnityEngine.Object.Destroy(_munin.gameObject);
            _hugin = null;
            _munin = null;
        }

        // A soft-edged white disc, 256 pixels across, made once for the hover glow.
        internal static Sprite Disc()
        {
            if (_disc != null) return _disc;
            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Color32[] px = new Color32[256 * 256];
            const float radius = 127f;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // The distance is measured from pixel centres. Alpha falls from 1 to 0 over
                    // about one pixel at radius 127, which gives an antialiased edge.
                    float dx = x + 0.5f - 128f, dy = y + 0.5f - 128f;
                    float a = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    px[y * 256 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px);
            // Passing true as the second argument makes the texture unreadable and frees its CPU
            // copy. The pixels cannot be read back afterwards.
            tex.Apply(true, true);
            // HideAndDontSave keeps the texture and sprite alive through scene loads, since they
            // are cached for good.
            tex.hideFlags = HideFlags.HideAndDontSave;
            _disc = Sprite.Create(tex, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 400f);
            _disc.hideFlags = HideFlags.HideAndDontSave;
            return _disc;
        }

        internal static ItemDrop.ItemData Dragged(InventoryGui gui)
        {
            if (gui == null || DragItemField == null) return null;
            return DragItemField.GetValue(gui) as ItemDrop.ItemData;
        }

        // Empties the hand.
        private static void EndDrag(InventoryGui gui)
        {
            // Null values with amount 1 clear the dragged item. Failures are ignored.
            try { SetupDrag.Invoke(gui, new object[] { null, null, 1 }); } catch { }
        }

        private static void Moved(InventoryGui gui)
        {
            if (gui != null) gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
        }

        // A raven dropped on a cell sits on the shoulder, and the hand empties.
        internal static bool DropRaven(InventoryGui gui)
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData item = Dragged(gui);
            bool munin;
            if (p == null || !RavenItem.IsRaven(item, out munin)) return false;
            Inventory fromInv = DragInvField.GetValue(gui) as Inventory;
            // Only a raven dragged from the player's own bag can sit. It still returns true, so
            // the drop counts as handled and the message shows.
            if (fromInv != p.GetInventory() || !fromInv.ContainsItem(item))
            {
                RavenMsg.Center(p, "Спершу поклади ворона в сумку.", 1);
                return true;
            }
            // The hand is emptied before seating, even if Sit fails.
            EndDrag(gui);
            if (RavenSeat.Sit(p, item, keySound: false)) Moved(gui);
            return true;
        }

        // A click on a cell. A dragged raven lands there on a left click.
        // Otherwise the seated raven toggles, or a left click seats one from the bag.
        internal static void Clicked(bool munin, bool right)
        {
            InventoryGui gui = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            if (gui == null || p == null) return;
            // A left click with anything in hand goes to DropRaven. A non-raven there is left as
            // it is.
            if (!right && Dragged(gui) != null) { DropRaven(gui); return; }
            ItemDrop.ItemData mine = RavenSeat.On(p, munin);
            // A raven already on that shoulder toggles on either click. A raven from the bag is
            // seated only on a left click.
            if (mine != null) RavenSeat.Toggle(p, mine);
            else if (!right) RavenSeat.ToggleFromBag(p, munin);
        }

        // From the keyboard, selecting the head cell while holding a dragged raven drops it there.
        internal static void SelectedOn(InventoryGui gui, InventoryGrid grid, Vector2i pos)
        {
            // This acts only on the player grid while the cells hold, and only for a dragged
            // raven.
            if (gui == null || grid != gui.m_playerGrid || !Holds) return;
            ItemDrop.ItemData dragged = Dragged(gui);
            bool munin;
            if (!RavenItem.IsRaven(dragged, out munin)) return;
            Vector2i head;
            try { head = _cellOf.Invoke(grid.GetInventory(), 0); }
            catch { return; }
            if (head.x == pos.x && head.y == pos.y) DropRaven(gui);
        }
    }
}
