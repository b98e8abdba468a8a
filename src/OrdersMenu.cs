/*
 * Draws and drives a radial menu, built with Unity's immediate-mode GUI, through which the player
 * gives orders to one or two seated ravens (the orders face) or triggers their abilities (the
 * gifts face). A static singleton on a persistent GameObject holds all state. OpenByKey and
 * OpenFromRadial open it; Update handles hold-and-release, Escape, right clicks, key capture and
 * closing. Each OnGUI pass runs Layout (rebuilds the Piece list when the seated ravens, the face
 * or the gift set change), Build (refreshes texts and states at most every 0.25 s), HitTest,
 * Clicks and Pick (run a piece's action), then the draw methods. Ring sectors, discs, runes and
 * badges are baked into textures once per UI scale and cached statically; FreeShapes empties those
 * caches when the scale changes, and Warm bakes most of them ahead of time in a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    // The continuous menu: one screen, ORDERS or GIFTS around the shared centre. An order button
    // whose order can't happen right now stays on the ring, greyed, with the reason in its line.
    internal class OrdersMenu : MonoBehaviour
    {
        // How long the opening key must be held for its release to pick the hovered button.
        private const float HoldSeconds = 0.3f;

        // The whole menu is laid out at 1.1x.
        private const float GS = 1.1f;

        /// <summary>
        /// Geometry below is in unscaled pixels and is multiplied by the scale s at draw time.
        /// Radii run outward from the centre. Angles are degrees clockwise from straight up, as Dir
        /// maps them. Hugin's side uses positive angles and Munin's is mirrored to negative ones.
        /// Twice DiscR, 250.8, is the diameter Plain uses for the shared disc texture.
        /// </summary>
        private const float DiscR = 125.4f;     // 114 x 1.1
        private const float Centre = 125.4f;
        /// <summary>
        /// WingIn/WingOut are the radii of the coloured plate behind a raven's buttons.
        /// Wing0..Wing1 is its angular span in the two-raven layout (35°..140° for Hugin,
        /// -140°..-35° for Munin). FanA is the half-span of the single plate, which runs -82°..82°.
        /// </summary>
        private const float WingIn = 149.6f;    // 136 x 1.1
        private const float WingOut = 345.4f;   // 314 x 1.1
        private const float Wing0 = 35f;
        private const float Wing1 = 140f;
        /// <summary>
        /// FanIn and FanOuter are the half-spreads of the inner and outer gift rows in the
        /// single-raven fan. Fan spaces a row's gifts evenly between -half and +half.
        /// </summary>
        private const float FanA = 82f;
        private const float FanIn = 60f;
        private const float FanOuter = 70f;
        /// <summary>
        /// GRim1 is the default outer limit for hit testing (see RimNow). A cursor farther than
        /// this from the centre counts as outside the circle.
        /// </summary>
        private const float GRim1 = 352f;       // 320 x 1.1
        /// <summary>
        /// The power ring is a thin band between PowerIn and PowerOut. In the two-raven layout it
        /// spans PowerA0..PowerA1 on each side. PowerA0 also serves as the 20-pixel step in
        /// ScaleNow and the downward shift of the notice.
        /// </summary>
        private const float PowerIn = 59.4f;
        private const float PowerOut = 74.8f;
        private const float PowerA0 = 20f;
        private const float PowerA1 = 155f;
        /// <summary>
        /// OrdersBtn is the radius of the round centre button on the gifts face that switches back
        /// to orders.
        /// </summary>
        private const float OrdersBtn = 44f;    // 40 x 1.1
        /// <summary>
        /// SatIn/SatOut bound the satiety ring; SatAngle turns a satiety value into an angle on it.
        /// </summary>
        private const float SatIn = 92.950005f; // 84.5 x 1.1
        private const float SatOut = 100.65f;   // 91.5 x 1.1
        private const float FoodR = 96.8f;      // 88 x 1.1
        private const float FoodD = 38f;
        /// <summary>
        /// ChipR is how far above the centre the name chips sit.
        /// </summary>
        private const float ChipR = 363f;       // 330 x 1.1
        /// <summary>
        /// The tricks band: radii and, for the two-raven layout, its angle range on each side
        /// (130°..174°, mirrored for Munin).
        /// </summary>
        private const float TwoBand0 = 354.2f;     // 322 x 1.1
        private const float TwoBand1 = 479.6f;     // 436 x 1.1
        private const float TwoBandA0 = 130f;
        private const float TwoBandA1 = 174f;
        /// <summary>
        /// Two-raven trick buttons start at 136° and step 8.2° apart, five per row, on radii
        /// TrickR0 and TrickR1. Half multiplies both radii by GS once more.
        /// </summary>
        private const float TrickA0 = 136f;
        private const float TrickStep = 8.2f;
        private const float TrickR0 = 352f;
        private const float TrickR1 = 404f;
        /// <summary>
        /// OneBand0 is the inner radius of the single-raven tricks band, which runs 150°..210°.
        /// </summary>
        private const float OneBand0 = 209f;    // 190 x 1.1
        private const float OneBand1 = 354.2f;
        /// <summary>
        /// The toggle that shows or hides the tricks sits straight down (180°) at a radius that
        /// depends on the layout.
        /// </summary>
        private const float ToggleTwo = 255.20001f;   // 232 x 1.1
        private const float ToggleOne = 165f;   // 150 x 1.1
        private const float ToggleD = 44f;
        /// <summary>
        /// The chase button also sits at 180°, below the toggle, on a radius that depends on the
        /// layout.
        /// </summary>
        private const float ChaseTwo = 415.80002f; // 378 x 1.1
        private const float ChaseOne = 412.5f;  // 375 x 1.1
        private const float ChaseD = 50f;
        /// <summary>
        /// The arm rows. The first row is centred on ArmR inside ArmR0..ArmR1, with ArmStep degrees
        /// between buttons. The second, habits row is centred on ArmQ inside ArmQ0..ArmQ1, with
        /// ArmQStep between buttons. The rows start at ArmTwoA0 or ArmOneA0, and ArmPad degrees pad
        /// each end of their background band.
        /// </summary>
        private const float ArmR0 = 353.1f;     // 321 x 1.1
        private const float ArmR1 = 399.30002f; // 363 x 1.1
        private const float ArmR = 376.2f;      // 342 x 1.1
        private const float ArmD = 32f;
        private const float ArmStep = 9f;
        private const float ArmTwoA0 = 68f;
        private const float ArmOneA0 = 100f;
        private const float ArmPad = 6f;
        private const float ArmQ0 = 403.7f;
        private const float ArmQ1 = 449.90002f;
        private const float ArmQ = 426.80002f;
        private const float ArmQStep = 8f;
        /// <summary>
        /// The bind power's switch sits at 180° on BindR. Its fire button, present in button mode,
        /// sits on the first row's radius with diameter BindFireD.
        /// </summary>
        private const float BindR = 96f;
        private const float BindD = 34f;
        private const float BindFireD = 84f;
        /// <summary>
        /// PairStep is the angular step between paired gifts. Clicks also uses it as the scroll
        /// step of the food popup: 18 pixels per wheel unit at scale 1.
        /// </summary>
        private const float PairStep = 18f;
        /// <summary>
        /// A raven counts as far, and gets a pointer and a distance on his chip, once he is more
        /// than FarMin units away horizontally.
        /// </summary>
        private const float FarMin = 4f;
        /// <summary>
        /// Each trick starts flying FlyStep seconds after the one before it and takes FlyTime
        /// seconds to land, so the tenth trick (Seq 9) starts 0.198 s after the first.
        /// </summary>
        private const float FlyTime = 0.32f;
        private const float FlyStep = 0.022f;
        private const float PointerR = 12.1f;   // 11 x 1.1

        /// <summary>
        /// Colour strings put into rich-text color tags in the chip lines. ChipAway also seeds the
        /// Bright colour.
        /// </summary>
        private const string ChipHugin = "#8EC0E8";
        private const string ChipMunin = "#E0705A";
        private const string ChipDot = "#8A7650";
        private const string ChipAway = "#FFD98A";

        /// <summary>
        /// The one menu instance, created on first use by OpenByKey or Warm and kept across scene
        /// loads.
        /// </summary>
        private static OrdersMenu _inst;
        /// <summary>
        /// Frame on which a key was last bound or cleared. Starting at -10 keeps JustBound false at
        /// start-up.
        /// </summary>
        private static int _boundFrame = -10;

        private bool _open;
        private KeyCode _key = KeyCode.None;      // the key that opened the menu — where the hold timing comes from
        /// <summary>
        /// Unscaled seconds the opening key has been held. It decides whether releasing that key
        /// picks a button.
        /// </summary>
        private float _heldFor;
        private bool _downIn;                   // left press started inside the menu
        private string _bindId;                 // key id being captured, or null
        private string _bindName;
        private float _feedScroll;
        private bool _gifts;                    // true: the gifts face; false: the orders face
        /// <summary>
        /// Time of the last Build. Setting it to -1 makes the next OnGUI rebuild texts and states
        /// at once.
        /// </summary>
        private float _built = -1f;
        /// <summary>
        /// Index into _pieces under the cursor, or negative when none. Update's hold-release and
        /// RightClick read it.
        /// </summary>
        private int _hover = -1;
        private int _feedFor = -1;              // 0 Hugin, 1 Munin, or -1 — food popup for one raven
        private int _feedHover = -1;
        /// <summary>
        /// Rebuilt by Layout. A piece's index here is what HitTest returns and what _hover holds.
        /// </summary>
        private readonly List<Piece> _pieces = new List<Piece>();
        private int _mode = -1;                 // -2 nobody seated, 0 both, 1 Hugin, 2 Munin
        /// <summary>
        /// Null forces Layout to rebuild the pieces on its next call. Face clears it.
        /// </summary>
        private string _layoutSig;
        private int _sigMode = -99;
        /// <summary>
        /// Time of the last gift check; Layout checks gifts at most every 0.25 s.
        /// </summary>
        private float _sigAt = -1f;
        /// <summary>
        /// Signature of the current gift sets and bind state. It is replaced only when its text
        /// changes, so Layout can compare it with _sigIds by reference.
        /// </summary>
        private string _giftIds = "";
        private readonly List<RavenAbility> _gH = new List<RavenAbility>();
        private readonly List<RavenAbility> _gM = new List<RavenAbility>();
        private bool _sigGifts;
        private string _sigIds;                 // the last set of gifts the pieces were built from

        private int _rightFrame = -10;          // a right click is seen once per frame
        /// <summary>
        /// These per-raven arrays are indexed 0 for Hugin and 1 for Munin. Build fills them for the
        /// chips, satiety arcs and pointers.
        /// </summary>
        private readonly string[] _state = new string[2];
        private readonly string[] _chip = new string[2];
        private readonly int[] _stateIcon = new int[2];
        private readonly int[] _zone = new int[2];
        private readonly float[] _sat = new float[2];
        /// <summary>
        /// The satiety value the arc currently shows, easing toward _sat. -1 marks not yet shown,
        /// so the arc starts at the real value instead of growing in.
        /// </summary>
        private readonly float[] _satShown = new float[] { -1f, -1f };
        /// <summary>
        /// Whether each raven is far, and where. FarAt fills these in Build, and Pointers and the
        /// chip distance read them.
        /// </summary>
        private readonly bool[] _far = new bool[2];
        private readonly Vector3[] _farAt = new Vector3[2];
        /// <summary>
        /// Whether any arm button of that raven is visible. Build sets it, and RimNow and ArmBands
        /// read it.
        /// </summary>
        private readonly bool[] _armShown = new bool[2];
        private bool _fromRadial;               // opened from the radial key
        private float _radialAt;
        /// <summary>
        /// Frame on which the menu last closed. Shields treats that frame and the next as shielded.
        /// </summary>
        internal static int ClosedFrame = -10;
        /// <summary>
        /// True when a mouse button was down at closing. Shields keeps reporting it until the
        /// button is released.
        /// </summary>
        internal static bool ClickHeld;
        private static GameObject _veil;
        private static KeyCode[] _captureKeys;
        /// <summary>
        /// How long the no-raven notice stays on screen, in unscaled seconds.
        /// </summary>
        internal static float NoticeSeconds = 5f;
        private float _noticeUntil;
        private bool _noticeGifts;

        /// <summary>
        /// RowR holds the radii of the two button rows, inner and outer. OrdD holds the
        /// order-button diameters on those rows.
        /// </summary>
        private static readonly float[] RowR = { 196.35f, 289.85f };
        private static readonly float[] OrdD = { 68f, 84f };

        // Gift placement: x = row, y = angle, z = diameter.
        private static readonly Dictionary<string, Vector3> GiftPlace = new Dictionary<string, Vector3>
        {
            { "hstrike", new Vector3(0f, 46.5f, 54f) },
            { "thought", new Vector3(0f, 69f, 68f) },
            { "scout", new Vector3(0f, 94.5f, 68f) },
            { "light", new Vector3(0f, 120f, 68f) },
            { "leap", new Vector3(1f, 46.5f, 84f) },
            { "shadow", new Vector3(1f, 67f, 84f) },
            { "dome", new Vector3(1f, 87.5f, 84f) },
            { "hdecoy", new Vector3(1f, 108f, 84f) },
            { "hflight", new Vector3(1f, 128.5f, 84f) },
            { "mstrike", new Vector3(0f, 46.5f, 54f) },
            { "mthought", new Vector3(0f, 69f, 68f) },
            { "scream", new Vector3(0f, 94.5f, 68f) },
            { "fury", new Vector3(0f, 120f, 68f) },
            { "wings", new Vector3(1f, 46.5f, 84f) },
            { "heal", new Vector3(1f, 67f, 84f) },
            { "ward", new Vector3(1f, 87.5f, 84f) },
            { "mtame", new Vector3(1f, 108f, 84f) },
            { "mberserk", new Vector3(1f, 128.5f, 84f) },
            { "pload", new Vector3(1f, -18f, 76f) },
            { "pclear", new Vector3(1f, 0f, 76f) },
            { "pwhirl", new Vector3(1f, 18f, 76f) },
        };

        private static bool _g;                 // the gifts face is being drawn this frame

        /// <summary>
        /// Per-index data for the six order buttons Half builds (three orders, the perch button,
        /// the here button and the pouch): angles and rows for the two-raven layout (TwoAt/TwoRow)
        /// and for the single fan (OneAt/OneRow).
        /// </summary>
        private static readonly float[] TwoAt = { 56f, 86f, 116f, 46.5f, 88f, 128f };
        private static readonly float[] OneAt = { 0f, -54f, 0f, 54f, 62f, -62f };
        private static readonly int[] TwoRow = { 0, 0, 0, 1, 1, 1 };
        private static readonly int[] OneRow = { 1, 0, 0, 0, 1, 1 };

        /// <summary>
        /// Whether the tricks are shown on the orders face, and when they were opened. FlyOut and
        /// BandAlpha time their animation from _tricksAt.
        /// </summary>
        private bool _tricksOpen;
        private float _tricksAt;
        /// <summary>
        /// Shared by both ravens: whether the second arm row (the habits) is expanded. MorePiece's
        /// button flips it.
        /// </summary>
        private static bool _armMore;
        /// <summary>
        /// How many habits each raven currently has ready. MorePiece sets it, and ArmBands sizes
        /// the second band by it.
        /// </summary>
        private static readonly int[] _armOpen = new int[2];
        /// <summary>
        /// How many first-row arm buttons each raven shows: 4 while he is on the hand, else 1.
        /// ArmBands sizes the first band by it.
        /// </summary>
        private static readonly int[] _armRowN = { 1, 1 };
        /// <summary>
        /// Arm action codes for the first row. Code 20 is the habits button; the second row uses
        /// codes 10..14.
        /// </summary>
        private static readonly int[] ArmRowOrders = { 0, 2, 4, 20 };

        /// <summary>
        /// Keys are source names as found in Orders.NamesSrc. Short looks a name up here and passes
        /// the shorter value through Lang.T instead.
        /// </summary>
        private static readonly Dictionary<string, string> ShortNames = new Dictionary<string, string>
        {
            { "Кружляй наді мною", Lang.K("Кружляй") },
            { "Лети поруч", Lang.K("Поруч") },
            { "Падаючий лист", Lang.K("Листок") },
            { "Бриючий проліт", Lang.K("Над землею") },
        };

        /// <summary>
        /// Source texts kept as fields and passed through Lang.T where they are shown.
        /// </summary>
        private static readonly string TrickOwnSrc = Lang.K("У кожного ворона свої звички на руці: на довірі 3 він знає одну, з кожною новою довірою — ще одну. А часом на руці сам робить будь-яку.");
        private static readonly string TwoInOneSrc = Lang.K("Кнопка потрійна: зазвичай — «Жердина»; коли дивишся на свого прирученого звіра — «Гратися»; коли стоїш у воді — «Помити».");
        private static readonly string PairDescSrc = Lang.K("Удвох з іншим гравцем: наведи приціл на нього, клікни й обери свого ворона — той гравець отримає запрошення й обере свого. Ворони граються над вами, рахунок видно в повітрі. Вороги грати не захочуть.");

        // The pair picker: which player was targeted and where the pick stands.
        private bool _pick;
        /// <summary>
        /// The player picked for the two-player chase. It is cleared whenever the picker closes.
        /// </summary>
        private Player _pickTarget;
        /// <summary>
        /// Next time the picker may refresh the per-raven reasons, so JointPlay.WhyNot runs at most
        /// every 0.25 s while it is open.
        /// </summary>
        private float _pickWhyAt;
        /// <summary>
        /// Which raven card is under the cursor in the picker: 0, 1, or -1.
        /// </summary>
        private int _pickHover = -1;
        private readonly string[] _pickWhy = new string[2];

        /// <summary>
        /// True only while the instance exists and is open.
        /// </summary>
        internal static bool IsOpen => _inst != null && _inst._open;

        /// <summary>
        /// True while a right click over a keyed button waits for the new key.
        /// </summary>
        internal static bool Capturing => IsOpen && _inst._bindId != null;

        /// <summary>
        /// True on the frame a binding changed and the frame after it.
        /// </summary>
        internal static bool JustBound => Time.frameCount <= _boundFrame + 1;

        /// <summary>
        /// Opens a face for a key press. With the menu closed and no raven on the player's
        /// shoulder, it shows a timed notice instead. Pressing the key of the face already shown
        /// closes the menu; the other face's key switches faces. With no local player it still
        /// opens, and Update closes it on the next frame.
        /// </summary>
        internal static void OpenByKey(KeyCode key, bool gifts)
        {
            // The instance is created lazily and survives scene loads.
            if (_inst == null)
            {
                var go = new GameObject("RavenWatch_OrdersMenu");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<OrdersMenu>();
            }
            var p = Player.m_localPlayer;
            // A raven on either shoulder is enough to open the circle.
            bool have = p != null && (RavenSeat.On(p, false) != null || RavenSeat.On(p, true) != null);
            // Enabling the component lets Update run Notice until the notice expires.
            if (!_inst._open && p != null && !have)
            {
                _inst._noticeUntil = Time.unscaledTime + NoticeSeconds;
                _inst._noticeGifts = gifts;
                _inst.enabled = true;
                return;
            }
            // A second press of the same face's key toggles the menu closed. The other key
            // switches faces and restarts the hold timing from the new key.
            if (_inst._open)
            {
                if (_inst._gifts == gifts) { _inst.Close(); return; }
                _inst.Face(gifts);
                _inst._key = key;          // the other key now leads the hold
                _inst._heldFor = 0f;
                return;
            }
            // A fresh opening resets the hold timing and the press-inside flag so nothing from an
            // earlier session carries over.
            _inst.enabled = true;
            _inst._open = true;
            _inst._key = key;
            _inst._heldFor = 0f;
            _inst._downIn = false;
            _inst._fromRadial = false;
            _inst.Face(gifts);
        }

        /// <summary>
        /// Closes the menu from outside if it is open; otherwise does nothing.
        /// </summary>
        internal static void CloseNow()
        {
            if (IsOpen) _inst.Close();
        }

        // The radial key brings this circle up too, waiting behind the radial while it stays open.
        internal static void OpenFromRadial(bool gifts)
        {
            // A circle already open is closed first, so OpenByKey always starts a fresh opening.
            // KeyCode.None means no hold-release pick applies.
            if (IsOpen) _inst.Close();
            OpenByKey(KeyCode.None, gifts);
            _inst._fromRadial = true;
            _inst._radialAt = Time.unscaledTime;
        }

        /// <summary>
        /// Switches faces. It clears the layout signature, the build time, the hover, key capture,
        /// the food popup and the tricks, so the next OnGUI rebuilds everything for the new face.
        /// </summary>
        private void Face(bool gifts)
        {
            _gifts = gifts;
            // A null signature makes Layout rebuild the pieces on its next call.
            _layoutSig = null;
            _sigAt = -1f;       // check the gifts at once on a face change
            _built = -1f;
            _hover = -1;
            _bindId = null;
            _feedFor = -1;
            _tricksOpen = false;
            _satShown[0] = _satShown[1] = -1f;   // a new face's rings grow out, not hop in from the old one
        }

        // A clear, raycast-blocking canvas over the screen while the circle is open, so clicks don't
        // reach the game's own UI behind it.
        private static void Veil(bool on)
        {
            // The veil is created lazily on the first request to show it. A request to hide a veil
            // that does not exist yet returns without creating one.
            if (_veil == null)
            {
                if (!on) return;
                _veil = new GameObject("RavenWatch_CircleVeil", typeof(RectTransform));
                DontDestroyOnLoad(_veil);
                var canvas = _veil.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Sorted very high so the veil sits over the game's own overlay canvases.
                canvas.sortingOrder = 30000;
                _veil.AddComponent<GraphicRaycaster>();
                var img = _veil.AddComponent<Image>();
                img.color = new Color(0f, 0f, 0f, 0f);
                img.raycastTarget = true;
            }
            // Calls SetActive only when the state differs, which avoids redundant calls every
            // frame.
            if (_veil.activeSelf != on) _veil.SetActive(on);
        }

        /// <summary>
        /// Closing hides the veil, clears key capture, the food popup and the pair picker, and
        /// disables the component. Update then stops, and OnGUI draws nothing because _open is
        /// false.
        /// </summary>
        private void Close()
        {
            Veil(false);
            _open = false;
            _key = KeyCode.None;
            _bindId = null;
            _feedFor = -1;
            _pick = false;
            _pickTarget = null;
            // Recording the frame and whether a mouse button is still down lets Shields keep
            // swallowing the click that closed the menu until it is released.
            ClosedFrame = Time.frameCount;
            ClickHeld = MouseHeld();
            enabled = false;
        }

        /// <summary>
        /// No GUILayout is used, so Unity's layout pass for this component is turned off.
        /// </summary>
        private void Awake() { useGUILayout = false; }

        /// <summary>
        /// The veil follows the component: disabling the menu, including through Close, takes the
        /// veil down with it.
        /// </summary>
        private void OnDisable() { Veil(false); }

        /// <summary>
        /// Asks RavenKeys first, then the legacy Input API. The Input call is wrapped because it
        /// can throw when legacy input is unavailable; that case counts as not held.
        /// </summary>
        private static bool MouseHeld()
        {
            if (RavenKeys.Held(KeyCode.Mouse0) || RavenKeys.Held(KeyCode.Mouse1)) return true;
            try { return Input.GetMouseButton(0) || Input.GetMouseButton(1); }
            catch { return false; }
        }

        // A click spent inside the circle stays shielded from the game until the button is released.
        internal static bool Shields
        {
            get
            {
                // Shielded while open, on the closing frame and the frame after it, and then for
                // as long as a button held at closing stays down. ClickHeld clears itself the
                // first time no button is held.
                if (IsOpen || Time.frameCount <= ClosedFrame + 1) return true;
                if (ClickHeld && !MouseHeld()) ClickHeld = false;
                return ClickHeld;
            }
        }

        // No raven seated: a short notice instead of the circle, gone when the game's own windows open.
        private void Notice()
        {
            // The notice ends when its time runs out, when the player is gone, or when any of
            // these game windows or the book opens. Ending it disables the component.
            if (Time.unscaledTime >= _noticeUntil || Player.m_localPlayer == null || InventoryGui.IsVisible()
                || Menu.IsVisible() || Minimap.IsOpen() || RavenBook.IsOpen) { _noticeUntil = 0f; enabled = false; return; }
            float s = ScaleNow;
            // Centred 20 scaled pixels above the screen centre, the same centre OnGUI uses for the
            // circle.
            var scr = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f - PowerA0 * s);
            InfoBar(scr, s, Lang.T("<b>Жодного ворона на плечі</b>"),
                Lang.F("Посади ворона на плече (правий клік по ньому в сумці), щоб {0}",
                    _noticeGifts ? Lang.T("кликати його дари.") : Lang.T("давати накази.")));
        }

        /// <summary>
        /// Per-frame control while the menu is open. It handles the no-raven notice when closed,
        /// closing when the game state forbids the menu, key capture, Escape, right clicks, and the
        /// hold-release pick.
        /// </summary>
        private void Update()
        {
            if (!_open) { Notice(); return; }
            _noticeUntil = 0f;
            // The veil stays off while the circle waits behind the radial, so the radial keeps its
            // clicks.
            Veil(!_fromRadial);
            var p = Player.m_localPlayer;
            if (_fromRadial)
            {
                // While the radial stands open the circle waits behind it.
                if (Hud.InRadial() && Time.unscaledTime - _radialAt < 2f) return;
                // After up to 2 s behind the radial, or once the radial closes, the circle takes
                // over. If the radial is still open at that point, the next check closes the
                // circle.
                _fromRadial = false;
            }
            // Death, the book, the radial, the inventory, the game menu, the map or the console
            // close the circle outright.
            if (p == null || p.IsDead() || RavenBook.IsOpen || Hud.InRadial() || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()
                || Console.IsVisible()) { Close(); return; }

            // While a key is being captured, the key press goes to Capture and nothing else in
            // Update runs.
            if (_bindId != null) { Capture(); return; }

            // Escape closes the innermost thing first.
            if (RavenKeys.Down(KeyCode.Escape) || OldEsc())
            {
                if (_pick) { _pick = false; _pickTarget = null; return; }   // back out of the pair picker
                if (_feedFor >= 0) { _feedFor = -1; return; }
                if (_tricksOpen) { _tricksOpen = false; _built = -1f; return; }   // back out of the tricks first
                Close();
                return;
            }

            // Each right press is handled once. A second report on the same or the next frame is
            // ignored, since two sources (RavenKeys and legacy Input) can both see it.
            if (RightDown() && Time.frameCount > _rightFrame + 1)
            {
                _rightFrame = Time.frameCount;
                RightClick();
                // A right click can close the menu or start key capture; in both cases the hold
                // logic must not run this frame.
                if (!_open || _bindId != null) return;
            }

            // Each frame adds at most 0.05 s, so a single long frame can't turn a tap into a hold.
            // At 60 fps it takes 18 frames to reach HoldSeconds; the cap means at least 6 frames
            // in any case.
            if (_key != KeyCode.None && RavenKeys.Held(_key))
                _heldFor += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (_key != KeyCode.None && !RavenKeys.Held(_key))
            {
                // On the first frame the key is up, the hold is judged and _key is cleared, so
                // this runs once per press. A tap shorter than HoldSeconds leaves the menu open
                // for clicking.
                bool held = _heldFor >= HoldSeconds;
                _key = KeyCode.None;
                if (held)
                {
                    // Release after a hold picks the hovered button; off the buttons it closes.
                    // A quick tap leaves the menu open.
                    if (_hover >= 0) Pick(_hover);
                    else Close();
                }
            }
        }

        /// <summary>
        /// Captures a new key for _bindId. Escape cancels; Backspace or Delete stores an empty
        /// shortcut. Otherwise the first key pressed that is neither the key still held from
        /// opening nor one of the two face keys is stored with the modifiers held at that moment.
        /// Setting _boundFrame makes JustBound true for this frame and the next.
        /// </summary>
        private void Capture()
        {
            if (RavenKeys.Down(KeyCode.Escape)) { _bindId = null; return; }
            // Backspace or Delete clears the binding.
            if (RavenKeys.Down(KeyCode.Backspace) || RavenKeys.Down(KeyCode.Delete))
            {
                RavenKeys.Set(_bindId, KeyboardShortcut.Empty);
                _bindId = null;
                _boundFrame = Time.frameCount;
                return;
            }
            // The list of keys that can be captured is fetched once and kept.
            if (_captureKeys == null) _captureKeys = RavenBook.CaptureKeys();
            foreach (var k in _captureKeys)
            {
                // The key that opened the menu may still be down, so it is skipped rather than
                // bound by accident.
                if (!RavenKeys.Down(k) || k == _key) continue;
                // The keys that open the two faces can't be taken.
                if (k == RavenKeys.Get("orders").MainKey
                    || k == RavenKeys.Get("gifts").MainKey) continue;
                // RavenKeys.HeldModifiers supplies the modifier keys held together with k, so
                // Shift/Ctrl/Alt combinations are stored.
                RavenKeys.Set(_bindId, new KeyboardShortcut(k, RavenKeys.HeldModifiers(k)));
                _boundFrame = Time.frameCount;
                _bindId = null;
                return;
            }
        }

        /// <summary>
        /// Legacy Escape check, wrapped because the legacy Input API can throw when unavailable.
        /// </summary>
        private static bool OldEsc()
        { try { return Input.GetKeyDown(KeyCode.Escape); } catch { return false; } }

        /// <summary>
        /// A right press seen by either RavenKeys or legacy Input. A throwing legacy call counts as
        /// no press.
        /// </summary>
        private static bool RightDown()
        {
            if (RavenKeys.Down(KeyCode.Mouse1)) return true;
            try { return Input.GetMouseButtonDown(1); }
            catch { return false; }
        }

        /// <summary>
        /// Right-click handling. An open food popup closes first. Over a piece that has a key id,
        /// capture starts; over a piece without one, nothing happens. With nothing hovered,
        /// including the -2 inside-but-on-no-button result, the menu closes.
        /// </summary>
        private void RightClick()
        {
            // An open food popup answers a right click by closing itself.
            if (_feedFor >= 0) { _feedFor = -1; return; }
            // Over a keyed button a right click starts key capture; elsewhere it closes the menu.
            int hit = _hover;
            // The bounds check also covers a stale _hover left from a list that has since shrunk.
            if (hit >= 0 && hit < _pieces.Count)
            {
                var pc = _pieces[hit];
                if (pc.KeyId == null) return;           // nothing to assign a key to
                _bindId = pc.KeyId;
                // Pieces tied to one raven get his name as a prefix in the capture prompt. The
                // here button is named by a fixed word instead of its changing title.
                _bindName = (pc.Kind == Kind.Trick || pc.Kind == Kind.Order || pc.Kind == Kind.Here
                    || pc.Kind == Kind.Gift
                        ? Plugin.RavenName(pc.Munin) + ": " : "") + (pc.Kind == Kind.Here ? Lang.T("Туди") : pc.Title);
                // Forces Build on the next OnGUI so texts reflect the capture state.
                _built = -1f;
                return;
            }
            Close();
        }

        /// <summary>
        /// While open, the cursor is freed every frame. LateUpdate runs after every Update of the
        /// frame, so this overrides any relocking done in Update.
        /// </summary>
        private void LateUpdate()
        {
            // Over the open circle the cursor is always free and visible.
            if (!_open) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        // --- drawing -------------------------------------------------------

        private static readonly Color Gold = Hex("#E6C77C");
        private static readonly Color Bright = Hex(ChipAway);
        private static readonly Color HoverLine = Hex("#FFF6DC");
        private static readonly Color GoldGlow = Hex("#FFC23A");
        private static readonly Color HLine = Hex("#6FA8D6"), HDeep = Hex("#3A6E99");
        private static readonly Color MLine = Hex("#C2503A"), MDeep = Hex("#8E1E1E");
        private static readonly Color TileHot = new Color(0.16f, 0.12f, 0.07f, 0.92f);
        private static readonly Color Ink = new Color(0.93f, 0.90f, 0.82f);
        private static readonly Color Dim = new Color(0.60f, 0.57f, 0.50f);

        /// <summary>
        /// Shared label styles, created on the first OnGUI pass by Styles. Label and the popups
        /// change their font size, colour and alignment per call.
        /// </summary>
        private static GUIStyle _title, _small, _info;

        private static readonly Color SatRed = Hex("#e05a4a"), IconInk = Hex("#e6c57d");
        private static readonly Color HoverGlow = new Color(0.94f, 0.78f, 0.43f, 1f);
        private static readonly Color OffInk = new Color(0.45f, 0.47f, 0.5f, 1f);
        private static readonly Color[] SatInk = { Hex("#b8322a"), Hex("#d8a83a"), Hex("#8fc45a"), Hex("#9a7ac0") };

        /// <summary>
        /// Satiety zone edges on a 0..100 scale. They give four zones (0-15, 15-40, 40-90, 90-100)
        /// and the three marks at 15, 40 and 90.
        /// </summary>
        private static readonly float[] SatEdge = { 0f, 15f, 40f, 90f, 100f };
        /// <summary>
        /// Per-scale caches of the satiety zone shapes (2 layouts × 2 ravens × 4 zones = 16) and
        /// marks (2 × 2 × 3 = 12). _satS is the scale they were baked at.
        /// </summary>
        private static readonly Shape[] _satAll = new Shape[16], _satMark = new Shape[12];
        private static float _satS = -1f;
        /// <summary>
        /// One partly lit satiety segment per raven, baked outside the shape cache, and the key
        /// (mode, zone, value, scale) it was baked for.
        /// </summary>
        private static readonly Shape[] _lit = new Shape[2];
        private static readonly Vector4[] _litKey = new Vector4[2];
        /// <summary>
        /// Time-ring textures for steps 0..40, baked lazily by TimeRing.
        /// </summary>
        private static readonly Texture2D[] _timeRings = new Texture2D[41];
        /// <summary>
        /// Wing plate shapes for the four combinations of layout and raven, valid for the scale in
        /// _wingsS.
        /// </summary>
        private static readonly List<Shape>[] _wings = new List<Shape>[4];
        private static float _wingsS = -1f;
        /// <summary>
        /// The six power-ring tick shapes, valid for the scale in _ticksS and the layout in
        /// _ticksOne.
        /// </summary>
        private static readonly Shape[] _ticks = new Shape[6];
        private static float _ticksS = -1f;
        private static bool _ticksOne;

        /// <summary>
        /// Screen plates for the info bar, the trick tip and one name chip per raven, created once
        /// and reused.
        /// </summary>
        private static readonly RavenBook.ScreenPlate BarPlate = new RavenBook.ScreenPlate("RavenWatch_CircleInfo", 30010);
        private static readonly RavenBook.ScreenPlate HintPlate = new RavenBook.ScreenPlate("RavenWatch_CircleHint", 30011);
        private static readonly RavenBook.ScreenPlate[] ChipPlates =
        {
            new RavenBook.ScreenPlate("RavenWatch_CircleChipH", 30009),
            new RavenBook.ScreenPlate("RavenWatch_CircleChipM", 30009),
        };

        /// <summary>
        /// Parallel lists built by FoodsNow and indexed the same way by FeedPopup and FeedClick:
        /// the food, how many are in the bag, whether it is a known favourite, its hover text and
        /// its count label.
        /// </summary>
        private string _feedHead;
        private readonly List<Trust.Food> _foods = new List<Trust.Food>();
        private readonly List<int> _have = new List<int>();
        private readonly List<bool> _favKnown = new List<bool>();
        private readonly List<string> _foodLine = new List<string>();
        private readonly List<string> _haveText = new List<string>();

        /// <summary>
        /// Caches keyed by prefab or asset name. Failed lookups are stored too, so each name is
        /// looked up once.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, Texture2D> Assets = new Dictionary<string, Texture2D>();

        /// <summary>
        /// ImageConversion.LoadImage(Texture2D, byte[]) looked up through Harmony's AccessTools and
        /// invoked by reflection in Asset. If it can't be found, Asset loads nothing.
        /// </summary>
        private static readonly MethodInfo LoadImage = AccessTools.Method(
            typeof(ImageConversion), "LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        // Each button's frame name, by colour, cached.
        private static readonly Dictionary<string, string> FrameRing = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> FramePlain = new Dictionary<string, string>();

        /// <summary>
        /// Shared textures baked by Plain. _disc is sized for the current scale; all four are
        /// dropped by FreeShapes.
        /// </summary>
        private static Texture2D _disc, _notch, _soft, _pointer;
        /// <summary>
        /// Baked ring sectors keyed by their geometry; emptied by FreeShapes when the scale
        /// changes.
        /// </summary>
        private static readonly Dictionary<string, Shape> Cache = new Dictionary<string, Shape>();
        /// <summary>
        /// The scale the shape cache was built for. -1 forces a flush on first use.
        /// </summary>
        private static float _cacheS = -1f;
        /// <summary>
        /// Gold-level badge textures, one per pixel size.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> Badges = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Set while WarmUp runs, so Warm doesn't start a second coroutine.
        /// </summary>
        private bool _warming;

        /// <summary>
        /// Outer hit radius. It is 495 with the tricks out on the orders face, just beyond the
        /// outer arm row when an arm row shows (+4), and GRim1 otherwise. Widening it keeps clicks
        /// on the outer buttons from counting as outside the circle.
        /// </summary>
        private float RimNow => !_g && _tricksOpen ? 495f
            : !_g && (_armShown[0] || _armShown[1]) ? (_armMore ? ArmQ1 : ArmR1) + 4f
            : GRim1;

        // Rebuilds the pieces when who is seated, the face, or (on the gifts face) the set of gifts changes.
        private void Layout(Player p)
        {
            // The seating mode: 0 both ravens, 1 Hugin only, 2 Munin only, -2 none.
            bool a = RavenSeat.On(p, false) != null, m = RavenSeat.On(p, true) != null;
            int mode = a && m ? 0 : a ? 1 : m ? 2 : -2;
            // On the gifts face, the gift lists are refetched at most every 0.25 s.
            if (_gifts && Time.unscaledTime - _sigAt >= 0.25f)
            {
                _sigAt = Time.unscaledTime;
                GiftsOf(p, false, _gH);
                GiftsOf(p, true, _gM);
                // The signature joins both ravens' gift ids with a bind marker: empty with no bind
                // power, "b" when worn, "bb" in button mode. A change to any part rebuilds the
                // pieces.
                string ids = Ids(_gH) + "/" + Ids(_gM) + "/" + (BindRun.Power == null ? "" : BindRun.Power.Mode == BindMode.Button ? "bb" : "b");
                if (ids != _giftIds) _giftIds = ids;
            }
            // Skips the rebuild when nothing relevant has changed. Because _giftIds is reassigned
            // only when its text differs, a reference match with _sigIds means the gift set is the
            // same.
            if (_layoutSig != null && mode == _sigMode && _gifts == _sigGifts && (!_gifts || ReferenceEquals(_giftIds, _sigIds))) return;
            _sigMode = mode;
            _sigGifts = _gifts;
            _sigIds = _giftIds;
            _layoutSig = "set";
            _mode = mode;
            _hover = -1;
            // Rebuilding resets the hover and forces Build, since the old indexes and texts no
            // longer fit the new list.
            if (_gifts) GiftPieces(mode, _gH, _gM, _pieces);
            else Pieces(mode, _pieces);
            _built = -1f;
        }

        /// <summary>
        /// Fills into with the gifts one raven can show on the circle: his own, not passive, not
        /// stubbed, shown, and pair gifts only when the other raven is seated too. A missing player
        /// or an unseated raven leaves the list empty.
        /// </summary>
        private static void GiftsOf(Player p, bool munin, List<RavenAbility> into)
        {
            into.Clear();
            if (p == null || RavenSeat.On(p, munin) == null) return;
            bool other = RavenSeat.On(p, !munin) != null;
            foreach (var a in RavenAbilities.All)
                if (a.Munin == munin && (!a.Pair || other) && !a.Passive && !RavenAbilities.Stub(a) && RavenAbilities.Shown(a))
                    into.Add(a);
        }

        /// <summary>
        /// Comma-terminated id list used in the gift signature; an empty list gives an empty
        /// string.
        /// </summary>
        private static string Ids(List<RavenAbility> list)
        {
            string s = "";
            foreach (var a in list) s += a.Id + ",";
            return s;
        }

        /// <summary>
        /// Builds the gifts face. With both ravens: each wing at its fixed positions, a power ring
        /// on each side, and the shared pair gifts at the top. With one raven: his gifts as a fan
        /// and a nearly full power ring. Then the centre back-to-orders button, and the bind
        /// buttons while that power is worn. With no raven the list stays empty.
        /// </summary>
        private static void GiftPieces(int mode, List<RavenAbility> h, List<RavenAbility> m, List<Piece> into)
        {
            into.Clear();
            if (mode == -2) return;
            // Hugin's pieces use side 1 and Munin's side -1, so Add mirrors Munin's angles; his
            // power ring spans -155°..-20°.
            if (mode == 0) { Wing(into, false, h); Add(into, Kind.Power, false, 0, PowerA0, PowerA1, PowerIn, PowerOut, 1); Wing(into, true, m); Add(into, Kind.Power, true, 0, PowerA0, PowerA1, PowerIn, PowerOut, -1); Paired(into, h, m); }
            else
            {
                // Mode 2 is Munin alone, so one is true for Munin and his gifts fill the fan.
                bool one = mode == 2;
                Fan(into, one, one ? m : h);
                Add(into, Kind.Power, one, 0, -178f, 178f, PowerIn, PowerOut, 1);
            }
            // The centre button is a full-circle sector from radius 0 to OrdersBtn with no CR, so
            // HitTest's sector test catches any point within 44 pixels of the centre.
            Add(into, Kind.ToOrders, false, 0, -180f, 180f, 0f, OrdersBtn, 1);
            // The bind power's buttons appear only while that power is worn.
            if (BindRun.Power != null)
            {
                // The switch sits straight down. In button mode the fire button sits below it on
                // the inner row's radius.
                Round(into, Kind.Bind, false, 0, 180f, BindR, BindD, 1f);
                if (BindRun.Power.Mode == BindMode.Button)
                    Round(into, Kind.BindFire, false, 0, 180f, RowR[0], BindFireD, 1f);
            }
        }

        /// <summary>
        /// Lays one raven's gifts out as a fan around 0°. Gifts missing from GiftPlace are dropped.
        /// The rest are sorted by row and then by their listed angle, so GiftPlace decides only the
        /// order and size here; the fan spaces each row evenly.
        /// </summary>
        private static void Fan(List<Piece> into, bool munin, List<RavenAbility> gifts)
        {
            var placed = new List<RavenAbility>();
            foreach (var a in gifts) if (GiftPlace.ContainsKey(a.Id)) placed.Add(a);
            // Sorting by row first puts every inner gift before every outer one, which lets the
            // loop split them by index against the inner count.
            placed.Sort((x, y) => { var p = GiftPlace[x.Id]; var q = GiftPlace[y.Id]; return p.x == q.x ? p.y.CompareTo(q.y) : p.x.CompareTo(q.x); });
            int inner = 0, outer = 0;
            foreach (var a in placed) if (GiftPlace[a.Id].x == 0) inner++; else outer++;
            for (int i = 0; i < placed.Count; i++)
            {
                bool isInner = i < inner;
                int n = isInner ? inner : outer;
                int k = isInner ? i : i - inner;
                float half = isInner ? FanIn : FanOuter;
                // Even spread over ±half. With four inner gifts and half 60: k = 0..3 gives -60°,
                // -20°, 20°, 60°. A lone gift sits at 0°.
                float ang = n == 1 ? 0f : -half + 2f * half * k / (n - 1);
                var pc = Add(into, Kind.Gift, munin, 0, ang, ang, RowR[isInner ? 0 : 1], RowR[isInner ? 0 : 1], 1f);
                // GiftPlace's z is a diameter; CR stores the radius times GS, so a 68-pixel gift
                // gets CR 37.4.
                pc.CR = GiftPlace[placed[i].Id].z * 0.5f * GS;
                pc.Gift = placed[i];
            }
        }

        /// <summary>
        /// Places both ravens' pair gifts, which GiftsOf lists only when both are seated, at the
        /// top, centred on 0° and spaced PairStep apart. With three gifts: -18°, 0°, 18°. Each
        /// keeps its own raven and its row from GiftPlace.
        /// </summary>
        private static void Paired(List<Piece> into, List<RavenAbility> h, List<RavenAbility> m)
        {
            var placed = new List<RavenAbility>();
            foreach (var gifts in new[] { h, m })
                foreach (var a in gifts) if (a.Pair && GiftPlace.ContainsKey(a.Id)) placed.Add(a);
            placed.Sort((x, y) => GiftPlace[x.Id].y.CompareTo(GiftPlace[y.Id].y));
            for (int i = 0; i < placed.Count; i++)
            {
                var at = GiftPlace[placed[i].Id];
                // The offset from the middle index: (i - (n-1)/2) × 18.
                float ang = (i - (placed.Count - 1) * 0.5f) * PairStep;
                var pc = Add(into, Kind.Gift, placed[i].Munin, 0, ang, ang, RowR[(int)at.x], RowR[(int)at.x], 1f);
                pc.CR = at.z * 0.5f * GS;
                pc.Gift = placed[i];
            }
        }

        /// <summary>
        /// Places one raven's own (non-pair) gifts at the fixed row and angle from GiftPlace,
        /// mirrored for Munin through a negative side. Gifts without an entry are skipped.
        /// </summary>
        private static void Wing(List<Piece> into, bool munin, List<RavenAbility> gifts)
        {
            float sign = munin ? -1f : 1f;
            foreach (var a in gifts)
                if (!a.Pair && GiftPlace.TryGetValue(a.Id, out var at))
                {
                    int row = (int)at.x;
                    // A gift is a point, not a span, so the same angle and radius go in twice and
                    // CR carries its size.
                    var pc = Add(into, Kind.Gift, munin, 0, at.y, at.y, RowR[row], RowR[row], sign);
                    pc.CR = at.z * 0.5f * GS;
                    pc.Gift = a;
                }
        }

        // The orders face: no seats → nothing; one raven → a fan over his side; both → the two-wing layout.
        private static void Pieces(int mode, List<Piece> into)
        {
            // Builds the orders face: nothing when no raven is seated, otherwise each seated
            // raven's half and arm rows, then the chase, the tricks toggle and the recall button.
            into.Clear();
            if (mode == -2) return;
            bool single = mode != 0;
            // Both seated: Hugin's half on the right (side 1), Munin's mirrored to the left (side
            // -1), each with a two-raven arm row.
            if (!single) { Half(into, false, 1f); Half(into, true, -1f); ArmRow(into, false, false); ArmRow(into, true, false); }
            else
            {
                Half(into, mode == 2, 0f);
                ArmRow(into, mode == 2, true);
            }
            // The shared buttons sit on the bottom axis, at radii that depend on the layout.
            // Recall sits at the very centre with radius 0.
            Round(into, Kind.Chase, false, 14, 180f, single ? ChaseOne : ChaseTwo, ChaseD, 1f);
            Round(into, Kind.Toggle, false, 0, 180f, single ? ToggleOne : ToggleTwo, ToggleD, 1f);
            Round(into, Kind.Recall, false, 0, 0f, 0f, 80f, 1f);
        }

        /// <summary>
        /// Adds one raven's arm buttons. The first row holds the four actions from ArmRowOrders,
        /// ArmStep apart from the layout's start angle. The second row holds habit slots 10..14,
        /// ArmQStep apart, offset 0.5° and on the outer radius. ArmPiece later hides what does not
        /// apply.
        /// </summary>
        private static void ArmRow(List<Piece> into, bool munin, bool one)
        {
            for (int i = 0; i < ArmRowOrders.Length; i++)
                Round(into, Kind.Arm, munin, ArmRowOrders[i], (one ? ArmOneA0 : ArmTwoA0) + ArmStep * i, ArmR, ArmD,
                    munin ? -1f : 1f);
            // The second row: one button per learned habit.
            for (int i = 0; i < 5; i++)
                Round(into, Kind.Arm, munin, 10 + i, (one ? ArmOneA0 : ArmTwoA0) + 0.5f + ArmQStep * i, ArmQ,
                    ArmD, munin ? -1f : 1f);
        }

        /// <summary>
        /// Adds a round button: a point at angle ang and radius r with diameter d, stored as the
        /// scaled radius CR that HitTest and the draw code use.
        /// </summary>
        private static Piece Round(List<Piece> into, Kind k, bool munin, int order, float ang, float r, float d,
            float side = 1f)
        {
            var pc = Add(into, k, munin, order, ang, ang, r, r, side);
            pc.CR = d * 0.5f * GS;
            return pc;
        }

        // One raven's buttons: side 1 / -1 for the two-wing layout, 0 for the single fan.
        private static void Half(List<Piece> into, bool munin, float side)
        {
            // Adds one raven's buttons: the six order buttons, ten tricks in two rows of five, his
            // power ring and his feed button. Side 0 means the single fan: the one-raven tables
            // are used with no mirroring, since s becomes 1.
            bool one = side == 0f;
            float s = one ? 1f : side;
            float[] at = one ? OneAt : TwoAt;
            int[] row = one ? OneRow : TwoRow;
            // Entry i pairs a kind with an order. Order -1 marks the perch button (Build routes
            // negative orders to PerchPiece); the here and pouch entries carry 0.
            var kinds = new[] { Kind.Order, Kind.Order, Kind.Order, Kind.Order, Kind.Here, Kind.Pouch };
            var orders = new[] { 3, 1, 2, -1, 0, 0 };
            for (int i = 0; i < 6; i++) Round(into, kinds[i], munin, orders[i], at[i], RowR[row[i]], OrdD[row[i]], s);
            // The tricks: two rows of five.
            for (int j = 0; j < 2; j++)
                for (int i = 0; i < 5; i++)
                {
                    // Single fan: tricks from 156° in 12° steps on radii 224/290 × GS. Two-raven:
                    // from TrickA0 in TrickStep steps on TrickR0/TrickR1 × GS.
                    float at0 = one ? 156f + 12f * i : TrickA0 + TrickStep * i;
                    float r0 = (one ? j == 0 ? 224f : 290f : j == 0 ? TrickR0 : TrickR1) * GS;
                    float d = one ? j == 0 ? 44f : 52f : j == 0 ? 46f : ChaseD;
                    Round(into, Kind.Trick, munin, Orders.Tricks[j * 5 + i], at0, r0, d, s).Seq = j * 5 + i;
                }
            // The single power ring nearly closes the circle (-158°..158°); the two-raven ring
            // covers PowerA0..PowerA1 on its own side.
            if (one)
            {
                Add(into, Kind.Power, munin, 0, -158f, 158f, PowerIn, PowerOut, 1);
            }
            else
            {
                Add(into, Kind.Power, munin, 0, PowerA0, PowerA1, PowerIn, PowerOut, s);
            }
            // The feed comes after the power ring so it wins the hit test.
            Round(into, Kind.Feed, munin, 0, one ? 180f : 165f, FoodR, FoodD, s);
        }

        /// <summary>
        /// Creates a piece and appends it. A positive side keeps the angles as given; any other
        /// side mirrors them, so 20°..155° becomes -155°..-20° with A0 still the smaller value.
        /// </summary>
        private static Piece Add(List<Piece> into, Kind k, bool munin, int order, float a0, float a1,
            float r0, float r1, float side)
        {
            var pc = new Piece { Kind = k, Munin = munin, Order = order, R0 = r0, R1 = r1 };
            if (side > 0) { pc.A0 = a0; pc.A1 = a1; }
            else { pc.A0 = -a1; pc.A1 = -a0; }      // the mirrored ring is the same shape
            into.Add(pc);
            return pc;
        }

        // Each piece's texts and state, refreshed every 0.25 s.
        private void Build(Player p)
        {
            // Throttled to once per 0.25 s of unscaled time. Setting _built to -1 forces a refresh
            // on the next call.
            if (Time.unscaledTime - _built < 0.25f) return;
            _built = Time.unscaledTime;
            _armShown[0] = _armShown[1] = false;
            foreach (var pc in _pieces)
            {
                bool munin = pc.Munin;
                pc.Usable = true;
                // Every transient flag and cached text is reset first, so a state from the
                // previous refresh can't linger on a piece.
                pc.Now = pc.Glow = pc.Stays = pc.Sits = pc.Moves = pc.Hidden = false;
                pc.CoolLeft = 0f;
                pc.Info = pc.MidName = null;
                // A null item means that raven is not seated; the per-kind helpers handle that
                // case.
                var item = RavenSeat.On(p, munin);
                string name = Plugin.RavenName(munin);

                switch (pc.Kind)
                {
                    case Kind.Order:
                        // Order pieces with a negative order are the perch button.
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
                        ChasePiece(p, pc);
                        break;
                    case Kind.Arm:
                        ArmPiece(p, pc, item);
                        // One visible arm button for a raven is enough to widen RimNow and draw
                        // his arm bands.
                        if (!pc.Hidden) _armShown[munin ? 1 : 0] = true;
                        break;
                    case Kind.Gift:
                        var ab = pc.Gift;
                        pc.Title = GiftTitle(ab);
                        pc.Sub = RavenSkills.Status(ab);
                        pc.Desc = ab.Short;
                        pc.Usable = RavenSkills.UsableNow(ab);
                        pc.Now = RavenSkills.Ends(ab);
                        pc.CoolLeft = RavenSkills.LeftOf(ab.Id);
                        // At least 1 second, so the cooldown fraction never divides by zero.
                        pc.CoolAll = Mathf.Max(1f, RavenSkills.CooldownSeconds(ab.Id));
                        pc.KeyId = ab.Id;
                        pc.KeyLabel = RavenKeys.LabelOf(ab.Id);
                        // Gold level of this gift on the seated raven, clamped to 0..3.
                        pc.Gold = Mathf.Clamp(GiftUp.LevelIn(item, ab.Id), 0, 3);
                        // Each action is created once per piece and captures what it needs. A
                        // Layout rebuild makes new pieces and so new actions.
                        if (pc.Act == null) pc.Act = () => RavenSkills.Use(ab);
                        break;
                    case Kind.Power:
                        pc.Title = Lang.F("Сила {0}", munin ? Lang.T("Муніна") : Lang.T("Хугіна"));
                        // With the raven seated, the subtitle shows current power out of the
                        // rounded maximum worn.
                        pc.Sub = item == null ? Lang.T("нема на плечі") : Lang.F("{0} з {1}", (object)Power.Current(munin), (object)Mathf.RoundToInt(Power.MaxWorn(munin)));
                        pc.Desc = Lang.T("Дари беруть його силу: кільце наповнене стільки, скільки її є зараз.");
                        break;
                    case Kind.ToOrders:
                        pc.Title = Lang.T("Накази");
                        pc.Sub = Lang.T("поруч · кружляй · облетіти · туди · жердина · трюки");
                        pc.Desc = Lang.F(
                            "Повернути коло на накази: куди ворон летить і що робить. Їхня власна клавіша — {0}.",
                            RavenKeys.Label(RavenKeys.Get("orders")));
                        pc.Stays = true;
                        // The back-to-orders action goes through the static _inst rather than this
                        // instance.
                        if (pc.Act == null) pc.Act = delegate { if (_inst != null) _inst.Face(false); };
                        break;
                    case Kind.Pouch:
                        bool worn = RavenPouch.Worn(item);
                        string contents = worn ? RavenPouch.Describe(item) : "";
                        pc.Title = Lang.T("Торба");
                        pc.Sub = !worn ? Lang.F("на {0} нема торби", munin ? Lang.T("Муніні") : Lang.T("Хугіні"))
                            : contents.Length > 0 ? contents : Lang.T("порожня");
                        pc.Desc = Lang.F("Відкрити торбу поруч із сумкою: поклади їжу (до {0} шматків). Голодний ворон поїсть із неї сам.", RavenPouch.Cap(item));
                        pc.Usable = worn;
                        if (pc.Act == null)
                            pc.Act = delegate { var b = Player.m_localPlayer; string why = RavenPouch.Open(b, munin); if (why != null && b != null) RavenMsg.Center(b, why, 1); };
                        break;
                    case Kind.Recall:
                        var s1 = RavenSeat.On(p, false);
                        var s2 = RavenSeat.On(p, true);
                        // Recall is usable while either raven is perched or under an order (see
                        // Recallable).
                        bool any = Recallable(p, false, s1) || Recallable(p, true, s2);
                        bool single = _mode != 0;
                        pc.Title = single ? Lang.T("Назад") : Lang.T("Усіх назад");
                        pc.Sub = any
                            ? (single ? Lang.T("на плече — звідусіль") : Lang.T("усіх на плечі — звідусіль"))
                            : (single ? Lang.T("уже на плечі") : Lang.T("усі вже на плечах"));
                        pc.Desc = Lang.T("Кожен ворон кидає, що робить, злітає з жердини й летить тобі на плече. Безкоштовно.");
                        pc.Usable = any;
                        if (pc.Act == null) pc.Act = delegate { Perches.AllHome(Player.m_localPlayer); };
                        break;
                    case Kind.Toggle:
                        pc.Title = _tricksOpen ? Lang.T("Згорнути трюки") : Lang.T("Трюки");
                        pc.Sub = _tricksOpen ? Lang.T("сховати") : Lang.T("розгорнути донизу");
                        pc.Desc = Lang.T("Фігури в повітрі, по десять у кожного ворона, а для двох — «Догонялки».");
                        pc.Now = _tricksOpen;
                        pc.Stays = true;
                        // Toggling the tricks stamps _tricksAt so the fly-out restarts, and forces
                        // a rebuild so the toggle's own texts flip.
                        if (pc.Act == null)
                            pc.Act = delegate { if (_inst == null) return; _inst._tricksOpen = !_inst._tricksOpen; _inst._tricksAt = Time.unscaledTime; _inst._built = -1f; };
                        break;
                    case Kind.Bind:
                        // The bind power's own switch: on/off, with its recharge shown as a darkening.
                        var bp = BindRun.Power;
                        pc.Title = Lang.T("В'язь");
                        // Off, the subtitle invites turning it on; on, it shows charges stored out
                        // of the power's maximum.
                        pc.Sub = bp == null ? "" : !BindRun.On
                            ? Lang.T("вимкнена · клік — увімкнути")
                            : Lang.F("зарядів {0} з {1} · клік — вимкнути",
                                (object)BindRun.Charges, (object)bp.Charges);
                        pc.Desc = BindRun.Plain + "\n" + Lang.T("Вимкнена в'язь не спрацьовує й не відновлює заряди.");
                        pc.Now = BindRun.On;
                        pc.Stays = true;
                        // The darkening shows the time to the next charge, and only while the
                        // power is on.
                        pc.CoolLeft = BindRun.On ? BindRun.NextIn : 0f;
                        pc.CoolAll = bp != null ? bp.Recharge : 1f;
                        if (pc.Act == null) pc.Act = delegate { BindRun.SetOn(Player.m_localPlayer, !BindRun.On); };
                        break;
                    case Kind.BindFire:
                        // The button-mode charge: usable while a charge is stored and something is bound.
                        var bifp = BindRun.Power;
                        pc.Title = bifp != null && bifp.Active.Length > 0 ? bifp.ActiveTitle() : Lang.T("Сила в'язі");
                        pc.Sub = Lang.F("зарядів {0} з {1}", (object)BindRun.Charges, (object)(bifp != null ? bifp.Charges : 0));
                        pc.Desc = BindRun.Plain;
                        // Firing needs the power on, something bound and a stored charge.
                        pc.Usable = BindRun.On && BindRun.Active && BindRun.Charges > 0;
                        // With a charge stored there is no darkening; with none it shows the time
                        // to the next one.
                        pc.CoolLeft = BindRun.Charges > 0 ? 0f : BindRun.NextIn;
                        pc.CoolAll = bifp != null ? bifp.Recharge : 1f;
                        if (pc.Act == null)
                            pc.Act = delegate
                            {
                                var b = Player.m_localPlayer;
                                string why = BindRun.Press(b);
                                if (why != null && b != null) RavenMsg.Center(b, why, 1);
                            };
                        break;
                    case Kind.Feed:
                        // Over 90 satiety counts as full: the button shows a check mark and its
                        // description says so, though it stays usable.
                        bool has = item != null && Satiety.Value(item) > 90f;
                        pc.Title = Lang.F("Погодувати {0}", munin ? Lang.T("Муніна") : Lang.T("Хугіна"));
                        pc.Sub = item == null ? Lang.T("нема на плечі") : Satiety.ZoneWord(item) + " · " + Mathf.RoundToInt(Satiety.Value(item));
                        pc.Desc = has ? Lang.F("{0} об'ївся: більше не влізе.", name) : Lang.T("Вибрати їжу з сумки.");
                        pc.Glow = has;
                        pc.Usable = item != null;
                        pc.Stays = true;
                        int feedIndex = munin ? 1 : 0;
                        // The feed action toggles the popup for this raven, or switches it from
                        // the other raven, resets its scroll and forces a rebuild so FoodsNow
                        // fills the lists.
                        if (pc.Act == null)
                            pc.Act = delegate { _feedFor = _feedFor == feedIndex ? -1 : feedIndex; _feedScroll = 0f; _built = -1f; };
                        break;
                }
            }

            foreach (var pc in _pieces)
            {
                // By default the short label is the title. Bind and power pieces override it with
                // counts.
                pc.Label = pc.Title;
                // Cooldown text appears only above 0.5 s: whole seconds for tricks, minutes and
                // seconds through Clock for the rest.
                pc.CoolText = pc.CoolLeft > 0.5f ? (pc.Kind == Kind.Trick ? Lang.F("{0}с", (object)Mathf.CeilToInt(pc.CoolLeft)) : Clock(pc.CoolLeft)) : null;
                if (pc.Kind == Kind.Bind)
                    pc.Label = !BindRun.On ? Lang.T("вимк.") : BindRun.Charges + "/" + (BindRun.Power != null ? BindRun.Power.Charges : 0);
                else if (pc.Kind == Kind.BindFire)
                    pc.Label = BindRun.Charges + "/" + (BindRun.Power != null ? BindRun.Power.Charges : 0);
                if (pc.Kind == Kind.Power)
                {
                    // Fill fraction for the power bowl. 30 power with 120 worn gives 0.25; a
                    // maximum under 1 is treated as 1.
                    pc.Strength = Mathf.Clamp01(Power.Current(pc.Munin) / Mathf.Max(1f, Power.MaxWorn(pc.Munin)));
                    pc.Label = Power.Current(pc.Munin).ToString();
                }
            }

            // The chips: who's seated and how each stands, with the distance when he's away.
            for (int i = 0; i < 2; i++)
            {
                bool munin = i == 1;
                var item = RavenSeat.On(p, munin);
                // Chip data per raven. State text, icon state, satiety zone and value, and
                // distance are left null, -1, 0 or false when he isn't seated.
                _state[i] = item != null ? StateLine(p, munin, item) : null;
                _stateIcon[i] = StateOf(p, munin, item);
                _zone[i] = item != null ? Satiety.Zone(item) : -1;
                _sat[i] = item != null ? Satiety.Value(item) : 0f;
                // FarAt also stores his position in _farAt for the pointer and the distance text.
                _far[i] = item != null && FarAt(p, munin, item, out _farAt[i]);
                var fd = _far[i] ? " · " + Lang.F("{0} м", (object)Mathf.RoundToInt(Vector3.Distance(p.transform.position, _farAt[i]))) : "";
                // The chip line is rich text: the name in the raven's colour, a dot separator,
                // then the state, highlighted and with the distance when he is not on the
                // shoulder.
                _chip[i] = item != null ? "<color=" + (munin ? ChipMunin : ChipHugin) + "><b>"
                    + Plugin.RavenName(munin) + "</b></color><color=" + ChipDot + ">  ·  </color>"
                    + (_stateIcon[i] != 0 ? "<color=" + ChipAway + ">" + _state[i] + fd + "</color>" : _state[i])
                    : null;
            }

            // The food lists are rebuilt only while the popup is open.
            if (_feedFor >= 0) FoodsNow(p);
        }

        /// <summary>
        /// Turns an order number into its shown short name. An out-of-range order yields an empty
        /// source string.
        /// </summary>
        private static string Short(int order)
        {
            string src = order >= 0 && order < Orders.NamesSrc.Length ? Orders.NamesSrc[order] : "";
            string shortName;
            return Lang.T(ShortNames.TryGetValue(src, out shortName) ? shortName : src);
        }

        /// <summary>
        /// Fills an order or trick button from Orders: title, price or blocking reason,
        /// description, cooldown and key binding. A running order stays usable so clicking it can
        /// cancel it.
        /// </summary>
        private static void OrderPiece(Player p, Piece pc, int order)
        {
            bool munin = pc.Munin;
            string why = Orders.Why(p, munin, order);
            // The order this raven is running now; the button shows it as active.
            pc.Now = p != null && Orders.Of(p, munin) == order;
            pc.Title = Short(order);
            pc.Sub = why ?? (pc.Now ? Lang.T("● зараз") : Orders.PriceText(munin, order));
            pc.Desc = Orders.Desc[order] + (pc.Now ? Lang.T("\nЩе клік — скасувати, і він повернеться на плече.") : "");
            // A reason from Orders.Why greys the button, unless the order is the one running.
            pc.Usable = why == null || pc.Now;
            // A running order shows no cooldown darkening.
            pc.CoolLeft = pc.Now ? 0f : Orders.LeftOf(munin, order);
            pc.CoolAll = Orders.WaitOf(order);
            // Only orders listed in RavenKeys.KeyedOrders get a bindable key.
            if (Array.IndexOf(RavenKeys.KeyedOrders, order) >= 0)
            {
                pc.KeyId = RavenKeys.OrderId(munin, order);
                pc.KeyLabel = RavenKeys.LabelOf(pc.KeyId);
            }
            if (pc.Act == null)
                pc.Act = delegate
                {
                    var b = Player.m_localPlayer;
                    if (b == null) return;
                    // Clicking the running order sends him back; any other order is given fresh.
                    if (Orders.Of(b, munin) == order) Orders.Return(b, munin);
                    else Orders.Give(b, munin, order);
                };
        }

        private static string GiftTitle(RavenAbility a) => a.Bare;

        /// <summary>
        /// Fills one arm-row button. The whole row is hidden unless the animations are on and the
        /// raven is seated, awake, not a stranger's, and trusted at least ArmPerch.MinTrust. While
        /// he is not on the hand only the arm button (code 0) shows.
        /// </summary>
        private static void ArmPiece(Player p, Piece pc, ItemDrop.ItemData item)
        {
            bool munin = pc.Munin;
            // The arm row needs the animations, a raven of your own that is awake and trusts you enough.
            pc.Hidden = !RavenSkills.Animations || item == null || !Trust.Active(item) || Trust.Stranger(item, p)
                || Trust.Level(item) < ArmPerch.MinTrust;
            if (pc.Hidden) return;
            bool held = ArmPerch.Holding(p, munin);
            bool away = ArmPerch.Away(p, munin);
            bool showing = held && !away;
            // The arm button decides how wide the first band is for this raven.
            if (pc.Order == 0)
            {
                _armRowN[munin ? 1 : 0] = showing ? ArmRowOrders.Length : 1;
            }
            else if (!showing)          // only the arm button shows while the raven isn't on the hand
            {
                // Hiding the habits button also zeroes the ready count, so ArmBands drops the
                // second band.
                pc.Hidden = true;
                if (pc.Order == 20) _armOpen[munin ? 1 : 0] = 0;
                return;
            }
            // Code 20 is the habits button; codes 10..14 are habit slots.
            if (pc.Order == 20) { MorePiece(p, pc, item); return; }
            if (pc.Order >= 10) { TrickPiece(p, pc, item); return; }
            if (pc.Act == null)
            {
                // The action code is copied into a local so the delegate keeps it.
                int what = pc.Order;
                pc.Act = delegate
                {
                    var b = Player.m_localPlayer;
                    if (b != null) ArmPerch.Act(b, munin, what);
                };
            }
            string why;
            if (pc.Order == 0)
            {
                // Once on the hand nothing blocks the button; otherwise ArmPerch.WhyNot gives the
                // reason.
                why = held ? null : ArmPerch.WhyNot(p, munin, true);
                pc.Icon = showing ? "o-armback" : "o-arm";
                pc.Now = held;
                pc.Stays = true;
                pc.Usable = why == null;
                pc.Title = showing ? Lang.T("На плече") : Lang.T("На руку");
                pc.Desc = held && away
                    ? Lang.T("Ворон летить до тебе на руку. Ще клік — сяде на плече.")
                    : held
                        ? Lang.T("Ворон перестрибує з руки назад на плече, рука опускається.")
                        : away
                            ? Lang.T("Кличе ворона з польоту: він повертається й сідає тобі на руку.")
                            : Lang.T("Виставляєш руку, і ворон перестрибує на неї з плеча. "
                                     + "Зброю чи знаряддя в руках ховаєш (R — дістати). Візьмеш щось у руки, "
                                     + "вдариш, побіжиш чи стрибнеш — він сам повернеться на плече.");
                pc.Sub = why != null ? why.TrimEnd('.').Replace("\n", " ")
                    : held && away ? Lang.T("● летить на руку")
                    : held ? Lang.T("● на руці")
                    : away ? Lang.T("у польоті · покликати на руку")
                    : Lang.T("з плеча на руку");
            }
            else if (pc.Order == 2)
            {
                pc.Icon = "o-armfeed";
                pc.Title = Lang.T("Нагодувати з руки");
                pc.Desc = Lang.T("Даєш з долоні його їжу з сумки: улюблену, якщо знаєш її, інакше ту, якої найбільше.");
                pc.Sub = Lang.T("● на руці");
            }
            else
            {
                // The remaining first-row code is the toss. Its price is shown as that of order 2.
                why = ArmPerch.TossWhy(p, munin);
                pc.Icon = "o-toss";
                pc.Stays = true;
                pc.Usable = why == null;
                pc.Title = Lang.T("Підкинути");
                pc.Desc = Lang.T("Змах рукою, і ворон злітає. Дивишся вдалину — облетить місцину попереду, інакше покружляє над тобою й повернеться.");
                // The reason, if any, replaces the price.
                pc.Sub = why != null ? why : Orders.PriceText(munin, 2);
            }
        }

        /// <summary>
        /// The habits button: how many of the five habits are ready, and a switch that shows or
        /// hides the second arm row. Below trust 3 it is unusable and says so.
        /// </summary>
        private static void MorePiece(Player p, Piece pc, ItemDrop.ItemData item)
        {
            int ready = ArmTricks.Open(item);
            _armOpen[pc.Munin ? 1 : 0] = ready;
            pc.Icon = "o-more";
            pc.Stays = true;
            pc.Now = _armMore;
            pc.Usable = ready > 0;
            pc.Title = Lang.T("Звички");
            pc.Sub = ready > 0 ? Lang.F("{0} з {1} · {2}", ready, 5,
                     _armMore ? Lang.T("сховати") : Lang.T("показати")) : Lang.F("довіра {0}+", 3);
            pc.Desc = Lang.T(TrickOwnSrc);
            // Shows or hides the second row for both ravens.
            if (pc.Act == null)
                pc.Act = delegate
                {
                    // One shared flag, so the change applies to both ravens; the rebuild makes the
                    // habit slots appear or hide.
                    _armMore = !_armMore;
                    if (_inst != null) _inst._built = -1f;
                };
        }

        /// <summary>
        /// One habit slot. The slot number is the code minus 10, and ArmTricks.At maps it to a
        /// habit, negative when the slot holds none. The slot is hidden while the habits row is
        /// collapsed.
        /// </summary>
        private static void TrickPiece(Player p, Piece pc, ItemDrop.ItemData item)
        {
            bool munin = pc.Munin;
            int slot = pc.Order - 10;
            int task = ArmTricks.At(item, munin, slot);
            pc.Hidden = !_armMore || task < 0;
            if (!pc.Hidden)
            {
                pc.Icon = ArmTricks.Icons[task];
                // Habit 4 counts as running while ArmPerch.OnOther is true.
                pc.Now = task == 4 && ArmPerch.OnOther;
                pc.Title = ArmTricks.Names[task];
                pc.Sub = Lang.T("● на руці");
                pc.Desc = ArmTricks.Desc[task] + "\n" + Lang.T(TrickOwnSrc);
            }
            if (pc.Act == null)
            {
                int what = pc.Order;
                pc.Act = delegate
                {
                    var b = Player.m_localPlayer;
                    if (b != null) ArmPerch.Act(b, munin, what);
                };
            }
        }

        // The perch button, three in one: play with the tame beast you look at, wash the raven while you
        // stand in water, otherwise send him to a perch or call him back from it.
        private static void PerchPiece(Player p, Piece pc, ItemDrop.ItemData item)
        {
            // Fills the three-in-one button. Priority is play with an aimed tame beast (only while
            // the raven isn't perched), then wash when the player wades, then the perch order
            // itself.
            bool munin = pc.Munin;
            bool sits = item != null && Perches.On(item);
            bool spot = sits && Perches.OnSpot(item);
            pc.Icon = null;
            pc.KeyId = munin ? "perchM" : "perchH";
            pc.KeyLabel = RavenKeys.LabelOf(pc.KeyId);
            if (pc.Act == null)
                pc.Act = delegate
                {
                    var b = Player.m_localPlayer;
                    if (b != null) BeastPlay.PerchOrPlay(b, munin);
                };
            // Beast play is offered only when the raven is not perched.
            var beast = !sits && p != null ? BeastPlay.Aimed(p, munin) : null;
            pc.Play = beast != null;
            pc.Wash = false;
            if (beast != null)
            {
                // The beast-specific reason wins; otherwise order 17's availability decides.
                string playWhy = BeastPlay.WhyNot(p, beast) ?? Orders.Why(p, munin, 17);
                pc.Title = Lang.T("Гратися");
                pc.Sub = playWhy != null ? playWhy.TrimEnd('.').Replace("\n", " ")
                    : Lang.F("{0} · {1}", SitOn.NameOf(beast), Orders.PriceText(munin, 17));
                pc.Desc = Lang.T(
                    "Грається з твоїм прирученим звіром у квача: смикає за хвіст, тікає, тоді сам ганяється за звіром. "
                  + "Хто переможе — як пощастить. Ворону — трохи довіри, звірові — наче його нагодували.")
                    + "\n" + Lang.T(TwoInOneSrc);
                pc.Now = pc.Sits = false;
                pc.Usable = playWhy == null;
                pc.CoolLeft = Orders.LeftOf(munin, 17);
                pc.CoolAll = Orders.WaitOf(17);
                return;
            }
            string wadeWhy;
            // Washing is offered when not perched and the player stands in water. It has no
            // cooldown.
            if (!sits && Bath.Wading(p))
            {
                wadeWhy = Bath.HandWhyNot(p, munin);
                pc.Wash = true;
                pc.Title = Lang.T("Помити");
                pc.Sub = wadeWhy != null ? wadeWhy.TrimEnd('.').Replace("\n", " ") : Lang.T("ти у воді · помити ворона");
                pc.Desc = Lang.T(
                    "Ворон сідає у воду біля тебе, а ти його миєш: бризки, тремтіння, і він знову чистий. "
                  + "Довіри за це більше, ніж коли купається сам.")
                    + "\n" + Lang.T(TwoInOneSrc);
                pc.Now = pc.Sits = false;
                pc.Usable = wadeWhy == null;
                pc.CoolLeft = 0f;
                return;
            }
            // A perched raven (not on a chosen spot) shows the kind of seat he is on; any other
            // case shows the plain perch.
            string kind = sits && !spot ? Perches.SeatKind(item) : "perch";
            pc.Icon = kind == "nest" ? "o-nest" : kind == "tree" ? "o-tree" : null;
            pc.Title = kind == "nest" ? Lang.T("Гніздо") : kind == "tree" ? Lang.T("Дерево") : Lang.T("Жердина");
            pc.Sub = spot ? (Grammar.Female(p) ? Lang.T("сидить, де ти показала · покликати") : Lang.T("сидить, де ти показав · покликати"))
                : sits ? Lang.F("● зараз · {0}", PerchDay(item))
                : Perches.OrderSub(p, munin);
            pc.Desc = spot ? Lang.T("Кличе його звідти, де він сидить: злетить і прилетить до тебе.")
                : sits ? Lang.T("Кличе його з жердини: він злетить і прилетить до тебе, хоч би й здалека.")
                : Lang.F("Шукає найближчу жердину з вільним місцем до {0} м, яку видно (не за стіною), і сідає на неї відпочити й набратися сили.", Mathf.RoundToInt(Perches.FindRadius));
            pc.Desc += "\n" + Lang.T(TwoInOneSrc);
            // Marked active and seated only when sitting on a perch proper, not on a spot the
            // player pointed at.
            pc.Now = pc.Sits = sits && !spot;
            pc.CoolLeft = 0f;
            // While he sits, the button is always usable to call him back; otherwise
            // Perches.WhyNot decides.
            pc.Usable = sits || Perches.WhyNot(p, munin, out _) == null;
        }

        /// <summary>
        /// Fills the chase button for four cases, in order: a two-player game already running,
        /// another player in the crosshair who can play, both own ravens seated, or none of these
        /// (shown greyed).
        /// </summary>
        private void ChasePiece(Player p, Piece pc)
        {
            // The longer of the two ravens' remaining order-14 cooldowns.
            pc.CoolLeft = Mathf.Max(Orders.LeftOf(false, 14), Orders.LeftOf(true, 14));
            pc.CoolAll = Orders.WaitOf(14);
            if (pc.Act == null) pc.Act = ChaseClick;
            pc.Stays = true;   // opens the pair picker
            var game = JointPlay.Mine();
            if (game != null)
            {
                // This player's slot in the game; the other slot's score and name come from 1 -
                // me.
                int me = game.SlotOf(p.GetPlayerID());
                pc.Title = Lang.T("Догонялки удвох");
                pc.Sub = Lang.F("{0} — {1} · з: {2}", game.Score[me], game.Score[1 - me], game.Name[1 - me]);
                pc.Now = true;
                pc.Usable = true;
                pc.Desc = Lang.T("Іде гра. Ще клік — покликати свого ворона назад (гру буде перервано).");
                return;
            }
            var about = AboutTalk.Target(p);
            bool both = RavenSeat.On(p, false) != null && RavenSeat.On(p, true) != null;
            // Usable when no invitation is pending and at least one own raven has no reason
            // against playing.
            if (about != null && JointPlay.CanPlayWith(about))
            {
                pc.Title = Lang.T("Догонялки удвох");
                pc.Sub = Lang.F("з: {0}", about.GetPlayerName()) + (JointPlay.Waiting ? Lang.T(" · чекаємо відповіді") : "");
                pc.Desc = Lang.T(PairDescSrc);
                pc.Usable = !JointPlay.Waiting && (JointPlay.WhyNot(p, false) == null || JointPlay.WhyNot(p, true) == null);
            }
            else if (both)
            {
                // Orders.WhyBoth gives the blocking reason for sending both ravens to chase.
                string why = Orders.WhyBoth(p, 14);
                pc.Title = Lang.T("Догонялки");
                pc.Sub = why ?? Lang.F("обидва, кожному: {0}", Orders.PriceText(false, 14));
                pc.Now = Orders.Of(p, false) == 14 && Orders.Of(p, true) == 14;
                pc.Desc = Orders.Desc[14] + (pc.Now ? Lang.T("\nЩе клік — скасувати, і обидва повернуться на плечі.") : "")
                    + (JointPlay.Others ? "\n" + Lang.T(PairDescSrc) : "");
                pc.Usable = why == null || pc.Now;
            }
            else
            {
                pc.Title = Lang.T("Догонялки удвох");
                // Greyed. The text says to aim at a player when others are around, otherwise that
                // both ravens are needed.
                pc.Sub = JointPlay.Others ? Lang.T("наведи приціл на гравця") : Lang.T("потрібні обидва ворони");
                pc.Desc = JointPlay.Others ? Lang.T(PairDescSrc) : Orders.Desc[14];
                pc.Usable = false;
            }
        }

        // The chase button: a running game is called off; with another player in the crosshair the pair
        // picker opens; otherwise both ravens are sent to chase (or called back if they already are).
        private void ChaseClick()
        {
            // The picker opens only when no game is running and the aimed player can play. The
            // menu stays open, since the piece is marked Stays.
            var p = Player.m_localPlayer;
            if (p == null) return;
            var game = JointPlay.Mine();
            var target = game == null ? AboutTalk.Target(p) : null;
            if (target != null && JointPlay.CanPlayWith(target))
            {
                _pick = true;
                _pickTarget = target;
                _pickWhyAt = 0f;
                _built = -1f;
                return;
            }
            // The menu closes before the order so the ravens' response isn't hidden behind it.
            Close();
            if (game != null) { int me = game.SlotOf(p.GetPlayerID()); Orders.Return(p, game.Munin[me]); }
            else if (Orders.Of(p, false) == 14 && Orders.Of(p, true) == 14) Orders.ReturnBoth(p);
            else Orders.GiveBoth(p, 14);
        }

        // --- the pair picker -------------------------------------------------

        private static Rect PickRect(Vector2 c, float s)
        {
            // The picker sits just below the centre disc: 336 × 164 pixels at scale 1, lifted to
            // keep 4 pixels above the screen bottom.
            float w = 300f * s + 36f * s;
            float h = 30f * s + 120f * s + 14f * s;
            float y = Mathf.Min(c.y + 125.4f * s + 8f * s, Screen.height - h - 4f);   // just under the centre, whatever the window
            return new Rect(c.x - w * 0.5f, y, w, h);
        }

        /// <summary>
        /// Draws the pair picker: a shadowed rounded panel, a title, and one card per raven. Only a
        /// raven with no reason against playing can be hovered, and _pickHover records it for
        /// Clicks. An unseated raven gets a dimmed outline. A vanished player or target closes the
        /// picker.
        /// </summary>
        private void PickPopup(Rect r, float s, Vector2 mouse)
        {
            var p = Player.m_localPlayer;
            if (p == null || _pickTarget == null) { _pick = false; return; }
            float round = 10f * s;
            float pad = 12f * s;
            RoundFill(new Rect(r.x + 2 * s, r.y + 4 * s, r.width, r.height), round, new Color(0f, 0f, 0f, 0.45f));
            RoundFill(r, round, RavenBook.TipFill);
            RoundLine(r, round, A(Gold, 0.7f), Mathf.Max(1f, 1.5f * s));
            _title.alignment = TextAnchor.MiddleCenter;
            Label(new Rect(r.x, r.y + 4 * s, r.width, 24 * s), Lang.F("Догонялки з: {0}", _pickTarget.GetPlayerName()), _title, Bright, 15 * s);
            _pickHover = -1;
            // The reasons are refreshed at most every 0.25 s and cached between frames.
            if (Time.unscaledTime >= _pickWhyAt)
            {
                _pickWhyAt = Time.unscaledTime + 0.25f;
                _pickWhy[0] = JointPlay.WhyNot(p, false);
                _pickWhy[1] = JointPlay.WhyNot(p, true);
            }
            for (int i = 0; i < 2; i++)
            {
                bool munin = i == 1;
                var item = RavenSeat.On(p, munin);
                // Two 150 × 120 cards side by side, Hugin left and Munin right.
                var card = new Rect(r.x + pad + i * (150f * s + pad), r.y + 32f * s, 150f * s, 120f * s);
                if (item == null)
                {
                    RoundLine(card, 8 * s, A(Dim, 0.35f), Mathf.Max(1f, s));
                    Label(card, Lang.T("не на плечі"), _small, Dim, 12 * s);
                    continue;
                }
                string why = _pickWhy[i];
                // A blocked card never highlights, so PickClick is never reached for it.
                bool hot = why == null && card.Contains(mouse);
                if (hot) _pickHover = munin ? 1 : 0;
                RoundFill(card, 8 * s, hot ? new Color(0.22f, 0.18f, 0.12f, 1f) : new Color(0.13f, 0.11f, 0.08f, 1f));
                RoundLine(card, 8 * s, hot ? Bright : A(munin ? MLine : HLine, 0.8f), Mathf.Max(1f, 1.5f * s));
                GUI.color = why == null ? Color.white : new Color(1f, 1f, 1f, 0.4f);
                DrawSprite(new Rect(card.center.x - 30 * s, card.y + 8 * s, 60 * s, 60 * s), AbilityIcons.For(munin ? "munin" : "hugin", munin));
                GUI.color = Color.white;
                Label(new Rect(card.x, card.y + 70 * s, card.width, 22 * s), Nicks.Name(p, munin), _title, munin ? MLine : HLine, 14 * s);
                Label(new Rect(card.x + 4 * s, card.y + 92 * s, card.width - 8 * s, 22 * s), why ?? Lang.T("клік — покликати грати"), _small, why == null ? Ink : Dim, 11 * s);
            }
        }

        /// <summary>
        /// Sends the invitation for the chosen raven (1 means Munin) and closes. The picker state
        /// is cleared before anything else so a failure leaves no stale picker.
        /// </summary>
        private void PickClick(int which)
        {
            var p = Player.m_localPlayer;
            var target = _pickTarget;
            _pick = false;
            _pickTarget = null;
            if (p == null || target == null || which < 0) return;
            string why = JointPlay.Invite(target, which == 1);
            if (!string.IsNullOrEmpty(why)) RavenMsg.Center(p, why, 1);
            Close();
        }

        // --- the "here" button ---------------------------------------------

        private static bool ErrandHere(Player p, bool munin)
        {
            // Whether the here button acts for an errand: the player can act on one, and it
            // belongs to this raven or to a raven who isn't seated.
            if (p == null || !Errands.CanAct(p)) return false;
            var run = Errands.Of(p);
            return run != null && (run.Munin == munin || RavenSeat.On(p, run.Munin) == null);
        }

        // Does whatever fits the spot you look at: sit on a player or a tame animal, fetch a small item,
        // sit on a building or a chosen perch; a raven sitting elsewhere moves straight there.
        private static void HerePiece(Player p, Piece pc, ItemDrop.ItemData item)
        {
            // Fills the here button from what the player is looking at. An errand wins; then a
            // perched raven that can't move there is recalled; then a running fetch is shown; then
            // the target decides: player, tame animal, small item, perch, building, or nothing
            // aimed.
            bool munin = pc.Munin;
            bool sits = item != null && Perches.On(item);
            bool spot = sits && Perches.OnSpot(item);
            pc.Icon = null;
            pc.KeyId = munin ? "hereM" : "hereH";
            pc.KeyLabel = RavenKeys.LabelOf(pc.KeyId);
            if (pc.Act == null)
                pc.Act = delegate
                {
                    var b = Player.m_localPlayer;
                    if (b == null) return;
                    if (ErrandHere(b, munin)) Errands.Act(b);
                    else Perches.OrderHere(b, munin);
                };
            // An errand takes over the button completely, title included.
            if (ErrandHere(p, munin))
            {
                pc.Title = Errands.ActLabel(p, out _);
                pc.Sub = Lang.T("доручення Одіна");
                pc.Icon = "o-odin";
                pc.Desc = Lang.T("Дія доручення Одіна — те саме, що E на місці чи кнопка в книзі.");
                return;
            }
            string moveWhy = null;
            // A perched raven may move straight to the new spot. MovesTo reports whether he can
            // and, through moveWhy, the reason if he can't.
            bool moves = sits && p != null && Perches.MovesTo(p, munin, item, SitHere.Look(p, munin), out moveWhy);
            // Perched and unable to move there: the button calls him back instead.
            if (sits && !moves)
            {
                pc.Title = spot ? Lang.T("Назад") : Lang.T("Туди");
                pc.Icon = "o-recall";
                pc.Sub = spot ? Lang.T("● сидить · покликати") : Lang.F("сидить {0} · покликати", Perches.OnWord(item));
                pc.Desc = Lang.T("Кличе його звідти, де він сидить: злетить і прилетить до тебе.");
                pc.Now = pc.Sits = spot;
                return;
            }
            // Order 15 running: the button shows the fetch in progress and can't be pressed.
            if (p != null && Orders.Of(p, munin) == 15)
            {
                pc.Title = Lang.T("Принести");
                pc.Sub = Lang.T("● летить по здобич");
                pc.Icon = "o-fetch";
                pc.Desc = Orders.Desc[15];
                pc.Now = true;
                pc.Usable = false;
                return;
            }
            var look = p != null ? SitHere.Look(p, munin) : null;
            // For a raven moving from a perch the move's own reason applies; otherwise the general
            // perch reason does.
            string why = moves ? moveWhy : p != null ? Perches.WhyNot(p, munin, out _) : null;
            bool freeSeat = false;
            if (look != null && look.Player != null)
            {
                // The first reason found wins: the perch reason, then the look's own reason, then
                // SitHere.WhyNotNow.
                string whyPlayer = why ?? look.Why ?? SitHere.WhyNotNow(p, munin);
                pc.Title = Lang.T("На гравця");
                pc.Icon = "o-player";
                pc.Sub = whyPlayer != null ? whyPlayer.TrimEnd('.').Replace("\n", " ")
                    : Lang.F("{0} · {1} м · {2}", look.Name, Mathf.RoundToInt(look.Dist), SitHere.PriceText(munin));
                pc.Desc = Lang.T("Сідає на голову або на вільне плече гравця, на якого ти дивишся (куди саме — навмання з вільних місць), і сидить там, доки не повернеш. Гравець може струсити його перекатом.");
                pc.Usable = whyPlayer == null;
            }
            else if (look != null && look.Animal != null)
            {
                string whyAnimal = why ?? look.Why ?? SitHere.WhyNotNow(p, munin);
                pc.Title = Lang.T("На тварину");
                pc.Icon = "o-animal";
                pc.Sub = whyAnimal != null ? whyAnimal.TrimEnd('.').Replace("\n", " ")
                    : Lang.F("{0} · {1} м · {2}", look.Name, Mathf.RoundToInt(look.Dist), SitHere.PriceText(munin));
                pc.Desc = Lang.T("Сідає на ручну тварину, на яку ти дивишся: на спину (якщо ніхто не їде верхи) або на голову — навмання з вільних місць, і їде на ній, доки не повернеш. На диких не сідає.");
                pc.Usable = whyAnimal == null;
            }
            else if (look != null && look.Item != null)
            {
                // Fetching has its own chain: the look's reason, then an item still being carried,
                // then order 15's reason.
                string whyFetch = look.Why
                    ?? (RavenFetch.Carrying(munin) ? Lang.T("ще несе попереднє") : null)
                    ?? Orders.Why(p, munin, 15);
                pc.Title = Lang.T("Принести");
                pc.Icon = "o-fetch";
                pc.Sub = whyFetch != null ? whyFetch.TrimEnd('.').Replace("\n", " ")
                    : Lang.F("{0} · {1} м · {2}", look.Name, Mathf.RoundToInt(look.Dist), Orders.PriceText(munin, 15));
                pc.Desc = Lang.F("Летить до дрібниці, на яку ти дивишся, хапає одну штуку й приносить тобі в сумку. Лише легке — до {0} кг за штуку.", Satiety.Num(RavenFetch.MaxWeight));
                pc.Usable = whyFetch == null;
                pc.CoolLeft = Orders.LeftOf(munin, 15);
                pc.CoolAll = Orders.WaitOf(15);
            }
            else if (look != null && look.Perch != null)
            {
                pc.Title = look.Perch.IsNest ? Lang.T("У це гніздо") : Lang.T("На цю жердину");
                pc.Icon = look.Perch.IsNest ? "o-nest" : "o-perch";
                // FreeSeat returns a negative number when no seat is free.
                bool free = look.Perch.FreeSeat() >= 0;
                freeSeat = why == null && free;
                pc.Sub = why != null ? why.TrimEnd('.').Replace("\n", " ")
                    : !free ? Lang.T("на ній нема місця") : Lang.T("сісти на неї · безкоштовно");
                pc.Desc = Lang.T("Сідає саме на ту жердину, на яку ти дивишся, — відпочити й набратися сили.");
                pc.Usable = why == null && free;
            }
            else if (look != null && look.Building)
            {
                string whyBuild = why ?? look.Why ?? SitHere.WhyNotNow(p, munin);
                pc.Title = Lang.T("Сісти тут");
                pc.Icon = look.Follow != null ? "o-ship" : "o-roof";
                pc.Sub = whyBuild != null ? whyBuild.TrimEnd('.').Replace("\n", " ")
                    : Lang.F("{0} · {1} м · {2}", look.Name, Mathf.RoundToInt(look.Dist), SitHere.PriceText(munin));
                pc.Desc = Lang.F("Сідає зверху на будову, на яку ти дивишся (табличка, паркан, дах, портал...), і сидить там, доки не повернеш. Сили там не набирається. Відійдеш далі {0} м — полетить за тобою.", Mathf.RoundToInt(SitHere.Far));
                pc.Usable = whyBuild == null;
            }
            else
            {
                pc.Title = Lang.T("Туди");
                pc.Sub = Lang.T("наведи приціл");
                pc.Desc = Lang.T("Робить те, що пасує місцю, куди ти дивишся: гравець чи ручна тварина — сяде на них; дрібниця на землі — принесе; будова — сяде на неї зверху; жердина — сяде саме на цю. Спершу наведи приціл, тоді відкривай накази.");
                pc.Usable = false;
            }
            // A raven moving between seats keeps his sitting mark and gets a move-specific
            // subtitle and an extra paragraph.
            if (moves)
            {
                pc.Now = pc.Sits = spot;
                pc.Moves = true;
                // The rewritten subtitle applies only when the move can happen, so a reason still
                // shows unchanged.
                if (pc.Usable)
                    pc.Sub = freeSeat ? Lang.T("пересяде на неї · безкоштовно") : Lang.F("пересяде · {0}", pc.Sub);
                pc.Desc += Lang.T("\nВін сидить в іншому місці: злетить звідти й полетить сюди одразу, не сідаючи на тебе. Подивись на те місце, де він сидить (або в порожнечу), — і він повернеться до тебе.");
            }
        }

        /// <summary>
        /// The first word of the perch's day text, or the whole text when it has no space or starts
        /// with one.
        /// </summary>
        private static string PerchDay(ItemDrop.ItemData item)
        {
            string text = Perches.DayText(item);
            int space = text.IndexOf(' ');
            return space <= 0 ? text : text.Substring(0, space);
        }

        /// <summary>
        /// The chip's state text, checked in this order: not seated, asleep, a stranger's, on a
        /// chosen spot, on a perch, flying a named order, away, and finally the flight word from
        /// Perks.
        /// </summary>
        private static string StateLine(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (item == null) return Lang.T("нема на плечі");
            if (!Trust.Active(item)) return Lang.T("спить · довіра 0");
            if (Trust.Stranger(item, p)) return Lang.T("чужий");
            if (Perches.OnSpot(item)) return Perches.SpotWord(p, munin);
            if (Perches.On(item)) return Lang.F("{0} · {1}", Perches.OnWord(item), PerchDay(item));
            int order = Orders.Of(p, munin);
            if (order == 1) return Lang.T("в польоті · поруч");
            if (order == 2) return Lang.T("в польоті · кружляє");
            if (order == 3) return Lang.T("в польоті · облітає");
            if (order == 14) return Lang.T("в польоті · догонялки");
            if (order != 0) return Lang.F("в польоті · {0}", Lang.Lower(Short(order)));
            if (Trust.Away(item)) return Trust.AwayWord(munin, item);
            return Perks.FlightWord(p, munin);
        }

        /// <summary>
        /// Finds where a raven is and whether he is far. A perched raven uses his spot position and
        /// is not far if it has none. Otherwise he must be away (StateOf not 0) and have a speaker
        /// transform. Far means more than FarMin horizontally; at is left at the origin when false.
        /// </summary>
        private static bool FarAt(Player p, bool munin, ItemDrop.ItemData item, out Vector3 at)
        {
            at = Vector3.zero;
            if (Perches.On(item))
            {
                if (!Perches.SpotPos(item, out at)) return false;
            }
            else
            {
                if (StateOf(p, munin, item) == 0) return false;
                var speaker = Shoulder.SpeakerOf(p, munin);
                if (speaker == null) return false;
                at = speaker.position;
            }
            // Height is ignored, so a raven straight overhead does not count as far.
            var to = at - p.transform.position;
            to.y = 0f;
            return to.sqrMagnitude > FarMin * FarMin;
        }

        /// <summary>
        /// A seated raven can be recalled when he is perched or under any order.
        /// </summary>
        private static bool Recallable(Player p, bool munin, ItemDrop.ItemData item)
            => item != null && (Perches.On(item) || Orders.Of(p, munin) != 0);

        // 0 on the shoulder, 1 perched, 2 away.
        private static int StateOf(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            if (Perches.On(item)) return 1;
            // Away means any order, Trust.Away, Hugin's own away flag, or a flight word from
            // Perks.OffWord.
            if (Orders.Of(p, munin) != 0 || Trust.Away(item) || (!munin && Shoulder.HuginAway) || Perks.OffWord(p, munin) != null) return 2;
            return 0;
        }

        /// <summary>
        /// Runs a piece's action. Greyed pieces mostly ignore the click, with these exceptions:
        /// gifts still call Use to answer with their reason, and bind-fire, arm and moving here
        /// pieces run their action anyway. Pieces not marked Stays close the menu before acting. An
        /// exception is caught, shown as a short centre message and logged.
        /// </summary>
        private void Pick(int i)
        {
            if (i < 0 || i >= _pieces.Count) return;
            var pc = _pieces[i];
            if (pc.Act == null) return;
            if (!pc.Usable)
            {
                // A greyed gift still answers with its own reason.
                if (pc.Kind == Kind.Gift && pc.Gift != null) { RavenSkills.Use(pc.Gift); return; }
                // These greyed kinds still act, so their own code can respond or report.
                if (pc.Kind == Kind.BindFire || pc.Kind == Kind.Arm || pc.Kind == Kind.Here && pc.Moves) pc.Act();
                return;
            }
            var act = pc.Act;
            // The action is read into a local first; closing clears picker and popup state but not
            // the piece list.
            if (!pc.Stays) Close();
            try { act(); }
            catch (Exception ex)
            {
                // The message is shown only while there is a player to show it to.
                var p = Player.m_localPlayer;
                if (p != null) RavenMsg.Center(p, Lang.F("{0}: щось пішло не так.", pc.Title ?? ""), 1);
                if (Plugin.Instance != null) Plugin.Instance.LogError("Circle piece " + pc.Title + " failed: " + ex);
            }
        }

        /// <summary>
        /// Parses a hex colour. A string that fails to parse gives default black, since the out
        /// value is returned regardless.
        /// </summary>
        private static Color Hex(string h) { ColorUtility.TryParseHtmlString(h, out var c); return c; }

        /// <summary>
        /// Scales a colour's alpha by a: A(Gold, 0.5) halves Gold's alpha.
        /// </summary>
        private static Color A(Color c, float a) { c.a *= a; return c; }

        /// <summary>
        /// The per-frame GUI pipeline: set up styles, pieces, shared textures and states, take the
        /// hover, send input events to Clicks, and draw on Repaint. Nothing runs while the circle
        /// waits behind the radial.
        /// </summary>
        private void OnGUI()
        {
            if (!_open || _fromRadial) return;
            var ev = Event.current;
            // Layout events carry no input and nothing is drawn on them.
            if (ev.type == EventType.Layout) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            float s = ScaleNow;
            // The static flag lets static helpers such as Bowl and RimNow know which face is
            // drawn.
            _g = _gifts;
            Styles();
            Layout(p);
            Plain(s);
            Build(p);
            // The circle centre is 20 scaled pixels above the screen centre.
            var c = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f - 20f * s);
            var mouse = ev.mousePosition;
            // Only one popup applies at a time: the food popup first, then the picker. Otherwise
            // the rect is empty.
            Rect popup = _feedFor >= 0 ? PopupRect(c, s) : _pick ? PickRect(c, s) : new Rect(0f, 0f, 0f, 0f);
            bool inPopup = (_feedFor >= 0 || _pick) && popup.Contains(mouse);
            // Hover is updated only on repaint and mouse-move events; a cursor inside a popup
            // hovers no piece.
            if (ev.type == EventType.Repaint || ev.type == EventType.MouseMove)
                _hover = inPopup ? -1 : HitTest(mouse - c, s);
            // Drops a hover left from before the piece list shrank.
            if (_hover >= _pieces.Count) _hover = -1;
            // Every input event stops here, so input never reaches the drawing below.
            if (ev.type != EventType.Repaint) { Clicks(ev, c, s, inPopup); return; }

            // Drawn only when nobody is seated: an info bar instead of the circle.
            if (_mode == -2)
            {
                InfoBar(c, s, Lang.T("<b>Жодного ворона на плечі</b>"),
                    Lang.F("Посади ворона на плече (правий клік по ньому в сумці), щоб {0}",
                        _gifts ? Lang.T("кликати його дари.") : Lang.T("давати накази.")));
                return;
            }

            // Back to front: plates and bands, the centre disc, the plates behind the toggle and
            // the flown-out chase, the pieces, the rings and labels, the chips, then the pointers.
            Wings(c, s);
            if (!_g) ArmBands(c, s);
            if (!_g && _tricksOpen) Band(c, s);
            Plate(c, Centre, s, 1f);
            // Each toggle, and the chase while the tricks are out, gets a plate 7.7 pixels wider
            // than its button. The chase plate fades in with the tricks band.
            if (!_g)
                foreach (var pc in _pieces)
                    if (pc.Kind == Kind.Toggle || pc.Kind == Kind.Chase && _tricksOpen)
                        Plate(c + Dir(pc.A0) * pc.R0 * s, pc.CR + 7.7000003f, s, pc.Kind == Kind.Chase ? BandAlpha() : 1f);
            // Pieces draw in list order, so later pieces paint over earlier ones.
            for (int i = 0; i < _pieces.Count; i++) DrawPiece(_pieces[i], i, c, s);
            if (_g) { PowerTicks(c, s); CentreLabel(c, s); }
            else SatietyArcs(c, s);
            Chips(c, s);
            if (!_g) Pointers(p, c, s);

            if (_bindId != null)
                InfoBar(c, s, Lang.F("<b>Клавіша для «{0}»</b>", _bindName),
                    Lang.T("Натисни клавішу (можна з Shift, Ctrl, Alt) · Esc — скасувати · Backspace — прибрати"));
            else if (_feedFor >= 0 && inPopup)
                InfoBar(c, s, Lang.F("<b>Погодувати {0}</b>", _feedFor == 1 ? Lang.T("Муніна") : Lang.T("Хугіна")),
                    Lang.T("Клік по їжі — нагодувати. Колесо — гортати."));
            else if (_pick)
                InfoBar(c, s, Lang.T("<b>Догонялки удвох</b>"),
                    Lang.T("Обери, котрого ворона кликати грати. Той гравець отримає запрошення й обере свого. Esc — назад."));
            else if (_hover >= 0)
            {
                var pc = _pieces[_hover];
                // Info text is built once per Build cycle, which resets Info to null.
                if (pc.Info == null)
                {
                    bool named = pc.Kind == Kind.Trick || pc.Kind == Kind.Order || pc.Kind == Kind.Here
                        || pc.Kind == Kind.Pouch || pc.Kind == Kind.Gift || pc.Kind == Kind.Arm;
                    // "—" is the label for no key, so such a label counts as unbound.
                    bool keyed = pc.KeyLabel != null && pc.KeyLabel != "—";
                    // Only gifts listed in GiftUp.Upgradable show a gold level in their info.
                    int gold = pc.Kind == Kind.Gift && pc.Gift != null && GiftUp.Upgradable.Contains(pc.Gift.Id) ? GiftUp.Level(pc.Gift.Id) : 0;
                    pc.Info = "<b>" + (named ? Plugin.RavenName(pc.Munin) + ": " : "") + pc.Title + "</b>  <color=#BFB59A>" + pc.Sub + "</color>"
                        + (gold > 0 ? Lang.F("  <color=#E3C27C>· золотий дар {0}</color>", GiftUp.Roman(gold)) : "");
                    pc.InfoDesc = pc.Desc
                        + (gold > 0 ? "  <color=#E3C27C>" + GiftUp.ShortText(pc.Gift.Id, gold) + ".</color>" : "")
                        + (pc.KeyId != null ? Lang.F("  ПКМ — {0}.", keyed ? Lang.F("змінити клавішу ({0})", pc.KeyLabel) : Lang.T("призначити клавішу")) : "");
                    pc.Tip = pc.Kind == Kind.Trick ? pc.Title + (keyed ? "  [" + pc.KeyLabel + "]" : "") : null;
                }
                InfoBar(c, s, pc.Info, pc.InfoDesc);
                // A trick's name and key also show in a tip below the circle's current rim, offset
                // 85 pixels left of the cursor.
                if (pc.Tip != null) Tip(new Vector2(mouse.x - 85f * s, c.y + RimNow * s + 8f * s), s, pc.Tip);
            }
            else if (_gifts)
                InfoBar(c, s, Lang.T("<b>Дари</b>"), Lang.T("Наведи на дар — тут буде, що він робить. У центрі — накази."));
            else
                InfoBar(c, s, Lang.T("<b>Накази</b>"), Lang.T("Наведи на кнопку — тут буде, що вона робить."));

            // The popup is drawn last so it covers the pieces under it.
            if (_feedFor >= 0) { FeedPopup(popup, s, mouse); return; }
            if (_pick) PickPopup(popup, s, mouse);
        }

        /// <summary>
        /// Handles input events. The wheel scrolls the food popup when over it. Right-button events
        /// are swallowed, since Update handles right clicks. A left press starting inside sets
        /// _downIn, and only the matching release acts. Releases go to the picker, then the food
        /// popup, then the pieces: a piece is picked, beyond the rim (-1) closes the menu, and
        /// inside but on no button (-2) does nothing.
        /// </summary>
        private void Clicks(Event e, Vector2 c, float s, bool inPopup)
        {
            if (e.type == EventType.ScrollWheel && inPopup)
            {
                // Positive wheel delta scrolls the food list down; FeedPopup clamps the result.
                _feedScroll += e.delta.y * PairStep * s;
                e.Use();
                return;
            }
            // Consumed so the game's GUI doesn't also react to the right button.
            if (e.type == EventType.ContextClick || (e.type == EventType.MouseDown || e.type == EventType.MouseUp) && e.button == 1)
            {
                e.Use();
                return;
            }
            // Records that the press began in the circle, so a release from a press that began
            // elsewhere does nothing.
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                _downIn = true;
                e.Use();
                return;
            }
            // Any event other than a left release after an inside press ends here.
            if (e.type != EventType.MouseUp || !_downIn) return;
            _downIn = false;
            e.Use();
            if (_bindId != null) return;
            // A release outside the picker closes only the picker.
            if (_pick)
            {
                if (inPopup)
                {
                    if (e.button == 0 && _pickHover >= 0) PickClick(_pickHover);
                    return;
                }
                _pick = false;
                _pickTarget = null;
                return;
            }
            // A release outside the food popup closes it, unless it lands on a feed button; that
            // case falls through to Pick so the button can switch or close the popup.
            if (_feedFor >= 0)
            {
                if (inPopup)
                {
                    if (e.button == 0 && _feedHover >= 0) FeedClick(_feedHover);
                    return;
                }
                // The piece list must have a feed button at that index for the popup to stay open.
                int onFeed = HitTest(e.mousePosition - c, s);
                if (onFeed < 0 || _pieces[onFeed].Kind != Kind.Feed) { _feedFor = -1; return; }
            }
            // HitTest runs again with this event's own position rather than the stored hover.
            int hit = HitTest(e.mousePosition - c, s);
            if (hit >= 0) Pick(hit);
            else if (hit == -1) Close();
        }

        /// <summary>
        /// Routes a piece to its drawer: the gifts-face centre button, gift medallions, power
        /// rings, the bind medallion when its icon exists (else the plain bind button), and the
        /// round order-style button for the rest. Tricks and the chase draw only while the tricks
        /// are out, at their fly-out position.
        /// </summary>
        private void DrawPiece(Piece pc, int index, Vector2 c, float s)
        {
            bool hot = index == _hover;
            if (pc.Hidden) return;
            if (pc.Kind == Kind.ToOrders) { OrdersButton(c, s, hot); return; }
            if (pc.Kind == Kind.Gift) { RoundGift(pc, c, s, hot); return; }
            if (pc.Kind == Kind.Power) { PowerRing(pc, c, s); return; }
            if (pc.Kind == Kind.BindFire && AbilityIcons.Get("bind") != null)
            {
                BindMedallion(pc, c + Dir(pc.A0) * pc.R0 * s, pc.CR * 2f * s, hot, s);
                return;
            }
            if (pc.Kind == Kind.Bind || pc.Kind == Kind.BindFire)
            {
                BindButton(pc, c + Dir(pc.A0) * pc.R0 * s, 37.4f * s, hot, s);
                return;
            }
            float scale = 1f, alpha = 1f;
            var at = c + Dir(pc.A0) * pc.R0 * s;
            // Until the fly-out has faded in past 0.01 alpha, nothing is drawn.
            if (pc.Kind == Kind.Trick || pc.Kind == Kind.Chase)
            {
                if (!_tricksOpen) return;
                at = FlyOut(pc, c, s, out scale, out alpha);
                if (alpha <= 0.01f) return;
            }
            OrderButton(pc, at, pc.CR * 2f * s * scale, hot, alpha, s);
        }

        /// <summary>
        /// Draws a round order-style button. The layers are a glow for hovered, running or callable
        /// buttons; a frame coloured by state and raven; a seated tint; cooldown darkening; the
        /// icon or rune; and below it a time ring, a seated badge, a key label or the cooldown
        /// text.
        /// </summary>
        private void OrderButton(Piece pc, Vector2 at, float d, bool hot, float alpha, float s)
        {
            bool dark = pc.Kind == Kind.Recall || pc.Kind == Kind.Toggle || pc.Kind == Kind.Chase;
            bool green = pc.Kind == Kind.Order && pc.Order == 3;
            bool ring = pc.Kind == Kind.Order || pc.Kind == Kind.Here || pc.Kind == Kind.Pouch || pc.Kind == Kind.Recall;
            bool off = !pc.Usable && !pc.Now;
            // Greyed wins over every colour, then the dark utility buttons, then green for order
            // 3, then the raven's colour.
            string colour = off ? "grey" : dark ? "dark" : green ? "green" : pc.Munin ? "red" : "blue";
            float a = alpha * (off ? 0.5f : 1f);
            // A hovered usable button grows by 4%.
            if (hot && !off) d *= 1.04f;
            bool calls = pc.Kind == Kind.Recall && pc.Usable;
            // A usable recall button glows like an active one.
            if (hot && !off || pc.Now || calls)
            {
                float glow = d * 1.5f;
                GUI.color = A(pc.Now || calls ? GoldGlow : HoverGlow, (hot ? 0.55f : 0.42f) * a);
                GUI.DrawTexture(new Rect(at.x - glow * 0.5f, at.y - glow * 0.5f, glow, glow), _soft);
            }
            var frame = new Rect(at.x - d * 0.5f, at.y - d * 0.5f, d, d);
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.DrawTexture(frame, Asset(FrameName(ring, colour)));
            // The face area inside the frame: 78% of the diameter for ringed frames, 84% for plain
            // ones.
            float inner = d * (ring ? 0.78f : 0.84f);
            var face = new Rect(at.x - inner * 0.5f, at.y - inner * 0.5f, inner, inner);
            if (pc.Sits)
            {
                GUI.color = A(pc.Munin ? MLine : HLine, 0.55f * a);
                GUI.DrawTexture(face, _disc);
            }
            // The darkened share is remaining over full time: 30 s left of 60 darkens the top
            // half.
            if (pc.CoolLeft > 0.5f && pc.CoolAll > 0f)
                Overlay(face, _disc, new Color(0f, 0f, 0f, 0.55f * a), Mathf.Clamp01(pc.CoolLeft / pc.CoolAll));
            var ink = off ? OffInk : pc.Sits ? new Color(1f, 0.95f, 0.84f) : IconInk;
            GUI.color = A(ink, a);
            if (pc.Kind == Kind.Trick)
            {
                float rune = d * 0.46f;
                GUI.DrawTexture(new Rect(at.x - rune * 0.5f, at.y - rune * 0.5f, rune, rune), Rune(pc.Order));
            }
            else
            {
                bool recall = pc.Kind == Kind.Recall;
                // Icon sizes: 26% of the diameter for recall (which also shows its title), 80% for
                // arm buttons, 42% for the rest.
                float icon = d * (recall ? 0.26f : pc.Kind == Kind.Arm ? 0.8f : 0.42f);
                var ic = recall ? at - new Vector2(0f, d * 0.12f) : at;
                GUI.DrawTexture(new Rect(ic.x - icon * 0.5f, ic.y - icon * 0.5f, icon, icon), Asset(IconOf(pc)));
                if (recall)
                    Text(at + new Vector2(0f, d * 0.18f), 0f, "<b>" + pc.Title.ToUpperInvariant() + "</b>", _small,
                        A(new Color(0.85f, 0.78f, 0.64f), a), Mathf.Max(9f * s, d * 0.1f), d * GS);
                if (pc.Kind == Kind.Feed && pc.Glow)
                    Text(at + new Vector2(d * 0.38f, -d * 0.36f), 0f, "✓", _title, A(Bright, a), 14.3f * s, 20f * s);
            }
            GUI.color = Color.white;
            // Running orders other than order 0, when not seated, get a ring showing
            // Orders.TimeShare: a faint full ring under a bright partial one.
            if (pc.Now && !pc.Sits && pc.Kind == Kind.Order && pc.Order > 0)
            {
                // The running order's time, as a ring around the button.
                float share = Orders.TimeShare(pc.Munin);
                // The ring is 15.4 scaled pixels wider than the button.
                float t = d + 15.400001f * s;
                var ringRect = new Rect(at.x - t * 0.5f, at.y - t * 0.5f, t, t);
                GUI.color = A(Bright, 0.22f * a);
                GUI.DrawTexture(ringRect, TimeRing(40));
                GUI.color = A(Bright, a);
                // The share is quantised to 40 steps; 0.5 picks ring 20.
                GUI.DrawTexture(ringRect, TimeRing(Mathf.RoundToInt(share * 40f)));
                GUI.color = Color.white;
            }
            else if (pc.Sits)
                Badge(at + new Vector2(0f, d * 0.5f + 5.5f * s), pc.Moves && pc.Usable ? Lang.T("СИДИТЬ · ПЕРЕСАДИТИ") : Lang.T("СИДИТЬ ТУТ"), s, a);
            else if (pc.Kind == Kind.Trick && pc.KeyLabel != null && pc.KeyLabel != "—" && alpha >= 0.99f)
                Text(at + new Vector2(0f, d * 0.5f + 8f * s), 0f, pc.KeyLabel, _small, A(Bright, a), 9.900001f * s, 60f * s);
            // Non-trick cooldown text sits under the button. A trick's sits above it, so it
            // doesn't collide with the key label below.
            if (pc.CoolText != null && pc.Kind != Kind.Trick)
            {
                Text(at + new Vector2(0f, d * 0.5f + 8.8f * s), 0f, pc.CoolText, _small, A(Bright, a), 12.1f * s, d);
                return;
            }
            if (pc.CoolText != null)
                Text(at - new Vector2(0f, d * 0.5f + 7f * s), 0f, pc.CoolText, _small, A(Bright, a), 9.900001f * s, 60f * s);
        }

        /// <summary>
        /// The bind switch and fallback fire button: a plain frame with the piece's label in the
        /// middle. The switch looks off when the power is off; the fire button when it can't be
        /// used.
        /// </summary>
        private void BindButton(Piece pc, Vector2 at, float d, bool hot, float s)
        {
            // The switch's look follows BindRun.On directly; the fire button's follows Usable.
            bool off = pc.Kind == Kind.Bind ? !BindRun.On : !pc.Usable;
            float a = off ? 0.55f : 1f;
            if (hot) d *= 1.04f;
            if (hot || pc.Kind == Kind.Bind && pc.Now)
            {
                float glow = d * 1.5f;
                GUI.color = A(pc.Now ? GoldGlow : HoverGlow, (hot ? 0.55f : 0.35f) * a);
                GUI.DrawTexture(new Rect(at.x - glow * 0.5f, at.y - glow * 0.5f, glow, glow), _soft);
            }
            var frame = new Rect(at.x - d * 0.5f, at.y - d * 0.5f, d, d);
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.DrawTexture(frame, Asset("f-plain-" + (off ? "grey" : "dark")));
            float inner = d * 0.84f;
            var face = new Rect(at.x - inner * 0.5f, at.y - inner * 0.5f, inner, inner);
            if (pc.CoolLeft > 0.5f && pc.CoolAll > 0f)
                Overlay(face, _disc, new Color(0f, 0f, 0f, 0.55f * a), Mathf.Clamp01(pc.CoolLeft / pc.CoolAll));
            Text(at, 0f, pc.Label ?? "", _title, A(off ? OffInk : IconInk, a), Mathf.Max(9f * s, d * 0.3f), d);
            GUI.color = Color.white;
        }

        /// <summary>
        /// The bind fire button drawn as the power's own icon. A rim shows on hover, it is greyed
        /// and darkened when unusable, and the cooldown covers it. The charge label sits under it.
        /// </summary>
        private void BindMedallion(Piece pc, Vector2 at, float d, bool hot, float s)
        {
            if (hot)
            {
                float rim = d + 6.6000004f * s;
                GUI.color = HoverLine;
                GUI.DrawTexture(new Rect(at.x - rim * 0.5f, at.y - rim * 0.5f, rim, rim), _disc);
            }
            var r = new Rect(at.x - d * 0.5f, at.y - d * 0.5f, d, d);
            GUI.color = pc.Usable ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.8f);
            DrawSprite(r, AbilityIcons.Get("bind"));
            if (pc.CoolLeft > 0.5f && pc.CoolAll > 0f)
                Overlay(r, _disc, new Color(0f, 0f, 0f, 0.6f), Mathf.Clamp01(pc.CoolLeft / pc.CoolAll));
            if (!pc.Usable)
            {
                GUI.color = new Color(0f, 0f, 0f, 0.3f);
                GUI.DrawTexture(r, _disc);
            }
            GUI.color = Color.white;
            Text(at + new Vector2(0f, d * 0.5f + 8.8f * s), 0f, pc.Label, _small, Bright, 12.1f * s, d);
        }

        /// <summary>
        /// Icon name for a piece. An explicit Icon set by Build wins; otherwise it follows the
        /// kind, or the order for order buttons; perch buttons show play, wash or perch.
        /// </summary>
        private static string IconOf(Piece pc)
        {
            if (pc.Icon != null) return pc.Icon;
            switch (pc.Kind)
            {
                case Kind.Here: return "o-here";
                case Kind.Pouch: return "o-bag";
                case Kind.Feed: return pc.Munin ? "o-meat" : "o-berries";
                case Kind.Recall: return "o-recall";
                case Kind.Toggle: return _inst != null && _inst._tricksOpen ? "o-up" : "o-down";
                case Kind.Chase: return "o-chase";
                default:
                    if (pc.Order >= 0)
                        return pc.Order == 3 ? "o-scout" : pc.Order == 1 ? "o-near" : "o-circle";
                    return pc.Play ? "o-chase" : pc.Wash ? "o-wash" : "o-perch";
            }
        }

        /// <summary>
        /// A pill-shaped label with a thin bright rim. Its width is the measured text width plus
        /// its height, so the rounded ends have room.
        /// </summary>
        private static void Badge(Vector2 at, string text, float s, float alpha)
        {
            float size = 11f * s - 1f;
            string bold = "<b>" + text + "</b>";
            _small.fontSize = Mathf.Max(8, Mathf.RoundToInt(size));
            float h = size + 8f * s;
            float w = _small.CalcSize(new GUIContent(bold)).x + h;
            var r = new Rect(at.x - w * 0.5f, at.y - h * 0.5f, w, h);
            float rim = Mathf.Max(1f, Mathf.Round(s));
            Pill(new Rect(r.x - rim, r.y - rim, r.width + rim * 2f, r.height + rim * 2f), A(Bright, alpha));
            Pill(r, new Color(0.16f, 0.11f, 0.03f, 0.97f * alpha));
            GUI.color = Color.white;
            Label(r, bold, _small, A(Bright, alpha), size);
        }

        /// <summary>
        /// Draws a pill: a rectangle between two half discs. Each end is clipped out of the disc
        /// texture with a GUI group half the height wide.
        /// </summary>
        private static void Pill(Rect r, Color col)
        {
            float h = r.height;
            GUI.color = col;
            GUI.DrawTexture(new Rect(r.x + h * 0.5f, r.y, Mathf.Max(0f, r.width - h), h), Texture2D.whiteTexture);
            // The group clips away the disc's right half, leaving a left cap; the next group does
            // the right cap.
            GUI.BeginGroup(new Rect(r.x, r.y, h * 0.5f, h));
            GUI.DrawTexture(new Rect(0f, 0f, h, h), _disc);
            GUI.EndGroup();
            GUI.BeginGroup(new Rect(r.xMax - h * 0.5f, r.y, h * 0.5f, h));
            GUI.DrawTexture(new Rect(-h * 0.5f, 0f, h, h), _disc);
            GUI.EndGroup();
        }

        /// <summary>
        /// A dark disc with a faint gold rim 1.5 scaled pixels wide, drawn under round buttons and
        /// the centre.
        /// </summary>
        private static void Plate(Vector2 at, float radius, float s, float alpha)
        {
            float r = radius * s;
            float rim = r + 1.5f * s;
            GUI.color = new Color(0.66f, 0.52f, 0.23f, 0.45f * alpha);
            GUI.DrawTexture(new Rect(at.x - rim, at.y - rim, rim * 2f, rim * 2f), _disc);
            GUI.color = new Color(0.07f, 0.05f, 0.035f, 0.95f * alpha);
            GUI.DrawTexture(new Rect(at.x - r, at.y - r, r * 2f, r * 2f), _disc);
            GUI.color = Color.white;
        }

        // The tricks fly out from the toggle button one after another, overshooting a little.
        private Vector2 FlyOut(Piece pc, Vector2 c, float s, out float scale, out float alpha)
        {
            // Each trick flies from the toggle's position to its own. The start is delayed by Seq
            // × FlyStep (the chase uses 10, so it comes last), and size and alpha follow the
            // animation progress.
            var to = c + Dir(pc.A0) * pc.R0 * s;
            var from = c + Dir(180f) * (_mode == 0 ? ToggleTwo : ToggleOne) * s;
            int seq = pc.Kind == Kind.Chase ? 10 : pc.Seq;
            // Progress t runs 0..1 over FlyTime once the delay has passed.
            float t = Mathf.Clamp01((Time.unscaledTime - _tricksAt - seq * FlyStep) / FlyTime);
            const float back = 1.6f;
            // An ease with overshoot: k = 1 + 2.6(t-1)³ + 1.6(t-1)². t = 0 gives 0 and t = 1 gives
            // 1, while t = 0.8 gives about 1.043, briefly past the target. The position lerp is
            // unclamped so the overshoot shows.
            float k = 1f + (back + 1f) * Mathf.Pow(t - 1f, 3f) + back * Mathf.Pow(t - 1f, 2f);
            scale = Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(k));
            // Alpha reaches 1 at t ≈ 0.56, before the flight ends.
            alpha = Mathf.Clamp01(t * 1.8f);
            return Vector2.LerpUnclamped(from, to, k);
        }

        /// <summary>
        /// The tricks band fades in over 0.25 s from when the tricks open.
        /// </summary>
        private float BandAlpha() => Mathf.Clamp01((Time.unscaledTime - _tricksAt) / 0.25f);

        /// <summary>
        /// Draws the tricks band behind each seated raven's tricks: one wide band at the bottom for
        /// one raven, or one per side for two, filled in the raven's colour and outlined.
        /// </summary>
        private void Band(Vector2 c, float s)
        {
            float a = BandAlpha();
            for (int side = 0; side < 2; side++)
            {
                bool munin = side == 1;
                if (_mode == 1 && munin || _mode == 2 && !munin) continue;
                // One raven: 150°..210° between OneBand0 and TwoBand0. Two ravens:
                // TwoBandA0..TwoBandA1 on each side, mirrored for Munin.
                var sh = _mode != 0 ? ShapeFor(150f, 210f, OneBand0, TwoBand0, 15.400001f, true, s)
                    : munin ? ShapeFor(-TwoBandA1, -TwoBandA0, TwoBand0, TwoBand1, 15.400001f, true, s)
                    : ShapeFor(TwoBandA0, TwoBandA1, TwoBand0, TwoBand1, 15.400001f, true, s);
                var box = Place(sh, c, s);
                GUI.color = munin ? new Color(0.24f, 0.09f, 0.06f, 0.92f * a) : new Color(0.06f, 0.13f, 0.22f, 0.92f * a);
                GUI.DrawTexture(box, sh.Fill);
                GUI.color = A(munin ? MLine : HLine, 0.6f * a);
                GUI.DrawTexture(box, sh.Line);
            }
            GUI.color = Color.white;
        }

        // The plates behind the arm rows, one per shown row.
        private void ArmBands(Vector2 c, float s)
        {
            // Draws a plate per visible arm row, sized to the buttons it holds. The second plate
            // needs the habits row expanded and at least one habit ready.
            for (int side = 0; side < 2; side++)
            {
                if (!_armShown[side]) continue;
                bool munin = side == 1;
                float a0 = _mode == 0 ? ArmTwoA0 : ArmOneA0;
                for (int bi = 0; bi < 2; bi++)
                {
                    // Without the second row the loop ends after the first plate.
                    if (bi == 1 && (!_armMore || _armOpen[side] <= 0)) break;
                    float lo = a0 - ArmPad;
                    // From ArmPad before the first button to ArmPad past the last. Two ravens on
                    // the hand: 62°..101° for the first row; with five habits, up to 68.5 + 32 + 6
                    // = 106.5° for the second.
                    float hi = bi == 0 ? a0 + ArmStep * (_armRowN[side] - 1) + ArmPad : a0 + 0.5f + ArmQStep * (_armOpen[side] - 1) + ArmPad;
                    float ri = bi == 0 ? ArmR0 : ArmQ0, ro = bi == 0 ? ArmR1 : ArmQ1;
                    var sh = munin ? ShapeFor(-hi, -lo, ri, ro, 15.400001f, true, s)
                                   : ShapeFor(lo, hi, ri, ro, 15.400001f, true, s);
                    Rect box = Place(sh, c, s);
                    GUI.color = munin ? new Color(0.16f, 0.07f, 0.05f, bi == 0 ? 0.88f : 0.80f) : new Color(0.05f, 0.08f, 0.13f, bi == 0 ? 0.88f : 0.80f);
                    GUI.DrawTexture(box, sh.Fill);
                    GUI.color = A(munin ? MLine : HLine, bi == 0 ? 0.55f : 0.40f);
                    GUI.DrawTexture(box, sh.Line);
                }
            }
            GUI.color = Color.white;
        }

        // The raven chips above the ring.
        private void Chips(Vector2 c, float s)
        {
            // Places each seated raven's name chip above the circle: centred for one raven, 165
            // scaled pixels to either side for two (Munin left, Hugin right).
            for (int i = 0; i < 2; i++)
            {
                if (_chip[i] == null) continue;
                bool munin = i == 1;
                // Screen offsets are scaled once after choosing the layout.
                var cc = c + (_mode == 0 ? new Vector2((munin ? -1 : 1) * 150 * GS, -ChipR) : new Vector2(0, -ChipR)) * s;
                var sz = ChipPlates[i].SetLine(_chip[i], 0.99f * s);
                ChipPlates[i].Place(cc.x - sz.x * 0.5f, cc.y - sz.y * 0.5f);
            }
        }

        // A pointer toward each raven that is away, relative to where the camera looks.
        private void Pointers(Player p, Vector2 c, float s)
        {
            // Draws an arrowhead on a ring just outside the centre for each far raven, turned
            // toward his bearing relative to the camera's horizontal view, so straight ahead
            // points up.
            var cam = Utils.GetMainCamera();
            Vector3 look = cam != null ? cam.transform.forward : p.transform.forward;
            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f) return;
            for (int i = 0; i < 2; i++)
            {
                if (!_far[i]) continue;
                Vector3 to = _farAt[i] - p.transform.position;
                to.y = 0f;
                if (to.sqrMagnitude < 0.0001f) continue;
                // SignedAngle around world up is positive clockwise seen from above, which matches
                // Dir's clockwise screen angles: a raven to the right points right.
                float ang = Vector3.SignedAngle(look, to, Vector3.up);
                var o = c + Dir(ang) * 137.5f * s;
                float w = 19.800001f * s, h = 14.3f * s;
                Matrix4x4 prev = GUI.matrix;
                // The rotation is applied to the GUI matrix and the previous matrix is restored
                // after drawing.
                GUIUtility.RotateAroundPivot(ang, o);
                var col = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.6f);
                GUI.DrawTexture(new Rect(o.x - w * 0.5f - 2 * s, o.y - h * 0.5f - 2 * s, w + 4 * s, h + 4 * s), _pointer);
                GUI.color = i == 1 ? MLine : HLine;
                GUI.DrawTexture(new Rect(o.x - w * 0.5f, o.y - h * 0.5f, w, h), _pointer);
                GUI.color = col;
                GUI.matrix = prev;
            }
        }

        /// <summary>
        /// A power ring: its sector in the raven's deep colour at low alpha, then the bowl filled
        /// to his current power.
        /// </summary>
        private static void PowerRing(Piece pc, Vector2 c, float s)
        {
            var sh = PieceShape(pc, s);
            var box = Place(sh, c, s);
            GUI.color = A(pc.Munin ? MDeep : HDeep, 0.35f);
            GUI.DrawTexture(box, sh.Fill);
            Bowl(pc, box, sh, 1f);
            GUI.color = Color.white;
        }

        // Satiety 0..100 to an angle on the satiety ring.
        private static float SatAngle(int mode, bool munin, float v)
        {
            // Maps satiety 0..100 to an angle. One raven: 197° clockwise through 523°, nearly a
            // full turn. Two ravens: Hugin runs down his side from 148° to 2°, Munin mirrored from
            // 212° to 358°. At 40: single 327.4°, Hugin 89.6°, Munin 270.4°.
            if (mode != 0) return 197f + 326f * v / 100f;
            return munin ? 212f + 146f * v / 100f : 148f - 146f * v / 100f;
        }

        private static Shape SatShape(int mode, bool munin, float v0, float v1, float s)
        {
            // Hugin's angle falls as the value rises, so the endpoints are ordered before baking.
            float a0 = SatAngle(mode, munin, v0), a1 = SatAngle(mode, munin, v1);
            return ShapeFor(Mathf.Min(a0, a1), Mathf.Max(a0, a1), SatIn, SatOut, 1.5f, false, s);
        }

        // The satiety ring: four coloured zones, lit up to the current value, and three marks.
        private void SatietyArcs(Vector2 c, float s)
        {
            // A scale change empties both caches, because the shapes they point to were freed by
            // the shape cache.
            if (_satS != s) { Array.Clear(_satAll, 0, _satAll.Length); Array.Clear(_satMark, 0, _satMark.Length); _satS = s; }
            int anim = _mode == 0 ? 0 : 1;
            for (int i = 0; i < 2; i++)
            {
                bool munin = i == 1;
                if (_zone[i] < 0) continue;
                if (_satShown[i] < 0f) _satShown[i] = _sat[i];           // first show: no growing in
                _satShown[i] = Mathf.MoveTowards(_satShown[i], _sat[i], 60f * Time.unscaledDeltaTime);   // 60 per second
                float lit = Mathf.Round(Mathf.Clamp(_satShown[i], 0f, 100f));
                // A small gap, in satiety units, trims each zone's ends so the zones look
                // separated.
                float g = _mode != 0 ? 0.9f : 1.2f;
                for (int z = 0; z < 4; z++)
                {
                    float a0 = SatEdge[z] + g, a1 = SatEdge[z + 1] - g;
                    // Slot k = (layout × 2 + raven) × 4 + zone: single layout, Munin, zone 2 is
                    // slot 14.
                    int k = (anim * 2 + i) * 4 + z;
                    var sh = _satAll[k] ?? (_satAll[k] = SatShape(_mode, munin, a0, a1, s));
                    GUI.color = A(SatInk[z], 0.22f);
                    GUI.DrawTexture(Place(sh, c, s), sh.Fill);
                    if (lit <= a0) continue;                            // the zone hasn't begun yet
                    // Fully passed zones reuse the dim shape, drawn again at full colour. The zone
                    // containing the value is baked separately up to it. At 52 with one raven:
                    // zones 0-15 and 15-40 are fully lit, 40-90 is lit from 40.9 to 52, and 90-100
                    // stays dim.
                    var seg = lit >= a1 ? sh : LitShape(i, z, munin, a0, lit, s);
                    GUI.color = SatInk[z];
                    GUI.DrawTexture(Place(seg, c, s), seg.Fill);
                }
                for (int m = 1; m <= 3; m++)                            // three raised marks over everything
                {
                    // Marks sit at the zone edges 15, 40 and 90. The first is red and reaches 8 ×
                    // GS past the ring; the others reach 3 × GS.
                    int k = (anim * 2 + i) * 3 + m - 1;
                    var sh = _satMark[k];
                    if (sh == null)
                    {
                        float a = SatAngle(_mode, munin, SatEdge[m]);
                        float wd = m == 1 ? 8f : 3f;
                        sh = _satMark[k] = ShapeFor(a - 0.9f, a + 0.9f, 91.3f, SatOut + wd * GS, 0.5f, false, s);
                    }
                    GUI.color = m == 1 ? SatRed : new Color(0.79f, 0.71f, 0.54f, 1f);
                    GUI.DrawTexture(Place(sh, c, s), sh.Fill);
                }
            }
            GUI.color = Color.white;
        }

        // The partly lit zone; rebuilt only when the value moves.
        private Shape LitShape(int k, int zone, bool munin, float v0, float v1, float s)
        {
            // The partly lit segment for raven k, rebuilt only when layout, zone, rounded value or
            // scale change. Because the value is rounded to whole points, it is rebaked at most
            // once per point.
            var key = new Vector4(_mode, zone, v1, s);
            if (_lit[k] != null && _litKey[k] == key && Mathf.Abs(_cacheS - s) < 0.001f) return _lit[k];
            FreeLit(k);
            float a0 = SatAngle(_mode, munin, v0), a1 = SatAngle(_mode, munin, v1);
            _lit[k] = Bake(Mathf.Min(a0, a1), Mathf.Max(a0, a1), SatIn, SatOut, s, 1.5f, false);
            _litKey[k] = key;
            return _lit[k];
        }

        /// <summary>
        /// Destroys that raven's partial-segment texture and clears its key.
        /// </summary>
        private static void FreeLit(int k)
        {
            if (_lit[k] != null && _lit[k].Fill != null) Destroy(_lit[k].Fill);
            _lit[k] = null; _litKey[k] = Vector4.zero;
        }

        // A ring filled clockwise to step / 40.
        private static Texture2D TimeRing(int step)
        {
            // Bakes, or returns from cache, a 128-pixel ring 5 pixels thick, covered clockwise
            // from the top for step/40 of the turn. Steps outside 0..40 are clamped.
            step = Mathf.Clamp(step, 0, 40);
            if (_timeRings[step] != null) return _timeRings[step];
            float frac = step / 40f;
            float r1 = 63f, r0 = r1 - 5f;
            const int N = 128; var px = new Color32[N * N];
            float half = N * 0.5f;
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float dx = x + 0.5f - half, dy = y + 0.5f - half;
                    float e = Mathf.Sqrt(dx * dx + dy * dy);
                    // Texture rows count upward, so Atan2(dx, dy) is 0 at the top and grows
                    // clockwise.
                    float ang = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
                    if (ang < 0) ang += 360f;
                    // Distance inside the ring's nearer edge; adding 0.5 and clamping antialiases
                    // the edges.
                    float aa = Mathf.Min(e - r0, r1 - e);
                    float cover = ang <= frac * 360f ? Mathf.Clamp01(aa + 0.5f) : 0f;
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(cover * 255f));
                }
            var t = NewTex(N, N); t.filterMode = FilterMode.Bilinear; t.SetPixels32(px); t.Apply(false, true);
            _timeRings[step] = t;
            return t;
        }

        // The centre button of the gifts face: back to orders.
        private static void OrdersButton(Vector2 c, float s, bool hot)
        {
            // The gifts face's centre button: a gold rim (bright when hovered) around a dark face,
            // with the circle icon.
            float r = 44f * s;
            float rim = r + 2.2f * s;
            GUI.color = hot ? HoverLine : A(Gold, 0.85f);
            GUI.DrawTexture(new Rect(c.x - rim, c.y - rim, rim * 2f, rim * 2f), _disc);
            GUI.color = hot ? TileHot : new Color(0.07f, 0.05f, 0.03f, 0.96f);
            GUI.DrawTexture(new Rect(c.x - r, c.y - r, r * 2f, r * 2f), _disc);
            GUI.color = Color.white;
            float icon = 37.4f * s;
            GUI.DrawTexture(new Rect(c.x - icon * 0.5f, c.y - icon * 0.5f, icon, icon), Asset("act-circle"));
        }

        /// <summary>
        /// Draws each seated raven's wing plate in his colours. WingShapes holds a single shape per
        /// slot, so the loop for extra shapes draws nothing more.
        /// </summary>
        private void Wings(Vector2 c, float s)
        {
            for (int side = 0; side < 2; side++)
            {
                bool munin = side == 1;
                bool one = _mode != 0;
                if (_mode == 1 && munin || _mode == 2 && !munin) continue;
                var shapes = WingShapes(one, munin, s);
                var box = Place(shapes[0], c, s);
                GUI.color = munin ? new Color(0.16f, 0.07f, 0.05f, 0.88f) : new Color(0.05f, 0.08f, 0.13f, 0.88f);
                GUI.DrawTexture(box, shapes[0].Fill);
                GUI.color = A(munin ? MLine : HLine, 0.55f);
                GUI.DrawTexture(box, shapes[0].Line);
                GUI.color = A(munin ? MLine : HLine, 0.18f);
                for (int i = 1; i < shapes.Count; i++) GUI.DrawTexture(Place(shapes[i], c, s), shapes[i].Fill);
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// The wing shape list for a layout and raven, cached per scale. A scale change drops all
        /// four.
        /// </summary>
        private static List<Shape> WingShapes(bool one, bool munin, float s)
        {
            if (Mathf.Abs(_wingsS - s) > 0.001f || Mathf.Abs(_cacheS - s) > 0.001f)
            {
                for (int i = 0; i < 4; i++) _wings[i] = null;
                _wingsS = s;
            }
            // Slot: 0 Hugin two-raven, 1 Munin two-raven, 2 and 3 single.
            int k = (one ? 2 : 0) + (munin ? 1 : 0);
            if (_wings[k] != null) return _wings[k];
            var list = new List<Shape>();
            // Single: the fan across the top, -82°..82°. Two ravens: Hugin 35°..140°, Munin the
            // mirror.
            float a0 = one ? -FanA : munin ? -Wing1 : Wing0;
            float a1 = one ? FanA : munin ? -Wing0 : Wing1;
            list.Add(ShapeFor(a0, a1, WingIn, WingOut, 15.400001f, true, s));
            _wings[k] = list;
            return list;
        }

        /// <summary>
        /// Draws a gift medallion: a pulsing glow at gold 3, a rim when hovered or running, the
        /// icon (greyed when unusable and not running), cooldown darkening when not running, and
        /// the gold badge.
        /// </summary>
        private static void RoundGift(Piece pc, Vector2 c, float s, bool hot)
        {
            var at = c + Dir(pc.A0) * pc.R0 * s;
            float d = pc.CR * 2f * s;
            // The glow's alpha swings between 0.6 and 1.0.
            if (pc.Gold >= 3)
            {
                float glow = d * 1.95f;
                GUI.color = A(GoldGlow, 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * 2.4f));
                GUI.DrawTexture(new Rect(at.x - glow * 0.5f, at.y - glow * 0.5f, glow, glow), _soft);
            }
            if (hot || pc.Now)
            {
                float rim = 3.3000002f * s;
                float outer = d + rim * 2f;
                GUI.color = hot ? HoverLine : Bright;
                GUI.DrawTexture(new Rect(at.x - outer * 0.5f, at.y - outer * 0.5f, outer, outer), _disc);
            }
            var r = new Rect(at.x - d * 0.5f, at.y - d * 0.5f, d, d);
            GUI.color = pc.Usable || pc.Now ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.8f);
            DrawSprite(r, AbilityIcons.For(pc.Gift.Id, pc.Munin));
            if (!pc.Now && pc.CoolLeft > 0.5f && pc.CoolAll > 0f)
                Overlay(r, _disc, new Color(0f, 0f, 0f, 0.6f), Mathf.Clamp01(pc.CoolLeft / pc.CoolAll));
            if (!pc.Usable && !pc.Now)
            {
                GUI.color = new Color(0f, 0f, 0f, 0.3f);
                GUI.DrawTexture(r, _disc);
            }
            // Badge side: pair gifts at the bottom, Munin's to the lower left, Hugin's to the
            // lower right.
            if (pc.Gold > 0) GoldBadge(at, d, pc.Gift != null && pc.Gift.Pair ? 0 : pc.Munin ? -1 : 1, pc.Gold, s);
            GUI.color = Color.white;
        }

        // The gold level badge on a gift's rim, with its roman numeral.
        private static void GoldBadge(Vector2 at, float d, int side, int level, float s)
        {
            // The badge is at least 16.5 scaled pixels or 40% of the medallion, placed on a
            // diagonal (or straight down) 43% of the diameter out from the centre.
            int size = Mathf.RoundToInt(Mathf.Max(16.5f * s, d * 0.4f));
            // 0.7071 is cos 45°, giving a 45° diagonal.
            var dir = side == 0 ? new Vector2(0f, 1f) : new Vector2(side * 0.7071f, 0.7071f);
            var mid = at + dir * (d * 0.5f * 0.86f);
            var r = new Rect(Mathf.Round(mid.x - size * 0.5f), Mathf.Round(mid.y - size * 0.5f), size, size);
            if (level >= 3)
            {
                float glow = size * 2.4f;
                GUI.color = A(GoldGlow, 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 2.4f + 1.2f));
                GUI.DrawTexture(new Rect(r.center.x - glow * 0.5f, r.center.y - glow * 0.5f, glow, glow), _soft);
            }
            GUI.color = Color.white;
            GUI.DrawTexture(r, BadgeTex(size, Mathf.Max(1.5f, 1.7600001f * s)));
            Text(r.center, 0f, "<b>" + GiftUp.Roman(level) + "</b>", _title, Bright, size * 0.52f, size * 1.6f);
        }

        // The quarter marks on the power rings.
        private void PowerTicks(Vector2 c, float s)
        {
            // Draws three gold ticks on each power ring, at a quarter, half and three quarters of
            // its height. With two ravens a side is skipped when its raven has no chip state; side
            // 0 holds the left (Munin) ticks, so it checks Munin's state.
            var ticks = TickShapes(_mode != 0, s);
            GUI.color = A(Gold, 0.7f);
            for (int side = 0; side < 2; side++)
            {
                // side 0 is the left half, so it checks index 1, Munin's state.
                if (_mode == 0 && _state[1 - side] == null) continue;
                for (int t = 0; t < 3; t++)
                    GUI.DrawTexture(Place(ticks[side * 3 + t], c, s), ticks[side * 3 + t].Fill);
            }
            GUI.color = Color.white;
        }

        private static Shape[] TickShapes(bool one, float s)
        {
            // Reuses the ticks when scale and layout match.
            if (Mathf.Abs(_ticksS - s) < 0.001f && Mathf.Abs(_cacheS - s) < 0.001f && _ticksOne == one) return _ticks;
            _ticksS = s;
            _ticksOne = one;
            // Single rings reach the bottom, so the full vertical span is used. Two-raven rings
            // end near 20° from the top, so the span shrinks to cos 20° ≈ 0.94.
            float span = one ? 1f : Mathf.Cos(20f * Mathf.Deg2Rad);
            for (int side = 0; side < 2; side++)
                for (int t = 1; t <= 3; t++)
                {
                    // A point at angle a sits at height -cos a, so acos(-span × (1 - t/2)) lands
                    // on the quarter heights. Single: 120°, 90°, 60°. Two ravens: about 118°, 90°,
                    // 62°.
                    float ang = Mathf.Acos(-span * (1f - 2f * t / 4f)) * Mathf.Rad2Deg;
                    if (side == 0) ang = -ang;
                    _ticks[side * 3 + t - 1] = ShapeFor(ang - 0.8f, ang + 0.8f, 69.3f, 78.1f, 0f, false, s);
                }
            return _ticks;
        }

        // Under the centre on the gifts face: the hovered gift's name, or "Накази".
        private void CentreLabel(Vector2 c, float s)
        {
            // Under the centre: the hovered gift's name and gold level, with its raven and a note
            // (cooldown, running, or key). Without a hovered gift it shows the orders word, bright
            // when the centre button is hovered.
            var pc = _hover >= 0 && _hover < _pieces.Count && _pieces[_hover].Kind == Kind.Gift ? _pieces[_hover] : null;
            var at = c + new Vector2(0f, 143f * s);
            if (pc == null)
            {
                bool hot = _hover >= 0 && _hover < _pieces.Count && _pieces[_hover].Kind == Kind.ToOrders;
                Text(at, 0f, Lang.T("Накази"), _title, hot ? Bright : A(Gold, 0.9f), 18.7f * s, 220f * s);
                return;
            }
            // Both lines are built once per Build cycle, which resets MidName.
            if (pc.MidName == null)
            {
                pc.MidName = pc.Title + (pc.Gold > 0 ? " <color=#FFC23A>" + GiftUp.Roman(pc.Gold) + "</color>" : "");
                string note = pc.CoolText ?? (pc.Now ? Lang.T("● зараз") : pc.KeyLabel != null && pc.KeyLabel != "—" ? "[" + pc.KeyLabel + "]" : null);
                pc.MidSub = "<color=#" + ColorUtility.ToHtmlStringRGB(pc.Munin ? MLine : HLine) + ">" + Plugin.RavenName(pc.Munin) + "</color>"
                    + (note != null ? "  " + note : "");
            }
            Text(at, 0f, pc.MidName, _title, pc.Usable || pc.Now ? Ink : Dim, 18.7f * s, 209f * s);
            Text(at + new Vector2(0f, 20.9f * s), 0f, pc.MidSub, _small, A(Gold, 0.85f), 12.1f * s, 209f * s);
        }

        // The power ring filled from the bottom by the raven's current power, with a bright level line.
        private static void Bowl(Piece pc, Rect r, Shape sh, float alpha)
        {
            // Fills the power sector from the bottom to Strength and draws a 2.5-pixel level line
            // in the raven's colour. The fill is brighter on the gifts face. Nothing is drawn at
            // zero power.
            float strength = pc.Strength;
            if (strength <= 0f) return;
            var col = pc.Munin ? new Color(0.55f, 0.12f, 0.10f, 0.50f) : new Color(0.16f, 0.36f, 0.58f, 0.50f);
            if (_g) col = pc.Munin ? new Color(0.78f, 0.25f, 0.18f, 0.95f) : new Color(0.3f, 0.58f, 0.86f, 0.95f);
            Overlay(r, sh.Fill, A(col, alpha), strength, true);
            // The level's screen height: at 0.25 it is a quarter of the box height up from the
            // bottom.
            float y = r.yMax - r.height * strength;
            GUI.BeginGroup(new Rect(r.x, y - 1f, r.width, 2.5f));
            GUI.color = A(pc.Munin ? MLine : HLine, 0.9f * alpha);
            GUI.DrawTexture(new Rect(0f, -(y - 1f - r.y), r.width, r.height), sh.Fill);
            GUI.EndGroup();
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws only frac of a texture, from the top or from the bottom. A GUI group clips the
        /// drawing; the full texture is drawn inside it offset by the group's position, so the kept
        /// part stays in place.
        /// </summary>
        private static void Overlay(Rect r, Texture2D tex, Color col, float frac, bool fromBottom = false)
        {
            // Draws the top (or bottom) fraction of the texture, clipped by a GUI group.
            float h = r.height * frac;
            float y = fromBottom ? r.yMax - h : r.y;
            GUI.BeginGroup(new Rect(r.x, y, r.width, h));
            GUI.color = col;
            GUI.DrawTexture(new Rect(0f, r.y - y, r.width, r.height), tex);
            GUI.EndGroup();
            GUI.color = Color.white;
        }

        // --- geometry ------------------------------------------------------

        private static Rect Place(Shape sh, Vector2 c, float s)
            => new Rect(c.x + sh.Box.x * s, c.y + sh.Box.y * s, sh.Box.width * s, sh.Box.height * s);

        // The info bar above the ring: what the thing under the cursor does.
        private static void InfoBar(Vector2 c, float s, string title, string desc)
        {
            // The info bar is 660 scaled pixels wide, centred. Its bottom edge sits 382.8 scaled
            // pixels above the centre, moved down if needed to stay 4 pixels from the top.
            float s0 = s;
            s *= GS;
            float w = 600f * s;
            float h = BarPlate.Set(title, desc, w, s);
            BarPlate.Place(c.x - w / 2, Mathf.Max(4f, c.y - 382.80002f * s0 - h));
        }

        private static void Tip(Vector2 at, float s, string text)
        {
            // The tip is 170 scaled pixels wide, kept on screen horizontally and above the bottom
            // edge.
            float h = HintPlate.Set(null, text, 170f * s, s);
            HintPlate.Place(Mathf.Clamp(at.x, 4f, Screen.width - 174f * s),
                Mathf.Min(at.y, Screen.height - h - 4f));
        }

        // «1:02»
        private static string Clock(float sec)
        {
            // Rounds up to whole seconds: 62.3 s gives 63 and prints "1:03".
            int s = Mathf.CeilToInt(sec), m = s / 60;
            return m + ":" + (s % 60).ToString("00");
        }

        // --- the food popup ------------------------------------------------

        private static Rect PopupRect(Vector2 c, float s)
        {
            // The food popup, 252 × 196 pixels at scale 1, sits just under the centre disc and is
            // lifted to stay 4 pixels above the screen bottom.
            float w = 224f * s + 28f * s;
            float h = 30f * s + 116f * s + 50f * s;
            float y = Mathf.Min(c.y + 125.4f * s + 8f * s, Screen.height - h - 4f);   // under the centre, whatever the window
            return new Rect(c.x - w * 0.5f, y, w, h);
        }

        // The foods this raven eats: the ones in the bag first, then the rest.
        private void FoodsNow(Player p)
        {
            // Fills the parallel food lists for the raven whose popup is open: foods in the bag
            // first, then the rest, each in Trust.EdibleFoods' order. If the raven left the
            // shoulder, the popup closes. The header shows his satiety zone and value.
            bool munin = _feedFor == 1;
            var item = RavenSeat.On(p, munin);
            _foods.Clear(); _have.Clear(); _favKnown.Clear(); _foodLine.Clear(); _haveText.Clear();
            if (item == null) { _feedFor = -1; return; }
            _feedHead = "<color=" + Satiety.ZoneHexOf(item) + ">" + Satiety.ZoneWord(item) + "</color> · " + Mathf.RoundToInt(Satiety.Value(item));
            var foods = Trust.EdibleFoods(munin, item);
            for (int pass = 0; pass < 2; pass++)          // in the bag first, then the rest
                foreach (var f in foods)
                {
                    int have = Trust.Have(p, f.Prefab);
                    // The first pass keeps foods the player has; the second keeps those with none.
                    if ((have > 0) != (pass == 0)) continue;
                    bool fav = Satiety.IsFav(item, f.Prefab);
                    bool known = Satiety.KnownFav(item, f.Prefab);
                    _foods.Add(f); _have.Add(have);
                    _favKnown.Add(known);
                    _haveText.Add("×" + have);
                    _foodLine.Add(Lang.F("<b>{0}{1}</b>\n<color=#BFB59A>+{2} ситості · +{3} довіри{4}</color>", f.Name, known ? " ★" : "", Mathf.RoundToInt(Satiety.FillOf(f, fav, item)),
                        Satiety.Num(Mathf.Round(Satiety.TrustOf(item, f, fav) * 10f) / 10f),
                        have <= 0 ? Lang.T(" · нема в сумці") : ""));
                }
        }

        /// <summary>
        /// Draws the food popup. It shows the raven's name and satiety, a grid of four food tiles
        /// per row, two rows visible and scrollable, a scroll bar when needed, and the hovered
        /// food's line. Hovering sets _feedHover for Clicks.
        /// </summary>
        private void FeedPopup(Rect r, float s, Vector2 mouse)
        {
            bool munin = _feedFor == 1;
            if (_feedHead == null) return;
            float p = 10f * s;
            RoundFill(new Rect(r.x + 2 * s, r.y + 4 * s, r.width, r.height), p, new Color(0f, 0f, 0f, 0.45f));
            RoundFill(r, p, RavenBook.TipFill);
            RoundLine(r, p, A(munin ? MLine : HLine, 0.9f), Mathf.Max(1f, 1.5f * s));
            RoundLine(new Rect(r.x + 4 * s, r.y + 4 * s, r.width - 8 * s, r.height - 8 * s), p - 3 * s,
                       A(Gold, 0.22f), Mathf.Max(1f, s));
            float p2 = 14f * s;
            GUI.color = A(Gold, 0.3f);
            GUI.DrawTexture(new Rect(r.x + p2, r.y + 27 * s, r.width - p2 * 2, Mathf.Max(1f, s)), Texture2D.whiteTexture);   // divider
            GUI.color = Color.white;
            _title.alignment = TextAnchor.MiddleLeft;
            Label(new Rect(r.x + p2, r.y + 4 * s, r.width, 24 * s), Plugin.RavenName(munin), _title, munin ? MLine : HLine, 15 * s);
            _title.alignment = TextAnchor.MiddleCenter;
            _small.alignment = TextAnchor.MiddleRight;
            Label(new Rect(r.x, r.y + 4 * s, r.width - p2, 24 * s), _feedHead, _small, Dim, 12 * s);
            _small.alignment = TextAnchor.MiddleCenter;

            float cell = 52f * s, pad = 4 * s;
            // The field is 230 pixels wide at scale 1 (four 56-pixel cells) and 118 tall (two rows
            // plus 6).
            var fieldR = new Rect(r.x + p2, r.y + 30f * s, r.width - p2 * 2, 2 * (cell + pad) + 6 * s);
            int rows = Mathf.CeilToInt(_foods.Count / 4f);
            float total = rows * (cell + pad);
            // Ten foods make 3 rows, 168 pixels tall; the scroll range is 168 - 118 + 6 = 56.
            float maxScroll = Mathf.Max(0f, total - fieldR.height + 6 * s);
            _feedScroll = Mathf.Clamp(_feedScroll, 0f, maxScroll);
            _feedHover = -1;
            GUI.BeginGroup(fieldR);
            for (int i = 0; i < _foods.Count; i++)
            {
                var f = _foods[i];
                // Cell positions are relative to the group, shifted up by the scroll.
                var cr = new Rect((i % 4) * (cell + pad), (i / 4) * (cell + pad) - _feedScroll, cell, cell);
                if (cr.yMax < 0 || cr.y > fieldR.height) continue;                  // scrolled out of the field
                bool has = _have[i] > 0;
                // The cursor must be inside the field too, so tiles clipped by scrolling can't be
                // hovered outside it. Tiles are tested in screen space, because the mouse position
                // is not in group coordinates.
                bool mouseOn = fieldR.Contains(mouse)
                    && new Rect(fieldR.x + cr.x, fieldR.y + cr.y, cr.width, cr.height).Contains(mouse);
                if (mouseOn) _feedHover = i;
                RoundFill(cr, 6 * s, mouseOn ? new Color(0.22f, 0.18f, 0.12f, 1f) : new Color(0.13f, 0.11f, 0.08f, 1f));
                RoundLine(cr, 6 * s, _favKnown[i] ? Bright : mouseOn ? HoverLine : new Color(0.35f, 0.30f, 0.22f), Mathf.Max(1f, s));
                GUI.color = has ? Color.white : new Color(0.5f, 0.5f, 0.5f, 0.55f);
                DrawSprite(new Rect(cr.x + 7 * s, cr.y + 5 * s, cell - 14 * s, cell - 14 * s), Icon(f.Prefab));
                GUI.color = Color.white;
                if (_favKnown[i])              // known favourite: a star on the tile
                    Label(new Rect(cr.x + 2 * s, cr.y + 1 * s, 14 * s, 14 * s), "★", _small, Bright, 11 * s);
                _small.alignment = TextAnchor.LowerRight;
                Label(new Rect(cr.x, cr.y, cr.width - 3 * s, cr.height - 1 * s), _haveText[i], _small, has ? Ink : Dim, 10 * s);
                _small.alignment = TextAnchor.MiddleCenter;
            }
            GUI.EndGroup();
            if (maxScroll > 0)
            {
                // The bar is as tall as the visible share: 118 × 118 / 174 ≈ 80 pixels in the
                // ten-food case, moving with the scroll fraction.
                float barH = fieldR.height * fieldR.height / (total + 6 * s);
                var bar = new Rect(fieldR.xMax + 4 * s, fieldR.y + (fieldR.height - barH) * (_feedScroll / maxScroll), 3 * s, barH);
                RoundFill(bar, bar.width * 0.5f, A(Gold, 0.6f));
            }
            string hintText = _feedHover >= 0 ? _foodLine[_feedHover]
                : _foods.Count == 0 ? Lang.T("Зараз він нічого не їсть.")
                : Lang.T("<color=#BFB59A>Наведи на їжу.</color>");
            _info.alignment = TextAnchor.MiddleLeft;
            Label(new Rect(r.x + p2, r.yMax - 46f * s, r.width - p2 * 2, 42f * s), hintText, _info, Ink, 12 * s);
            GUI.color = RavenBook.TipFill;
            // The notch sits under the popup's bottom edge in the same fill colour.
            GUI.DrawTexture(new Rect(r.center.x - 7 * s, r.yMax - 1, 14 * s, 7 * s), _notch);
            GUI.color = Color.white;
        }

        // Click a food: feed it and refresh the readout at once.
        private void FeedClick(int i)
        {
            // Feeds the chosen food to the popup's raven. An out-of-range index, or a food not in
            // the bag, does nothing. Any reason from Trust.Feed is shown as a centre message.
            var p = Player.m_localPlayer;
            if (p == null || i < 0 || i >= _foods.Count) return;
            var f = _foods[i];
            if (Trust.Have(p, f.Prefab) <= 0) return;
            string why = Trust.Feed(p, _feedFor == 1, f);
            if (!string.IsNullOrEmpty(why)) RavenMsg.Center(p, why, 1);
            // An immediate rebuild, so counts and satiety update on this click rather than up to
            // 0.25 s later.
            _built = -1f;
            Build(p);
        }

        // The item's icon from the game database.
        private static Sprite Icon(string prefab)
        {
            // Looks the icon up in the game's item database and caches it, a missing one included,
            // so each prefab is looked up once.
            if (Icons.TryGetValue(prefab, out var cached)) return cached;
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            var sp = drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0
                ? drop.m_itemData.m_shared.m_icons[0] : null;
            Icons[prefab] = sp;
            return sp;
        }

        // --- drawing helpers -------------------------------------------------

        private static void DrawSprite(Rect r, Sprite sp)
        {
            // Draws a sprite that may sit inside an atlas. Its pixel rectangle becomes 0..1
            // texture coordinates. A missing sprite or texture draws nothing.
            if (sp == null || sp.texture == null) return;
            var tr = sp.textureRect;
            var uv = new Rect(tr.x / sp.texture.width, tr.y / sp.texture.height, tr.width / sp.texture.width, tr.height / sp.texture.height);
            GUI.DrawTextureWithTexCoords(r, sp.texture, uv);
        }

        /// <summary>
        /// Screen direction for an angle: 0° is (0, -1), up, since GUI y grows downward; 90° is (1,
        /// 0), right; 180° is down.
        /// </summary>
        private static Vector2 Dir(float deg)
        {
            float a = deg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(a), -Mathf.Cos(a));
        }

        private static void Text(Vector2 at, float angle, string text, GUIStyle st, Color col, float size, float width)
        {
            // Draws text centred on a point, optionally rotated about it, in a box 3.2 font sizes
            // tall and width wide. The GUI matrix is restored afterwards.
            Matrix4x4 prev = GUI.matrix;
            if (Mathf.Abs(angle) > 0.5f) GUIUtility.RotateAroundPivot(angle, at);
            Label(new Rect(at.x - width * 0.5f, at.y - size * 1.6f, width, size * 3.2f), text, st, col, size);
            GUI.matrix = prev;
        }

        /// <summary>
        /// Sets font size (never below 8) and colour on the given style before drawing. The style
        /// is shared, so these settings persist into the next use.
        /// </summary>
        private static void Label(Rect r, string text, GUIStyle st, Color col, float size)
        {
            st.fontSize = Mathf.Max(8, Mathf.RoundToInt(size));
            st.normal.textColor = col;
            GUI.Label(r, text, st);
        }

        /// <summary>
        /// GUI.skin can only be read inside OnGUI, so the styles are created there on the first
        /// pass and kept.
        /// </summary>
        private static void Styles()
        {
            if (_title != null) return;
            _title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true, richText = true, clipping = TextClipping.Overflow };
            _small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false, richText = true, clipping = TextClipping.Overflow };
            _info = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = true, richText = true };
        }

        // --- hit testing -----------------------------------------------------

        // -1 beyond the ring, -2 inside it but on no button, else the piece index.
        private int HitTest(Vector2 d, float s)
        {
            // Distance from the centre in unscaled pixels, compared against the current rim.
            float r = d.magnitude / s;
            if (r > RimNow) return -1;                            // beyond the ring
            // The inverse of Dir: straight up gives 0°, right gives 90°.
            float ang = Mathf.Atan2(d.x, -d.y) * Mathf.Rad2Deg;
            for (int i = 0; i < _pieces.Count; i++)
            {
                var pc = _pieces[i];
                if ((pc.Kind == Kind.Trick || pc.Kind == Kind.Chase) && !_tricksOpen) continue;   // the tricks aren't out
                if (pc.Hidden) continue;
                if (pc.CR > 0f)                                  // a round button
                { if ((d / s - Dir(pc.A0) * pc.R0).magnitude <= pc.CR + 3) return i; continue; }
                // Power rings never take the cursor, so buttons drawn over them still get it.
                if (pc.Kind == Kind.Power) continue;
                if (r < pc.R0 || r > pc.R1) continue;
                float aMid = (pc.A0 + pc.A1) * 0.5f;
                float half = (pc.A1 - pc.A0) * 0.5f;
                // Of the pieces built here, only the gifts-face centre button reaches this sector
                // test. Its -180°..180° span makes the angle test always pass, leaving the 0..44
                // radius to decide.
                if (Mathf.Abs(Mathf.DeltaAngle(aMid, ang)) <= half) return i;
            }
            return -2;
        }

        // --- pictures --------------------------------------------------------

        private static string FrameName(bool runes, string colour)
        {
            // Frame asset names are cached per colour, so they aren't concatenated every frame.
            var names = runes ? FrameRing : FramePlain;
            if (!names.TryGetValue(colour, out var name))
                names[colour] = name = (runes ? "f-ring-" : "f-plain-") + colour;
            return name;
        }

        /// <summary>
        /// Lets other classes fetch a menu picture through the same cache.
        /// </summary>
        internal static Texture2D Pic(string name) => Asset(name);

        // A PNG embedded in the assembly, loaded once.
        private static Texture2D Asset(string name)
        {
            // A name seen before returns from the cache. A failed load was cached as null and
            // comes back as Unity's black texture.
            if (Assets.TryGetValue(name, out var t)) return t ?? Texture2D.blackTexture;
            try
            {
                // Resource name: RavenWatch.menu.<name>.png in this assembly.
                using (var stream = typeof(OrdersMenu).Assembly.GetManifestResourceStream(
                    "RavenWatch.menu." + name + ".png"))
                    if (stream != null && LoadImage != null)
                    {
                        var bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        t = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                        {
                            hideFlags = HideFlags.HideAndDontSave,
                            wrapMode = TextureWrapMode.Clamp,
                            filterMode = FilterMode.Trilinear,
                        };
                        // If LoadImage reports failure, the texture is destroyed. On success,
                        // Apply builds the mipmaps and makes the texture no longer readable.
                        if (!(bool)LoadImage.Invoke(null, new object[] { t, bytes }))
                        {
                            Destroy(t);
                            t = null;
                        }
                        else t.Apply(true, true);
                    }
            }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Log("Orders menu picture " + name + ": " + ex.Message); t = null; }
            // Success or failure, the result is cached, so each name is loaded once.
            Assets[name] = t;
            return t ?? Texture2D.blackTexture;
        }

        /// <summary>
        /// A rounded rectangle filled in one colour, through the GUI.DrawTexture overload that
        /// takes a border width (0 here) and a corner radius.
        /// </summary>
        private static void RoundFill(Rect r, float radius, Color col)
        {
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, col, 0f, Mathf.Max(0f, radius));
        }

        // The same rounded rectangle as an outline.
        private static void RoundLine(Rect r, float radius, Color col, float width)
        {
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, col, width, Mathf.Max(0f, radius));
        }

        // --- shapes, baked once per scale ---------------------------------------

        private static Shape ShapeFor(float a0, float a1, float r0, float r1, float round, bool outlined, float s)
        {
            // Returns a baked ring sector, keyed by its geometry rounded to three decimals. A new
            // scale flushes every cached shape and shared texture first.
            if (Mathf.Abs(_cacheS - s) > 0.001f) { FreeShapes(); _cacheS = s; }
            var inv = CultureInfo.InvariantCulture;
            // The invariant culture keeps the key's decimal separator fixed whatever the system
            // locale.
            var key = a0.ToString("0.###", inv) + "|" + a1.ToString("0.###", inv) + "|" + r0.ToString("0.###", inv) + "|"
                + r1.ToString("0.###", inv) + "|" + round + (outlined ? "|o" : "");
            if (!Cache.TryGetValue(key, out var sh))
            {
                sh = Bake(a0, a1, r0, r1, s, round, outlined);
                Cache[key] = sh;
            }
            return sh;
        }

        /// <summary>
        /// Power rings get small corner rounding (2); other sectors get 10.
        /// </summary>
        private static float Corner(Kind k) => k == Kind.Power ? 2f : 10f;

        /// <summary>
        /// Reuses the piece's own shape reference until the scale changes; the underlying texture
        /// comes from the shared cache.
        /// </summary>
        private static Shape PieceShape(Piece pc, float s)
        {
            if (pc.Shape == null || Mathf.Abs(pc.ShapeS - s) > 0.001f || Mathf.Abs(_cacheS - s) > 0.001f)
            {
                pc.Shape = ShapeFor(pc.A0, pc.A1, pc.R0, pc.R1, Corner(pc.Kind), true, s);
                pc.ShapeS = s;
            }
            return pc.Shape;
        }

        // The small shared textures: disc, notch, pointer and soft glow.
        private static void Plain(float s)
        {
            // Flushes on a scale change, then recreates whichever shared textures are missing. The
            // disc is sized to the centre plate at this scale; the others have fixed pixel sizes.
            if (Mathf.Abs(_cacheS - s) > 0.001f) { FreeShapes(); _cacheS = s; }
            if (_disc == null) _disc = Disc(Mathf.CeilToInt(250.8f * s));
            if (_notch == null) _notch = Notch(16, 8);
            if (_pointer == null) _pointer = Pointer(36, 26);
            if (_soft == null) _soft = SoftDisc(128);
        }

        /// <summary>
        /// Destroys every baked texture: cached sectors, shared textures, badges and the partial
        /// satiety segments. It then resets the scale markers of the satiety, tick and wing caches
        /// so they rebuild too.
        /// </summary>
        private static void FreeShapes()
        {
            foreach (var sh in Cache.Values)
                foreach (var t in new[] { sh.Fill, sh.Line })
                    if (t != null) Destroy(t);
            Cache.Clear();
            foreach (var t in new[] { _disc, _notch, _soft, _pointer })
                if (t != null) Destroy(t);
            _pointer = _soft = _notch = _disc = null;
            foreach (var t in Badges.Values) if (t != null) Destroy(t);
            Badges.Clear();
            FreeLit(0); FreeLit(1);
            // -1 never equals a real scale, so each of these caches rebuilds on its next use.
            _satS = _ticksS = _wingsS = -1f;
        }

        // The level badge: a gold rim around a brown face.
        private static Texture2D BadgeTex(int size, float rim)
        {
            // Bakes a round badge of the given pixel size, cached per size. It has a gold rim
            // about rim pixels wide and a brown face, both antialiased.
            if (Badges.TryGetValue(size, out var t) && t != null) return t;
            t = NewTex(size, size); t.filterMode = FilterMode.Bilinear;
            var px = new Color32[size * size];
            float mid = size * 0.5f;
            var brown = new Color(0.13f, 0.09f, 0.05f, 0.97f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - mid, dy = y + 0.5f - mid;
                    float e = Mathf.Sqrt(dx * dx + dy * dy);
                    float cover = Mathf.Clamp01(mid - e);
                    float ring = Mathf.Clamp01(mid - rim - e);       // 0 gold rim → 1 brown face
                    var col = Color.Lerp(Gold, brown, ring);
                    col.a = cover * Mathf.Lerp(1f, brown.a, ring);
                    px[y * size + x] = col;
                }
            t.SetPixels32(px); t.Apply(false, true);
            Badges[size] = t;
            return t;
        }

        /// <summary>
        /// UI scale: screen height over 1080, clamped to 0.6..2, then snapped to steps of 1/20. At
        /// 1440 pixels, 1.333 × 20 = 26.67 rounds to 27, giving 1.35.
        /// </summary>
        internal static float ScaleNow =>
            Mathf.Round(Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f) * PowerA0) / PowerA0;

        // Bakes the shapes and loads the pictures ahead of the first opening, a few per frame.
        internal static void Warm()
        {
            // Creates the instance disabled when it doesn't exist yet, and starts the warm-up
            // unless one is already running.
            if (_inst == null)
            {
                var go = new GameObject("RavenWatch_OrdersMenu");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<OrdersMenu>();
                _inst.enabled = false;
            }
            // _warming prevents two warm-up coroutines at once.
            if (!_inst._warming) _inst.StartCoroutine(_inst.WarmUp());
        }

        /// <summary>
        /// Bakes the likely shapes and loads the pictures over many frames, so the first opening
        /// doesn't stall. It covers shared textures; the sector pieces of both faces in all three
        /// seating modes; wings, ticks, satiety zones and tricks bands; runes; icons and frames;
        /// and the full time ring.
        /// </summary>
        private IEnumerator WarmUp()
        {
            _warming = true;
            try
            {
                yield return null;
                float s = ScaleNow;
                Plain(s);
                yield return null;
                var pieces = new List<Piece>();
                int n = 0;
                var gh = new List<RavenAbility>();
                var gm = new List<RavenAbility>();
                GiftsOf(Player.m_localPlayer, false, gh);
                GiftsOf(Player.m_localPlayer, true, gm);
                // Passes 0..2 build the orders face and 3..5 the gifts face, each for modes 0, 1
                // and 2.
                for (int pass = 0; pass <= 5; pass++)
                {
                    int mode = pass % 3;
                    if (pass < 3) Pieces(mode, pieces);
                    else GiftPieces(mode, gh, gm, pieces);
                    foreach (var pc in pieces)
                    {
                        // Round buttons and the centre button bake no sector, so they are skipped.
                        if (pc.Kind == Kind.ToOrders || pc.CR > 0f) continue;
                        int before = Cache.Count;
                        ShapeFor(pc.A0, pc.A1, pc.R0, pc.R1, Corner(pc.Kind), true, s);
                        // Yields after every third new shape, counting only shapes that were
                        // actually baked rather than found in the cache.
                        if (Cache.Count != before && ++n % 3 == 0) yield return null;
                    }
                }
                foreach (bool one in new[] { false, true })
                {
                    for (int side = 0; side < (one ? 1 : 2); side++)
                    {
                        WingShapes(one, side == 1, s);
                        yield return null;
                    }
                    TickShapes(one, s);
                }
                foreach (int mode in new[] { 0, 1 })
                {
                    foreach (bool munin in new[] { false, true })
                        for (int z = 0; z < 4; z++)
                            SatShape(mode, munin, SatEdge[z] + 1f, SatEdge[z + 1] - 1f, s);
                    yield return null;
                }
                ShapeFor(150f, 210f, OneBand0, TwoBand0, 15.400001f, true, s);
                ShapeFor(-TwoBandA1, -TwoBandA0, TwoBand0, TwoBand1, 15.400001f, true, s);
                ShapeFor(TwoBandA0, TwoBandA1, TwoBand0, TwoBand1, 15.400001f, true, s);
                yield return null;
                foreach (int order in Orders.Tricks) Rune(order);
                yield return null;
                foreach (var icon in new[] { "scout", "near", "circle", "perch", "here", "bag", "meat", "berries", "recall", "chase", "down", "up" })
                    Asset("o-" + icon);
                foreach (var frame in new[] { "ring", "plain" })
                    foreach (var colour in new[] { "red", "blue", "green", "grey", "dark" })
                        Asset("f-" + frame + "-" + colour);
                Asset("act-circle");
                yield return null;
                TimeRing(40);
            }
            finally
            {
                // Cleared even if the coroutine ends early, so a later Warm can start again.
                _warming = false;
            }
        }

        /// <summary>
        /// A clamp-wrapped RGBA texture without mipmaps, at least 1 × 1, hidden and never saved
        /// with the scene.
        /// </summary>
        private static Texture2D NewTex(int w, int h)
        {
            var t = new Texture2D(Mathf.Max(1, w), Mathf.Max(1, h), TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        // A ring sector between two angles and two radii, antialiased, with rounded corners and an
        // optional outline texture.
        private static Shape Bake(float a0, float a1, float r0, float r1, float s, float round, bool outlined)
        {
            const float pad = 3f;                       // covers the round corners' reach past the straight edges
            // Bakes a ring sector from a0 to a1 between radii r0 and r1 into a fill texture and,
            // if asked, an outline texture. The box is found by sampling the arc edges and is
            // stored unscaled; the textures are pixel-sized for scale s. Coverage comes from the
            // signed distance to the nearest edge, with corners rounded by radius round.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            // The arcs are sampled at up to 25 angles (steps of at least 0.5°) on both radii to
            // bound the sector.
            for (float deg = a0; deg <= a1 + 0.01f; deg += Mathf.Max(0.5f, (a1 - a0) / 24))
                foreach (float rr in new[] { r0, r1 })
                {
                    var v = Dir(deg) * rr;
                    minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x);
                    minY = Mathf.Min(minY, v.y); maxY = Mathf.Max(maxY, v.y);
                }
            minX -= pad; minY -= pad; maxX += pad; maxY += pad;
            var sh = new Shape { Box = new Rect(minX, minY, maxX - minX, maxY - minY) };
            // A 100-pixel-wide box at scale 1.35 gives a 135-pixel texture.
            int w = Mathf.CeilToInt(sh.Box.width * s), h = Mathf.CeilToInt(sh.Box.height * s);
            var px = new Color32[w * h];
            var line = outlined ? new Color32[w * h] : null;
            float mid = (a0 + a1) * 0.5f, half = (a1 - a0) * 0.5f;
            // haze pulls every edge in by one scaled pixel.
            float rmax = round * s, rin0 = r0 * s, rout1 = r1 * s, haze = 2f * s * 0.5f;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // pixel centres (+.5) in y-down ring coordinates
                    float px0 = minX * s + x + 0.5f, py0 = minY * s + (h - 1 - y) + 0.5f;
                    // Radius and angle of this pixel, in the same clockwise-from-up convention as
                    // Dir.
                    float rr = Mathf.Sqrt(px0 * px0 + py0 * py0);
                    float ang = Mathf.Atan2(px0, -py0) * Mathf.Rad2Deg;
                    // Signed distance inside the radial edges.
                    float hr = Mathf.Min(rr - rin0, rout1 - rr) - haze;
                    // Signed distance inside the angular edges. Converting the angle gap to arc
                    // length at this radius lets it be compared in pixels with the radial
                    // distance.
                    float ha = (half - Mathf.Abs(Mathf.DeltaAngle(mid, ang))) * Mathf.Deg2Rad * rr - haze;
                    float m;
                    // Near a corner, within rmax of both edges, the distance is measured to a
                    // circle of radius rmax, which rounds the corner.
                    if (hr < rmax && ha < rmax && rmax > 0f)
                    {
                        float dx = rmax - hr, dy2 = rmax - ha;
                        m = rmax - Mathf.Sqrt(dx * dx + dy2 * dy2);
                    }
                    else m = Mathf.Min(hr, ha);
                    int i = y * w + x;
                    // Distance plus 0.5, clamped to 0..1, gives a one-pixel antialiased edge.
                    float cov = Mathf.Clamp01(m + 0.5f);
                    px[i] = new Color32(255, 255, 255, (byte)(cov * 255));
                    if (outlined)
                    {
                        // The outline keeps pixels within about 1.3 scaled pixels of the edge,
                        // inside the fill.
                        float lm = cov * Mathf.Clamp01(1.3f * s - m + 0.5f);
                        line[i] = new Color32(255, 255, 255, (byte)(lm * 255));
                    }
                }
            // Apply makes the textures no longer readable once uploaded.
            sh.Fill = NewTex(w, h); sh.Fill.SetPixels32(px); sh.Fill.Apply(false, true);
            if (outlined) { sh.Line = NewTex(w, h); sh.Line.SetPixels32(line); sh.Line.Apply(false, true); }
            return sh;
        }

        /// <summary>
        /// An antialiased white disc filling the texture, its edge one pixel in from the sides.
        /// </summary>
        private static Texture2D Disc(int size)
        {
            var t = NewTex(size, size); var px = new Color32[size * size];
            float mid = size * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - mid, dy = y + 0.5f - mid;
                    float m = mid - 1f - Mathf.Sqrt(dx * dx + dy * dy);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(m + 0.5f) * 255));
                }
            t.SetPixels32(px); t.Apply(false, true);
            return t;
        }

        private static Texture2D SoftDisc(int size)                      // full in the centre, fading to 0 at the edge
        {
            var t = NewTex(size, size); var px = new Color32[size * size];
            float mid = size * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - mid, dy = y + 0.5f - mid;
                    // Linear falloff from the centre, squared when stored for a softer fade.
                    float f = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) / mid);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(f * f * 255));
                }
            t.SetPixels32(px); t.Apply(false, true);
            return t;
        }

        // The pointer: an arrowhead pointing up, rotated to the raven's bearing when drawn.
        private static Texture2D Pointer(int w, int h)
        {
            // An arrowhead: its half-width grows from nothing at the top row to half the width at
            // the bottom. The bottom is cut by a V that rises to 55% of the height at the middle
            // and falls to the corners at the edges.
            var t = NewTex(w, h); var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float py = h - 1 - y + 0.5f, dx = Mathf.Abs(x + 0.5f - w * 0.5f);
                    float half = w * 0.5f * (py / h);
                    // slant is h at the outer edges and 0.55h at the centre; pixels below it are
                    // cut away.
                    float slant = h - (w * 0.5f - dx) * (h * 0.45f) / (w * 0.5f);
                    float c = Mathf.Clamp01(half - dx + 0.5f) * Mathf.Clamp01(slant - py + 0.5f);
                    px[y * w + x] = new Color32(255, 255, 255, (byte)(c * 255));
                }
            t.SetPixels32(px); t.Apply(false, true);
            return t;
        }

        // The popup's notch: a small triangle pointing down.
        private static Texture2D Notch(int w, int h)
        {
            // A small antialiased triangle, widest at the top and narrowing to a point at the
            // bottom.
            var t = NewTex(w, h); var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float py = h - 1 - y + 0.5f;
                    float slant = w * 0.5f * (1f - py / h);      // half-width at this height
                    float m = Mathf.Clamp01(slant - Mathf.Abs(x + 0.5f - w * 0.5f) + 0.5f);
                    px[y * w + x] = new Color32(255, 255, 255, (byte)(m * 255));
                }
            t.SetPixels32(px); t.Apply(false, true);
            return t;
        }

        // --- the tricks' runes ---------------------------------------------------
        // Each trick's rune as polylines in a unit square (x right, y up).
        private static readonly Dictionary<int, float[][]> RuneLines = new Dictionary<int, float[][]>
        {
            { 4, new[] { new[] { .32f, .1f, .32f, .9f }, new[] { .32f, .1f, .7f, .3f, .32f, .5f, .7f, .7f, .32f, .9f } } },
            { 5, new[] { new[] { .5f, .08f, .76f, .36f, .5f, .62f, .24f, .36f, .5f, .08f }, new[] { .36f, .48f, .74f, .92f }, new[] { .64f, .48f, .26f, .92f } } },
            { 6, new[] { new[] { .5f, .1f, .5f, .9f }, new[] { .22f, .6f, .5f, .9f, .78f, .6f } } },
            { 7, new[] { new[] { .2f, .15f, .2f, .85f }, new[] { .8f, .15f, .8f, .85f }, new[] { .2f, .15f, .8f, .85f }, new[] { .8f, .15f, .2f, .85f } } },
            { 8, new[] { new[] { .5f, .1f, .5f, .9f }, new[] { .22f, .4f, .5f, .1f, .78f, .4f } } },
            { 9, new[] { new[] { .36f, .1f, .36f, .9f }, new[] { .36f, .1f, .72f, .36f } } },
            { 10, new[] { new[] { .3f, .1f, .3f, .9f }, new[] { .3f, .1f, .7f, .3f, .3f, .5f, .7f, .9f } } },
            { 11, new[] { new[] { .32f, .1f, .32f, .9f }, new[] { .32f, .28f, .72f, .5f, .32f, .72f } } },
            { 12, new[] { new[] { .2f, .1f, .2f, .9f }, new[] { .8f, .1f, .8f, .9f }, new[] { .2f, .1f, .5f, .42f, .8f, .1f } } },
            { 13, new[] { new[] { .66f, .1f, .3f, .4f, .7f, .6f, .34f, .9f } } },
        };
        /// <summary>
        /// Rune textures, one per trick order, baked on first use.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> Runes = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Bakes a trick's rune as a 64-pixel texture by stroking each polyline in RuneLines about
        /// 4.2 pixels wide, antialiased. An order without lines bakes an empty texture.
        /// </summary>
        private static Texture2D Rune(int order)
        {
            if (Runes.TryGetValue(order, out var t) && t != null) return t;
            const int N = 64;
            float stroke = 4.2f;
            var px = new Color32[N * N];
            RuneLines.TryGetValue(order, out var lines);
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float u = (x + 0.5f) / N;
                    float v = 1f - (y + 0.5f) / N;
                    // 9 is far beyond the unit square, so a pixel with no nearby line stays
                    // transparent.
                    float dist = 9f;
                    if (lines != null)
                        foreach (var line in lines)
                            for (int k = 0; k + 3 < line.Length; k += 2)
                                dist = Mathf.Min(dist, Seg(u, v, line[k], line[k + 1], line[k + 2], line[k + 3]));
                    // Full coverage within 2.1 pixels of a line, fading over the next pixel.
                    float cover = Mathf.Clamp01((stroke * 0.5f / N - dist) * N + 0.5f);
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(cover * 255f));
                }
            t = NewTex(N, N);
            t.filterMode = FilterMode.Bilinear;
            t.SetPixels32(px);
            t.Apply(false, true);
            Runes[order] = t;
            return t;
        }

        /// <summary>
        /// Distance from point p to the segment a-b: the projection onto the segment is clamped to
        /// its ends.
        /// </summary>
        private static float Seg(float px, float py, float ax, float ay, float bx, float by)
        {
            float vx = bx - ax, vy = by - ay, wx = px - ax, wy = py - ay;
            // The tiny minimum keeps a zero-length segment from dividing by zero; it then measures
            // to point a.
            float f = Mathf.Clamp01((wx * vx + wy * vy) / Mathf.Max(1e-6f, vx * vx + vy * vy));
            float dx = wx - vx * f, dy = wy - vy * f;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        // --- data ------------------------------------------------------------

        private sealed class Piece
        {
            internal Kind Kind;
            internal bool Munin;
            /// <summary>
            /// The meaning depends on the kind: an order number for orders, tricks and the chase
            /// (14), -1 for the perch button, an arm code (0, 2, 4, 20, or 10..14) for arm buttons,
            /// and 0 for the rest.
            /// </summary>
            internal int Order;
            internal float A0;
            internal float A1;
            internal float R0;
            internal float R1;
            /// <summary>
            /// The baked sector for sector pieces, with the scale it was taken at in ShapeS.
            /// </summary>
            internal Shape Shape;
            internal bool Now;
            internal bool Glow;
            /// <summary>
            /// Stays means clicking doesn't close the menu first (toggles, popups, switches).
            /// </summary>
            internal bool Stays;
            internal bool Hidden;
            internal bool Sits;
            internal bool Moves;
            internal bool Play;
            internal bool Wash;
            internal string Icon;
            /// <summary>
            /// Fly-out position among the ten tricks (0..9); it sets the start delay.
            /// </summary>
            internal int Seq;
            internal float CoolLeft;
            internal float CoolAll;
            internal string KeyId;
            internal string KeyLabel;
            /// <summary>
            /// Hover texts cached until the next Build resets Info; InfoDesc and Tip are rebuilt
            /// together with it.
            /// </summary>
            internal string Info;
            internal string InfoDesc;
            internal string Tip;
            internal string MidName;
            internal string MidSub;
            /// <summary>
            /// Short text drawn on bind buttons and as the power count; Build resets it to the
            /// title.
            /// </summary>
            internal string Label;
            internal string CoolText;
            /// <summary>
            /// Power fill fraction 0..1 for the bowl.
            /// </summary>
            internal float Strength;
            internal RavenAbility Gift;
            /// <summary>
            /// Gold level 0..3 of a gift on its raven.
            /// </summary>
            internal int Gold;
            /// <summary>
            /// Radius of a round button in unscaled pixels, already multiplied by GS. Zero marks a
            /// sector piece for HitTest.
            /// </summary>
            internal float CR;
            /// <summary>
            /// Created once per piece in Build and kept until Layout makes new pieces.
            /// </summary>
            internal Action Act;
            /// <summary>
            /// -1 makes PieceShape bake on first use.
            /// </summary>
            internal float ShapeS = -1f;
            internal string Title = "";
            internal string Sub = "";
            internal string Desc = "";
            internal bool Usable = true;
        }

        private sealed class Shape
        {
            /// <summary>
            /// Bounding box in unscaled pixels relative to the circle centre; Place scales and
            /// offsets it to the screen.
            /// </summary>
            internal Rect Box;
            internal Texture2D Fill;
            internal Texture2D Line;
        }

        /// <summary>
        /// What a piece is. Build, DrawPiece, HitTest, Pick and RightClick all branch on it.
        /// </summary>
        private enum Kind
        {
            Order,
            Pouch,
            Trick,
            Chase,
            Recall,
            Feed,
            Gift,
            Power,
            ToOrders,
            Here,
            Toggle,
            Bind,
            BindFire,
            Arm,
        }
    }
}
