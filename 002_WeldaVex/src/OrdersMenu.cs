/*
 * Draws and runs a radial menu of ring sectors centred just above the middle of the screen. It has
 * two faces: orders (orders, tricks, perch, pouch, feeding, recall) and gifts (raven abilities and
 * power rings), laid out for one or two seated ravens. A single hidden MonoBehaviour is created on
 * first use and enabled only while the menu is open. Update handles closing, key rebinding, Esc,
 * right clicks and hold-and-release picking. OnGUI rebuilds the piece list when the seated ravens
 * or gift set change, refreshes each piece's text and state at most every 0.25 s, hit-tests the
 * mouse, and then routes input through Clicks or paints on Repaint. Pieces are sector angles in
 * degrees (0 up, clockwise) and radii in unscaled pixels; their textures are baked once per
 * geometry and scale into a shared cache, which Warm can fill ahead of time over several frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Only one instance exists, held in _inst and kept across scene loads. The component is
    /// disabled whenever the menu is closed, so Update, LateUpdate and OnGUI do no work then.
    /// </summary>
    internal class OrdersMenu : MonoBehaviour
    {
        /// <summary>
        /// A key held at least this long before release counts as hold-and-release: letting go
        /// picks the hovered piece, or closes on nothing. A shorter tap leaves the menu open for
        /// mouse use.
        /// </summary>
        private const float HoldSeconds = 0.3f;
        /// <summary>
        /// Lowest opacity of trick and chase pieces when the mouse is far from them; _trickAlpha
        /// eases between this value and 1.
        /// </summary>
        private const float FarAlpha = 0.3f;
        /// <summary>
        /// Half the side of the square background picture, in unscaled pixels. Every radius and
        /// offset in this class is multiplied by the scale s at draw time.
        /// </summary>
        private const float Plate = 352f;
        /// <summary>
        /// Inner and outer radius of the studded rim ring. Rim1 is also the limit of hit testing: a
        /// point beyond 358 scaled pixels counts as outside the menu.
        /// </summary>
        private const float Rim0 = 344f;
        private const float Rim1 = 358f;
        /// <summary>
        /// Radial band of order cells, from 148 to 318. SideIn is the inner radius of the pouch in
        /// the two-raven layout, which starts further out than the other order cells.
        /// </summary>
        private const float OrdIn = 148f, Out = 318f, SideIn = 196f;
        /// <summary>
        /// Trick columns are split radially into an inner cell (148 to 225) and an outer cell (229
        /// to 318), leaving a 4-pixel gap between the two tricks of a column.
        /// </summary>
        private const float TrickIn = 148f, TrickMid0 = 225f, TrickMid1 = 229f;
        /// <summary>
        /// Radius of the dark central disc. Feed pieces end at this radius, and the feeding popup
        /// is placed just below it.
        /// </summary>
        private const float Centre = 141f;
        /// <summary>
        /// Gift sectors start at radius 148. GiftMaxTwo and GiftMaxOne cap each gift's width in
        /// degrees for the two-raven and one-raven gift layouts; GiftMaxTwo is also reused as a
        /// pixel size and offset in DrawPiece and FeedPopup.
        /// </summary>
        private const float GiftIn = 148f, GiftMaxTwo = 26f, GiftMaxOne = 40f;
        /// <summary>
        /// Radial band of the power ring on the gifts face, inside the gift sectors and outside the
        /// central orders button.
        /// </summary>
        private const float PowerIn = 78f, PowerOut = 139f;
        /// <summary>
        /// Radius of the round button in the middle of the gifts face that switches back to the
        /// orders face.
        /// </summary>
        private const float OrdersBtn = 72f;
        /// <summary>
        /// Thin radial band of the satiety gauge arcs, just outside the dark disc.
        /// </summary>
        private const float HungerIn = 141.5f, HungerOut = 147.5f;
        /// <summary>
        /// Angular ranges in degrees for the pouch and trick columns. Two-raven layout: five
        /// columns of 12.9 degrees from 110, ending at 174.5, where the chase sector begins.
        /// One-raven layout: five columns of 35.68 degrees from 90.8, ending at 269.2, which is
        /// -90.8 on the far side of the bottom.
        /// </summary>
        private const float TwoPouch0 = 79f, TwoPouch1 = 107f;
        private const float TwoTricks0 = 110f, TwoTrick = 12.9f;
        private const float OnePouch0 = 45.4f, OnePouch1 = 87.8f;
        private const float OneTricks0 = 90.8f, OneTrick = 35.68f;
        /// <summary>
        /// Radial depth of the inner half of a split order cell. DrawPiece also uses it to find the
        /// middle of the outer half.
        /// </summary>
        internal const float CellDepth = 46f;
        /// <summary>
        /// Radial gap between the inner and outer halves of a split cell, so an outer half starts
        /// at 148 + 46 + 3 = 197.
        /// </summary>
        internal const float SplitGap = 3f;
        /// <summary>
        /// The satiety gauge runs from 128 degrees (below the horizontal, the empty end) up to 40
        /// degrees (the full end), with 1.6-degree gaps between its five zones; see ZoneArc.
        /// </summary>
        private const float ArcBottom = 128f;
        private const float ArcTop = 40f;
        private const float ArcGap = 1.6f;

        /// <summary>
        /// Singleton instance; OpenByKey or Warm creates it, and nothing here destroys it.
        /// </summary>
        private static OrdersMenu _inst;
        /// <summary>
        /// Frame on which Capture last changed a binding; JustBound reads it.
        /// </summary>
        private static int _boundFrame = -10;

        private bool _open;
        /// <summary>
        /// Time of the last Build refresh. Setting it to -1 forces the next Build to run regardless
        /// of the 0.25-second throttle.
        /// </summary>
        private float _built = -1f;
        /// <summary>
        /// Index into _pieces under the mouse, or negative for none; HitTest's -2 for a gap inside
        /// the rim is stored here as well.
        /// </summary>
        private int _hover = -1;
        /// <summary>
        /// Key that opened the menu and is watched for release. It becomes KeyCode.None once
        /// released, and is None from the start when the menu is opened from the radial menu.
        /// </summary>
        private KeyCode _key;
        private float _heldFor;
        /// <summary>
        /// Set by a left mouse press while the menu is open. Clicks acts on a mouse-up only when
        /// this flag is set.
        /// </summary>
        private bool _downIn;
        /// <summary>
        /// While _bindId is non-null the menu captures a key for that binding id, and Update routes
        /// keys to Capture. _bindName is the caption shown meanwhile.
        /// </summary>
        private string _bindId;
        private string _bindName;
        /// <summary>
        /// Raven whose feeding popup is open: -1 for none, 0 for the munin-false raven, 1 for
        /// munin. _feedHover is the hovered food index in that popup.
        /// </summary>
        private int _feedFor = -1, _feedHover = -1;
        /// <summary>
        /// Downward scroll of the food grid in scaled pixels; FeedPopup clamps it.
        /// </summary>
        private float _feedScroll;
        private float _trickAlpha = FarAlpha;

        /// <summary>
        /// True for the gifts face, false for the orders face.
        /// </summary>
        private bool _gifts;
        /// <summary>
        /// Layout rebuilds _pieces only when the current state differs from this record. A null
        /// _layoutSig forces a rebuild; _sigMode, _sigGifts and _sigIds hold the mode, face and
        /// gift id string last built.
        /// </summary>
        private string _layoutSig;
        private bool _sigGifts;
        private string _sigIds;
        private int _sigMode = -99;
        /// <summary>
        /// Time the gift lists were last requeried; -1 makes the next Layout requery them at once.
        /// </summary>
        private float _sigAt = -1f;
        /// <summary>
        /// Joined gift ids of both ravens. The field is reassigned only when its text changes, so
        /// Layout can detect a change with a reference comparison.
        /// </summary>
        private string _giftIds = "";
        /// <summary>
        /// Seating mode of the current pieces: 0 both ravens, 1 only the munin-false raven, 2 only
        /// the munin raven, -2 none.
        /// </summary>
        private int _mode = -1;
        private readonly List<Piece> _pieces = new List<Piece>();
        /// <summary>
        /// Gift abilities of each raven, as last found by GiftsOf.
        /// </summary>
        private readonly List<RavenAbility> _gH = new List<RavenAbility>();
        private readonly List<RavenAbility> _gM = new List<RavenAbility>();

        /// <summary>
        /// Set when the menu is opened from the radial menu. Input and drawing then wait while that
        /// menu is still shown, for up to 2 seconds after _radialAt.
        /// </summary>
        private bool _fromRadial;
        private float _radialAt;
        /// <summary>
        /// Frame of the last handled right click; a right-down reported on the very next frame is
        /// ignored.
        /// </summary>
        private int _rightFrame = -10;

        /// <summary>
        /// Per-raven values that Build fills, index 0 for the munin-false raven and 1 for munin:
        /// state text, state icon (0 shoulder, 1 perch, 2 away), satiety zone (-1 when not seated),
        /// satiety value, asleep flag and perch day text.
        /// </summary>
        private readonly string[] _state = new string[2];
        private readonly int[] _stateIcon = new int[2];
        private readonly int[] _zone = new int[2];
        private readonly float[] _sat = new float[2];
        /// <summary>
        /// Satiety value the gauge currently shows, eased toward _sat. A value of -1 makes the next
        /// Hunger call snap to the real value.
        /// </summary>
        private readonly float[] _satShown = { -1f, -1f };
        private readonly bool[] _asleep = new bool[2];
        private readonly string[] _perchDay = new string[2];

        /// <summary>
        /// Feeding popup data: a header text and five parallel lists with one entry per food, in
        /// the order FoodsNow adds them.
        /// </summary>
        private string _feedHead;
        private readonly List<Trust.Food> _foods = new List<Trust.Food>();
        private readonly List<int> _have = new List<int>();
        private readonly List<bool> _favKnown = new List<bool>();
        private readonly List<string> _foodLine = new List<string>();
        private readonly List<string> _haveText = new List<string>();

        /// <summary>
        /// Angular ranges of the three order slots on one side of the two-raven layout: 22 degrees
        /// each, with 2-degree gaps, from 6 to 76. Add mirrors them for the left side.
        /// </summary>
        private static readonly float[][] TwoOrders =
        {
            new[] { 6f, 28f }, new[] { 30f, 52f }, new[] { 54f, 76f },
        };
        /// <summary>
        /// Order slots for the one-raven layout: three 42.4-degree slots across the top, leaving a
        /// 2-degree gap centred on 0 between the second and third.
        /// </summary>
        private static readonly float[][] OneOrders =
        {
            new[] { -87.8f, -45.4f }, new[] { -43.4f, -1f }, new[] { 1f, 43.4f },
        };

        /// <summary>
        /// Maps some full order names from Orders.NamesSrc to shorter localisation keys for the
        /// narrow ring cells; Short falls back to the full name.
        /// </summary>
        private static readonly Dictionary<string, string> ShortNames = new Dictionary<string, string>
        {
            { "Кружляй наді мною", Lang.K("Кружляй") },
            { "Лети поруч", Lang.K("Поруч") },
            { "Падаючий лист", Lang.K("Листок") },
            { "Бриючий проліт", Lang.K("Над землею") },
        };

        /// <summary>
        /// IsOpen is false until an instance exists; Capturing is true only while a key binding is
        /// being captured.
        /// </summary>
        internal static bool IsOpen => _inst != null && _inst._open;
        internal static bool Capturing => IsOpen && _inst._bindId != null;
        /// <summary>
        /// True on the frame a binding was set or cleared, and on the frame after.
        /// </summary>
        internal static bool JustBound => Time.frameCount <= _boundFrame + 1;

        /// <summary>
        /// Opens the chosen face, or toggles. The key of the face already shown closes the menu;
        /// the other face's key switches face in place and restarts hold timing for the new key. A
        /// fresh open enables the component and clears release and click state, and Face resets the
        /// rest.
        /// </summary>
        internal static void OpenByKey(KeyCode key, bool gifts)
        {
            if (_inst == null)
            {
                GameObject go = new GameObject("RavenWatch_OrdersMenu");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _inst = go.AddComponent<OrdersMenu>();
            }
            if (_inst._open)
            {
                if (_inst._gifts == gifts)
                {
                    _inst.Close();
                    return;
                }
                _inst.Face(gifts);
                _inst._key = key;
                _inst._heldFor = 0f;
                return;
            }
            _inst.enabled = true;
            _inst._open = true;
            _inst._key = key;
            _inst._heldFor = 0f;
            _inst._downIn = false;
            _inst._fromRadial = false;
            _inst.Face(gifts);
        }

        internal static void CloseNow()
        {
            if (IsOpen) _inst.Close();
        }

        /// <summary>
        /// Reopens with no key to watch, so there is no hold-and-release. Update and OnGUI then
        /// wait until the radial menu closes or 2 seconds pass.
        /// </summary>
        internal static void OpenFromRadial(bool gifts)
        {
            if (IsOpen) _inst.Close();
            OpenByKey(KeyCode.None, gifts);
            _inst._fromRadial = true;
            _inst._radialAt = Time.unscaledTime;
        }

        /// <summary>
        /// Switches face and resets everything tied to the old one. Nulling _layoutSig and _sigAt
        /// makes the next Layout requery gifts and rebuild pieces, and _built = -1 forces Build.
        /// Hover, key capture and the feeding popup are dropped, the trick fade restarts dim, and
        /// the satiety gauge snaps instead of easing.
        /// </summary>
        private void Face(bool gifts)
        {
            _gifts = gifts;
            _layoutSig = null;
            _sigAt = -1f;
            _built = -1f;
            _hover = -1;
            _bindId = null;
            _feedFor = -1;
            _trickAlpha = FarAlpha;
            _satShown[0] = _satShown[1] = -1f;
        }

        /// <summary>
        /// Both values are read through Shields.
        /// </summary>
        internal static int ClosedFrame = -10;
        internal static bool ClickHeld;
        /// <summary>
        /// Records the close frame and whether a mouse button is still down, then disables the
        /// component so no Update or OnGUI runs until the next open.
        /// </summary>
        private void Close()
        {
            _open = false;
            _key = KeyCode.None;
            _bindId = null;
            _feedFor = -1;
            ClosedFrame = Time.frameCount;
            ClickHeld = MouseHeld();
            enabled = false;
        }

        /// <summary>
        /// With useGUILayout off, Unity skips the layout pass for this component's OnGUI; OnGUI
        /// also returns early on Layout events.
        /// </summary>
        private void Awake()
        {
            useGUILayout = false;
        }

        /// <summary>
        /// Checks for a held left or right mouse button through RavenKeys first, then the legacy
        /// Input API, which Unity throws from when only the newer input system is active. Any
        /// exception counts as not held.
        /// </summary>
        private static bool MouseHeld()
        {
            if (RavenKeys.Held(KeyCode.Mouse0) || RavenKeys.Held(KeyCode.Mouse1)) return true;
            try
            {
                return Input.GetMouseButton(0) || Input.GetMouseButton(1);
            }
            catch { return false; }
        }

        /// <summary>
        /// True while the menu is open and on the frame it closed plus the next. After that it
        /// stays true for as long as the mouse button that was down at close remains down; once
        /// that button is released, ClickHeld clears and stays false.
        /// </summary>
        internal static bool Shields
        {
            get
            {
                if (IsOpen || Time.frameCount <= ClosedFrame + 1) return true;
                if (ClickHeld && !MouseHeld()) ClickHeld = false;
                return ClickHeld;
            }
        }

        /// <summary>
        /// Per-frame handling of keys and right clicks while open; left clicks and drawing happen
        /// in OnGUI.
        /// </summary>
        private void Update()
        {
            if (!_open) return;
            Player p = Player.m_localPlayer;
            // After an open from the radial menu, the menu stays inert while that menu is still
            // shown, but only for 2 seconds of unscaled time. After that the normal close checks
            // below apply.
            if (_fromRadial)
            {
                if (Hud.InRadial() && Time.unscaledTime - _radialAt < 2f) return;
                _fromRadial = false;
            }

            // Closes when there is no local player or it is dead, or when the raven book, radial
            // menu, inventory, main menu, map or console is showing.
            if (p == null || p.IsDead() || RavenBook.IsOpen || Hud.InRadial() ||
                InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() ||
                Console.IsVisible())
            {
                Close();
                return;
            }

            // During key capture all other handling is skipped, including Esc, which Capture
            // handles itself.
            if (_bindId != null)
            {
                Capture();
                return;
            }

            // Esc first closes an open feeding popup, and closes the whole menu only on a second
            // press.
            if (RavenKeys.Down(KeyCode.Escape) || OldEsc())
            {
                if (_feedFor >= 0) _feedFor = -1;
                else Close();
                return;
            }

            // Right clicks are acted on here; Clicks only swallows right-button GUI events. The
            // frame guard handles a right-down reported on two consecutive frames once.
            if (RightDown() && Time.frameCount > _rightFrame + 1)
            {
                _rightFrame = Time.frameCount;
                RightClick();
                // RightClick may have closed the menu or started key capture; the hold logic below
                // must not run then.
                if (!_open || _bindId != null) return;
            }

            // Time is added only while the opening key is still held, at most 0.05 s per frame, so
            // one long frame stall cannot turn a tap into a hold.
            if (_key != KeyCode.None && RavenKeys.Held(_key)) _heldFor += Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            // On release the key stops being watched. Example: held 0.4 s and released over a
            // piece, the piece is picked; released off every piece, the menu closes. A 0.2 s tap
            // does neither, and the menu stays open for clicking.
            if (_key != KeyCode.None && !RavenKeys.Held(_key))
            {
                bool longHold = _heldFor >= HoldSeconds;
                _key = KeyCode.None;
                if (longHold)
                {
                    if (_hover >= 0) Pick(_hover);
                    else Close();
                }
            }
        }

        /// <summary>
        /// Runs each frame during key capture. Esc cancels without changing anything, and Backspace
        /// or Delete clears the binding. Otherwise the first key from the capture list that went
        /// down this frame is bound, with whatever modifiers RavenKeys reports as held. The key
        /// that opened the menu and the main keys of the orders and gifts menus are never accepted.
        /// _boundFrame marks each change for JustBound.
        /// </summary>
        private void Capture()
        {
            if (RavenKeys.Down(KeyCode.Escape)) { _bindId = null; return; }
            if (RavenKeys.Down(KeyCode.Backspace) || RavenKeys.Down(KeyCode.Delete))
            {
                RavenKeys.Set(_bindId, BepInEx.Configuration.KeyboardShortcut.Empty);
                _bindId = null; _boundFrame = Time.frameCount; return;
            }

            // The capture key list is fetched once into a static field and reused afterwards.
            if (_captureKeys == null) _captureKeys = RavenBook.CaptureKeys();
            foreach (KeyCode k in _captureKeys)
            {
                if (RavenKeys.Down(k) && k != _key && k != RavenKeys.Get("orders").MainKey && k != RavenKeys.Get("gifts").MainKey)
                {
                    RavenKeys.Set(_bindId, new BepInEx.Configuration.KeyboardShortcut(k, RavenKeys.HeldModifiers(k)));
                    _boundFrame = Time.frameCount;
                    _bindId = null;
                    break;
                }
            }
        }

        private static KeyCode[] _captureKeys;

        /// <summary>
        /// Esc through the legacy Input API, treated as not pressed if that API throws.
        /// </summary>
        private static bool OldEsc()
        {
            try { return Input.GetKeyDown(KeyCode.Escape); } catch { return false; }
        }

        /// <summary>
        /// A right press through RavenKeys or the legacy Input API, treated as not pressed if that
        /// API throws.
        /// </summary>
        private static bool RightDown()
        {
            if (RavenKeys.Down(KeyCode.Mouse1)) return true;
            try { return Input.GetMouseButtonDown(1); } catch { return false; }
        }

        /// <summary>
        /// Right click order: an open feeding popup closes first. Over a piece with a key id,
        /// capture starts for that id, titled with the raven's name for order, trick, here and gift
        /// pieces. Over a piece without a key id, nothing happens. Anywhere else, including gaps
        /// inside the rim, the menu closes.
        /// </summary>
        private void RightClick()
        {
            if (_feedFor >= 0) { _feedFor = -1; return; }

            int i = _hover;
            if (i >= 0 && i < _pieces.Count)
            {
                Piece bindPc = _pieces[i];
                if (bindPc.KeyId == null) return;
                _bindId = bindPc.KeyId;
                _bindName = (bindPc.Kind == Kind.Trick || bindPc.Kind == Kind.Order || bindPc.Kind == Kind.Here || bindPc.Kind == Kind.Gift ? Plugin.RavenName(bindPc.Munin) + ": " : "") + bindPc.Title;
                _built = -1f;
                return;
            }
            Close();
        }

        /// <summary>
        /// Runs after every Update call, so while the menu is open the cursor is unlocked and
        /// visible each frame even if another script's Update changed it.
        /// </summary>
        private void LateUpdate()
        {
            if (!_open) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Decides which pieces exist. The mode comes from which ravens are seated, and on the
        /// gifts face the gift lists are requeried at most every 0.25 s. The piece list is rebuilt
        /// only when mode, face or gift ids differ from the last build; a rebuild also clears hover
        /// and forces a Build, because new pieces start with no text.
        /// </summary>
        private void Layout(Player p)
        {
            bool hO = RavenSeat.On(p, false) != null, hM = RavenSeat.On(p, true) != null;
            // Example: both seated gives 0, only the munin-false raven 1, only the munin raven 2,
            // neither -2, which yields an empty piece list and a notice in OnGUI.
            int mode = hO && hM ? 0 : hO ? 1 : hM ? 2 : -2;

            if (_gifts && Time.unscaledTime - _sigAt >= 0.25f)
            {
                _sigAt = Time.unscaledTime;
                GiftsOf(p, false, _gH);
                GiftsOf(p, true, _gM);
                string ids = Ids(_gH) + "/" + Ids(_gM);
                // Reassigning only on change keeps the same string reference while ids are stable,
                // which the ReferenceEquals test below relies on.
                if (ids != _giftIds) _giftIds = ids;
            }

            if (_layoutSig != null && mode == _sigMode && _gifts == _sigGifts &&
                (!_gifts || ReferenceEquals(_giftIds, _sigIds))) return;
            _sigMode = mode; _sigGifts = _gifts; _sigIds = _giftIds;
            _layoutSig = "set";
            _mode = mode;
            _hover = -1;
            if (_gifts) GiftPieces(mode, _gH, _gM, _pieces);
            else Pieces(mode, _pieces);
            _built = -1f;
        }

        /// <summary>
        /// Fills the list with a raven's non-passive, non-stub, shown abilities, or leaves it empty
        /// when that raven is not seated. Two passes put the abilities with ids hstrike and mstrike
        /// first and everything else after, each pass in RavenAbilities.All order.
        /// </summary>
        private static void GiftsOf(Player p, bool munin, List<RavenAbility> into)
        {
            into.Clear();
            if (p == null || RavenSeat.On(p, munin) == null) return;
            for (int pass = 0; pass < 2; pass++)
            foreach (var a in RavenAbilities.All)
            {
                if (a.Munin != munin || a.Passive || RavenAbilities.Stub(a)) continue;
                if (!RavenAbilities.Shown(a)) continue;
                if (((a.Id == "hstrike" || a.Id == "mstrike")) != (pass == 0)) continue;
                into.Add(a);
            }
        }

        /// <summary>
        /// Joins ids with a comma after each one, so ids a and b give "a,b,".
        /// </summary>
        private static string Ids(List<RavenAbility> list)
        {
            string s = "";
            foreach (var a in list) s += a.Id + ",";
            return s;
        }

        /// <summary>
        /// Lays out the gifts face. With both ravens, each raven's gifts fill a 168-degree row
        /// centred on 90 degrees (right for munin false, mirrored left for munin) over a
        /// 4-to-176-degree power ring. With one raven, a 300-degree row is centred on the top over
        /// a nearly full power ring. The orders button is added last and covers the whole circle
        /// out to radius 72. Mode -2 leaves the list empty.
        /// </summary>
        private static void GiftPieces(int mode, List<RavenAbility> h, List<RavenAbility> m, List<Piece> into)
        {
            into.Clear();
            if (mode == 0)
            {
                GiftRow(into, false, h, 90f, 168f, GiftMaxTwo, 1f);
                GiftRow(into, true, m, 90f, 168f, GiftMaxTwo, -1f);
                Add(into, Kind.Power, false, 0, 4f, 176f, PowerIn, PowerOut, 1f);
                Add(into, Kind.Power, true, 0, 4f, 176f, PowerIn, PowerOut, -1f);
            }
            else if (mode == 1 || mode == 2)
            {
                bool one = mode == 2;
                GiftRow(into, one, one ? m : h, 0f, 300f, GiftMaxOne, 1f);
                Add(into, Kind.Power, one, 0, -178f, 178f, PowerIn, PowerOut, 1f);
            }
            else return;
            Add(into, Kind.ToOrders, false, 0, -180f, 180f, 0f, OrdersBtn, 1f);
        }

        /// <summary>
        /// Spreads the gifts over span degrees around the centre angle with 2-degree gaps, each as
        /// wide as fits but no wider than widest. Example: 4 gifts, span 168, widest 26: (168 - 6)
        /// / 4 = 40.5 is capped to 26, the total is 110, and the sectors start at 35, 63, 91 and
        /// 119 degrees.
        /// </summary>
        private static void GiftRow(List<Piece> into, bool munin, List<RavenAbility> gifts,
                                    float around, float span, float widest, float side)
        {
            int c = gifts.Count;
            if (c == 0) return;
            float w = Mathf.Min(widest, (span - (c - 1) * 2f) / c);
            float total = c * w + (c - 1) * 2f;
            float a0 = around - total * 0.5f;
            // For a row centred on the top, the slots are rotated so the first gift lands in the
            // middle slot. With 5 gifts gift0 is 2, so gifts 0 to 4 take slots 2, 3, 4, 0, 1,
            // which puts gift 0 at -20 to 20 degrees when each gift is 40 wide.
            int gift0 = Mathf.Abs(around) < 1f ? (c - 1) / 2 : 0;
            for (int i = 0; i < c; i++)
            {
                float g0 = a0 + ((gift0 + i) % c) * (w + 2f);
                Add(into, Kind.Gift, munin, 0, g0, g0 + w, GiftIn, Out, side).Gift = gifts[i];
            }
        }

        /// <summary>
        /// Lays out the orders face: two mirrored halves in mode 0, one full-ring layout in modes 1
        /// and 2, and nothing for -2.
        /// </summary>
        private static void Pieces(int mode, List<Piece> into)
        {
            into.Clear();
            if (mode == 0) { Half(into, false, 1f); Half(into, true, -1f); }
            else if (mode == 1 || mode == 2) One(into, mode == 2);
        }

        /// <summary>
        /// Creates a sector and appends it. A negative side mirrors it across the vertical axis:
        /// angles 6 to 28 become -28 to -6, keeping A0 below A1.
        /// </summary>
        private static Piece Add(List<Piece> into, Kind k, bool munin, int order,
                                 float a0, float a1, float r0, float r1, float side)
        {
            var pc = new Piece { Kind = k, Munin = munin, Order = order, R0 = r0, R1 = r1 };
            if (side > 0) { pc.A0 = a0; pc.A1 = a1; }
            else { pc.A0 = -a1; pc.A1 = -a0; }
            into.Add(pc);
            return pc;
        }

        /// <summary>
        /// Splits one angular slot into an inner Order cell from 148 to 194 and an outer cell of
        /// outKind from 197 to 318. Both are flagged Inner or Outer so DrawPiece places their icons
        /// and text differently.
        /// </summary>
        private static void Split(List<Piece> into, Kind outKind, int outOrder, int inOrder,
                                  bool munin, float a0, float a1, float side)
        {
            float mid = OrdIn + CellDepth;
            var inner = Add(into, Kind.Order, munin, inOrder, a0, a1, OrdIn, mid, side);
            inner.Inner = true;
            var outer = Add(into, outKind, munin, outOrder, a0, a1, mid + SplitGap, Out, side);
            outer.Outer = true;
        }

        /// <summary>
        /// Fills the three order slots. The first holds order 3 across the full depth. The second
        /// is split into order 2 inside and order 1 outside. The third is split into the perch cell
        /// inside (order -1, which Build routes to PerchPiece) and the Here cell outside.
        /// </summary>
        private static void OrderPieces(List<Piece> into, bool munin, float[][] at, float side)
        {
            Add(into, Kind.Order, munin, 3, at[0][0], at[0][1], OrdIn, Out, side);
            Split(into, Kind.Order, 1, 2, munin, at[1][0], at[1][1], side);
            Split(into, Kind.Here, 0, -1, munin, at[2][0], at[2][1], side);
        }

        /// <summary>
        /// One raven's half of the two-raven orders face, mirrored by side. Each of the five trick
        /// columns holds trick i inside and trick 5 + i outside, so Orders.Tricks must have at
        /// least ten entries. Only the munin-false call adds the shared chase sector straddling the
        /// bottom (174.5 to 185.5) and the recall sector across the top, both unmirrored.
        /// </summary>
        private static void Half(List<Piece> into, bool munin, float side)
        {
            OrderPieces(into, munin, TwoOrders, side);
            Add(into, Kind.Pouch, munin, 0, TwoPouch0, TwoPouch1, SideIn, Out, side);
            for (int i = 0; i < 5; i++)
            {
                float a0 = TwoTricks0 + i * TwoTrick, a1 = a0 + TwoTrick;
                Add(into, Kind.Trick, munin, Orders.Tricks[i], a0, a1, OrdIn, TrickMid0, side);
                Add(into, Kind.Trick, munin, Orders.Tricks[5 + i], a0, a1, TrickMid1, Out, side);
            }
            Add(into, Kind.Return, munin, 0, 56f, 138f, 14f, PowerOut, side);
            Add(into, Kind.Feed, munin, 0, 140f, 179f, 92f, Centre, side);

            if (munin) return;
            Add(into, Kind.Chase, false, 14, 174.5f, 185.5f, OrdIn, Out, 1f);
            Add(into, Kind.Recall, false, 0, -52f, 52f, 62f, PowerOut, 1f);
        }

        /// <summary>
        /// Full-ring layout for a single raven. The orders run from the upper left across the top
        /// and the pouch sits on the right; the ten tricks run in five columns from 90.8 degrees
        /// around the bottom to -90.8. The return sector fills the centre except at the bottom,
        /// where the feed sector sits in that gap.
        /// </summary>
        private static void One(List<Piece> into, bool munin)
        {
            OrderPieces(into, munin, OneOrders, 1f);
            Add(into, Kind.Pouch, munin, 0, OnePouch0, OnePouch1, OrdIn, Out, 1f);
            for (int i = 0; i < 5; i++)
            {
                float a0 = OneTricks0 + i * OneTrick, a1 = a0 + OneTrick;
                Add(into, Kind.Trick, munin, Orders.Tricks[i], a0, a1, OrdIn, TrickMid0, 1f);
                Add(into, Kind.Trick, munin, Orders.Tricks[5 + i], a0, a1, TrickMid1, Out, 1f);
            }
            Add(into, Kind.Return, munin, 0, -136f, 136f, 14f, PowerOut, 1f);
            Add(into, Kind.Feed, munin, 0, 140f, 220f, 94f, Centre, 1f);
        }

        /// <summary>
        /// Refreshes the text, state and action of every piece, at most every 0.25 s of unscaled
        /// time unless _built was reset to -1. Each piece first goes back to usable, with no marks
        /// and no cached hover text. Its Act is created once and kept; actions that need the player
        /// fetch it when run. After the per-kind pass, Build derives labels and cooldown text,
        /// refreshes per-raven state and, with the feeding popup open, the food list.
        /// </summary>
        private void Build(Player p)
        {
            if (Time.unscaledTime - _built < 0.25f) return;
            _built = Time.unscaledTime;

            foreach (Piece pc in _pieces)
            {
                pc.Usable = true;
                pc.Now = pc.Glow = pc.Stays = false;
                pc.CoolLeft = 0f;
                pc.Info = null;

                var munin = pc.Munin;
                var item = RavenSeat.On(p, munin);
                string nm = Plugin.RavenName(munin);

                switch (pc.Kind)
                {
                    case Kind.Order:
                        // Order cells with a negative order are the perch cell.
                        if (pc.Order < 0) PerchPiece(p, pc, item);
                        else OrderPiece(p, pc, pc.Order);
                        break;

                    case Kind.Here:
                        HerePiece(p, pc, item);
                        break;

                    case Kind.Trick:
                        OrderPiece(p, pc, pc.Order);
                        pc.KeyId = RavenKeys.TrickId(munin, pc.Order);
                        pc.KeyLabel = RavenKeys.LabelOf(pc.KeyId);
                        break;

                    case Kind.Chase:
                        // Chase is given to both ravens at once. Orders.WhyBoth supplies the
                        // reason it cannot be given; otherwise the subtitle shows the per-raven
                        // price, and the cooldown shown is the longer of the two ravens'.
                        var why = Orders.WhyBoth(p, 14);
                        pc.Title = Lang.T("Догонялки");
                        pc.Sub = why ?? Lang.F("обидва, кожному: {0}", Orders.PriceText(false, 14));
                        pc.Desc = Orders.Desc[14];
                        pc.Usable = why == null;
                        pc.Now = Orders.Of(p, false) == 14;
                        pc.CoolLeft = Mathf.Max(Orders.LeftOf(false, 14), Orders.LeftOf(true, 14));
                        pc.CoolAll = Orders.WaitOf(14);
                        if (pc.Act == null) pc.Act = () => { var pl = Player.m_localPlayer; if (pl != null) Orders.GiveBoth(pl, 14); };
                        break;

                    case Kind.Gift:
                        var ga = pc.Gift;
                        pc.Title = GiftTitle(ga);
                        pc.Sub = RavenSkills.Status(ga);
                        pc.Desc = ga.Short;
                        pc.Usable = RavenSkills.UsableNow(ga);
                        // Only the light and dome gifts have an on state to mark.
                        pc.Now = (ga.Id == "light" && RavenLight.On(p)) || (ga.Id == "dome" && Dome.Mine());
                        pc.CoolLeft = RavenSkills.LeftOf(ga.Id);
                        // Kept at least 1 second, so the cooldown fraction CoolLeft / CoolAll in
                        // DrawPiece stays finite.
                        pc.CoolAll = Mathf.Max(1f, RavenSkills.CooldownSeconds(ga.Id));
                        pc.KeyId = ga.Id;
                        pc.KeyLabel = RavenKeys.LabelOf(ga.Id);
                        if (pc.Act == null) pc.Act = () => RavenSkills.Use(ga);
                        break;

                    case Kind.Power:
                        pc.Title = Lang.F("Сила {0}", munin ? Lang.T("Муніна") : Lang.T("Хугіна"));
                        pc.Sub = item == null ? Lang.T("нема на плечі")
                            : Lang.F("{0} з {1}", Power.Current(munin), Mathf.RoundToInt(Power.MaxWorn(munin)));
                        pc.Desc = Lang.T("Дари беруть його силу: кільце наповнене стільки, скільки її є зараз.");
                        break;

                    case Kind.ToOrders:
                        pc.Title = Lang.T("Накази");
                        pc.Sub = Lang.T("поруч · кружляй · облетіти · туди · жердина · трюки");
                        pc.Desc = Lang.F("Повернути коло на накази: куди ворон летить і що робить. Їхня власна клавіша — {0}.", RavenKeys.Label(RavenKeys.Get("orders")));
                        pc.Stays = true;
                        // Stays keeps the menu open when this piece is picked, so the switch back
                        // to orders happens in place.
                        if (pc.Act == null) pc.Act = () => { if (_inst != null) _inst.Face(false); };
                        break;

                    case Kind.Pouch:
                        bool pouchOn = RavenPouch.Worn(item);
                        string contents = pouchOn ? RavenPouch.Describe(item) : "";
                        pc.Title = Lang.T("Торба");
                        pc.Sub = !pouchOn
                            ? Lang.F("на {0} нема торби", munin ? Lang.T("Муніні") : Lang.T("Хугіні"))
                            : contents.Length > 0 ? contents : Lang.T("порожня");
                        pc.Desc = Lang.F("Відкрити торбу поруч із сумкою: поклади їжу (до {0} шматків). Голодний ворон поїсть із неї сам.", 5);
                        pc.Usable = pouchOn;
                        if (pc.Act == null)
                        {
                            bool m = munin;
                            pc.Act = () =>
                            {
                                var pl = Player.m_localPlayer;
                                var msg = RavenPouch.Open(pl, m);
                                if (msg != null && pl != null) RavenMsg.Center(pl, msg, 1);
                            };
                        }
                        break;

                    case Kind.Recall:
                        pc.Title = Lang.T("Відкликати");
                        pc.Sub = Lang.T("усіх — звідусіль");
                        pc.Desc = Lang.T("Кожен ворон кидає, що робить, злітає з жердини й летить тобі на плече.");
                        if (pc.Act == null) pc.Act = () => Perches.AllHome(Player.m_localPlayer);
                        break;

                    case Kind.Return:
                        // Return is usable only when the raven is on a perch or busy with an
                        // order. Its action takes a perched raven off through Perches.Order, and
                        // otherwise calls Orders.Return.
                        bool onPerch = item != null && Perches.On(item);
                        bool busy = Orders.Busy(p, munin);
                        pc.Title = Lang.F("Повернути {0}", munin ? Lang.T("Муніна") : Lang.T("Хугіна"));
                        pc.Sub = item == null ? Lang.T("нема на плечі") : onPerch ? Lang.T("з жердини") : busy ? Orders.BusyText(p, munin) : Lang.T("уже на плечі");
                        pc.Desc = Lang.F("Кидає наказ чи злітає з жердини й летить на плече. Безкоштовно. Наповнення — його сила: {0} з {1}.",
                            Power.Current(munin), Mathf.RoundToInt(Power.MaxWorn(munin)));
                        pc.Usable = onPerch || busy;
                        if (pc.Act == null) pc.Act = () =>
                        {
                            var pl = Player.m_localPlayer;
                            if (pl == null) return;
                            var it = RavenSeat.On(pl, munin);
                            if (it != null && Perches.On(it)) Perches.Order(pl, munin);
                            else Orders.Return(pl, munin);
                        };
                        break;

                    case Kind.Feed:
                        // A raven above 90 satiety is marked full: the piece glows, its
                        // description changes and its icon is greyed, but it stays usable while
                        // the raven is seated.
                        bool full = item != null && Satiety.Value(item) > 90f;
                        pc.Title = Lang.F("Погодувати {0}", munin ? Lang.T("Муніна") : Lang.T("Хугіна"));
                        pc.Sub = item == null ? Lang.T("нема на плечі")
                            : Satiety.ZoneWord(item) + " · " + Mathf.RoundToInt(Satiety.Value(item));
                        pc.Desc = full ? Lang.F("{0} об'ївся: більше не влізе.", nm) : Lang.T("Вибрати їжу з сумки.");
                        pc.Glow = full;
                        pc.Usable = item != null;
                        pc.Stays = true;
                        int k = munin ? 1 : 0;
                        // Picking a feed piece toggles the popup for that raven, or switches to it
                        // if the other raven's popup is open. It also resets the scroll and forces
                        // Build, which fills the food list.
                        if (pc.Act == null) pc.Act = () => { _feedFor = _feedFor == k ? -1 : k; _feedScroll = 0f; _built = -1f; };
                        break;
                }
            }

            // Second pass, once every piece has its state. Active order, here, pouch and gift
            // pieces get a second line sized from _s, and cooldowns over half a second get text.
            foreach (Piece pc in _pieces)
            {
                pc.Label = pc.Now && (pc.Kind == Kind.Order || pc.Kind == Kind.Here || pc.Kind == Kind.Pouch || pc.Kind == Kind.Gift)
                    ? Lang.F("{0}\n<size={1}><color=#FFD98A>● зараз</color></size>", pc.Title, Mathf.RoundToInt(10f * _s))
                    : pc.Title;
                // Tricks show whole seconds rounded up; other pieces use Clock, so 7.2 s left
                // gives 0:08.
                pc.CoolText = pc.CoolLeft > 0.5f
                    ? (pc.Kind == Kind.Trick ? Lang.F("{0}с", Mathf.CeilToInt(pc.CoolLeft)) : Clock(pc.CoolLeft))
                    : null;
                // Strength is current power over the worn maximum, with the maximum held at least
                // 1, clamped to 0..1. For example, 30 of 120 gives 0.25, which Bowl draws as a
                // quarter-full fill.
                if (pc.Kind == Kind.Return || pc.Kind == Kind.Power)
                    pc.Strength = Mathf.Clamp01(Power.Current(pc.Munin) / Mathf.Max(1f, Power.MaxWorn(pc.Munin)));
                // The power piece's label is just the current power number.
                if (pc.Kind == Kind.Power) pc.Label = Power.Current(pc.Munin).ToString();
            }

            // Per-raven values used outside the pieces: the name lines, the return icons and the
            // satiety gauge.
            for (int i = 0; i < 2; i++)
            {
                bool m = i == 1;
                var it = RavenSeat.On(p, m);
                _state[i] = it != null ? "● " + StateLine(p, m, it) : null;
                _stateIcon[i] = StateOf(p, m, it);
                _zone[i] = it != null ? Satiety.Zone(it) : -1;
                _sat[i] = it != null ? Satiety.Value(it) : 0f;
                _asleep[i] = it != null && !Trust.Active(it);
                _perchDay[i] = it != null && Perches.On(it) ? "ϟ " + PerchDay(it) : null;
            }

            if (_feedFor >= 0) FoodsNow(p);
        }

        /// <summary>
        /// Looks up the order's source name (using an empty source when the order is out of range),
        /// swaps in a shorter key where ShortNames has one, and localises the result.
        /// </summary>
        private static string Short(int order)
        {
            string src = order >= 0 && order < Orders.NamesSrc.Length ? Orders.NamesSrc[order] : "";
            return Lang.T(ShortNames.TryGetValue(src, out string s) ? s : src);
        }

        /// <summary>
        /// Fills an order or trick piece. A non-null Orders.Why reason both disables the piece and
        /// becomes its subtitle; otherwise the subtitle is the active mark or the price. Only
        /// orders listed in RavenKeys.KeyedOrders get a rebindable key id here; tricks get theirs
        /// in Build.
        /// </summary>
        private static void OrderPiece(Player p, Piece pc, int order)
        {
            bool munin = pc.Munin;
            string why = Orders.Why(p, munin, order);
            pc.Now = p != null && Orders.Of(p, munin) == order;
            pc.Title = Short(order);
            pc.Sub = why ?? (pc.Now ? Lang.T("● зараз") : Orders.PriceText(munin, order));
            pc.Desc = Orders.Desc[order];
            pc.Usable = why == null;
            pc.CoolLeft = Orders.LeftOf(munin, order);
            pc.CoolAll = Orders.WaitOf(order);
            if (Array.IndexOf(RavenKeys.KeyedOrders, order) >= 0)
            {
                pc.KeyId = RavenKeys.OrderId(munin, order);
                pc.KeyLabel = RavenKeys.LabelOf(pc.KeyId);
            }
            if (pc.Act == null) pc.Act = () =>
            {
                var pl = Player.m_localPlayer;
                if (pl != null) Orders.Give(pl, munin, order);
            };
        }

        private static string GiftTitle(RavenAbility a) => a.Bare;

        /// <summary>
        /// Handles three states for the perch cell: sitting on a spot the player pointed at,
        /// sitting on a perch, or not perched, each with its own subtitle and description. Once
        /// perched the piece stays usable for calling the raven back; otherwise it is usable only
        /// when Perches.WhyNot gives no reason. Only a real perch, not a pointed spot, counts as
        /// active.
        /// </summary>
        private static void PerchPiece(Player p, Piece pc, ItemDrop.ItemData item)
        {
            bool munin = pc.Munin;
            bool on = item != null && Perches.On(item);
            bool spot = on && Perches.OnSpot(item);

            pc.Title = Lang.T("Жердина");
            pc.Sub = spot
                ? (Grammar.Female(p) ? Lang.T("сидить, де ти показала · покликати") : Lang.T("сидить, де ти показав · покликати"))
                : on ? Lang.F("● зараз · {0}", PerchDay(item)) : Perches.OrderSub(p, munin);
            pc.Desc = spot
                    ? Lang.T("Кличе його звідти, де він сидить: злетить і прилетить до тебе.")
                    : on ? Lang.T("Кличе його з жердини: він злетить і прилетить до тебе, хоч би й здалека.")
                         : Lang.F("Шукає найближчу жердину з вільним місцем до {0} м, яку видно (не за стіною), і сідає на неї відпочити й набратися сили.",
                                   Mathf.RoundToInt(Perches.FindRadius));
            pc.Now = on && !spot;
            pc.KeyId = munin ? "perchM" : "perchH"; pc.KeyLabel = RavenKeys.LabelOf(pc.KeyId);
            pc.Usable = on || Perches.WhyNot(p, munin, out _) == null;
            if (pc.Act == null) pc.Act = () => { var pl = Player.m_localPlayer; if (pl != null) Perches.Order(pl, munin); };
        }

        /// <summary>
        /// Fills the context-dependent Here cell; the key id and action are set first, so every
        /// branch keeps them. A perched raven that cannot move straight to the new target gets a
        /// call-back piece. An order 15 already under way shows as active and unusable. Otherwise
        /// the looked-at target selects the player, animal, item, perch or building variant, and
        /// with no target the piece only asks the player to aim. A direct seat-to-seat move adds a
        /// subtitle prefix and a description note.
        /// </summary>
        private static void HerePiece(Player p, Piece pc, ItemDrop.ItemData item)
        {
            bool munin = pc.Munin;
            bool on = item != null && Perches.On(item);
            bool spot = on && Perches.OnSpot(item);

            pc.KeyId = munin ? "hereM" : "hereH"; pc.KeyLabel = RavenKeys.LabelOf(pc.KeyId);
            if (pc.Act == null) pc.Act = () => { var pl = Player.m_localPlayer; if (pl != null) Perches.OrderHere(pl, munin); };

            string movesWhy = null;
            // moves is true only for a perched raven that Perches.MovesTo lets fly straight to the
            // looked-at target; its reason then replaces Perches.WhyNot below.
            bool moves = on && p != null && Perches.MovesTo(p, munin, item, SitHere.Look(p, munin), out movesWhy);
            if (on && !moves)
            {
                pc.Title = spot ? Lang.T("Сісти тут") : Lang.T("Туди");
                pc.Sub = spot ? Lang.T("● сидить · покликати")
                    : Perches.InNest(item) ? Lang.T("сидить у гнізді · покликати")
                    : Lang.T("сидить на жердині · покликати");
                pc.Desc = Lang.T("Кличе його звідти, де він сидить: злетить і прилетить до тебе.");
                pc.Now = spot;
                return;
            }

            if (p != null && Orders.Of(p, munin) == 15)
            {
                pc.Title = Lang.T("Принести");
                pc.Sub = Lang.T("● летить по здобич");
                pc.Desc = Orders.Desc[15];
                pc.Now = true;
                pc.Usable = false;
                return;
            }

            var target = p != null ? SitHere.Look(p, munin) : null;
            string why = moves ? movesWhy : (p != null ? Perches.WhyNot(p, munin, out _) : null);
            if (target != null && target.Player != null)
            {
                // The first non-null reason wins: the perch or move reason, then the target's own,
                // then SitHere's timing reason. Any reason becomes a one-line subtitle, minus its
                // trailing full stops, and disables the piece.
                string w = why ?? target.Why ?? SitHere.WhyNotNow(p, munin);
                pc.Title = Lang.T("На гравця");
                pc.Sub = w != null ? w.TrimEnd('.').Replace("\n", " ")
                    : Lang.F("{0} · {1} м · {2}", target.Name, Mathf.RoundToInt(target.Dist), SitHere.PriceText(munin));
                pc.Desc = Lang.T("Сідає на голову або на вільне плече гравця, на якого ти дивишся (куди саме — навмання з вільних місць), і сидить там, доки не повернеш. Гравець може струсити його перекатом.");
                pc.Usable = w == null;
            }
            else if (target != null && target.Animal != null)
            {
                string w = why ?? target.Why ?? SitHere.WhyNotNow(p, munin);
                pc.Title = Lang.T("На тварину");
                pc.Sub = w != null ? w.TrimEnd('.').Replace("\n", " ")
                    : Lang.F("{0} · {1} м · {2}", target.Name, Mathf.RoundToInt(target.Dist), SitHere.PriceText(munin));
                pc.Desc = Lang.T("Сідає на ручну тварину, на яку ти дивишся: на спину (якщо ніхто не їде верхи) або на голову — навмання з вільних місць, і їде на ній, доки не повернеш. На диких не сідає.");
                pc.Usable = w == null;
            }
            else if (target != null && target.Item != null)
            {
                // Fetching ignores the perch reason. It checks the target instead, then whether
                // the raven still carries an earlier item, then whether order 15 can be given.
                string w = target.Why ?? (RavenFetch.Carrying(munin) ? Lang.T("ще несе попереднє") : null)
                    ?? Orders.Why(p, munin, 15);
                pc.Title = Lang.T("Принести");
                pc.Sub = w != null ? w.TrimEnd('.').Replace("\n", " ")
                    : Lang.F("{0} · {1} м · {2}", target.Name, Mathf.RoundToInt(target.Dist),
                              Orders.PriceText(munin, 15));
                pc.Desc = Lang.F("Летить до дрібниці, на яку ти дивишся, хапає одну штуку й приносить тобі в сумку. Лише легке — до {0} кг за штуку.", Satiety.Num(RavenFetch.MaxWeight));
                pc.Usable = w == null;
                pc.CoolLeft = Orders.LeftOf(munin, 15);
                pc.CoolAll = Orders.WaitOf(15);
            }
            else if (target != null && target.Perch != null)
            {
                pc.Title = Lang.T("На цю жердину");
                // A negative FreeSeat index means the perch has no free place.
                bool free = target.Perch.FreeSeat() >= 0;
                pc.Sub = why != null ? why.TrimEnd('.').Replace("\n", " ")
                    : !free ? Lang.T("на ній нема місця")
                    : Lang.T("сісти на неї · безкоштовно");
                pc.Desc = Lang.T("Сідає саме на ту жердину, на яку ти дивишся, — відпочити й набратися сили.");
                pc.Usable = why == null && free;
            }
            else if (target != null && target.Building)
            {
                string w = why ?? target.Why ?? SitHere.WhyNotNow(p, munin);
                pc.Title = Lang.T("Сісти тут");
                pc.Sub = w != null ? w.TrimEnd('.').Replace("\n", " ")
                    : Lang.F("{0} · {1} м · {2}", target.Name, Mathf.RoundToInt(target.Dist), SitHere.PriceText(munin));
                pc.Desc = Lang.F("Сідає зверху на будову, на яку ти дивишся (табличка, паркан, дах, портал...), і сидить там, доки не повернеш. Сили там не набирається. Відійдеш далі {0} м — полетить за тобою.",
                                  Mathf.RoundToInt(SitHere.Far));
                pc.Usable = w == null;
            }
            else
            {
                pc.Title = Lang.T("Туди");
                pc.Sub = Lang.T("наведи приціл");
                pc.Desc = Lang.T("Робить те, що пасує місцю, куди ти дивишся: гравець чи ручна тварина — сяде на них; дрібниця на землі — принесе; будова — сяде на неї зверху; жердина — сяде саме на цю. Спершу наведи приціл, тоді відкривай накази.");
                pc.Usable = false;
            }
            if (moves)
            {
                if (pc.Usable) pc.Sub = Lang.F("пересяде · {0}", pc.Sub);
                pc.Desc += Lang.T("\nВін сидить в іншому місці: злетить звідти й полетить сюди одразу, не сідаючи на тебе. Подивись на те місце, де він сидить (або в порожнечу), — і він повернеться до тебе.");
            }
        }

        /// <summary>
        /// Keeps only the text before the first space of Perches.DayText. Text with no space, or
        /// with a space at index 0, is returned whole.
        /// </summary>
        private static string PerchDay(ItemDrop.ItemData item)
        {
            string d = Perches.DayText(item);
            int cut = d.IndexOf(' ');
            return cut > 0 ? d.Substring(0, cut) : d;
        }

        /// <summary>
        /// Builds the state text under a raven's name, in priority order: not seated, asleep,
        /// belonging to someone else, on a pointed spot, on a perch or in a nest, flying an order,
        /// away, and finally Perks.FlightWord. Orders 1, 2, 3 and 14 have fixed wordings; any other
        /// non-zero order uses its short name.
        /// </summary>
        private static string StateLine(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (item == null) return Lang.T("нема на плечі");
            if (!Trust.Active(item)) return Lang.T("спить · довіра 0");
            if (Trust.Stranger(item, p)) return Lang.T("чужий");

            if (Perches.OnSpot(item))
                return Grammar.Female(p) ? Lang.T("сидить, де ти показала") : Lang.T("сидить, де ти показав");
            if (Perches.On(item)) return Perches.InNest(item) ? Lang.F("у гнізді · {0}", PerchDay(item)) : Lang.F("на жердині · {0}", PerchDay(item));

            int o = Orders.Of(p, munin);
            if (o == 1) return Lang.T("в польоті · поруч");
            if (o == 2) return Lang.T("в польоті · кружляє");
            if (o == 3) return Lang.T("в польоті · облітає");
            if (o == 14) return Lang.T("в польоті · догонялки");
            if (o != 0) return Lang.F("в польоті · {0}", Lang.Lower(Short(o)));
            if (Trust.Away(item)) return Trust.AwayWord(munin, item);
            return Perks.FlightWord(p, munin);
        }

        /// <summary>
        /// Icon state for StateIcons: 0 shoulder (also when not seated), 1 perch, 2 flying or away.
        /// Shoulder.HuginAway counts only for the munin-false raven. The icon index is raven * 3 +
        /// state, so the munin raven on a perch uses entry 4.
        /// </summary>
        private static int StateOf(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            if (Perches.On(item)) return 1;
            if (Orders.Of(p, munin) != 0 || Trust.Away(item) || (!munin && Shoulder.HuginAway))
                return 2;
            return 0;
        }

        /// <summary>
        /// Runs a piece's action. An unusable piece runs nothing, except that a gift is still
        /// passed to RavenSkills.Use. Pieces without Stays close the menu before their action runs.
        /// An exception from the action is shown on screen and logged instead of leaving Update or
        /// OnGUI.
        /// </summary>
        private void Pick(int i)
        {
            if (i < 0 || i >= _pieces.Count) return;
            Piece pc = _pieces[i];
            if (pc.Act == null) return;
            if (!pc.Usable)
            {
                if (pc.Kind == Kind.Gift && pc.Gift != null) RavenSkills.Use(pc.Gift);
                return;
            }
            var act = pc.Act;
            if (!pc.Stays) Close();
            try { act(); }
            catch (Exception e)
            {
                var pl = Player.m_localPlayer;
                if (pl != null) RavenMsg.Center(pl, Lang.F("{0}: щось пішло не так.", pc.Title ?? ""), 1);
                if (Plugin.Instance != null) Plugin.Instance.LogError($"Circle piece {pc.Title} failed: {e}");
            }
        }

        private static Color Hex(string h)
        {
            ColorUtility.TryParseHtmlString(h, out Color c);
            return c;
        }

        /// <summary>
        /// Returns the colour with its alpha multiplied by a; for example, alpha 0.84 with a = 0.5
        /// gives 0.42.
        /// </summary>
        private static Color A(Color c, float a) { c.a *= a; return c; }

        private static readonly Color Gold = Hex("#E6C77C"), Bright = Hex("#FFD98A"), HoverLine = Hex("#FFF6DC");

        /// <summary>
        /// Line colours per raven: the H colours for the munin-false raven and the M colours for
        /// munin. The Deep variants outline the return and power pieces.
        /// </summary>
        private static readonly Color HLine = Hex("#6FA8D6"), HDeep = Hex("#3A6E99"), MLine = Hex("#C2503A"), MDeep = Hex("#8E1E1E");

        private static readonly Color ScoutFill = Hex("#1E2A1C"), ScoutLine = Hex("#7FA86A"),
            TileFill = new Color(0.04f, 0.03f, 0.02f, 0.84f), TileHot = new Color(0.16f, 0.12f, 0.07f, 0.92f),
            Ink = new Color(0.93f, 0.9f, 0.82f), Dim = new Color(0.6f, 0.57f, 0.5f),
            Red = Hex("#D04A3A");

        /// <summary>
        /// Three state icons per raven, in StateOf order (shoulder, perch, fly), with the
        /// munin-false raven first.
        /// </summary>
        private static readonly string[] StateIcons =
        {
            "st-huginn-shoulder", "st-huginn-perch", "st-huginn-fly",
            "st-munin-shoulder", "st-munin-perch", "st-munin-fly",
        };

        /// <summary>
        /// Shared GUI styles that Styles creates once. Label changes their size and colour on every
        /// call, and callers that change _title or _small alignment set it back to centred.
        /// </summary>
        private static GUIStyle _title, _small, _info;
        /// <summary>
        /// Scale of the latest OnGUI pass, read by Build's label sizes and Border's line width.
        /// </summary>
        private static float _s = -1f;

        /// <summary>
        /// Baked textures for one sector. Box is the sector's bounding rectangle in unscaled pixels
        /// relative to the ring centre, so its draw rectangle is centre + Box * s. Fill is the
        /// solid shape, Line and Thick are thin and thick inner outlines, and Glow is a soft band
        /// around the edge, all the same size.
        /// </summary>
        private sealed class Shape
        {
            internal Rect Box;
            internal Texture2D Fill, Line, Thick, Glow;
        }

        /// <summary>
        /// One clickable sector. A0 and A1 are degrees clockwise from straight up, with A0 &lt; A1;
        /// R0 and R1 are unscaled radii. Layout sets the geometry, Build sets text, flags and Act,
        /// and PieceShape caches the baked shape with the scale it was baked at. Info, InfoDesc and
        /// Tip are hover texts built on first hover after each Build.
        /// </summary>
        private sealed class Piece
        {
            internal Kind Kind;
            internal bool Munin;
            internal int Order;
            internal float A0, A1, R0, R1;
            internal Shape Shape;
            internal float ShapeS = -1f;
            internal string Title = "", Sub = "", Desc = "";
            internal bool Usable = true;
            internal bool Now, Glow, Stays, Inner, Outer;
            internal float CoolLeft, CoolAll;
            internal string KeyId, KeyLabel;
            internal string Info, InfoDesc, Tip;
            internal string Label, CoolText;
            internal float Strength;
            internal RavenAbility Gift;
            internal Action Act;
        }

        /// <summary>
        /// Sector kinds. Order also covers the perch cell, which has a negative order; Here is the
        /// context cell next to it.
        /// </summary>
        private enum Kind
        {
            Order,
            Pouch,
            Trick,
            Chase,
            Recall,
            Return,
            Feed,
            Gift,
            Power,
            ToOrders,
            Here,
        }

        /// <summary>
        /// Rim, disc and notch textures, baked by Plain for the current scale and destroyed by
        /// FreeShapes.
        /// </summary>
        private static Texture2D _rim, _disc, _notch;

        /// <summary>
        /// UI scale: screen height over 1080, clamped to 0.6..2 and rounded to steps of 0.05. A
        /// 1440-pixel screen gives 1.333, rounded to 1.35; a 720-pixel screen gives 0.65.
        /// </summary>
        internal static float ScaleNow => Mathf.Round(Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f) * 20f) / 20f;

        /// <summary>
        /// Creates the instance disabled if needed and starts WarmUp unless it is already running,
        /// so textures can be baked before the menu is first opened.
        /// </summary>
        internal static void Warm()
        {
            if (_inst == null)
            {
                GameObject go = new GameObject("RavenWatch_OrdersMenu");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _inst = go.AddComponent<OrdersMenu>();
                _inst.enabled = false;
            }
            if (!_inst._warming) _inst.StartCoroutine(_inst.WarmUp());
        }

        private bool _warming;

        /// <summary>
        /// Bakes the textures the menu needs at the current scale, a small batch per frame. It
        /// covers the base textures, every sector of the three orders layouts and three gifts
        /// layouts, the gauge arcs and ticks for both sides, the trick runes and the embedded
        /// pictures. Pieces go into local lists, leaving the open menu's pieces untouched. _warming
        /// is cleared in finally when the iterator ends or is disposed.
        /// </summary>
        private System.Collections.IEnumerator WarmUp()
        {
            _warming = true;
            try
            {
                yield return null;
                float w = ScaleNow;
                Plain(w);
                yield return null;
                var pieces = new List<Piece>();
                int built = 0;
                var gH = new List<RavenAbility>();
                var gM = new List<RavenAbility>();
                GiftsOf(Player.m_localPlayer, false, gH);
                GiftsOf(Player.m_localPlayer, true, gM);
                for (int mode = 0; mode <= 5; mode++)
                {
                    // Modes 0 to 2 build the orders layouts; modes 3 to 5 build the gifts layouts
                    // for the same three seating modes.
                    int buildMode = mode % 3;
                    if (mode < 3) Pieces(buildMode, pieces);
                    else GiftPieces(buildMode, gH, gM, pieces);
                    var e = pieces.GetEnumerator();
                    try
                    {
                        while (e.MoveNext())
                        {
                            Piece pc = e.Current;
                            // The orders button is drawn with the disc texture and has no baked
                            // shape.
                            if (pc.Kind == Kind.ToOrders) continue;
                            int before = _cache.Count;
                            // The corner rounding (6 for tricks, 10 otherwise) must match
                            // PieceShape, or these bakes land under different cache keys.
                            ShapeFor(pc.A0, pc.A1, pc.R0, pc.R1, pc.Kind == Kind.Trick ? 6f : 10f, true, w);
                            // Only newly baked shapes count toward each batch of three; shapes
                            // already cached cost nothing.
                            if (_cache.Count == before) continue;
                            if ((++built % 3) == 0) yield return null;
                        }
                    }
                    finally { e.Dispose(); }
                }
                for (int side = 0; side < 2; side++)
                {
                    for (int z = 0; z < 5; z++) HungerShape(side, z, w);
                    for (int b = 0; b < 4; b++) MarkShape(side, b, w);
                    yield return null;
                }
                foreach (int t in Orders.Tricks) Rune(t);
                yield return null;
                string[] needed = { "bg-w4c", "ret-all2", "ret-both", "feed-huginn", "feed-munin" };
                foreach (string nm in needed)
                {
                    Asset(nm);
                    yield return null;
                }
                // Each action mark is loaded in its normal form and its -dis form, matching the
                // names DisOf builds.
                string[] marks = { "scout", "near", "circle", "perch", "bag" };
                int mi;
                for (mi = 0; mi < marks.Length; mi++)
                {
                    string nm = marks[mi];
                    Asset("act-" + nm);
                    Asset("act-" + nm + "-dis");
                }
                yield return null;
                foreach (string who in new[] { "huginn", "munin" })
                {
                    foreach (string mood in new[] { "shoulder", "perch", "fly" })
                        Asset("st-" + who + "-" + mood);
                }
            }
            finally
            {
                _warming = false;
            }
        }

        /// <summary>
        /// Makes an uncompressed RGBA texture of at least 1 by 1 pixel, without mipmaps, clamped at
        /// the edges and hidden from the scene and from saving.
        /// </summary>
        private static Texture2D NewTex(int w, int h)
        {
            var t = new Texture2D(Mathf.Max(1, w), Mathf.Max(1, h), TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave; t.wrapMode = TextureWrapMode.Clamp; return t;
        }

        /// <summary>
        /// Rasterises a ring sector into textures of Box * s pixels from a signed distance that is
        /// positive inside. The distance is measured to the nearer radius edge, or to the nearer
        /// angular edge as arc length at that radius, minus half a 2 * s pixel stroke. Where both
        /// fall within the rounding radius, it is taken to a circle of that radius instead,
        /// rounding the corners.
        /// </summary>
        private static Shape Bake(float a0, float a1, float r0, float r1, float s,
                                              float round, bool outlined)
        {
            float minx = float.MaxValue, miny = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue;
            // The bounding box comes from sampling both radii at angle steps of span / 24, but
            // never smaller than 0.5 degrees, then widening by 3 unscaled pixels on every side.
            for (float a = a0; a <= a1 + 0.01f; a += Mathf.Max(0.5f, (a1 - a0) / 24f))
                foreach (float r in new[] { r0, r1 })
                {
                    Vector2 p = Dir(a) * r;
                    minx = Mathf.Min(minx, p.x); maxx = Mathf.Max(maxx, p.x);
                    miny = Mathf.Min(miny, p.y); maxy = Mathf.Max(maxy, p.y);
                }
            minx -= 3; miny -= 3; maxx += 3; maxy += 3;

            var sh = new Shape { Box = new Rect(minx, miny, maxx - minx, maxy - miny) };
            int w = Mathf.CeilToInt(sh.Box.width * s), h = Mathf.CeilToInt(sh.Box.height * s);
            var cF = new Color32[w * h];
            var cL = outlined ? new Color32[w * h] : null;
            var cT = outlined ? new Color32[w * h] : null;
            var cG = outlined ? new Color32[w * h] : null;

            float mid = (a0 + a1) * 0.5f, half = (a1 - a0) * 0.5f;
            // Corner rounding radius in scaled pixels: 6 for tricks, 10 for other pieces, 1.5 for
            // gauge arcs and 0.5 for gauge ticks.
            float rd = round * s;
            float ri0 = r0 * s, ri1 = r1 * s;
            // th is half of a 2 * s stroke, so every filled shape is inset by s pixels from its
            // nominal edges.
            float th = 2f * s * 0.5f;

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float px = minx * s + x + 0.5f;
                    // Texture rows run bottom-up while GUI y runs down, so row y maps to GUI row h
                    // - 1 - y. The angle uses Atan2(x, -y) to match Dir's convention of 0 up,
                    // clockwise.
                    float py = miny * s + (h - 1 - y) + 0.5f;
                    float len = Mathf.Sqrt(px * px + py * py);
                    float ang = Mathf.Atan2(px, -py) * Mathf.Rad2Deg;
                    float radial = Mathf.Min(len - ri0, ri1 - len) - th;
                    // Angular distance to the nearer side edge, converted to pixels along the arc
                    // at this pixel's radius.
                    float arc = (half - Mathf.Abs(Mathf.DeltaAngle(mid, ang))) * Mathf.Deg2Rad * len - th;

                    float dist;
                    if (radial < rd && arc < rd && rd > 0f)
                        dist = rd - Mathf.Sqrt((rd - radial) * (rd - radial) + (rd - arc) * (rd - arc));
                    else dist = Mathf.Min(radial, arc);

                    int i = y * w + x;
                    // Alpha ramps over one pixel around the edge: dist 0 gives half coverage, +0.5
                    // or more full, -0.5 or less none.
                    float fill = Mathf.Clamp01(dist + 0.5f);
                    cF[i] = new Color32(255, 255, 255, (byte)(fill * 255));

                    if (outlined)
                    {
                        // Line keeps filled pixels within 1.3 * s of the edge, and Thick those
                        // within 2.4 * s. Glow fades out 6 * s away on both sides, at 0.8 strength
                        // inside and 0.4 outside.
                        float line = fill * Mathf.Clamp01(1.3f * s - dist + 0.5f);
                        float thick = fill * Mathf.Clamp01(2.4f * s - dist + 0.5f);
                        float glow = Mathf.Clamp01(1f - Mathf.Abs(dist) / (6f * s)) * (dist < 0 ? 0.8f : 0.4f);
                        cL[i] = new Color32(255, 255, 255, (byte)(line * 255));
                        cT[i] = new Color32(255, 255, 255, (byte)(thick * 255));
                        cG[i] = new Color32(255, 255, 255, (byte)(glow * 255));
                    }
                }

            // Apply(false, true) uploads without mipmaps and drops the CPU copy, so these textures
            // cannot be read or edited afterwards.
            sh.Fill = NewTex(w, h); sh.Fill.SetPixels32(cF); sh.Fill.Apply(false, true);
            if (outlined)
            {
                sh.Line = NewTex(w, h); sh.Line.SetPixels32(cL); sh.Line.Apply(false, true);
                sh.Thick = NewTex(w, h); sh.Thick.SetPixels32(cT); sh.Thick.Apply(false, true);
                sh.Glow = NewTex(w, h); sh.Glow.SetPixels32(cG); sh.Glow.Apply(false, true);
            }
            return sh;
        }

        /// <summary>
        /// Bakes the rim ring into a square texture. Pixels more than 1 pixel outside the ring are
        /// transparent, and those within 1.2 * s of either edge take the edge colour. A round stud
        /// of radius 3.2 * s sits on the middle radius every 22.5 degrees, 16 studs in all, fading
        /// toward the dark fill.
        /// </summary>
        private static Texture2D RimTexture(int size, float s)
        {
            Texture2D tex = NewTex(size, size);
            var px = new Color32[size * size];
            float half = size * 0.5f;
            float r0 = Rim0 * s, r1 = Rim1 * s;
            Color dark = new Color(0.08f, 0.08f, 0.08f, 1f);
            Color edge = new Color(0.32f, 0.3f, 0.27f, 1f);
            Color stud = new Color(0.62f, 0.6f, 0.56f, 1f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - half;
                    float dy = y + 0.5f - half;
                    float len = Mathf.Sqrt(dx * dx + dy * dy);
                    float d = Mathf.Min(len - r0, r1 - len);
                    if (d < -1f)
                    {
                        px[y * size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    Color col = d < 1.2f * s ? edge : dark;
                    float ang = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg + 360f;
                    float step = 22.5f;
                    // Arc distance from this pixel to the nearest stud angle, combined below with
                    // the radial offset from the ring's middle.
                    float along = Mathf.Abs(Mathf.DeltaAngle(ang, Mathf.Round(ang / step) * step)) * Mathf.Deg2Rad * len;
                    float midR = (r0 + r1) * 0.5f;
                    float dist = Mathf.Sqrt(along * along + (len - midR) * (len - midR));
                    if (dist < 3.2f * s) col = Color.Lerp(stud, dark, dist / (3.2f * s) * 0.6f);
                    col.a = Mathf.Clamp01(d + 1f);
                    px[y * size + x] = col;
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// White anti-aliased disc 1 pixel inside the texture edge; callers tint it through
        /// GUI.color.
        /// </summary>
        private static Texture2D Disc(int size)
        {
            Texture2D tex = NewTex(size, size);
            var px = new Color32[size * size];
            float half = size * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - half;
                    float dy = y + 0.5f - half;
                    float d = half - 1f - Mathf.Sqrt(dx * dx + dy * dy);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(d + 0.5f) * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// White triangle, full width at its top row and narrowing to a point at the bottom, drawn
        /// as the pointer just below the feeding popup.
        /// </summary>
        private static Texture2D Notch(int w, int h)
        {
            Texture2D tex = NewTex(w, h);
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float fromTop = h - 1 - y + 0.5f;
                    float halfW = w * 0.5f * (1f - fromTop / h);
                    float a = Mathf.Clamp01(halfW - Mathf.Abs(x + 0.5f - w * 0.5f) + 0.5f);
                    px[y * w + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Rune strokes per trick order. Each inner array is a polyline of x, y pairs in 0..1 image
        /// units, with x to the right and y downward.
        /// </summary>
        private static readonly Dictionary<int, float[][]> RuneLines = new Dictionary<int, float[][]>
        {
            { 4, new[] { new[] { 0.32f, 0.1f, 0.32f, 0.9f }, new[] { 0.32f, 0.1f, 0.7f, 0.3f, 0.32f, 0.5f, 0.7f, 0.7f, 0.32f, 0.9f } } },
            { 5, new[] { new[] { 0.5f, 0.08f, 0.76f, 0.36f, 0.5f, 0.62f, 0.24f, 0.36f, 0.5f, 0.08f }, new[] { 0.36f, 0.48f, 0.74f, 0.92f }, new[] { 0.64f, 0.48f, 0.26f, 0.92f } } },
            { 6, new[] { new[] { 0.5f, 0.1f, 0.5f, 0.9f }, new[] { 0.22f, 0.6f, 0.5f, 0.9f, 0.78f, 0.6f } } },
            { 7, new[] { new[] { 0.2f, 0.15f, 0.2f, 0.85f }, new[] { 0.8f, 0.15f, 0.8f, 0.85f }, new[] { 0.2f, 0.15f, 0.8f, 0.85f }, new[] { 0.8f, 0.15f, 0.2f, 0.85f } } },
            { 8, new[] { new[] { 0.5f, 0.1f, 0.5f, 0.9f }, new[] { 0.22f, 0.4f, 0.5f, 0.1f, 0.78f, 0.4f } } },
            { 9, new[] { new[] { 0.36f, 0.1f, 0.36f, 0.9f }, new[] { 0.36f, 0.1f, 0.72f, 0.36f } } },
            { 10, new[] { new[] { 0.3f, 0.1f, 0.3f, 0.9f }, new[] { 0.3f, 0.1f, 0.7f, 0.3f, 0.3f, 0.5f, 0.7f, 0.9f } } },
            { 11, new[] { new[] { 0.32f, 0.1f, 0.32f, 0.9f }, new[] { 0.32f, 0.28f, 0.72f, 0.5f, 0.32f, 0.72f } } },
            { 12, new[] { new[] { 0.2f, 0.1f, 0.2f, 0.9f }, new[] { 0.8f, 0.1f, 0.8f, 0.9f }, new[] { 0.2f, 0.1f, 0.5f, 0.42f, 0.8f, 0.1f } } },
            { 13, new[] { new[] { 0.66f, 0.1f, 0.3f, 0.4f, 0.7f, 0.6f, 0.34f, 0.9f } } },
        };
        private static readonly Dictionary<int, Texture2D> Runes = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Builds and caches a 64-by-64 white rune texture from the order's polylines, using the
        /// distance to the nearest segment for a stroke 4.2 texels wide. An order with no lines
        /// gets a fully transparent texture, since its distance stays 9.
        /// </summary>
        private static Texture2D Rune(int order)
        {
            if (Runes.TryGetValue(order, out Texture2D tex) && tex != null) return tex;
            float stroke = 4.2f;
            var px = new Color32[64 * 64];
            RuneLines.TryGetValue(order, out float[][] lines);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + 0.5f) / 64f;
                    // v is 0 at the image's top, because texture rows run bottom-up, which makes
                    // the polylines' y grow downward.
                    float v = 1f - (y + 0.5f) / 64f;
                    float dist = 9f;
                    if (lines != null)
                        foreach (float[] line in lines)
                            for (int k = 0; k + 3 < line.Length; k += 2)
                                dist = Mathf.Min(dist, Seg(u, v, line[k], line[k + 1], line[k + 2], line[k + 3]));
                    // Alpha is full within half the stroke (2.1 of 64 texels) of a segment and
                    // ramps out over one texel.
                    float a = Mathf.Clamp01((stroke * 0.5f / 64f - dist) * 64f + 0.5f);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex = NewTex(64, 64);
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            tex.Apply(false, true);
            Runes[order] = tex;
            return tex;
        }

        /// <summary>
        /// Distance from a point to a segment. The projection is clamped to the segment's ends, and
        /// the denominator stays above 1e-6, so a zero-length segment measures to its single point.
        /// </summary>
        private static float Seg(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float qx = px - ax, qy = py - ay;
            float t = Mathf.Clamp01((qx * dx + qy * dy) / Mathf.Max(1e-06f, dx * dx + dy * dy));
            float ex = qx - dx * t, ey = qy - dy * t;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Baked shapes keyed by geometry, rounding and outline flag, valid only for scale _cacheS;
        /// a scale change frees all of them.
        /// </summary>
        private static readonly Dictionary<string, Shape> _cache = new Dictionary<string, Shape>();
        private static float _cacheS = -1f;

        /// <summary>
        /// Returns the cached shape for this geometry at scale s, baking it on first request.
        /// Angles and radii go into the key with at most three decimals in the invariant culture,
        /// so values that differ only beyond that share one entry.
        /// </summary>
        private static Shape ShapeFor(float a0, float a1, float r0, float r1, float round,
                                                  bool outlined, float s)
        {
            // A scale change frees every cached texture before the new key is looked up.
            if (Mathf.Abs(_cacheS - s) > 0.001f) { FreeShapes(); _cacheS = s; }
            string key = $"{a0.ToString("0.###", CultureInfo.InvariantCulture)}|{a1.ToString("0.###", CultureInfo.InvariantCulture)}|{r0.ToString("0.###", CultureInfo.InvariantCulture)}|{r1.ToString("0.###", CultureInfo.InvariantCulture)}|{round}" + (outlined ? "|o" : "");
            if (!_cache.TryGetValue(key, out Shape sh))
            {
                sh = Bake(a0, a1, r0, r1, s, round, outlined);
                _cache[key] = sh;
            }
            return sh;
        }

        /// <summary>
        /// Refetches the piece's shape when it has none, when it was baked at another scale, or
        /// when the cache has been rebuilt for another scale since, which destroyed the old
        /// textures.
        /// </summary>
        private static Shape PieceShape(Piece pc, float s)
        {
            if (pc.Shape == null || Mathf.Abs(pc.ShapeS - s) > 0.001f || Mathf.Abs(_cacheS - s) > 0.001f)
            {
                pc.Shape = ShapeFor(pc.A0, pc.A1, pc.R0, pc.R1, pc.Kind == Kind.Trick ? 6f : 10f, true, s);
                pc.ShapeS = s;
            }
            return pc.Shape;
        }

        /// <summary>
        /// ZoneEdges gives the satiety boundaries LevelAngle uses inside zones 1 to 4. ZoneUnits
        /// gives the share of the gauge's angle each of the five zones receives.
        /// </summary>
        private static readonly float[] ZoneEdges = { 0f, 15f, 40f, 90f, 100f };
        private static readonly float[] ZoneUnits = { 3f, 15f, 25f, 50f, 10f };

        /// <summary>
        /// Angle range of one gauge zone, counting from ArcBottom toward ArcTop. The 103 units
        /// share 128 - 40 - 4 * 1.6 = 81.6 degrees, about 0.792 each. Zone 0 runs from 128 down to
        /// about 125.6, zone 1 from about 124.0 to 112.1, and zone 4 ends exactly at 40.
        /// </summary>
        private static void ZoneArc(int zone, out float a0, out float a1)
        {
            float total = 0f;
            foreach (float u in ZoneUnits) total += u;
            float per = (ArcBottom - ArcTop - 4 * ArcGap) / total;
            a1 = ArcBottom;
            for (int i = 0; i < zone; i++) a1 -= ZoneUnits[i] * per + ArcGap;
            a0 = a1 - ZoneUnits[zone] * per;
        }

        /// <summary>
        /// Angle of the gauge level for a satiety value. Within its zone the level moves from the
        /// bottom end to the top end in proportion to the value's place between the zone's edges;
        /// zone 0 always sits at its top end. Example: if Satiety.Zone puts 65 in zone 3 (edges 40
        /// and 90), frac is 0.5, giving about 69.3 degrees, halfway through that zone's arc.
        /// </summary>
        private static float LevelAngle(float v)
        {
            int z = Satiety.Zone(v);
            ZoneArc(z, out float a0, out float a1);
            float frac = z == 0 ? 1f : Mathf.Clamp01((v - ZoneEdges[z - 1]) / Mathf.Max(0.01f, ZoneEdges[z] - ZoneEdges[z - 1]));
            return a1 - (a1 - a0) * frac;
        }

        /// <summary>
        /// Gauge arc for one zone. Side 0 mirrors it to negative angles, left of the ring; side 1
        /// keeps it on the right.
        /// </summary>
        private static Shape HungerShape(int side, int zone, float s)
        {
            ZoneArc(zone, out float a0, out float a1);
            float x0 = side == 0 ? -a1 : a0, x1 = side == 0 ? -a0 : a1;
            return ShapeFor(x0, x1, HungerIn, HungerOut, 1.5f, false, s);
        }

        /// <summary>
        /// Short tick between zone b and zone b + 1. It is centred 0.8 degrees past zone b's upper
        /// end, the middle of the 1.6-degree gap, and is 1.8 degrees wide. It reaches past the
        /// gauge band by 3 pixels for the second tick and 1.5 for the others.
        /// </summary>
        private static Shape MarkShape(int side, int b, float s)
        {
            ZoneArc(b, out float a, out _);
            float m = a - 0.8f;
            float shift = b == 1 ? 3f : 1.5f;
            return ShapeFor(side == 0 ? -m - 0.9f : m - 0.9f, side == 0 ? -m + 0.9f : m + 0.9f,
                            HungerIn - shift, HungerOut + shift, 0.5f, false, s);
        }

        /// <summary>
        /// Makes sure the rim, disc and notch textures exist for scale s; a scale change first
        /// frees every cached texture, as in ShapeFor.
        /// </summary>
        private static void Plain(float s)
        {
            if (Mathf.Abs(_cacheS - s) > 0.001f) { FreeShapes(); _cacheS = s; }
            // The rim covers the outer diameter of 2 * 358 * s and the disc the central diameter
            // of 2 * 141 * s. The notch is a fixed 16 by 8 and is scaled when drawn.
            if (_rim == null) _rim = RimTexture(Mathf.CeilToInt(Rim1 * 2f * s), s);
            if (_disc == null) _disc = Disc(Mathf.CeilToInt(Centre * 2f * s));
            if (_notch == null) _notch = Notch(16, 8);
        }

        /// <summary>
        /// Destroys every baked shape texture plus the rim, disc and notch, and resets _arcS so
        /// HungerShapes refetches its arcs. Rune textures and loaded pictures are kept; pieces
        /// holding an old Shape are caught by PieceShape's _cacheS check.
        /// </summary>
        private static void FreeShapes()
        {
            foreach (Shape sh in _cache.Values)
                foreach (Texture2D tx in new[] { sh.Fill, sh.Line, sh.Thick, sh.Glow })
                    if (tx != null) UnityEngine.Object.Destroy(tx);
            _cache.Clear();
            foreach (Texture2D tx in new[] { _rim, _disc, _notch })
                if (tx != null) UnityEngine.Object.Destroy(tx);
            _notch = _disc = _rim = null;
            _arcS = -1f;
        }

        /// <summary>
        /// Runs once per GUI event while open. Each call refreshes styles, layout, base textures
        /// and piece data, and updates hover only on repaint and mouse-move. Every other
        /// non-repaint event goes to Clicks, and the repaint event draws the ring. Nothing is shown
        /// while the radial menu the menu was opened from is still up.
        /// </summary>
        private void OnGUI()
        {
            if (!_open || _fromRadial) return;
            var e = Event.current;
            if (e.type == EventType.Layout) return;

            Player p = Player.m_localPlayer;
            if (p == null) return;

            float s = ScaleNow;
            _s = s;
            Styles();
            Layout(p);

            Plain(s);
            Build(p);

            // The ring is centred 60 scaled pixels above screen centre, and every hit test uses
            // the mouse's offset from this point.
            Vector2 center = new Vector2(Screen.width / 2f, Screen.height / 2f - 60f * s);
            Vector2 mouse = e.mousePosition;

            Rect fr = _feedFor >= 0 ? PopupRect(center, s) : new Rect();
            // While the mouse is over the feeding popup no piece counts as hovered, so pieces
            // beneath the popup cannot be picked through it.
            bool pop = _feedFor >= 0 && fr.Contains(mouse);
            if (e.type == EventType.Repaint || e.type == EventType.MouseMove)
                _hover = pop ? -1 : HitTest(mouse - center, s);
            // Drops a stale hover index that lies past the current piece list.
            if (_hover >= _pieces.Count) _hover = -1;

            if (e.type != EventType.Repaint)
            {
                Clicks(e, center, s, pop);
                return;
            }

            // With no raven seated the piece list is empty, so only an explanatory bar is drawn.
            if (_mode == -2)
            {
                InfoBar(center, s, Lang.T("<b>Жодного ворона на плечі</b>"),
                    Lang.F("Посади ворона на плече (правий клік по ньому в сумці), щоб {0}", _gifts ? Lang.T("кликати його дари.") : Lang.T("давати накази.")));
                return;
            }

            float plate = Plate * s;
            GUI.DrawTexture(new Rect(center.x - plate, center.y - plate, plate * 2, plate * 2), Asset("bg-w4c"));

            float outer = Rim1 * s;
            GUI.DrawTexture(new Rect(center.x - outer, center.y - outer, outer * 2, outer * 2), _rim);

            // Trick and chase opacity eases toward a target set by the mouse's distance from them.
            // It moves at the whole 0.7 fade range per 0.4 s, so a full fade takes 0.4 s.
            float tn = Mathf.Lerp(FarAlpha, 1f, TrickNearness(mouse - center, s));
            _trickAlpha = Mathf.MoveTowards(_trickAlpha, tn, Time.unscaledDeltaTime / 0.4f * (1f - FarAlpha));

            float inner = Centre * s;
            GUI.color = new Color(0, 0, 0, 0.82f);
            GUI.DrawTexture(new Rect(center.x - inner, center.y - inner, inner * 2, inner * 2), _disc);
            GUI.color = Color.white;

            // Pieces are painted in list order, then the gauge and names are drawn over them.
            for (int i = 0; i < _pieces.Count; i++) DrawPiece(_pieces[i], i, center, s);
            Hunger(center, s);
            Names(center, s);

            if (_bindId != null)
            {
                InfoBar(center, s, Lang.F("<b>Клавіша для «{0}»</b>", _bindName),
                    Lang.T("Натисни клавішу (можна з Shift, Ctrl, Alt) · Esc — скасувати · Backspace — прибрати"));
            }
            else if (_feedFor >= 0 && pop)
            {
                InfoBar(center, s, Lang.F("<b>Погодувати {0}</b>", _feedFor == 1 ? Lang.T("Муніна") : Lang.T("Хугіна")),
                    Lang.T("Клік по їжі — нагодувати. Колесо — гортати."));
            }
            else if (_hover >= 0)
            {
                Piece pc = _pieces[_hover];
                // Hover texts are built on the first hover after each Build and reused until Build
                // clears them.
                if (pc.Info == null)
                {
                    bool named = pc.Kind == Kind.Trick || pc.Kind == Kind.Order || pc.Kind == Kind.Here || pc.Kind == Kind.Pouch || pc.Kind == Kind.Gift;
                    // A key label of "—" is treated as no key.
                    bool keyed = pc.KeyLabel != null && pc.KeyLabel != "—";
                    pc.Info = "<b>" + (named ? Plugin.RavenName(pc.Munin) + ": " : "") + pc.Title +
                              "</b>  <color=#BFB59A>" + pc.Sub + "</color>";
                    // Pieces with a key id mention right-click rebinding in their description.
                    pc.InfoDesc = pc.Desc + (pc.KeyId != null ? Lang.F("  ПКМ — {0}.", keyed
                        ? Lang.F("змінити клавішу ({0})", pc.KeyLabel) : Lang.T("призначити клавішу")) : "");
                    pc.Tip = pc.Kind == Kind.Trick ? pc.Title + (keyed ? "  [" + pc.KeyLabel + "]" : "") : null;
                }
                InfoBar(center, s, pc.Info, pc.InfoDesc);
                if (pc.Tip != null) Tip(mouse, s, pc.Tip);
            }
            else if (_gifts) InfoBar(center, s, Lang.T("<b>Дари</b>"), Lang.T("Наведи на дар — тут буде, що він робить. У центрі — накази."));
            else InfoBar(center, s, Lang.T("<b>Накази</b>"), Lang.T("Наведи на кнопку — тут буде, що вона робить."));

            // The popup is drawn last, so it lies over the ring and the info bar.
            if (_feedFor >= 0) FeedPopup(fr, s, mouse);
        }

        /// <summary>
        /// Handles non-repaint events. Wheel over the popup scrolls foods, and right-button events
        /// are swallowed. A left press only arms _downIn, so a press from before opening does
        /// nothing. Releases are ignored during capture. With the popup open, a release inside it
        /// feeds the hovered food, one on a feed piece reaches Pick, and one elsewhere closes the
        /// popup. Otherwise a release picks a piece, closes the menu outside the rim, and does
        /// nothing in gaps.
        /// </summary>
        private void Clicks(Event e, Vector2 c, float s, bool inPopup)
        {
            if (e.type == EventType.ScrollWheel && inPopup)
            {
                // Each wheel unit scrolls 18 scaled pixels; FeedPopup clamps the result.
                _feedScroll += e.delta.y * 18f * s;
                e.Use();
                return;
            }
            if (e.type == EventType.ContextClick || ((e.type == EventType.MouseDown || e.type == EventType.MouseUp) && e.button == 1))
            {
                e.Use();
                return;
            }

            if (e.type == EventType.MouseDown && e.button == 0)
            {
                _downIn = true;
                e.Use();
                return;
            }
            if (e.type != EventType.MouseUp || !_downIn) return;
            _downIn = false;
            e.Use();
            if (_bindId != null) return;

            if (_feedFor >= 0)
            {
                if (inPopup)
                {
                    if (e.button == 0 && _feedHover >= 0) FeedClick(_feedHover);
                    return;
                }
                int fh = HitTest(e.mousePosition - c, s);
                if (fh < 0 || _pieces[fh].Kind != Kind.Feed) { _feedFor = -1; return; }
            }

            int hit = HitTest(e.mousePosition - c, s);
            if (hit >= 0) Pick(hit);
            else if (hit == -1) Close();
        }

        /// <summary>
        /// Paints one piece in layers: fill, power bowl, cooldown shade, greying when unusable,
        /// outline, glow when active, then kind-specific icons and text. These are placed by polar
        /// offsets from the ring centre. Trick and chase pieces fade with _trickAlpha unless
        /// hovered.
        /// </summary>
        private void DrawPiece(Piece pc, int index, Vector2 c, float s)
        {
            bool hot = index == _hover;

            if (pc.Kind == Kind.ToOrders) { OrdersButton(c, s, hot); return; }

            Shape sh = PieceShape(pc, s);
            Rect r = new Rect(c.x + sh.Box.x * s, c.y + sh.Box.y * s, sh.Box.width * s, sh.Box.height * s);

            // far marks the pieces that fade with the mouse's distance.
            bool far = pc.Kind == Kind.Trick || pc.Kind == Kind.Chase;
            float fade = far && !hot ? _trickAlpha : 1f;

            Color lineC = pc.Munin ? MLine : HLine;
            Color fillC = TileFill;
            // Order 3 gets its own colours. Later choices in this sequence override earlier ones,
            // so an active piece's outline always ends up bright.
            if (pc.Kind == Kind.Order && pc.Order == 3) { fillC = ScoutFill; lineC = ScoutLine; }
            if (pc.Kind == Kind.Chase || pc.Kind == Kind.Recall || pc.Kind == Kind.Feed) lineC = Gold;
            if (pc.Kind == Kind.Return || pc.Kind == Kind.Power) lineC = pc.Munin ? MDeep : HDeep;
            // Power rings have no action, so Pick ignores them, and hover never highlights them.
            if (pc.Kind == Kind.Power) hot = false;
            if (hot && pc.Usable)
            {
                fillC = pc.Kind == Kind.Order && pc.Order == 3 ? new Color(0.17f, 0.25f, 0.15f, 0.95f) : TileHot;
                lineC = far ? Bright : HoverLine;
            }
            if (pc.Now) lineC = Bright;
            float dim = pc.Usable ? 1f : 0.55f;

            GUI.color = A(fillC, fade);
            GUI.DrawTexture(r, sh.Fill);

            if (pc.Kind == Kind.Return || pc.Kind == Kind.Power) Bowl(pc, r, sh, fade);

            // The cooldown shade covers the top of the shape in proportion to the time left: 30 of
            // 60 seconds left shades the upper half of its box.
            if (pc.CoolLeft > 0.5f && pc.CoolAll > 0f)
                Overlay(r, sh.Fill, new Color(0, 0, 0, 0.6f * fade), Mathf.Clamp01(pc.CoolLeft / pc.CoolAll));
            if (!pc.Usable)
            {
                GUI.color = new Color(0, 0, 0, 0.35f * fade);
                GUI.DrawTexture(r, sh.Fill);
            }

            GUI.color = A(lineC, fade * (pc.Usable || pc.Now ? 1f : 0.6f));
            GUI.DrawTexture(r, (hot && far) || pc.Now ? sh.Thick : sh.Line);

            if (pc.Now)
            {
                GUI.color = A(Bright, 0.35f * fade);
                GUI.DrawTexture(r, sh.Glow);
            }
            GUI.color = Color.white;

            float mid = (pc.A0 + pc.A1) * 0.5f, rad = (pc.R0 + pc.R1) * 0.5f;
            Vector2 p = c + Dir(mid) * rad * s;
            Color dark = A(pc.Usable ? Ink : Dim, fade);

            if (pc.Kind == Kind.Order || pc.Kind == Kind.Pouch || pc.Kind == Kind.Here)
            {
                // tang runs across the cell, perpendicular to its middle direction:
                // counter-clockwise on the right half and clockwise on the left. Text is tilted to
                // follow the ring, but never by more than 30 degrees.
                Vector2 tang = Dir(Mathf.DeltaAngle(0f, mid) >= 0 ? mid - 90f : mid + 90f);
                float tilt = Mathf.Clamp(Tilt(mid), -30f, 30f);
                // Icon per cell: act-here, act-bag, act-perch for a negative order, act-scout for
                // order 3, act-near for order 1, and act-circle for everything else.
                string mark = pc.Kind == Kind.Here ? "act-here" : pc.Kind == Kind.Pouch ? "act-bag"
                : pc.Order < 0 ? "act-perch"
                : pc.Order == 3 ? "act-scout"
                : pc.Order == 1 ? "act-near"
                : "act-circle";

                if (pc.Inner)
                {
                    // Inner halves are only 46 pixels deep, so the icon is capped at 26 scaled
                    // pixels, just under 60% of that depth. The title and key are spread along
                    // tang beside it.
                    float iconS = Mathf.Min(GiftMaxTwo * s, (pc.R1 - pc.R0) * s * 0.6f);
                    Vector2 up = p + tang * 9f * s;
                    GUI.color = new Color(1f, 1f, 1f, dim);
                    GUI.DrawTexture(new Rect(up.x - iconS * 0.5f, up.y - iconS * 0.5f, iconS, iconS),
                                    Asset(pc.Usable ? mark : DisOf(mark)));
                    GUI.color = Color.white;
                    Text(p - tang * 13f * s, tilt, pc.Title, _small, A(Gold, (pc.Usable ? 1f : 0.6f) * fade), 10f * s, 70f * s);
                    CoolOrKey(pc, p - tang * 25f * s, tilt, s, fade);
                }
                else if (pc.Outer)
                {
                    float iconS = 34f * s;
                    Vector2 up = c + Dir(mid) * (pc.R1 - GiftMaxTwo) * s;
                    GUI.color = new Color(1f, 1f, 1f, dim);
                    GUI.DrawTexture(new Rect(up.x - iconS * 0.5f, up.y - iconS * 0.5f, iconS, iconS),
                        Asset(pc.Usable ? mark : DisOf(mark)));
                    GUI.color = Color.white;
                    // Middle of the outer half, measured as if the half ended 43 pixels short of
                    // its rim, where the icon sits. For R0 197 and R1 318 this gives 236.
                    float cellMid = (pc.R0 + (pc.R1 - (CellDepth - SplitGap) - pc.R0) * 0.5f) * s;
                    Vector2 sub = c + Dir(mid) * cellMid;
                    Text(sub, tilt, pc.Label, _title, dark, 14f * s, 84f * s);
                    CoolOrKey(pc, sub - tang * 19f * s, tilt, s, fade);
                }
                else
                {
                    bool pouch = pc.Kind == Kind.Pouch;
                    float iconS = (pouch ? 30f : 38f) * s;
                    // Full-depth cells shrink the icon below 38 when 90% of the arc length 30
                    // pixels in from the outer radius is narrower.
                    if (!pouch) iconS = Mathf.Min(iconS, (pc.A1 - pc.A0) * Mathf.Deg2Rad * (pc.R1 - 30f) * s * 0.9f);
                    p = c + Dir(mid) * (pc.R1 - (pouch ? 20f : 30f)) * s;
                    if (pouch) p = c + Dir(mid) * (pc.R1 - 22f) * s;
                    GUI.color = new Color(1f, 1f, 1f, dim);
                    GUI.DrawTexture(new Rect(p.x - iconS * 0.5f, p.y - iconS * 0.5f, iconS, iconS),
                        Asset(pc.Usable ? mark : DisOf(mark)));
                    GUI.color = Color.white;
                    Vector2 rad2 = c + Dir(mid) * ((pouch ? pc.R0 + 34f : pc.R0 + 48f) * s);
                    float tilt2 = Mathf.Clamp(Tilt(mid), -30f, 30f);
                    Text(rad2, tilt2, pc.Label, _title, dark, (pouch ? 13f : 14f) * s, TwoTricks0 * s);
                    CoolOrKey(pc, c + Dir(mid) * (pc.R0 + 20f) * s, tilt2, s, fade);
                }
            }
            else if (pc.Kind == Kind.Trick)
            {
                float around = (pc.A1 - pc.A0) * Mathf.Deg2Rad * rad * s;
                float along = (pc.R1 - pc.R0) * s;
                // Rune size is 72% of the smaller of the cell's arc width at mid radius and its
                // depth, kept between 12 and 30 scaled pixels. For a two-raven inner trick, 12.9
                // degrees at radius 186.5 is about 42 pixels against 77 deep, and 42 * 0.72 = 30.2
                // is capped to 30.
                float runeS = Mathf.Clamp(Mathf.Min(around, along) * 0.72f, 12f * s, 30f * s);
                GUI.color = A(pc.Usable ? Gold : Dim, fade);
                GUI.DrawTexture(new Rect(p.x - runeS * 0.5f, p.y - runeS * 0.5f, runeS, runeS), Rune(pc.Order));
                GUI.color = Color.white;
                if (pc.KeyLabel != null && pc.KeyLabel != "—")
                    Text(p + Vector2.up * (runeS * 0.5f + 7f * s), 0f, pc.KeyLabel, _small, A(Bright, fade), 9f * s, 60f * s);
                if (pc.CoolText != null)
                    Text(p - Vector2.up * (runeS * 0.5f + 6f * s), 0f, pc.CoolText, _small, A(Bright, fade), 9f * s, 60f * s);
            }
            else if (pc.Kind == Kind.Chase)
            {
                Vector2 dir = Dir(180f);
                float ch = 34f * s;
                // The chase icon and its short label sit straight below the centre, at radii 270
                // and 190.
                Vector2 up = c + dir * 270f * s;
                GUI.color = new Color(1f, 1f, 1f, fade * dim);
                GUI.DrawTexture(new Rect(up.x - ch * 0.5f, up.y - ch * 0.5f, ch, ch), Asset("ret-both"));
                GUI.color = Color.white;
                Text(c + dir * 190f * s, 0f, Lang.T("Дог."), _title, dark, 12f * s, 60f * s);
            }
            else if (pc.Kind == Kind.Recall)
            {
                float iconS = 40f * s;
                Vector2 up = c + new Vector2(0f, -112f * s);
                GUI.DrawTexture(new Rect(up.x - iconS * 0.5f, up.y - iconS * 0.5f, iconS, iconS), Asset("ret-all2"));
                Text(c + new Vector2(0f, -78f * s), 0f, Lang.T("ВІДКЛИКАТИ"), _title, Gold, 13f * s, 140f * s);
            }
            else if (pc.Kind == Kind.Return)
            {
                int bi = pc.Munin ? 1 : 0;
                int zf = _stateIcon[bi];
                float iconS = 62f * s;
                // In one-raven layouts the state icon sits just above the centre. With both
                // ravens, each sits 62 pixels to its own side, picked by the sign of A0.
                Vector2 up = _mode != 0 ? c + new Vector2(0, -14f * s)
                    : c + new Vector2((pc.A0 > 0f ? 1f : -1f) * 62f * s, 6f * s);
                bool asleep = _asleep[bi];
                GUI.color = asleep ? new Color(0.5f, 0.5f, 0.5f, 0.8f) : Color.white;
                GUI.DrawTexture(new Rect(up.x - iconS * 0.5f, up.y - iconS * 0.5f, iconS, iconS), Asset(StateIcons[bi * 3 + zf]));
                GUI.color = Color.white;
                if (asleep)
                    Text(up + new Vector2(-14f * s, -18f * s), 0f, "z Z", _title, Dim, 13f * s, 50f * s);
                Vector2 btn = up + new Vector2(0f, 44f * s);
                float btnS = 22f * s;
                GUI.color = A(Gold, pc.Usable ? 1f : 0.45f);
                GUI.DrawTexture(new Rect(btn.x - btnS * 0.5f, btn.y - btnS * 0.5f, btnS, btnS), _disc);
                GUI.color = Color.white;
                Text(btn, 0f, "↩", _title, new Color(0.1f, 0.08f, 0.05f), 14f * s, 30f * s);
                // The perch day text is shown only in the perch state.
                if (zf == 1 && _perchDay[bi] != null)
                    Text(btn - new Vector2(0f, 20f * s), 0f, _perchDay[bi], _small, Bright, 11f * s, 80f * s);
            }
            else if (pc.Kind == Kind.Feed)
            {
                Vector2 feedUp = c + Dir(mid) * rad * s;
                float iconS = 40f * s;
                GUI.color = (!pc.Glow && pc.Usable) ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.9f);
                GUI.DrawTexture(new Rect(feedUp.x - iconS * 0.5f, feedUp.y - iconS * 0.5f, iconS, iconS),
                    Asset(pc.Munin ? "feed-munin" : "feed-huginn"));
                GUI.color = Color.white;
                if (pc.Glow) Text(feedUp + new Vector2(14f * s, -10f * s), 0f, "✓", _title, Bright, 16f * s, 30f * s);
            }
            else if (pc.Kind == Kind.Gift)
            {
                // Gift icons take up to 88 scaled pixels, shrunk to 90% of the arc length 48
                // pixels in from the outer radius. For a 26-degree gift that arc is 0.454 rad *
                // 270 * 0.9, about 110, so the 88 cap applies.
                float iconS = Mathf.Min(88f * s, (pc.A1 - pc.A0) * Mathf.Deg2Rad * (pc.R1 - 48f) * s * 0.9f);
                Vector2 up = c + Dir(mid) * (pc.R1 - 48f) * s;
                GUI.color = (pc.Usable || pc.Now) ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.75f);
                DrawSprite(new Rect(up.x - iconS * 0.5f, up.y - iconS * 0.5f, iconS, iconS),
                    AbilityIcons.For(pc.Gift.Id, pc.Munin));
                GUI.color = Color.white;
                // Text on gifts in the lower half is rotated by mid - 180 or mid + 180 so it is
                // not upside down, and the label and key swap radial positions there.
                float tilt = Mathf.Abs(mid) <= 90f ? mid : (mid > 0 ? mid - 180f : mid + 180f);
                bool upper = Mathf.Abs(mid) <= 90f;
                Text(c + Dir(mid) * ((upper ? pc.R0 + 44f : pc.R0 + GiftMaxTwo) * s), tilt, pc.Label, _title, dark,
                    13f * s, Mathf.Max((pc.A1 - pc.A0) * Mathf.Deg2Rad * (pc.R0 + 16f) * s * 0.9f, 60f * s));
                CoolOrKey(pc, c + Dir(mid) * ((upper ? pc.R0 + 16f : pc.R0 + 54f) * s), tilt, s, fade);
            }
            else if (pc.Kind == Kind.Power)
            {
                // The power number goes at the top of the ring in one-raven layouts. With both
                // ravens it goes at the middle of the ring band on the raven's own side.
                Vector2 bar = _mode != 0 ? c + new Vector2(0, -108.5f * s)
                    : c + new Vector2(pc.A0 > 0f ? 1f : -1f, 0f) * ((pc.R0 + pc.R1) * 0.5f) * s;
                Text(bar - new Vector2(0, 9f * s), 0f, Lang.T("сила"), _small, Dim, 10f * s, 60f * s);
                Text(bar + new Vector2(0, 7f * s), 0f, pc.Label, _title, Ink, 15f * s, 60f * s);
            }
        }

        /// <summary>
        /// Shows the cooldown if one is running, otherwise the bound key in brackets. Nothing is
        /// drawn when the key is unbound or labelled "—".
        /// </summary>
        private static void CoolOrKey(Piece pc, Vector2 at, float tilt, float s, float alpha)
        {
            if (pc.CoolText != null)
            {
                Text(at, tilt, pc.CoolText, _small, A(Bright, alpha), 11f * s, 80f * s);
                return;
            }
            if (pc.KeyLabel != null && pc.KeyLabel != "—")
                Text(at, tilt, "[" + pc.KeyLabel + "]", _small, A(Gold, 0.85f * alpha), 10f * s, 80f * s);
        }

        /// <summary>
        /// Central button of the gifts face: a slightly larger tinted disc under a dark disc forms
        /// the ring, with the icon above the caption.
        /// </summary>
        private static void OrdersButton(Vector2 c, float s, bool hot)
        {
            float r = OrdersBtn * s;
            float ring = r + 2f * s;
            GUI.color = hot ? HoverLine : A(Gold, 0.85f);
            GUI.DrawTexture(new Rect(c.x - ring, c.y - ring, ring * 2, ring * 2), _disc);
            GUI.color = hot ? TileHot : new Color(0.07f, 0.05f, 0.03f, 0.96f);
            GUI.DrawTexture(new Rect(c.x - r, c.y - r, r * 2, r * 2), _disc);
            GUI.color = Color.white;
            float icon = 34f * s;
            GUI.DrawTexture(new Rect(c.x - icon * 0.5f, c.y - 18f * s - icon * 0.5f, icon, icon), Asset("act-circle"));
            Text(c + new Vector2(0f, 20f * s), 0f, Lang.T("НАКАЗИ"), _title, hot ? Bright : Gold, 13f * s, 120f * s);
        }

        /// <summary>
        /// Fills the lower Strength fraction of the shape's bounding box with the raven's tint. It
        /// then draws a 2.5-pixel rule at the fill level, clipped by a GUI group so only the
        /// shape's own pixels along that line show.
        /// </summary>
        private static void Bowl(Piece pc, Rect r, Shape sh, float alpha)
        {
            float frac = pc.Strength;
            if (frac <= 0f) return;
            Color warm = pc.Munin ? new Color(0.55f, 0.12f, 0.1f, 0.5f) : new Color(0.16f, 0.36f, 0.58f, 0.5f);
            Overlay(r, sh.Fill, A(warm, alpha), frac, true);

            float top = r.yMax - r.height * frac;
            Rect rule = new Rect(r.x, top - 1f, r.width, 2.5f);
            GUI.BeginGroup(rule);
            GUI.color = A(pc.Munin ? MLine : HLine, 0.9f * alpha);
            GUI.DrawTexture(new Rect(0, -(rule.y - r.y), r.width, r.height), sh.Fill);
            GUI.EndGroup();
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws only a horizontal band of the texture, frac of the rectangle's height, from its
        /// top or bottom. It clips with a GUI group and shifts the full-size draw inside that
        /// group.
        /// </summary>
        private static void Overlay(Rect r, Texture2D tex, Color col, float frac, bool fromBottom = false)
        {
            float h = r.height * frac, y = fromBottom ? r.yMax - h : r.y;
            GUI.BeginGroup(new Rect(r.x, y, r.width, h));
            GUI.color = col;
            GUI.DrawTexture(new Rect(0, r.y - y, r.width, r.height), tex);
            GUI.EndGroup();
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws the satiety gauge of each seated raven, with the shown value easing toward the
        /// real one at 60 points per second. All five zone arcs are drawn faint first. The arcs up
        /// to the current zone are then drawn again inside a group starting at the level's height,
        /// so only the part below the level line shows and the gauge fills from the bottom. The
        /// four ticks go on top, the second in red.
        /// </summary>
        private void Hunger(Vector2 c, float s)
        {
            for (int side = 0; side < 2; side++)
            {
                // Side 0 is the left gauge and belongs to the munin raven. With both ravens
                // seated, both sides are drawn; with one seated, only that raven's side.
                bool ok = _mode == 0 ? side == 0 : _mode == 2;
                if (_mode != 0 && side != (ok ? 0 : 1)) continue;
                int bi = ok ? 1 : 0;
                if (_zone[bi] < 0) continue;
                if (_satShown[bi] < 0f) _satShown[bi] = _sat[bi];
                _satShown[bi] = Mathf.MoveTowards(_satShown[bi], _sat[bi], 60f * Time.unscaledDeltaTime);
                float shown = _satShown[bi];
                int z = Satiety.Zone(shown);

                HungerShapes(s);

                for (int i = 0; i < 5; i++)
                {
                    Shape sh = _arc[side, i];
                    GUI.color = new Color(0.4f, 0.34f, 0.24f, 0.6f);
                    GUI.DrawTexture(Place(sh, c, s), sh.Fill);
                }

                // Screen height of the level line: the vertical part of the level angle's
                // direction at the gauge's mid radius.
                float cy = c.y + Dir(LevelAngle(shown)).y * (HungerIn + HungerOut) * 0.5f * s;
                // The clip group spans 161 scaled pixels to one side of the centre, enough to hold
                // the gauge's outer radius of 147.5.
                float gx = side == 1 ? c.x : c.x - 161f * s;
                float gw = 161f * s;
                GUI.BeginGroup(new Rect(gx, cy, gw, Screen.height));
                for (int i = 0; i <= z; i++)
                {
                    Shape sh = _arc[side, i];
                    Rect r = Place(sh, c, s);
                    GUI.color = i == z ? Bright : Gold;
                    GUI.DrawTexture(new Rect(r.x - gx, r.y - cy, r.width, r.height), sh.Fill);
                }
                GUI.EndGroup();

                for (int i = 0; i < 4; i++)
                {
                    Shape sh = _marks[side, i];
                    GUI.color = i == 1 ? Red : A(Gold, 0.75f);
                    GUI.DrawTexture(Place(sh, c, s), sh.Fill);
                }
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// Gauge arcs and ticks for both sides, refetched from the shape cache only when the scale
        /// changes; FreeShapes resets _arcS.
        /// </summary>
        private static float _arcS = -1f;
        private static readonly Shape[,] _arc = new Shape[2, 5], _marks = new Shape[2, 4];

        private static void HungerShapes(float s)
        {
            if (Mathf.Abs(_arcS - s) < 0.001f && Mathf.Abs(_cacheS - s) < 0.001f) return;
            for (int side = 0; side < 2; side++)
            {
                for (int i = 0; i < 5; i++) _arc[side, i] = HungerShape(side, i, s);
                for (int b = 0; b < 4; b++) _marks[side, b] = MarkShape(side, b, s);
            }
            _arcS = s;
        }

        /// <summary>
        /// Cache of -dis names, so drawing a disabled icon builds each name string once.
        /// </summary>
        private static readonly Dictionary<string, string> DisNames = new Dictionary<string, string>();
        private static string DisOf(string icon)
        {
            if (!DisNames.TryGetValue(icon, out string dis))
                DisNames[icon] = dis = icon + "-dis";
            return dis;
        }

        /// <summary>
        /// Screen rectangle for a baked shape around centre c at scale s.
        /// </summary>
        private static Rect Place(Shape sh, Vector2 c, float s)
        {
            return new Rect(c.x + sh.Box.x * s, c.y + sh.Box.y * s, sh.Box.width * s, sh.Box.height * s);
        }

        /// <summary>
        /// Draws each seated raven's name and state line above the ring: munin on the left, aligned
        /// left, and the other raven on the right, aligned right. Alignments are reset afterwards
        /// because the styles are shared.
        /// </summary>
        private void Names(Vector2 c, float s)
        {
            for (int side = 1; side >= 0; side--)
            {
                bool munin = side == 1;
                if (_state[side] == null) continue;
                float nx = munin ? c.x - 360f * s : c.x + 200f * s;
                Rect nr = new Rect(nx, c.y - 360f * s, 160f * s, 30f * s);
                _title.alignment = munin ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
                Label(nr, Plugin.RavenName(munin), _title, munin ? MLine : HLine, 22f * s);
                _small.alignment = munin ? TextAnchor.UpperLeft : TextAnchor.UpperRight;
                Label(new Rect(nx, nr.yMax, 160f * s, 20f * s), _state[side],
                    _small, new Color(0.8f, 0.76f, 0.66f), 11f * s);
                _title.alignment = TextAnchor.MiddleCenter;
                _small.alignment = TextAnchor.MiddleCenter;
            }
        }

        /// <summary>
        /// Last title, description and scale measured by InfoBar, and the heights that measurement
        /// produced.
        /// </summary>
        private static string _barTitle, _barDesc;
        private static float _barScale, _barTh, _barDh;

        /// <summary>
        /// Draws the description bar 370 scaled pixels below the centre, 600 wide. Its height fits
        /// the wrapped title and description, which are measured again only when the text or scale
        /// changes.
        /// </summary>
        private static void InfoBar(Vector2 c, float s, string title, string desc)
        {
            float w = 600f * s;
            float textW = w - 24f * s;
            if (title != _barTitle || desc != _barDesc || s != _barScale)
            {
                _barTitle = title;
                _barDesc = desc;
                _barScale = s;
                _info.fontSize = Mathf.Max(8, Mathf.RoundToInt(14f * s));
                _barTh = Mathf.Max(20f * s, _info.CalcHeight(new GUIContent(title), textW));
                _info.fontSize = Mathf.Max(8, Mathf.RoundToInt(12f * s));
                _barDh = string.IsNullOrEmpty(desc) ? 0f : _info.CalcHeight(new GUIContent(desc), textW);
            }
            float th = _barTh, dh = _barDh;
            // Bar height: 5 top padding, the title, then 2 gap plus the description when present,
            // and 7 bottom padding, all scaled.
            Rect bar = new Rect(c.x - w / 2f, c.y + 370f * s, w, 5f * s + th + (dh > 0f ? 2f * s + dh : 0f) + 7f * s);
            GUI.color = new Color(0.08f, 0.06f, 0.04f, 0.94f);
            Fill(bar);
            GUI.color = A(Gold, 0.7f);
            Border(bar);
            GUI.color = Color.white;
            Label(new Rect(bar.x + 12f * s, bar.y + 5f * s, textW, th), title, _info, Ink, 14f * s);
            if (dh > 0f)
                Label(new Rect(bar.x + 12f * s, bar.y + 7f * s + th, textW, dh), desc, _info, new Color(0.78f, 0.74f, 0.64f), 12f * s);
        }

        /// <summary>
        /// Fixed-size tooltip 16 pixels right of and 10 below the mouse.
        /// </summary>
        private static void Tip(Vector2 at, float s, string text)
        {
            Rect r = new Rect(at.x + 16f * s, at.y + 10f * s, 150f * s, 26f * s);
            GUI.color = new Color(0.08f, 0.06f, 0.04f, 0.96f);
            Fill(r);
            GUI.color = A(Gold, 0.8f);
            Border(r);
            GUI.color = Color.white;
            Label(r, text, _small, Bright, 12f * s);
        }

        /// <summary>
        /// Minutes and zero-padded seconds, rounded up, so 125.2 gives 2:06.
        /// </summary>
        private static string Clock(float sec)
        {
            int t = Mathf.CeilToInt(sec);
            return (t / 60) + ":" + (t % 60).ToString("00");
        }

        /// <summary>
        /// Feeding popup of 252 by 180 scaled pixels, centred 8 pixels under the dark disc. It is
        /// lifted when needed to stay 4 pixels above the screen's bottom edge.
        /// </summary>
        private static Rect PopupRect(Vector2 c, float s)
        {
            float w = 224f * s + 28f * s;
            float h = 30f * s + 116f * s + 34f * s;
            float y = Mathf.Min(c.y + Centre * s + 8f * s, Screen.height - h - 4f);
            return new Rect(c.x - w * 0.5f, y, w, h);
        }

        /// <summary>
        /// Rebuilds the food list for the popup's raven, closing the popup if that raven is no
        /// longer seated. Foods in the bag come first and missing ones after, each group in
        /// Trust.EdibleFoods order, and the five lists stay index-aligned. The star appears only
        /// for a known favourite, while the gains use the real favourite flag; trust is shown to
        /// one decimal.
        /// </summary>
        private void FoodsNow(Player p)
        {
            bool munin = _feedFor == 1;
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            _foods.Clear();
            _have.Clear();
            _favKnown.Clear();
            _foodLine.Clear();
            _haveText.Clear();
            if (item == null)
            {
                _feedFor = -1;
                return;
            }
            _feedHead = "<color=" + Satiety.ZoneHexOf(item) + ">" + Satiety.ZoneWord(item) + "</color> · " + Mathf.RoundToInt(Satiety.Value(item));
            List<Trust.Food> edible = Trust.EdibleFoods(munin, item);
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Trust.Food f in edible)
                {
                    int have = Trust.Have(p, f.Prefab);
                    if ((have > 0) != (pass == 0)) continue;
                    bool fav = Satiety.IsFav(item, f.Prefab);
                    bool known = Satiety.KnownFav(item, f.Prefab);
                    _foods.Add(f);
                    _have.Add(have);
                    _favKnown.Add(known);
                    _haveText.Add("×" + have);
                    _foodLine.Add(Lang.F("<b>{0}{1}</b>  <color=#BFB59A>+{2} ситості · +{3} довіри{4}</color>",
                        f.Name, known ? " ★" : "", Mathf.RoundToInt(Satiety.FillOf(f, fav)),
                        Satiety.Num(Mathf.Round(Satiety.TrustOf(item, f, fav) * 10f) / 10f),
                        have <= 0 ? Lang.T(" · нема в сумці") : ""));
                }
            }
        }

        /// <summary>
        /// Feeds the clicked food if the bag still holds it, shows any returned message, and
        /// rebuilds at once so counts and satiety update in the same frame.
        /// </summary>
        private void FeedClick(int i)
        {
            Player p = Player.m_localPlayer;
            if (p == null || i < 0 || i >= _foods.Count) return;
            Trust.Food f = _foods[i];
            if (Trust.Have(p, f.Prefab) <= 0) return;
            string w = Trust.Feed(p, _feedFor == 1, f);
            if (!string.IsNullOrEmpty(w)) RavenMsg.Center(p, w, 1);
            _built = -1f;
            Build(p);
        }

        /// <summary>
        /// Draws the popup. It has a header with name and satiety, a four-column grid of 52-pixel
        /// cells showing two rows with scrolling, a scrollbar when needed, a help line, and the
        /// notch below. It also sets _feedHover, which Clicks uses on the next mouse-up.
        /// </summary>
        private void FeedPopup(Rect r, float s, Vector2 mouse)
        {
            bool munin = _feedFor == 1;

            if (_feedHead == null) return;

            GUI.color = new Color(0.07f, 0.06f, 0.05f, 0.97f);
            Fill(r);
            GUI.color = A(munin ? MLine : HLine, 0.9f);
            Border(r);
            GUI.color = Color.white;

            float pad = 14f * s, startX = r.x + pad;
            _title.alignment = TextAnchor.MiddleLeft;
            Label(new Rect(startX, r.y + 4f * s, r.width, 24f * s), Plugin.RavenName(munin), _title,
                  munin ? MLine : HLine, 15f * s);
            _title.alignment = TextAnchor.MiddleCenter;
            _small.alignment = TextAnchor.MiddleRight;
            Label(new Rect(r.x, r.y + 4f * s, r.width - pad, 24f * s), _feedHead, _small, Dim, 12f * s);
            _small.alignment = TextAnchor.MiddleCenter;

            float cell = 52f * s, gap = 4f * s;
            Rect grid = new Rect(r.x + pad, r.y + 30f * s, r.width - pad * 2,
                                 2f * (cell + gap) + 6f * s);
            int rows = Mathf.CeilToInt(_foods.Count / 4f);
            float total = rows * (cell + gap);
            // The scroll range is the content height beyond the visible grid, plus 6 pixels. At
            // scale 1, 10 foods make 3 rows of 56 for a total of 168; against a 118-pixel grid,
            // over is 56.
            float over = Mathf.Max(0f, total - grid.height + 6f * s);
            _feedScroll = Mathf.Clamp(_feedScroll, 0f, over);
            _feedHover = -1;

            GUI.BeginGroup(grid);
            for (int i = 0; i < _foods.Count; i++)
            {
                Trust.Food f = _foods[i];
                // Cell i sits in column i % 4 and row i / 4, shifted up by the scroll.
                Rect cellR = new Rect((i % 4) * (cell + gap), (i / 4) * (cell + gap) - _feedScroll, cell, cell);
                // Cells scrolled fully out of the grid are skipped; the group clips partly visible
                // ones.
                if (cellR.yMax < 0 || cellR.y > grid.height) continue;
                int have = _have[i];
                // A cell counts as hovered only where it lies inside the visible grid, so its
                // clipped parts cannot be picked.
                bool over2 = grid.Contains(mouse)
                             && new Rect(grid.x + cellR.x, grid.y + cellR.y, cellR.width, cellR.height).Contains(mouse);
                if (over2) _feedHover = i;

                GUI.color = over2 ? new Color(0.22f, 0.18f, 0.12f, 1f) : new Color(0.13f, 0.11f, 0.08f, 1f);
                Fill(cellR);
                GUI.color = _favKnown[i] ? Bright : (over2 ? HoverLine : new Color(0.35f, 0.3f, 0.22f));
                Border(cellR);
                GUI.color = have > 0 ? Color.white : new Color(0.5f, 0.5f, 0.5f, 0.55f);
                DrawSprite(new Rect(cellR.x + 7f * s, cellR.y + 5f * s, cell - 14f * s, cell - 14f * s), Icon(f.Prefab));
                GUI.color = Color.white;
                if (_favKnown[i])
                    Label(new Rect(cellR.x + 2f * s, cellR.y + 1f * s, 14f * s, 14f * s), "★", _small, Bright, 11f * s);

                _small.alignment = TextAnchor.LowerRight;
                Label(new Rect(cellR.x, cellR.y, cellR.width - 3f * s, cellR.height - 1f * s), _haveText[i],
                      _small, have > 0 ? Ink : Dim, 10f * s);
                _small.alignment = TextAnchor.MiddleCenter;
            }
            GUI.EndGroup();

            if (over > 0)
            {
                // Thumb height is the grid height times the visible fraction of the content, and
                // its position follows the scroll fraction.
                float barH = grid.height * grid.height / (total + 6f * s);
                Rect bar = new Rect(grid.xMax + 4f * s, grid.y + (grid.height - barH) * (_feedScroll / over), 3f * s, barH);
                GUI.color = A(Gold, 0.6f);
                GUI.DrawTexture(bar, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // The help line shows the hovered food's details, a notice when the raven eats nothing
            // now, or a prompt to hover.
            string help = _feedHover >= 0 ? _foodLine[_feedHover]
                        : _foods.Count == 0 ? Lang.T("Зараз він нічого не їсть.")
                        : Lang.T("<color=#BFB59A>Наведи на їжу.</color>");
            _info.alignment = TextAnchor.MiddleLeft;
            Label(new Rect(r.x + pad, r.yMax - 30f * s, r.width - pad * 2, GiftMaxTwo * s), help, _info, Ink, 12f * s);

            GUI.color = new Color(0.07f, 0.06f, 0.05f, 0.97f);
            GUI.DrawTexture(new Rect(r.center.x - 7f * s, r.yMax - 1f, 14f * s, 7f * s), _notch);
            GUI.color = Color.white;
        }

        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Finds the first icon of an item prefab through ObjectDB and caches it. A missing icon is
        /// stored as null and looked up again on the next call.
        /// </summary>
        private static Sprite Icon(string prefab)
        {
            if (Icons.TryGetValue(prefab, out Sprite sp) && sp != null) return sp;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            sp = drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0
                ? drop.m_itemData.m_shared.m_icons[0] : null;
            Icons[prefab] = sp;
            return sp;
        }

        /// <summary>
        /// Draws only the sprite's region of its texture by turning its pixel rectangle into UV
        /// coordinates, which is what sprites packed into an atlas need.
        /// </summary>
        private static void DrawSprite(Rect r, Sprite sp)
        {
            if (sp == null || sp.texture == null) return;
            Rect tr = sp.textureRect;
            Texture2D t = sp.texture;
            Rect uv = new Rect(tr.x / t.width, tr.y / t.height, tr.width / t.width, tr.height / t.height);
            GUI.DrawTextureWithTexCoords(r, t, uv);
        }

        /// <summary>
        /// Unit vector for an angle in GUI space, where y grows downward: 0 degrees points up, 90
        /// right, 180 down.
        /// </summary>
        private static Vector2 Dir(float deg)
        {
            float rad = deg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad));
        }

        /// <summary>
        /// Rotation that lays text along the ring's tangent: mid - 90 on the right half and mid +
        /// 90 on the left. For example, 45 gives -45 and -45 gives 45.
        /// </summary>
        private static float Tilt(float mid)
        {
            float a = Mathf.DeltaAngle(0f, mid);
            return a >= 0f ? a - 90f : a + 90f;
        }

        /// <summary>
        /// Draws a label centred on a point, in a box 3.2 times the font size tall, optionally
        /// rotated about that point. The GUI matrix is restored afterwards.
        /// </summary>
        private static void Text(Vector2 at, float angle, string text, GUIStyle st, Color col, float size, float width)
        {
            Matrix4x4 saved = GUI.matrix;
            if (Mathf.Abs(angle) > 0.5f) GUIUtility.RotateAroundPivot(angle, at);
            Label(new Rect(at.x - width * 0.5f, at.y - size * 1.6f, width, size * 3.2f), text, st, col, size);
            GUI.matrix = saved;
        }

        /// <summary>
        /// Sets the size (at least 8) and colour on the given shared style, then draws.
        /// </summary>
        private static void Label(Rect r, string text, GUIStyle st, Color col, float size)
        {
            st.fontSize = Mathf.Max(8, Mathf.RoundToInt(size));
            st.normal.textColor = col;
            GUI.Label(r, text, st);
        }

        /// <summary>
        /// Creates the three styles once from the current GUI skin, which is available only inside
        /// OnGUI.
        /// </summary>
        private static void Styles()
        {
            if (_title != null) return;
            _title = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true, richText = true,
                clipping = TextClipping.Overflow,
            };
            _small = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter, wordWrap = false, richText = true, clipping = TextClipping.Overflow,
            };
            _info = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft, wordWrap = true, richText = true,
            };
        }

        /// <summary>
        /// Maps an offset from the centre to a piece index: -1 beyond the rim, -2 inside it but on
        /// no piece, otherwise the first piece in list order whose radius band and angle range
        /// contain the point. DeltaAngle lets ranges that cross the bottom, such as 140 to 220,
        /// also match -170.
        /// </summary>
        private int HitTest(Vector2 d, float s)
        {
            float dist = d.magnitude / s;
            if (dist > Rim1) return -1;
            float ang = Mathf.Atan2(d.x, -d.y) * Mathf.Rad2Deg;
            for (int i = 0; i < _pieces.Count; i++)
            {
                Piece pc = _pieces[i];
                if (dist < pc.R0 || dist > pc.R1) continue;
                float mid = (pc.A0 + pc.A1) * 0.5f;
                float half = (pc.A1 - pc.A0) * 0.5f;
                if (Mathf.Abs(Mathf.DeltaAngle(mid, ang)) <= half) return i;
            }
            return -2;
        }

        /// <summary>
        /// Returns 1 on any trick or chase piece, falling linearly to 0 at 120 unscaled pixels from
        /// the nearest one. The distance combines the radial overshoot with the angular overshoot,
        /// measured as arc length at the clamped radius.
        /// </summary>
        private float TrickNearness(Vector2 d, float s)
        {
            float best = float.MaxValue;
            float dist = d.magnitude / s;
            float ang = Mathf.Atan2(d.x, -d.y) * Mathf.Rad2Deg;
            foreach (Piece pc in _pieces)
            {
                if (pc.Kind != Kind.Trick && pc.Kind != Kind.Chase) continue;
                float mid = (pc.A0 + pc.A1) * 0.5f;
                float half = (pc.A1 - pc.A0) * 0.5f;
                float across = Mathf.Max(0f, Mathf.Abs(Mathf.DeltaAngle(mid, ang)) - half) * Mathf.Deg2Rad * Mathf.Clamp(dist, pc.R0, pc.R1);
                float radial = dist < pc.R0 ? pc.R0 - dist : dist > pc.R1 ? dist - pc.R1 : 0f;
                float gapLen = Mathf.Sqrt(across * across + radial * radial);
                if (gapLen < best) best = gapLen;
            }
            return 1f - Mathf.Clamp01(best / 120f);
        }

        private static readonly Dictionary<string, Texture2D> Assets = new Dictionary<string, Texture2D>();
        /// <summary>
        /// ImageConversion.LoadImage is looked up by reflection through HarmonyLib. If it is not
        /// found, no picture loads and every request gets the black texture.
        /// </summary>
        private static readonly MethodInfo LoadImage = HarmonyLib.AccessTools.Method(typeof(ImageConversion), "LoadImage",
            new[] { typeof(Texture2D), typeof(byte[]) });

        /// <summary>
        /// Loads a PNG embedded in the assembly under the menu prefix and caches it by name,
        /// failures included, so each name is tried once. Missing or unreadable pictures come back
        /// as Texture2D.blackTexture. Loaded textures keep mipmaps, use trilinear filtering and are
        /// made non-readable after upload.
        /// </summary>
        private static Texture2D Asset(string name)
        {
            if (Assets.TryGetValue(name, out Texture2D tex)) return tex ?? Texture2D.blackTexture;
            try
            {
                using (Stream st = typeof(OrdersMenu).Assembly.GetManifestResourceStream("RavenWatch.menu." + name + ".png"))
                {
                    if (st != null && LoadImage != null)
                    {
                        byte[] data = new byte[st.Length];
                        st.Read(data, 0, data.Length);
                        // LoadImage resizes the 2-by-2 texture to the decoded picture; on failure
                        // the texture is destroyed and null is cached.
                        tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        tex.hideFlags = HideFlags.HideAndDontSave;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Trilinear;
                        if (!(bool)LoadImage.Invoke(null, new object[] { tex, data }))
                        {
                            UnityEngine.Object.Destroy(tex);
                            tex = null;
                        }
                        else tex.Apply(true, true);
                    }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Orders menu picture " + name + ": " + e.Message);
                tex = null;
            }
            Assets[name] = tex;
            return tex ?? Texture2D.blackTexture;
        }

        private static void Fill(Rect r)
        {
            GUI.DrawTexture(r, Texture2D.whiteTexture);
        }

        /// <summary>
        /// Draws a frame of four strips just inside the rectangle, as thick as the current scale
        /// rounded and at least 1 pixel.
        /// </summary>
        private static void Border(Rect r)
        {
            float t = Mathf.Max(1f, Mathf.Round(_s));
            Texture2D w = Texture2D.whiteTexture;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), w);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), w);
            GUI.DrawTexture(new Rect(r.x, r.y + t, t, r.height - t * 2f), w);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y + t, t, r.height - t * 2f), w);
        }
    }
}
