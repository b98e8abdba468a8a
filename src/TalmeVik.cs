/*
 * Connects raven items and blueprint objects to the game's interaction code and to an optional
 * inventory UI that is found by reflection under the "VeltatiaLUI" type names. Harmony prefixes on
 * ItemStand.Interact and Container.Interact send interaction to a LocTouch or block it on
 * blueprint copies. Postfixes hide NpcGear boxes from hover previews, refresh the raven seat mark
 * after an item is selected, and rewrite tooltip category and material notes. TalmeVikShoulders
 * resolves the UI's members once and caches them as delegates. Its Update then keeps two
 * ShoulderCell overlays beside the head or chest cell and routes drops and clicks on them to
 * RavenSeat.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace WeldaVex
{
    /// <summary>
    /// A Harmony prefix that returns false skips the game's Interact and hands back __result in its
    /// place.
    /// </summary>
    [HarmonyPatch(typeof(ItemStand), "Interact")]
    internal static class BlueprintStandPatch
    {
        /// <summary>
        /// Checks run in order. An enabled LocTouch handles the call first. Otherwise a stand for
        /// which Blueprint.Copy is true refuses with false. Only then does the game's own Interact
        /// run.
        /// </summary>
        private static bool Prefix(ItemStand __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            LocTouch touch = __instance.GetComponent<LocTouch>();
            if (touch != null && touch.On)
            {
                __result = touch.Interact(user, hold, alt);
                return false;
            }
            if (Blueprint.Copy(__instance.GetComponent<ZNetView>()))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class LocChestPatch
    {
        /// <summary>
        /// Returns true only when three things hold: Blueprint.Copy accepts the container's
        /// ZNetView, its ZDO string "RavenWatch_bpOf" names a Loc, and that Loc has LockChests set.
        /// GetComponentInParent lets a container below the networked object count too.
        /// </summary>
        internal static bool Shut(Container c)
        {
            ZNetView z = c != null ? c.GetComponentInParent<ZNetView>() : null;
            if (!Blueprint.Copy(z)) return false;
            // The null check covers Locs.Get finding no Loc for the stored key.
            Loc def = Locs.Get(z.GetZDO().GetString("RavenWatch_bpOf", ""));
            return def != null && def.LockChests;
        }

        /// <summary>
        /// Locked chests skip the original Interact and report false, so they cannot be opened.
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!Shut(__instance)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// The bare attribute leaves the target to Prepare and TargetMethod. If the UI type or method
    /// is absent, Prepare returns false and Harmony skips this patch without error.
    /// </summary>
    [HarmonyPatch]
    internal static class NpcGearNoTalmevikPreview
    {
        private static MethodBase _target;

        /// <summary>
        /// Caches the resolved method so TargetMethod only has to return it.
        /// </summary>
        private static bool Prepare()
        {
            Type t = AccessTools.TypeByName("VeltatiaLUI.Hud.HoverView");
            _target = t != null ? AccessTools.Method(t, "Previewable", new Type[] { typeof(Container) }) : null;
            return _target != null;
        }

        private static MethodBase TargetMethod()
        {
            return _target;
        }

        /// <summary>
        /// __0 binds the first argument by position. A true result becomes false for containers
        /// registered in NpcGear.Boxes, and false results are left alone.
        /// </summary>
        private static void Postfix(Container __0, ref bool __result)
        {
            if (__result && __0 != null && NpcGear.Boxes.ContainsKey(__0)) __result = false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class RavenSeatRemarkPatch
    {
        /// <summary>
        /// Runs after postfixes from the Harmony id talmeVik.valheim.ui, and with Priority.Last
        /// after the other postfixes too, so the mark is applied last.
        /// </summary>
        [HarmonyAfter("talmeVik.valheim.ui")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            // Errors are logged by message and not rethrown, so they don't escape the game's
            // OnSelectedItem.
            try
            {
                RavenSeat.Remark(Player.m_localPlayer);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven worn mark: " + e.Message);
            }
        }
    }

    internal static class TalmeVik
    {
        /// <summary>
        /// Set before any work, so Patch runs at most once even when a step below throws.
        /// </summary>
        private static bool _tried;
        private static FieldInfo TipNote, TipKey, TipBody;

        /// <summary>
        /// Two independent try blocks run here. A failure in the tooltip category patch does not
        /// stop the material hover patches, and the reverse holds too.
        /// </summary>
        internal static void Patch()
        {
            if (_tried) return;
            _tried = true;
            try
            {
                Type tips = AccessTools.TypeByName("VeltatiaLUI.Inv.Tips");
                MethodInfo cat = tips != null ? AccessTools.Method(tips, "Category", new Type[] { typeof(ItemDrop.ItemData) }) : null;
                if (cat != null)
                {
                    new Harmony("valsarel.ravenwatch.talmevik").Patch(cat, postfix: new HarmonyMethod(typeof(TalmeVik), "CategoryPostfix"));
                    if (Plugin.Instance != null) Plugin.Instance.Log("TalmeVik UI: ravens are called ravens in the tooltip");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("TalmeVik UI tooltip kind failed: " + e.Message);
            }
            try
            {
                Type craft = AccessTools.TypeByName("VeltatiaLUI.Inv.CraftView");
                Type tip = AccessTools.TypeByName("VeltatiaLUI.Components.Tip");
                MethodInfo chip = craft != null ? AccessTools.Method(craft, "ChipTip", new Type[] { typeof(int) }) : null;
                TipNote = tip != null ? AccessTools.Field(tip, "Note") : null;
                TipKey = tip != null ? AccessTools.Field(tip, "VneiKey") : null;
                TipBody = tip != null ? AccessTools.Field(tip, "Body") : null;
                // Without ChipTip, Note or VneiKey nothing in this block is patched. Body may
                // still be null, and ParsePostfix handles that case.
                if (chip == null || TipNote == null || TipKey == null) return;
                Harmony h = new Harmony("valsarel.ravenwatch.talmevik");
                h.Patch(chip, postfix: new HarmonyMethod(typeof(TalmeVik), "ChipTipPostfix"));
                Type tips = AccessTools.TypeByName("VeltatiaLUI.Inv.Tips");
                MethodInfo parse = tips != null ? AccessTools.Method(tips, "Parse", new Type[] { tip, typeof(string), typeof(ItemDrop.ItemData) }) : null;
                // ParsePostfix is only installed after TipNote was checked above, so its unchecked
                // TipNote use is covered.
                if (parse != null) h.Patch(parse, postfix: new HarmonyMethod(typeof(TalmeVik), "ParsePostfix"));
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("TalmeVik UI material hover failed: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the VneiKey string from the returned tip and passes it to WsItems.SoldNote. A
        /// non-null note replaces the tip's Note.
        /// </summary>
        private static void ChipTipPostfix(object __result)
        {
            if (__result == null) return;
            string note = WsItems.SoldNote(TipKey.GetValue(__result) as string);
            if (note != null) TipNote.SetValue(__result, note);
        }

        /// <summary>
        /// Harmony binds t and item by the original's parameter names.
        /// </summary>
        private static void ParsePostfix(object t, ItemDrop.ItemData item)
        {
            if (t == null || item == null || item.m_shared == null) return;
            string extra;
            string note = WsItems.SoldNote(item.m_shared.m_name, out extra);
            if (note == null) return;
            string body = TipBody != null ? TipBody.GetValue(t) as string : null;
            // Body is swapped for extra only when it currently holds exactly the note text and
            // extra is non-empty. If TipBody is null, body is null and cannot equal the non-null
            // note.
            if (body == note && !string.IsNullOrEmpty(extra)) TipBody.SetValue(t, extra);
            // Note is filled only when empty, so a note already set by the UI is kept.
            if (string.IsNullOrEmpty(TipNote.GetValue(t) as string)) TipNote.SetValue(t, note);
        }

        /// <summary>
        /// For raven items the UI's category text is replaced by one of two Lang.T labels chosen by
        /// munin. All other items keep the original category.
        /// </summary>
        private static void CategoryPostfix(ItemDrop.ItemData item, ref string __result)
        {
            bool munin;
            if (RavenItem.IsRaven(item, out munin)) __result = munin ? Lang.T("Ворон пам'яті") : Lang.T("Ворон думки");
        }
    }

    internal static class TalmeVikShoulders
    {
        /// <summary>
        /// Slot indexes passed to the UI's SlotCell. The cells anchor to HeadSlot by default and to
        /// ChestSlot when _onChest is set.
        /// </summary>
        private const int HeadSlot = 0;
        private const int ChestSlot = 2;
        private static bool _looked, _found;
        private static FieldInfo _active;
        private static PropertyInfo _bypass;
        private static MethodInfo _slotCell;
        /// <summary>
        /// Compiled delegates stand in for per-frame reflection. _azuGet and _foreignGet stay null
        /// when the UI lacks those static bool properties.
        /// </summary>
        private static Func<bool> _activeGet, _bypassGet, _azuGet, _foreignGet;
        private static Func<Inventory, int, Vector2i> _cellOf;
        private static ShoulderCell _hugin, _munin;
        private static InventoryElement _head;
        private static CanvasGroup _headFade;
        private static bool _headFadeLooked;
        private static bool _tipLooked;
        private static Type _tipType;
        private static MethodInfo _tipShow, _tipExit, _forItem, _tipReset;
        private static FieldInfo _tipSub, _tipBody;
        /// <summary>
        /// Resolved at type load. Find refuses to enable the cells unless all four are non-null.
        /// </summary>
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInvField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly FieldInfo Elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");

        /// <summary>
        /// Resolves the UI's tooltip API once. Success is marked by _tipType being set, and every
        /// later call just returns that cached answer.
        /// </summary>
        internal static bool TipFind()
        {
            if (_tipLooked) return _tipType != null;
            _tipLooked = true;
            try
            {
                Type tipType = AccessTools.TypeByName("VeltatiaLUI.Components.Tooltip");
                Type tipsType = AccessTools.TypeByName("VeltatiaLUI.Inv.Tips");
                Type textType = AccessTools.TypeByName("VeltatiaLUI.Components.Tip");
                if (tipType == null || tipsType == null || textType == null) return false;
                // The Tip type is only known at runtime, so the Func<Tip> parameter type of Show
                // is built with MakeGenericType.
                Type provider = typeof(Func<>).MakeGenericType(textType);
                _tipShow = AccessTools.Method(tipType, "Show", new Type[] { typeof(RectTransform), provider, typeof(bool) });
                _tipExit = AccessTools.Method(tipType, "Exit", new Type[] { typeof(RectTransform) });
                _forItem = AccessTools.Method(tipsType, "ForItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(int) });
                _tipReset = AccessTools.Method(textType, "Reset", new Type[] { typeof(string), typeof(int) });
                _tipSub = AccessTools.Field(textType, "Sub");
                _tipBody = AccessTools.Field(textType, "Body");
                // _tipType is only set when every member resolved and ForItem really returns Tip.
                // That makes it the single gate for TipShow, ItemTip and EmptyTip.
                if (_tipShow != null && _tipExit != null && _forItem != null && _forItem.ReturnType == textType && _tipReset != null && _tipSub != null && _tipBody != null)
                    _tipType = textType;
            }
            catch (Exception e)
            {
                Log("TalmeVik UI tooltip not used: " + e.Message);
            }
            return _tipType != null;
        }

        /// <summary>
        /// Show needs a Func&lt;Tip&gt;, not a Func&lt;object&gt;. So the method compiles a lambda
        /// () =&gt; (Tip)cell.TipObject() once per cell and stores it on the cell for reuse.
        /// </summary>
        internal static void TipShow(RectTransform anchor, ShoulderCell cell)
        {
            if (!TipFind()) return;
            if (cell.TipProvider == null)
            {
                Expression body = Expression.Convert(Expression.Call(Expression.Constant(cell), typeof(ShoulderCell).GetMethod("TipObject", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)), _tipType);
                cell.TipProvider = Expression.Lambda(typeof(Func<>).MakeGenericType(_tipType), body).Compile();
            }
            _tipShow.Invoke(null, new object[] { anchor, cell.TipProvider, false });
        }

        internal static void TipExit(RectTransform anchor)
        {
            if (!TipFind()) return;
            try { _tipExit.Invoke(null, new object[] { anchor }); }
            catch { }
        }

        /// <summary>
        /// _forItem and _tipSub are used without checks, so TipFind must have returned true first.
        /// The item tip is built with the arguments 1, false and 0, and its Sub is then set to sub.
        /// </summary>
        internal static object ItemTip(ItemDrop.ItemData item, string sub)
        {
            object tip = _forItem.Invoke(null, new object[] { item, 1, false, 0 });
            if (tip != null) _tipSub.SetValue(tip, sub);
            return tip;
        }

        /// <summary>
        /// Reuses the caller's own Tip instance, creating it through the parameterless constructor
        /// on first use. Reset then takes the title and version, and Body is set after that.
        /// </summary>
        internal static object EmptyTip(ref object own, string title, string body, int version)
        {
            if (own == null) own = Activator.CreateInstance(_tipType);
            _tipReset.Invoke(own, new object[] { title, version });
            _tipBody.SetValue(own, body);
            return own;
        }

        private static void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log(s);
        }

        /// <summary>
        /// Resolves the UI's members once and returns the cached result afterwards. Any exception
        /// leaves the cells off for the rest of the session.
        /// </summary>
        private static bool Find()
        {
            if (_looked) return _found;
            _looked = true;
            try
            {
                Type plugin = AccessTools.TypeByName("VeltatiaLUI.Plugin");
                Type slots = AccessTools.TypeByName("VeltatiaLUI.Inv.Slots");
                if (plugin == null || slots == null) return false;
                // If the UI ships its own RavenWatch type, Find returns false for good and these
                // shoulder cells are never built.
                if (AccessTools.TypeByName("VeltatiaLUI.Mods.RavenWatch") != null)
                {
                    Log("TalmeVik UI draws the ravens itself: RavenWatch's shoulder cells step aside.");
                    return false;
                }
                _active = AccessTools.Field(plugin, "Active");
                _bypass = AccessTools.Property(slots, "Bypass");
                _slotCell = AccessTools.Method(slots, "SlotCell", new Type[] { typeof(Inventory), typeof(int) });
                _found = _active != null && _active.FieldType == typeof(bool)
                    && _bypass != null && _bypass.PropertyType == typeof(bool)
                    && _slotCell != null && _slotCell.ReturnType == typeof(Vector2i)
                    && DragItemField != null && DragInvField != null && SetupDrag != null && Elements != null;
                if (_found)
                {
                    // Expression.Field with a null instance reads the static Active field.
                    _activeGet = Expression.Lambda<Func<bool>>(Expression.Field(null, _active)).Compile();
                    // CreateDelegate needs a static getter for Func<bool>. An instance getter
                    // throws here, and the catch below logs it.
                    _bypassGet = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), _bypass.GetGetMethod(true));
                    _cellOf = (Func<Inventory, int, Vector2i>)Delegate.CreateDelegate(typeof(Func<Inventory, int, Vector2i>), _slotCell);
                    _azuGet = BoolGetter(slots, "Azu");
                    _foreignGet = BoolGetter(AccessTools.TypeByName("VeltatiaLUI.Mods.Foreign"), "Inventory");
                }
                Log(_found ? "TalmeVik UI: the ravens sit in their own shoulder cells on its doll." : "TalmeVik UI is not as RavenWatch knows it: the ravens on the shoulders stay in the bag.");
            }
            catch (Exception e)
            {
                _found = false;
                Log("TalmeVik UI shoulder cells off: " + e.Message);
            }
            return _found;
        }

        /// <summary>
        /// Returns null unless t has a static bool property with that name, so callers must
        /// null-check the delegate.
        /// </summary>
        private static Func<bool> BoolGetter(Type t, string name)
        {
            PropertyInfo p = t != null ? AccessTools.Property(t, name) : null;
            MethodInfo m = p != null && p.PropertyType == typeof(bool) ? p.GetGetMethod(true) : null;
            if (m == null || !m.IsStatic) return null;
            return (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), m);
        }

        /// <summary>
        /// Holds is computed at most once per frame, and later reads in the same frame return
        /// _holds.
        /// </summary>
        private static int _holdsFrame = -1;
        private static bool _holds, _onChest;
        /// <summary>
        /// The time at which Holds was first seen false, or -1 while Holds is true.
        /// </summary>
        private static float _offSince = -1f;

        internal static bool Wanted = true;

        /// <summary>
        /// True only when Azu reports true, Foreign is absent or false, a local player exists, and
        /// SlotCell gives a non-negative cell for ChestSlot.
        /// </summary>
        private static bool OthersRows()
        {
            if (_azuGet == null || !_azuGet() || (_foreignGet != null && _foreignGet())) return false;
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            Vector2i cell = _cellOf(p.GetInventory(), ChestSlot);
            return cell.x >= 0 && cell.y >= 0;
        }

        internal static bool OnChest { get { return _onChest; } }
        private static int AnchorSlot { get { return _onChest ? ChestSlot : HeadSlot; } }

        /// <summary>
        /// ours is true when the UI is active and not bypassed, and it anchors the cells to the
        /// head. Otherwise, when the UI is active and OthersRows is true, they anchor to the chest.
        /// For example, active true, bypass true and OthersRows true give Holds true and _onChest
        /// true. _onChest keeps its last value while Holds is false.
        /// </summary>
        internal static bool Holds
        {
            get
            {
                if (Time.frameCount == _holdsFrame) return _holds;
                _holdsFrame = Time.frameCount;
                _holds = false;
                if (Wanted && Find())
                {
                    try
                    {
                        bool active = _activeGet();
                        bool ours = active && !_bypassGet();
                        _holds = ours || (active && OthersRows());
                        if (_holds) _onChest = !ours;
                    }
                    catch { _holds = false; }
                }
                if (_holds) _offSince = -1f;
                return _holds;
            }
        }

        /// <summary>
        /// Returns true at once when the cells are unwanted or Find failed. Otherwise it waits
        /// until Holds has been false for 3 seconds in a row. For example, Holds goes false at time
        /// 10, Released is false at 12.5 and true at 13. The clock only starts on the first read of
        /// Released.
        /// </summary>
        internal static bool Released
        {
            get
            {
                if (Holds) return false;
                if (!Wanted || !Find()) return true;
                if (_offSince < 0f) _offSince = Time.time;
                return Time.time - _offSince >= 3f;
            }
        }

        /// <summary>
        /// Hides the cells whenever the inventory is hidden, Holds is false, or the anchor cell is
        /// missing or inactive. The cells are built lazily and rebuilt if Rt was destroyed. Follow
        /// runs before Refresh for each cell.
        /// </summary>
        internal static void Update(InventoryGui gui)
        {
            Player p = Player.m_localPlayer;
            RectTransform head = null;
            if (gui != null && p != null && InventoryGui.IsVisible() && Holds)
                head = HeadCell(gui.m_playerGrid, p.GetInventory());
            if (head == null || !head.gameObject.activeInHierarchy)
            {
                Show(false);
                return;
            }
            if (_hugin == null || _hugin.Rt == null) Build(gui, head);
            if (_hugin == null) return;
            Show(true);
            // The CanvasGroup lookup is cached until HeadCell picks a different element, which
            // clears _headFadeLooked. The cells copy its alpha and so fade with the anchor.
            if (!_headFadeLooked)
            {
                _headFadeLooked = true;
                _headFade = head.GetComponent<CanvasGroup>();
            }
            float fade = _headFade != null ? _headFade.alpha : 1f;
            _munin.Follow(head, false, fade);
            _hugin.Follow(head, true, fade);
            _munin.Refresh(p);
            _hugin.Refresh(p);
        }

        /// <summary>
        /// SetActive is only called when the state actually changes.
        /// </summary>
        private static void Show(bool on)
        {
            if (_hugin != null && _hugin.gameObject.activeSelf != on) _hugin.gameObject.SetActive(on);
            if (_munin != null && _munin.gameObject.activeSelf != on) _munin.gameObject.SetActive(on);
        }

        /// <summary>
        /// Asks SlotCell where the anchor slot sits in the grid. The cached element is reused while
        /// its position matches, and otherwise m_elements is scanned for it. Returns null if
        /// SlotCell throws or no element sits at that position.
        /// </summary>
        private static RectTransform HeadCell(InventoryGrid grid, Inventory inv)
        {
            if (grid == null || inv == null) return null;
            int slot = AnchorSlot;
            Vector2i cell;
            try { cell = _cellOf(inv, slot); }
            catch { return null; }
            if (_head != null && _head.Position.x == cell.x && _head.Position.y == cell.y)
                return _head.transform as RectTransform;
            _head = null;
            _headFadeLooked = false;
            List<InventoryElement> all = Elements.GetValue(grid) as List<InventoryElement>;
            if (all == null) return null;
            foreach (InventoryElement el in all)
                if (el != null && el.Position.x == cell.x && el.Position.y == cell.y) { _head = el; break; }
            if (_head == null) return null;
            return _head.transform as RectTransform;
        }

        /// <summary>
        /// Kill runs first so a rebuild never leaves old cells behind. The cells are parented next
        /// to the anchor element and reuse its tooltip prefab when it has one.
        /// </summary>
        private static void Build(InventoryGui gui, RectTransform head)
        {
            Kill();
            Transform parent = head.parent;
            if (parent == null) return;
            GameObject tip = _head != null && _head.m_tooltip != null ? _head.m_tooltip.m_tooltipPrefab : null;
            _munin = ShoulderCell.Make(parent, true, Disc(), tip);
            _hugin = ShoulderCell.Make(parent, false, Disc(), tip);
        }

        /// <summary>
        /// Unity's Destroy is deferred, but the fields are cleared at once so the next Update
        /// rebuilds.
        /// </summary>
        internal static void Kill()
        {
            if (_hugin != null) UnityEngine.Object.Destroy(_hugin.gameObject);
            if (_munin != null) UnityEngine.Object.Destroy(_munin.gameObject);
            _hugin = null;
            _munin = null;
        }

        private static Sprite _disc;
        /// <summary>
        /// Builds a 256 by 256 white texture once, with an antialiased disc in its alpha channel.
        /// The edge coverage is clamp01(127 − d + 0.5), where d is the distance of the pixel centre
        /// from the middle. For example, d=0 gives alpha 255, d=127 gives about 127, and d≥127.5
        /// gives 0.
        /// </summary>
        internal static Sprite Disc()
        {
            if (_disc != null) return _disc;
            const int size = 256;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Color32[] px = new Color32[size * size];
            float inner = size / 2f - 1f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) - size / 2f, dy = (y + 0.5f) - size / 2f;
                    float cov = Mathf.Clamp01(inner - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(cov * 255f));
                }
            }
            tex.SetPixels32(px);
            // Generates mipmaps for the trilinear filter and drops the CPU copy of the pixels,
            // which makes the texture non-readable.
            tex.Apply(true, true);
            // HideAndDontSave keeps the texture and sprite out of scenes and out of unused-asset
            // unloading, so the cached _disc stays valid.
            tex.hideFlags = HideFlags.HideAndDontSave;
            _disc = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 400f);
            _disc.hideFlags = HideFlags.HideAndDontSave;
            return _disc;
        }

        internal static ItemDrop.ItemData Dragged(InventoryGui gui)
        {
            if (gui == null || DragItemField == null) return null;
            return DragItemField.GetValue(gui) as ItemDrop.ItemData;
        }

        /// <summary>
        /// SetupDragItem with null item and inventory cancels the drag. Its errors are swallowed.
        /// </summary>
        private static void EndDrag(InventoryGui gui)
        {
            try { SetupDrag.Invoke(gui, new object[] { null, null, 1 }); }
            catch { }
        }

        private static void Moved(InventoryGui gui)
        {
            if (gui != null) RavenFx.Own(gui.m_moveItemEffects, gui.transform.position, Quaternion.identity, null, 1f, -1);
        }

        /// <summary>
        /// Returns false only when there is no player or the dragged item is not a raven. Every
        /// other path returns true because the drop is handled here, even when it only shows a
        /// message.
        /// </summary>
        internal static bool DropRaven(InventoryGui gui)
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData it = Dragged(gui);
            bool munin;
            if (p == null || !RavenItem.IsRaven(it, out munin)) return false;
            Inventory src = DragInvField.GetValue(gui) as Inventory;
            // A raven dragged from the player's own grave is seated straight from the grave. If
            // that fails and the seat is already taken, the player gets a message instead.
            if (src != null && src != p.GetInventory() && GraveRavens.OwnGrave(src) && src.ContainsItem(it))
            {
                EndDrag(gui);
                if (RavenSeat.FromGrave(p, src, it, true)) Moved(gui);
                else if (RavenSeat.On(p, munin) != null)
                    RavenMsg.Center(p, munin ? Lang.T("На лівому плечі вже сидить Мунін.") : Lang.T("На правому плечі вже сидить Хугін."), 1);
                return true;
            }
            // A raven from any other container, or one no longer in the bag, is refused with a
            // message. The drag is left as it is so the item stays held.
            if (src != p.GetInventory() || !src.ContainsItem(it))
            {
                RavenMsg.Center(p, Lang.T("Спершу поклади ворона в сумку."), 1);
                return true;
            }
            EndDrag(gui);
            if (RavenSeat.Sit(p, it, false)) Moved(gui);
            return true;
        }

        /// <summary>
        /// A left click while dragging tries a drop. An occupied seat toggles on either button. An
        /// empty seat pulls a raven from the bag on a left click, and a right click on an empty
        /// seat does nothing.
        /// </summary>
        internal static void Clicked(bool munin, bool right)
        {
            InventoryGui gui = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            if (gui == null || p == null) return;
            if (!right && Dragged(gui) != null)
            {
                DropRaven(gui);
                return;
            }
            ItemDrop.ItemData seat = RavenSeat.On(p, munin);
            if (seat != null) RavenSeat.Toggle(p, seat);
            else if (!right) RavenSeat.ToggleFromBag(p, munin);
        }

        /// <summary>
        /// Only a raven dragged onto the player grid's anchor cell while Holds is true counts. A
        /// true result means DropRaven handled it.
        /// </summary>
        internal static bool SelectedOn(InventoryGui gui, InventoryGrid grid, Vector2i pos)
        {
            if (gui == null || grid != gui.m_playerGrid || !Holds) return false;
            ItemDrop.ItemData it = Dragged(gui);
            bool munin;
            if (!RavenItem.IsRaven(it, out munin)) return false;
            Vector2i cell;
            try { cell = _cellOf(grid.GetInventory(), AnchorSlot); }
            catch { return false; }
            if (cell.x != pos.x || cell.y != pos.y) return false;
            return DropRaven(gui);
        }

        /// <summary>
        /// Shoulder cell size, offsets and hover scale and speed. These are static fields, not
        /// consts, so they can be changed at runtime.
        /// </summary>
        internal static float Size = 30f;
        internal static float OutX = -10f;
        internal static float DownY = 2f;
        internal static float HoverScale = 1.25f;
        internal static float HoverSpeed = 12f;
    }
}
