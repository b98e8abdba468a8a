using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    // The feeder's own chest panel, drawn in the book's hand: the food store and the finds as two
    // grids cloned from the game's chest grid, a card per raven living at the feeder with three bars
    // (satiety, watch store, strength) and their notes, a ribbon that runs a bar's tip while the
    // pointer holds over it, and Take all for the finds. Click-to-take comes from the game's own
    // grid inputs; that is where its take/drop rules live.
    internal static class FeederUi
    {
        // The window's design size, on the inventory window's own paper.
        private const float DW = 2200f, DH = 1400f;
        // Fade in once the panel has settled: three frames of rest, or half a second.
        private const int StillFrames = 3;
        private const float StillWait = 0.5f, FadeIn = 0.1f;
        // Slot pitch of the food grid and of the finds grid.
        private const float FoodSlot = 125f, FindSlot = 118f;
        // The raven cards hang in the book's right margin.
        private const float CardX = 1344f, CardY = 236f, CardStep = 243f, CardW = 740f, CardH = 225f;
        private const float Gap = 16f;
        private const float MinFit = 0.55f;

        internal static float Width = 850f;
        private static GameObject _root;
        private static RectTransform _win;
        private static FeederView _feeder;
        private static InventoryGrid _food, _finds;
        private static TMP_Text _title, _badge, _hint, _ribbon, _button, _empty;
        private static readonly Card[] _cards = new Card[4];
        private static float _k = 0.5f;                            // scale over the 2200×1400 design
        private static CanvasGroup _hidden;                        // the game's chest grid, put away while ours shows
        private static float _hiddenAlpha = 1f;
        private static bool _hiddenRays = true;
        private static GameObject _otherChest;                     // the game's chest window, hidden while ours shows
        private static readonly HashSet<string> _told = new HashSet<string>();

        // The slot origins, in design pixels from the window's top-left: the food store's four across two rows, the finds' four across one.
        private static readonly float[] FoodX = { 132f, 271f, 410f, 549f }, FoodY = { 322f, 461f };
        private static readonly float[] FindX = { 201f, 341f, 481f, 621f }, FindY = { 890f };

        private static readonly FieldInfo DragItemF = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo CurrentF = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly FieldInfo ContainerGridF = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
        private static readonly FieldInfo ElementsF = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly FieldInfo GridRootF = AccessTools.Field(typeof(InventoryGrid), "m_gridRoot");
        private static readonly MethodInfo OnSelectedM = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
        private static readonly MethodInfo OnRightM = AccessTools.Method(typeof(InventoryGui), "OnRightClickItem");

        private static readonly Color Ink = new Color(0.23f, 0.14f, 0.07f, 1f), Light = new Color(0.95f, 0.86f, 0.66f, 1f);
        private static readonly Vector3[] _corners = new Vector3[4];

        // The window whose rows this grid sits in (the player's bag, or the chest it was using).
        private static RectTransform WindowOf(InventoryGrid grid, InventoryGrid other)
        {
            if (grid == null || other == null) return null;
            Transform t = grid.transform;
            while (t.parent != null && !other.transform.IsChildOf(t.parent)) t = t.parent;
            return t as RectTransform;
        }

        // Is this feeder's panel being shown? Layout's refresh asks, so it lets go when ours shows.
        internal static bool Showing(FeederView f) => f != null && _feeder == f;

        private static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log("Feeder window: " + s); }

        // ── content ────────────────────────────────────────────────────────────────────

        // A container was opened: if it is a feeder, show its own panel in place of the game's chest grid; otherwise put ours away.
        internal static void Opened(InventoryGui gui, Container c)
        {
            var feeder = c != null ? c.GetComponent<FeederView>() : null;
            if (feeder == null) { Close(); return; }
            try
            {
                float k = KFor(gui);
                // A different scale means the whole tree is rebuilt at the new `_k`. `_laid` must
                // be cleared too, because it holds elements of the grids being destroyed.
                // Otherwise `Lay` could match a stale first element and skip laying out the new
                // ones.
                if (_root != null && Mathf.Abs(k - _k) > 0.001f) { UnityEngine.Object.Destroy(_root); _root = null; _laid.Clear(); }
                if (_root == null) { _k = k; Build(gui); }
                if (_root == null) return;

                _feeder = feeder;
                _told.Clear();
                feeder.Sync(false);
                _root.SetActive(true); _root.transform.SetAsLastSibling();
                HideOtherChest(gui);
                Place(gui);
                // The panel starts invisible and lets clicks through until it settles, so it never
                // flashes at a wrong spot for a frame. `_openAt` uses unscaled time, so a paused
                // game still fades it in.
                _group.alpha = 0f; _group.blocksRaycasts = false; _still = 0; _openAt = Time.unscaledTime;
                // The game's chest grid is captured only once, while `_hidden` is null. A second
                // `Opened` without a `Close` would otherwise save our own zero alpha as the value
                // to restore, and the grid would stay invisible after we close.
                if (gui.m_container != null && _hidden == null)
                {
                    _hidden = gui.m_container.GetComponent<CanvasGroup>() ?? gui.m_container.gameObject.AddComponent<CanvasGroup>();
                    _hiddenAlpha = _hidden.alpha; _hiddenRays = _hidden.blocksRaycasts;
                    _hidden.alpha = 0f; _hidden.blocksRaycasts = false; _hidden.interactable = false;
                }
                _textAt = 0f;   // refresh the texts soon
            }
            catch (Exception e) { Log(e.ToString()); Close(); }
        }

        // The panel went away: put ours out and give back what it hid.
        internal static void Close()
        {
            _feeder = null;
            if (_root != null) _root.SetActive(false);
            if (_hidden != null) { _hidden.alpha = _hiddenAlpha; _hidden.blocksRaycasts = _hiddenRays; _hidden.interactable = _hiddenRays; _hidden = null; }
            // The game's chest window comes back only if the game still has a container open. If
            // the whole inventory was shut, it stays as the game left it, and `_otherChest` is
            // dropped either way.
            if (_otherChest != null) { var cur = InventoryGui.instance != null && CurrentF != null ? CurrentF.GetValue(InventoryGui.instance) as Container : null; if (cur != null) _otherChest.SetActive(true); _otherChest = null; }
        }

        // The game's chest window covers the feeder's; hide it while ours shows, by its real window.
        private static void HideOtherChest(InventoryGui gui)
        {
            var win = WindowOf(ContainerGridF != null ? ContainerGridF.GetValue(gui) as InventoryGrid : null, gui.m_playerGrid);
            // This is not hidden when the game's container sits inside that window, since hiding
            // it would take the `m_container` we already faded out with it. An already inactive
            // window is left alone, so `Close` never turns on something it did not turn off.
            if (win != null && !gui.m_container.IsChildOf(win) && win.gameObject.activeSelf) { win.gameObject.SetActive(false); _otherChest = win.gameObject; }
        }

        // ── refresh (per frame) ────────────────────────────────────────────────────────

        internal static void Tick(InventoryGui gui)
        {
            // The two null checks differ on purpose. ReferenceEquals is true only when no feeder
            // panel is open. The Unity `==` below also catches a feeder that was destroyed while
            // its panel was up, so that case closes instead of returning quietly.
            if (ReferenceEquals(_feeder, null)) return;
            if (_feeder == null) { Close(); return; }                       // the feeder is gone
            var cur = CurrentF != null ? CurrentF.GetValue(gui) as Container : null;
            if (!InventoryGui.IsVisible() || cur != _feeder.Box) { Close(); return; }   // the game put this panel out — let go too
            HideOtherChest(gui);
            var prev = _placed;                                             // did the panel move? then count the rest from then
            Place(gui);
            if (_group.alpha < 1f)                                          // holding back until the panel settles
            {
                // A move under 0.5 units, which is 0.25 squared, counts as still. `_placed.z`
                // holds `k*100`, so a scale change of 0.005 or more also resets the count.
                _still = (_placed - prev).sqrMagnitude < 0.25f ? _still + 1 : 0;
                // The fade starts after `StillFrames` still frames, or after `StillWait` seconds
                // at the latest, so a panel that keeps shifting still appears. With `FadeIn` of
                // 0.1 s, each frame adds `deltaTime/0.1` to alpha.
                if (_still >= StillFrames || Time.unscaledTime - _openAt > StillWait)
                { _group.alpha = Mathf.Min(1f, _group.alpha + Time.unscaledDeltaTime / FadeIn); _group.blocksRaycasts = true; }
            }
            var p = Player.m_localPlayer;
            var held = DragItemF != null ? DragItemF.GetValue(gui) as ItemDrop.ItemData : null;

            // Each part is tried on its own, so one failing does not blank the others. `Fail` logs
            // each kind only once per opening, since `_told` is cleared in `Opened`.
            try { _feeder.Sync(false); } catch (Exception e) { Fail("sync", e); }

            try { _food.UpdateInventory(_feeder.Box.GetInventory(), null, held); Lay(_food, FoodX, FoodY, FoodSlot); }
            catch (Exception e) { Fail("food", e); }
            try { _finds.UpdateInventory(_feeder.Finds, null, held); Lay(_finds, FindX, FindY, FindSlot); }
            catch (Exception e) { Fail("finds", e); }

            // Texts refresh at most four times a second of game time. `Opened` sets `_textAt` to
            // zero so the first frame fills them at once.
            if (Time.time >= _textAt) { _textAt = Time.time + 0.25f; try { Texts(p); } catch (Exception e) { Fail("texts", e); } }
            try { Hover(); } catch (Exception e) { Fail("hover", e); }
        }

        private static float _textAt, _openAt;
        private static Canvas _canvas;

        // Complain once per kind, then let it be (a repeat every frame would flood the log).
        private static void Fail(string what, Exception e) { if (_told.Add(what)) Log(what + ": " + e); }

        private static CanvasGroup _group;
        private static Vector3 _placed;
        private static int _still;

        // ── geometry: the panel, scale and place ───────────────────────────────────────

        private static RectTransform Put(Transform parent, string name, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // Design y counts downward from the top, so it becomes negative under the top-left
            // anchor.
            rt.anchoredPosition = new Vector2(x * _k, -y * _k);
            rt.sizeDelta = new Vector2(w * _k, h * _k);
            return rt;
        }

        private static Image Pic(Transform parent, string name, Sprite s, float x, float y, float w, float h)
        {
            var img = Put(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
            img.sprite = s; img.raycastTarget = false; img.preserveAspect = false;
            return img;
        }

        private static TMP_Text Text(Transform parent, string name, float x, float y, float w, float h, float size, Color color, TMP_FontAsset font, TextAlignmentOptions align)
        {
            var t = Put(parent, name, x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = size; t.color = color; t.alignment = align; t.raycastTarget = false; t.richText = true;
            t.textWrappingMode = TextWrappingModes.Normal; t.overflowMode = TextOverflowModes.Ellipsis;   // size can shrink in a narrow margin, never swell out of it
            // Auto-size may shrink the text by up to 4 points, never below 10, and never above the
            // given size.
            t.enableAutoSizing = true; t.fontSizeMax = size; t.fontSizeMin = Mathf.Max(10f, size - 4f);
            return t;
        }

        // ── build ───────────────────────────────────────────────────────────────────────

        private static void Build(InventoryGui gui)
        {
            // The game font must be ready before the first `Text` call reads `BookArt` fonts.
            RavenBook.EnsureGameFont();   // the game's font for the texts, before they are made
            _laid.Clear();
            var parent = gui.m_container != null ? gui.m_container.parent : gui.transform;
            _root = new GameObject("RavenWatch_Feeder", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _win = (RectTransform)_root.transform;
            _win.anchorMin = _win.anchorMax = new Vector2(0f, 1f); _win.pivot = new Vector2(0f, 1f);
            _win.sizeDelta = new Vector2(DW * _k, DH * _k);
            var bg = _root.AddComponent<Image>();
            // The background takes raycasts, so clicks on the panel do not fall through to the
            // grids beneath.
            bg.sprite = BookArt.Picture("feeder_bg"); bg.raycastTarget = true;       // blocks clicks through to the grids beneath us
            _group = _root.AddComponent<CanvasGroup>();

            _title = Text(_win, "Title", 190, 100, 1630, 92, 22, Light, BookArt.Heading, TextAlignmentOptions.Center);
            var badgeBox = Put(_win, "Badge", 1902, 84, 124, 124);
            _badge = Text(badgeBox, "Value", 0, 0, 124, 124, 17, Light, BookArt.Heading, TextAlignmentOptions.Center);
            Text(_win, "FoodLabel", 218, 224, 370, 50, 16, Light, BookArt.Heading, TextAlignmentOptions.Center).text = Lang.T("Корм");
            Text(_win, "FindsLabel", 166, 830, 290, 40, 15, Light, BookArt.Heading, TextAlignmentOptions.Center).text = Lang.T("Знахідки");
            _hint = Text(_win, "Hint", 770, 330, 520, 460, 14, Ink, BookArt.Italic, TextAlignmentOptions.TopLeft);
            _ribbon = Text(_win, "Ribbon", 175, 1226, 1700, 66, 15, Ink, BookArt.Body, TextAlignmentOptions.MidlineLeft);
            _ribbon.textWrappingMode = TextWrappingModes.NoWrap;                 // the ribbon's line stays on its own line

            // Take all: on the panel's own line.
            var tb = Put(_win, "TakeAll", 1914, 1228, 148, 64);
            var tg = tb.gameObject.AddComponent<Image>(); tg.color = new Color(1f, 1f, 1f, 0f);
            var bt = tb.gameObject.AddComponent<Button>(); bt.targetGraphic = tg; bt.onClick.AddListener(TakeAll);
            _button = Text(tb, "Label", 8, 0, 132, 64, 13, Light, BookArt.Heading, TextAlignmentOptions.Center);
            _button.text = Lang.T("Забрати все");

            for (int i = 0; i < 4; i++) _cards[i] = MakeCard(i);
            _empty = Text(_win, "NoRavens", 1374, 276, 680, 450, 15, Ink, BookArt.Italic, TextAlignmentOptions.Center);
            _empty.text = Lang.F("Поруч нема воронів, що живуть удома.\nЛиши ворона на жердині ({0}) до {1} м звідси.", RavenKeys.LabelOf("home"), Mathf.RoundToInt(Home.FeederReach));

            _food = Grid(gui, "Food");
            _finds = Grid(gui, "Finds");
            _canvas = _win.GetComponentInParent<Canvas>();
            _root.SetActive(false);
        }

        private sealed class Card
        {
            internal RectTransform Rt, Ghost;
            internal Image Portrait;
            internal TMP_Text Name;
            internal Image[] Fill = new Image[3];
            internal RectTransform[] Bar = new RectTransform[3];
            internal TMP_Text[] Num = new TMP_Text[3];
            internal string[] Tip = new string[3];
        }

        private static Card MakeCard(int i)
        {
            float y = CardY + CardStep * i;
            var c = new Card();
            // The ghost and the card share the same rect, so a ghost stands exactly where a card
            // would.
            c.Ghost = Pic(_win, "Ghost" + i, BookArt.Picture("feeder_ghost"), CardX - 5, y - 5, CardW + 20, CardH + 20).rectTransform;
            c.Rt = Pic(_win, "Card" + i, BookArt.Picture("feeder_card"), CardX - 5, y - 5, CardW + 20, CardH + 20).rectTransform;
            Transform t = c.Rt;
            var pic = Pic(t, "Portrait", null, 55, 55.5f, 124, 124); pic.preserveAspect = true; c.Portrait = pic;
            c.Name = Text(t, "Name", 245, 35, 324, 30, 14, Ink, BookArt.Heading, TextAlignmentOptions.MidlineLeft);
            c.Name.textWrappingMode = TextWrappingModes.NoWrap;
            float[] barY = { 82, 124, 166 }, numY = { 79, 121, 163 };
            for (int k = 0; k < 3; k++)
            {
                c.Bar[k] = Put(t, "Bar" + k, 237, 5 + barY[k], 380, 24);
                var fill = Pic(c.Bar[k], "Fill", null, 4, 4, 372, 16);
                fill.type = Image.Type.Filled; fill.fillMethod = Image.FillMethod.Horizontal; fill.fillOrigin = 0;
                c.Fill[k] = fill;
                c.Num[k] = Text(t, "Num" + k, 633, 5 + numY[k], 84, 30, 13, Ink, BookArt.Heading, TextAlignmentOptions.Center);   // the column's note
                c.Num[k].textWrappingMode = TextWrappingModes.NoWrap;
            }
            return c;
        }

        // ── the grids ────────────────────────────────────────────────────────────────────

        // Our own grids, cloned from the game's container grid, so the game's inputs — clicks,
        // right clicks, drags — drive them as they drive the chest's own grid.
        private static InventoryGrid Grid(InventoryGui gui, string name)
        {
            var src = ContainerGridF != null ? ContainerGridF.GetValue(gui) as InventoryGrid : null;
            if (src == null) throw new InvalidOperationException("no chest grid in the game");
            var go = UnityEngine.Object.Instantiate(src.gameObject, _win);
            go.name = "RavenWatch_" + name;
            var grid = go.GetComponent<InventoryGrid>();
            var root = GridRootF != null ? GridRootF.GetValue(grid) as RectTransform : null;
            // The cloned elements are removed from the end backwards while indexing by child.
            // `Destroy` is deferred to frame end, so the child count is steady during the loop.
            if (root != null) for (int i = root.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(root.GetChild(i).gameObject);   // drop the cloned elements; the grid builds its own at the next UpdateInventory
            // Scrolling is turned off because `Lay` places every slot at a fixed design position.
            foreach (var sr in go.GetComponentsInChildren<ScrollRect>(true)) sr.enabled = false;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f);
            // The clone covers the whole window from the top-left, so the slot coordinates in
            // `FoodX`/`FindX` map straight onto it.
            rt.anchoredPosition = Vector2.zero; rt.sizeDelta = _win.sizeDelta;
            if (root != null) { root.anchorMin = root.anchorMax = new Vector2(0f, 1f); root.pivot = new Vector2(0f, 1f); root.anchoredPosition = Vector2.zero; }
            // The game's own wiring: clicking a stack takes it, as clicking it in the chest grid does.
            if (OnSelectedM != null) grid.m_onSelected = (Action<InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier>)Delegate.CreateDelegate(typeof(Action<InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier>), gui, OnSelectedM);
            // Our grids take the same drop-onto-item rule as the chest grid they were cloned from.
            grid.CanDropDragOntoItem = src.CanDropDragOntoItem;   // drop-onto-items rule, as the chest's own grid has it
            if (OnRightM != null) grid.m_onRightClick = (Action<InventoryGrid, ItemDrop.ItemData, Vector2i>)Delegate.CreateDelegate(typeof(Action<InventoryGrid, ItemDrop.ItemData, Vector2i>), gui, OnRightM);
            return grid;
        }

        // Place a grid's elements on our own pitch, each centred on its slot and scaled to it.
        private static readonly Dictionary<InventoryGrid, InventoryElement> _laid = new Dictionary<InventoryGrid, InventoryElement>();

        private static void Lay(InventoryGrid grid, float[] xs, float[] ys, float slot)
        {
            var list = ElementsF != null ? ElementsF.GetValue(grid) as List<InventoryElement> : null;
            if (list == null || list.Count == 0) return;
            // Layout is cached by the identity of the first element. When the grid rebuilds its
            // elements, `list[0]` is a new object and the slots are laid out again. Unchanged
            // elements cost nothing per frame.
            if (_laid.TryGetValue(grid, out var first) && ReferenceEquals(first, list[0])) return;   // same elements as last time: already laid
            _laid[grid] = list[0];
            foreach (var e in list)
            {
                if (e == null) continue;
                int x = e.Position.x, y = e.Position.y;
                var rt = e.transform as RectTransform;
                // Positions beyond the design tables (four columns, two food rows, one finds row)
                // are left where the grid put them.
                if (rt == null || x >= xs.Length || y >= ys.Length) continue;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                // Elements are centred on their slot. For example, food slot (0,0) at `_k` 0.5
                // lands at ((132+62.5)·0.5, −(322+62.5)·0.5) = (97.25, −192.25).
                rt.anchoredPosition = new Vector2((xs[x] + slot * 0.5f) * _k, -(ys[y] + slot * 0.5f) * _k);
                // Each element is scaled to fill 86% of its slot. For example, a food slot of 125
                // at `_k` 0.5 gives want = 53.75. The `Max(1, …)` keeps a zero-width element from
                // dividing by zero.
                float want = slot * _k * 0.86f, have = Mathf.Max(1f, rt.rect.width);
                rt.localScale = Vector3.one * (want / have);
            }
        }

        // ── the panel's window: placed beside the player's bag ──

        // The scale this panel is built at: the room beside the bag, no narrower than 600 and no wider than Width.
        private static float KFor(InventoryGui gui)
        {
            var parent = gui.m_container != null ? gui.m_container.parent as RectTransform : null;
            float cw = parent != null ? ScreenIn(parent).width - 40f : Width;
            // The build scale is clamped between 600 and `Width` design-wide. With `Width` 850 and
            // `DW` 2200, `k` runs from 600/2200 ≈ 0.273 to 850/2200 ≈ 0.386.
            return Mathf.Min(Width, Mathf.Max(600f, cw)) / DW;
        }

        private static Rect ScreenIn(RectTransform parent)   // the parent's screen box, in its own coordinates
        {
            var cv = parent.GetComponentInParent<Canvas>();
            var root = cv != null ? cv.rootCanvas.transform as RectTransform : null;
            if (root == null) return parent.rect;
            var wc = _corners; root.GetWorldCorners(wc);
            var a = parent.InverseTransformPoint(wc[0]); var b = parent.InverseTransformPoint(wc[2]);
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }

        private static RectTransform BagWindow(InventoryGui gui)
        {
            var w = WindowOf(gui.m_playerGrid, ContainerGridF != null ? ContainerGridF.GetValue(gui) as InventoryGrid : null);   // search upward only
            // If the bag window is not found or not active, this falls back to `gui.m_player`.
            return w != null && w.gameObject.activeInHierarchy ? w : gui.m_player;
        }

        // The panel goes on the right of the player's window, top aligned with it, scaled to fit the
        // room (no less than MinFit); if the left side has more room and the right is too narrow, it goes there.
        private static void Place(InventoryGui gui)
        {
            var parent = _win.parent as RectTransform;
            if (parent == null) return;
            var pr = parent.rect;                                  // the parent's own box, in UI units
            var pwin = ScreenIn(parent);                           // the screen's box in the parent's coords
            float dw = DW * _k, dh = DH * _k;
            float k = 1f;
            float x = pwin.xMin + 40f, y = pwin.yMax - 60f;
            var bag = BagWindow(gui);
            if (bag != null)
            {
                var wc = _corners; bag.GetWorldCorners(wc);
                var bl = parent.InverseTransformPoint(wc[0]);      // window corners, in the parent's coords
                var tr = parent.InverseTransformPoint(wc[2]);
                float right = pwin.xMax - tr.x - 32f;              // screen room either side of the bag
                float left = bl.x - pwin.xMin - 32f;
                y = tr.y;
                // The right side wins when it fits at least `MinFit` of the width, or when it is
                // no smaller than the left. Otherwise the panel goes to the left, with its right
                // edge `Gap` short of the bag.
                if (right >= dw * MinFit || right >= left)
                { k = Mathf.Clamp(right / dw, MinFit, 1f); x = tr.x + Gap; }
                else
                { k = Mathf.Clamp(left / dw, MinFit, 1f); x = bl.x - Gap - dw * k; }
            }
            // The height fit comes last and may push `k` below `MinFit`, so the panel always fits
            // the screen vertically with 20 units to spare.
            k = Mathf.Min(k, (pwin.height - 20f) / dh);
            _win.localScale = new Vector3(k, k, 1f);
            // The `Max` keeps the clamp range valid when the panel is wider than the screen. In
            // that case it pins to the left edge.
            x = Mathf.Clamp(x, pwin.xMin, Mathf.Max(pwin.xMin, pwin.xMax - dw * k));
            // The pivot is top-left, so the top may go no lower than the panel's scaled height
            // above the screen bottom.
            y = Mathf.Clamp(y, pwin.yMin + dh * k, pwin.yMax);
            _win.anchoredPosition = new Vector2(x - pr.xMin, y - pr.yMax);
            // This records where the panel was placed for the settle test in `Tick`. Scale is
            // stored ×100 in z so small scale changes register.
            _placed = new Vector3(x, y, k * 100f);
        }

        // ── refresh ────────────────────────────────────────────────────────────────────

        private static string _ribbonIdle = "";

        private static void Texts(Player p)
        {
            var piece = _feeder.GetComponent<Piece>();               // the piece's name, in the game's language
            _title.text = piece != null ? Lang.Game(piece.m_name) : Lang.T("Годівниця");
            bool multied = _feeder.Feed > 1.001f;
            _badge.text = "×" + Lang.Num(_feeder.Feed, "0.##");
            _hint.text = Lang.T("Муніну — м'ясо, Хугіну — риба, ягоди, гриби, овочі й страви з них. Що поживніша їжа, то довше ворон ситий; вилітає на ворогів лише ситий.")
                + (multied ? Lang.F("\nТа сама їжа звідси насичує в {0} раза більше.", Lang.Num(_feeder.Feed, "0.##")) : "");

            var eaters = Home.EatersAt(_feeder.transform.position);   // ghosts stand in for the empty places while any raven lives here
            string need = null;
            for (int i = 0; i < 4; i++)
            {
                var c = _cards[i];
                bool on = i < eaters.Count;
                c.Rt.gameObject.SetActive(on);
                // Ghosts fill the unused card places only while at least one raven lives here.
                // With none, the "no ravens" text shows instead.
                c.Ghost.gameObject.SetActive(!on && eaters.Count > 0);
                if (!on) continue;

                var e = eaters[i];
                c.Portrait.sprite = BookArt.Portrait(e.Munin);
                c.Name.text = e.Name + " <size=80%><color=#7A5630>· " + e.State + "</color></size>";
                Set(c, 0, e.Sat / 100f, Mathf.RoundToInt(e.Sat).ToString(), ZoneBrush(e.Zone),
                    Lang.F("Ситість {0} — {1}{2}", Mathf.RoundToInt(e.Sat), e.ZoneWord, e.Fed ? "" : Lang.T(": голодний — не вилітає")));
                // A zero maximum gives an empty bar instead of dividing by zero.
                Set(c, 1, e.StoreMax > 0f ? e.Store / e.StoreMax : 0f, Mathf.FloorToInt(e.Store).ToString(), "brush-gold",
                    Lang.F("Запас варти {0}/{1}: ним він б'є ворогів", Mathf.FloorToInt(e.Store), Mathf.RoundToInt(e.StoreMax)));
                Set(c, 2, e.Max > 0f ? e.Strength / e.Max : 0f, Mathf.FloorToInt(e.Strength).ToString(),
                    e.Munin ? "brush-munin" : "brush-huginn",
                    Lang.F("Сила {0}/{1}", Mathf.FloorToInt(e.Strength), Mathf.RoundToInt(e.Max)) + (e.Fav.Length > 0 ? Lang.F(" · улюблене: {0}", e.Fav) : ""));

                // Only the first hungry raven is named, so the ribbon holds one line.
                if (!e.Fed && need == null) need = Lang.F("{0} голодний — додай {1}.", e.Name, e.Munin ? Lang.T("м'яса") : Lang.T("риби, ягід чи грибів"));
            }
            _empty.gameObject.SetActive(eaters.Count == 0);

            string last = _feeder.LastFind;
            // Priority: a hungry raven, then the last find, then "all fed" when ravens live here,
            // otherwise empty.
            _ribbonIdle = need ?? (last.Length > 0 ? Lang.F("Остання знахідка: {0}", Home.ItemName(last)) : (eaters.Count > 0 ? Lang.T("Усі ситі.") : ""));
            // The button is dimmed to 45% alpha when there are no finds, but it stays clickable.
            // `TakeAll` itself returns on an empty store.
            _button.color = _feeder.Finds.NrOfItems() > 0 ? Light : new Color(Light.r, Light.g, Light.b, 0.45f);
        }

        /// <summary>
        /// Zone 3 and up is fed, 2 is a warning, and anything lower is hungry.
        /// </summary>
        private static string ZoneBrush(int zone) => zone > 2 ? "brush-sat-ok" : zone == 2 ? "brush-sat-warn" : "brush-sat-hungry";

        private static void Set(Card c, int k, float fill, string num, string brush, string tip)
        {
            c.Fill[k].sprite = BookArt.Brush(brush);   // the bar's brush, colored by its state
            c.Fill[k].fillAmount = Mathf.Clamp01(fill);
            c.Num[k].text = num;
            c.Tip[k] = tip;
        }

        // Hover over a bar, or over its note: the column's tip, on the ribbon under the panel as the inventory window runs an item's.
        private static void Hover()
        {
            // A screen-space overlay canvas needs a null camera for the hit test. Other modes use
            // the canvas's camera.
            var cam = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay ? _canvas.worldCamera : null;
            var mp = (Vector2)Input.mousePosition;
            foreach (var c in _cards)
            {
                if (c == null || !c.Rt.gameObject.activeSelf) continue;
                for (int k = 0; k < 3; k++)
                    if (RectTransformUtility.RectangleContainsScreenPoint(c.Bar[k], mp, cam) || RectTransformUtility.RectangleContainsScreenPoint((RectTransform)c.Num[k].transform, mp, cam))
                    { _ribbon.text = c.Tip[k]; return; }
            }
            _ribbon.text = _ribbonIdle;
        }

        // ── Take all ─────────────────────────────────────────────────────────────────────

        private static void TakeAll()
        {
            var p = Player.m_localPlayer;
            if (p == null || _feeder == null || _feeder.Finds.NrOfItems() == 0) return;
            // Sync first so the claim and the move see current finds. If the claim is refused,
            // nothing is moved.
            _feeder.Sync(true);
            if (!_feeder.ClaimFinds()) return;
            p.GetInventory().MoveAll(_feeder.Finds);
        }
    }
}
